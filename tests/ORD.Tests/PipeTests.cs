/*
 * Loads the add-in on a dedicated STA thread with a Windows Forms message loop and sends pipe
 * requests from the test thread once loading has signalled. ping passes without a token, while
 * other actions need the token PipeClient adds, and unknown actions get a message back. Shutdown
 * posts ExitThread onto the host thread; its Application.Run then returns, that same thread
 * unloads the add-in, and only then does Join complete.
 */
using System.Threading;
using System.Windows.Forms;
using Bentley.MstnPlatformNET;
using HostStart;
using JalraRel.ORD.Automation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ORD.Tests
{
    /// <summary>Round trip from the add-in's start: loaded on a main thread with a message loop, as HostStart ord does.</summary>
    public class PipeTests
    {
        [Fact]
        public void AddInServesPingAndTokenCheckedRequests()
        {
            // Opening the scene first gives create_level and list_levels a design file to act on.
            StandInHost.OpenSceneFile(RouterTests.Scene);
            SynchronizationContext? mainThread = null;
            var loaded = new ManualResetEventSlim();
            var host = new Thread(() =>
            {
                mainThread = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(mainThread);
                var addIn = StandInHost.LoadAddIn(typeof(OrdAutomationAddIn).Assembly);
                loaded.Set();
                Application.Run();
                // Reached only after Application.Run returns, so unloading runs on the thread that
                // loaded the add-in.
                StandInHost.UnloadAddIn(addIn);
            });
            // The apartment state must be set before Start and cannot be changed once the thread
            // runs.
            host.SetApartmentState(ApartmentState.STA);
            host.Start();
            loaded.Wait();
            try
            {
                const string pipe = OrdAutomationAddIn.PipeName;
                // The router itself answers ping with Unknown action, so this PING, sent in
                // capitals and without a token, is answered by the pipe layer in front of it.
                Assert.True((bool)JObject.Parse(PipeClient.Send(pipe, "{\"action\":\"PING\"}", addToken: false))["ok"]!);
                var levels = JObject.Parse(PipeClient.Send(pipe, "{\"action\":\"create_level\",\"levelName\":\"PipeLevel\"}"));
                Assert.True((bool)levels["success"]!);
                // The level created through the pipe is visible to the next request, so both reach
                // the same design file.
                Assert.Contains("PipeLevel", PipeClient.Send(pipe, "{\"action\":\"list_levels\"}"));
                Assert.Equal("Unknown action: nope", (string)JObject.Parse(PipeClient.Send(pipe, "{\"action\":\"nope\"}"))["message"]!);
                // Without the session token, or with a wrong one, the connection closes with no reply.
                Assert.Equal("", PipeClient.Send(pipe, "{\"action\":\"list_levels\"}", addToken: false));
                Assert.Equal("", PipeClient.Send(pipe, "{\"action\":\"list_levels\",\"sessionToken\":\"wrong\"}", addToken: false));
            }
            finally
            {
                mainThread!.Post(_ => Application.ExitThread(), null);
                host.Join();
            }
        }
    }
}
