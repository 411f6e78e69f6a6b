/*
 * Starts the extension on a dedicated thread that owns a Windows Forms synchronization context and
 * message loop, then sends pipe requests to it from the test thread. The loaded event keeps the
 * client from sending until Loaded has returned. The finally block stops the loop from inside its
 * own thread, joins that thread, and only then shuts the extension down.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using HostStart;
using JalraRel.Dynamo.UnifiedMcp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dynamo.Tests
{
    /// <summary>Round trip from the extension's load: Loaded on a UI thread opens the pipe, requests run on that thread.</summary>
    public class PipeTests
    {
        [Fact]
        public void LoadedServesRequestsWithTheSessionTokenOnly()
        {
            var model = new DynamoModel("PipeHost", Path.Combine(Path.GetTempPath(), "DynamoPipeTest"));
            var extension = new DynamoUnifiedMcpExtension();
            SynchronizationContext? ui = null;
            var loaded = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                // The context is installed before Loaded runs, so anything Loaded takes from
                // SynchronizationContext.Current belongs to this thread, and Application.Run below
                // pumps the work posted to it.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ui = SynchronizationContext.Current;
                extension.Loaded(new ViewLoadedParams(new DynamoViewModel(model)));
                loaded.Set();
                Application.Run();
            });
            uiThread.Start();
            loaded.Wait();
            try
            {
                string pipe = DynamoUnifiedMcpExtension.PipeName;
                var created = JObject.Parse(PipeClient.Send(pipe, "{\"getentry89\":\"getentry98\",\"getentry88\":\"getentry208\",\"getentry219\":\"Watch\"}"));
                Assert.True((bool)created["getentry290"]!);
                var ping = JObject.Parse(PipeClient.Send(pipe, "{\"getentry88\":\"getentry90\"}"));
                Assert.Equal("PipeHost", (string)ping["modelName"]!);
                // Without the session token the pipe answers with an empty string instead of an
                // error body.
                Assert.Equal("", PipeClient.Send(pipe, "{\"getentry88\":\"getentry90\"}", addToken: false));
                // Exactly one node after the three requests ties that node to the first request,
                // whose reply reported true.
                Assert.Single(model.CurrentWorkspace.Nodes);
            }
            finally
            {
                // Application.ExitThread ends the message loop of the thread that calls it, so it
                // is posted to the UI thread instead of called here.
                ui!.Post(_ => Application.ExitThread(), null);
                uiThread.Join();
                extension.Shutdown();
            }
        }
    }
}
