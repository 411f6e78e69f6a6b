/*
 * Drives the automation's request handlers through Call against the loaded drawing, then checks
 * both the JSON replies and the drawing objects left behind. CreatePoints lays down three COGO
 * points that most tests build on and returns their handles in point-number order. Id turns such a
 * hex handle back into an ObjectId, so a test can open the object and read it directly. Ok wraps
 * Call and fails on any unsuccessful reply, so negative cases go through Call and read the message
 * with Error instead. Within a test, later steps read what earlier steps created, so the order of
 * calls matters.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>Jobs through HandleRequestDirect: COGO points and groups, surfaces, feature lines,
    /// objects and their parameters, property sets and entity data, on the drawing file (alignments Main St
    /// along y = 0 from x 0 to 300 and Cross St along x = 150, surface EG with z = 100 + 0.004 x, two parcels).</summary>
    public class CogoSurfacePropertyTests : Automation
    {
        /// <summary>
        /// Every test here starts from the drawing file, so the alignments, the EG surface and the
        /// two parcels named in the summary are already present.
        /// </summary>
        public CogoSurfacePropertyTests() : base(withDrawingFile: true) { }

        /// <summary>
        /// Calls the action and asserts success, with the action name and the whole reply in the
        /// failure message so a failing step shows which request broke and why.
        /// </summary>
        private JObject Ok(string action, object args = null)
        {
            var r = Call(action, args);
            Assert.True((bool?)r["success"] == true, action + ": " + r);
            return r;
        }

        /// <summary>
        /// Reads the first entry of an errors array when the reply has one; when errors is absent
        /// the null-conditional yields null and the single error string is used instead.
        /// </summary>
        private static string Error(JObject r) => (string)r["errors"]?[0] ?? (string)r["error"];

        /// <summary>Points 1 (100,3) and 2 (200,-2) "TREE", point 10 (152,60) "MH": handles by number.</summary>
        private string[] CreatePoints()
        {
            // The third point uses the other key names easting, northing, elevation and
            // rawDescription and asks for number 10, while the first two take automatic numbers 1
            // and 2.
            var r = Ok("create_cogo_point", new
            {
                points = new object[]
                {
                    new { x = 100, y = 3, z = 101.5, description = "TREE" },
                    new { x = 200, y = -2, z = 102.25, description = "TREE" },
                    new { easting = 152, northing = 60, elevation = 99, rawDescription = "MH", pointNumber = 10 },
                },
            });
            Assert.Equal(new uint[] { 1, 2, 10 }, r["points"].Select(p => (uint)p["number"]).ToArray());
            // Handles come back in the order the points were given, so index 0, 1 and 2 are points
            // 1, 2 and 10 in the tests that use them.
            return r["points"].Select(p => (string)p["handle"]).ToArray();
        }

        /// <summary>
        /// Parses the hex handle string as base 16 and looks it up in the database, failing the
        /// test if the drawing has no such object, so callers get a live ObjectId.
        /// </summary>
        private ObjectId Id(string handle)
        {
            Assert.True(Doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var id));
            return id;
        }

        [Fact]
        public void CogoPointsAndPointGroups()
        {
            CreatePoints();
            // The lowercase filter still matches the TREE description, giving points 1 and 2 at
            // eastings 100 and 200 and leaving the MH point out.
            var trees = Ok("list_cogo_points", new { descriptionFilter = "tree" });
            Assert.Equal(new[] { 100.0, 200.0 }, trees["points"].Select(p => (double)p["easting"]).ToArray());

            var byNumbers = Ok("create_point_group", new { name = "Survey", pointNumbers = new[] { 1, 10 } });
            Assert.Equal(new uint[] { 1, 10 }, byNumbers["pointNumbers"].ToObject<uint[]>());
            // The query M* matches only the MH point, so the group holds point 10 alone.
            var byQuery = Ok("create_point_group", new { name = "Manholes", query = "M*" });
            Assert.Equal(new uint[] { 10 }, byQuery["pointNumbers"].ToObject<uint[]>());
            // The name lookup ignores case: survey finds the Survey group created above.
            Assert.Equal(new uint[] { 1, 10 }, Ok("get_point_group", new { name = "survey" })["pointNumbers"].ToObject<uint[]>());
            // Only the two groups made here are listed, Survey with 2 points ahead of Manholes
            // with 1.
            Assert.Equal(new[] { 2, 1 }, Ok("list_point_groups")["groups"].Select(g => (int)g["pointCount"]).ToArray());
            Assert.Equal(new uint[] { 1, 10 }, Ok("list_cogo_points", new { pointGroupName = "Survey" })["points"].Select(p => (uint)p["number"]).ToArray());

            // Grouping by rawDescription makes one group per distinct value, named with its point
            // count and listed MH before TREE.
            var grouped = Ok("create_point_groups", new { groupByField = "rawDescription" });
            Assert.Equal(new[] { "MH (1 pts)", "TREE (2 pts)" }, grouped["created"].ToObject<string[]>());
            Assert.Equal(new uint[] { 1, 2 }, Ok("get_point_group", new { name = "TREE" })["pointNumbers"].ToObject<uint[]>());
            // Called again without arguments, the existing groups are reported under updated
            // instead of created, TREE still second.
            Assert.Equal("TREE (2 pts)", (string)Ok("create_point_groups")["updated"][1]);
            // A description with a trailing space names the same group, so its point joins it.
            Ok("create_cogo_point", new { x = 50, y = 5, description = "TREE " });
            Assert.Equal("TREE (3 pts)", (string)Ok("create_point_groups")["updated"].Last);
            // The new point took automatic number 11, the next after 10.
            Assert.Equal(new uint[] { 1, 2, 11 }, Ok("get_point_group", new { name = "TREE" })["pointNumbers"].ToObject<uint[]>());
        }

        [Fact]
        public void PointRulesAndMissingGroup()
        {
            CreatePoints();
            // A number in use is refused: the point keeps its automatic number and the entry is a warning.
            var dup = Ok("create_cogo_point", new { x = 5, y = 5, pointNumber = 2 });
            Assert.Equal(11u, (uint)dup["points"][0]["number"]);
            Assert.Contains("pointNumber=2", (string)dup["points"][0]["warning"]);
            Assert.Equal("Point group 'Nope' not found.", Error(Call("get_point_group", new { name = "Nope" })));
            // Without points[] or coordinates the request fails with a message telling the caller
            // what to provide.
            Assert.StartsWith("Provide points[]", Error(Call("create_cogo_point", new { description = "no coordinates" })));
        }

        [Fact]
        public void RotatePointLabelsToNearestAlignment()
        {
            CreatePoints();
            // A fourth point at (60,90), 90 units off Main St, is the one counted as skipped
            // below.
            Ok("create_cogo_point", new { x = 60, y = 90 });
            var r = Ok("rotate_point_labels");
            var rotated = r["results"].ToDictionary(p => (uint)p["pointNumber"]);
            Assert.Equal(new uint[] { 1, 2, 10 }, rotated.Keys.OrderBy(n => n).ToArray());
            Assert.Equal("Main St", (string)rotated[1]["alignmentName"]);
            // Point 2 lies just below Main St, which runs east along y = 0, so its bearing is 0
            // radians.
            Assert.Equal(0.0, (double)rotated[2]["bearingRad"]);
            Assert.Equal("Cross St", (string)rotated[10]["alignmentName"]);
            // Point 10 at x 152 is 2 units from Cross St, which runs along x = 150, so its label
            // takes bearing π/2; the reply matches this only when rounded to six decimals.
            Assert.Equal(Math.Round(Math.PI / 2, 6), (double)rotated[10]["bearingRad"]);
            Assert.Equal(1, (int)r["skippedCount"]);

            // No group is named none, so no point is selected and none is rotated.
            var grouped = Ok("rotate_point_labels", new { pointGroupNames = new[] { "none" } });
            Assert.Equal(0, (int)grouped["rotatedCount"]);
        }

        [Fact]
        public void ProjectCogoPointsToProfileView()
        {
            var handles = CreatePoints();
            // A profile view of Main St is created and committed in its own transaction so the
            // projection request finds a view on that alignment.
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var mainSt = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(Doc.Database).GetAlignmentIds().Cast<ObjectId>()
                    .Select(id => (Alignment)tr.GetObject(id, OpenMode.ForRead)).Single(a => a.Name == "Main St");
                ProfileView.Create(mainSt.ObjectId, new Point3d(0, -200, 0), "Main St PV", ObjectId.Null, ObjectId.Null);
                tr.Commit();
            }

            var r = Ok("project_cogo_to_profile", new { alignmentName = "Main St", pointNumbers = new[] { 1, 2, 10 }, markerStyleName = "Tree Marker" });
            // Points 1 and 2 lie 3 and 2 units off Main St and are projected; point 10, 60 units
            // off, is skipped for exceeding the maximum offset.
            Assert.Equal(new[] { 1, 2 }, r["results"][0]["pointNumbers"].ToObject<int[]>());
            Assert.Equal("beyond_maxOffsetM", (string)r["skipped"].Single()["reason"]);
            // Each projection records the handle of the COGO point it came from; the reply side is
            // sorted by handle before it is compared with the handles of points 1 and 2.
            Assert.Equal(handles.Take(2), r["projectionEntities"].Select(p => (string)p["sourceEntityHandle"]).OrderBy(h => h));
            // The projection is opened through its handle to confirm the requested marker style is
            // set on the drawing object itself, not only echoed in the reply.
            var projection = (ProfileProjection)Id((string)r["projectionEntities"][0]["handle"]).GetObject(OpenMode.ForRead);
            Assert.Equal("Tree Marker", projection.StyleName);

            Assert.Equal("'alignmentName' or 'alignmentNames' is required.", Error(Call("project_cogo_to_profile", new { pointNumbers = new[] { 1 } })));
        }

        [Fact]
        public void TinSurfaceFromPointsElevationStatsAndBreaklines()
        {
            // Four corners of the plane z = 100 + 0.02 x + 0.04 y, as COGO points, then read back for the surface.
            Ok("create_cogo_point", new { points = new[] { new { x = 0, y = 0, z = 100 }, new { x = 100, y = 0, z = 102 }, new { x = 0, y = 100, z = 104 }, new { x = 100, y = 100, z = 106 } } });
            // The points are read back from the drawing as x, y, z objects, so the surface is
            // built from what the COGO points actually hold.
            var pts = Ok("list_cogo_points")["points"].Select(p => new { x = (double)p["x"], y = (double)p["y"], z = (double)p["z"] }).ToArray();
            var created = Ok("create_tin_surface", new { surfaceName = "Ground", surfaceDescription = "from COGO", points = pts });
            Assert.Equal(4, (int)created["pointsAdded"]);
            // No layer was given, and the surface lands on C-TOPO.
            Assert.Equal("C-TOPO", (string)created["layer"]);

            Assert.Equal(new[] { "EG", "Ground" }, Ok("list_surfaces")["surfaces"].ToObject<string[]>());
            Assert.Equal("from COGO", (string)Ok("list_surfaces_detail")["items"][1]["description"]);

            // At (50,25) the plane gives 100 + 0.02·50 + 0.04·25 = 102; the point at x 500 lies
            // outside the 0..100 square.
            var elev = Ok("get_surface_elevation", new { surfaceName = "Ground", points = new[] { new { x = 50, y = 25 }, new { x = 500, y = 0 } } });
            Assert.Equal(102.0, (double)elev["results"][0]["z"], 9);
            // A point off the surface gets its own error entry while the call as a whole still
            // succeeds.
            Assert.NotNull((string)elev["results"][1]["error"]);

            var stats = Ok("get_surface_stats", new { surfaceName = "Ground" });
            // Four corners of the square give two triangles, with elevations from 100 at the
            // origin to 106 at (100,100).
            Assert.Equal((100.0, 106.0, 4L, 2), ((double)stats["minElevation"], (double)stats["maxElevation"], (long)stats["pointsCount"], (int)stats["trianglesCount"]));

            // A feature line as a breakline: its points join the surface.
            var fl = Ok("create_feature_line", new { name = "Ridge", points = new[] { new { x = 50, y = 50, z = 110 }, new { x = 60, y = 50, z = 110 } } });
            var br = Ok("add_surface_breaklines", new { surfaceName = "Ground", handles = new[] { (string)fl["handle"] }, name = "Ridge" });
            // A two-point feature line is one segment.
            Assert.Equal(1, (int)br["segmentsAdded"]);
            stats = Ok("get_surface_stats", new { surfaceName = "Ground" });
            // Both feature line points at z 110 were added: the point count goes from 4 to 6 and
            // the maximum from 106 to 110.
            Assert.Equal((110.0, 6L), ((double)stats["maxElevation"], (long)stats["pointsCount"]));
        }

        [Fact]
        public void VolumeBetweenSurfaces()
        {
            // Builds the four corners (0,0), (0,10), (10,0), (10,10) of a 10 by 10 square with z =
            // z0 + slope·x.
            object Square(double z0, double slope) => new[] { 0, 10 }.SelectMany(x => new[] { 0, 10 }.Select(y => new { x, y, z = z0 + slope * x })).ToArray();
            Ok("create_tin_surface", new { surfaceName = "Base", points = Square(100, 0) });
            Ok("create_tin_surface", new { surfaceName = "Tilted", points = Square(99, 0.2) });
            Ok("create_tin_surface", new { surfaceName = "Raised", points = Square(102, 0) });

            // Tilted runs from 99 at x 0 to 101 at x 10, crossing Base's 100 at x 5: each half is
            // a wedge averaging 0.5 deep over 5 by 10, so 25 of cut, 25 of fill and a net of zero.
            var tilted = Ok("compute_volume_between_surfaces", new { surfaceName = "Base", compSurface = "Tilted" });
            Assert.Equal((25.0, 25.0, 0.0), (Math.Round((double)tilted["cutCubicDrawingUnits"], 9), Math.Round((double)tilted["fillCubicDrawingUnits"], 9), Math.Round((double)tilted["netCubicDrawingUnits"], 9)));
            // With no volumeSurfaceName the result surface is named from the two surfaces.
            Assert.Equal("Vol_Base_vs_Tilted", (string)tilted["volumeSurfaceName"]);
            // baseSurface is accepted in place of surfaceName; Raised sits 2 above Base over the
            // 100 square-unit area, giving 200 of fill and no cut.
            var raised = Ok("compute_volume_between_surfaces", new { baseSurface = "Base", compSurface = "Raised", volumeSurfaceName = "V2" });
            Assert.Equal((0.0, 200.0), (Math.Round((double)raised["cutCubicDrawingUnits"], 9), Math.Round((double)raised["fillCubicDrawingUnits"], 9)));

            Assert.Equal("Comparison surface 'Nope' not found.", Error(Call("compute_volume_between_surfaces", new { surfaceName = "Base", compSurface = "Nope" })));
        }

        [Fact]
        public void MissingSurfaceGetsTheCodesError()
        {
            // Each handler words the missing surface its own way: breaklines ask for a TIN surface
            // in particular, and creating a surface without a name fails on the missing key.
            Assert.Equal("Surface 'Nope' not found.", Error(Call("get_surface_elevation", new { surfaceName = "Nope", x = 1, y = 1 })));
            Assert.Equal("Surface 'Nope' not found.", Error(Call("get_surface_stats", new { surfaceName = "Nope" })));
            Assert.Equal("TIN surface 'Nope' not found.", Error(Call("add_surface_breaklines", new { surfaceName = "Nope", handles = new[] { "1" } })));
            Assert.Equal("'surfaceName' is required.", Error(Call("create_tin_surface")));
        }

        [Fact]
        public void FeatureLinesFromPolylineWithSurfaceElevations()
        {
            // The layer filter ignores case and finds both parcel polylines on C-PARCEL.
            var parcel = Ok("find_objects", new { objectType = "polyline", layer = "c-parcel" })["results"];
            Assert.Equal(2, parcel.Count());
            var fl = Ok("create_feature_line_from_polyline", new { polylineHandle = (string)parcel[0]["handle"], name = "Lot 1", site = "Grading" });
            // The feature line takes the polyline's length, 90 drawing units for the first lot.
            Assert.Equal(90.0, (double)fl["length"]);
            string handle = (string)fl["handle"];
            Ok("create_feature_line", new { name = "Swale", site = "Other", points = new[] { new { x = 0, y = 0 }, new { x = 10, y = 0 } } });

            // The site filter ignores case, so grading lists only Lot 1; Swale sits on site Other
            // and shows only in the unfiltered count.
            var listed = Ok("list_feature_lines", new { site = "grading" });
            Assert.Equal("Lot 1", (string)listed["data"].Single()["name"]);
            Assert.Equal(2, (int)Ok("list_feature_lines")["count"]);

            // Draped on EG plus 0.5: EG is 100 + 0.004x, so points at x 20 read 100.08 + 0.5 =
            // 100.58 and points at x 50 read 100.2 + 0.5 = 100.7.
            Ok("set_feature_line_elevations", new { handle, surface = "EG", offset = 0.5 });
            var line = (FeatureLine)Id(handle).GetObject(OpenMode.ForRead);
            Assert.Equal(new[] { 100.58, 100.7, 100.7, 100.58 }, Enumerable.Range(0, line.PICount).Select(i => Math.Round(line.GetElevationAt(i), 9)));
            // A shorter elevations list sets only the leading points; the third keeps its draped
            // 100.7.
            Ok("set_feature_line_elevations", new { handle, elevations = new[] { 1.0, 2.0 } });
            Assert.Equal(new[] { 1.0, 2.0, 100.7 }, Enumerable.Range(0, 3).Select(i => Math.Round(line.GetElevationAt(i), 9)));
            // A single elevation sets all four points.
            Assert.Equal(4, (int)Ok("set_feature_line_elevations", new { handle, elevation = 99 })["pointsSet"]);
            Assert.Equal(99.0, line.GetElevationAt(3));

            Assert.Equal("Surface 'Nope' not found.", Error(Call("set_feature_line_elevations", new { handle, surface = "Nope" })));
            // The second parcel is a polyline, not a feature line, so its handle is refused.
            Assert.Equal($"Handle {(string)parcel[1]["handle"]} is not a FeatureLine.", Error(Call("set_feature_line_elevations", new { handle = (string)parcel[1]["handle"], elevation = 1 })));
            // A handle that is no polyline creates no feature line.
            Assert.Equal($"Handle {handle} is not a Polyline.", Error(Call("create_feature_line_from_polyline", new { polylineHandle = handle })));
            Assert.Equal(2, (int)Ok("list_feature_lines")["count"]);
        }

        [Fact]
        public void SelectionFindAndObjectParameters()
        {
            var handles = CreatePoints();
            // Points 1 and 10 are preselected in the editor, so the active selection reports
            // exactly those two, in that order, as CogoPoints.
            Doc.Editor.SetImpliedSelection(new[] { Id(handles[0]), Id(handles[2]) });
            var sel = Ok("get_c3d_active_selection");
            Assert.Equal(new[] { handles[0], handles[2] }, sel["selection"].Select(s => (string)s["handle"]));
            Assert.Equal("CogoPoint", (string)sel["selection"][0]["type"]);

            // maxResults caps the reply at the first two points on layer 0, whose handles come
            // back under the ObjectId key.
            var found = Ok("find_objects", new { objectType = "cogopoint", layer = "0", maxResults = 2 });
            Assert.Equal(handles.Take(2), found["results"].Select(o => (string)o["ObjectId"]));
            // Two distinct handles come back from C-ROAD, all typed Alignment.
            var alignments = Ok("find_objects", new { objectType = "alignment", layer = "c-road" })["results"];
            Assert.Equal("Alignment", alignments.Select(o => (string)o["entityType"]).Distinct().Single());
            Assert.Equal(2, alignments.Select(o => (string)o["handle"]).Distinct().Count());

            // The description filter leaves RawDescription in the reply, carrying the MH of point
            // 10.
            var p = Ok("get_object_parameters", new { handle = handles[2], paramName = "description" });
            Assert.Equal("MH", (string)p["parameters"].Single(x => (string)x["name"] == "RawDescription")["value"]);
            // The property name is matched without regard to case, and Elevation takes its value
            // from the string 98.5.
            Ok("set_object_parameter", new { handle = handles[2], paramName = "rawdescription", value = "MH-2" });
            Ok("set_object_parameter", new { handle = handles[2], paramName = "Elevation", value = "98.5" });
            var after = Ok("get_object_parameters", new { handle = handles[2] })["parameters"].ToDictionary(x => (string)x["name"], x => (string)x["value"]);
            Assert.Equal(("MH-2", "98.5"), (after["RawDescription"], after["Elevation"]));

            Assert.Equal("Writable property 'Nope' not found on CogoPoint", Error(Call("set_object_parameter", new { handle = handles[2], paramName = "Nope", value = 1 })));
            Assert.Equal("Handle not found: FFFF", Error(Call("get_object_parameters", new { handle = "FFFF" })));
        }

        [Fact]
        public void PropertySetsDefineAttachSetReadPopulateDetach()
        {
            var h = CreatePoints();
            // Passing handles with the definition attaches the set to point 1 in the same call
            // that adds the three fields.
            var def = Ok("create_property_set_definition", new
            {
                setName = "Survey",
                fields = new object[] { new { name = "Tag" }, new { name = "Diameter", dataType = "real", defaultValue = "0.3" }, new { name = "Count", dataType = "integer" } },
                handles = new[] { h[0] },
            });
            Assert.Equal((3, 1), ((int)def["fieldsAdded"], ((JArray)def["attached"]).Count));
            // The set name ignores case; point 1 already carries the set, so only points 2 and 10
            // are newly attached.
            var att = Ok("attach_property_set", new { setName = "survey", handles = new[] { h[0], h[1], h[2] } });
            Assert.Equal(new[] { h[1], h[2] }, att["attached"].ToObject<string[]>());
            Assert.Equal(new[] { h[0] }, att["alreadyHas"].ToObject<string[]>());

            var set = Ok("set_property_set_value", new { handle = h[0], setName = "Survey", paramName = "Count", value = 7 });
            // The integer 7 is read back from the set as the string 7.
            Assert.Equal("7", (string)set["readBack"]);
            var bulk = Ok("bulk_set_property_set_value", new { setName = "Survey", paramName = "Tag", updates = new[] { new { handle = h[1], value = "T-2" }, new { handle = h[2], value = "M-1" } } });
            Assert.Equal(2, (int)bulk["updated"]);
            // Each rule maps a field to a source property; Pipe.Slope cannot be resolved for a
            // COGO point, so Count is skipped and keeps the 7 set earlier, and the text after the
            // colon of the skipped entry says why.
            var pop = Ok("populate_property_sets", new { setName = "Survey", handles = new[] { h[0], h[2] }, rules = new { Tag = "CogoPoint.RawDescription", Diameter = "CogoPoint.Elevation", Count = "Pipe.Slope" } });
            Assert.Equal("could not resolve 'Pipe.Slope'", ((string)pop["updatedHandles"][0]["skipped"][0]).Split(':')[1]);

            // Reads one property value; the shortened name surv still selects the Survey set.
            string Value(string handle, string name) => (string)Ok("get_property_sets", new { handle, setName = "surv" })["propertySets"].Single()["properties"].Single(p => (string)p["name"] == name)["value"];
            Assert.Equal(("TREE", "101.5", "7"), (Value(h[0], "Tag"), Value(h[0], "Diameter"), Value(h[0], "Count")));
            // Point 2 was not populated, so it keeps its bulk Tag and the 0.3 default Diameter.
            Assert.Equal(("T-2", "0.3"), (Value(h[1], "Tag"), Value(h[1], "Diameter")));
            // Populate replaced point 10's bulk Tag M-1 with its raw description MH, and set its
            // Diameter to its elevation 99.
            Assert.Equal(("MH", "99"), (Value(h[2], "Tag"), Value(h[2], "Diameter")));

            var det = Ok("detach_property_set", new { setName = "Survey", handles = new[] { h[1] } });
            Assert.Equal(new[] { h[1] }, det["detached"].ToObject<string[]>());
            // Detaching again reports the point under notAttached instead of failing.
            Assert.Equal(new[] { h[1] }, Ok("detach_property_set", new { setName = "Survey", handles = new[] { h[1] } })["notAttached"].ToObject<string[]>());
            Assert.Empty(Ok("get_property_sets", new { handle = h[1] })["propertySets"]);
            // Once detached, setting a value on the set fails.
            Assert.Equal("Property set 'Survey' not attached to this object.", Error(Call("set_property_set_value", new { handle = h[1], setName = "Survey", paramName = "Tag", value = "x" })));
            Assert.Equal("Property set definition 'Nope' not found. Use create_property_set_definition first.", Error(Call("attach_property_set", new { setName = "Nope", handles = new[] { h[0] } })));
        }

        [Fact]
        public void EntityDataSetAndRead()
        {
            var h = CreatePoints()[0];
            Ok("set_entity_data", new { handle = h, data = new JObject { ["survey:crew"] = "A", ["survey:date"] = "2024-05-01" } });
            // The second write replaces crew but leaves the other key, so the full read still
            // returns two categories while the keys filter returns only crew.
            Ok("set_entity_data", new { handle = h, data = new JObject { ["survey:crew"] = "B" } });
            Assert.Equal(new JObject { ["survey:crew"] = "B" }, Ok("get_entity_data", new { handle = h, keys = new[] { "survey:crew" } })["categories"]);
            Assert.Equal(2, Ok("get_entity_data", new { handle = h })["categories"].Count());
        }
    }
}
