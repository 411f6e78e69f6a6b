using System;
using System.IO;
using System.IO.Pipes;
using HostStart;
using JalraRel.Tekla.UnifiedMcp;
using Newtonsoft.Json.Linq;
using Tekla.Structures;
using Xunit;

namespace Tekla.Tests
{
    /// <summary>Round trip from the plug-in's start: Run() opens the pipe and loads the handler from handler/.</summary>
    public class PipeTests
    {
        [Fact]
        public void RunServesPingAndHandlerRequests()
        {
            // The model name opened here is the value that get_model_info must report later.
            StandInHost.OpenModel("PipeModel", Path.GetTempPath());
            TeklaUnifiedMcpPlugin.Run();
            try
            {
                // Ping requests carry no domain and answer with "ok", while handler requests
                // answer with "success".
                var ping = JObject.Parse(PipeClient.Send(TeklaUnifiedMcpPlugin.MainPipeName, "{\"action\":\"PING\"}"));
                Assert.True((bool)ping["ok"]!);
                var beam = JObject.Parse(PipeClient.Send(TeklaUnifiedMcpPlugin.MainPipeName,
                    "{\"domain\":\"model\",\"action\":\"create_beam\",\"startPoint\":{\"x\":0,\"y\":0,\"z\":0},\"endPoint\":{\"x\":1,\"y\":0,\"z\":0}}"));
                Assert.True((bool)beam["success"]!);
                var info = JObject.Parse(PipeClient.Send(TeklaUnifiedMcpPlugin.MainPipeName, "{\"domain\":\"model\",\"action\":\"get_model_info\"}"));
                Assert.Equal("PipeModel", (string)info["modelName"]!);
            }
            finally { TeklaUnifiedMcpPlugin.Stop(); }
        }

        [Fact]
        public void StopEndsTheWaitingListener()
        {
            StandInHost.OpenModel("PipeModel", Path.GetTempPath());
            TeklaUnifiedMcpPlugin.Run();
            // This sends "ping" in lower case, while the first test sends upper case; both are
            // expected to answer ok.
            Assert.True(JObject.Parse(PipeClient.Send(TeklaUnifiedMcpPlugin.MainPipeName, "{\"action\":\"ping\"}"))["ok"]!.Value<bool>());
            System.Threading.Thread.Sleep(300); // the listener is back in its wait for the next client
            TeklaUnifiedMcpPlugin.Stop();
            // Once Stop() has run, nothing accepts the connection, so Connect gives up after 500
            // ms with a TimeoutException.
            using (var pipe = new NamedPipeClientStream(".", TeklaUnifiedMcpPlugin.MainPipeName, PipeDirection.InOut))
                Assert.Throws<TimeoutException>(() => pipe.Connect(500));
        }
    }
}
