/*
 * Tests the Grasshopper commands by sending domain, action and argument objects through
 * RhinoJobTests.Call and reading the JSON replies. Small helpers add a component and return its
 * id, wire two parameters, and fetch a parameter's data tree. Each test builds a graph on a fresh
 * document, changes inputs, wiring, clusters, trees or files, and then reads values back,
 * including expected error messages. Later steps in a test depend on ids and wiring made by
 * earlier ones.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace Rhino.Tests
{
    /// <summary>The Grasshopper jobs (014), through the same HandlerEntry, against the stand-in canvas.</summary>
    public class GrasshopperJobTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so every test starts from a fresh document named
        /// TestDoc.
        /// </summary>
        public GrasshopperJobTests() => StandInHost.NewDocument("TestDoc", "");

        private static JObject Call(string domain, string action, object? args = null) => RhinoJobTests.Call(domain, action, args);
        /// <summary>
        /// Returns the new component's id for later wiring and lookups.
        /// </summary>
        private static string Add(string typeName) => (string)Call("canvas", "add_component", new { typeName })["id"]!;
        private static JObject Wire(string sourceId, string sourceParam, string targetId, string targetParam)
            => Call("canvas", "connect", new { sourceId, sourceParam, targetId, targetParam });
        /// <summary>
        /// Reads the output side unless side is given, and returns only the tree token.
        /// </summary>
        private static JToken Tree(string id, string paramName, string side = "output")
            => Call("tree", "get_tree", new { id, paramName, side })["tree"]!;

        [Fact]
        public void CanvasJobs()
        {
            string slider = Add("Integer Slider"), add = Add("Addition"), panel = Add("Panel");
            Assert.True((bool)Wire(slider, "Slider", add, "A")["success"]!);
            Assert.True((bool)Wire(add, "Result", panel, "Panel")["success"]!);
            // The slider's 3 plus B set to 4 gives the 7 read back from the component and from the
            // panel's tree.
            Call("slider", "set_slider", new { id = slider, value = 3 });
            Call("params", "set_input_value", new { id = add, paramName = "B", value = 4 });
            Assert.Equal(0, (int)Call("canvas", "solve")["errorCount"]!);
            var comp = Call("component", "get_component", new { id = add })["component"]!;
            Assert.Equal("7", (string)comp["outputs"]![0]!["value"]!);
            // The source is reported as the slider id plus "Number Slider", even though the slider
            // was added as "Integer Slider".
            Assert.Equal(slider + ":Number Slider", (string)comp["inputs"]![0]!["source"]!);
            Assert.Equal(7.0, (double)Tree(panel, "Panel")["branches"]![0]!["items"]![0]!["value"]!);
            Assert.Contains("Output 'Nope' not found", (string)Wire(add, "Nope", panel, "Panel")["error"]!);

            Call("canvas", "disconnect", new { targetId = add, targetParam = "A", sourceId = slider });
            // With A disconnected, only B's 4 remains, so the output becomes "4".
            Assert.Equal("4", (string)Call("canvas", "get_component", new { id = add })["component"]!["outputs"]![0]!["value"]!);
            Call("params", "set_input_value", new { id = add, paramName = "A", value = "abc" });
            var solved = Call("canvas", "solve");
            // The text "abc" in a numeric input gives exactly one component error on solve.
            Assert.Equal(1, (int)solved["errorCount"]!);
            Assert.Contains("Data conversion failed", (string)solved["errors"]![0]!["messages"]![0]!);

            Call("canvas", "create_group", new { name = "Inputs", componentIds = new[] { slider, add } });
            // The filter "inp" matches the group "Inputs" regardless of case, so only its two
            // members are counted.
            var canvas = Call("canvas", "get_canvas", new { groupFilter = "inp" });
            Assert.Equal(2, (int)canvas["componentCount"]!);
            Assert.Equal("Inputs", (string)canvas["groups"]![0]!["nickname"]!);
            Assert.Equal("Number Slider", (string)Call("canvas", "list_components", new { query = "slider" })["components"]![0]!["name"]!);
            Assert.Contains("No component type matching", (string)Call("canvas", "add_component", new { typeName = "Teleport" })["error"]!);
            Call("canvas", "delete_component", new { id = panel });
            // Three components minus the deleted panel leaves two.
            Assert.Equal(2, (int)Call("canvas", "get_canvas")["componentCount"]!);
            Assert.Equal("Deconstruct Vector", (string)Call("canvas", "add_component", new { typeName = "Deconstruct Vector" })["name"]!);
        }

        [Fact]
        public void ClusterJobs()
        {
            string slider = Add("Number Slider");
            string cluster = (string)Call("canvas", "create_cluster", new { nickname = "C1" })["id"]!;
            // The cluster's own id is skipped, so only the slider is added.
            Assert.Equal(1, (int)Call("canvas", "add_to_cluster", new { clusterId = cluster, componentIds = new[] { slider, cluster } })["added"]!);
            Assert.Equal(1, (int)Call("canvas", "get_cluster", new { id = cluster })["componentCount"]!);
            // The slider now sits inside the cluster, leaving the cluster as the one top-level
            // component.
            Assert.Equal(1, (int)Call("canvas", "get_canvas")["componentCount"]!);
            Assert.Equal(1, (int)Call("canvas", "explode_cluster", new { id = cluster })["movedComponents"]!);
            // Exploding the cluster puts the slider back as the only top-level component.
            Assert.Equal(slider, (string)Call("canvas", "get_canvas")["components"]![0]!["id"]!);
            Assert.Contains("is not a cluster", (string)Call("canvas", "get_cluster", new { id = slider })["error"]!);
        }

        [Fact]
        public void ParamsJobs()
        {
            string slider = Add("Number Slider"), panel = Add("Panel"), toggle = Add("Boolean Toggle"), list = Add("Value List"), add = Add("Addition");
            // A value of 15 is clamped to the new max of 10.
            Assert.Equal(10.0, (double)Call("params", "set_slider", new { id = slider, min = 0, max = 10, value = 15 })["value"]!);
            Assert.Contains("is not a Number Slider", (string)Call("params", "set_slider", new { id = panel, value = 1 })["error"]!);
            Call("panel", "set_panel", new { id = panel, text = "hello" });
            Assert.Equal("hello", (string)Call("params", "get_input_value", new { id = panel })["value"]!);
            // The string "True" is parsed into a boolean.
            Assert.True((bool)Call("params", "set_input_value", new { id = toggle, value = "True" })["value"]!);
            Assert.True((bool)Call("params", "get_input_value", new { id = toggle })["value"]!);
            Call("params", "set_input_value", new { id = list, value = "two" });
            // Matching ignores case: "two" selects the item "Two".
            Assert.Equal("Two", (string)Call("params", "get_input_value", new { id = list })["value"]!);
            Assert.Contains("No item matching 'Five'", (string)Call("params", "set_input_value", new { id = list, value = "Five" })["error"]!);
            Assert.Equal(10.0, (double)Call("params", "get_input_value", new { id = slider })["value"]!);
            Call("params", "set_input_value", new { id = add, paramName = "A", value = 2.5 });
            // Parameter names match regardless of case.
            Assert.Equal("2.5", (string)Call("params", "get_input_value", new { id = add, paramName = "a" })["value"]!);
            Wire(slider, "x", add, "B");
            Assert.True((bool)Call("params", "get_input_value", new { id = add, paramName = "B" })["isWired"]!);
            // A wired input refuses a direct value.
            Assert.Contains("is wired", (string)Call("params", "set_input_value", new { id = add, paramName = "B", value = 1 })["error"]!);
            Assert.Contains("'paramName' is required", (string)Call("params", "set_input_value", new { id = add, value = 1 })["error"]!);
        }

        [Fact]
        public void BakeScriptAndDefinitionFiles()
        {
            string pt = Add("Construct Point");
            Call("params", "set_input_value", new { id = pt, paramName = "X", value = 1 });
            Call("params", "set_input_value", new { id = pt, paramName = "Z", value = 3 });
            var baked = Call("bake", "bake", new { componentIds = new[] { pt, "bad" } });
            // "bad" is not a GUID, so one of the two ids bakes and the message names the failure.
            Assert.Equal(1, (int)baked["bakedCount"]!);
            Assert.Contains("Invalid GUID", (string)baked["message"]!);
            var objs = Call("rhino", "get_rhino_objects", new { layer = "baked", objectType = "point" });
            // The point's Z input of 3 becomes the baked point's z.
            Assert.Equal(3.0, (double)objs["objects"]![0]!["center"]!["z"]!);

            var script = Call("python", "run_script", new { code = "a = x" });
            string sid = (string)script["id"]!;
            // The script component's output here echoes the code it holds.
            Assert.Equal("a = x", (string)Call("canvas", "get_component", new { id = sid })["component"]!["outputs"]![0]!["value"]!);
            Call("script", "run_script", new { id = sid, code = "a = 2" });
            Assert.Equal("a = 2", (string)Call("canvas", "get_component", new { id = sid })["component"]!["outputs"]![0]!["value"]!);
            Assert.Contains("does not appear to be a Script", (string)Call("script", "run_script", new { id = pt, code = "x" })["error"]!);

            string slider = Add("Number Slider"), add = Add("Addition");
            Wire(slider, "s", add, "A");
            // A unique folder per run keeps saved files from colliding.
            string path = Path.Combine(Path.GetTempPath(), "RhinoTests_" + Guid.NewGuid().ToString("N"), "def");
            // ".gh" is appended to the extensionless path.
            Assert.EndsWith("def.gh", (string)Call("io", "save_definition", new { path })["path"]!);
            Assert.True((bool)Call("io", "new_canvas")["success"]!);
            Assert.Equal(0, (int)Call("canvas", "get_canvas")["componentCount"]!);
            // Four objects come back: the point, the script, the slider and the addition.
            Assert.Equal(4, (int)Call("file", "open_definition", new { path = path + ".gh" })["objectCount"]!);
            // Saving with no path reuses the path of the definition just opened.
            Assert.EndsWith("def.gh", (string)Call("io", "save_definition")["path"]!);
            Assert.Equal("5", (string)Call("canvas", "get_component", new { id = add })["component"]!["outputs"]![0]!["value"]!);
            // The script code set earlier survives the save and reopen.
            Assert.Equal("a = 2", (string)Call("canvas", "get_component", new { id = sid })["component"]!["outputs"]![0]!["value"]!);
            Assert.Contains("File not found", (string)Call("io", "open_definition", new { path = path + ".ghx" })["error"]!);
        }

        [Fact]
        public void TreeJobs()
        {
            string num = Add("Number");
            var tree = new { paths = new object[] { new { path = "{0;1}", items = new object[] { new { type = "number", value = 3 } } }, new { path = "{0;0}", items = new object[] { 1, "two" } } } };
            // Paths {0;1} with one item and {0;0} with two give 3 items across 2 paths, with 2 as
            // the largest branch.
            Assert.Equal(3, (int)Call("tree", "set_tree", new { id = num, paramName = "Number", tree })["count"]!);
            var stats = Call("datatree", "tree_stats", new { id = num, paramName = "number" })["stats"]!;
            Assert.Equal(2, (int)stats["pathCount"]!);
            Assert.Equal(2, (int)stats["maxBranchProfile"]!);
            Assert.Equal("two", (string)Call("tree", "get_branch", new { id = num, paramName = "N", path = "{0;0}" })["data"]![1]!["value"]!);
            Assert.Contains("not found", (string)Call("tree", "get_branch", new { id = num, paramName = "N", path = "{9}" })["error"]!);
            // set_branch replaces {0;1} with a bool, then append_items adds a point after it.
            Call("tree", "set_branch", new { id = num, paramName = "N", path = "{0;1}", items = new object[] { new { type = "bool", value = true } } });
            Call("tree", "append_items", new { id = num, paramName = "N", path = "{0;1}", items = new object[] { new { type = "point", value = new { x = 1, y = 2, z = 3 } } } });
            var got = Tree(num, "N");
            // Branches come back ordered {0;0} then {0;1}, so index 1 is {0;1} and its second item
            // is the point.
            Assert.Equal("point", (string)got["branches"]![1]!["items"]![1]!["type"]!);
            // Feeding the read tree back in round-trips all four items: two in {0;0}, and the bool
            // and point in {0;1}.
            Assert.Equal(4, (int)Call("tree", "set_tree", new { id = num, paramName = "N", tree = got })["count"]!);
            Call("structure", "simplify", new { id = num, paramName = "N" });
            Assert.Equal("{0}", (string)Tree(num, "N")["branches"]![0]!["path"]!);
            Call("tree", "flatten", new { id = num, paramName = "N" });
            Assert.Equal(1, (int)Tree(num, "N")["pathCount"]!);
            // Grafting the flattened four items gives four branches.
            Assert.Equal(4, (int)Call("tree", "graft", new { id = num, paramName = "N" })["count"]!);
            Call("tree", "clear_tree", new { id = num, paramName = "N" });
            Assert.Equal(0, (int)Tree(num, "N")["totalItems"]!);

            string add = Add("Addition");
            Wire(num, "N", add, "A");
            // An input wired to num refuses a tree until it is disconnected.
            Assert.Contains("disconnect first", (string)Call("tree", "set_tree", new { id = add, paramName = "A", side = "input", tree })["error"]!);
            // An unknown parameter name is refused with the available names listed.
            Assert.Contains("Available: Result", (string)Call("tree", "get_tree", new { id = add, paramName = "X" })["error"]!);
        }
    }
}
