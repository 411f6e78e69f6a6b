/*
 * Checks the request router and the pipe transport. One test feeds raw JSON to HandlerEntry.Handle
 * to cover domain lookup, aliases, parse errors and the case of no open document. The other loads
 * RhinoMcpPlugin on a UI thread run by StandInHost and sends requests through a named pipe chosen
 * via RHINO_PIPE_NAME.
 */
using System;
using System.Threading;
using HostStart;
using JalraRel.RhinoMcp;
using JalraRel.RhinoMcp.Handler;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace Rhino.Tests
{
    public class RoutingAndPipeTests
    {
        /// <summary>
        /// Takes raw text so that malformed JSON can reach the router.
        /// </summary>
        private static JObject Raw(string json) => JObject.Parse(HandlerEntry.Handle(json));

        [Fact]
        public void EntryRoutesDomainsAndReportsErrors()
        {
            StandInHost.NewDocument("TestDoc", "");
            var unknown = Raw("{\"domain\":\"weather\",\"action\":\"get\"}");
            Assert.False((bool)unknown["success"]!);
            // An unknown domain fails with success false and an error listing the supported
            // domains.
            Assert.StartsWith("Unknown domain 'weather'. Supported: document", (string)unknown["error"]!);
            Assert.StartsWith("Router error", (string)Raw("{not json")["error"]!);
            // Domain names ignore case and accept short forms such as view and vis, each reaching
            // its own service.
            Assert.Contains("CanvasService: unknown action", (string)Raw("{\"domain\":\"Canvas\",\"action\":\"zap\"}")["error"]!);
            Assert.Contains("ViewService: unknown action", (string)Raw("{\"domain\":\"view\",\"action\":\"zap\"}")["error"]!);
            Assert.Contains("VisibilityService: unknown action", (string)Raw("{\"domain\":\"vis\",\"action\":\"zap\"}")["error"]!);
            // With no domain given, doc_info still succeeds.
            Assert.True((bool)Raw("{\"action\":\"doc_info\"}")["success"]!);

            // After the document closes, both Rhino and Grasshopper jobs report that nothing is
            // open.
            StandInHost.CloseDocument();
            Assert.Equal("No active Rhino document.", (string)Raw("{\"domain\":\"objects\",\"action\":\"get_objects\"}")["error"]!);
            Assert.Contains("No active Grasshopper document", (string)Raw("{\"domain\":\"canvas\",\"action\":\"get_canvas\"}")["error"]!);
        }

        [Fact]
        public void OnLoadServesPingAndJobsOverThePipe()
        {
            // A random suffix keeps the pipe name unique; the variable is set before the plug-in
            // loads.
            string pipe = "JalraRel_Rhino_Test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Environment.SetEnvironmentVariable("RHINO_PIPE_NAME", pipe);
            StandInHost.NewDocument("PipeDoc", "");
            var stop = new ManualResetEvent(false);
            // As a background thread, the UI loop runs until stop is set and cannot keep the
            // process alive.
            var ui = new Thread(() => StandInHost.RunUiThread(stop)) { IsBackground = true };
            ui.Start();
            var plugIn = new RhinoMcpPlugin();
            try
            {
                Assert.Equal(LoadReturnCode.Success, StandInHost.LoadPlugIn(plugIn, out _));
                var ping = JObject.Parse(PipeClient.Send(pipe, "{\"action\":\"Ping\"}"));
                Assert.True((bool)ping["success"]!);
                // Ping echoes the full Windows pipe path.
                Assert.Equal("\\\\.\\pipe\\" + pipe, (string)ping["pipe"]!);
                var made = JObject.Parse(PipeClient.Send(pipe, "{\"domain\":\"geometry\",\"action\":\"create\",\"type\":\"point\"}"));
                Assert.True((bool)made["ok"]!);
                var gh = JObject.Parse(PipeClient.Send(pipe, "{\"domain\":\"canvas\",\"action\":\"add_component\",\"typeName\":\"Panel\"}"));
                Assert.True((bool)gh["success"]!);
                // Only the point counts, because the Grasshopper panel is not a Rhino object.
                Assert.Equal(1, (int)JObject.Parse(PipeClient.Send(pipe, "{\"domain\":\"doc\",\"action\":\"doc_info\"}"))["objectCount"]!);
            }
            finally
            {
                // Shuts down the plug-in, ends the UI loop and clears the variable so later tests
                // do not inherit the pipe name.
                StandInHost.ShutdownPlugIn(plugIn);
                stop.Set();
                Environment.SetEnvironmentVariable("RHINO_PIPE_NAME", null);
            }
        }
    }
}
