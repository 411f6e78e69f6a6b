/*
 * Drives view, sheet, dimension, geometry, selection and in-view editing commands through the
 * RevitTest base, sending each command as a pair of strings with an anonymous-object argument.
 * Replies come back as JSON tokens, and many checks also read Doc directly to confirm that the
 * model itself changed. Each test creates its own grids, ducts, walls and pipes. Later steps in a
 * method depend on ids and state left by earlier ones, so the order of calls inside a test
 * matters. Pc and Start are local helpers for the editing test.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Revit.Tests
{
    /// <summary>Views, sheets, dimensions, geometry and selection, and editing in a view.</summary>
    public class ViewJobTests : RevitTest
    {
        /// <summary>
        /// Builds the point shape with cnx, cny and cnz keys used by the edit commands; z defaults
        /// to 0, so Pc(0, 5) gives cnx 0, cny 5, cnz 0.
        /// </summary>
        private static object Pc(double x, double y, double z = 0) => new { cnx = x, cny = y, cnz = z };
        /// <summary>
        /// Casts the element's Location to LocationCurve and returns end point 0, so it only suits
        /// curve-based elements such as the ducts made here.
        /// </summary>
        private XYZ Start(long id) => ((LocationCurve)Doc.GetElement(new ElementId(id))!.Location!).Curve.GetEndPoint(0);

        [Fact]
        public void ViewJobs()
        {
            Assert.Equal(50, (int)Ok("eee", "getstring1321", new { getstring519 = Plan, getstring950 = 50 })["scale"]!);
            // The copy's id is kept for the crop, template, category and hiding steps below.
            long copy = (long)Ok("eef", "getstring1322", new { getstring1346 = Plan, getstring1347 = "Level 1 - Copy" })["new_view_id"]!;
            // The clash check ignores case: "level 1 - copy" collides with the copy made just
            // above.
            Assert.Contains("already in use", (string)Call("eee", "getstring1322", new { getstring1346 = Plan, getstring1347 = "level 1 - copy" })["error"]!);
            // Corners at x -10 and 30 give the crop width of 40 asserted next.
            Ok("eee", "getstring1319", new { getstring519 = copy, getstring647 = P(-10, -5), getstring648 = P(30, 35) });
            var crop = Ok("eee", "getstring1317", new { getstring519 = copy });
            Assert.Equal(40.0, (double)crop["width"]!);
            Assert.True((bool)crop["crop_box_active"]!);
            // Both the original plan and its copy are expected, in this order.
            Assert.Equal(new[] { "Level 1", "Level 1 - Copy" }, Ok("eee", "getstring1316", new { getstring949 = "floor" })["views"]!.Select(v => (string)v["name"]!));

            Assert.Equal("DraftingView", (string)Ok("eee", "getstring1320", new { getstring290 = "Notes", getstring950 = 10 })["view_type"]!);
            Assert.Equal("getstring1369", (string)Ok("eee", "getstring1323", new { getstring290 = "S1" })["status"]!);
            var box = new { getstring585 = P(0, 5, 0), getstring1374 = P(1, 0, 0), getstring1375 = P(0, 0, 1), getstring1376 = P(0, -1, 0), getstring647 = P(-10, 0, 0), getstring648 = P(10, 12, 20) };
            // The same name S1 is sent twice; only the request carrying box must yield a Section
            // view.
            Assert.Equal("Section", (string)Ok("eee", "getstring1323", new { getstring290 = "S1", getstring1368 = box })["view_type"]!);
            Assert.Equal("Detail", (string)Ok("eee", "getstring1325", new { getstring460 = P(0, 0), getstring461 = P(5, 5), getstring290 = "C1" })["view_type"]!);
            // Asking for 2 must return exactly two views.
            Assert.Equal(2, ((JArray)Ok("eee", "getstring1331", new { getstring1386 = Plan, getstring370 = P(5, 5), getstring1389 = 2 })["views"]!).Count);

            var range = new { getstring519 = Plan, getstring1421 = new { getstring1426 = 5 }, getstring1420 = new { getstring298 = Level1, getstring1426 = 12 } };
            Ok("eee", "getstring1327", range);
            Assert.Equal(5.0, (double)Ok("eee", "getstring1326", new { getstring519 = Plan })["cut"]!["offset"]!);
            // The request with 50 is refused, and the read-back that follows still shows 5, so a
            // refused update leaves the earlier range in place.
            Assert.Equal("getstring1424", ((string)Call("eee", "getstring1327", new { getstring519 = Plan, getstring1421 = new { getstring1426 = 50 } })["error"]!).Substring(0, 13));
            Assert.Equal(5.0, (double)Ok("eee", "getstring1326", new { getstring519 = Plan })["cut"]!["offset"]!);

            long template = Id<ViewPlan>("Architectural Plan");
            // The template is found by name regardless of case, and its id must match the one
            // looked up directly.
            Assert.Equal(template, (long)Ok("eee", "getstring1328", new { getstring519 = copy, getstring1378 = "architectural plan" })["template_id"]!);
            // Passing an ordinary view such as Plan as the template is refused.
            Assert.Contains("not a view template", (string)Call("eee", "getstring1328", new { getstring519 = copy, getstring1377 = Plan })["error"]!);

            // A grid from (0,0) to (0,30) runs along Y, which is why it is reported as vertical.
            Grid(0, 0, 0, 30, "A");
            Assert.True((bool)Ok("eeg", "getstring1318")["grids"]![0]!["vertical"]!);

            long duct = Duct(10);
            Ok("dmd", "dea", new { ctd = duct, dep = "Comments", der = "exhaust" });
            // Partial lowercase names "comm" and "len" must resolve to the full field names
            // Comments and Length.
            var schedule = Ok("eee", "getstring1329", new { getstring711 = "OST_DuctCurves", getstring1024 = new[] { "comm", "len" }, getstring1383 = "Length" });
            Assert.Equal(new[] { "Comments", "Length" }, schedule["fields"]!.Select(f => (string)f!));
            Assert.Equal(2, (int)Ok("eeh", "getstring1324")["schedules"]![0]!["field_count"]!);

            // A filter hiding exhaust ducts, a hidden category, a hidden element: each takes the duct out of the view.
            Ok("eee", "getstring1330", new { getstring519 = Plan, getstring1185 = "OST_DuctCurves", getstring814 = "Comments", getstring816 = "exhaust", getstring1427 = false, getstring1455 = "Exhaust" });
            // A null bounding box in Plan is how the test sees that the filter on Comments
            // "exhaust" hid the duct.
            Assert.Null(Doc.GetElement(new ElementId(duct))!.get_BoundingBox(Doc.GetElement(new ElementId(Plan)) as View));
            var categories = Ok("eee", "getstring1332", new { getstring519 = Plan, getstring711 = "DuctCurves" });
            // Hiding through a filter leaves the category itself reported as not hidden.
            Assert.False((bool)categories["categories"]![0]!["hidden"]!);
            Assert.Equal("OST_DuctCurves", (string)Ok("eee", "getstring1332", new { getstring519 = Plan, getstring1185 = "ductcurves" })["categories"]![0]!["built_in"]!);
            // The category is hidden only in the copy, and the check after it reads the copy.
            Ok("eee", "getstring1333", new { getstring519 = copy, getstring711 = "DuctCurves", getstring1427 = false });
            Assert.True((bool)Ok("eee", "getstring1332", new { getstring519 = copy, getstring711 = "DuctCurves" })["categories"]![0]!["hidden"]!);
            long pipe = (long)Ok("eex", "getstring716", new { getstring298 = Level1, getstring302 = P(0, 0, 8), getstring303 = P(0, 12, 8) })["pipeId"]!;
            Assert.Equal(pipe, (long)Ok("eee", "getstring1335", new { getstring519 = copy, getstring518 = new[] { pipe } })["element_ids"]![0]!);
            // The pipe was hidden element by element in the copy, so a collector scoped to that
            // view finds no pipes.
            Assert.Empty(new FilteredElementCollector(Doc, new ElementId(copy)).OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe)));

            string png = Path.Combine(Path.GetTempPath(), "revit-tests", "plan.png");
            Assert.Equal(png, (string)Ok("eee", "getstring1334", new { getstring519 = Plan, getstring1031 = png })["path"]!);
            Assert.True(File.Exists(png));
        }

        [Fact]
        public void SheetJobs()
        {
            long sheet = (long)Ok("eei", "getstring935", new { getstring953 = "A101", getstring994 = "Plans" })["sheetId"]!;
            // Sheet numbers clash regardless of case: "a101" collides with A101.
            Assert.Contains("already in use", (string)Call("eei", "getstring935", new { getstring953 = "a101" })["error"]!);
            Assert.Equal("A101", (string)Ok("eei", "getstring923", new { getstring941 = "plan" })["sheets"]![0]!["sheetNumber"]!);
            Assert.Equal("A1", (string)Ok("eei", "getstring928")["titleBlocks"]![0]!["typeName"]!);
            Assert.Equal(2.76, (double)Ok("eei", "getstring931", new { getstring942 = sheet })["bounds"]!["width"]!);

            // Placing in a region reads the centre back from the Point2Value it writes.
            Ok("eee", "getstring1319", new { getstring519 = Plan, getstring647 = P(-10, -5), getstring648 = P(30, 35) });
            // Plan is placed inside a region; the values read back next are 1.0 and 0.8, the
            // second compared to 9 decimal places.
            long viewport = (long)Ok("eei", "getstring932", new { getstring942 = sheet, getstring519 = Plan, getstring976 = new { getstring978 = 0, getstring980 = 0, getstring982 = 2, getstring984 = 1 } })["viewportId"]!;
            var vp = Ok("eei", "getstring924", new { getstring942 = sheet })["getstring945"]![0]!;
            Assert.Equal(1.0, (double)vp["getstring595"]!["getstring380"]!);
            Assert.Equal(0.8, (double)vp["getstring946"]!["getstring380"]!, 9);
            var layout = Ok("eei", "getstring926", new { getstring942 = sheet });
            Assert.Equal(1, (int)layout["count"]!);
            Assert.Equal("Level 1", (string)layout["viewports"]![0]!["name"]!);
            // A second placement of the same view is refused, with the view name and sheet number
            // embedded in the message.
            Assert.Equal("getstring968Level 1getstring1001A101getstring1005", (string)Call("eei", "getstring936", new { getstring942 = sheet, getstring519 = Plan })["error"]!);
            Assert.Empty(Ok("eei", "getstring933")["views"]!);

            Ok("eei", "getstring939", new { getstring986 = viewport, getstring628 = P(2, 1) });
            // Moving the viewport changes the same read-back value from 1.0 to 2.0.
            Assert.Equal(2.0, (double)Ok("eei", "getstring924", new { getstring942 = sheet })["getstring945"]![0]!["getstring595"]!["getstring380"]!);
            Ok("eei", "getstring927", new { getstring942 = sheet, getstring994 = "Ground plans", getstring1010 = new JObject { ["Comments"] = "issued" } });
            var duplicated = Ok("eej", "getstring937", new { getstring958 = sheet, getstring959 = "A102", getstring960 = "Plans 2" });
            Assert.Equal(1, (int)duplicated["placedCount"]!);
            // The duplicate sheet carries the viewport (placedCount 1) and the Comments value
            // "issued" set one step earlier.
            Assert.Equal("issued", Doc.GetElement(new ElementId((long)duplicated["newSheetId"]!))!.LookupParameter("Comments")!.AsString());

            long schedule = (long)Ok("eek", "getstring930", new { getstring290 = "Sheet index", getstring1024 = new[] { "sheet" } })["scheduleId"]!;
            Assert.Equal(schedule, (long)Ok("eei", "getstring936", new { getstring942 = sheet, getstring519 = schedule })["viewId"]!);
            // A placed schedule goes to its own list, separate from the viewports.
            Assert.Single(Ok("eei", "getstring924", new { getstring942 = sheet })["schedules"]!);

            // Hidden strings: the viewport type family name and the PDF file extension.
            Assert.Empty(Ok("eei", "getstring934")["types"]!);
            Assert.Equal("getstring1015Titlegetstring1016", (string)Call("eei", "getstring929", new { getstring986 = viewport, getstring654 = "Title" })["error"]!);
            // A sheet id passed where a viewport id is expected is refused, and the sheet still
            // exists afterwards.
            Assert.Equal($"getstring989{sheet}getstring301", (string)Call("eei", "getstring938", new { getstring986 = sheet })["error"]!);
            Assert.NotNull(Doc.GetElement(new ElementId(sheet)));
            // A different command pair removes the viewport, and the list read next is empty.
            Ok("djq", "getstring938", new { getstring986 = viewport });
            Assert.Empty(Ok("eei", "getstring924", new { getstring942 = sheet })["getstring945"]!);
            string folder = Path.Combine(Path.GetTempPath(), "revit-tests", "pdf");
            // Both the reply text and the PDF on disk are checked.
            Assert.Equal("getstring1037", (string)Call("eei", "getstring925", new { getstring942 = sheet, getstring1031 = Path.Combine(folder, "A101.pdf") })["error"]!);
            Assert.True(File.Exists(Path.Combine(folder, "A101.pdf")));
        }

        [Fact]
        public void DimensionJobs()
        {
            // Two parallel grids 20 apart along X.
            long a = Grid(0, 0, 0, 30), b = Grid(20, 0, 20, 30);
            var grid = Ok("eel", "getstring532", new { getstring519 = Plan });
            Assert.Equal(2, (int)grid["gridCount"]!);
            // Two grids leave one gap between them, hence one segment.
            Assert.Equal(1, (int)grid["segmentCount"]!);
            Ok("eem", "getstring534", new { getstring519 = Plan, getstring518 = new[] { a, b }, getstring563 = new { getstring302 = P(0, 10), getstring303 = P(20, 10) } });
            // Passing the same grid twice is refused.
            Assert.Equal("getstring554", ((string)Call("eel", "getstring534", new { getstring519 = Plan, getstring518 = new[] { a, a }, getstring563 = new { getstring302 = P(0, 10), getstring303 = P(20, 10) } })["error"]!).Substring(0, 12));

            long wall = (long)Ok("eet", "createwall", new { getstring298 = Level1, getstring302 = P(0, 0), getstring303 = P(30, 0) })["wallId"]!;
            // The door is hosted in the wall at x 10.
            long door = (long)Ok("eeo", "placeinstance", new { getstring387 = Id<FamilySymbol>("900 x 2100"), getstring370 = P(10, 0, 0), hostId = wall })["elementId"]!;
            Assert.Equal(3.0, (double)Ok("een", "getstring533", new { getstring519 = Plan, getstring516 = door })["value"]!);
            // The wall, unlike the door, is refused by the same command.
            Assert.Equal("getstring568", (string)Call("eel", "getstring533", new { getstring519 = Plan, getstring516 = wall })["error"]!);
            Assert.Equal(4.5, (double)Ok("eel", "getstring538", new { getstring519 = Plan, getstring516 = door, getstring585 = P(10, 0, 4.5) })["value"]!);
            long angular = (long)Ok("eel", "getstring539", new { getstring519 = Plan, getstring518 = new[] { a, b }, getstring530 = new { getstring595 = P(0, 0), getstring512 = 5 } })["dimensionId"]!;
            Ok("eel", "getstring535", new { getstring519 = Plan, getstring516 = wall, getstring604 = true });

            var listed = Ok("eel", "getstring536", new { getstring519 = Plan })["dimensions"]!;
            // Six values line up with the six successful dimension calls above, in call order; the
            // last has no value.
            Assert.Equal(new double?[] { 20, 20, 3, 4.5, Math.PI / 2, null }, listed.Select(d => (double?)d["value"]));
            Ok("eel", "getstring537", new { getstring579 = angular });
            // Removing the angular dimension leaves five.
            Assert.Equal(5, (int)Ok("eel", "getstring536")["count"]!);
            // A second delete of the same id fails.
            Assert.StartsWith("edw", (string)Call("eel", "getstring537", new { getstring579 = angular })["error"]!);
        }

        [Fact]
        public void HorizontalGridDimensionAndDeletingANonDimension()
        {
            // Grids are created out of order so the next check can show they are listed bottom to
            // top by y: 0, 20, 40.
            long top = Grid(0, 40, 30, 40), bottom = Grid(0, 0, 30, 0), middle = Grid(0, 20, 30, 20);
            var grid = Ok("eel", "getstring532", new { getstring519 = Plan, getstring544 = "getstring591" });
            Assert.Equal(new[] { bottom, middle, top }, grid["grids"]!.Select(g => (long)g["id"]!));
            // The first dimension spans the outer grids, from y 0 to 40.
            Assert.Equal(40.0, (double)Ok("eel", "getstring536", new { getstring519 = Plan })["dimensions"]![0]!["value"]!);

            long wall = (long)Ok("eet", "createwall", new { getstring298 = Level1, getstring302 = P(0, 0), getstring303 = P(30, 0) })["wallId"]!;
            Assert.Equal($"getstring559{wall}getstring560", (string)Call("eel", "getstring537", new { getstring579 = wall })["error"]!);
            // The refused delete must leave the wall in the model.
            Assert.NotNull(Doc.GetElement(new ElementId(wall)));
        }

        [Fact]
        public void GeometryAndSelection()
        {
            long duct = Duct(10);
            long pipe = (long)Ok("eex", "getstring716", new { getstring298 = Level1, getstring302 = P(2, 0, 5), getstring303 = P(8, 0, 5) })["pipeId"]!;
            // Duct(10) is expected to reach x 10 at its bounding box maximum.
            Assert.Equal(10.0, (double)Ok("eer", "getstring493", new { elementId = duct })["Bounds"]!["Max"]!["X"]!);
            var below = Ok("ees", "getstring494", new { elementId = duct, getstring503 = 4 });
            Assert.Equal(pipe, (long)below["Elements"]![0]!["Id"]!);
            Assert.Equal(pipe, (long)Ok("eer", "getviewelements", new { elementId = duct })["Elements"]![0]!["Id"]!);
            var geometry = Ok("eer", "getelementgeometry", new { elementId = duct });
            Assert.Equal("Line", (string)geometry["Primitives"]![0]!["Type"]!);
            Assert.Equal(2, (int)Ok("eer", "highlighelement", new { elementIds = new[] { duct, pipe } })["Count"]!);
            // Both highlighted elements are counted by the next query.
            Assert.Equal(2, (int)Ok("dmd", "dec")["count"]!);
            // Id 99 matches no element, so the call is refused.
            Assert.Contains("No valid elements", (string)Call("eer", "selectelement", new { elementIds = new[] { 99 } })["error"]!);
        }

        [Fact]
        public void EditInView()
        {
            long duct = Duct(10);
            // The tag made here is what the copy below counts as its one annotation.
            Ok("eeo", "tagelement", new { getstring519 = Plan, getstring516 = duct });
            var copied = Ok("eed", "dtq", new { ctg = Plan, ctf = new[] { duct }, dwm = Pc(0, 5) });
            Assert.Equal(1, (int)copied["copied_count"]!);
            Assert.Equal(1, (int)copied["annotation_count"]!);
            long copy = (long)copied["copied_ids"]![0]!;
            // The offset Pc(0, 5) moves the copy's start from y 0 to y 5.
            Assert.Equal(5.0, Start(copy).Y);

            var mirrored = Ok("eed", "dtq", new { ctg = Plan, ctf = new[] { duct }, due = "DUF", dxp = new { getstring302 = Pc(20, 0), getstring303 = Pc(20, 10) } });
            // Mirroring about the line x = 20 sends the start at x 0 to x 40, compared to 9
            // decimal places.
            Assert.Equal(40.0, Start((long)mirrored["copied_ids"]![0]!).X, 9);
            Assert.Equal("dut", (string)Ok("eed", "dtq", new { ctg = Plan, ctf = new[] { duct }, due = "duf", dul = "duq" })["stage"]!);
            Ok("eet", "createwall", new { getstring298 = Level1, getstring302 = P(0, -20), getstring303 = P(10, -20) });
            var preview = Ok("eed", "dtq", new { ctg = Plan, dty = true, dtz = true });
            Assert.Equal(1, (int)preview["levels"]![0]!["count"]!);
            Assert.Equal(4, (int)preview["level_count"]!);
            Assert.Equal(new[] { "OST_Rooms", "OST_Areas", "OST_MEPSpaces" }, preview["levels"]![1]!["categories"]!.Select(c => (string)c!));

            var tags = Ok("dvm", "dtu", new { ctg = Plan, dxc = new[] { new { dvs = duct, dvt = copy } } });
            Assert.Equal(1, (int)tags["created_count"]!);

            Assert.Equal(1, (int)Ok("eed", "dts", new { ctf = new[] { duct }, dwm = Pc(1, 0) })["moved_count"]!);
            // Moving by Pc(1, 0) shifts the start from x 0 to x 1.
            Assert.Equal(1.0, Start(duct).X);
            Ok("eed", "dtt", new { ctf = new[] { duct }, cvu = Pc(1, 0), dws = Pc(0, 0, 1), dwv = 90 });
            var end = ((LocationCurve)Doc.GetElement(new ElementId(duct))!.Location!).Curve.GetEndPoint(1);
            // The duct now runs from (1,0) to (11,0); turning it 90 degrees about (1,0,0) with
            // axis (0,0,1) sends the far end to (1,10).
            Assert.Equal(1.0, end.X, 9);
            Assert.Equal(10.0, end.Y, 9);
            // A zero axis direction cannot define a rotation, so this call is refused.
            Assert.Equal("dwu", (string)Call("eed", "dtt", new { ctf = new[] { duct }, cvu = Pc(0, 0), dws = Pc(0, 0), dwv = 90 })["error"]!);

            var deleted = Ok("duf", "dtr", new { ctf = new[] { duct, 999 } });
            // Of duct and the missing id 999, only the duct is deleted, and the other id is
            // reported as one failed item.
            Assert.Equal(new[] { duct }, deleted["deleted_ids"]!.Select(i => (long)i));
            Assert.Single(deleted["failed_items"]!);
            // No tag in the document may still point at the deleted duct.
            Assert.Empty(new FilteredElementCollector(Doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Where(t => t.GetTaggedLocalElementIds().Contains(new ElementId(duct))));
        }
    }
}
