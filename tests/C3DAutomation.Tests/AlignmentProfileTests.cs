/*
 * Tests for the alignment, profile and profile view jobs. Each fact sends an action name and an
 * anonymous argument object through Call and checks fields of the JSON reply. Results are read
 * back either through the list jobs or straight from model space with Find. Ok is used where the
 * call must succeed, and Call where the test checks an error or a status. A few jobs work in two
 * steps: the first call returns an awaiting status, and a second call with server data does the
 * work.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>Jobs through HandleRequestDirect: alignments, profiles and profile views, on the
    /// drawing file (Main St along y = 0 from x 0 to 300 with profile FG 101 / 100 / 101.5 at 0 / 150 / 300,
    /// Cross St along x = 150 from y -100 to 100, surface EG with z = 100 + 0.004 x).</summary>
    public class AlignmentProfileTests : Automation
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so this constructor runs before every test.
        /// </summary>
        public AlignmentProfileTests() : base(withDrawingFile: true) { }

        /// <summary>
        /// Runs the action and fails the test unless the reply reports success. The failure message
        /// carries the action name and the whole reply.
        /// </summary>
        private JObject Ok(string action, object args = null)
        {
            var r = Call(action, args);
            // A missing "success" key casts to null and falls back to "ok". If both keys are
            // missing, null == true is false and the assertion fails.
            Assert.True(((bool?)r["success"] ?? (bool?)r["ok"]) == true, action + ": " + r);
            return r;
        }

        /// <summary>The first error; edit_profile puts it under edits.</summary>
        private static string Error(JObject r) => (string)(r["errors"] ?? r["edits"])?[0] ?? (string)r["message"];

        /// <summary>A polyline: (20,-100) east to (80,-100), a quarter circle left (centre (80,-60), R 40) to
        /// (120,-60), north to (120,60); 60 + 20π + 120 long. Returns its handle.</summary>
        private string DrawPolyline()
        {
            // The commit puts the polyline into the drawing before its handle is passed to a job.
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var pl = new Polyline();
                // Bulge 0 keeps the segment to the next vertex straight.
                pl.AddVertexAt(0, new Point2d(20, -100), 0, 0, 0);
                // A bulge is tan(sweep / 4); tan(π/8) gives a 90° arc from (80,-100) to (120,-60).
                // A positive bulge turns counter-clockwise, which is the left turn.
                pl.AddVertexAt(1, new Point2d(80, -100), Math.Tan(Math.PI / 8), 0, 0);
                pl.AddVertexAt(2, new Point2d(120, -60), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(120, 60), 0, 0, 0);
                // Model space is opened for write so the new entity can be appended to it.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                ms.AppendEntity(pl);
                tr.Commit();
                // The handle is set once the entity is appended, so it can be read here.
                return pl.Handle.ToString();
            }
        }

        /// <summary>
        /// Single throws when no entity, or more than one, matches. A missing or duplicated object
        /// therefore fails the test.
        /// </summary>
        private T Find<T>(Func<T, bool> match) where T : DBObject
        {
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForRead);
                // OfType skips model space entities of other types before the match is applied.
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Single(match);
            }
        }

        /// <summary>
        /// Reads only the first entry of items, i.e. the first alignment asked for. It returns PVI
        /// elevations in listed order, and Single throws if the profile name is absent or repeated.
        /// </summary>
        private static double[] Pvis(JObject listed, string profile) =>
            listed["items"][0]["profiles"].Single(p => (string)p["name"] == profile)["pvis"].Select(p => (double)p["elevation"]).ToArray();

        [Fact]
        public void AlignmentFromADrawnPolylineIsListedWithItsGeometryAndStationing()
        {
            var created = Ok("create_alignment_from_polyline", new { alignmentName = "Spur", polylineHandle = DrawPolyline() });
            // 60 + 20π + 120 = 180 + 20π ≈ 242.832, checked to 6 decimals.
            Assert.Equal(180 + 20 * Math.PI, (double)created["length"], 6);
            Assert.Contains("Spur", Ok("list_alignments")["alignments"].ToObject<string[]>());
            var detail = Ok("list_alignments_detail")["alignments"].Single(a => (string)a["name"] == "Spur");
            // The polyline was drawn with no layer set, so this layer comes from the job.
            Assert.Equal("C-ROAD-CNTR", (string)detail["layer"]);

            var geometry = Ok("list_alignment_geometry", new { alignmentName = "Spur" });
            Assert.Equal(new[] { "Tangent", "Curve", "Tangent" }, geometry["entities"].Select(e => (string)e["type"]).ToArray());
            var arc = geometry["curve_runs"].Single();
            Assert.Equal(40.0, (double)arc["radius"]);
            Assert.Equal(new[] { 80.0, -60.0 }, new[] { (double)arc["center"]["x"], (double)arc["center"]["y"] });
            Assert.False((bool)arc["clockwise"]);
            // The arc starts after the 60 m first tangent and ends at 60 + 20π ≈ 122.832.
            Assert.Equal(new[] { 60.0, 122.832 }, new[] { (double)arc["startStation"], (double)arc["endStation"] });

            // Offsets are to the right of the direction of travel.
            var points = Ok("get_point_at_station", new { alignmentName = "Spur", data = new { queries = new[] { new { station = 20.0, offset = 5.0 }, new { station = 60 + 10 * Math.PI, offset = 0.0 } } } })["results"];
            // Station 20 on the eastbound tangent is x = 40. Right of east is south, so offset 5
            // gives y = -105.
            Assert.Equal(new[] { 40.0, -105.0 }, new[] { (double)points[0]["easting"], (double)points[0]["northing"] });
            // 60 + 10π is half the 20π arc, i.e. 45° round from the start point at -90° about
            // (80,-60). That gives x = 80 + 40·cos 45°.
            Assert.Equal(80 + 40 * Math.Sqrt(0.5), (double)points[1]["easting"], 6);
            Assert.Equal(-60 - 40 * Math.Sqrt(0.5), (double)points[1]["northing"], 6);
            // Reverse of the previous query: points go in, station and offset come out.
            var stations = Ok("get_station_offset", new { alignmentName = "Spur", data = new { points = new[] { new { x = 120, y = 0 }, new { x = 110, y = 10 } } } })["results"];
            // (120,0) is 60 m up the last tangent, which starts at station 60 + 20π.
            Assert.Equal(120 + 20 * Math.PI, (double)stations[0]["station"], 6);
            // (110,10) projects onto (120,10), 70 m up the last tangent.
            Assert.Equal(130 + 20 * Math.PI, (double)stations[1]["station"], 6);
            // The point is west of a northbound line, i.e. left, so its offset is negative.
            Assert.Equal(-10.0, (double)stations[1]["offset"], 6);
        }

        [Fact]
        public void AlignmentsFromPointsAndFromBestFitSegments()
        {
            // With preservePointOrder the alignment runs from (100,60) south to (100,0), 60 m
            // long.
            var drive = Ok("create_alignment_from_cogo_points", new { data = new { alignmentName = "Drive", preservePointOrder = true, points = new[] { new { x = 100, y = 60 }, new { x = 100, y = 0 } } } });
            Assert.Equal(60.0, (double)drive["totalLength_m"]);

            // A tangent along y = 0, a quarter circle left about (100,100), a tangent north along x = 200.
            var pts = Enumerable.Range(0, 11).Select(i => new { x = 10.0 * i, y = 0.0 })
                .Concat(Enumerable.Range(1, 16).Select(k => { double a = -Math.PI / 2 + Math.PI / 2 * k / 16; return new { x = 100 + 100 * Math.Cos(a), y = 100 + 100 * Math.Sin(a) }; }))
                .Concat(Enumerable.Range(1, 10).Select(k => new { x = 200.0, y = 100 + 10.0 * k })).ToArray();
            // Without serverSegments the job only hands back its points, so Call is used rather
            // than Ok.
            var awaiting = Call("create_alignment_best_fit", new { data = new { alignmentName = "BF", points = pts } });
            Assert.Equal("awaiting_server_best_fit", (string)awaiting["status"]);
            // Points come back as easting/northing; (10,0) is the second input point.
            Assert.Contains(awaiting["points"], p => (double)p["easting"] == 10 && (double)p["northing"] == 0);
            // start and end are indices into pts: 0–10 lie along y = 0, 10–26 on the arc (index 26
            // is (200,100)), 26–36 up x = 200.
            var segments = new object[] { new { type = "Tangent", start = 0, end = 10 }, new { type = "Curve", start = 10, end = 26, radius = 100 }, new { type = "Tangent", start = 26, end = 36 } };
            var fit = Call("create_alignment_best_fit", new { data = new { alignmentName = "BF", points = pts, serverSegments = segments } });
            Assert.True((bool)fit["updated"], fit.ToString());
            // 100 + a quarter of 2π·100 + 100 = 200 + 50π ≈ 357.08, checked to 2 decimals.
            Assert.Equal(200 + 50 * Math.PI, (double)fit["length"], 2);
            var curve = Ok("list_alignment_geometry", new { alignmentName = "BF" })["curve_runs"].Single();
            Assert.Equal(new[] { 100.0, 100.0 }, new[] { (double)curve["center"]["x"], (double)curve["center"]["y"] });
            // The turn from east to north is to the left, so the curve is counter-clockwise.
            Assert.False((bool)curve["clockwise"]);
        }

        [Fact]
        public void SimplifyMergesCollinearTangentsAndTheCenterlineKeepsArcs()
        {
            // Three collinear points make two tangents, which simplify then merges into one.
            Ok("create_alignment_from_cogo_points", new { data = new { alignmentName = "Split", preservePointOrder = true, points = new[] { new { x = 0, y = -50 }, new { x = 50, y = -50 }, new { x = 100, y = -50 } } } });
            Assert.Equal(2, (int)Ok("list_alignment_geometry", new { alignmentName = "Split" })["entityCount"]);
            var simplified = Ok("simplify_alignment_geometry", new { alignmentName = "Split" });
            Assert.Equal(new[] { 2, 1 }, new[] { (int)simplified["elementsBefore"], (int)simplified["elementsAfter"] });
            var geometry = Ok("list_alignment_geometry", new { alignmentName = "Split" });
            Assert.Equal(1, (int)geometry["entityCount"]);
            Assert.Equal(100.0, (double)geometry["totalLength"]);

            Ok("create_alignment_from_polyline", new { alignmentName = "Spur", polylineHandle = DrawPolyline() });
            // Stations 40–140 cover 20 m of the first tangent, the 20π arc (60 to 122.832) and
            // 17.168 m of the last tangent.
            var cl = Ok("extract_centerline_polyline", new { alignmentName = "Spur", data = new { stationFrom = 40, stationTo = 140 } });
            // The vertices are the start, both arc ends and the end point.
            Assert.Equal(4, (int)cl["vertices"]);
            var polyline = Find<Polyline>(p => p.Handle.ToString() == (string)cl["centerlineHandle"]);
            // The length only comes to 100 if the arc stays a bulge; chords would be shorter.
            Assert.Equal(100.0, polyline.Length, 3);
            Assert.Equal("C-ROAD-CL-N", polyline.Layer);
        }

        [Fact]
        public void ProfileStylesProfilesAndTieInsAreListed()
        {
            var styles = Ok("list_profile_styles");
            // The drawing holds just one style of each kind.
            Assert.Equal(new[] { "Standard" }, styles["profileStyleNames"].ToObject<string[]>());
            Assert.Equal(new[] { "Standard" }, styles["profileViewLabelSetStyleNames"].ToObject<string[]>());
            Assert.Equal(new[] { "Standard" }, styles["bandSetStyleNames"].ToObject<string[]>());

            var listed = Ok("list_profiles", new { alignmentNames = new[] { "Main St" } });
            var fg = listed["items"][0]["profiles"].Single();
            Assert.Equal(new[] { "FG", "proposed" }, new[] { (string)fg["name"], (string)fg["kind"] });
            // elevSt and elevEn equal FG's first and last grades in percent: (100 − 101)/150 =
            // −0.667 and (101.5 − 100)/150 = 1.0.
            Assert.Equal(new[] { 101.0, 101.5, -0.667, 1.0 }, new[] { (double)fg["elev"], (double)fg["elevEnd"], (double)fg["elevSt"], (double)fg["elevEn"] });

            // Drive ends on Main St at station 100, where Main St's FG is 101 - 100/150 = 100.333.
            Ok("create_alignment_from_cogo_points", new { data = new { alignmentName = "Drive", preservePointOrder = true, points = new[] { new { x = 100, y = 60 }, new { x = 100, y = 0 } } } });
            // Gives Drive a flat proposed profile at 100.5.
            Ok("create_proposed_profile", new { alignmentNames = new[] { "Drive" }, surfaceRelation = new { flatElevationM = 100.5 } });
            var tieIn = Ok("check_profile_tieins", new { alignmentNames = new[] { "Main St", "Drive" } })["results"].Single();
            Assert.Equal(100.0, (double)tieIn["side1"]["junctionStation"]);
            Assert.Equal("end", (string)tieIn["side2"]["endpoint"]);
            // 100.5 on Drive less 100.333 on Main St gives 0.167.
            Assert.Equal(0.167, (double)tieIn["elevGap"]);
            // Spur starts where Main St ends: the passes over both orders find that one tie-in.
            Ok("create_alignment_from_cogo_points", new { data = new { alignmentName = "Spur", preservePointOrder = true, points = new[] { new { x = 300, y = 0 }, new { x = 300, y = 60 } } } });
            var joined = Ok("check_profile_tieins", new { alignmentNames = new[] { "Main St", "Spur" } })["results"].Single();
            // Main St's end is station 300, Spur's start is station 0.
            Assert.Equal(new[] { 300.0, 0.0 }, new[] { (double)joined["side1"]["junctionStation"], (double)joined["side2"]["junctionStation"] });
        }

        [Fact]
        public void ProfilesFromTheSurfaceAndProposedAndDesignedProfiles()
        {
            // Makes surface profiles for both alignments and reports where they cross.
            var created = Ok("create_profiles", new { alignmentNames = new[] { "Main St", "Cross St" } });
            Assert.Equal(new[] { "Main St", "Cross St" }, created["created"].ToObject<string[]>());
            var crossing = created["intersections"].Single();
            // They cross at x = 150, y = 0: Main St station 150, Cross St station 100 (it starts
            // at y = -100), EG 100 + 0.004·150 = 100.6.
            Assert.Equal(new[] { 150.0, 100.0, 100.6 }, new[] { (double)crossing["stationA"], (double)crossing["stationB"], (double)crossing["elevation"] });
            var listed = Ok("list_profiles", new { alignmentNames = new[] { "Main St" } });
            var eg = listed["items"][0]["profiles"].Single(p => (string)p["name"] == "EG - Main St");
            Assert.Equal("existing_ground", (string)eg["kind"]);
            // EG along Main St: 100 at x = 0, 100 + 0.004·300 = 101.2 at x = 300.
            Assert.Equal(new[] { 100.0, 101.2 }, new[] { (double)eg["elev"], (double)eg["elevEnd"] });
            Assert.Equal(new[] { "Main St / EG" }, Ok("add_surfaces_to_profile_view", new { alignmentNames = new[] { "Main St" }, surfaceNames = new[] { "EG" } })["created"].ToObject<string[]>());

            // Cross St lies at x = 150 where EG is 100.6 everywhere: offset 0.5 gives a flat 101.1.
            var proposed = Ok("create_proposed_profile", new { alignmentNames = new[] { "Cross St" }, surfaceRelation = new { surface = "EG", offsetM = 0.5 } });
            Assert.Equal(new[] { 101.1, 101.1 }, proposed["pvis"]["Cross St"].Select(p => (double)p["elevation"]).ToArray());
            // Past x = 320 there is no surface: those stations get no target, not an elevation of 0 + offset.
            Ok("create_alignment_from_cogo_points", new { data = new { alignmentName = "Long", preservePointOrder = true, points = new[] { new { x = 200, y = 10 }, new { x = 400, y = 10 } } } });
            // Long runs x 200 to 400; the assertion holds for every PVI returned, so none came
            // back as 0 + 0.5.
            Assert.All(Ok("create_proposed_profile", new { alignmentNames = new[] { "Long" }, surfaceRelation = new { surface = "EG", offsetM = 0.5 } })["pvis"]["Long"], p => Assert.True((double)p["elevation"] > 100));

            // The first call only asks for PVIs and returns the awaiting status.
            var design = Call("design_profile", new { alignmentNames = new[] { "Main St" }, proposedProfileName = "Design", surfaceName = "EG" });
            Assert.Equal("awaiting_server_pvis", (string)design["status"]);
            // The second call supplies them as sta/elev pairs, and the job builds Design from
            // them.
            design = Call("design_profile", new { alignmentNames = new[] { "Main St" }, proposedProfileName = "Design", surfaceName = "EG", data = new { serverPvis = new[] { new { sta = 0, elev = 100.5 }, new { sta = 150, elev = 101.0 }, new { sta = 300, elev = 101.6 } } } });
            Assert.Equal(3, (int)design["controlPvis"]);
            Assert.Equal(new[] { 100.5, 101.0, 101.6 }, Pvis(Ok("list_profiles", new { alignmentNames = new[] { "Main St" } }), "Design"));
        }

        [Fact]
        public void ProfileEditedCopiedAndDeleted()
        {
            // Station 50 lies between the PVIs at 0 and 150, so FG goes from 3 to 4 PVIs.
            Assert.Equal(4, (int)Ok("edit_profile", new { alignmentName = "Main St", profileName = "FG", addPVI = new { station = 50, elevation = 100.9 } })["pviCount"]);
            // The PVI is found by its station, 50, and only its elevation changes.
            Ok("edit_profile", new { alignmentName = "Main St", profileName = "FG", movePVI = new { station = 50, elevation = 100.7 } });
            Assert.Equal(new[] { 101.0, 100.7, 100.0, 101.5 }, Pvis(Ok("list_profiles", new { alignmentNames = new[] { "Main St" } }), "FG"));
            // 350 is past the last PVI at 300. edit_profile reports the failure under edits, which
            // Error reads.
            Assert.Equal("Edit failed: stationAt must lie between the first and last PVI stations for add_pvi.", Error(Call("edit_profile", new { alignmentName = "Main St", profileName = "FG", addPVI = new { station = 350, elevation = 102 } })));

            Assert.Equal("Main St/FG -> FG copy (4 PVIs)", (string)Ok("copy_profile", new { alignmentNames = new[] { "Main St" }, profileName = "FG", newProfileName = "FG copy" })["copied"][0]);
            // profileName names the profile edited; FG stays as it was.
            Ok("edit_profile", new { alignmentName = "Main St", profileName = "FG copy", editAction = "raise_between", stationStart = 0, stationEnd = 300, deltaElevation = 1.0 });
            var listed = Ok("list_profiles", new { alignmentNames = new[] { "Main St" } });
            // Every PVI from 0 to 300 is raised by 1.
            Assert.Equal(new[] { 102.0, 101.7, 101.0, 102.5 }, Pvis(listed, "FG copy"));
            Assert.Equal(new[] { 101.0, 100.7, 100.0, 101.5 }, Pvis(listed, "FG"));

            // "fg copy" matches "FG copy": the name is found regardless of case, and the stored
            // spelling is returned.
            Assert.Equal("Main St/FG copy", (string)Ok("delete_profile", new { alignmentName = "Main St", profileName = "fg copy" })["deleted"][0]);
            Assert.Equal(new[] { "FG" }, Ok("list_profiles", new { alignmentNames = new[] { "Main St" } })["items"][0]["profiles"].Select(p => (string)p["name"]).ToArray());
        }

        [Fact]
        public void VerticalCurvesClearanceRangeAndConsolidation()
        {
            // FG falls 1/150 then rises 1.5/150: a sag of A = 1.667 %, K 13 -> 21.667 m.
            var curves = Ok("add_vertical_curves", new { alignmentNames = new[] { "Main St" } });
            // Only one PVI, at 150, has tangents on both sides, so one curve is added.
            var sag = curves["curves"].Single();
            Assert.Equal(new object[] { 150.0, "sag", 21.667 }, new object[] { (double)sag["station"], (string)sag["type"], (double)sag["length"] });
            // The parabola is the second entity, between the two tangents.
            var parabola = Ok("list_profiles", new { alignmentNames = new[] { "Main St" } })["items"][0]["profiles"][0]["entities"][1];
            // Half of the 21.667 m length on each side of station 150.
            Assert.Equal(new[] { 139.166, 160.834 }, new[] { (double)parabola["startStation"], (double)parabola["endStation"] });
            Assert.Equal(13.0, (double)parabola["kValue"]);

            // EG runs 100 (x 0) to 101.2 (x 300): FG must stay 0.3..0.8 above it.
            var fixedRange = Ok("fix_profile_elevation_range", new { alignmentName = "Main St", profileName = "FG", surfaceName = "EG" });
            Assert.Equal(new[] { "0:101->100.8", "150:100->100.9" },
                fixedRange["adjusted"].Select(a => $"{(double)a["station"]}:{(double)a["from"]}->{(double)a["to"]}").ToArray());

            Ok("create_profiles", new { alignmentNames = new[] { "Main St" } });
            Ok("copy_profile", new { alignmentNames = new[] { "Main St" }, profileName = "FG", newProfileName = "FG old" });
            // FG old is a copy of FG and is the one removed; FG and the surface profile stay.
            var consolidated = Ok("consolidate_profiles", new { alignmentNames = new[] { "Main St" } });
            Assert.Equal(new[] { "FG", "EG - Main St" }, consolidated["kept"]["Main St"].ToObject<string[]>());
            Assert.Equal(new[] { "FG old" }, consolidated["removed"]["Main St"].ToObject<string[]>());
        }

        [Fact]
        public void ProfileViewCreatedWithItsRangeGridStylesAndBands()
        {
            // Naming a surface makes the view job create the EG profile for Cross St as well.
            var view = Ok("create_profile_view", new { alignmentName = "Cross St", surfaceName = "EG", originY = -300 });
            Assert.Equal("EG profile 'EG - Cross St' created from surface 'EG'.", (string)view["egResult"]);
            Ok("set_profile_view_station_limits", new { alignmentNames = new[] { "Cross St" }, stationStart = 20, stationEnd = 180 });
            // Along Cross St EG is a flat 100.6; the range reported is 1.0 below and 2.5 above it.
            var range = Ok("fix_profile_view_elevation_range", new { alignmentNames = new[] { "Cross St" } })["ranges"]["Cross St"];
            Assert.Equal(new[] { 99.6, 103.1 }, new[] { (double)range["min"], (double)range["max"] });
            var grid = Ok("set_profile_view_grid", new { alignmentNames = new[] { "Cross St" }, verticalMajorSpacingM = 5 })["grids"]["Cross St"];
            // The profiles (EG 100.6) rounded out to the 5 m grid.
            Assert.Equal(new[] { 100.0, 105.0 }, new[] { (double)grid["minElevation"], (double)grid["maxElevation"] });
            // Run again, the view takes the style made the first time.
            Ok("set_profile_view_grid", new { alignmentNames = new[] { "Cross St" }, verticalMajorSpacingM = 5 });
            // "standard" finds the Standard band set, so this lookup ignores case.
            Ok("apply_profile_view_band_set", new { alignmentNames = new[] { "Cross St" }, styleName = "standard" });
            Ok("set_profile_style", new { alignmentNames = new[] { "Cross St" }, profileName = "EG - Cross St", styleName = "Standard" });
            Ok("set_profile_label_set_style", new { alignmentNames = new[] { "Cross St" }, profileName = "EG - Cross St", styleName = "Standard" });

            var pv = Find<ProfileView>(v => v.Name == "PV - Cross St");
            var styles = CivilDocument.GetCivilDocument(Doc.Database).Styles;
            // The elevations are the grid's 100–105, not the earlier 99.6–103.1, because
            // set_profile_view_grid ran last.
            Assert.Equal(new[] { 20.0, 180.0, 100.0, 105.0 }, new[] { pv.StationStart, pv.StationEnd, pv.ElevationMin, pv.ElevationMax });
            // The view uses the style whose name the grid job returned.
            Assert.Equal(styles.ProfileViewStyles[(string)grid["styleName"]], pv.StyleId);
            // Standard is the only band set style, so it sits at index 0.
            Assert.Equal(styles.ProfileViewBandSetStyles[0], pv.BandSetStyleId);
            Ok("set_profile_view_style", new { alignmentNames = new[] { "Cross St" }, styleName = "Standard" });
            // Setting the view style afterwards replaces the grid's style.
            Assert.Equal(styles.ProfileViewStyles["Standard"], Find<ProfileView>(v => v.Name == "PV - Cross St").StyleId);
        }

        [Fact]
        public void MissingAlignmentsProfilesAndStylesGetTheCodesOwnErrors()
        {
            // Error takes the first entry of errors, or message when there is no list.
            Assert.Equal("Alignment 'Nope' not found.", Error(Call("get_station_offset", new { alignmentName = "Nope", data = new { x = 1, y = 1 } })));
            Assert.Equal("Alignment 'Nope' not found.", Error(Call("create_profile_view", new { alignmentName = "Nope" })));
            Assert.Equal("Alignment 'Nope' not found.", Error(Call("copy_profile", new { alignmentNames = new[] { "Nope" }, profileName = "FG", newProfileName = "X" })));
            // Cross St has no layout profile named FG.
            Assert.Equal("Layout profile 'FG' not found on alignment 'Cross St'.", Error(Call("add_vertical_curves", new { alignmentNames = new[] { "Cross St" } })));
            Assert.Equal("Layout profile 'Nope' not found on alignment 'Main St'.", Error(Call("edit_profile", new { alignmentName = "Main St", profileName = "Nope", addPVI = new { station = 50, elevation = 100 } })));
            Assert.Equal("Profile view band set style 'Nope' not found.", Error(Call("apply_profile_view_band_set", new { alignmentNames = new[] { "Main St" }, styleName = "Nope" })));
            Assert.Equal("Surface 'Nope' not found.", Error(Call("fix_profile_elevation_range", new { alignmentName = "Main St", profileName = "FG", surfaceName = "Nope" })));

            // A surface profile is not a layout profile: delete_profile leaves it.
            Ok("create_profiles", new { alignmentNames = new[] { "Main St" } });
            Assert.Equal("Layout profile 'EG - Main St' not found on alignment 'Main St'.", Error(Call("delete_profile", new { alignmentName = "Main St", profileName = "EG - Main St" })));
            // An existing name is replaced only with overwrite.
            Ok("copy_profile", new { alignmentNames = new[] { "Main St" }, profileName = "FG", newProfileName = "Alt" });
            // StartsWith, because the message may go on after the first sentence.
            Assert.StartsWith("Profile 'Alt' already exists on alignment 'Main St'.", Error(Call("copy_profile", new { alignmentNames = new[] { "Main St" }, profileName = "FG", newProfileName = "Alt" })));
            // With overwrite, Alt is replaced by a copy of the surface profile.
            Ok("copy_profile", new { alignmentNames = new[] { "Main St" }, profileName = "EG - Main St", newProfileName = "Alt", overwrite = true });
            // Without a design profile of the name nothing is pruned.
            Assert.StartsWith("Layout profile 'Final' not found", Error(Call("consolidate_profiles", new { alignmentNames = new[] { "Main St" }, proposedProfileName = "Final" })));
            // FG, EG - Main St and Alt all remain after the failed consolidation.
            Assert.Equal(3, Ok("list_profiles", new { alignmentNames = new[] { "Main St" } })["items"][0]["profiles"].Count());
        }
    }
}
