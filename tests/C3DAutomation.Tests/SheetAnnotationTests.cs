/*
 * Exercises sheet, viewport, annotation and reference commands through Call, checking both their
 * JSON replies and the database objects they leave. Ok asserts a success or ok flag and shows the
 * whole reply on failure. Error takes the first message from errors, error or message, whichever
 * is present. Get opens an object by its hex handle. ParcelHandle reads the first C-PARCEL entity,
 * a 30 by 30 box used by the zoom and hatch tests.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>Layouts, sheets, viewports, annotation, xrefs and underlays, on the stand-in drawing
    /// (c3d-drawing.json: view frames VF-1/VF-2 along Main St and VF-3 along Cross St, a TITLE block on Layout1).</summary>
    public class SheetAnnotationTests : Automation
    {
        public SheetAnnotationTests() : base(true) { }

        private JObject Ok(string action, object args = null)
        {
            var r = Call(action, args);
            // The ?? chain tries success, then ok, then false, so a reply carrying neither flag
            // fails with its own text as the message.
            Assert.True((bool?)r["success"] ?? (bool?)r["ok"] ?? false, r.ToString());
            return r;
        }

        /// <summary>
        /// The fallbacks are tried in a fixed order, so a reply with an errors array reports its
        /// first entry even if it also has a message.
        /// </summary>
        private static string Error(JObject r) => (string)r["errors"]?[0] ?? (string)r["error"] ?? (string)r["message"];

        /// <summary>
        /// Convert.ToInt64 with base 16 reads the handle; the false argument stops GetObjectId from
        /// creating an id for an unknown handle.
        /// </summary>
        private DBObject Get(string handle) =>
            Doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0).GetObject(OpenMode.ForRead);

        private string ParcelHandle() => (string)Ok("read_scene", new { layerPattern = "C-PARCEL" })["elements"][0]["handle"];

        [Fact]
        public void LayoutsAreCreatedClonedListedAndDeleted()
        {
            Ok("create_sheet", new { layoutName = "C-201" });
            Ok("add_text", new { layout = "C-201", insertion = new { x = 1, y = 1 }, text = "NOTE 1", height = 0.2 });
            Ok("clone_layout", new { layoutName = "C-201", cloneToLayoutName = "C-202" });
            // Layouts are listed in creation order, with the clone after its source.
            Assert.Equal(new[] { "Layout1", "C-201", "C-202" }, Ok("list_sheets")["layouts"].Select(l => (string)l["name"]));
            var clone = (Layout)LayoutManager.Current.GetLayoutId("C-202").GetObject(OpenMode.ForRead);
            // The clone copies content, not just the layout name: the DBText added to C-201
            // appears exactly once in C-202's block.
            var copied = ((BlockTableRecord)clone.BlockTableRecordId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<DBText>().Single();
            Assert.Equal("NOTE 1", copied.TextString);

            Ok("delete_sheet", new { layoutName = "C-202" });
            // list_layouts returns the same listing as list_sheets and already reflects the
            // deletion.
            Assert.Equal(new[] { "Layout1", "C-201" }, Ok("list_layouts")["layouts"].Select(l => (string)l["name"]));
            // A fresh temp name for each run keeps the sheet set file apart from other runs.
            var set = Ok("create_sheet_set", new { name = "Main St", outputPath = Path.Combine(Path.GetTempPath(), "sheetset-" + Guid.NewGuid().ToString("N") + ".xml") });
            // The written sheet set lists the layout that survived the delete.
            Assert.Contains("<Layout>C-201</Layout>", File.ReadAllText((string)set["dstPath"]));

            // a layout that is missing (or already there) gets each command's own error
            Assert.Equal("Source layout 'Nope' not found.", Error(Call("clone_layout", new { layoutName = "Nope", cloneToLayoutName = "X" })));
            Assert.Equal("Layout 'Nope' not found.", Error(Call("list_viewports", new { layoutName = "Nope" })));
            Assert.Contains("Layout 'Nope' not found.", Error(Call("delete_sheet", new { layoutName = "Nope" })));
            Assert.Equal("Layout 'C-201' already exists.", Error(Call("create_sheet", new { layoutName = "C-201" })));
        }

        [Fact]
        public void ViewportIsAddedZoomedToABoxAndSet()
        {
            Ok("create_sheet", new { layoutName = "C-301" });
            // viewportScale 100 means 1:100, stored as customScale 1 / 100 = 0.01.
            Ok("add_viewport", new { layoutName = "C-301", centerX = 9, centerY = 6, width = 16, height = 10, viewportScale = 100 });
            var listed = Ok("list_viewports", new { layoutName = "C-301" })["viewports"].Single();
            Assert.Equal(0.01, (double)listed["customScale"], 6);
            string vp = (string)listed["handle"];

            // the 30 x 30 parcel in a 16 x 10 window: view height max(30, 30 / 1.6) * 1.08, centred on the box
            var zoomed = Ok("zoom_viewport_to_box", new { sheetName = "C-301", viewportHandle = vp, boxHandle = ParcelHandle(), scale = "1:500" })["viewport"];
            Assert.Equal(32.4, (double)zoomed["view"]["viewHeight"], 6);
            // customScale is paper height over view height: 10 / 32.4.
            Assert.Equal(10 / 32.4, (double)zoomed["scale"]["customScale"], 6);
            // The view is centred on the parcel, whose centre lies at x = 35.
            Assert.Equal(35.0, (double)zoomed["view"]["viewTarget"]["x"], 6);
            Assert.Equal("1:500", (string)zoomed["scale"]["annotationScale"]);

            // on Main St: the 300 m chord fitted to the window's aspect, centred on station 150
            var onAlignment = Ok("set_viewport_view", new { sheetName = "C-301", viewportHandle = vp, alignmentName = "Main St" })["viewport"];
            // The 300 m width governs because the alignment has no height: 300 / 1.6 = 187.5,
            // times the same 1.08 margin.
            Assert.Equal(300 / 1.6 * 1.08, (double)onAlignment["view"]["viewHeight"], 6);
            Assert.Equal(150.0, (double)onAlignment["view"]["viewTarget"]["x"], 6);

            var direct = Ok("set_viewport_direct", new { sheetName = "C-301", viewportHandle = vp, viewCenterX = 10, viewCenterY = 20, viewHeight = 50, displayLocked = false, annotationScale = "1:100" })["viewportReadback"];
            // customScalePerU is paper height over view height: 10 / 50 = 0.2.
            Assert.Equal(0.2, (double)direct["customScalePerU"], 9);
            Assert.False((bool)direct["locked"]);
            Assert.Equal("1:100", (string)direct["annotationScale"]);
            // A later list_viewports reads back the centre set by set_viewport_direct.
            Assert.Equal(20.0, (double)Ok("list_viewports", new { layoutName = "C-301" })["viewports"][0]["viewCenterY"]);

            // A missing sheet gives set_viewport_direct its own hint to call create_sheet, unlike
            // the plain add_viewport error below.
            Assert.Equal("Sheet 'Nope' not found. Call create_sheet first.", Error(Call("set_viewport_direct", new { sheetName = "Nope", viewportHandle = vp, viewCenterX = 1, viewCenterY = 1, viewHeight = 5 })));
            Assert.Equal("Layout 'Nope' not found.", Error(Call("add_viewport", new { layoutName = "Nope" })));
        }

        [Fact]
        public void PlanProfileSheetIsMadeForAnAlignmentAndAnnotated()
        {
            var frames = Ok("read_view_frames")["frames"];
            Assert.Equal(new[] { "VF-1", "VF-2", "VF-3" }, frames.Select(f => (string)f["name"]));
            Assert.Equal("Main St", (string)frames[0]["alignmentName"]);
            Assert.Equal(150.0, (double)frames[0]["endStation"]);
            // VF-3 follows Cross St, which runs along y, so its frame is turned 90 degrees.
            Assert.Equal(90.0, (double)frames[2]["rotationDeg"]);

            Ok("create_profile_view", new { alignmentName = "Main St", originX = 0, originY = -300 });
            var pp = Ok("create_pp_layout", new
            {
                sheetName = "C-101", viewFrameHandle = (string)frames[0]["handle"], sheetSize = "ARCH D", horizontalScale = "1:500", verticalScale = "1:50",
                attributes = new { PROJECT = "MAIN ST", SHEET_NO = "C-101" },
            });
            // the 150 x 80 frame in the 34.488 x 11.496 plan window: 80 * 1.05
            Assert.Equal(84.0, (double)pp["planViewH"], 6);
            var plan = Ok("list_viewports", new { layoutName = "C-101" })["viewports"].Single(v => (string)v["handle"] == (string)pp["planVpHandle"]);
            // The plan view is centred on the 150 m frame along Main St: x = 75.
            Assert.Equal(75.0, (double)plan["viewTarget"]["x"]);
            var layout = (Layout)LayoutManager.Current.GetLayoutId("C-101").GetObject(OpenMode.ForRead);
            // ARCH D maps to the canonical 36 by 24 inch media.
            Assert.Equal("ARCH_D_(36.00_x_24.00_Inches)", layout.CanonicalMediaName);
            var sheetText = ((BlockTableRecord)layout.BlockTableRecordId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<MText>().Select(m => m.Contents).ToList();
            Assert.Contains("MAIN ST", sheetText);
            Assert.Contains("C-101", sheetText);
            // the scale cells take the requested scales when the attributes give none
            Assert.Contains("1:500", sheetText);
            Assert.Contains("1:50", sheetText);

            // no alignmentName: the one under the plan window; the plan window shows stations -51..201, the profile all of 0..300
            var labels = Ok("annotate_pp_sheet", new { sheetName = "C-101", planViewportHandle = (string)pp["planVpHandle"], profileViewportHandle = (string)pp["profileVpHandle"], stationInterval = 100 });
            Assert.Equal("Main St", (string)labels["alignmentName"]);
            Assert.Equal(new[] { "0+000", "0+100", "0+200", "0+300" }, labels["labels"].Select(l => (string)l["text"]));
            // The window is 84 high and 84 * 34.488 / 11.496 = 252 wide, so centred on 75 it shows
            // stations -51..201. Station 100 is 25 m right of centre, which is 25 * 11.496 / 84
            // paper units right of the window's paper centre x of 18.
            Assert.Equal(18 + 25 * 11.496 / 84, (double)labels["labels"][1]["plan"]["x"], 3);
            // Station 300 is past 201, so it has no plan label, though the profile below still
            // gets one.
            Assert.Equal(JTokenType.Null, labels["labels"][3]["plan"].Type);
            Assert.Equal("0+300", ((MText)Get((string)labels["labels"][3]["profile"]["handle"])).Contents);
            // VF-3 is turned 90°: its plan window, twisted level, shows Cross St's stations
            var vf3 = Ok("create_pp_layout", new { sheetName = "C-103", viewFrameHandle = (string)frames[2]["handle"], sheetSize = "ARCH D", horizontalScale = "1:500", verticalScale = "1:50" });
            var crossLabels = Ok("annotate_pp_sheet", new { sheetName = "C-103", planViewportHandle = (string)vf3["planVpHandle"], alignmentName = "Cross St" })["labels"];
            // Only labels that have a plan position are kept; the rest fall outside VF-3's window.
            Assert.Equal(new[] { "0+000", "0+100", "0+200" }, crossLabels.Where(l => l["plan"].Type == JTokenType.Object).Select(l => (string)l["text"]));

            // Errors from create_pp_layout are tagged with the step that failed, here reading the
            // view frame.
            Assert.Equal("[step:read-viewframe] ViewFrame handle FFFF not found in drawing.", Error(Call("create_pp_layout", new { sheetName = "C-102", viewFrameHandle = "FFFF", sheetSize = "ARCH D", horizontalScale = "1:500", verticalScale = "1:50" })));
            Assert.Equal("Layout 'Nope' not found.", Error(Call("annotate_pp_sheet", new { sheetName = "Nope", planViewportHandle = (string)pp["planVpHandle"] })));
            // A real viewport handle is still refused when it belongs to a different layout than
            // the one named.
            Assert.Equal($"Handle '{pp["planVpHandle"]}' is not a viewport on layout 'Layout1'.", Error(Call("annotate_pp_sheet", new { sheetName = "Layout1", planViewportHandle = (string)pp["planVpHandle"] })));
        }

        [Fact]
        public void TitleBlockAttributesAreUpdated()
        {
            // The lower-case blockName still finds the TITLE block; rotation is given in degrees
            // and stored as 90° = π/2 radians.
            var r = Ok("update_block_attributes", new { sheetName = "Layout1", blockName = "title", attributes = new { SHEET_NO = "C-101", TITLE = "MAIN ST PLAN AND PROFILE" }, rotation = 90 });
            // Only the two named tags are counted as updated.
            Assert.Equal(2, (int)r["attributesUpdated"]);
            var insert = (BlockReference)Get((string)r["blockHandle"]);
            Assert.Equal(Math.PI / 2, insert.Rotation, 9);
            // The attributes turn with the block.
            Assert.All(insert.AttributeCollection.Cast<ObjectId>(), id => Assert.Equal(Math.PI / 2, ((AttributeReference)id.GetObject(OpenMode.ForRead)).Rotation, 9));
            // Keyed by tag so each value is checked by name regardless of attribute order.
            var values = insert.AttributeCollection.Select(id => (AttributeReference)id.GetObject(OpenMode.ForRead)).ToDictionary(a => a.Tag, a => a.TextString);
            Assert.Equal("C-101", values["SHEET_NO"]);
            Assert.Equal("MAIN ST PLAN AND PROFILE", values["TITLE"]);

            Assert.Equal("Layout 'Nope' not found.", Error(Call("update_block_attributes", new { sheetName = "Nope", blockName = "TITLE", attributes = new { TITLE = "X" } })));
            // An unknown block name on an existing layout gets a different error from an unknown
            // layout.
            Assert.StartsWith("Block reference not found", Error(Call("update_block_attributes", new { sheetName = "Layout1", blockName = "NOPE", attributes = new { TITLE = "X" } })));
        }

        [Fact]
        public void TextLeaderDimensionsAndHatchAreAddedAndReadBack()
        {
            ObjectId circle;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                // A circle of radius 8 at (200,50) gives the radial and diametric dimensions a
                // curve to measure.
                circle = ms.AppendEntity(new Circle(new Point3d(200, 50, 0), Vector3d.ZAxis, 8));
                tr.Commit();
            }

            string text = (string)Ok("add_text", new { insertion = new { x = 10, y = 60 }, text = "MAIN ST", height = 2.5, layer = "C-ANNO" })["handle"];
            var leader = Ok("add_leader", new { points = new[] { new { x = 150, y = 0 }, new { x = 160, y = 20 } }, text = "EXIST. MH" });
            // Rotation 0 measures only the x span of (0,0)-(30,40), which is 30; the aligned
            // dimension below measures the full 3-4-5 length, 50.
            string linear = (string)Ok("dim_linear", new { point1 = new { x = 0, y = 0 }, point2 = new { x = 30, y = 40 }, dimLineLocation = new { x = 15, y = -5 }, rotation = 0 })["handle"];
            string aligned = (string)Ok("dim_aligned", new { point1 = new { x = 0, y = 0 }, point2 = new { x = 30, y = 40 }, dimLineLocation = new { x = 15, y = -5 } })["handle"];
            // The leader point (215,50) is 15 right of the centre, outside the circle.
            string radius = (string)Ok("dim_radius", new { handle = circle.Handle.ToString(), leaderLocation = new { x = 215, y = 50 } })["handle"];
            string diameter = (string)Ok("dim_diameter", new { handle = circle.Handle.ToString(), leaderLocation = new { x = 200, y = 65 } })["handle"];
            string hatch = (string)Ok("create_hatch", new { boundaryHandle = ParcelHandle(), pattern = "ANSI37" })["handle"];
            var mtext = Ok("add_mtext", new { layout = "Layout1", insertion = new { x = 1, y = 10 }, text = "GENERAL NOTES\\P1. SEE SPEC.", height = 0.2, width = 5 });
            Assert.Equal("Layout1", (string)mtext["space"]);

            var scene = Ok("read_scene")["elements"].ToDictionary(e => (string)e["handle"]);
            Assert.Equal("MAIN ST", (string)scene[text]["text"]);
            Assert.Equal("C-ANNO", (string)scene[text]["layer"]);
            Assert.Equal("Leader", (string)scene[(string)leader["handle"]]["type"]);
            Assert.Equal("EXIST. MH", (string)scene[(string)leader["textHandle"]]["text"]);
            Assert.Equal(161.25, (double)scene[(string)leader["textHandle"]]["points"][0]["x"]);
            Assert.Equal(new[] { "RotatedDimension", "AlignedDimension", "RadialDimension", "DiametricDimension", "Hatch" },
                new[] { linear, aligned, radius, diameter, hatch }.Select(h => (string)scene[h]["type"]));
            // Rounded to nine places so exact literals match: 30, 50, radius 8, and diameter 2 * 8
            // = 16.
            Assert.Equal(new[] { 30.0, 50.0, 8.0, 16.0 }, new[] { linear, aligned, radius, diameter }.Select(h => Math.Round(((Dimension)Get(h)).Measurement, 9)));
            // The hatch fills the 30 by 30 parcel, so its area is 900.
            Assert.Equal(900.0, ((Hatch)Get(hatch)).Area, 6);
            // The \P paragraph code in MText contents reads back as a newline in Text.
            Assert.Equal("GENERAL NOTES\n1. SEE SPEC.", ((MText)Get((string)mtext["handle"])).Text);

            Assert.Equal("Layout 'Nope' not found. Use list_layouts to see available sheets.", Error(Call("add_text", new { layout = "Nope", insertion = new { x = 0, y = 0 }, text = "X", height = 1 })));
            // A polyline handle is refused because radial dimensions need an arc or a circle.
            Assert.Equal("dim_radius: Polyline has no radius — dim_radius/dim_diameter need an Arc or Circle.", Error(Call("dim_radius", new { handle = ParcelHandle(), leaderLocation = new { x = 0, y = 0 } })));
            // height has no default, so add_text fails without it.
            Assert.Equal("add_text: 'height' is required.", Error(Call("add_text", new { insertion = new { x = 0, y = 0 }, text = "X" })));
        }

        [Fact]
        public void XrefPathsAreFixedAndUnderlaysListed()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xref-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string old = Path.Combine(dir, "base.dwg"), moved = Path.Combine(dir, "survey", "base.dwg"), image = Path.Combine(dir, "capture.png");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.WriteAllText(moved, "{}");
            File.WriteAllText(image, "png");
            // The xref is attached at a path where no file was written, so it starts out
            // unresolved.
            Doc.Database.AttachXref(old, "BASE");

            // Twist 90 rotates the image about its centre (100,50). The unrotated lower-left
            // corner is (-5,-2) from the centre; turned 90° counter-clockwise that offset becomes
            // (2,-5), which puts the origin at (102,45).
            Ok("overlay_attach", new { imagePath = image, viewExtents = new { centerX = 100, centerY = 50, widthModel = 10, heightModel = 4, viewTwistDeg = 90 } });
            var before = Ok("list_underlays");
            var img = before["images"].Single();
            Assert.Equal(new[] { 102.0, 45.0, 10, 4, 90 }, new[] { img["origin"]["x"], img["origin"]["y"], img["widthModel"], img["heightModel"], img["rotationDeg"] }.Select(t => (double)t));
            Assert.Equal("FileNotFound", (string)before["xrefs"].Single()["status"]);

            // One mapping names a real xref and one does not; only the first is repathed, and the
            // second gets its own error in results.
            var fix = Ok("fix_xref_paths", new { xrefMappings = new object[] { new { blockName = "BASE", newPath = moved }, new { blockName = "NOPE", newPath = moved } } });
            Assert.Equal(1, (int)fix["repathed"]);
            Assert.True((bool)fix["reloaded"]);
            Assert.StartsWith("No xref/underlay block with this exact name", (string)fix["results"][1]["error"]);
            var after = Ok("list_underlays")["xrefs"].Single();
            // After the fix the xref points at the file written under survey, and the listing now
            // finds it.
            Assert.Equal(moved, (string)after["path"]);
            Assert.True((bool)after["found"]);

            // the image is the smallest thing under its centre
            Assert.Equal("RasterImage", (string)Ok("select_at_point", new { point = new { x = 100, y = 50 } })["entities"][0]["type"]);

            // fix_xref_paths with no arguments fails and shows the mapping shape it expects.
            Assert.Equal("xrefMappings[] is required: [{ blockName, newPath }, ...].", Error(Call("fix_xref_paths")));
            // A DGN path that does not exist is refused with the full path in the message.
            Assert.Equal("DGN file not found: " + Path.Combine(dir, "site.dgn"), Error(Call("dgn_import", new { filePath = Path.Combine(dir, "site.dgn"), model = "Default" })));
        }
    }
}
