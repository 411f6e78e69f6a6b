/*
 * SessionPipe runs the plug-in on a background STA thread, blocks until its named pipe answers
 * ping, then sends each request as JSON on that pipe. Dispose stops the main loop so that
 * Terminate can run. xUnit makes one SessionPipe for PipeNetworkTests and shares it across the
 * class's tests, while each test still runs its own Automation base setup. Networks are built over
 * the pipe with _pipe.Send. Queries and edits go through the base class's Call dispatcher, and the
 * tests also check which of the two routes answers an action. Errors come back under "error",
 * "errors" or "message" depending on the action.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using HostStart;
using JalraRel.C3D.Automation.Commands;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3DAutomation.Tests
{
    /// <summary>The automation's own pipe as its plug-in starts it: Initialize, then the main thread's
    /// message loop, whose first Idle opens JalraRel_C3D_AutoCorridor. Its sessions serve the network
    /// actions that only PipeSession routes (the dispatcher answers them "no handler").</summary>
    public sealed class SessionPipe : IDisposable
    {
        /// <summary>
        /// Dispose sets this event, which lets RunMainLoop return so that the thread can call
        /// Terminate.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Thread _main;

        public SessionPipe()
        {
            // The order matters: a drawing must be open before Initialize, and the loop must run
            // for the pipe to open and serve. Being a background thread, it cannot keep the test
            // process alive if the loop never ends.
            _main = new Thread(() =>
            {
                StandInHost.OpenDrawing("Session.dwg");
                var app = new McpServerCommand();
                app.Initialize();
                StandInHost.RunMainLoop(_stop);
                app.Terminate();
            }) { IsBackground = true };
            // The apartment state can be set only before Start, which is why it is set here rather
            // than inside the thread.
            _main.SetApartmentState(ApartmentState.STA);
            _main.Start();
            // Each attempt waits at most 500 ms for a pong, with 100 ms between attempts. The
            // exception filter swallows failures only while i < 40, so a failure on the 41st
            // attempt propagates and fails the fixture.
            for (int i = 0; ; i++)
            {
                try { if (PipeClient.Send(PipeServer.PipeName, "{\"action\":\"ping\"}", timeoutMs: 500).Contains("pong")) break; }
                catch when (i < 40) { Thread.Sleep(100); }
            }
        }

        /// <summary>One request on its own connection; the session works on the active drawing.</summary>
        public JObject Send(string action, object args = null)
        {
            // The action is set after the arguments are converted, so it replaces any "action"
            // property they carry.
            var req = args == null ? new JObject() : JObject.FromObject(args);
            req["action"] = action;
            return JObject.Parse(PipeClient.Send(PipeServer.PipeName, req.ToString()));
        }

        public void Dispose()
        {
            // The join is bounded to 20 s, and its result is not checked.
            _stop.Set();
            _main.Join(TimeSpan.FromSeconds(20));
        }
    }

    /// <summary>
    /// Through IClassFixture, xUnit passes the same SessionPipe to every test in the class and
    /// disposes it after the last one.
    /// </summary>
    public class PipeNetworkTests : Automation, IClassFixture<SessionPipe>
    {
        private readonly SessionPipe _pipe;

        public PipeNetworkTests(SessionPipe pipe) : base(withDrawingFile: true) { _pipe = pipe; }

        /// <summary>Network "Storm" over the session pipe: manholes at stations 50 and 100 of Main St (rims
        /// 100 and 99.5, sumps 2 m lower) and a 300 mm pipe from one to the other; returns the pipe's handle.</summary>
        private string BuildStorm()
        {
            // Creation goes through the session pipe; the dispatcher answers this action "no
            // handler".
            Assert.True((bool)_pipe.Send("create_network", new { networkName = "Storm", description = "storm sewer" })["success"]);
            // The manholes sit on y = 0 at x 50 and 100, which are stations 50 and 100 of Main St.
            // Their rims are at z 100 and 99.5.
            foreach (var (x, z) in new[] { (50.0, 100.0), (100.0, 99.5) })
                Assert.True((bool)_pipe.Send("add_structure", new { networkName = "Storm", structureFamily = "Round Manhole", structureSize = "1200 mm", location = new { x, y = 0, z } })["success"]);
            // The inverts, 98.0 and 97.5, are each 2 m below the rim of their manhole.
            var pipe = _pipe.Send("add_pipe", new { networkName = "Storm", pipeFamily = "Concrete Pipe", pipeSize = "300 mm", startPoint = new { x = 50, y = 0, z = 98.0 }, endPoint = new { x = 100, y = 0, z = 97.5 } });
            // The first pipe in the network is named "Pipe - (1)". Later tests refer to the pipe
            // by this name.
            Assert.Equal("Pipe - (1)", (string)pipe["pipe_name"]);
            return (string)pipe["pipe_id"];
        }

        /// <summary>A pressure network "Water" made from the first parcel outline (a closed square, 30 m sides).</summary>
        private JObject BuildWater()
        {
            string parcel;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // Model space is opened for read only, and the transaction is never committed.
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(Doc.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // The first polyline found in model space is taken as the parcel. Its handle
                // string serves as the object name.
                parcel = ms.Cast<ObjectId>().First(id => tr.GetObject(id, OpenMode.ForRead) is Polyline).Handle.ToString();
            }
            return _pipe.Send("create_network_from_object", new { networkName = "Water", networkType = "pressure", objectName = parcel });
        }

        [Fact]
        public void NetworkCreatedOverTheSessionPipeIsListedWithItsParts()
        {
            string pipe = BuildStorm();
            var water = BuildWater();
            // The outline is a square with four sides, and one pipe is made per side.
            Assert.Equal(4, water["pipe_ids"].Count());
            // Lower-case "storm" collides with "Storm", so the name check ignores case.
            Assert.Contains("already exists", (string)_pipe.Send("create_network", new { networkName = "storm" })["error"]);
            Assert.Equal("Network 'Nope' not found.", (string)_pipe.Send("add_structure", new { networkName = "Nope", structureFamily = "Round Manhole", structureSize = "1200 mm", location = new { x = 0, y = 0 } })["error"]);
            // The dispatcher has no handler for the session's own actions.
            Assert.Contains("no handler", (string)Call("create_network", new { networkName = "Other" })["errors"][0]);

            var networks = Call("list_networks");
            Assert.Equal(new[] { "Storm", "Water" }, networks["names"].Select(n => (string)n));
            Assert.Equal("pressure", (string)networks["networks"][1]["network_type"]);

            var parts = Call("get_network_parts", new { networkName = "Storm" });
            Assert.Equal(pipe, (string)parts["pipes"][0]["handle"]);
            // The pipe's start and end structure handles match the two structures in creation
            // order.
            Assert.Equal(new[] { (string)parts["structures"][0]["handle"], (string)parts["structures"][1]["handle"] },
                         new[] { (string)parts["pipes"][0]["start_structure_handle"], (string)parts["pipes"][0]["end_structure_handle"] });
            Assert.Equal("Pipe network 'Nope' not found.", (string)Call("get_network_parts", new { networkName = "Nope" })["error"]);

            Assert.Equal("300 mm", (string)Call("list_parts", new { partType = "Pipe" })["pipes"][0]["sizes"][0]);
            var catalog = Call("get_parts_list_catalog", new { partType = "Structure" });
            Assert.Equal("Round Manhole", (string)catalog["partsLists"][0]["families"].Single()["name"]);
            Assert.Equal("Parts list 'Nope' not found.", (string)Call("get_parts_list_catalog", new { partsListName = "Nope" })["error"]);
        }

        [Fact]
        public void PipeFoundAtALocationGetsItsInvertsAndItsRunShifted()
        {
            string pipe = BuildStorm();
            // The point is at x = 75, midway along the pipe, and 0.5 off its line at y = 0. Its z
            // of 97.75 is midway between the inverts 98 and 97.5. Exactly one pipe matches.
            var hit = Call("get_pipe_at_location", new { location = new { x = 75, y = 0.5, z = 97.75 } })["pipes"].Single();
            Assert.Equal(pipe, (string)hit["pipe_id"]);
            Assert.Equal("Main St", (string)hit["alignment_name"]);

            var inverts = Call("set_invert_elevations", new { networkName = "Storm", pipeHandle = pipe, startInvertElevation = 98.0, endInvertElevation = 97.0, dryRun = false });
            // Going from 98 to 97 over 50 m is −1/50. predictedSlope reports this as a percent,
            // −2.0.
            Assert.Equal(-2.0, (double)inverts["predictedSlope"], 9);
            // A slope in percent, held at the start: 50 m at -1 % puts the end 0.5 m lower, as predicted.
            var preview = Call("set_invert_elevations", new { networkName = "Storm", pipeHandle = pipe, slope = -1.0, anchorEnd = "start" });
            var held = Call("set_invert_elevations", new { networkName = "Storm", pipeHandle = pipe, slope = -1.0, anchorEnd = "start", dryRun = false });
            Assert.Equal(97.5, (double)preview["afterEnd"]["z"], 9);
            Assert.Equal(97.5, (double)held["afterEnd"]["z"], 9);
            // beforeSlope is the slope left by the first call (98 to 97 over 50 m). It is reported
            // as the fraction −0.02, not in percent.
            Assert.Equal(-0.02, (double)held["beforeSlope"], 9);
            // A slope with anchorEnd and an explicit pair of inverts together are refused.
            Assert.Contains("Provide exactly one of", (string)Call("set_invert_elevations", new { networkName = "Storm", pipeHandle = pipe, slope = 1.0, anchorEnd = "end", startInvertElevation = 98.0, endInvertElevation = 97.0 })["error"]);
            // The pipe handle is checked against the named network, and Storm's pipe is not in
            // Water.
            Assert.Contains("belongs to network", (string)Call("set_invert_elevations", new { networkName = "Water", pipeHandle = pipe, slope = 1.0, anchorEnd = "end" })["error"]);

            // The pipe now runs 98.0 to 97.5. Shifting both ends by −0.3 keeps its slope at −1 %.
            // The end invert becomes 97.2, below the end manhole's sump at 99.5 − 2 = 97.5, so
            // validation fails.
            var shift = Call("shift_gravity_run", new { networkName = "Storm", pipeHandles = new[] { pipe }, deltaZ = -0.3, dryRun = false, minSlopePercent = 0.5 });
            Assert.Equal(-1.0, (double)shift["pipes"][0]["slopeProposedPercent"], 9);
            Assert.Equal("structure", (string)shift["spanEndShoulder"]["kind"]);
            Assert.True((bool)shift["spanEndShoulder"]["newInvertBelowSump"]);
            Assert.True((bool)shift["validationFailed"]);
            // The pipe read back after the shift has a start invert of 97.55.
            Assert.Equal(97.55, (double)Call("get_pipe_at_location", new { location = new { x = 75, y = 0, z = 97.45 } })["pipes"][0]["start_invert"], 9);
            Assert.Equal("Network 'Nope' not found.", (string)Call("shift_gravity_run", new { networkName = "Nope", pipeHandles = new[] { pipe }, deltaZ = 1.0 })["message"]);
        }

        [Fact]
        public void PartsAreDrawnInAProfileViewAndAPressureRunIsShifted()
        {
            BuildStorm();
            var water = BuildWater();
            // The view's origin is at (0, −200).
            Assert.True((bool)Call("create_profile_view", new { alignmentName = "Main St", profileViewName = "PV Main", originX = 0, originY = -200 })["success"]);

            var drawn = Call("draw_in_profile", new { networkName = "Storm", profileViewName = "PV Main" });
            // One pipe and two manholes give 3 drawn parts.
            Assert.Equal(3, (int)drawn["drawnCount"]);
            var pipe = drawn["parts"].Single(p => (string)p["kind"] == "pipe");
            // The manholes are at stations 50 and 100, so the pipe between them spans the same
            // stations.
            Assert.Equal(new[] { 50.0, 100.0 }, new[] { (double)pipe["startStation"], (double)pipe["endStation"] });
            var again = Call("project_pipes_in_profile", new { networkName = "Storm", profileViewName = "PV Main", elementTypes = "structures", maxLateralOffset = 1.0 });
            // Both manholes were drawn by draw_in_profile just above, so both count as already
            // displayed and none is drawn.
            Assert.Equal(new[] { 0, 2 }, new[] { (int)again["drawnCount"], (int)again["alreadyDisplayedCount"] });
            Assert.Equal("Network 'Nope' not found.", (string)Call("draw_in_profile", new { networkName = "Nope", profileViewName = "PV Main" })["error"]);

            string first = (string)water["pipe_ids"][0], second = (string)water["pipe_ids"][1];
            var added = Call("add_pressure_parts_to_profile_view", new { networkName = "Water", pipeHandles = new[] { first }, profileViewName = "PV Main" });
            Assert.Equal(1, (int)added["addedCount"]);
            // A second request for the same pipe, with the alignment name in profileViewName,
            // counts it as already displayed and does not add it again.
            Assert.Equal(1, (int)Call("add_pressure_parts_to_profile_view", new { networkName = "Water", pipeHandles = new[] { first }, profileViewName = "Main St" })["alreadyDisplayedCount"]);

            // The closed outline's last pipe joins the first, so both ends of the span have a neighbour:
            // each shoulder pipe keeps its far end and takes the span's +0.5 m at the shared one (30 m away).
            var run = Call("shift_pipe_run", new { networkName = "Water", pipeHandles = new[] { first, second }, deltaZ = 0.5, dryRun = false });
            Assert.Equal(new[] { "pipe", "pipe" }, new[] { (string)run["spanStartShoulder"]["kind"], (string)run["spanEndShoulder"]["kind"] });
            // The shoulder's shared end rises 0.5 m over its 30 m length: 0.5 / 30 × 100 ≈ 1.667
            // %.
            Assert.Equal(0.5 / 30 * 100, (double)run["spanStartShoulder"]["slopeNew"], 9);
            // The second span pipe's far end ends at z 0.5 after the shift.
            Assert.Equal(0.5, (double)run["spanPipes"][1]["endPointNew"]["z"], 9);
            // The first and third pipes of the square share no end, so they cannot form a run.
            Assert.Contains("not contiguous", (string)Call("shift_pipe_run", new { networkName = "Water", pipeHandles = new[] { first, (string)water["pipe_ids"][2] }, deltaZ = 0.5 })["error"]);
        }

        [Fact]
        public void ClashMitigationOptionsAreShownFlaggedAndCleared()
        {
            BuildStorm();
            // The corridor is built from a single 3.5 m lane.
            Assert.True((bool)Call("create_assembly", new { assemblyName = "Lane", components = new[] { new { subassemblyCode = "lane", width = 3.5 } } })["success"]);
            Assert.True((bool)Call("corridor_wizard", new { corridorAction = "create_corridor", corridorName = "Main Corridor", alignmentName = "Main St", profileName = "FG", assemblyNames = new[] { "Lane" } })["success"]);

            // The point (120, −3) reports station 120, offset 3.0 and region "Region-1".
            var atCorridor = _pipe.Send("get_corridor_at_location", new { location = new { x = 120, y = -3 } });
            Assert.Equal(new object[] { "Main Corridor", 120.0, 3.0, "Region-1" },
                         new object[] { (string)atCorridor["corridors"][0]["corridor_name"], (double)atCorridor["corridors"][0]["station"], (double)atCorridor["corridors"][0]["offset"], (string)atCorridor["corridors"][0]["region_name"] });
            // At y = −30 the point is far outside the 3.5 m lane, so no corridor is returned.
            Assert.Empty(_pipe.Send("get_corridor_at_location", new { location = new { x = 120, y = -30 } })["corridors"]);

            var detour = _pipe.Send("flag_horizontal_detour", new { networkName = "Storm", pipeName = "Pipe - (1)", axis = "Y", offsetM = 2.0, direction = "-", clashId = "CL-7" });
            // The pipe lies on y = 0, so a 2 m offset on Y in the "-" direction puts the proposed
            // start at y = −2.
            Assert.Equal(-2.0, (double)detour["proposed"]["start"]["y"], 9);
            Assert.Equal("Pipe 'Pipe - (9)' not found in network 'Storm'.", (string)_pipe.Send("flag_clash_escalation", new { networkName = "Storm", pipeName = "Pipe - (9)", clashId = "CL-7" })["error"]);
            Assert.True((bool)_pipe.Send("flag_clash_escalation", new { networkName = "Storm", pipeName = "Pipe - (1)", clashId = "CL-7", note = "needs a designer" })["success"]);
            // The proposed end of the corridor detour is 3.0 beyond x = 300.
            Assert.Equal(3.0, (double)_pipe.Send("flag_corridor_detour", new { corridorName = "Main Corridor", offsetM = 3.0, clashId = "CL-8" })["proposed"]["end"]["x"] - 300.0, 9);

            var shown = _pipe.Send("show_mitigation_options", new
            {
                networkName = "Storm", pipeName = "Pipe - (1)",
                options = new object[] { new { index = 1, direction = "lower_z", displacementM = 0.5, verdict = "apply" }, new { index = 2, direction = "east_x", displacementM = 1.0, verdict = "blocked" } },
            });
            // One marker is drawn for each of the two options.
            Assert.Equal(2, (int)shown["drawnCount"]);
            // The drawing holds no DASHED linetype: the lower_z option's connector loads it.
            Assert.Equal("DASHED", ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database).GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<Line>().Single(l => l.Layer == "TT_CLASH_OPT_1").Linetype);
            // The options shown are handed back as they came: the chosen one stays, the other's marker and label go.
            var cleared = _pipe.Send("clear_mitigation_options", new { chosenIndex = 1, handles = shown["options"] });
            // Option 2's marker and label are removed, and two objects of the chosen option are
            // recolored.
            Assert.Equal(new[] { 2, 2 }, new[] { (int)cleared["removed"], (int)cleared["chosenObjectsRecolored"] });
            // The removed option's handle must still resolve to an object id, and that object must
            // be erased.
            Assert.True(Doc.Database.TryGetObjectId(new Handle(Convert.ToInt64((string)shown["options"][1]["entityHandle"], 16)), out var gone) && gone.IsErased);

            var info = _pipe.Send("get_drawing_coordinate_info");
            // Drawing units are metres at 1 per metre, and the extents begin at x = −20.
            Assert.Equal(new object[] { "m", 1.0, -20.0 }, new object[] { (string)info["drawingUnits"], (double)info["unitsPerMeter"], (double)info["extents"]["min"]["x"] });
        }
    }
}
