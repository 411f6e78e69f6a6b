/*
 * Drives DynamoUnifiedMcpExtension end to end by sending JSON text to Handle and asserting on the
 * parsed JSON reply. xUnit builds a new instance for each test, so each test gets a fresh
 * DynamoModel with its own temporary data folder, attached to the extension through Loaded before
 * any request is sent. Call builds every request from a tool entry, an action entry and keyed
 * arguments, and Create and Output are thin wrappers over it. Within one test, the model's
 * workspace carries state from call to call, so later assertions depend on the nodes, links, saves
 * and clears made earlier. Dispose shuts the extension down after each test.
 */
using System;
using System.IO;
using System.Linq;
using App.Json;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using JalraRel.Dynamo.UnifiedMcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dynamo.Tests
{
    /// <summary>
    /// Each job through the extension as Dynamo joins it (Loaded, then its handler for each request),
    /// against the stand-in model. Tools, actions and keys are the string table's placeholder names
    /// ("getentryNNN"), as clients send them; the numbers below are the table entries.
    /// </summary>
    public class DispatcherTests : IDisposable
    {
        /// <summary>
        /// Tool numbers reach the request only through E, which makes the "getentry" text a client
        /// sends as the tool name.
        /// </summary>
        private const int WorkspaceTool = 91, QueryTool = 92, InputsTool = 93, OutputsTool = 94, LoaderTool = 95,
            SearchTool = 96, GroupTool = 97, NodeTool = 98, HostTool = 99, PackageTool = 100, ExportTool = 101;
        /// <summary>
        /// Argument and reply keys also pass through E, both when a request is built and when a
        /// reply is indexed; entries that a test uses only once are written inline instead.
        /// </summary>
        private const int Id = 145, Name = 146, Value = 147, FilePath = 122, Type = 219, Code = 223, X = 175, Y = 176,
            SourceName = 237, TargetId = 238, TargetName = 239, InPort = 243, Success = 290;

        /// <summary>
        /// The GUID in "N" form makes the folder name unique for each instance, so graphs and the
        /// packages folder that tests write under it never collide between tests or runs.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "DynamoTests_" + Guid.NewGuid().ToString("N"));
        private readonly DynamoModel _model;
        private readonly DynamoUnifiedMcpExtension _extension = new DynamoUnifiedMcpExtension();

        public DispatcherTests()
        {
            // The model name given here is what the ping reply's modelName and the host reply's
            // host are asserted against.
            _model = new DynamoModel("TestHost", _data);
            _extension.Loaded(new ViewLoadedParams(new DynamoViewModel(_model)));
        }

        public void Dispose() => _extension.Shutdown();

        private static string E(int entry) => "getentry" + entry;

        /// <summary>
        /// Entry 89 carries the tool and entry 88 the action, and each tuple then adds its key,
        /// with JToken.FromObject turning strings, numbers, arrays and JObjects into JSON. For
        /// example, Call(NodeTool, 208, (Type, "Watch")) sends
        /// {"getentry89":"getentry98","getentry88":"getentry208","getentry219":"Watch"}. Handle
        /// takes and returns text, so the reply is parsed here.
        /// </summary>
        private JObject Call(int tool, int action, params (int key, object value)[] args)
        {
            var request = new JObject { [E(89)] = E(tool), [E(88)] = E(action) };
            foreach (var (key, value) in args) request[E(key)] = JToken.FromObject(value);
            return JObject.Parse(_extension.Handle(request.ToString()));
        }

        /// <summary>
        /// The new node's id is read from the object under key E(98) in the reply, which is the
        /// same text as the NodeTool name.
        /// </summary>
        private string Create(string type) => (string)Call(NodeTool, 208, (Type, type))[E(98)]![E(Id)]!;

        /// <summary>
        /// Returns the reply's "value" token as is, so callers cast it to a double or a string or
        /// check it for a JSON null, depending on what the watched node produced.
        /// </summary>
        private JToken? Output(string id) => Call(OutputsTool, 278, (Id, id))["value"];

        [Fact]
        public void PingHostAndGraphInfo()
        {
            // The ping is raw JSON with no tool key and an upper-case action value, yet it
            // succeeds. The lower-case ping at the end of the request-rules test also succeeds, so
            // the action match ignores case here.
            var ping = JObject.Parse(_extension.Handle("{\"getentry88\":\"GETENTRY90\"}"));
            Assert.True((bool)ping["success"]!);
            Assert.Equal("TestHost", (string)ping["modelName"]!);
            Assert.Equal("Home", (string)ping["workspaceName"]!);

            // After one node is created, the host reply counts it and reports unsaved changes,
            // while loadedModel stays null because nothing has been opened from a file.
            Create("Watch");
            var host = Call(HostTool, 139);
            Assert.Equal("TestHost", (string)host["host"]!);
            Assert.Equal(1, (int)host["node_count"]!);
            Assert.True((bool)host["has_unsaved_changes"]!);
            var info = Call(WorkspaceTool, 320);
            Assert.Equal(1, (int)info["nodeCount"]!);
            Assert.Null((string?)info["loadedModel"]);
        }

        [Fact]
        public void CreateListDetailsMoveRenameLayoutDelete()
        {
            var first = Call(NodeTool, 208, (Type, "code block"))[E(98)]!;
            string second = Create("Multiply");
            // Nodes created without a position go along the grid's first row, one column each.
            Assert.Equal(80.0, (double)first[E(X)]!);
            var placed = Call(NodeTool, 207, (Id, second))["node"]!;
            Assert.Equal((360.0, 80.0), ((double)placed[E(X)]!, (double)placed[E(Y)]!));

            Assert.Equal(2, (int)Call(NodeTool, 205)["count"]!);
            // The type filter "dsfunc" returns only the Multiply node. The lookup by the
            // lower-case part-name "multi" finds the same node and lists its ports x and y.
            Assert.Equal(second, (string)Call(NodeTool, 205, (Type, "dsfunc"))["nodes"]![0]![E(Id)]!);
            var details = Call(NodeTool, 207, (Name, "multi"))["node"]!;
            Assert.Equal(new[] { "x", "y" }, details[E(153)]!.Select(p => (string)p["name"]!));

            var moved = Call(NodeTool, 210, (Id, second), (X, 500), (Y, 600));
            Assert.Equal(600.0, (double)moved["newY"]!);
            // Key 173 carries the new name, and the reply echoes it back.
            Assert.Equal("Product", (string)Call(NodeTool, 213, (Id, second), (173, "Product"))["name"]!);

            // The layout puts the two nodes in one column, 120 apart in y (80 then 200).
            var layout = Call(NodeTool, 212);
            Assert.Equal(2, (int)layout["count"]!);
            Assert.Equal(new[] { 80.0, 200.0 }, layout["nodes"]!.Select(n => (double)n["y"]!));

            // Deleting by "product" removes the node renamed "Product", so the name lookup here
            // ignores case, and the count falls from 2 to 1.
            Assert.True((bool)Call(NodeTool, 211, (Name, "product"))["success"]!);
            Assert.Equal(1, (int)Call(NodeTool, 205)["count"]!);
        }

        [Fact]
        public void SetValuesConnectRunAndReadOutputs()
        {
            // The watch is wired to the node found by SourceName "Add", and a and b are wired by
            // key 236 to add's ports x and y.
            string a = Create("Code Block"), b = Create("Code Block"), add = Create("Add"), watch = Create("Watch");
            Assert.True((bool)Call(NodeTool, 217, (Id, a), (Code, "1.5 * 2;"))["success"]!);
            Assert.True((bool)Call(InputsTool, 142, (Id, b), (Value, "4"))["ok"]!);
            Call(NodeTool, 214, (SourceName, "Add"), (TargetId, watch));
            Call(NodeTool, 214, (236, a), (TargetId, add), (InPort, "x"));
            Call(NodeTool, 214, (236, b), (TargetId, add), (InPort, "y"));

            // First run: 1.5 * 2 = 3 plus 4 gives 7. After action 209 replaces a's code with "5;",
            // the second run gives 5 + 4 = 9. This shows that both 209 and 217 change code-block
            // text.
            var run = Call(QueryTool, 113);
            Assert.True((bool)run["ok"]!);
            Assert.Empty(run["problems"]!);
            Assert.Equal(7.0, (double)Output(watch)!);
            Assert.True((bool)Call(NodeTool, 209, (Id, a), (Code, "5;"))["success"]!);
            Call(QueryTool, 113);
            Assert.Equal(9.0, (double)Output(watch)!);

            // set_values: one entry per node, by id or name; a bad entry is reported, the rest applied.
            var values = Call(InputsTool, 143, (153, new object[] { new JObject { [E(Id)] = a, [E(Value)] = 10 }, new JObject { [E(Name)] = "nothing", [E(Value)] = 1 } }));
            Assert.False((bool)values["ok"]!);
            Assert.Single(values["updated"]!);
            Assert.Single(values["errors"]!);

            // Action 215, sent with the same arguments as the wiring call, leaves y unwired. The
            // next run then reports status E(131) with add as its first problem, and the watch's
            // value comes back as a JSON null token.
            Assert.True((bool)Call(NodeTool, 215, (236, b), (TargetId, add), (InPort, "y"))["success"]!);
            run = Call(QueryTool, 113);
            Assert.Equal(E(131), (string)run["status"]!);
            Assert.Equal(add, (string)run["problems"]![0]!["id"]!);
            Assert.Equal(JTokenType.Null, Output(watch)!.Type);
            // The remaining actions are checked only for their success flags.
            Assert.True((bool)Call(QueryTool, 112)["ok"]!);
            Assert.True((bool)Call(InputsTool, 141)["ok"]!);
            Assert.True((bool)Call(OutputsTool, 277)["success"]!);
        }

        [Fact]
        public void SaveNewOpenAndLoadGraph()
        {
            // The test never creates the "graphs" folder, so the later open of this path
            // succeeding shows that the save made the folder and file.
            string file = Path.Combine(_data, "graphs", "one.dyn");
            string cb = Create("Code Block"), watch = Create("Watch");
            // String concatenation in the code block yields "a2", which is read back after the
            // reopen.
            Call(NodeTool, 217, (Id, cb), (Code, "\"a\" + 2"));
            Call(NodeTool, 214, (236, cb), (TargetId, watch));
            Assert.Equal(file, (string)Call(WorkspaceTool, 138, (FilePath, file))["path"]!);

            // Action 313 empties the workspace, as the zero node count confirms.
            Assert.True((bool)Call(WorkspaceTool, 313)[E(Success)]!);
            Assert.Equal(0, (int)Call(HostTool, 139)["node_count"]!);

            // Output(watch) still works after the reopen, so node ids survive the save and open
            // round trip, and loadedModel becomes the file name.
            var opened = Call(QueryTool, 111, (FilePath, file));
            Assert.Equal(2, (int)opened["node_count"]!);
            Assert.Equal("one.dyn", (string)Call(WorkspaceTool, 320)["loadedModel"]!);
            Call(QueryTool, 113);
            Assert.Equal("a2", (string)Output(watch)!);
            // The code is changed to 3 and saved again over the same file with action 114. Loading
            // it through LoaderTool after another clear gives 3.0, which proves the second save
            // replaced the first.
            Call(NodeTool, 217, (Id, cb), (Code, "3"));
            Assert.True((bool)Call(QueryTool, 114, (FilePath, file))["success"]!);

            Call(WorkspaceTool, 313);
            Assert.Equal(2, (int)Call(LoaderTool, 288, (FilePath, file))["node_count"]!);
            Call(QueryTool, 113);
            Assert.Equal(3.0, (double)Output(watch)!);
        }

        [Fact]
        public void SearchSearchAllTypeDetailsAndSuggestions()
        {
            var found = Call(SearchTool, 291, (295, "multiply"));
            Assert.Equal("Multiply", (string)found["results"]![0]!["name"]!);
            // With "core.in" under key 299 and 3 under key 298, exactly three names come back, in
            // the order asserted.
            var inputs = Call(SearchTool, 292, (299, "core.in"), (298, 3));
            Assert.Equal(new[] { "Boolean", "Code Block", "Number" }, inputs["results"]!.Select(r => (string)r["name"]!));
            // A known type returns its creation name and two inputs, while an unknown type fails.
            var details = Call(SearchTool, 293, (Type, "Divide"));
            Assert.Equal("Math.Divide", (string)details["creationName"]!);
            Assert.Equal(2, details["inputs"]!.Count());
            Assert.False((bool)Call(SearchTool, 293, (Type, "zzz"))["success"]!);

            // A type text that matches nothing fails the creation and returns an empty suggestions
            // list rather than omitting it.
            var none = Call(NodeTool, 208, (Type, "slider number zzz"));
            Assert.False((bool)none["success"]!);
            Assert.Empty(none["suggestions"]!);
        }

        [Fact]
        public void ScanPackages()
        {
            // An empty folder under the data folder's "packages" is enough for the scan to list
            // it, reported with version E(54).
            Directory.CreateDirectory(Path.Combine(_data, "packages", "MeshKit"));
            var scan = Call(PackageTool, 281);
            var package = scan["packages"]!.Single(p => (string)p["name"]! == "MeshKit");
            Assert.Equal(E(54), (string)package["version"]!);
        }

        [Fact]
        public void ExportBuildsRunsAndSavesAGraph()
        {
            // One Number node already exists before the export. The Watch is later found by name
            // at the position the export gave it (x 900), and its output of 42 comes from the "6 *
            // 7" text given by key 316 under the type name "Code Block".
            Create("Number");
            string file = Path.Combine(_data, "export.dyn");
            var export = Call(ExportTool, 310, (312, true),
                (314, new[] { new JObject { [E(Type)] = "Code Block" }, new JObject { [E(Type)] = "Watch", [E(X)] = 900, [E(Y)] = 40 } }),
                (315, new[] { new JObject { [E(SourceName)] = "Code", [E(TargetName)] = "Watch" } }),
                (316, new JObject { ["Code Block"] = "6 * 7" }),
                (318, file));
            Assert.Equal(2, export["importedNodes"]!.Count());
            Assert.True((bool)export["afterResult"]!["ok"]!);
            Assert.True((bool)export["saveResult"]!["success"]!);
            Assert.Equal(900.0, (double)Call(NodeTool, 207, (Name, "Watch"))["node"]![E(X)]!);
            Assert.Equal(42.0, (double)Call(OutputsTool, 278, (Name, "Watch"))["value"]!);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void UnknownToolActionAndBadRequests()
        {
            // The unknown tool is echoed between two entries in the log, and text that is not JSON
            // gives a log that starts with E(104). NodeTool reports action 0 in its log, while
            // each other tool in the loop echoes the action in an "action" key.
            Assert.Equal(E(102) + "Nope" + E(103), (string)JObject.Parse(_extension.Handle("{\"getentry89\":\"Nope\",\"getentry88\":\"x\"}"))["log"]!);
            Assert.StartsWith(E(104), (string)JObject.Parse(_extension.Handle("{not json"))["log"]!);
            Assert.Equal(E(218) + E(0) + E(59), (string)Call(NodeTool, 0)["log"]!);
            foreach (var tool in new[] { WorkspaceTool, QueryTool, InputsTool, OutputsTool, LoaderTool, SearchTool, GroupTool, HostTool, PackageTool, ExportTool })
                Assert.Equal(E(0), (string)Call(tool, 0)["action"]!);
        }

        [Fact]
        public void RequestRulesAndMissingNodes()
        {
            // Each request below uses the slider with arguments left out or mismatched, and checks
            // that the log names the rule broken by its table entry.
            string slider = Create("Number Slider");
            Assert.Equal(E(250), (string)Call(NodeTool, 210, (Id, slider), (X, 1))["log"]!);
            Assert.Equal(E(259), (string)Call(NodeTool, 206, (Id, slider))["log"]!);
            Assert.Equal(E(270), (string)Call(NodeTool, 216, (Id, slider), (266, 5), (267, 5))["log"]!);
            Assert.Equal(E(275), (string)Call(NodeTool, 213, (Id, slider))["log"]!);
            Assert.Equal(E(148), (string)Call(InputsTool, 142, (Id, slider))["log"]!);
            // For a value the node can't take, the log puts the node's type name, "DoubleSlider",
            // between two entries.
            Assert.Equal(E(150) + "DoubleSlider" + E(59), (string)Call(InputsTool, 142, (Id, slider), (Value, 3))["log"]!);
            // A fresh GUID matches no node in the workspace.
            Assert.Equal(E(220), (string)Call(NodeTool, 207, (Id, Guid.NewGuid().ToString()))["log"]!);
            Assert.Equal(E(240), (string)Call(NodeTool, 214, (236, slider))["log"]!);
            // For a missing file, the path is appended to the log entry.
            Assert.Equal(E(124) + "/no/such.dyn", (string)Call(QueryTool, 111, (FilePath, "/no/such.dyn"))["log"]!);
            Assert.Equal(E(324), (string)Call(WorkspaceTool, 138)["log"]!);
            Assert.Equal(E(62), (string)Call(GroupTool, 57)["log"]!);
            Assert.Equal(E(64), (string)Call(GroupTool, 57, (61, new[] { "x" }))["log"]!);

            // After ModelHost.Fill is given three nulls, node and host requests log errors, but
            // the ping still succeeds.
            ModelHost.Fill(null, null, null);
            Assert.Equal(E(60), (string)Call(NodeTool, 205)["log"]!);
            Assert.Equal(E(121), (string)Call(HostTool, 139)["log"]!);
            Assert.True((bool)JObject.Parse(_extension.Handle("{\"getentry88\":\"getentry90\"}"))["success"]!);
        }
    }
}
