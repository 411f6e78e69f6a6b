/*
 * Drives HandlerEntry.Handle with JSON requests made from a domain, an action and an anonymous
 * argument object, against the scene that StandInHost opens from NavisworksScene.json next to the
 * test binaries. xUnit builds a new instance for each test, and the constructor reopens that scene
 * each time. Call is the single way into the handler and parses every reply. Names pulls
 * displayName values out of a reply list, and PipeClash creates and runs a clash test that several
 * tests build on. Tests that move items reset all transforms in finally, so a failed assertion
 * doesn't leave geometry moved.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using JalraRel.Navisworks.Handler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>Each job through HandlerEntry.Handle, as the plug-in's HandlerHost calls it, against the stand-in opened from the example scene.</summary>
    public class HandlerTests
    {
        /// <summary>
        /// The scene file is looked up in the directory of the running test assembly.
        /// </summary>
        internal static readonly string ScenePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NavisworksScene.json");
        /// <summary>
        /// These are instance ids of scene items, in the form that the instanceId and instanceIds
        /// arguments accept. Structure serves as the whole B side of the pipe clash test.
        /// </summary>
        internal const string Structure = "00000000-0000-0000-0000-000000000100", Beam = "00000000-0000-0000-0000-000000000102",
            Column = "00000000-0000-0000-0000-000000000103", Duct1 = "00000000-0000-0000-0000-000000000201",
            Duct2 = "00000000-0000-0000-0000-000000000202", Pipe = "00000000-0000-0000-0000-000000000203";

        /// <summary>
        /// Opening with a path loads the scene. Calling OpenDocument with no argument, as the
        /// document test does, leaves no document open.
        /// </summary>
        public HandlerTests() { StandInHost.OpenDocument(ScenePath); }

        internal static JObject Call(string domain, string action, object? args = null)
        {
            var req = args == null ? new JObject() : JObject.FromObject(args);
            req["domain"] = domain;
            req["action"] = action;
            return JObject.Parse(HandlerEntry.Handle(req.ToString()));
        }

        /// <summary>
        /// Most replies hold items under "items"; the clearance scans pass "candidates" or "hits"
        /// instead.
        /// </summary>
        private static string[] Names(JObject r, string list = "items") => r[list]!.Select(i => (string)i["displayName"]!).ToArray();

        /// <summary>Creates "Pipes vs Structure" (the pipe against the whole structure model), runs it, returns its one clash guid.</summary>
        private static string PipeClash()
        {
            Assert.True((bool)Call("clash", "create_clash_test", new { name = "Pipes vs Structure", instanceIdsA = new[] { Pipe }, instanceIdsB = new[] { Structure } })["success"]!);
            // The run finds the test by its lower-case name, so test names are matched without
            // regard to case, and exactly one result is required before the guid is read.
            Assert.Equal(1, (int)Call("clash", "run_clash_test", new { testName = "pipes vs structure" })["resultCount"]!);
            return (string)Call("clash", "list_clashes", new { testName = "Pipes vs Structure" })["results"]![0]!["clashGuid"]!;
        }

        [Fact]
        public void DocumentInfoModelsAndNoDocument()
        {
            var info = Call("model", "get_document_info");
            Assert.Equal(2, (int)info["modelCount"]!);
            Assert.Equal("Meters", (string)info["documentType"]!);
            Assert.Equal(new[] { "Structure.rvt", "MEP.rvt" }, Call("model", "list_models")["models"]!.Select(m => (string)m["displayName"]!));
            // Ping answers with an empty domain and in any case ("PING" below), and reports
            // whether a document is open.
            Assert.True((bool)Call("", "ping")["documentOpen"]!);

            StandInHost.OpenDocument();
            Assert.False((bool)Call("", "PING")["documentOpen"]!);
            // With no document, model actions still echo the action name next to the error.
            var none = Call("model", "list_models");
            Assert.Equal("list_models", (string)none["action"]!);
            Assert.Equal("No Navisworks document is open.", (string)none["error"]!);
        }

        [Fact]
        public void SearchFindAndReadProperties()
        {
            var cond = new { category = "Element", property = "Category", value = "Ducts", @operator = "equals" };
            Assert.Equal(new[] { "Duct D1", "Duct D2" }, Names(Call("search", "search_items", new { conditions = new[] { cond } })));
            // The "equals" operator is case-sensitive on the value ("ducts" finds nothing), while
            // a value-only "startswith" condition matches "Pipe P1" from the lower-case "pipe".
            Assert.Empty(Names(Call("search", "search_items", new { conditions = new[] { new { category = "Element", property = "Category", value = "ducts", @operator = "equals" } } })));
            Assert.Equal(new[] { "Pipe P1" }, Names(Call("search", "search_items", new { conditions = new[] { new { value = "pipe", @operator = "startswith" } } })));
            Assert.Equal(new[] { "Beam B1" }, Names(Call("model", "search_items", new { text = "beam" })));
            // maxResults caps the count: two ducts match, but only one is returned.
            Assert.Equal(1, (int)Call("search", "search_items", new { conditions = new[] { cond }, maxResults = 1 })["count"]!);
            Assert.Equal(new[] { "Duct D1", "Duct D2" }, Names(Call("model", "find_items", new { displayName = "d", className = "SOL" })));

            // The category and property name are given in lower case and still narrow the result
            // to one value.
            var props = Call("model", "get_item_properties", new { instanceId = Beam, category = "element", propertyName = "id" });
            Assert.Equal("1001", (string)props["properties"]!.Single()["value"]!);
            var cats = Call("model", "list_property_categories", new { instanceId = Beam });
            Assert.Equal(new[] { "Item", "Element" }, cats["categories"]!.Select(c => (string)c["name"]!));
            Assert.Equal("instanceId is required.", (string)Call("model", "get_item_properties")["error"]!);
            // An empty GUID resolves to no item and gives an error that starts with "Item not
            // found".
            Assert.StartsWith("Item not found", (string)Call("model", "list_property_categories", new { instanceId = Guid.Empty })["error"]!);
        }

        [Fact]
        public void SelectionSetReadAndCleared()
        {
            Call("model", "set_selection", new { instanceIds = new[] { Beam } });
            // By default set_selection replaces the selection. With mode "add", ids are merged,
            // and Beam, already selected, is not counted twice, so the count is 2.
            Assert.Equal(2, (int)Call("model", "set_selection", new { mode = "add", instanceIds = new[] { Duct1, Beam } })["selectedCount"]!);
            Assert.Equal(new[] { "Beam B1", "Duct D1" }, Names(Call("model", "get_selection")));
            Call("model", "set_selection", new { instanceIds = new[] { Pipe } });
            Assert.Equal(new[] { "Pipe P1" }, Names(Call("model", "get_selection")));
            Call("model", "clear_selection");
            Assert.Equal(0, (int)Call("model", "get_selection")["count"]!);
            // An id that resolves to nothing makes set_selection fail.
            Assert.False((bool)Call("model", "set_selection", new { instanceIds = new[] { "x" } })["success"]!);
        }

        [Fact]
        public void VisibilityAndColour()
        {
            // Find takes the first item of a text search, so each lookup text must name the
            // intended item first.
            JObject Find(string text) => (JObject)Call("search", "search_items", new { text })["items"]![0]!;
            // Given only ids, set_item_visibility hides them. Isolating then hides the other items
            // and also leaves Beam B1 as the selection, and show_all brings the pipe back.
            Call("model", "set_item_visibility", new { instanceIds = new[] { Pipe } });
            Assert.True((bool)Find("Pipe")["isHidden"]!);
            Assert.Equal(1, (int)Call("model", "isolate_items", new { instanceIds = new[] { Beam } })["isolatedCount"]!);
            Assert.False((bool)Find("Beam")["isHidden"]!);
            Assert.True((bool)Find("Duct D1")["isHidden"]!);
            Assert.Equal(new[] { "Beam B1" }, Names(Call("model", "get_selection")));
            Call("model", "show_all");
            Assert.False((bool)Find("Pipe")["isHidden"]!);

            // Colours are given as "#RRGGBB". A value that can't be parsed and a missing color
            // each give their own error.
            Assert.True((bool)Call("model", "override_color", new { instanceIds = new[] { Beam }, color = "#FF8000" })["success"]!);
            Assert.Contains("Could not parse", (string)Call("model", "override_color", new { instanceIds = new[] { Beam }, color = "nocolour" })["error"]!);
            Assert.Contains("color is required", (string)Call("model", "override_color", new { instanceIds = new[] { Beam } })["error"]!);
            Assert.True((bool)Call("model", "reset_appearance")["success"]!);
        }

        [Fact]
        public void IsolateUnhidesAncestorsOfNestedItems()
        {
            // Isolating a nested item keeps its parent "Level 1" visible while hiding its sibling
            // Column C1. Isolating the pipe clash does the same for the clash's items, hiding Beam
            // B1 but not Level 1.
            bool Hidden(string text) => (bool)Call("search", "search_items", new { text })["items"]![0]!["isHidden"]!;
            Call("model", "isolate_items", new { instanceIds = new[] { Beam } });
            Assert.False(Hidden("Level 1"));
            Assert.True(Hidden("Column C1"));
            Call("clash", "isolate_clash", new { clashGuid = PipeClash() });
            Assert.False(Hidden("Level 1"));
            Assert.True(Hidden("Beam B1"));
        }

        [Fact]
        public void ViewpointsCreatedListedAndGoneTo()
        {
            // With nothing selected the fit fails. After Beam is selected and fitted, the camera x
            // is 3.0.
            Assert.False((bool)Call("model", "fit_to_selection")["success"]!);
            Call("model", "set_selection", new { instanceIds = new[] { Beam } });
            Call("model", "fit_to_selection");
            var view = Call("viewpoint", "get_current_view");
            Assert.Equal(3.0, (double)view["position"]!["x"]!);

            // The new viewpoint "Beam" is listed before the scene's "Overview". goto by name
            // ignores case, goto by guid returns the name, and the camera returns to the x of 3.0
            // saved with "Beam".
            string guid = (string)Call("viewpoint", "create_viewpoint", new { name = "Beam" })["guid"]!;
            var list = Call("viewpoint", "list_viewpoints");
            Assert.Equal(new[] { "Beam", "Overview" }, list["items"]!.Select(i => (string)i["name"]!));
            Call("viewpoint", "goto_viewpoint", new { name = "OVERVIEW" });
            Assert.Equal(-20.0, (double)Call("viewpoint", "get_current_view")["position"]!["y"]!);
            Assert.Equal("Beam", (string)Call("viewpoint", "goto_viewpoint", new { guid })["name"]!);
            Assert.Equal(3.0, (double)Call("viewpoint", "get_current_view")["position"]!["x"]!);
            Assert.False((bool)Call("viewpoint", "goto_viewpoint", new { name = "none" })["found"]!);
            Assert.Equal("name is required.", (string)Call("viewpoint", "create_viewpoint")["error"]!);
        }

        [Fact]
        public void ClashTestCreatedRunAndTriaged()
        {
            // The scene comes with its own "Ducts vs Structure" test, holding one result that
            // carries level and grid labels.
            var scene = Call("clash", "list_clashes", new { testName = "Ducts vs Structure" })["results"]!.Single();
            Assert.Equal(("Duct D1", "Beam B1", "L2", "A-1"), ((string)scene["item1"]!, (string)scene["item2"]!, (string)scene["level"]!, (string)scene["grid"]!));
            // With only side A given, the test is rejected because each side must resolve.
            Assert.Contains("must each resolve", (string)Call("clash", "create_clash_test", new { name = "x", instanceIdsA = new[] { Pipe } })["error"]!);

            string guid = PipeClash();
            var r = Call("clash", "list_clashes", new { testName = "Pipes vs Structure" })["results"]![0]!;
            Assert.Equal(("Pipe P1", "Column C1", "revit"), ((string)r["item1"]!, (string)r["item2"]!, (string)r["sourceApp2"]!));
            // The distance is negative for this overlap, and it is compared to nine decimal places
            // to absorb floating-point error.
            Assert.Equal(-0.2, (double)r["distance"]!, 9);

            // The status given as "reviewed" is stored as "Reviewed", so filtering on "New" then
            // finds no result.
            Assert.Equal("Reviewed", (string)Call("clash", "set_clash_status", new { clashGuid = guid, status = "reviewed" })["status"]!);
            Assert.Equal(0, (int)Call("clash", "list_clashes", new { testName = "Pipes vs Structure", status = "New" })["resultCount"]!);
            Assert.Equal(1, (int)Call("clash", "add_comment", new { clashGuid = guid, text = "Lower the pipe" })["commentCount"]!);
            Assert.Contains("Invalid status", (string)Call("clash", "set_clash_status", new { clashGuid = guid, status = "done" })["error"]!);
            Assert.Contains("Invalid comment status", (string)Call("clash", "add_comment", new { clashGuid = guid, text = "t", status = "x" })["error"]!);
            Assert.Equal("Clash result not found.", (string)Call("clash", "add_comment", new { clashGuid = "x", text = "t" })["error"]!);

            // The count covers the scene's test plus "Pipes vs Structure".
            var tests = Call("clash", "list_clash_tests");
            Assert.Equal(2, (int)tests["testCount"]!);
            Assert.Equal(1, (int)tests["totalUnassigned"]!);
            Assert.Equal("Clash test not found.", (string)Call("clash", "run_clash_test", new { testName = "none" })["error"]!);
        }

        [Fact]
        public void ClashFocusSnapshotAndDetails()
        {
            string guid = PipeClash();
            // Both isolate and highlight act on the clash's two items. goto_clash reports the
            // clash centre, and an unknown guid gives ok false.
            Assert.Equal(2, (int)Call("clash", "isolate_clash", new { clashGuid = guid })["isolatedCount"]!);
            Assert.Equal(2, (int)Call("clash", "highlight_clash", new { clashGuid = guid })["selected"]!);
            Assert.Equal(1.1, (double)Call("clash", "goto_clash", new { clashGuid = guid })["center"]!["z"]!, 9);
            Assert.False((bool)Call("clash", "goto_clash", new { clashGuid = "x" })["ok"]!);

            string png = Path.Combine(Path.GetTempPath(), "navis-snap-" + Guid.NewGuid().ToString("N") + ".png");
            // Out-of-range sizes are clamped rather than rejected: a width of 10 becomes 64 and a
            // height of 5000 becomes 4096. The snapshot also reports that it opened the clash.
            var snap = Call("clash", "capture_snapshot", new { clashGuid = guid, width = 10, height = 5000, outputPath = png });
            Assert.True((bool)snap["openedClash"]!);
            Assert.Equal((64, 4096), ((int)snap["width"]!, (int)snap["height"]!));
            Assert.True(File.Exists(png));
            Assert.False((bool)Call("clash", "capture_snapshot", new { clashGuid = "x" })["ok"]!);

            var details = Call("correlation", "get_clash_details", new { clashGuid = guid });
            Assert.Equal("2003", (string)details["item1"]!["keys"]!["elementId"]!);
            Assert.Equal(0.21, (double)Call("clearance", "get_clash_geometry", new { clashGuid = guid })["requiredFixWithTolerance"]!, 9);
        }

        [Fact]
        public void PreviewMoveClearsClashUntilResetAndBlocksPublish()
        {
            string guid = PipeClash();
            // The file goes into a fresh folder that doesn't exist yet, so a successful publish
            // has to create it.
            string nwd = Path.Combine(Path.GetTempPath(), "navis-" + Guid.NewGuid().ToString("N"), "review.nwd");
            try
            {
                // Once an item has a previewed move, a second preview on it without replace is
                // refused, and publishing is blocked. Reverifying by guid first reports the clash
                // gone, and a repeat by the same guid is then rejected as stale.
                var moved = Call("clearance", "preview_move", new { clashGuid = guid, side = 1, offset = new { dz = -1.5 } });
                Assert.True((bool)moved["boundingBoxMatchesExpected"]!);
                Assert.Contains("already has", (string)Call("clearance", "preview_move", new { instanceId = Pipe, offset = new { dz = 1 } })["error"]!);
                Assert.False((bool)Call("model", "publish_nwd", new { path = nwd })["saved"]!);
                Assert.False((bool)Call("clash", "reverify", new { clashGuid = guid })["clashStillPresent"]!);
                Assert.Contains("stale", (string)Call("clash", "reverify", new { clashGuid = guid })["error"]!);

                // The reset brings the pipe's max z back to 1.2, its scene bound. A reverify by
                // the two instance ids and the test name then finds the clash again.
                Assert.Equal(1.2, (double)Call("clearance", "reset_transform", new { instanceId = Pipe })["boundingBoxAfter"]!["max"]!["z"]!, 9);
                Assert.True((bool)Call("clash", "reverify", new { item1InstanceId = Column, item2InstanceId = Pipe, testName = "Pipes vs Structure" })["clashStillPresent"]!);
                Call("clearance", "preview_move", new { instanceId = Pipe, offset = new { dx = 1 } });
                // resetPreviewed clears the one item still under a preview move, and after that
                // the publish succeeds and the file names the pipe.
                Assert.Equal(1, (int)Call("clearance", "reset_transform", new { resetPreviewed = true })["cleared"]!);
                Assert.True((bool)Call("model", "publish_nwd", new { path = nwd })["saved"]!);
                Assert.Contains("Pipe P1", File.ReadAllText(nwd));
            }
            finally { Call("clearance", "reset_transform", new { resetAll = true }); }
        }

        [Fact]
        public void DryRunReplaceExpectsOnlyTheNewOffset()
        {
            try
            {
                // With replace, the dry run expects only the new offset from the scene bound: 1.2
                // + 1 = 2.2, not 1.2 - 1.5 + 1 = -0.3 built on the earlier preview.
                Call("clearance", "preview_move", new { instanceId = Pipe, offset = new { dz = -1.5 } });
                var dry = Call("clearance", "preview_move", new { instanceId = Pipe, offset = new { dz = 1 }, dryRun = true, replace = true });
                Assert.Equal(2.2, (double)dry["boundingBoxAfterExpected"]!["max"]!["z"]!, 9);
            }
            finally { Call("clearance", "reset_transform", new { resetAll = true }); }
        }

        [Fact]
        public void BoundsAndClearanceScans()
        {
            Assert.Equal(1.2, (double)Call("geometry", "get_item_bounds", new { instanceId = Pipe })["bbox"]!["max"]!["z"]!, 9);
            Assert.False((bool)Call("geometry", "get_item_bounds", new { instanceId = "x" })["ok"]!);
            // Dropping the beam by 1 with no xy margin finds only Column C1 below it. Leaving
            // dropDistance out is rejected.
            var below = Call("clearance", "analyze_lower_item", new { instanceId = Beam, dropDistance = 1, xyMargin = 0 });
            Assert.Equal(new[] { "Column C1" }, Names(below, "candidates"));
            Assert.Contains("dropDistance must be > 0", (string)Call("clearance", "analyze_lower_item", new { instanceId = Beam })["error"]!);
            // The point scan at (3, 2.2, 3) with radius 0.5 hits only Duct D2.
            Assert.Equal(new[] { "Duct D2" }, Names(Call("clearance", "scan_clearance_below", new { x = 3, y = 2.2, z = 3, radius = 0.5 }), "hits"));
            // Shifting Duct D2 by -2 in y with no margin reaches Column C1, and an all-zero offset
            // is rejected.
            var move = Call("clearance", "check_move", new { instanceId = Duct2, offset = new { dy = -2 }, margin = 0 });
            Assert.Equal(new[] { "Column C1" }, Names(move, "candidates"));
            Assert.Contains("non-zero", (string)Call("clearance", "check_move", new { instanceId = Duct2, offset = new { dx = 0 } })["error"]!);
        }

        [Fact]
        public void ScreeningACompositeSkipsItsOwnChildren()
        {
            // A 0.1 upward shift of this item with no margin reports only Duct D1 and Pipe P1 as
            // candidates.
            var move = Call("clearance", "check_move", new { instanceId = "00000000-0000-0000-0000-000000000101", offset = new { dz = 0.1 }, margin = 0 });
            Assert.Equal(new[] { "Duct D1", "Pipe P1" }, Names(move, "candidates"));
        }

        [Fact]
        public void SelectionSetsSavedListedAndSelected()
        {
            // With no ids and nothing selected, creating a set fails. The list comes back sorted
            // by name and includes the scene's "Ducts" set, and select_set finds that set from the
            // lower-case "ducts".
            Assert.Equal(2, (int)Call("search", "create_selection_set", new { name = "Frame", instanceIds = new[] { Beam, Column } })["itemCount"]!);
            Assert.Contains("Nothing selected", (string)Call("search", "create_selection_set", new { name = "Empty" })["error"]!);
            Assert.Equal(new[] { "Ducts", "Frame" }, Call("search", "list_selection_sets")["sets"]!.Select(s => (string)s["name"]!));
            Call("search", "select_set", new { name = "ducts" });
            Assert.Equal(new[] { "Duct D1", "Duct D2" }, Names(Call("model", "get_selection")));
            Assert.False((bool)Call("search", "select_set", new { name = "none" })["success"]!);
        }

        [Fact]
        public void TimelinerTasksListed()
        {
            // Tasks are listed flat with each parent before its children, and the parent's
            // childCount of 2 counts Columns and Beams.
            var tasks = Call("timeliner", "list_tasks")["tasks"]!;
            Assert.Equal(new[] { "Structure", "Columns", "Beams", "Ductwork" }, tasks.Select(t => (string)t["name"]!));
            Assert.Equal(2, (int)tasks[0]!["childCount"]!);
            Assert.Equal(new[] { "InProgress", "Complete", "InProgress", "NotStarted" }, tasks.Select(t => (string)t["status"]!));
        }

        [Fact]
        public void CorrelationAndSwitchback()
        {
            // The stack runs from the model file through the level to the item.
            var source = Call("correlation", "get_item_source", new { instanceId = Beam });
            Assert.Equal(new[] { "Structure.rvt", "Level 1", "Beam B1" }, source["displayNameStack"]!.Select(s => (string)s!));
            Assert.Equal("Item not found.", (string)Call("correlation", "get_item_source")["message"]!);
            var keys = Call("correlation", "get_item_correlation_keys", new { instanceId = Beam });
            // Without a serverCorrelation argument, the keys come back with a status asking for
            // one. Passing it sets sourceApp in the reply.
            Assert.Equal("awaiting_server_correlation", (string)keys["status"]!);
            Assert.Equal("W-Wide Flange", (string)keys["keys"]!["family"]!);
            Assert.Equal("revit", (string)Call("correlation", "get_item_correlation_keys", new { instanceId = Beam, serverCorrelation = new { sourceApp = "revit" } })["sourceApp"]!);

            // A mismatched application still invokes the switchback, but it reports the inferred
            // application and adds a warning. An application outside the allowed set, or a clash
            // side other than 1 or 2, is refused.
            var back = Call("correlation", "switchback", new { instanceId = Beam, application = "civil3d" });
            Assert.True((bool)back["invoked"]!);
            Assert.Equal("revit", (string)back["inferredApplication"]!);
            Assert.Contains("does not match", (string)back["warning"]!);
            Assert.Contains("application must be", (string)Call("correlation", "switchback", new { instanceId = Beam, application = "x" })["error"]!);
            Assert.Contains("side must be 1 or 2", (string)Call("correlation", "switchback", new { clashGuid = PipeClash(), side = 3 })["error"]!);
        }

        [Fact]
        public void UnknownActionsAndBadRequests()
        {
            Assert.Equal("Unknown action 'nope' in domain 'model'", (string)Call("model", "nope")["error"]!);
            // Actions are looked up only within their domain: list_tasks is valid under timeliner
            // but not under model, and an empty domain accepts nothing except ping.
            Assert.Equal("Unknown action 'list_tasks' in domain 'model'", (string)Call("model", "list_tasks")["error"]!);
            Assert.Equal("Unknown action 'search_items' in domain ''", (string)Call("", "search_items")["error"]!);
            // When the text isn't JSON there is no action to echo, so the reply says "unknown" and
            // has success false.
            var bad = JObject.Parse(HandlerEntry.Handle("not json"));
            Assert.Equal("unknown", (string)bad["action"]!);
            Assert.False((bool)bad["success"]!);
        }
    }
}
