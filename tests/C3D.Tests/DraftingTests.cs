/*
 * Drives the drafting actions one by one and checks each by reading the result back, mostly as
 * geometry, with expected values worked from the inputs. Some steps rely on entities the drawing
 * starts with: two closed polylines of area 900 on layer C-PARCEL and a text reading LOT 1. Within
 * a test, later calls act on handles returned earlier, so each expected number carries forward the
 * moves, copies and edits before it. Lines for separate edits are drawn at separate y values, so
 * each edit acts on the pair it names.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3D.Tests
{
    /// <summary>The drafting domain's jobs through DomainRouter.Route, against the stand-in drawing.</summary>
    public class DraftingTests : Drawing
    {
        [Fact]
        public void DrawJobs()
        {
            // A 3-4-5 line measures 5.
            Assert.Equal(5.0, (double)Geometry(Line(0, 0, 3, 4))["length"], 9);
            var pl = Geometry((string)Draft("draw_polyline", new { vertices = new[] { Pt(0, 0), Pt(10, 0), Pt(10, 10) }, closed = true })["entityId"]);
            Assert.True((bool)pl["closed"]);
            // Closed, the three vertices give 10 + 10 + √200 ≈ 34.14, counting the closing side.
            Assert.Equal(20 + Math.Sqrt(200), (double)pl["length"], 9);
            Assert.Equal(5.0, (double)Geometry((string)Draft("draw_circle", new { center = Pt(50, 50), radius = 5 })["entityId"])["radius"]);
            var arc = Geometry((string)Draft("draw_arc", new { center = Pt(0, 0), radius = 10, startAngle = 0, endAngle = 90 })["entityId"]);
            // A 90° arc of radius 10 is a quarter of 20π, which is 5π.
            Assert.Equal(5 * Math.PI, (double)arc["length"], 9);
            var rect = Geometry((string)Draft("draw_rectangle", new { corner1 = Pt(0, 0), corner2 = Pt(4, 2) })["entityId"]);
            Assert.Equal(4, (int)rect["vertexCount"]);
            // The rectangle is four vertices, closed, so its length is the perimeter 2 × (4 + 2) =
            // 12.
            Assert.Equal(12.0, (double)rect["length"], 9);
            var ellipse = Geometry((string)Draft("draw_ellipse", new { center = Pt(100, 0), majorAxisEnd = Pt(103, 0) })["entityId"]);
            // Given only a major axis end 3 m from the centre, the ellipse reaches 1.5 in y, half
            // the major radius.
            Assert.Equal(103.0, (double)ellipse["bounds"]["maxX"], 6);
            Assert.Equal(1.5, (double)ellipse["bounds"]["maxY"], 6);
            Assert.Equal("Spline", (string)Geometry((string)Draft("draw_spline", new { fitPoints = new[] { Pt(0, 0), Pt(5, 5), Pt(10, 0) } })["entityId"])["type"]);
            // A spline drawn closed reports closed when measured.
            Assert.True((bool)Draft("measure_area", new { handle = (string)Draft("draw_spline", new { fitPoints = new[] { Pt(0, 0), Pt(5, 5), Pt(10, 0) }, closed = true })["entityId"] })["closed"]);
            Assert.Equal("Xline", (string)Geometry((string)Draft("draw_xline", new { point1 = Pt(0, 0), point2 = Pt(3, 4) })["entityId"])["type"]);
            // @base is written that way because base is a C# keyword. The ray lands on the layer
            // named in the call.
            var ray = Draft("list_objects", new { handles = new[] { (string)Draft("draw_ray", new { @base = Pt(0, 0), through = Pt(3, 4), layer = "C-RAY" })["entityId"] } })["objects"][0];
            Assert.Equal(new[] { "Ray", "C-RAY" }, new[] { (string)ray["type"], (string)ray["layer"] });
            var point = Geometry((string)Draft("draw_point", new { location = Pt(7, 8) })["entityId"]);
            Assert.Equal(7.0, (double)point["x"]);
            // A line with no end is refused.
            Assert.Contains("end required", (string)Draft("draw_line", new { start = Pt(0, 0) })["error"]);
        }

        [Fact]
        public void ModifyJobs()
        {
            string l = Line(0, 0, 10, 0);
            // Moving by (5, 5) puts l at (5, 5)–(15, 5).
            Draft("move", new { handles = new[] { l }, basePoint = Pt(0, 0), secondPoint = Pt(5, 5) });
            Assert.Equal(5.0, (double)Geometry(l)["start"]["y"], 9);
            // The copy shifted by (0, 10) lies at (5, 15)–(15, 15). Rotating it 90° about its
            // start lifts the end to (5, 25).
            string c = (string)Draft("copy", new { handle = l, basePoint = Pt(0, 0), secondPoint = Pt(0, 10) })["newHandles"][0];
            Draft("rotate", new { handle = c, basePoint = Pt(5, 15), angle = 90 });
            Assert.Equal(25.0, (double)Geometry(c)["end"]["y"], 9);
            // Scaling l by 2 about its start (5, 5) sends its end from (15, 5) to (25, 5).
            Draft("scale", new { handle = l, basePoint = Pt(5, 5), factor = 2 });
            Assert.Equal(25.0, (double)Geometry(l)["end"]["x"], 9);
            // Mirroring about the y axis gives a new line from (−5, 5) to (−25, 5), and l itself
            // stays.
            string m = (string)Draft("mirror", new { handle = l, point1 = Pt(0, 0), point2 = Pt(0, 1) })["newHandles"][0];
            Assert.Equal(-25.0, (double)Geometry(m)["end"]["x"], 9);
            // Offsetting the line at y = 5 by 3 toward (10, 0) gives y = 2, so o runs (5, 2)–(25,
            // 2).
            string o = (string)Draft("offset", new { handle = l, distance = 3, throughPoint = Pt(10, 0) })["newHandles"][0];
            Assert.Equal(2.0, (double)Geometry(o)["start"]["y"], 9);
            // Two rows by three columns is six places; the original fills one, so five copies are
            // made.
            Assert.Equal(5, (int)Draft("array_rect", new { handle = o, rows = 2, columns = 3, rowSpacing = 10, columnSpacing = 30 })["copiesCreated"]);
            var polar = Draft("array_polar", new { handle = o, center = Pt(0, 0), count = 4 });
            // Four places around the origin are 90° apart. newHandles[1] is the 180° copy, with
            // (5, 2) turned to (−5, −2), so the list starts at 90° and leaves out the original.
            Assert.Equal(-2.0, (double)Geometry((string)polar["newHandles"][1])["start"]["y"], 9);

            string rect = (string)Draft("draw_rectangle", new { corner1 = Pt(0, 100), corner2 = Pt(10, 110) })["entityId"];
            // The window takes in only the two vertices at x = 10. Moving them 5 along x makes the
            // 10 × 10 square 15 × 10 = 150.
            Assert.Equal(1, (int)Draft("stretch", new { handle = rect, corner1 = Pt(8, 99), corner2 = Pt(12, 111), basePoint = Pt(0, 0), secondPoint = Pt(5, 0) })["stretchedCount"]);
            Assert.Equal(150.0, (double)Draft("measure_area", new { handle = rect })["area"], 9);
            // Exploding the closed four-vertex rectangle gives four Line entities.
            var parts = Draft("explode", new { handle = rect })["newHandles"].Select(h => (string)Geometry((string)h)["type"]).ToList();
            Assert.Equal(new[] { "Line", "Line", "Line", "Line" }, parts);
            // m is erased, and reading it afterward reports WasErased.
            Assert.Equal(1, (int)Draft("erase", new { handles = new[] { m } })["erasedCount"]);
            Assert.Contains("WasErased", (string)Draft("get_object_geometry", new { handle = m })["error"]);
            // Move without handles is refused.
            Assert.Contains("handles required", (string)Draft("move", new { basePoint = Pt(0, 0), secondPoint = Pt(1, 1) })["error"]);
        }

        [Fact]
        public void EditJobs()
        {
            string h = Line(0, 0, 10, 0), v = Line(5, -5, 5, 5);
            // h runs along y = 0 and v crosses it at x = 5. Trimming with the pick at (8, 0)
            // leaves a line from (5, 0) to (10, 0), the part on the picked side.
            Assert.Equal(1, (int)Draft("trim", new { cuttingEdges = new[] { v }, objectsToTrim = new[] { h }, nearPoint = Pt(8, 0) })["trimmedCount"]);
            var lines = Draft("scan_model_space", new { entityTypes = new[] { "Line" } })["entities"];
            Assert.Contains(lines, e => (double)e["start"]["x"] == 5 && (double)e["end"]["x"] == 10 && (double)e["start"]["y"] == 0);
            // This cutting edge meets the line only at the line's end (10, −3), so nothing is
            // trimmed and the line is listed as skipped.
            var skipped = Draft("trim", new { cuttingEdges = new[] { Line(10, -4, 10, -2) }, objectsToTrim = new[] { Line(0, -3, 10, -3) } })["skipped"][0];
            Assert.Contains("endpoint", (string)skipped["reason"]);

            string e1 = Line(0, 20, 4, 20);
            // e1 ends at x = 4 and is extended to the boundary at x = 10.
            Draft("extend", new { boundaryEdges = new[] { Line(10, 15, 10, 25) }, objectsToExtend = new[] { e1 } });
            Assert.Equal(10.0, (double)Geometry(e1)["end"]["x"], 9);

            string f1 = Line(0, 40, 10, 40), f2 = Line(12, 42, 12, 60);
            // The two lines would meet at (12, 40). With radius 2 the tangent points are exactly
            // their ends (10, 40) and (12, 42), so both ends stay put and an arc centred at (10,
            // 42) is added.
            Draft("fillet", new { handle1 = f1, handle2 = f2, radius = 2 });
            Assert.Equal(10.0, (double)Geometry(f1)["end"]["x"], 9);
            Assert.Equal(42.0, (double)Geometry(f2)["start"]["y"], 9);
            // Single expects the fillet's arc to be the only Arc found.
            var arc = Draft("find_entities", new { entityTypes = new[] { "Arc" } })["entities"].Single();
            Assert.Equal(2.0, (double)Geometry((string)arc["handle"])["radius"], 9);

            string c1 = Line(0, 80, 10, 80), c2 = Line(12, 82, 12, 100);
            // Chamfering 2 back from the corner (12, 80) leaves c1 ending at x = 10.
            Draft("chamfer", new { handle1 = c1, handle2 = c2, distance = 2 });
            Assert.Equal(10.0, (double)Geometry(c1)["end"]["x"], 9);

            // Breaking at x = 3 and x = 6 drops the middle and leaves two pieces.
            Assert.Equal(2, Draft("break", new { handle = Line(0, 120, 10, 120), breakPoint = Pt(3, 120), breakPoint2 = Pt(6, 120) })["createdHandles"].Count());
            string pl = (string)Draft("draw_polyline", new { vertices = new[] { Pt(0, 140), Pt(10, 140) } })["entityId"];
            // join keeps the polyline's handle and takes in the 10 m line, giving 20.
            Assert.Equal(pl, (string)Draft("join", new { handles = new[] { pl, Line(10, 140, 10, 150) } })["newHandle"]);
            Assert.Equal(20.0, (double)Geometry(pl)["length"], 9);
            // lengthen adds 5 to a 10 m line, giving 15.
            Assert.Equal(15.0, (double)Draft("lengthen", new { handle = Line(0, 160, 10, 160), value = 5 })["newLength"], 9);
            Draft("pedit", new { handle = pl, operation = "close" });
            Assert.True((bool)Geometry(pl)["closed"]);
            // src is drawn on layer SRC, and match_properties copies that layer to the target.
            string src = Line(0, 200, 1, 200, "SRC"), dst = Line(0, 210, 1, 210);
            Assert.Equal(1, (int)Draft("match_properties", new { sourceHandle = src, targetHandles = new[] { dst } })["matchedCount"]);
            Assert.Equal("SRC", (string)Geometry(dst)["layer"]);
        }

        [Fact]
        public void LayerJobs()
        {
            Draft("create_layer", new { name = "L1", color = 3, linetype = "DASHED" });
            // L1 becomes current, so the next line lands on it.
            Draft("set_current_layer", new { name = "L1" });
            string l = Line(0, 0, 1, 0);
            Assert.Equal("L1", (string)Geometry(l)["layer"]);
            // L1 is turned off, frozen and locked in turn; list_layers then shows all three flags
            // with L1 still current.
            Draft("set_layer_on_off", new { name = "L1", on = false });
            Draft("freeze_layer", new { name = "L1" });
            Draft("lock_layer", new { name = "L1" });
            var list = Draft("list_layers");
            var l1 = list["layers"].Single(x => (string)x["name"] == "L1");
            Assert.Equal("L1", (string)list["current"]);
            Assert.Equal(3, (int)l1["color"]);
            Assert.Equal("DASHED", (string)l1["linetype"]);
            Assert.True((bool)l1["isOff"] && (bool)l1["isFrozen"] && (bool)l1["isLocked"]);
            // Moving a line on the locked L1 is refused.
            Assert.Contains("OnLockedLayer", (string)Draft("move", new { handle = l, basePoint = Pt(0, 0), secondPoint = Pt(1, 0) })["error"]);
            // Layer names are compared without regard to case, so l1 clashes with L1.
            Assert.Contains("already exists", (string)Draft("create_layer", new { name = "l1" })["error"]);

            // This line is on layer 0, not the locked L1, so set_linetype can change it.
            string other = Line(0, 5, 1, 5, "0");
            Assert.Equal(1, (int)Draft("set_linetype", new { handles = new[] { other }, linetype = "HIDDEN" })["entitiesModified"]);
            Assert.Contains("HIDDEN", Draft("list_linetypes")["linetypes"].Select(t => (string)t));
            Assert.Equal("HIDDEN", (string)Draft("list_objects", new { handle = other })["objects"][0]["linetype"]);
            // A linetype that isn't loaded is refused.
            Assert.Contains("not loaded", (string)Draft("set_linetype", new { handle = other, linetype = "NO_SUCH" })["error"]);
        }

        [Fact]
        public void MeasureAndQueryJobs()
        {
            var d = Draft("measure_distance", new { point1 = Pt(0, 0), point2 = Pt(3, 4) });
            // From (0, 0) to (3, 4) the distance is 5 and the angle is atan2(4, 3) ≈ 53.13°.
            Assert.Equal(5.0, (double)d["distance"], 9);
            Assert.Equal(Math.Atan2(4, 3) * 180 / Math.PI, (double)d["angleDegrees"], 9);
            // The right triangle with legs 4 and 3 has area 6.
            Assert.Equal(6.0, (double)Draft("measure_area", new { points = new[] { Pt(0, 0), Pt(4, 0), Pt(0, 3) } })["area"], 9);
            string l = Line(0, 0, 3, 4);
            // (1.5, 2) is the midpoint of l, so l is among the objects found there.
            Assert.Contains(l, Draft("identify_point", new { point = Pt(1.5, 2) })["onObjects"].Select(t => (string)t));
            Assert.Equal("Line", (string)Draft("list_objects", new { handles = new[] { l } })["objects"][0]["type"]);
            Assert.Equal(2.0, (double)Draft("set_ltscale", new { scale = 2 })["ltscale"]);

            var parcels = Draft("scan_model_space", new { entityTypes = new[] { "Polyline" }, layers = new[] { "C-PARCEL" } });
            Assert.Equal(2, (int)parcels["count"]);
            // The first of the two closed C-PARCEL polylines measures 900.
            Assert.Equal(900.0, (double)Draft("measure_area", new { handle = (string)parcels["entities"][0]["handle"] })["area"], 9);
            // The text match ignores case, so lot finds LOT 1.
            Assert.Equal("LOT 1", (string)Draft("find_entities", new { textContains = "lot" })["entities"].Single()["text"]);
            // The layer pattern parcel matches C-PARCEL, and only one such entity lies within 2 of
            // (50, 21).
            Assert.Single(Draft("find_entities", new { layerPattern = "parcel", nearPoint = Pt(50, 21), radius = 2 })["entities"]);
            Assert.Equal(1, (int)Draft("scan_model_space", new { window = new { minX = 60, minY = 30, maxX = 70, maxY = 40 }, layers = new[] { "C-PARCEL" } })["count"]);
            // A window skips over an entity without extents (an xline) instead of failing.
            Draft("draw_xline", new { point1 = Pt(0, 0), point2 = Pt(3, 4), layer = "C-PARCEL" });
            Assert.Equal(1, (int)Draft("scan_model_space", new { window = new { minX = 60, minY = 30, maxX = 70, maxY = 40 }, layers = new[] { "C-PARCEL" } })["count"]);
            // maxVertices 2 cuts the vertex list to two and flags it as truncated.
            var g = Draft("get_object_geometry", new { handle = (string)parcels["entities"][0]["handle"], maxVertices = 2 })["entities"][0];
            Assert.Equal(2, g["vertices"].Count());
            Assert.True((bool)g["verticesTruncated"]);
        }

        [Fact]
        public void TextAndDimensionJobs()
        {
            // Rotation is given and returned in degrees.
            var text = Geometry((string)Draft("add_text", new { insertion = Pt(5, 3), text = "Hello", height = 2, rotation = 30 })["handle"]);
            Assert.Equal("Hello", (string)text["text"]);
            Assert.Equal(30.0, (double)text["rotationDegrees"], 9);
            // The C# literal holds A\PB. \P is the MText paragraph break, and it comes back as a
            // newline.
            Assert.Equal("A\nB", (string)Geometry((string)Draft("add_mtext", new { insertion = Pt(0, 0), text = "A\\PB", height = 2, width = 10 })["handle"])["text"]);
            string parcel = (string)Draft("scan_model_space", new { layers = new[] { "C-PARCEL" }, entityTypes = new[] { "Polyline" } })["entities"][0]["handle"];
            // Hatching a closed parcel reports its area, 900; an open line is refused.
            Assert.Equal(900.0, (double)Draft("create_hatch", new { boundaryHandle = parcel, pattern = "SOLID" })["area"], 9);
            Assert.Contains("not closed", (string)Draft("create_hatch", new { boundaryHandle = Line(0, 0, 1, 1) })["error"]);

            // With rotation 0 the dimension measures only the x span, 30. Without a rotation it
            // gives the full distance √(30² + 40²) = 50, as dim_aligned does.
            Assert.Equal(30.0, (double)Draft("dim_linear", new { point1 = Pt(0, 0), point2 = Pt(30, 40), dimLineLocation = Pt(0, -5), rotation = 0 })["measurement"], 9);
            Assert.Equal(50.0, (double)Draft("dim_linear", new { point1 = Pt(0, 0), point2 = Pt(30, 40), dimLineLocation = Pt(0, -5) })["measurement"], 9);
            Assert.Equal(50.0, (double)Draft("dim_aligned", new { point1 = Pt(0, 0), point2 = Pt(30, 40), dimLineLocation = Pt(-5, 5) })["measurement"], 9);
            string circle = (string)Draft("draw_circle", new { center = Pt(100, 100), radius = 5 })["entityId"];
            // Radius 5 and diameter 10 are read from the circle; a polyline is refused.
            Assert.Equal(5.0, (double)Draft("dim_radius", new { handle = circle, leaderLocation = Pt(110, 100) })["measurement"], 9);
            Assert.Equal(10.0, (double)Draft("dim_diameter", new { handle = circle, leaderLocation = Pt(100, 110) })["measurement"], 9);
            Assert.Contains("need an Arc or Circle", (string)Draft("dim_radius", new { handle = parcel, leaderLocation = Pt(0, 0) })["error"]);
            var leader = Draft("add_leader", new { points = new[] { Pt(0, 0), Pt(5, 5) }, text = "NOTE" });
            // The leader's text is an entity of its own, reached through textHandle.
            Assert.Equal("NOTE", (string)Geometry((string)leader["textHandle"])["text"]);

            // The point on the line y = x nearest the text at (5, 3) is (4, 4). The line runs from
            // (10, 10) toward the origin, at 225°, yet the rotation comes back as 45°.
            var aligned = Draft("align_text_to_curve", new { textHandle = (string)Draft("add_text", new { insertion = Pt(5, 3), text = "T", height = 1 })["handle"], curveHandle = Line(10, 10, 0, 0) });
            Assert.Equal(4.0, (double)aligned["position"]["x"], 9);
            Assert.Equal(45.0, (double)aligned["rotationDegrees"], 9);
        }

        [Fact]
        public void LayoutSampleAndXrefJobs()
        {
            var a = Draft("analyze_layout_sample", new { path = DrawingFile });
            // The sample file holds 17 entities, and its C-PARCEL layer has two closed ones
            // averaging 900.
            Assert.Equal(17, (int)a["entityCount"]);
            var parcels = a["layers"].Single(l => (string)l["name"] == "C-PARCEL");
            Assert.Equal(2, (int)parcels["closedCount"]);
            Assert.Equal(900.0, (double)parcels["meanArea"]);
            var i = Draft("import_layout_sample", new { path = DrawingFile, basePoint = Pt(0, 0), insertionPoint = Pt(1000, 0), layers = new[] { "C-PARCEL" } });
            // Only C-PARCEL is imported, three entities, moved by (1000, 0); a polyline whose minX
            // was 20 now starts at 1020.
            Assert.Equal(3, (int)i["importedCount"]);
            Assert.Equal(1020.0, (double)Draft("find_entities", new { entityTypes = new[] { "Polyline" }, window = new { minX = 900 } })["entities"][0]["bounds"]["minX"], 9);
            // A missing sample path is reported in the reply's error.
            Assert.Contains("not found", (string)Draft("analyze_layout_sample", new { path = "/nowhere/sample.json" })["error"]);

            // The same file is attached as xref BASE; list_xrefs then shows one reference and that
            // its file is found.
            var x = Draft("attach_xref", new { path = DrawingFile, name = "BASE", insertionPoint = Pt(10, 10) });
            Assert.True((bool)x["ok"]);
            var xrefs = Draft("list_xrefs")["xrefs"].Single();
            Assert.Equal("BASE", (string)xrefs["name"]);
            Assert.Equal(1, (int)xrefs["referenceCount"]);
            Assert.True((bool)xrefs["found"]);
            // A second attach under the name BASE is refused, and a path that does not exist gives
            // File not found.
            Assert.Contains("already exists", (string)Draft("attach_xref", new { path = DrawingFile, name = "BASE" })["error"]);
            Assert.Contains("File not found", (string)Draft("attach_xref", new { path = "/nowhere/base.dwg" })["error"]);
        }
    }
}
