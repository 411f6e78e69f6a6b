/*
 * Each test drives automation actions through the base class's Call and asserts on the JObject
 * each action returns, working on the drawing described above. The Corridor helper builds the
 * "Urban" assembly and a corridor from it along Main St and profile FG. Region reads one region
 * from a list_corridors answer. Tests that need a corridor build it first, and later actions find
 * it by name. The tests cover assembly editing, cross sections read from linework, corridor
 * regions, cleanup and assignment of target polylines, codes and feature lines, and the errors
 * returned for unknown names.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>Corridors, targets and assemblies on the drawing file: Main St (0,0)-(300,0) with
    /// profile FG, edge-of-pavement polylines at ±3.5 (the right one in two pieces that do not meet),
    /// curb lines at ±4.1 and sidewalk lines at ±6.1 up to station 100.</summary>
    public class CorridorAssemblyTests : Automation
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test runs this base setup with
        /// withDrawingFile set to true.
        /// </summary>
        public CorridorAssemblyTests() : base(withDrawingFile: true) { }

        /// <summary>
        /// None of these components names a side, and the listing in
        /// AssemblyIsCreatedEditedAndListed shows each one placed on both sides. The three entries
        /// therefore become six subassemblies, right side first.
        /// </summary>
        private static readonly object[] Urban =
        {
            new { subassemblyCode = "lane", width = 3.5 },
            new { subassemblyCode = "curb", width = 0.6 },
            new { subassemblyCode = "sidewalk", width = 2.0 },
        };

        /// <summary>
        /// Assembly creation is asserted here, so a failure shows up at this step rather than later
        /// as a corridor error. The corridor_wizard answer is returned unchecked so that callers
        /// can assert on it. The default name "C1" is the one the other tests pass.
        /// </summary>
        private JObject Corridor(string name = "C1")
        {
            Assert.True((bool)Call("create_assembly", new { assemblyName = "Urban", components = Urban })["success"]);
            return Call("corridor_wizard", new { corridorAction = "create_corridor", corridorName = name, alignmentName = "Main St", profileName = "FG", assemblyNames = new[] { "Urban" } });
        }

        /// <summary>
        /// Takes the first corridor's first baseline, so it reads the corridor the caller means
        /// only when that corridor is listed first. Filtering the listing by corridorName, as
        /// RegionsAreSplitSetAndSampledAtTheirFrequency does, ensures this.
        /// </summary>
        private static JToken Region(JObject listing, int index) => listing["corridors"][0]["baselines"][0]["regions"][index];

        [Fact]
        public void AssemblyIsCreatedEditedAndListed()
        {
            var created = Call("create_assembly", new { assemblyName = "Urban", components = Urban });
            // Three side-less components, each placed on both sides, give 6.
            Assert.Equal(6, (int)created["componentsAdded"]);
            Assert.All(created["components"], c => Assert.True((bool)c["ok"]));

            // Adding a subassembly on the left appends a seventh piece, after the three left-side
            // Urban pieces.
            var added = Call("add_subassembly", new { assemblyName = "Urban", code = "daylight", side = "left" });
            Assert.True((bool)added["attached"]);
            // Setting Width by the name "Sidewalk" changes both sidewalks: the listing below shows
            // 2.5 on the right and on the left.
            Call("set_subassembly_param", new { assemblyName = "Urban", subassemblyName = "Sidewalk", paramName = "Width", paramValue = 2.5 });
            var subs = Call("list_assembly_subassemblies", new { assemblyName = "Urban" })["subassemblies"];
            Assert.Equal(7, subs.Count());
            // Right-side pieces are listed before left-side ones, and the added daylight piece
            // comes last.
            Assert.Equal(new[] { "Right", "Right", "Right", "Left", "Left", "Left", "Left" }, subs.Select(s => (string)s["side"]));
            // The daylight piece reports no width, so the nullable cast gives null for it.
            Assert.Equal(new double?[] { 3.5, 0.6, 2.5, 3.5, 0.6, 2.5, null }, subs.Select(s => (double?)s["width"]));
            Assert.Equal((string)added["subassemblyHandle"], (string)subs.Last()["handle"]);

            // Removing by name drops exactly one piece, so the count returns to the six Urban
            // pieces.
            Assert.Single(Call("remove_subassembly", new { assemblyName = "Urban", subassemblyName = "Daylight" })["removed"]);
            Assert.Equal(6, (int)Call("list_assembly_subassemblies", new { assemblyName = "Urban" })["subassemblyCount"]);
            Assert.Equal("CivilAssembly 'Nope' not found.", (string)Call("add_subassembly", new { assemblyName = "Nope", code = "lane" })["errors"][0]);
        }

        [Fact]
        public void UnmappedPieceKeepsTheChain()
        {
            // The middle component has a code the automation does not map. The listing keeps the
            // lane and the curb in order and leaves that piece out.
            Call("create_assembly", new { assemblyName = "Gap", components = new object[] { new { subassemblyCode = "lane", width = 3.5, side = "right" }, new { subassemblyCode = "nosuch", side = "right" }, new { subassemblyCode = "curb", width = 0.6, side = "right" } } });
            Assert.Equal(new double?[] { 3.5, 0.6 }, Call("list_assembly_subassemblies", new { assemblyName = "Gap" })["subassemblies"].Select(s => (double?)s["width"]));
        }

        [Fact]
        public void AssemblyLabelStaysOnItsLayer()
        {
            var created = Call("create_assembly", new { assemblyName = "Urban", components = Urban });
            // The transaction is only read from and is never committed, so disposing it changes
            // nothing.
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // The answer gives the label's handle as a hex string, which is parsed base 16
                // into a Handle and looked up in the database.
                Assert.True(Doc.Database.TryGetObjectId(new Handle(Convert.ToInt64((string)created["assemblyLabel"], 16)), out var label));
                Assert.Equal("C-ANNO-TEXT", ((Entity)tr.GetObject(label, OpenMode.ForRead)).Layer);
            }
        }

        [Fact]
        public void ManageSubassembliesListsRenamesAndUpdatesParameters()
        {
            Call("create_assembly", new { assemblyName = "Urban", components = Urban });
            // The match "Lane" finds one lane per side, which gives a count of 2.
            var list = Call("manage_subassemblies", new { subassemblyAction = "list", subassemblyMatch = "Lane" });
            Assert.Equal(2, (int)list["count"]);
            Assert.Equal(new[] { "Crown", "ETW" }, list["subassemblies"][0]["codes"].Select(c => (string)c));

            // Both lanes are found later by "Travel", so both names contained "LaneAOR".
            Call("manage_subassemblies", new { subassemblyAction = "rename", searchText = "LaneAOR", replaceText = "Travel" });
            // Codes are renamed but names are not, so the "Travel" match used below still finds
            // the lanes after ETW becomes EOP.
            Call("manage_subassemblies", new { subassemblyAction = "search_replace", searchText = "ETW", replaceText = "EOP", renameCodes = true, renameSubassemblyNames = false });
            var updates = Call("manage_subassemblies", new { subassemblyAction = "parameter_updates", parameterUpdates = new[] { new { code = "Travel", parameters = new { Width = 3.75, Nope = 1 } } } });
            // There are two lanes with two parameters each, so four results come back, Width
            // before Nope for each lane. Only Width exists, so only it is set.
            Assert.Equal(new[] { true, false, true, false }, updates["updates"].Select(u => (bool)u["set"]));

            var lanes = Call("manage_subassemblies", new { subassemblyAction = "list", subassemblyMatch = "Travel" })["subassemblies"];
            Assert.Equal(2, lanes.Count());
            Assert.All(lanes, l => Assert.Equal(3.75, (double)l["parameters"]["Width"]));
            Assert.All(lanes, l => Assert.Equal("EOP", (string)l["codes"][1]));
            // The action value "explode" is not accepted, and the call reports success false.
            Assert.False((bool)Call("manage_subassemblies", new { subassemblyAction = "explode" })["success"]);
            Assert.Equal("Assembly 'Nope' not found.", (string)Call("manage_subassemblies", new { subassemblyAction = "list", assemblyNames = new[] { "Nope" } })["errors"][0]);
        }

        [Fact]
        public void CrossSectionIsReadFromLinework()
        {
            // At station 50 the right-side widths follow from the offsets of the lines: lane 3.5,
            // curb 4.1 − 3.5 = 0.6, sidewalk 6.1 − 4.1 = 2.0.
            var section = Call("sample_cross_section", new { alignmentName = "Main St", station = 50 })["section"];
            Assert.Equal(new[] { 3.5, 0.6, 2.0 }, section["right"]["components"].Select(c => (double)c["width"]));
            // The signature joins the left and right components, each written as Name(width to two
            // decimals).
            Assert.Equal("L:Lane(3.50)+Curb(0.60)+Sidewalk(2.00)|R:Lane(3.50)+Curb(0.60)+Sidewalk(2.00)", (string)section["signature"]);

            var regions = Call("scan_cross_sections", new { alignmentName = "Main St", stationInterval = 50 })["regions"];
            // With an interval of 50, stations 0 to 100 share one signature, and the widened right
            // edge (lane 4.50) makes 150 to 300 a second region. The ranges run between sampled
            // stations only, so the stretch from 100 to 150 falls in neither.
            Assert.Equal(new[] { "0-100", "150-300" }, regions.Select(r => $"{r["startStation"]}-{r["endStation"]}"));
            Assert.Equal("Lane(4.50)", (string)regions[1]["right"][0]);
            // an interval that does not divide the range still samples the end station
            Assert.Equal(300.0, (double)Call("scan_cross_sections", new { alignmentName = "Main St", stationInterval = 70 })["regions"].Last()["endStation"]);

            // The C_EDGE layer is mapped to Lane, and the single resulting rule carries the
            // subassembly code BasicLane.
            var map = Call("list_layer_element_map", new { layerMap = new { C_EDGE = "Lane" } });
            Assert.Equal("BasicLane", (string)map["rules"].Single()["subassemblyCode"]);

            // The inferred components build an assembly whose corridor matches the drawing.
            var sig = Call("infer_assembly_signature", new { alignmentName = "Main St", station = 50, assemblyName = "FromLines" });
            // Three inferred components per side give six.
            Assert.Equal(6, sig["components"].Count());
            Assert.True((bool)Call("create_assembly_from_signature", new { assemblyName = "FromLines", components = sig["components"] })["success"]);
            Call("corridor_wizard", new { corridorAction = "create_corridor", corridorName = "C1", alignmentName = "Main St", profileName = "FG", assemblyNames = new[] { "FromLines" } });
            // The region covers only 0 to 100, where the linework still matches the inferred
            // section. The comparison therefore finds no mismatch.
            Call("set_corridor_regions", new { corridorName = "C1", regions = new[] { new { startStation = 0, endStation = 100, assemblyName = "FromLines" } } });
            var compare = Call("compare_region_layout", new { corridorName = "C1" });
            Assert.Equal(0, (int)compare["mismatchCount"]);

            // Station 50 lies in the single region just set, so exactly one region is reported,
            // and it uses FromLines.
            var road = Call("inspect_road_layout", new { alignmentName = "Main St", station = 50 });
            Assert.Equal("FromLines", (string)road["corridorRegions"].Single()["assemblyName"]);
            // Stations outside the alignment's 0..300 range are rejected, and the message gives
            // that range.
            Assert.Equal("Station 400 is outside alignment 'Main St' (0..300).", (string)Call("sample_cross_section", new { alignmentName = "Main St", station = 400 })["errors"][0]);
        }

        [Fact]
        public void CorridorIsCreatedAlongAlignmentProfileAndAssembly()
        {
            // The helper's first call is asserted inside the helper; this checks the wizard's own
            // answer.
            var created = Corridor();
            Assert.True((bool)created["success"]);
            var listing = Call("list_corridors");
            Assert.Equal("Main St", (string)listing["corridors"][0]["baselines"][0]["alignmentName"]);
            Assert.Equal("Urban", (string)Region(listing, 0)["assemblyName"]);
            // At the default frequency of 10 (listed as 10.0 in the region test), stations 0, 10,
            // … 300 give 31 sections.
            Assert.Equal(31, (int)Region(listing, 0)["sectionCount"]);

            // The encoded forms of list_corridors and apply_corridor_targets create corridors too.
            Assert.Equal("C2", (string)Call("list_corridors", new { alignmentName = "__CREATE_CORRIDOR__|C2|Main St|Urban|FG" })["corridorName"]);
            // This call creates corridor C3 and then applies the Lane width rule to the C-ROAD-EP
            // layer. Two targets are applied.
            var applied = Call("apply_corridor_targets", new
            {
                corridorName = "C3", alignmentName = "Main St", profileName = "FG", assemblyNames = new[] { "Urban" },
                targetRules = new[] { new { component = "Lane", targetParam = "Width", mode = "nearest_layer", value = "C-ROAD-EP" } },
            });
            Assert.Equal(2, (int)applied["targetsApplied"]);
            // C1 from the helper, C2 from the encoded list_corridors call and C3 from
            // apply_corridor_targets make 3.
            Assert.Equal(3, (int)Call("list_corridors")["count"]);
            var inputs = Call("corridor_wizard", new { corridorAction = "list_profiles_and_assemblies", alignmentName = "Main St" });
            Assert.Equal(new[] { "FG" }, inputs["profiles"].Select(p => (string)p));
            Assert.Equal(new[] { "Urban" }, inputs["assemblies"].Select(a => (string)a));
            // The profile is looked up on the named alignment, so an unknown name fails there
            // before any corridor is built.
            Assert.Equal("Profile 'XX' not found on alignment 'Main St'.", (string)Call("corridor_wizard", new { corridorAction = "create_corridor", alignmentName = "Main St", profileName = "XX", assemblyNames = new[] { "Urban" } })["errors"][0]);
        }

        [Fact]
        public void RegionsAreSplitSetAndSampledAtTheirFrequency()
        {
            Corridor();
            // Splitting at 150 gives [0, 150] and [150, 299.999]. The second region ends at
            // 299.999, not 300.
            var split = Call("split_corridor_region", new { corridorName = "C1", station = 150 })["regions"];
            Assert.Equal(new[] { 150.0, 299.999 }, new[] { (double)split[1]["startStation"], (double)split[1]["endStation"] });
            Assert.Equal(150.0, (double)split[0]["endStation"]);

            // Region 1 runs 150..299.999, and at 25 it is sampled at 150, 175, … 275 plus its end:
            // 7 sections.
            var freq = Call("set_corridor_region_frequency", new { corridorName = "C1", regionIndex = 1, frequency = 25 });
            Assert.Equal(1, (int)freq["regionsUpdated"]);
            Assert.Equal(7, (int)freq["regions"][0]["sectionCount"]);
            var listing = Call("list_corridors", new { corridorName = "C1" });
            // Only region 1 was changed, so region 0 keeps the default of 10.
            Assert.Equal(new[] { 10.0, 25.0 }, new[] { (double)Region(listing, 0)["frequency"], (double)Region(listing, 1)["frequency"] });

            // The new set replaces the regions. 0..100 at 50 samples 0, 50 and 100; 100..300 at
            // 100 samples 100, 200 and 300. That is 3 each.
            var set = Call("set_corridor_regions", new { corridorName = "C1", regions = new[] { new { startStation = 0, endStation = 100, assemblyName = "Urban", frequency = 50.0 }, new { startStation = 100, endStation = 300, assemblyName = "Urban", frequency = 100.0 } } })["regions"];
            Assert.Equal(new[] { 3, 3 }, set.Select(r => (int)r["sectionCount"]));
            // The rebuild reports 3 + 3 = 6, so station 100 counts once in each region.
            Assert.Equal(6, (int)Call("rebuild_corridor", new { corridorName = "C1" })["rebuilt"][0]["sectionCount"]);

            // Regions whose ranges overlap are rejected as a whole, and the message names both
            // ranges.
            Assert.Equal("Regions 0..100 and 50..300 overlap.", (string)Call("set_corridor_regions", new { corridorName = "C1", regions = new[] { new { startStation = 0, endStation = 100, assemblyName = "Urban" }, new { startStation = 50, endStation = 300, assemblyName = "Urban" } } })["errors"][0]);
            // Station 100 is the boundary between the two regions set above, not a station inside
            // either, so the split is refused.
            Assert.Equal("No region of corridor 'C1' holds station 100 inside it.", (string)Call("split_corridor_region", new { corridorName = "C1", station = 100 })["errors"][0]);
            // A frequency of 0 is refused.
            Assert.False((bool)Call("set_corridor_region_frequency", new { corridorName = "C1", frequency = 0 })["success"]);
        }

        [Fact]
        public void TargetPolylinesAreJoinedFilletedAndAssigned()
        {
            Corridor();
            // Before targets are set, the right side is lane 3.5 + curb 0.6 + sidewalk 2.0, so it
            // reaches y = −6.1.
            var before = Call("create_corridor_surface", new { corridorName = "C1" });
            Assert.Equal(-6.1, (double)before["extents"]["minY"], 6);

            // The left pieces meet and join; the right ones leave a gap that only a radius-0 fillet closes.
            var join = Call("join_target_polylines", new { alignmentName = "Main St", layerName = "C-ROAD-EP" });
            // Only the right side has a gap, so the join reports failure with a single suggestion
            // for that side. The first set is built from two source polylines.
            Assert.False((bool)join["success"]);
            Assert.Equal("right", (string)join["suggestions"].Single()["side"]);
            Assert.Equal(2, (int)join["layers"][0]["sets"][0]["sourceCount"]);
            // Any radius other than 0 is refused, and the message asks for radius 0.
            Assert.Equal("Only radius 0 is supported for corridor target cleanup. Use radius: 0.", (string)Call("fillet_target_polylines", new { alignmentName = "Main St", layerName = "C-ROAD-EP", radius = 2 })["errors"][0]);
            var fillet = Call("fillet_target_polylines", new { alignmentName = "Main St", layerName = "C-ROAD-EP", radius = 0 });
            // One fillet closes the single right-side gap, which measures 2.01.
            Assert.Equal(1, (int)fillet["filleted"]);
            Assert.Equal(2.01, (double)fillet["layers"][0]["fillets"][0]["gap"]);
            var joined = Call("join_target_polylines", new { alignmentName = "Main St", layerName = "C-ROAD-EP" });
            Assert.True((bool)joined["success"]);
            var rightEp = joined["layers"][0]["sets"].Single(s => (string)s["side"] == "right");
            // The joined right edge has 4 vertices.
            Assert.Equal(4, (int)rightEp["vertexCount"]);

            // The lane rule finds C-ROAD-EP at 3.5, the offset of the edge lines.
            var resolved = Call("resolve_corridor_targets", new { alignmentName = "Main St", targetRules = new[] { new { component = "Lane", mode = "nearest_layer", value = "C-ROAD-EP" } } });
            Assert.Equal(3.5, (double)resolved["rows"][0]["matches"][0]["distance"]);
            Assert.Equal(0, (int)Call("audit_corridor_target_geometry", new { alignmentName = "Main St", layerNames = new[] { "C-ROAD-EP" } })["conflictCount"]);

            // One Width target per lane side gives 2.
            var assigned = Call("assign_corridor_targets", new { corridorName = "C1", targetRules = new[] { new { component = "Lane", targetParam = "Width", mode = "nearest_layer", value = "C-ROAD-EP" } } });
            Assert.Equal(2, (int)assigned["targetsApplied"]);
            // Only rows with at least one target are kept. One of them must point at the joined
            // right polyline.
            var rows = Call("list_corridor_region_targets", new { corridorName = "C1" })["rows"].Where(r => ((JArray)r["targetIds"]).Count > 0).ToList();
            Assert.Contains(rows, r => (string)r["targetIds"][0] == (string)rightEp["handle"]);
            // Within the first row, two targets carry handles: the two lane widths.
            Assert.Equal(2, Call("list_corridor_regions", new { corridorName = "C1" })["rows"][0]["targets"].Count(t => ((JArray)t["targetHandles"]).Count > 0));
            var targets = Call("inspect_region_assembly", new { corridorName = "C1", station = 200 })["targets"];
            // Six target entries are reported at station 200.
            Assert.Equal(6, targets.Count());

            // Rebuilt, the right lane reaches the widened edge (4.5 after station 150): the surface follows.
            Call("rebuild_corridor", new { corridorName = "C1" });
            // The surface made at the start of this test already exists, so this call reports
            // created false. It still returns the new extents.
            var after = Call("create_corridor_surface", new { corridorName = "C1" });
            Assert.False((bool)after["created"]);
            // After the rebuild, the right lane's 4.5 plus 0.6 and 2.0 puts the outer edge at y =
            // −7.1.
            Assert.Equal(-7.1, (double)after["extents"]["minY"], 6);
        }

        [Fact]
        public void CorridorCodesAndFeatureLines()
        {
            Corridor();
            var codes = Call("get_corridor_codes", new { corridorName = "C1" });
            Assert.Equal(new[] { "Crown", "ETW", "Flange", "Back_Curb", "Sidewalk_In", "Sidewalk_Out" }, codes["pointCodes"].Select(c => (string)c));
            Assert.Equal(new[] { "Top", "Pave" }, codes["linkCodes"].Select(c => (string)c));

            // No corridor point has the code "Nope", so it yields the single warning and no line.
            var lines = Call("extract_corridor_feature_lines", new { corridorName = "C1", codes = new[] { "ETW", "Nope" }, layer = "C-ROAD-FEAT" });
            Assert.Equal(new[] { "Left", "Right" }, lines["featureLines"].Select(l => (string)l["side"]));
            // Each ETW line has one vertex per section, the same 31 as the corridor's section
            // count.
            Assert.All(lines["featureLines"], l => Assert.Equal(31, (int)l["vertexCount"]));
            Assert.Single(lines["warnings"]);
            var surface = Call("create_corridor_surface", new { corridorName = "C1", surfaceName = "Pave", linkCodes = new[] { "Pave" } });
            // Built from the Pave links alone, the surface spans only the lanes, so its maxY is
            // the left lane edge at 3.5.
            Assert.Equal(3.5, (double)surface["extents"]["maxY"], 6);
        }

        [Fact]
        public void RequestsNamingAMissingCorridorGetItsError()
        {
            Corridor();
            // Station 10 is passed to every action, including those that need a station. Each one
            // checks the corridor name and returns the same message.
            foreach (var action in new[] { "rebuild_corridor", "create_corridor_surface", "get_corridor_codes", "extract_corridor_feature_lines", "set_corridor_regions", "split_corridor_region", "set_corridor_region_frequency", "list_corridors", "compare_region_layout", "inspect_region_assembly", "assign_corridor_targets", "list_corridor_region_targets", "list_corridor_regions" })
                Assert.Equal("Corridor 'Nope' not found.", (string)Call(action, new { corridorName = "Nope", station = 10 })["errors"][0]);
            Assert.Equal("Alignment 'Nope' not found.", (string)Call("join_target_polylines", new { alignmentName = "Nope", layerName = "C-ROAD-EP" })["errors"][0]);
            Assert.Equal("Alignment 'Nope' not found.", (string)Call("scan_cross_sections", new { alignmentName = "Nope" })["errors"][0]);
        }
    }
}
