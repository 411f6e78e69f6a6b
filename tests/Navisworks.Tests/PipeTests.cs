/*
 * Starts the plug-in on StandInHost's UI thread, as the host would, then talks to it over its
 * named pipe from the test thread. ping is answered without a token, while other requests need the
 * session token that PipeClient adds. A missing or wrong token gives an empty reply. The last
 * block shows a request waiting while the UI thread is busy. The finally block unloads the plug-in
 * on the same UI thread before that thread is stopped.
 */
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using HostStart;
using JalraRel.Navisworks.UnifiedMcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>Round trip from the plug-in's start: OnLoaded() on the host's UI thread opens the pipe and loads the handler from Dependencies/.</summary>
    public class PipeTests
    {
        private const string PipeName = NavisworksUnifiedMcpPlugin.MainPipeName;

        [Fact]
        public void OnLoadedServesTokenedRequestsOnTheUiThread()
        {
            StandInHost.StartUiThread();
            // The document is opened before OnLoaded, so list_models below sees the scene's two
            // models.
            StandInHost.OpenDocument(HandlerTests.ScenePath);
            var plugin = new NavisworksUnifiedMcpPlugin();
            StandInHost.RunOnUiThread(plugin.OnLoaded);
            try
            {
                Assert.Equal("2026", (string)JObject.Parse(PipeClient.Send(PipeName, "{\"action\":\"ping\"}", addToken: false))["navisworksVersion"]!);
                const string listModels = "{\"domain\":\"model\",\"action\":\"list_models\"}";
                Assert.Equal(2, (int)JObject.Parse(PipeClient.Send(PipeName, listModels))["modelCount"]!);
                // A missing token and a wrong one both give an empty reply.
                Assert.Equal("", PipeClient.Send(PipeName, listModels, addToken: false));
                Assert.Equal("", PipeClient.Send(PipeName, "{\"domain\":\"model\",\"action\":\"list_models\",\"sessionToken\":\"wrong\"}", addToken: false));
                Assert.Equal("Unknown action 'nope' in domain 'clash'",
                    (string)JObject.Parse(PipeClient.Send(PipeName, "{\"domain\":\"clash\",\"action\":\"nope\"}"))["error"]!);

                // The handler runs on the UI thread: while that thread is busy, a request waits for it.
                using (var release = new ManualResetEventSlim())
                {
                    var busy = Task.Run(() => StandInHost.RunOnUiThread(() => release.Wait()));
                    var reply = Task.Run(() => PipeClient.Send(PipeName, listModels));
                    // No reply within 1.5 seconds shows the request is held behind the blocked
                    // thread.
                    Assert.False(reply.Wait(1500));
                    release.Set();
                    Assert.True(reply.Wait(10000));
                    Assert.Contains("MEP.rvt", reply.Result);
                    // busy ends once release is set; waiting for it frees the UI thread before
                    // OnUnloading is run on it.
                    busy.Wait();
                }
            }
            finally
            {
                StandInHost.RunOnUiThread(plugin.OnUnloading);
                StandInHost.StopUiThread();
            }
        }
    }
}
