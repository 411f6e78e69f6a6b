using Xunit;
using Xunit.Abstractions;

namespace C3DAutomation.Tests
{
    public class SheetAnnotationTests : Automation
    {
        private readonly ITestOutputHelper _out;
        public SheetAnnotationTests(ITestOutputHelper o) : base(true) { _out = o; }

        [Fact]
        public void Probe()
        {
            void P(string a, object args = null) { try { _out.WriteLine(a + " => " + Call(a, args).ToString(Newtonsoft.Json.Formatting.None)); } catch (System.Exception e) { _out.WriteLine(a + " !! " + e); } }
            P("read_view_frames");
            var vf = (string)Call("read_view_frames")["frames"][0]["handle"];
            P("create_profile_view", new { alignmentName = "Main St", originX = 0, originY = -300 });
            P("create_pp_layout", new { sheetName = "C-101", viewFrameHandle = vf, sheetSize = "ARCH D", horizontalScale = "1:500", verticalScale = "1:50", attributes = new { PROJECT = "P", SHEET_NO = "1" } });
            var pp = Call("create_pp_layout", new { sheetName = "C-101", viewFrameHandle = vf, sheetSize = "ARCH D", horizontalScale = "1:500", verticalScale = "1:50" });
            P("list_viewports", new { layoutName = "C-101" });
            P("annotate_pp_sheet", new { sheetName = "C-101", planViewportHandle = (string)pp["planVpHandle"], profileViewportHandle = (string)pp["profileVpHandle"], stationInterval = 50 });
            P("annotate_pp_sheet", new { sheetName = "C-101", planViewportHandle = (string)pp["planVpHandle"] });
            P("update_block_attributes", new { sheetName = "Layout1", blockName = "TITLE", attributes = new { SHEET_NO = "7", TITLE = "X" }, rotation = 0 });
            P("set_viewport_view", new { sheetName = "C-101", viewportHandle = (string)pp["planVpHandle"], alignmentName = "Main St", scale = "1:500" });
            P("zoom_viewport_to_box", new { sheetName = "C-101", viewportHandle = (string)pp["planVpHandle"], boxHandle = vf, scale = "1:500" });
            P("set_viewport_direct", new { sheetName = "C-101", viewportHandle = (string)pp["planVpHandle"], viewCenterX = 10, viewCenterY = 20, viewHeight = 50, annotationScale = "1:100" });
            System.IO.File.WriteAllText("/tmp/auto14/img.png", "x");
            P("overlay_attach", new { imagePath = "/tmp/auto14/img.png", viewExtents = new { centerX = 100, centerY = 50, widthModel = 10, heightModel = 4, viewTwistDeg = 0 } });
            Doc.Database.AttachXref("/tmp/auto14/img.png", "XR1");
            P("list_underlays");
            P("fix_xref_paths", new { xrefMappings = new[] { new { blockName = "XR1", newPath = "/tmp/auto14/set.xml" }, new { blockName = "Nope", newPath = "/tmp" } } });
            P("list_underlays");
            P("select_at_point", new { point = new { x = 30, y = 35 } });
            P("list_layouts");
            P("create_sheet", new { layoutName = "S1" });
            P("clone_layout", new { layoutName = "S1", cloneToLayoutName = "S2" });
            P("clone_layout", new { layoutName = "Nope", cloneToLayoutName = "S3" });
            P("list_sheets");
            P("add_viewport", new { layoutName = "S1", centerX = 10, centerY = 8, width = 16, height = 10, modelX = 150, modelY = 0, viewportScale = 20 });
            P("list_viewports", new { layoutName = "S1" });
            P("list_viewports", new { layoutName = "Nope" });
            P("delete_sheet", new { layoutName = "S2" });
            P("create_sheet_set", new { name = "Set", outputPath = "/tmp/auto14/set.xml" });
            P("add_text", new { insertion = new { x = 1, y = 2 }, text = "HELLO", height = 2.5 });
            P("add_mtext", new { insertion = new { x = 1, y = 2 }, text = "A\\PB", height = 2.5, width = 20 });
            P("add_leader", new { points = new[] { new { x = 0, y = 0 }, new { x = 10, y = 10 } }, text = "NOTE" });
            P("dim_linear", new { point1 = new { x = 0, y = 0 }, point2 = new { x = 30, y = 0 }, dimLineLocation = new { x = 15, y = -5 } });
            P("dim_aligned", new { point1 = new { x = 0, y = 0 }, point2 = new { x = 30, y = 40 }, dimLineLocation = new { x = 15, y = -5 } });
            P("read_scene");
            P("viewport_capture");
            P("fix_xref_paths", new { xrefMappings = new[] { new { blockName = "X", newPath = "/tmp" } } });
            P("dgn_import", new { filePath = "/tmp/auto14/u.cs" });
        }
    }
}
