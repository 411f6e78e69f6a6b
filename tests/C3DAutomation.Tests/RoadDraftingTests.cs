/*
 * Drives road and junction drafting commands end to end through Call, then checks both the
 * returned JSON and the geometry read back from the drawing. Most tests talk to
 * draw_detailed_t_intersection through Step. Step fixes the junction id, both alignments, the
 * junction point (150,0) and the layer map, so successive steps in one test build on the same
 * scene kept under _junction. ReadBack queries read_scene by layer pattern and box. ByRole picks
 * entities by role, and XY rounds coordinates so exact tuple comparisons hold. Polyline draws bare
 * centreline polylines straight into model space for commands that take a handle.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Commands;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>Road and intersection drafting on the stand-in drawing: Main St runs
    /// (0,0)-(300,0), Cross St (150,-100)-(150,100); offsets are right-positive, so Main St's right is -y.</summary>
    public class RoadDraftingTests : Automation, IDisposable
    {
        public RoadDraftingTests() : base(true) { }

        /// <summary>
        /// xUnit makes a new instance for every test and disposes it afterwards, so the scene file
        /// named from this instance's own _junction is removed after each test.
        /// </summary>
        public void Dispose() => File.Delete(JunctionSceneStore.ScenePath(_junction));

        /// <summary>
        /// Sent with every Step call. Its seven keys are the ones probe_layers reports as required,
        /// so blanking any of them makes the intersection steps fail with a missing-keys error.
        /// </summary>
        private static readonly object LayerMap = new
        {
            cl = "C-ROAD-CL", ep = "C-ROAD-EP", curbFace = "C-ROAD-CURB", sidewalk = "C-ROAD-SWLK",
            stopBar = "C-ROAD-STOP", crosswalk = "C-ROAD-XWLK", pedRamp = "C-ROAD-RAMP",
        };

        // Each test keeps its own junction scene on disk.
        private readonly string _junction = "test_" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Builds the shared request, then overlays extra with JObject.Merge. Nested objects merge
        /// key by key, so an extra layerMap with two keys replaces only those two entries and keeps
        /// the other five.
        /// </summary>
        private JObject Step(string step, object extra = null)
        {
            var req = JObject.FromObject(new { step, junctionId = _junction, alignmentMajor = "Main St", alignmentMinor = "Cross St", junctionPoint = new { x = 150, y = 0 }, layerMap = LayerMap });
            if (extra != null) req.Merge(JObject.FromObject(extra));
            return Call("draw_detailed_t_intersection", req);
        }

        /// <summary>
        /// Returns the elements array for one layer pattern (wildcards such as C-ROAD-* are passed
        /// through) inside the box x0..x1, y0..y1.
        /// </summary>
        private JArray ReadBack(string layer, double x0, double y0, double x1, double y1) =>
            (JArray)Call("read_scene", new { layerPattern = layer, minX = x0, minY = y0, maxX = x1, maxY = y1 })["elements"];

        private static JToken ByRole(JToken list, string role) => list.First(e => (string)e["role"] == role);
        /// <summary>
        /// Rounds to three decimals so points that come through floating-point offsets and arcs
        /// compare equal to literal tuples such as (140.5, -3.5).
        /// </summary>
        private static (double, double) XY(JToken p) => (Math.Round((double)p["x"], 3), Math.Round((double)p["y"], 3));

        /// <summary>
        /// Takes flat x,y pairs; an odd trailing value is ignored because the loop runs xy.Length /
        /// 2 times. Every vertex has zero bulge and width, so the result is straight segments, and
        /// the handle comes back as the hex string the commands take.
        /// </summary>
        private string Polyline(params double[] xy)
        {
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Model space must be opened for write before AppendEntity can add to it; the
                // block table only needs read.
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var pl = new Polyline();
                for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
                var id = ms.AppendEntity(pl);
                // Without the commit, disposing the transaction would roll the new polyline back,
                // leaving the returned handle pointing at nothing.
                tr.Commit();
                return id.Handle.ToString();
            }
        }

        [Fact]
        public void JunctionFoundThenTIntersectionDrawnStepByStepReadBackAndErased()
        {
            // Main St and Cross St cross once at (150,0), so an unfiltered search yields exactly
            // one junction, of kind cross.
            var j = Call("find_plan_junctions")["junctions"].Single();
            Assert.Equal(("cross", 150.0, 0.0), ((string)j["kind"], (double)j["x"], (double)j["y"]));
            // Naming one unknown alignment fails the whole call with success false and a single
            // error naming it.
            var missing = Call("find_plan_junctions", new { alignmentNames = new[] { "Main St", "Elm St" } });
            Assert.Equal((false, "Alignment 'Elm St' not found."), ((bool)missing["success"], (string)missing["errors"].Single()));

            // Main St starts at (0,0) and runs along x, so the junction at x = 150 is station 150.
            Assert.Equal(150.0, (double)Step("resolve_junction")["majorStation"]);
            var bands = Step("draw_approach_bands");
            // The near side (right of Main St, where Cross St leaves) stops short of the mouth; the far side runs through.
            Assert.Equal(3.5, (double)ByRole(bands["entities"], "major_neg:ep_near")["offsetM"]);
            Assert.Contains("major_far:ep_far", bands["produces"].Select(t => (string)t));

            var returns = Step("draw_curb_returns");
            // The same six return entities are erased together at the end, so this count and the
            // erased count agree.
            Assert.Equal(6, (int)returns["stats"]["filleted"]);
            var ep = ByRole(returns["returnEntities"], "ep_return_neg");
            // Worked case for the right (-y) side of Main St: the edges of pavement meet at vertex
            // (146.5,-3.5), 3.5 m off each centreline. With radius 6 on this square corner the
            // centre sits 6 m back along both legs at (140.5,-9.5). The tangents are 6 m from the
            // vertex along Main St (140.5,-3.5) and along Cross St (146.5,-9.5).
            Assert.Equal((140.5, -9.5), XY(ep["center"]));
            Assert.Equal((140.5, -3.5), XY(ep["tangentA"]));
            Assert.Equal((146.5, -9.5), XY(ep["tangentB"]));
            Assert.True((bool)Step("draw_closures")["skipped"]);
            Assert.Equal(88.0, (double)Step("draw_stop_bar")["stopEntities"][0]["sta"]);
            Assert.Equal(21, Step("draw_crosswalks")["crosswalkEntities"].Count());

            // Read back: the return is an arc of radius 6 from tangent to tangent, and its band now ends at the tangent.
            var drawn = ReadBack("C-ROAD-EP", 130, -20, 170, 5);
            // The return is found by the handle the step reported, so a readback with other
            // entities on the layer still matches exactly one.
            var arc = drawn.Single(e => (string)e["handle"] == (string)ep["handle"]);
            Assert.Equal(6.0, (double)arc["radius"]);
            // The drawn arc's points run from the Cross St tangent to the Main St tangent, the
            // reverse of the tangentA, tangentB order the step reports.
            Assert.Equal(new[] { (146.5, -9.5), (140.5, -3.5) }, new[] { XY(arc["points"].First()), XY(arc["points"].Last()) });
            var band = drawn.Single(e => (string)e["handle"] == (string)ep["majorHandle"]);
            // majorHandle is the Main St band that the return trimmed. Its last vertex now stops
            // at tangent A (140.5,-3.5) instead of running into the corner.
            Assert.Equal((140.5, -3.5), XY(band["points"].Last()));

            var handles = returns["returnEntities"].Select(e => (string)e["handle"]).ToArray();
            Assert.Equal(6, (int)Call("erase_entities", new { handles })["erased"]);
            // The wildcard readback over every road layer shows none of the six handles survived
            // the erase.
            Assert.DoesNotContain(ReadBack("C-ROAD-*", 130, -20, 170, 5), e => handles.Contains((string)e["handle"]));
        }

        [Fact]
        public void JunctionToleranceDefaultIsTwoMetresInTheDrawingUnits()
        {
            // Two metres expressed in drawing units: 2 / 0.3048 = 6.562 ft and 2 / 0.9144 = 2.187
            // yd, so the tolerance follows Insunits rather than staying a fixed number.
            foreach (var (units, label, tolerance) in new[] { (UnitsValue.Feet, "ft", 6.562), (UnitsValue.Yards, "yd", 2.187) })
            {
                // Changes the database units in place; the second pass depends on
                // find_plan_junctions reading Insunits afresh on each call.
                Doc.Database.Insunits = units;
                var r = Call("find_plan_junctions");
                Assert.Equal((label, tolerance), ((string)r["units"], (double)r["toleranceModelM"]));
            }
        }

        [Fact]
        public void ExecuteAllThenCurbRampsReplacedOnRerun()
        {
            var all = Step("execute_all");
            Assert.True((bool)all["success"]);
            // execute_all runs the whole step chain in one call, and the minor road's left edge of
            // pavement is among what it reports.
            Assert.Contains(all["createdOrModifiedEntities"], e => (string)e["role"] == "minor:ep_left");

            var first = Call("draw_curb_ramps", new { junctionId = _junction, alignmentMajor = "Main St", alignmentMinor = "Cross St", junctionPoint = new { x = 150, y = 0 }, layerMap = LayerMap });
            Assert.Equal("draw_curb_ramps", (string)first["step"]);
            // Only entries carrying a handle were drawn, so the rest are filtered out before the
            // non-empty check.
            var rampHandles = first["entities"].Where(e => e["handle"] != null).Select(e => (string)e["handle"]).ToList();
            Assert.NotEmpty(rampHandles);
            // A rerun given the prior ramps erases them and rejoins the curb it split, instead of stacking a second set.
            var again = Call("draw_ped_ramps", new { junctionId = _junction, alignmentMajor = "Main St", alignmentMinor = "Cross St", junctionPoint = new { x = 150, y = 0 }, layerMap = LayerMap, priorPedRampEntities = first["entities"] });
            Assert.True((int)again["erasedPriorGeometry"] > 0);
            // Two curb splits are rejoined from the prior ramp list, and a positive erase count
            // shows the old ramps were removed before redrawing.
            Assert.Equal(2, (int)again["restoredPriorCurbSplits"]);
        }

        [Fact]
        public void JunctionSceneResolvedAndMutated()
        {
            // Bands, then returns, then the stop bar: the queries below read the junction scene
            // that these steps leave on disk under _junction.
            Step("draw_approach_bands");
            Step("draw_curb_returns");
            var stop = Step("draw_stop_bar")["stopEntities"][0];

            // Both action names return the same summary, and each lists the negative-side curb
            // return face among its elements.
            foreach (var action in new[] { "junction_scene", "get_junction_scene" })
                Assert.Contains(Call(action, new { junctionId = _junction })["summary"]["elements"], e => (string)e["id"] == "curb_return_face_neg");
            // A plain-text query resolves to scene element ids; 'stop bar' matches exactly one.
            Assert.Equal("stop_bar_minor", (string)Call("junction_resolve", new { junctionId = _junction, query = "stop bar" })["elementIds"].Single());

            var removed = Call("junction_mutate", new { junctionId = _junction, mutateOp = "remove", query = "stop bar" });
            // The remove erases the drawing entity behind the matched element, and the erased
            // handle is the one draw_stop_bar returned.
            Assert.Equal((string)stop["handle"], (string)removed["erased"].Single());
            Assert.DoesNotContain(ReadBack("C-ROAD-STOP", 0, -200, 300, 200), e => (string)e["handle"] == (string)stop["handle"]);
            // Ops that all fail (an unknown op, a remove that finds nothing) change nothing and say so.
            var failed = Call("junction_mutate", new { junctionId = _junction, ops = new object[] { new { op = "rename" }, new { op = "remove", query = "bus stop" } } });
            Assert.Equal((false, "Nothing changed: every op failed."), ((bool)failed["success"], (string)failed["message"]));

            // A larger radius redraws the curb returns it feeds (and what they feed) at that radius.
            var patched = Call("junction_mutate", new { junctionId = _junction, paramPatch = new { curbReturnRadiusM = 8 } });
            Assert.Contains("draw_curb_returns", patched["redrawSteps"].Select(t => (string)t));
            // The readback on the curb layer finds an arc of radius 8, so the patch changed the
            // drawing and not only the stored parameters.
            Assert.Contains(ReadBack("C-ROAD-CURB", 130, -20, 170, 5), e => (string)e["kind"] == "arc" && (double)e["radius"] == 8.0);
        }

        [Fact]
        public void IntersectionAndDrivewayOnCenterlinePolylines()
        {
            // Two centreline polylines that trace Main St and Cross St, so draw_intersection works
            // from raw handles instead of alignments.
            string main = Polyline(0, 0, 300, 0), cross = Polyline(150, -100, 150, 100);
            // Every key maps to the existing centreline layer, so all drawn pieces land on one
            // layer that is known to exist.
            var layers = new { curbReturn = "C-ROAD-CL", stopBar = "C-ROAD-CL", crosswalk = "C-ROAD-CL", pedRamp = "C-ROAD-CL" };
            var ix = Call("draw_intersection", new { road1Handle = main, road2Handle = cross, layerMap = layers });
            Assert.Equal(18, ix["Entities"].Count());
            Assert.Equal("Intersection at (150.00, 0.00)", (string)ix["Log"][0]);
            // Leaving out layerMap fails the draw and points the caller to a probe run.
            Assert.Equal("layerMap is required. Run with probe:true first.", (string)Call("draw_intersection", new { road1Handle = main, road2Handle = cross })["Errors"][0]);
            // the probe's example uses the keys the draw reads
            var example = Call("draw_intersection", new { probe = true })["ExampleJson"];
            Assert.Equal(("draw_intersection", "<pick from allLayers>"), ((string)example["action"], (string)example["layerMap"]?["stopBar"]));
            // each stop bar sits past the crossing road's curb line: Main St's at x = 150 +/- (6 + 1), Cross St's at y = +/-(4.2 + 1)
            var bars = Call("draw_intersection", new { road1Handle = main, road2Handle = cross, road2CurbOffset = 6.0, layerMap = new { stopBar = "C-ROAD-CL" } })["Entities"].Select(h => ((string)h).Trim('(', ')'));
            var barMids = ReadBack("C-ROAD-CL", 100, -50, 200, 50).Where(e => bars.Contains((string)e["handle"]))
                .Select(e => (XY(e["points"].First()).Item1 / 2 + XY(e["points"].Last()).Item1 / 2, XY(e["points"].First()).Item2 / 2 + XY(e["points"].Last()).Item2 / 2));
            // Sorted tuples: Main St bars at x = 150 - 7 = 143 and 150 + 7 = 157, Cross St bars at
            // y = -5.2 and 5.2, and every bar sits on its own road's centreline.
            Assert.Equal(new[] { (143.0, 0.0), (150.0, -5.2), (150.0, 5.2), (157.0, 0.0) }, barMids.OrderBy(m => m));

            var dw = Call("draw_driveway", new { centerlineHandle = main, layerMap = new { outline = "C-ROAD-CL", dropCurb = "C-ROAD-CL", hatch = "C-ROAD-CL" }, driveways = new[] { new { stationM = 50.0, side = "right" } } });
            Assert.Equal(4, dw["handles"].Count());
            // Every returned handle is upper-case hex, the same form Polyline returns.
            Assert.All(dw["handles"], h => Assert.Matches("^[0-9A-F]+$", (string)h));
            // A layerMap value naming a layer that is not in the drawing fails with the layer and
            // the key it was given for.
            Assert.Equal("Layer 'NOPE' (for 'outline') not found in drawing.", (string)Call("draw_driveway", new { centerlineHandle = main, layerMap = new { outline = "NOPE" }, driveways = new[] { new { stationM = 50.0 } } })["errors"][0]);
        }

        [Fact]
        public void FilletAndCurbReturnSolve()
        {
            // Two band lines meeting (when extended) at (30,10): the arc is tangent to both kept legs.
            var f = Call("fillet_entities", new { handleA = Polyline(0, 10, 20, 10), handleB = Polyline(30, 20, 30, 40), radiusM = 5 });
            // Radius 5 at corner (30,10): tangent A is 5 m back along the first leg at (25,10),
            // tangent B is 5 m up the second at (30,15), and the centre is 5 from both at (25,15).
            Assert.Equal(new[] { (25.0, 10.0), (30.0, 15.0), (25.0, 15.0) }, new[] { XY(f["tangentA"]), XY(f["tangentB"]), XY(f["arcCenter"]) });
            // With no layer given the arc goes on layer 0; readback shows it runs from tangent A
            // to tangent B.
            var arc = ReadBack("0", 20, 5, 35, 20).Single(e => (string)e["handle"] == (string)f["arcHandle"]);
            Assert.Equal(new[] { (25.0, 10.0), (30.0, 15.0) }, new[] { XY(arc["points"].First()), XY(arc["points"].Last()) });

            // Solves, without drawing, the same corner as the T-intersection's right-side return:
            // vertex (146.5,-3.5), kept legs heading -x along Main St and -y along Cross St,
            // radius 6.
            var s = Call("solve_curb_return", new { radiusM = 6, junctionPoint = new { x = 150, y = 0 }, vertex = new { x = 146.5, y = -3.5 }, dirSourceKeep = new { x = -1, y = 0 }, dirDestKeep = new { x = 0, y = -1 } });
            Assert.Equal(new[] { (140.5, -9.5), (140.5, -3.5), (146.5, -9.5) }, new[] { XY(s["center"]), XY(s["tangentSource"]), XY(s["tangentDest"]) });
            // A zero radius is rejected before any geometry is read, so the other fields can be
            // left out.
            Assert.Equal("radiusM must be greater than 0.", (string)Call("solve_curb_return", new { radiusM = 0 })["message"]);
        }

        [Fact]
        public void RadiusTheCornerCannotFitGetsTheSolversError()
        {
            var bands = Step("draw_approach_bands")["entities"];
            // The near band of major_neg is 20 m long; the minor band 20 m: a 40 m radius does not fit.
            var f = Call("fillet_entities", new { handleA = (string)ByRole(bands, "major_neg:ep_near")["handle"], handleB = (string)ByRole(bands, "minor:ep_left")["handle"], radiusM = 40, junctionPoint = new { x = 150, y = 0 } });
            Assert.False((bool)f["success"]);
            Assert.StartsWith("Radius 40.00 m needs 40.00 m of tangent length on each leg", (string)f["message"]);
            Assert.EndsWith("Maximum radius that fits this corner is 26.50 m.", (string)f["message"]);
        }

        [Fact]
        public void RoadBandsSectionOffsetsAndPolylineOffsets()
        {
            // Two 3.5 m lanes a side put the edge of pavement 7 m out; readback shows ep_right at
            // y = -7, right of Main St being -y.
            var rb = Call("draw_road_bands", new { alignmentName = "Main St", stationFrom = 0, stationTo = 100, lanesEachSide = 2 });
            // Roles come in a fixed order, working outward with left before right; with two lanes
            // a side only the lane_1 divider lines appear.
            Assert.Equal(new[] { "cl", "lane_1_left", "lane_1_right", "ep_left", "ep_right", "curb_face_left", "curb_face_right", "sidewalk_left", "sidewalk_right" }, rb["entities"].Select(e => (string)e["role"]));
            var epRight = ReadBack("C-ROAD-EP", -1, -10, 101, 10).Single(e => (string)e["handle"] == (string)ByRole(rb["entities"], "ep_right")["handle"]);
            Assert.Equal(new[] { (0.0, -7.0), (100.0, -7.0) }, epRight["points"].Select(XY));

            // A centerline polyline with Main St's stations mapped onto it; a taper on the right.
            string cl = Polyline(0, 0, 300, 0);
            // Stations 50..150 land on the polyline's x directly because both start at (0,0) along
            // x. offsetM -4 is left, so it lies at y = 4; the taper runs from 3.5 right at station
            // 50 to 7 right at 150, that is y -3.5 to -7.
            var so = Call("draw_section_offsets", new { centerlineHandle = cl, alignmentName = "Main St", stationFrom = 50, stationTo = 150, offsets = new object[] { new { offsetM = -4.0, role = "left_edge" }, new { offsetFromM = 3.5, offsetToM = 7.0, role = "taper" } } });
            var offs = ReadBack("C-ROAD-OFFSET", 0, -10, 300, 10);
            Assert.Equal(new[] { (50.0, 4.0), (150.0, 4.0) }, offs.Single(e => (string)e["handle"] == (string)ByRole(so["entities"], "left_edge")["handle"])["points"].Select(XY));
            var taper = offs.Single(e => (string)e["handle"] == (string)ByRole(so["entities"], "taper")["handle"])["points"];
            Assert.Equal(new[] { (50.0, -3.5), (150.0, -7.0) }, new[] { XY(taper.First()), XY(taper.Last()) });

            // Distances 10..20 along the polyline at offset 2 right give the segment
            // (10,-2)-(20,-2).
            var op = Call("draw_offsets_from_polyline", new { polylineHandle = cl, startDistanceM = 10, endDistanceM = 20, offsets = new[] { 2.0 } });
            Assert.Equal(new[] { (10.0, -2.0), (20.0, -2.0) }, ReadBack("C-ROAD-OFFSET", 5, -3, 25, -1).Single(e => (string)e["handle"] == (string)op["entities"][0]["handle"])["points"].Select(XY));

            // a taper over 41 m ends at the range end
            var tp = Call("draw_offsets_from_polyline", new { polylineHandle = cl, startDistanceM = 10, endDistanceM = 51, offsets = new[] { new { offsetFromM = 2.0, offsetToM = 4.0 } } });
            // The taper from 2 to 4 reaches its full 4 m (y = -4) exactly at distance 51.
            Assert.Equal((51.0, -4.0), XY(ReadBack("C-ROAD-OFFSET", 5, -5, 55, -1).Single(e => (string)e["handle"] == (string)tp["entities"][0]["handle"])["points"].Last()));

            Assert.StartsWith("offsets[] required", (string)Call("draw_offsets_from_polyline", new { polylineHandle = cl })["errors"][0]);
            Assert.Equal("Alignment not found: Elm St", (string)Call("draw_road_bands", new { alignmentName = "Elm St" })["errors"][0]);
        }

        [Fact]
        public void TurnPocketsAndChannelizedIslands()
        {
            // Measured back from the pocket end, since stations increase toward the junction by
            // default: storage end = 130 - 40 = 90, pocket start = 90 - 30 = 60.
            var lt = Call("draw_left_turn_pocket", new { alignmentName = "Main St", stationPocketEnd = 130, taperLengthM = 30, storageLengthM = 40, throughLaneCount = 1, leftTurnLaneCount = 1 });
            Assert.Equal((90.0, 60.0), ((double)lt["storageEndStation"], (double)lt["pocketStartStation"]));

            foreach (var action in new[] { "draw_right_turn_pocket", "draw_right_turn_lane" })
            {
                // Both action names draw the same right-turn geometry; epLayer sends the edge
                // lines to RT-EP.
                var rt = Call(action, new { alignmentName = "Main St", stationPocketEnd = 130, taperLengthM = 30, storageLengthM = 40, epLayer = "RT-EP" });
                var drawn = ReadBack("RT-EP", 0, -10, 300, 10);
                var storage = drawn.Single(e => (string)e["handle"] == (string)ByRole(rt["entities"], "ep_storage")["handle"])["points"];
                // Storage edge from 90 to 130 at y = -7, one 3.5 m lane outside the 3.5 m edge;
                // the taper then rises from -3.5 at station 60 to -7 at station 90.
                Assert.Equal(new[] { (90.0, -7.0), (130.0, -7.0) }, storage.Select(XY));
                var taper = drawn.Single(e => (string)e["handle"] == (string)ByRole(rt["entities"], "ep_taper")["handle"])["points"];
                Assert.Equal(new[] { (60.0, -3.5), (90.0, -7.0) }, new[] { XY(taper.First()), XY(taper.Last()) });
            }
            Assert.Equal("Alignment not found: Elm St", (string)Call("draw_right_turn_pocket", new { alignmentName = "Elm St", stationPocketEnd = 130, taperLengthM = 30, storageLengthM = 40 })["errors"][0]);
            // A taper of 0.2 m is under the 0.5 m floor and is refused before drawing.
            Assert.Equal("taperLengthM (T) must be > 0.5 m.", (string)Call("draw_right_turn_pocket", new { alignmentName = "Main St", stationPocketEnd = 130, taperLengthM = 0.2, storageLengthM = 40 })["errors"][0]);

            foreach (var action in new[] { "draw_channelized_island", "draw_channelizing_island_fhwa" })
            {
                // Both action names must give the same island. Each corner lies 5 m in from the
                // curb faces, so the right triangle has 5 m legs and area 5 * 5 / 2 = 12.5.
                var isl = Call(action, new { majorAlignment = "Main St", minorAlignment = "Cross St", majorStationIp = 150, minorStationIp = 100, majorCurbFaceOffsetM = 3.5, minorCurbFaceOffsetM = -3.5, offsetFromCurbFaceM = 5, islandFilletRM = 0.5 });
                Assert.Equal(12.5, (double)isl["islandAreaM2"], 6);
                Assert.Equal(new[] { (141.5, -3.5), (141.5, -8.5), (146.5, -8.5) }, isl["islandCorners"].Select(XY));
            }
        }

        [Fact]
        public void PocketFollowsTheStationFlag()
        {
            // With the flag false the pocket runs toward higher stations instead: storage end 130
            // + 40 = 170, pocket start 170 + 30 = 200.
            var lt = Call("draw_left_turn_pocket", new { alignmentName = "Main St", stationPocketEnd = 130, taperLengthM = 30, storageLengthM = 40, throughLaneCount = 1, leftTurnLaneCount = 1, stationIncreasesTowardJunction = false });
            Assert.Equal((170.0, 200.0), ((double)lt["storageEndStation"], (double)lt["pocketStartStation"]));
        }

        [Fact]
        public void IslandFilletsBowOutwardOnAClockwiseTriangle()
        {
            // Corners mirrored across Cross St run clockwise; each corner arc must bow toward its corner, not into the island.
            var isl = Call("draw_channelized_island", new { majorAlignment = "Main St", minorAlignment = "Cross St", majorStationIp = 150, minorStationIp = 100, majorCurbFaceOffsetM = 3.5, minorCurbFaceOffsetM = 3.5, offsetFromCurbFaceM = 5, islandFilletRM = 0.5 });
            var c = isl["islandCorners"].Select(XY).ToArray();
            // z of the cross product (c1 - c0) x (c2 - c0); a negative value means the three
            // corners run clockwise.
            double turn = (c[1].Item1 - c[0].Item1) * (c[2].Item2 - c[0].Item2) - (c[2].Item1 - c[0].Item1) * (c[1].Item2 - c[0].Item2);
            Assert.True(turn < 0);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // The island polyline is opened by parsing its hex handle; passing false means no
                // id is created for an unknown handle.
                var pl = (Polyline)tr.GetObject(Doc.Database.GetObjectId(false, new Handle(Convert.ToInt64((string)isl["handle"], 16)), 0), OpenMode.ForRead);
                // Vertices 0, 2 and 4 start the corner arcs, and a negative bulge turns each
                // clockwise with the outline.
                Assert.All(new[] { 0, 2, 4 }, i => Assert.True(pl.GetBulgeAt(i) < 0));
            }
        }

        [Fact]
        public void RoadLayoutWithDashedLaneLines()
        {
            var r = Call("draw_road_layout", new { centerlineHandle = Polyline(0, 0, 120, 0), lanesEachSide = 2, sidewalkWidthM = 2 });
            // Pavement width is 2 lanes * 3.5 m * 2 sides = 14.
            Assert.Equal(14.0, (double)r["pavementWidthM"]);
            var drawn = ReadBack("C-ROAD-*", -1, -20, 121, 20);
            Assert.Equal(new[] { (0.0, -7.0), (120.0, -7.0) }, drawn.Single(e => (string)e["handle"] == (string)ByRole(r["entities"], "ep_right")["handle"])["points"].Select(XY));
            // Offsets are right-positive, so the left sidewalk is at -(7 + 2) = -9, just outside
            // the left edge of pavement.
            Assert.Equal(-9.0, (double)ByRole(r["entities"], "sidewalk_left")["offsetM"]);
            // 3 m dashes every 12 m over 120 m: ten on each of the two lane lines and on the centre line.
            var center = ByRole(r["entities"], "center_line")["handles"];
            // 120 / 12 = 10 dashes on each of three lines gives 30.
            Assert.Equal(30, (int)r["dashCount"]);
            // The first centre-line dash starts at the polyline start and runs the 3 m dash length
            // to x = 3.
            Assert.Equal(new[] { (0.0, 0.0), (3.0, 0.0) }, drawn.Single(e => (string)e["handle"] == (string)center[0])["points"].Select(XY));
            // With neither a centreline handle nor an alignment name the command has no geometry
            // to work from and refuses.
            Assert.Equal("centerlineHandle (a centerline polyline) or alignmentName is required.", (string)Call("draw_road_layout", new { lanesEachSide = 2 })["message"]);
        }

        [Fact]
        public void TIntersectionRulesAndErrors()
        {
            var probe = Step("probe_layers");
            // The required keys are exactly the seven that LayerMap supplies, in the same order.
            Assert.Equal(new[] { "cl", "ep", "curbFace", "sidewalk", "stopBar", "crosswalk", "pedRamp" }, probe["requiredLayerKeys"].Select(t => (string)t));
            Assert.Contains("C-ROAD-CL", probe["layerCandidates"]["centerlines"].Select(t => (string)t));

            // Called directly instead of through Step, so no layerMap is sent at all.
            Assert.StartsWith("layerMap is required.", (string)Call("draw_detailed_t_intersection", new { step = "draw_approach_bands", alignmentMajor = "Main St", alignmentMinor = "Cross St" })["error"]);
            // The merged map keeps its other five keys, so only the blank and whitespace-only
            // values are reported missing.
            Assert.StartsWith("layerMap missing keys: crosswalk, pedRamp.", (string)Step("draw_approach_bands", new { layerMap = new { crosswalk = "", pedRamp = " " } })["error"]);
            Assert.Equal("Alignment 'Elm St' not found.", (string)Step("draw_approach_bands", new { alignmentMinor = "Elm St" })["error"]);
            Assert.StartsWith("Unknown step 'draw_everything'.", (string)Step("draw_everything")["error"]);
            // Crossing alignments are no T: without a junction point the minor's ends are 100 m off the major.
            var noT = Call("draw_detailed_t_intersection", new { step = "resolve_junction", alignmentMajor = "Main St", alignmentMinor = "Cross St", layerMap = LayerMap });
            Assert.Equal("No T-junction found (closest offset 100.00 m). Pass junctionPoint.", (string)noT["error"]);
            // Returns only after approach bands: with none and no geometric fallback, nothing is drawn.
            var none = Step("draw_curb_returns", new { allowGeometricReturnFallback = false });
            // No bands are drawn in this test and the geometric fallback is off, so all six
            // candidate returns are skipped for lack of a band pair.
            Assert.Equal(6, (int)none["stats"]["skippedNoPair"]);
            Assert.Empty(none["returnEntities"]);
            // Mutation is keyed by junction, so an empty request fails at once.
            Assert.Equal("junctionId required for mutate.", (string)Call("junction_mutate", new { })["message"]);
        }
    }
}
