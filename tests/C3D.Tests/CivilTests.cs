/*
 * Runs the civil, vehicle, grading and site jobs by domain and action name and checks the returned
 * JSON against values worked out by hand. The tests lean on what the drawing already holds:
 * alignments Main St and Cross St, a profile FG and a surface EG, with Main St spanning stations 0
 * to 300. Several tests chain calls, feeding a handle or a stored name from one reply into the
 * next, so the order of steps inside a test matters. The last test checks what the shell answers
 * itself and what it passes on to a loader that finds nothing to load.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3D.Tests
{
    /// <summary>Civil lanes, intersections, standards, vehicle, grading and site jobs, and the shell's own
    /// answers and hand-ons, through DomainRouter.Route against the stand-in drawing.</summary>
    public class CivilTests : Drawing
    {
        [Fact]
        public void AlignmentLaneJobs()
        {
            var list = Draft("list_alignments")["alignments"];
            // Alignments come back with Main St first, and each lists its profile names; FG is
            // Main St's first.
            Assert.Equal(new[] { "Main St", "Cross St" }, list.Select(a => (string)a["name"]));
            Assert.Equal("FG", (string)list[0]["profiles"][0]);
            // The name is given in lower case and still matches Main St, so the lookup ignores
            // case.
            var lanes = Draft("draw_lane_polylines", new { alignmentName = "main st", lanesLeft = 1, lanesRight = 2, laneWidthM = 3.5, sampleIntervalM = 100 })["lines"];
            // One left and two right lanes of 3.5 m give three lines: the left edge at -3.5, the
            // line between the two right lanes at 3.5 and the right edge at 7.0. No line is drawn
            // on the alignment itself, and a negative offset is the left side.
            Assert.Equal(new[] { -3.5, 3.5, 7.0 }, lanes.Select(l => (double)l["offsetM"]));
            Assert.Equal(new[] { "edge", "lane", "edge" }, lanes.Select(l => (string)l["role"]));
            // Left of Main St (running +X) is +Y; the station interval ends exactly at the end station.
            var left = Geometry((string)lanes[0]["handle"]);
            // Main St spans stations 0 to 300, so a 100 m interval puts vertices at 0, 100, 200
            // and 300, four in all.
            Assert.Equal(4, (int)left["vertexCount"]);
            Assert.Equal(3.5, (double)Draft("get_object_geometry", new { handle = (string)lanes[0]["handle"] })["entities"][0]["vertices"][3]["y"], 9);
            // An unknown alignment name comes back as an error field in the reply.
            Assert.Contains("not found", (string)Draft("draw_lane_polylines", new { alignmentName = "Nowhere" })["error"]);
        }

        [Fact]
        public void IntersectionDrawingJobs()
        {
            var ix = Draft("find_alignment_intersection", new { alignmentName1 = "Main St", alignmentName2 = "Cross St" });
            // Main St runs along +X and Cross St along +Y, and they cross at x = 150, which is
            // station 150 on Main St and station 100 on Cross St.
            Assert.Equal(150.0, (double)ix["intersection"]["x"], 6);
            Assert.Equal(90.0, (double)ix["crossingAngleDeg"], 6);
            Assert.Equal(150.0, (double)ix["station1"], 6);
            Assert.Equal(100.0, (double)ix["station2"], 6);
            // The 12 m setback fixes where the approach legs below stop: 150 − 12 = 138 on Main St
            // and 100 + 12 = 112 on Cross St.
            Assert.Equal(12.0, (double)ix["tangentSetbackM"], 6);

            // The west leg's left edge tip sits at its end station 138, 7.3 m to the left, which
            // on Main St is +Y.
            var west = Draft("draw_approach_leg", new { alignmentName = "Main St", stationFrom = 0, stationTo = 138, leftOffsetM = 7.3, rightOffsetM = 7.3 })["geometry"];
            Assert.Equal(7.3, (double)west["leftEdgeTipXY"]["y"], 6);
            Assert.Equal(138.0, (double)west["leftEdgeTipXY"]["x"], 6);
            // The north leg is drawn from station 200 down to 112, yet its left edge is at x = 150
            // − 7.3 = 142.7, on Cross St's own left (−X). So left and right follow the alignment's
            // direction, not the order in which the stations are given.
            var north = Draft("draw_approach_lane_edges", new { alignmentName = "Cross St", stationFrom = 200, stationTo = 112, leftOffsetM = 7.3, rightOffsetM = 7.3 })["geometry"];
            Assert.Equal(142.7, (double)north["leftEdgeTipXY"]["x"], 6);
            // The curb return joins the two left edges just drawn, found by their handles, so it
            // needs both previous calls; those edges meet at (142.7, 7.3).
            var curb = Draft("draw_curb_return", new { ep1Handle = (string)west["leftEdgeHandle"], ep2Handle = (string)north["leftEdgeHandle"], radius = 10 });
            Assert.Equal(10.0, (double)Geometry((string)curb["handle"])["radius"], 9);
            var taper = Draft("draw_tapered_leg", new { alignmentName = "Main St", stationFrom = 162, stationTo = 200, rightOffsetFromM = 3.65, rightOffsetToM = 7.3 })["geometry"];
            // The taper's right edge is straight: 38 m along (200 − 162) while its offset grows by
            // 7.3 − 3.65 = 3.65 m, so its length is √(38² + 3.65²) ≈ 38.17.
            Assert.Equal(Math.Sqrt(38 * 38 + 3.65 * 3.65), (double)Geometry((string)taper["rightEdgeHandle"])["length"], 6);
            var stop = Draft("draw_stop_line", new { alignmentName = "Main St", station = 138 });
            // With no intersection station the stop line is set 1.5 m back toward lower stations,
            // 138 − 1.5 = 136.5, and it starts 3.65 m to the left.
            Assert.Equal(136.5, (double)stop["start"]["x"], 6);
            Assert.Equal(3.65, (double)stop["start"]["y"], 6);
            // A crosswalk placed at the stop line's station 136.5 gets four stripes.
            Assert.Equal(4, (int)Draft("draw_pedestrian_crossing", new { alignmentName = "Main St", station = 136.5 })["stripeCount"]);
            // Past the crossing at 150 the stations rise away from it, so upstream is toward higher stations.
            Assert.Equal(163.5, (double)Draft("draw_stop_line", new { alignmentName = "Main St", station = 162, intersectionStation = 150 })["start"]["x"], 6);
            // East of the crossing the crosswalk runs from 163.5 up to 168, 4.5 m, again with four
            // stripes.
            var eastCrossing = Draft("draw_pedestrian_crossing", new { alignmentName = "Main St", station = 163.5, intersectionStation = 150 });
            Assert.Equal(168.0, (double)eastCrossing["stationEnd"], 6);
            Assert.Equal(4, (int)eastCrossing["stripeCount"]);
            // The island's area scales with its length: 10 m (100 to 110) gives 15 m² and 5 m
            // gives 7.5 m², the areas of a triangle 3 m wide at its base.
            var island = Draft("draw_channelizing_island", new { alignmentName = "Main St", stationTip = 100, stationBase = 110 });
            Assert.Equal(15.0, (double)Draft("measure_area", new { handle = (string)island["handle"] })["area"], 6);
            var oddIsland = Draft("draw_channelizing_island", new { alignmentName = "Main St", stationTip = 100, stationBase = 105 });
            Assert.Equal(7.5, (double)Draft("measure_area", new { handle = (string)oddIsland["handle"] })["area"], 6);
            // W takes 2 lanes in against 1 out (3 in and 2 out over both approaches), so the check
            // reports no balance.
            var balance = Draft("analyze_lane_balance", new { approaches = new[] { new { label = "W", lanesIn = 2, lanesOut = 1 }, new { label = "E", lanesIn = 1, lanesOut = 1 } } });
            Assert.False((bool)balance["balanced"]);
        }

        [Fact]
        public void IntersectionDesignAndStandardsJobs()
        {
            // X1 is kept by name, so define_approach and draw_intersection must follow
            // setup_intersection. Bearings 0, 90, 180 and 270 give E, N, W and S.
            Draft("setup_intersection", new { name = "X1", center = Pt(500, 500), laneWidthM = 3.5, curbRadiusM = 10 });
            foreach (var (label, bearing) in new[] { ("E", 0), ("N", 90), ("W", 180), ("S", 270) })
                Draft("define_approach", new { intersection = "X1", label, bearingDeg = bearing, lengthM = 40 });
            var drawn = Draft("draw_intersection", new { intersection = "X1" });
            var corners = drawn["curbReturns"];
            Assert.Equal(4, corners.Count());
            var en = corners.Single(c => (string)c["between"][0] == "E");
            Assert.Equal(10.0, (double)en["radiusM"], 9);
            // The E–N corner's arc centre is 3.5 + 10 = 13.5 m east of the centre at 500, matching
            // the lane width plus the 10 m curb radius.
            Assert.Equal(513.5, (double)en["center"]["x"], 6);
            var eLeft = Geometry((string)drawn["approaches"].Single(a => (string)a["label"] == "E")["leftEdgeHandle"]);
            // The E approach's left edge starts at that x, 513.5, and runs out to the 40 m
            // approach length: 40 − 13.5 = 26.5.
            Assert.Equal(513.5, (double)eLeft["start"]["x"], 6);
            Assert.Equal(26.5, (double)eLeft["length"], 6);
            var island = Draft("draw_channelizing_island_v2", new { intersection = "X1", fromApproach = "E", toApproach = "N", islandWidthM = 1.5 });
            Assert.True((double)island["area"] > 0);
            // An intersection name that was never set up gives an error.
            Assert.Contains("not set up", (string)Draft("draw_intersection", new { intersection = "X9" })["error"]);

            // A 60° corner still gets the radius asked for: tangent length 3 / tan 30°.
            string a = Line(0, 0, 20, 0), b = Line(0, 0, 10, 10 * Math.Sqrt(3));
            // Lines a and b share the origin and are 60° apart. Filleting moves a's start from
            // that shared point to the tangent point, about 5.196 along +X.
            var f = Draft("fillet_corner", new { handle1 = a, handle2 = b, radius = 3 });
            Assert.Equal(3.0, (double)f["radiusM"], 6);
            Assert.Equal(3 / Math.Tan(Math.PI / 6), (double)Geometry(a)["start"]["x"], 6);

            var std = Draft("get_intersection_design_standards", new { designSpeedKmh = 70, context = "rural" });
            // For 70 km/h rural the test pins 12 as the minimum and 20 as the recommended
            // lane_width_m.
            Assert.Equal(12.0, (double)std["lane_width_m"]["min"]);
            Assert.Equal(20.0, (double)std["lane_width_m"]["recommended"]);
            // A 60° crossing angle alone makes an island required; one exclusive turn lane alone
            // does not.
            Assert.True((bool)Draft("assess_channelizing_island_need", new { intersectionAngleDeg = 60 })["required"]);
            Assert.False((bool)Draft("assess_channelizing_island_need", new { exclusiveTurnLaneCount = 1 })["required"]);
        }

        [Fact]
        public void VehicleJobs()
        {
            // The vehicle domain lists 12 design vehicles.
            Assert.Equal(12, (int)Call("vehicle", "list_design_vehicles")["count"]);
            var run = Call("vehicle", "run_swept_path", new { vehicle = "SU", startPoint = Pt(0, -60), turnPoint = Pt(0, 0), endPoint = Pt(60, 0) });
            // The path heads north from (0, −60) to the turn point and then east to (60, 0), which
            // is a right turn.
            Assert.Equal("right", (string)run["turn"]);
            // front = 11.7 and rear = √(11.7² − 4.2²) = √119.25 ≈ 10.920. The expected swept width
            // √(12.220² + 6²) − 9.620 ≈ 3.994 is rounded to three places, as the reply is.
            double front = 13 - 1.3, rear = Math.Sqrt(front * front - 4.2 * 4.2);
            Assert.Equal(Math.Round(Math.Sqrt((rear + 1.3) * (rear + 1.3) + 6.0 * 6.0) - (rear - 1.3), 3), (double)run["sweptWidthM"], 9);
            // The path is two straight legs of 60 − 11.7 = 48.3 m joined by a quarter circle of
            // radius 11.7: 96.6 + 18.38 ≈ 114.98 m.
            Assert.Equal(2 * (60 - front) + Math.PI / 2 * front, (double)Draft("get_object_geometry", new { handle = (string)run["pathHandle"] })["entities"][0]["length"], 6);
            // The inner track is a quarter arc, so dividing its length by π/2 gives its radius,
            // rear − 1.3 ≈ 9.620.
            Assert.Equal(Math.Round(rear - 1.3, 3), (double)Geometry((string)run["innerTrackHandle"])["length"] / (Math.PI / 2), 3);
            // A 5 m turn radius is refused for SU as below its minimum, and an unknown vehicle
            // code is refused as well.
            Assert.Contains("below the minimum", (string)Call("vehicle", "run_swept_path", new { vehicle = "SU", turnRadiusM = 5, startPoint = Pt(0, -60), turnPoint = Pt(0, 0), endPoint = Pt(60, 0) })["error"]);
            Assert.Contains("Unknown design vehicle", (string)Call("vehicle", "run_swept_path", new { vehicle = "ZZ", startPoint = Pt(0, 0), turnPoint = Pt(0, 1), endPoint = Pt(1, 1) })["error"]);

            // WB-62 at a 12 m curb radius does not fit, and the reply puts the limit on the
            // vehicle; P fits at 15 m.
            var tight = Call("vehicle", "check_intersection", new { vehicle = "WB-62", curbRadiusM = 12 });
            Assert.False((bool)tight["fits"]);
            Assert.True((bool)tight["limitedByVehicle"]);
            Assert.True((bool)Call("vehicle", "check_intersection", new { vehicle = "P", curbRadiusM = 15 })["fits"]);
        }

        [Fact]
        public void GradingJobs()
        {
            // At 50 m sampling Main St gives stations 0 to 300, seven in all, and FG against EG
            // gives 580 m³ of cut and 670 m³ of fill.
            var cf = Call("grading", "analyze_cut_fill", new { alignmentName = "Main St", profileName = "FG", surfaceName = "EG", sampleIntervalM = 50 });
            Assert.Equal(580.0, (double)cf["cut_volume_m3"], 6);
            Assert.Equal(670.0, (double)cf["fill_volume_m3"], 6);
            Assert.Equal(7, (int)cf["sample_stations"]);
            // Without serverShiftM the job only reports its envelope and waits. At 150 m sampling
            // the surface reads 100, 100.6 and 101.2 at stations 0, 150 and 300.
            var first = Call("grading", "optimize_grading", new { alignmentName = "Main St", surfaceName = "EG", sampleIntervalM = 150 });
            Assert.Equal("awaiting_server_shift", (string)first["status"]);
            Assert.Equal(new[] { 100.0, 100.6, 101.2 }, first["envelope"]["surface_elevations"].Select(t => (double)t));
            // Here the grading is applied with a 0.5 m shift. The cut/fill call after it passes no
            // profileName and expects a design elevation of 101.5 at its first station.
            var applied = Call("grading", "optimize_grading", new { alignmentName = "Main St", surfaceName = "EG", sampleIntervalM = 50, serverShiftM = 0.5, apply = true });
            Assert.True((bool)applied["applied"]);
            Assert.Equal(101.5, (double)Call("grading", "analyze_cut_fill", new { alignmentName = "Main St", surfaceName = "EG" })["volume_breakdown"][0]["design_elevation"], 6);
            // An unknown surface name comes back as an error that names it.
            Assert.Contains("Surface 'Nope' not found", (string)Call("grading", "analyze_cut_fill", new { alignmentName = "Main St", surfaceName = "Nope" })["error"]);
        }

        [Fact]
        public void SiteJobs()
        {
            var a = Call("site", "analyze_site_boundary", new { corner1 = Pt(0, 0), corner2 = Pt(300, 200) });
            // A 300 × 200 m boundary is 60,000 m² and is estimated at three block columns.
            Assert.Equal(60000.0, (double)a["areaSqM"]);
            Assert.Equal(3, (int)a["blockEstimate"]["columns"]);
            // The grid is stored under layout S1, which create_alignments_from_streets reads by
            // name below, so this call must come first.
            var grid = Call("site", "create_grid_subdivision", new { corner1 = Pt(1000, 1000), corner2 = Pt(1300, 1200), layoutName = "S1" });
            int streets = (int)grid["counts"]["streetCenterlines"];
            Assert.True((int)grid["counts"]["parcels"] > 0);
            // The first parcel the grid makes measures 450 m².
            Assert.Equal(450.0, (double)Draft("measure_area", new { handle = (string)grid["parcels"][0]["handle"] })["area"], 6);
            var made = Call("site", "create_alignments_from_streets", new { layoutName = "S1" });
            // One alignment is made per street centreline, and the drawing's total is those plus
            // Main St and Cross St.
            Assert.Equal(streets, made["alignments"].Count());
            Assert.Equal(streets + 2, (int)Draft("list_alignments")["count"]);
            // S2 was never created, so with no stored layout the job needs centerlineHandles
            // passed in.
            Assert.Contains("centerlineHandles required", (string)Call("site", "create_alignments_from_streets", new { layoutName = "S2" })["error"]);
        }

        [Fact]
        public void ShellAnswersAndHandOns()
        {
            // The shell answers __shell_diag__ itself, with no domain given, and reports its
            // assembly name.
            Assert.Equal("JalraRel.C3D.UnifiedMcp", (string)Call(null, "__shell_diag__")["asmName"]);
            // Without an automation assembly deployed, whatever the shell hands on gets the loader's own error.
            foreach (var r in new[] { Draft("no_such_action"), Call(null, "get_drawing_info"), Draft("ping"), Call("corridor", "build") })
            {
                // Unknown actions, general ones such as get_drawing_info and ping, and other
                // domains all fail the same way.
                Assert.False((bool)r["success"]);
                Assert.Contains("no stamped JalraRel.C3D.Automation", (string)r["message"]);
            }
            // An upper-case domain still gets a reply, and that reply names list_layers as the
            // next action to try.
            Assert.Equal("list_layers", (string)Call("DRAFTING", "list_layers")["suggestedNextAction"]);
            // Route can also be called directly with raw JSON. A request with a domain but no
            // action is refused, and text that is not JSON gives success false.
            Assert.Contains("Missing 'action'", (string)JObject.Parse(new CadTools.DomainRouter().Route("{\"domain\":\"drafting\"}"))["error"]);
            Assert.False((bool)JObject.Parse(new CadTools.DomainRouter().Route("not json"))["success"]);
        }
    }
}
