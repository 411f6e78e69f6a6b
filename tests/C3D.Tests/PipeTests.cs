using System;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using HostStart;
using JalraRel.C3D.UnifiedMcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace C3D.Tests
{
    /// <summary>Round trip from the plug-in's start: the class the ExtensionApplication attribute names,
    /// Initialize, then the main thread's message loop (its Idle starts both pipes).</summary>
    public class PipeTests
    {
        [Fact]
        public void InitializeServesBothPipesWithTheSessionToken()
        {
            var stop = new ManualResetEvent(false);
            // Written on the main thread and read only after Join, so a failure there still fails
            // the test.
            System.Exception failure = null;
            Document doc = null;
            // The test sets this flag to 1, and the Idle handler swaps it back to 0, so each
            // request runs the start command once.
            int restart = 0;
            var main = new Thread(() =>
            {
                try
                {
                    doc = StandInHost.OpenDrawing("Pipe.dwg", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "c3d-drawing.json"));
                    var entry = typeof(UnifiedMcpPlugin).Assembly.GetCustomAttribute<ExtensionApplicationAttribute>();
                    var app = (IExtensionApplication)Activator.CreateInstance(entry.Type);
                    app.Initialize();
                    // The manual start command, typed at the command line on the main thread when the test asks for it.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += (s, e) => { if (Interlocked.Exchange(ref restart, 0) == 1) doc.Editor.Command("PELVOVEL_C3D"); };
                    StandInHost.RunMainLoop(stop);
                    app.Terminate();
                }
                catch (System.Exception ex) { failure = ex; }
            });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            try
            {
                // The start banner is written once both pipes and the main thread's hidden form are up.
                for (int i = 0; i < 200 && (doc == null || !doc.Editor.StandInMessages.Contains("Commands: PELVOVEL_C3D")); i++) Thread.Sleep(50);
                // A line from (0,0) to (6,8) is 10 long; it is read back by its handle through the
                // other pipe.
                var line = JObject.Parse(PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"domain\":\"drafting\",\"action\":\"draw_line\",\"start\":{\"x\":0,\"y\":0},\"end\":{\"x\":6,\"y\":8}}"));
                var geometry = JObject.Parse(PipeClient.Send(UnifiedMcpPlugin.SheetPipeName, "{\"domain\":\"drafting\",\"action\":\"get_object_geometry\",\"handle\":\"" + line["entityId"] + "\"}"));
                Assert.Equal(10.0, (double)geometry["entities"][0]["length"], 9);
                Assert.Contains("no stamped JalraRel.C3D.Automation", (string)JObject.Parse(PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"action\":\"ping\"}", addToken: false))["message"]);
                // Without the token, or with a wrong one, a domain request gets an empty reply.
                Assert.Equal("", PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"domain\":\"drafting\",\"action\":\"list_layers\"}", addToken: false));
                Assert.Equal("", PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"domain\":\"drafting\",\"action\":\"list_layers\",\"sessionToken\":\"wrong\"}", addToken: false));
                Assert.True((bool)JObject.Parse(PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"action\":\"__shutdown__\"}"))["shuttingDown"]);
                // Gives the shutdown time to close the pipes before a ping is expected to fail
                // within 500 ms.
                Thread.Sleep(1500);
                Assert.ThrowsAny<System.Exception>(() => PipeClient.Send(UnifiedMcpPlugin.MainPipeName, "{\"action\":\"ping\"}", timeoutMs: 500));
                Interlocked.Exchange(ref restart, 1);
                var layers = JObject.Parse(PipeClient.Send(UnifiedMcpPlugin.SheetPipeName, "{\"domain\":\"drafting\",\"action\":\"list_layers\"}"));
                Assert.Equal("0", (string)layers["current"]);
            }
            finally
            {
                stop.Set();
                // Bounded so a stuck loop cannot hang the run.
                main.Join(TimeSpan.FromSeconds(20));
            }
            Assert.Null(failure);
        }
    }
}
