/*
 * Drives AutomationRequestRouter end to end by sending it JSON request text and checking the JSON
 * text it returns. There is one xUnit fact per area: diagnostics, alignments and terrain,
 * profiles, corridors, production and cross sections, layout, drainage and survey, levels and
 * elements, and request errors. xUnit builds a new instance for each fact, so the constructor
 * reopens the same scene file before every fact. Call turns an anonymous object plus an action
 * name into a request and parses the reply. Ok also asserts the reply is not flagged as failed, so
 * expected failures go through Call and read its message or success flag.
 */
using System;
using System.IO;
using System.Linq;
using Bentley.MstnPlatformNET;
using JalraRel.ORD.Automation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ORD.Tests
{
    /// <summary>Each job through AutomationRequestRouter.Handle, as the add-in calls it, on the example scene in the stand-in host.</summary>
    public class RouterTests
    {
        /// <summary>
        /// Resolved against the test output directory, so the scene file must be copied to
        /// ord/scene.json beside the test binaries. It is internal static so other test code in the
        /// assembly can open the same scene.
        /// </summary>
        internal static readonly string Scene = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ord", "scene.json");
        /// <summary>
        /// One router per test instance; the static draw level it keeps between instances is reset
        /// in the constructor.
        /// </summary>
        private readonly AutomationRequestRouter _router = new AutomationRequestRouter();

        /// <summary>
        /// Runs before each fact because xUnit creates a fresh RouterTests per fact, so every fact
        /// begins on the freshly opened scene.
        /// </summary>
        public RouterTests()
        {
            StandInHost.OpenSceneFile(Scene);
            // The preferred draw level is static in the handler and outlives a design file; every file has "Default".
            Call("set_active_level", new { levelName = "Default" });
        }

        /// <summary>
        /// Sends a request the same way the add-in does, as a JSON string, and returns the parsed
        /// reply without asserting anything, so tests can inspect error messages and flags.
        /// </summary>
        private JObject Call(string action, object? args = null)
        {
            // A null args gives a request that carries only the action; otherwise each property of
            // the anonymous object becomes a JSON field with the same name.
            var req = args == null ? new JObject() : JObject.FromObject(args);
            // Set after FromObject, so an "action" property in args would be overwritten by the
            // action parameter.
            req["action"] = action;
            return JObject.Parse(_router.Handle(req.ToString()));
        }

        private JObject Ok(string action, object? args = null)
        {
            var r = Call(action, args);
            // Reads "ok" first and falls back to "success", since handlers report one flag or the
            // other; a reply with neither flag counts as passing. The whole reply is the failure
            // message so a failing fact shows the handler's error.
            Assert.True((bool?)r["ok"] ?? (bool?)r["success"] ?? true, r.ToString());
            return r;
        }

        /// <summary>
        /// Several facts need a corridor on ML with a template drop every 50 m; this creates both,
        /// and the name parameter lets a second corridor be added.
        /// </summary>
        private void CorridorWithDrop(string name = "ML_Corridor")
        {
            Ok("create_corridor", new { alignmentName = "ML", corridorName = name });
            Ok("add_template_drop", new { corridorName = name, templateName = "Roads\\Rural\\Two Lane Rural@roads.itl", interval = 50 });
        }

        [Fact]
        public void InfoAndDiagnostics()
        {
            Assert.Equal("2026-06-26-010", (string)Ok("get_version")["version"]!);
            Assert.Equal("1000", (string)Ok("debug_model_units")["properties"]![0]!["value"]!);
            var session = Ok("get_session", new { includeDetails = true });
            Assert.EndsWith("design.dgn", (string)session["file"]!);
            Assert.Equal("m", (string)session["masterUnit"]!);
            // The scene has one reference model, whose alignment is listed with its file as an
            // "@survey.dgn" suffix.
            Assert.Equal(1, (int)session["referenceModels"]!);
            Assert.Contains("Existing Road@survey.dgn", session["alignmentNames"]!.Values<string>());
            Assert.Equal(2, (int)Ok("diagnose_performance")["modelCatalog"]!["total"]!);
            Assert.Equal("ProfileComplex", (string)Ok("debug_profile_elements", new { alignmentName = "ML", profileName = "FG" })["elements"]![0]!["type"]!);
            Assert.Contains("DPoint3d vpi", (string)Ok("debug_parabola_ctors")["ctors"]![0]!["sig"]!);
            Assert.Contains(Ok("debug_profile_type", new { alignmentName = "ML" })["methods"]!.Values<string>(), m => m.Contains("AssignGeometry"));
            CorridorWithDrop();
            // debug_corridor_type needs a real corridor, so one is created first within this fact.
            Assert.Contains(Ok("debug_corridor_type", new { corridorName = "ML_Corridor" })["methods"]!.Values<string>(), m => m.StartsWith("Void Rebuild"));
        }

        [Fact]
        public void AlignmentsTerrainsAndModels()
        {
            var list = Ok("list_alignments");
            // The reference alignment sorts first by name; switching includeReferences off drops
            // only the "@survey.dgn" entry.
            Assert.Equal(new[] { "Existing Road@survey.dgn", "ML", "SR" }, list["alignments"]!.Values<string>());
            Assert.Equal(new[] { "ML", "SR" }, Ok("list_alignments", new { includeReferences = false })["alignments"]!.Values<string>());
            Assert.Equal("EG", (string)Ok("list_terrains")["terrains"]![0]!);
            Assert.True((bool)Ok("list_geometric_models")["models"]![1]!["isReference"]!);

            var info = Ok("get_alignment_info", new { alignmentName = "ML" });
            Assert.Equal(357.08, (double)info["lengthM"]!);
            // The station end is the start station plus the length: 1000 + 357.08 = 1357.08, so ML
            // starts at station 1000.
            Assert.Equal(1357.08, (double)info["stationEndM"]!);
            Assert.Equal(40.192, (double)info["endY"]!);
            var geometry = Ok("get_alignment_geometry", new { alignmentName = "ML" });
            Assert.Equal(new[] { "Tangent", "Arc" }, geometry["elements"]!.Select(e => (string)e["type"]!));
            Assert.Equal(300.0, (double)geometry["elements"]![1]!["radiusM"]!);
            Assert.Equal("PASS", (string)Ok("check_alignment_tangency", new { alignmentName = "ML" })["verdict"]!);

            Assert.Equal(100.236, (double)Ok("get_terrain_elevation", new { x = 100, y = 50 })["elevation"]!);
            // A point off the terrain still gives a successful reply; it is reported through
            // "inside" = false rather than an error.
            Assert.False((bool)Ok("get_terrain_elevation", new { x = 900, y = 50, terrainName = "EG" })["inside"]!);

            Ok("create_alignment_from_polyline", new { name = "New", points = new[] { new[] { 0.0, 0 }, new[] { 30.0, 40 }, new[] { 30.0, 80 } } });
            // Length is the sum of the polyline legs: (0,0)→(30,40) is 50 m and (30,40)→(30,80) is
            // 40 m, giving 90.
            Assert.Equal(90.0, (double)Ok("get_alignment_info", new { alignmentName = "New" })["lengthM"]!);
            Assert.Equal("Road", (string)Ok("rename_alignment", new { alignmentName = "New", newName = "Road" })["newName"]!);
            Ok("set_stationing", new { alignmentName = "Road", startStation = 500 });
            // After renumbering from station 500, the end station is 500 + 90 = 590.
            Assert.Equal(590.0, (double)Ok("get_alignment_info", new { alignmentName = "Road" })["stationEndM"]!);
            // A point with only one coordinate is rejected, so this goes through Call and reads
            // the message.
            Assert.Contains("Each point must have at least [x, y]", (string)Call("create_alignment_from_polyline", new { name = "X", points = new[] { new[] { 1.0 } } })["message"]!);
        }

        [Fact]
        public void ProfilesFromTerrainAndEdits()
        {
            var sample = Ok("sample_terrain_profile", new { alignmentName = "ML", terrainName = "EG", sampleIntervalM = 100 });
            // Sampling every 100 m over 357.08 m gives stations at 0, 100, 200 and 300 plus the
            // end point at 357.08, so five points.
            Assert.Equal(5, (int)sample["pointCount"]!);
            Assert.Equal(98.945, (double)sample["points"]![0]!["elevation"]!);

            Ok("create_best_fit_profile", new { alignmentName = "ML", terrainName = "EG", newProfileName = "BF" });
            Ok("create_min_fill_profile", new { alignmentName = "ML", terrainName = "EG", minFillM = 1.0, newProfileName = "MF" });
            Ok("create_proposed_profile", new { alignmentNames = new[] { "ML", "SR" }, terrainName = "EG", proposedProfileName = "PR" });
            Ok("create_profile_from_existing", new { alignmentName = "ML", sourceProfileName = "FG", newProfileName = "FG2", verticalOffsetM = 2 });
            var profiles = Ok("list_profiles", new { alignmentName = "ML" })["profiles"]!;
            // Profiles are listed in the order they were created, after the scene's own FG.
            Assert.Equal(new[] { "FG", "BF", "MF", "PR", "FG2" }, profiles.Select(p => (string)p["name"]!));
            // Only one profile is active. PR is active even though MF and FG2 are created after
            // it, so create_proposed_profile is the call here that makes its profile active.
            Assert.Equal("PR", (string)profiles.Single(p => (bool)p["active"]!)["name"]!);

            var vpis = Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "FG2" })["vpis"]!;
            // FG2 copies FG's VPIs raised by verticalOffsetM; FG starts at 100.0, so FG2 starts at
            // 102.0.
            Assert.Equal(new[] { 102.0, 103.5, 102.5 }, vpis.Select(v => (double)v["elevation"]!));
            // A vertical offset does not change grades, so FG2's first exit grade equals FG's 1 %.
            Assert.Equal(1.0, (double)vpis[0]!["exitGradePercent"]!);
            Assert.Equal(1.0, (double)Ok("get_profile_grades", new { alignmentName = "ML", profileName = "FG" })["segments"]![0]!["gradePercent"]!);
            var depth = Ok("get_cut_fill_depth", new { alignmentName = "ML", profileName = "FG", station = 1100 });
            Assert.Equal("fill", (string)depth["classification"]!);
            // A negative cutFill value is classified as fill at this station.
            Assert.Equal(-0.964, (double)depth["cutFill"]!);
            Assert.Equal("fill", (string)Ok("get_cut_fill_ranges", new { alignmentName = "ML", profileName = "FG" })["ranges"]![0]!["type"]!);

            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "add_pvi", stationAt = 50, elevationAt = 110 });
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "move_pvi", stationAt = 150, deltaElevation = -1 });
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "raise_between", stationStart = 0, stationEnd = 60, deltaElevation = 1 });
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "set_grade_at", stationAt = 150, targetGradePercent = -2 });
            // The first two VPIs show the add and the raise together: the new VPI at 110 and the
            // first VPI at 102 both gain 1 from raise_between over 0–60, giving 111 and 103.
            Assert.Equal(new[] { 103.0, 111.0, 109.0, 102.5 }, Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "FG2" })["vpis"]!.Select(v => (double)v["elevation"]!));
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "remove_pvi", stationAt = 50 });
            // Removing the VPI added at 50 leaves three VPIs, the same count FG2 had before the
            // edits.
            Assert.Equal(3, (int)Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "FG2" })["count"]!);
            Assert.Equal(36, (int)Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "minimize_cut", minOffsetM = 0.5 })["vpiCount"]!);
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG2", editAction = "balance_cut_fill" });
            // No proposedProfileName is given here, so the editAction value is rejected before any
            // profile lookup matters.
            Assert.Contains("Unknown editAction", (string)Call("edit_profile", new { alignmentName = "ML", editAction = "bend" })["message"]!);
            // The first VPI of a profile cannot be removed; the request fails with a message
            // instead of shortening the profile.
            Assert.Contains("Cannot remove endpoint VPI", (string)Call("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG", editAction = "remove_pvi", stationAt = 0 })["message"]!);
            Ok("edit_profile", new { alignmentName = "ML", proposedProfileName = "FG", editAction = "minimize_cut", stationStart = 100, stationEnd = 200 });
            var kept = Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "FG" })["vpis"]!;
            // minimize_cut limited to stations 100–200 keeps FG's first and last VPI stations,
            // 1000 and 1357.08, where they were.
            Assert.Equal(new[] { 1000.0, 1357.08 }, new[] { (double)kept.First()!["station"]!, (double)kept.Last()!["station"]! });

            Ok("delete_profile", new { alignmentName = "ML", profileName = "MF" });
            Assert.DoesNotContain("MF", Ok("list_profiles", new { alignmentName = "ML" })["profiles"]!.Select(p => (string)p["name"]!));
            // delete_unnamed_profiles reports zero because every profile left on ML has a name.
            Assert.Equal(0, (int)Ok("delete_unnamed_profiles", new { alignmentName = "ML" })["deleted"]!);
        }

        [Fact]
        public void ProfileNamedByTheEndOfAnother()
        {
            // "G" is the end of "FG": creating, reading and deleting "G" leave "FG" alone.
            Ok("create_profile_from_existing", new { alignmentName = "ML", sourceProfileName = "FG", newProfileName = "G", verticalOffsetM = 2 });
            // The new profile is listed after FG, and FG is still listed once under its own name.
            Assert.Equal(new[] { "FG", "G" }, Ok("list_profiles", new { alignmentName = "ML" })["profiles"]!.Select(p => (string)p["name"]!));
            Assert.Equal("G", (string)Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "G" })["profile"]!);
            // FG keeps its first elevation of 100.0, not the 102.0 copied into G, so reading by
            // name did not pick up G.
            Assert.Equal(100.0, (double)Ok("get_profile_vpis", new { alignmentName = "ML", profileName = "FG" })["vpis"]![0]!["elevation"]!);
            Ok("delete_profile", new { alignmentName = "ML", profileName = "G" });
            Assert.Equal(new[] { "FG" }, Ok("list_profiles", new { alignmentName = "ML" })["profiles"]!.Select(p => (string)p["name"]!));
        }

        [Fact]
        public void CorridorsAndTemplates()
        {
            Assert.Equal("roads.itl", (string)Ok("list_template_libraries")["libraries"]![0]!["fileName"]!);
            var templates = Ok("list_templates");
            // Template names are full library paths with an "@file" suffix, while later calls
            // accept the short name alone.
            Assert.Equal(new[] { "Roads\\Rural\\Two Lane Rural@roads.itl", "Urban\\Four Lane Urban@roads.itl" }, templates["templateNames"]!.Values<string>());
            var components = Ok("list_template_components", new { templateName = "Two Lane Rural" });
            Assert.Equal(7, components["points"]!.Count());
            Assert.Equal("EndCondition", (string)components["components"]![1]!["type"]!);
            Assert.StartsWith("Ready:", (string)Ok("get_corridor_prerequisites", new { alignmentName = "ML" })["readiness"]!);

            CorridorWithDrop();
            // The second region covers only stations 200–300 and names its library file
            // explicitly.
            Ok("add_corridor_region", new { corridorName = "ML_Corridor", templateName = "Four Lane Urban", libraryPath = "roads.itl", startStation = 200, endStation = 300 });
            var regions = Ok("list_corridor_regions", new { corridorName = "ML_Corridor" })["regions"]!;
            Assert.Equal(new[] { "Two Lane Rural", "Four Lane Urban" }, regions.Select(r => (string)r["templateName"]!));
            // The first region still ends at the drop's full length, 357.08, after the 200–300
            // region is added.
            Assert.Equal(357.08, (double)regions[0]!["endStation"]!);
            // regionIndex is zero-based, so 1 is the Four Lane Urban region added above.
            Ok("set_corridor_region_frequency", new { corridorName = "ML_Corridor", regionIndex = 1, intervalM = 10 });
            Assert.Equal(10.0, (double)Ok("list_corridor_regions", new { corridorName = "ML_Corridor" })["regions"]![1]!["frequencyInterval"]!);
            Assert.Equal("Four Lane Urban", (string)Ok("remove_corridor_region", new { corridorName = "ML_Corridor", regionIndex = 1 })["removedTemplate"]!);
            // Removing index 1 leaves only the region from the original drop.
            Assert.Equal(1, (int)Ok("list_corridor_regions", new { corridorName = "ML_Corridor" })["count"]!);
            Assert.Equal("ML", (string)Ok("list_corridors")["corridors"]![0]!["alignment"]!);

            // Targets: from the .itl file, and after set_corridor_targets from the live drop template.
            var audit = Ok("audit_corridor_targets", new { corridorName = "ML_Corridor" });
            Assert.Equal(2, (int)audit["templateDrops"]![0]!["targetCount"]!);
            // The same end station as the region list, reported here to four decimals instead of
            // two.
            Assert.Equal(357.0796, (double)audit["templateDrops"]![0]!["endStation"]!);
            // Both components that carry targets in the drop template have the new target applied,
            // matching the count of 2 read from the library.
            Assert.Equal(2, (int)Ok("set_corridor_targets", new { corridorName = "ML_Corridor", targetName = "Design EG", targetType = "elevation" })["componentsApplied"]!);
            // deepRead reads targets back from the corridor itself; the count matches the two set
            // just above.
            var deep = Ok("get_corridor_targets", new { corridorName = "ML_Corridor", deepRead = true });
            Assert.True((bool)deep["corridorXmlAvailable"]!);
            Assert.Equal(2, (int)deep["templateDrops"]![0]!["targetCount"]!);
            var info = Ok("get_corridor_info", new { corridorName = "ML_Corridor", includeTargets = false });
            Assert.True((bool)info["baselineResolvedWithDrops"]!);
            // includeTargets = false gives a metadata-only read of the corridor.
            Assert.Equal("metadata-only", (string)info["readMode"]!);
            Assert.Equal("Corridor\\Road", (string)Ok("list_corridor_feature_definitions")["featureDefinitions"]![0]!["name"]!);

            // The requested "horizontal" mode is reported back as "XY".
            Assert.Equal("XY", (string)Ok("add_corridor_point_control", new { corridorName = "ML_Corridor", pointName = "ETW_R", alignmentName = "SR", mode = "horizontal" })["mode"]!);
            Assert.Equal("FG", (string)Ok("set_corridor_baseline", new { corridorName = "ML_Corridor", profileName = "FG" })["profile"]!);
            Assert.Equal("SR", (string)Ok("add_corridor_reference", new { corridorName = "ML_Corridor", elementName = "SR" })["requestedElement"]!);
            // The reply names the corridor method it called, here Rebuild.
            Assert.Equal("Rebuild", (string)Ok("rebuild_corridor", new { corridorName = "ML_Corridor" })["method"]!);

            CorridorWithDrop("SR_Corridor");
            // The network analysis counts ML_Corridor and the new SR_Corridor.
            Assert.Equal(2, (int)Ok("analyze_corridor_network")["totalCorridors"]!);
        }

        [Fact]
        public void ProductionAndCrossSections()
        {
            CorridorWithDrop();
            Assert.Equal(8, Ok("get_production_capabilities")["items"]!.Count());
            var surface = Ok("list_corridor_surfaces", new { corridorName = "ML_Corridor" })["surfaces"]![0]!;
            Assert.Equal("topMesh", (string)surface["role"]!);
            // Pavement area (7 m wide, 0.5 m deep, less the 0.07 m crown) times the drop length.
            Assert.Equal(Math.Round(3.255 * 357.0796327, 4), (double)Ok("get_corridor_volumes", new { corridorName = "ML_Corridor" })["volumes"]![0]!["volume"]!, 3);

            var cut = Ok("get_cross_section_cut_points", new { corridorName = "ML_Corridor", station = 100, pointNames = new[] { "ETW_L", "CL" } })["points"]!;
            // Points come back as CL then ETW_L, not in the order requested, so index 1 is ETW_L.
            Assert.Equal(new[] { "CL", "ETW_L" }, cut.Select(p => (string)p["pointName"]!));
            // ETW_L sits half the 7 m pavement width from the centre line, 3.5 m.
            Assert.Equal(3.5, (double)cut[1]!["planY"]!);
            Assert.Equal(100.93, (double)cut[1]!["elevation"]!);
            Assert.Equal(1, (int)Ok("query_section_corridors", new { corridorName = "ML_Corridor", station = 100 })["total"]!);

            var stations = Ok("list_cross_section_stations", new { corridorName = "ML_Corridor" });
            // A drop every 50 m over 357.08 m gives stations 0 to 350 plus the end, nine cross
            // sections.
            Assert.Equal(9, (int)stations["crossSectionTotal"]!);
            // index is zero-based, so this moves the second cross section from 50 to 55.
            Ok("set_cross_section_station", new { corridorName = "ML_Corridor", index = 1, station = 55 });
            Assert.Equal(55.0, (double)Ok("list_cross_section_stations", new { corridorName = "ML_Corridor" })["crossSectionStations"]![1]!["station"]!);
            Ok("add_cross_section_key_station", new { corridorName = "ML_Corridor", station = 75 });
            var after = Ok("list_cross_section_stations", new { corridorName = "ML_Corridor" });
            // Adding a key station adds a tenth cross section, and it is reported separately in
            // keyStations.
            Assert.Equal(10, (int)after["crossSectionTotal"]!);
            Assert.Equal(75.0, (double)after["keyStations"]![0]!["distanceAlong"]!);

            // The snake_case mode is returned in its enum form, "TransitionRight".
            Assert.Equal("TransitionRight", (string)Ok("add_end_condition_exception", new { corridorName = "ML_Corridor", startStation = 10, endStation = 20, mode = "transition_right" })["mode"]!);
            Assert.Equal(10.0, (double)Ok("list_end_condition_exceptions", new { corridorName = "ML_Corridor" })["exceptions"]![0]!["startStation"]!);

            var edges = Ok("get_corridor_edge_cut_fill", new { corridorName = "ML_Corridor", pointCodes = new[] { "Daylight_L", "Daylight_R" } });
            // Nine cross-section stations times two requested point codes gives 18 points checked.
            Assert.Equal(18, (int)edges["pointsChecked"]!);
            Assert.True((int)edges["rangeCount"]! > 0);
            var xs = Ok("analyze_xs_connectivity", new { corridorName = "ML_Corridor", station = 100 });
            Assert.Equal(7, (int)xs["totalPoints"]!);
            // The section at station 100 has seven template points and at least one vertical gap
            // between them.
            Assert.Contains(xs["connectivityIssues"]!, i => (string)i["issue"]! == "VERTICAL_GAP");
            Ok("create_corridor", new { alignmentName = "ML", corridorName = "Empty" });
            // A corridor with no template drop has no cross sections, so the edge check fails with
            // a message.
            Assert.Contains("No cross-section stations", (string)Call("get_corridor_edge_cut_fill", new { corridorName = "Empty" })["message"]!);
        }

        [Fact]
        public void RoadLayout()
        {
            var drawn = Ok("draw_alignment_offsets", new { alignmentName = "ML", offsets = new[] { new { offsetM = 3.5, side = "both", levelName = "Road", label = "ETW" } }, sampleIntervalM = 50 });
            // side = "both" draws one offset line on each side of ML, so one offset entry gives
            // two elements.
            Assert.Equal(2, (int)drawn["offsetsDrawn"]!);
            // Sampling every 50 m along 357.08 m gives 0 to 350 plus the end, nine points per
            // offset line.
            Assert.Equal(9, (int)drawn["elements"]![0]!["pointCount"]!);
            // draw_typical_section takes its offsets under "sections"; a single right-hand entry
            // draws one line on SR.
            Assert.Equal(1, (int)Ok("draw_typical_section", new { alignmentName = "SR", sections = new[] { new { offsetM = 2, side = "right" } } })["offsetsDrawn"]!);
            // levelPattern is a wildcard, so "Surv*" matches the scene's Survey level.
            var scan = Ok("scan_alignment_section", new { alignmentName = "ML", intervalM = 50, levelPattern = "Surv*" });
            Assert.Equal(12.0, (double)scan["stations"]![0]!["hits"]![0]!["offsetM"]!);
            // Matching works from the supplied hits alone, with no alignment or corridor named; a
            // left and right hit 4.5 m out make up the one section.
            var inferred = Ok("infer_template_match", new { sections = new[] { new { hits = new[] { new { offsetM = 4.5, side = "left" }, new { offsetM = -4.5, side = "right" } } } } });
            Assert.True((bool)inferred["hasSectionData"]!);
            Assert.Equal("Two Lane Rural", (string)inferred["candidates"]![0]!["name"]!);
            // The best candidate reports two key points for the two hits supplied.
            Assert.Equal(2, inferred["candidates"]![0]!["keyPoints"]!.Count());
        }

        [Fact]
        public void DrainageSuperelevationAnnotationAndSurvey()
        {
            Assert.Equal("MH-1", (string)Ok("list_drainage_nodes")["nodes"]![0]!["name"]!);
            Assert.Equal("Drainage\\Storm Pipe", (string)Ok("list_drainage_conduits")["conduits"]![0]!["featureDefinitionName"]!);
            Assert.Equal("Reach 1", (string)Ok("list_drainage_reaches")["reaches"]![0]!["name"]!);
            Assert.Equal(1, (int)Ok("list_drainage_feature_definitions")["count"]!);
            // Placement goes through Call because no success is asserted; only the text naming the
            // placement command is checked.
            Assert.Contains("Place Node", (string)Call("place_drainage_node", new { featureDefinition = "Drainage\\Manhole", x = 1, y = 2 })["message"]!);
            Assert.Contains("Place Conduit", (string)Call("place_drainage_conduit", new { featureDefinition = "P", startNodeName = "A", endNodeName = "B" })["message"]!);

            Assert.Equal("Right Lane", (string)Ok("list_superelevation", new { alignmentName = "ML" })["sections"]![0]!["lanes"]![0]!["name"]!);
            // Station 205 falls inside a superelevation section on ML, where the computed cross
            // slope is 1 %.
            var se = Ok("compute_superelevation_at_station", new { alignmentName = "ML", station = 205 });
            Assert.Equal(1.0, (double)se["crossSlopePercent"]!);
            // Station 100 lies outside every section, so the reply is successful but "applies" is
            // false.
            Assert.False((bool)Ok("compute_superelevation_at_station", new { alignmentName = "ML", station = 100 })["applies"]!);
            Assert.Equal("LowRail", (string)Ok("list_cant", new { alignmentName = "ML" })["cants"]![0]!["rotateAbout"]!);

            Assert.Equal("StationLabel", (string)Ok("list_annotation_definitions", new { nameFilter = "station" })["definitions"]![0]!["name"]!);
            Assert.Equal(0, (int)Ok("list_annotation_groups", new { nameFilter = "profile" })["count"]!);
            Assert.Equal(1, (int)Ok("get_drawing_production_guidance", new { topic = "XS" })["count"]!);

            // models[1] is the reference model, and its level names come back in this order.
            Assert.Equal(new[] { "Default", "Fence" }, Ok("list_reference_levels")["models"]![1]!["levels"]!.Values<string>());
            Assert.Equal(3, (int)Ok("scan_survey_features", new { levelName = "Fence" })["totalPoints"]!);
            var check = Ok("check_alignment_offset_vs_survey", new { alignmentName = "ML", offsetM = 14, side = "right", surveyLevelName = "Fence", toleranceM = 2, sampleIntervalM = 50, toStation = 1200 });
            // Checking to station 1200 covers only the first 200 m of ML. The first flagged point
            // is 1 m from the nearest survey point at a 2 m tolerance, so it is a warning and not
            // a failure.
            Assert.Equal(1.0, (double)check["flaggedPoints"]![0]!["nearestSurveyDist"]!);
            Assert.Equal("warn", (string)check["flaggedPoints"]![0]!["status"]!);
            // A survey level that does not exist gives success = false rather than an empty
            // result.
            Assert.False((bool)Call("check_alignment_offset_vs_survey", new { alignmentName = "ML", surveyLevelName = "None" })["success"]!);
            // Far from the origin, as in a projected coordinate system: a fence 15 m right of a 14 m offset is not encroached.
            Ok("create_alignment_from_polyline", new { name = "Far", points = new[] { new[] { 100000.0, 100000 }, new[] { 100100.0, 100000 } } });
            Ok("create_level", new { levelName = "Edge" });
            // The Edge line at y = 99985 lies 15 m right of Far, 1 m beyond the 14 m offset and
            // inside the 2 m tolerance.
            Ok("draw_polyline", new { points = new[] { new[] { 100000.0, 99985 }, new[] { 100050.0, 99985 }, new[] { 100100.0, 99985 } }, levelName = "Edge" });
            // passFail comes back as WARN, the same band as the 1 m warning above.
            Assert.Equal("WARN", (string)Ok("check_alignment_offset_vs_survey", new { alignmentName = "Far", offsetM = 14, side = "right", surveyLevelName = "Edge", toleranceM = 2, sampleIntervalM = 50 })["passFail"]!);
        }

        [Fact]
        public void LevelsAndElements()
        {
            Ok("create_level", new { levelName = "Design", colorIndex = 3 });
            // Level names compare without regard to case, so "design" collides with "Design".
            Assert.Contains("already exists", (string)Call("create_level", new { levelName = "design" })["message"]!);
            Ok("set_active_level", new { levelName = "Design" });
            var levels = Ok("list_levels", new { usedOnly = true });
            // usedOnly lists just the levels that hold elements, so the new, empty Design level is
            // absent even though it is the preferred level.
            Assert.Equal(new[] { "Survey", "Road" }, levels["levels"]!.Select(l => (string)l["name"]!));
            Assert.Equal("Design", (string)levels["preferredLevel"]!);

            // No levelName is given, so the line lands on the active level Design, as
            // get_element_info confirms below.
            string line = (string)Ok("draw_line", new { start = new[] { 0.0, 0 }, end = new[] { 10.0, 5 } })["elementId"]!;
            string poly = (string)Ok("draw_polyline", new { points = new[] { new[] { 0.0, 0 }, new[] { 5.0, 5 }, new[] { 10.0, 0 } }, closed = true, levelName = "Road", colorIndex = 2 })["elementId"]!;
            Assert.Equal("circle", (string)Ok("draw_circle", new { center = new[] { 20.0, 20 }, radius = 3 })["shape"]!);
            string text = (string)Ok("add_text", new { text = "Hello", location = new[] { 1.0, 2 }, height = 2 })["elementId"]!;
            Assert.Equal("Design", (string)Ok("get_element_info", new { elementId = line })["levelName"]!);

            var scan = Ok("scan_elements", new { levelName = "Design", elementType = "text" });
            Assert.Equal(text, (string)scan["elements"]![0]!["elementId"]!);
            Assert.Equal(11.0, (double)scan["elements"]![0]!["bounds"]!["right"]!);
            Assert.Equal(2, (int)Ok("select_elements", new { elementType = "line" })["count"]!);
            // read_scene returns the elements inside the given box; this box picks up an arc from
            // the scene with radius 5.
            var scene = Ok("read_scene", new { minX = 50, minY = 30, maxX = 70, maxY = 50 });
            Assert.Equal("arc", (string)scene["scene"]!["elements"]![0]!["type"]!);
            Assert.Equal(5.0, (double)scene["scene"]!["elements"]![0]!["geometry"]!["radius"]!);

            Ok("set_element_level", new { elementId = text, levelName = "Road" });
            // Unknown ids are skipped rather than failing the call, so only the real line counts
            // as updated.
            Assert.Equal(1, (int)Call("set_elements_level", new { elementIds = new[] { line, "404" }, levelName = "Road" })["updated"]!);
            // The line, text and closed polyline now sit on Road with one element from the scene,
            // giving four.
            Assert.Equal(4, (int)Ok("select_elements", new { levelName = "Road" })["count"]!);

            // Only lines and linestrings can move, so the text fails with a per-element error
            // while the line still moves.
            var moved = Call("move_elements", new { elementIds = new[] { line, text }, deltaX = 1, deltaY = 2 });
            Assert.Equal(1, (int)moved["movedCount"]!);
            Assert.Contains("Only line and linestring", (string)moved["errors"]![0]!["error"]!);
            var movedLine = Ok("select_elements", new { levelName = "Road", elementType = "line" })["elements"]![0]!;
            // The end point (10, 5) shifted by (1, 2) becomes (11, 7).
            Assert.Equal(11.0, (double)movedLine["endPoint"]!["x"]!);
            Assert.Equal(7.0, (double)movedLine["endPoint"]!["y"]!);
            // The moved line keeps its id.
            Assert.Equal(line, (string)movedLine["elementId"]!);

            // The same id listed twice is deleted once, so deletedCount is 1.
            var erased = Call("erase_elements", new { elementIds = new[] { poly, poly } });
            Assert.Equal(1, (int)erased["deletedCount"]!);
            // Once erased, the id no longer resolves.
            Assert.Contains("not found", (string)Call("get_element_info", new { elementId = poly })["message"]!);

            string png = Path.Combine(Path.GetTempPath(), "ord-tests-view.png");
            // Renders the model to a PNG at the given size; elementCount reports how many elements
            // went into the image.
            var view = Ok("viewport_capture", new { outputPath = png, width = 320, height = 200 });
            Assert.Equal(6, (int)view["elementCount"]!);
            // The using block disposes the image so the PNG file is not left locked.
            using (var image = System.Drawing.Image.FromFile(png)) Assert.Equal(320, image.Width);
        }

        [Fact]
        public void RequestAndLookupErrors()
        {
            // An unrecognised action still returns a JSON reply, with its name in the message.
            Assert.Equal("Unknown action: ping", (string)Call("ping")["message"]!);
            // A non-string action counts as missing, so the numeric 5 gives the missing-field
            // message.
            Assert.Equal("Missing 'action' field", (string)JObject.Parse(_router.Handle("{\"action\":5}"))["message"]!);
            // A request whose root is a JSON array, not an object, is rejected with ok = false.
            Assert.False((bool)JObject.Parse(_router.Handle("[1]"))["ok"]!);
            Assert.Equal("alignmentName required", (string)Call("get_alignment_info")["message"]!);
            Assert.Contains("Alignment not found: 'Nope'", (string)Call("get_alignment_info", new { alignmentName = "Nope" })["message"]!);
            Assert.Contains("Template 'Three Lane' not found", (string)Call("list_template_components", new { templateName = "Three Lane" })["message"]!);
            Assert.Contains("Template library not found", (string)Call("list_templates", new { libraryPath = "none.itl" })["message"]!);
            Assert.False((bool)Call("get_corridor_info", new { corridorName = "Nope" })["success"]!);
            Assert.Contains("Level 'Nope' not found", (string)Call("draw_line", new { start = new[] { 0.0, 0 }, end = new[] { 1.0, 1 }, levelName = "Nope" })["message"]!);

            // With no design file open, lookups that need the edit connection or a model fail with
            // distinct messages.
            StandInHost.CloseDesignFile();
            Assert.Contains("No active OpenRoads Designer edit connection", (string)Call("list_alignments")["message"]!);
            Assert.Contains("No active DGN model", (string)Call("list_levels")["message"]!);
            // get_session still succeeds without a file and reports zero active alignments.
            Assert.Equal(0, (int)Ok("get_session")["activeAlignments"]!);
        }
    }
}
