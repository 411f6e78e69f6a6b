/*
 * Exercises the automation from the outside: request handlers through Call, the corridor commands
 * as a user would run them, the typed command line, and the named pipes that answer requests from
 * other processes. A command is run by queuing the answer to its prompt, executing it, and parsing
 * the JSON printed after the Report: marker in the editor's message log. RunConfigCommand first
 * writes a JSON config to a temporary file and passes its path as that answer. Tests that need a
 * running host start an STA thread with a main loop, signal a ManualResetEvent to stop it, and
 * join it before checking what it left.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using HostStart;
using JalraRel.C3D.Automation.Commands;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    public class CoreTests : Automation
    {
        /// <summary>
        /// Names the alignment for the corridor and maps entities on C-PARCEL to a Lane component;
        /// the dry-run test edits this text to add its flag.
        /// </summary>
        private const string Config = "{\"alignmentName\":\"Main St\",\"layerRules\":[{\"layer\":\"C-PARCEL\",\"componentType\":\"Lane\"}]}";

        public CoreTests() : base(withDrawingFile: true) { }

        [Fact]
        public void PingDrawingInfoProbeAndUnknownAction()
        {
            var ping = Call("ping");
            Assert.True((bool)ping["success"]);
            Assert.Equal("m", (string)ping["drawingUnits"]);
            var info = Call("get_drawing_info");
            Assert.Equal("c3d-drawing.json", (string)info["drawingName"]);
            Assert.Equal("Model", (string)info["layoutName"]);
            Assert.Equal("JalraRel.C3D.Automation", (string)Call("scene_probe")["assemblyName"]);
            var unknown = Call("no_such_action");
            Assert.False((bool)unknown["success"]);
            // An unknown action comes back as a failed reply naming the action, not as an
            // exception.
            Assert.Contains("no handler for 'no_such_action'", (string)unknown["errors"][0]);
        }

        [Fact]
        public void SceneAndAnalysisDescribeTheDrawing()
        {
            var analysis = Call("analyze_drawing");
            // Alignments are listed with their lengths; Main St runs from 0 to 300 along y = 0.
            Assert.Equal(new[] { "Main St (300 m)", "Cross St (200 m)" }, analysis["alignments"].ToObject<string[]>());
            Assert.Equal("EG", (string)analysis["surfaces"][0]);
            // The window 0..40 by 0..60 on C-PARCEL holds one lot: its boundary polyline and its
            // LOT 1 text.
            var parcels = Call("read_scene", new { layerPattern = "C-PARCEL", minX = 0, minY = 0, maxX = 40, maxY = 60 });
            Assert.Equal(new[] { "polyline", "text" }, parcels["elements"].Select(e => (string)e["kind"]).ToArray());
            Assert.Equal("LOT 1", (string)parcels["elements"][1]["text"]);
            // With maxResults 1 only one element is returned, and truncated marks that more exist.
            var first = Call("read_scene", new { maxResults = 1 });
            Assert.True((bool)first["truncated"]);
            Assert.Single(first["elements"]);
        }

        [Fact]
        public void DashedLaneLinesCountOncePerLine()
        {
            // Two dashed lines (y = 3.5 and y = -3.5), six 3 m dashes each: three lanes.
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // x takes 10, 22, 34, 46, 58 and 70, leaving 9 between 3-long dashes, and each x
                // places a dash on both lines.
                for (int x = 10; x < 80; x += 12)
                    foreach (double y in new[] { 3.5, -3.5 })
                    {
                        var dash = new Polyline { Layer = "C-ROAD-MARK" };
                        dash.AddVertexAt(0, new Point2d(x, y), 0, 0, 0);
                        dash.AddVertexAt(1, new Point2d(x + 3, y), 0, 0, 0);
                        ms.AppendEntity(dash);
                    }
                tr.Commit();
            }
            var analysis = Call("analyze_drawing");
            // The 12 separate dashes are counted as 2 lines, which bound 3 lanes, and the lane
            // count follows the markings.
            Assert.Equal((12, 3, 3), ((int)analysis["laneMarkCount"], (int)analysis["inferredLaneCountFromMarkings"], (int)analysis["laneCount"]));
        }

        [Fact]
        public void CorridorCommandsBuildTheCorridorFromTheConfig()
        {
            // The parcel edges on C-PARCEL cross the sections from 20 to 80 on the left: a lane there, nothing elsewhere.
            var report = RunConfigCommand(Config);
            Assert.True((bool)report["success"]);
            // Three regions are made, with the lane assembly only over 20–80; the breaks at 10–20
            // and 80–90 separate it from the regions on either side.
            Assert.Equal(new[] { "TT_ASSM_D0DE623A_L0R0 [0.00–10.00]", "TT_ASSM_06DB7336_L1R0 [20.00–80.00]", "TT_ASSM_D0DE623A_L0R0 [90.00–300.00]" },
                report["regionsCreated"].ToObject<string[]>());
            var analysis = Call("analyze_drawing");
            Assert.Equal("TT_CORR_Main St", (string)analysis["corridors"][0]);
            // Regions share assemblies, so the distinct names are just the two signatures.
            Assert.Equal(new[] { "TT_ASSM_D0DE623A_L0R0", "TT_ASSM_06DB7336_L1R0" }, analysis["assemblies"].Select(a => (string)a).Distinct().ToArray());
            Assert.Equal(new[] { "TT_ASSM_D0DE623A_L0R0", "TT_ASSM_06DB7336_L1R0" },
                Call("read_scene", new { layerPattern = "C-ROAD-ASSM" })["elements"].Select(e => (string)e["name"]).ToArray());

            // Run again, the corridor is kept and its regions are updated in place.
            report = RunConfigCommand(Config);
            // The three existing regions are merged and none created, so the second run does not
            // duplicate the corridor.
            Assert.Equal(3, report["regionsMerged"].Count());
            Assert.Empty(report["regionsCreated"]);

            // TT_CORRIDOR_AUTO: the default rules; an alignment without a profile, or none of that name, fails the report.
            Assert.Equal("No usable profile found on alignment 'Cross St'.", (string)RunCommand(() => new CorridorAutoCommand().Execute(), "Cross St")["errors"][0]);
            Assert.Equal("Alignment 'Nope' not found in the drawing.", (string)RunCommand(() => new CorridorAutoCommand().Execute(), "Nope")["errors"][0]);
            // Answers the config prompt with a temp path to a file that is not there; the command
            // prints the error rather than throwing.
            Doc.Editor.StandInAnswer(Path.Combine(Path.GetTempPath(), "missing.json"));
            new CorridorAutoCfgCommand().Execute();
            Assert.Contains("ERROR: File not found", Doc.Editor.StandInMessages);
        }

        /// <summary>HostStart c3d's command line: a typed line runs as a command on the main thread, its prompt takes the next line.</summary>
        [Fact]
        public void TypedCommandTakesItsAnswerFromTheNextLine()
        {
            var stop = new ManualResetEvent(false);
            // TypeCommands reads the command and its answer from the reader; the main loop then
            // runs on this STA thread until stop is set.
            var main = new Thread(() => { C3dStart.TypeCommands(new StringReader("TT_CORRIDOR_AUTO\nMain St\n")); StandInHost.RunMainLoop(stop); });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Polls up to 200 times at 50 ms, about 10 s, for the report; the test goes on either
            // way and the corridor check decides.
            for (int i = 0; i < 200 && !Doc.Editor.StandInMessages.Contains("Report:"); i++) Thread.Sleep(50);
            stop.Set();
            // Join waits up to 20 s for the loop to end before the drawing is read.
            main.Join(TimeSpan.FromSeconds(20));
            Assert.Equal("TT_CORR_Main St", (string)Call("analyze_drawing")["corridors"][0]);
        }

        [Fact]
        public void DryRunReportsWithoutChangingTheDrawing()
        {
            // Replace puts dryRun first in every object of the config, the top-level one included.
            var report = RunConfigCommand(Config.Replace("{", "{\"dryRun\":true,"));
            Assert.True((bool)report["success"]);
            // Two distinct assembly signatures are found, as in a real run, yet no region is
            // created.
            Assert.Equal(2, (int)report["uniqueSignatureCount"]);
            Assert.Empty(report["regionsCreated"]);
            // No layer starting C-ROAD-A holds anything, so no assembly was drawn.
            Assert.Equal(0, Call("read_scene", new { layerPattern = "C-ROAD-A*" })["count"].Value<int>());
        }

        /// <summary>TT_CORRIDOR_AUTOCFG on a config file holding json.</summary>
        private JObject RunConfigCommand(string json)
        {
            // A fresh GUID name keeps runs from colliding; finally deletes the file even when the
            // command throws.
            string file = Path.Combine(Path.GetTempPath(), "corridor-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, json);
            try { return RunCommand(() => new CorridorAutoCfgCommand().Execute(), file); }
            finally { File.Delete(file); }
        }

        /// <summary>Runs a command as the host does, answering its one prompt, and returns the report it printed.</summary>
        private JObject RunCommand(Action command, string answer)
        {
            // Only messages printed after this point belong to this command.
            int from = Doc.Editor.StandInMessages.Length;
            Doc.Editor.StandInAnswer(answer);
            command();
            string printed = Doc.Editor.StandInMessages.Substring(from);
            // 8 is the length of Report:\n, so parsing starts right after the marker.
            return JObject.Parse(printed.Substring(printed.IndexOf("Report:\n", StringComparison.Ordinal) + 8));
        }

        /// <summary>The profile pipe from AgentOsStartProfilePipe with a stamped build deployed (it answers through that
        /// build's HandleRequestDirect, and runs the engine on a config), and the sheet and styles pipes from their commands.</summary>
        [Fact]
        public void PipesFromTheirStartsAnswer()
        {
            // Builds a deploy folder holding a copy of this assembly under a numbered name and a
            // latest file pointing at it, then points JALRAREL_C3D_DEPLOY at the folder.
            string deploy = Path.Combine(Path.GetTempPath(), "automation-deploy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(deploy, "automation-1"));
            File.Copy(typeof(McpServerCommand).Assembly.Location, Path.Combine(deploy, "automation-1", "JalraRel.C3D.Automation.1.dll"));
            File.WriteAllText(Path.Combine(deploy, "automation-latest.txt"), "1|JalraRel.C3D.Automation.1");
            Environment.SetEnvironmentVariable("JALRAREL_C3D_DEPLOY", deploy);
            var stop = new ManualResetEvent(false);
            var started = new ManualResetEvent(false);
            Exception failure = null;
            // All three servers start and stop on the same STA thread that runs the main loop,
            // while the pipe calls below come from the test thread.
            var main = new Thread(() =>
            {
                try
                {
                    McpServerCommand.AgentOsStartProfilePipe(Doc);
                    new SheetMcpServerCommand().StartServer();
                    new StylesMcpServerCommand().StartServer();
                    started.Set();
                    StandInHost.RunMainLoop(stop);
                    new SheetMcpServerCommand().StopServer();
                    new StylesMcpServerCommand().StopServer();
                    McpServerCommand.AgentOsStopProfilePipe();
                }
                catch (Exception ex) { failure = ex; started.Set(); }
            });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            try
            {
                started.WaitOne(TimeSpan.FromSeconds(20));
                const string pipe = "JalraRel_C3D_AutoCorridor";
                // The pipe's ping reply must equal the in-process reply exactly.
                Assert.Equal(Call("ping").ToString(), JObject.Parse(PipeClient.Send(pipe, "{\"action\":\"ping\"}")).ToString());
                Assert.Contains("no handler for 'no_such_action'", PipeClient.Send(pipe, "{\"action\":\"no_such_action\"}"));
                // A message with no action is taken as a corridor config and runs the engine,
                // creating the three regions.
                var report = JObject.Parse(PipeClient.Send(pipe, Config));
                Assert.Equal(3, report["regionsCreated"].Count());
                var scene = PipeClient.Send(pipe, "{\"action\":\"read_scene\",\"layerPattern\":\"C-ROAD-CORR\"}");
                Assert.Equal(Call("read_scene", new { layerPattern = "C-ROAD-CORR" }).ToString(), JObject.Parse(scene).ToString());
                Assert.Contains("TT_CORR_Main St", scene);

                var layouts = PipeClient.Send("C3D_Sheet_MCP", "{\"action\":\"list_layouts\"}");
                Assert.True((bool)JObject.Parse(layouts)["success"], layouts);
                var names = JObject.Parse(PipeClient.Send("C3D_Styles_MCP", "{\"action\":\"list_objects\",\"objectType\":\"alignment\"}"))["names"];
                Assert.Equal(new[] { "Main St", "Cross St" }, names.ToObject<string[]>());
                var set = JObject.Parse(PipeClient.Send("C3D_Styles_MCP", "{\"action\":\"set_style\",\"objectType\":\"alignment\",\"objectName\":\"Main St\",\"styleName\":\"Nope\"}"));
                // An unknown style comes back as a message in the reply, not as an exception.
                Assert.Equal("Alignment style 'Nope' not found.", (string)set["message"]);
            }
            finally
            {
                // Cleanup runs even when an assert fails: the loop is stopped so the servers shut
                // down on their thread, the variable is cleared and the folder removed, with a
                // failed delete ignored.
                stop.Set();
                main.Join(TimeSpan.FromSeconds(20));
                Environment.SetEnvironmentVariable("JALRAREL_C3D_DEPLOY", null);
                try { Directory.Delete(deploy, true); } catch { }
            }
            // The thread's failure is checked only after cleanup, so cleanup happens either way.
            Assert.Null(failure);
            // Stopped: the pipe is gone, or (under Mono, while its socket closes) connects but never answers.
            string afterStop;
            // A 500 ms timeout bounds the wait, and any exception counts as no answer.
            try { afterStop = PipeClient.Send("C3D_Styles_MCP", "{\"action\":\"ping\"}", timeoutMs: 500); }
            catch (Exception) { afterStop = ""; }
            Assert.Equal("", afterStop);
        }
    }
}
