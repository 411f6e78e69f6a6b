/*
 * Runs the plug-in end to end over its named pipe. StandInHost starts and loads a scene, a session
 * token is written to a temp file, then the add-in's OnStartup runs. RunMainThread pumps on its
 * own thread before ApplicationInitialized is raised. PipeClient then sends requests that check
 * the metadata reply, a level creation confirmed in the loaded document, an error reply, and two
 * silent rejections. The finally block stops and joins the main thread before OnShutdown, after
 * which a pipe connection must time out.
 */
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using HostStart;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Revit.Tests
{
    /// <summary>The plug-in from its .addin through OnStartup and ApplicationInitialized, served over the pipe.</summary>
    public class PipeTests
    {
        private const string Pipe = "getstring59";

        [Fact]
        public void RoundTripFromOnStartup()
        {
            string dir = System.AppDomain.CurrentDomain.BaseDirectory;
            StandInHost.Start();
            var document = StandInHost.LoadScene(Path.Combine(dir, "revit", "scene.json"));
            // The request token is checked against this file, so it must be written before any
            // request is sent; deleting it later makes even the correct token fail.
            string tokenFile = Path.Combine(Path.GetTempPath(), "getstring90");
            string token = PipeClient.EnsureSessionToken();
            File.WriteAllText(tokenFile, token);

            var plugin = StandInHost.LoadAddIn(Path.Combine(dir, "JalraRel.Revit.UnifiedMcp.addin"));
            Assert.Equal(Result.Succeeded, plugin.OnStartup(StandInHost.UIControlledApplication));
            var stop = new ManualResetEvent(false);
            // RunMainThread blocks until stop is set, so it needs its own thread while this one
            // sends requests.
            var main = new Thread(() => StandInHost.RunMainThread(stop));
            main.Start();
            StandInHost.RaiseApplicationInitialized();
            try
            {
                // The metadata request needs no token.
                Assert.Equal("2025", (string)JObject.Parse(PipeClient.Send(Pipe, "{\"getstring49\":\"getstring91\"}", addToken: false))["revitVersion"]!);

                var created = JObject.Parse(PipeClient.Send(Pipe, new JObject { ["getstring95"] = token, ["edt"] = "eea", ["eds"] = "createlevel", ["elevation"] = 12 }.ToString()));
                Assert.True((bool)created["success"]!);
                // Reading the Level from the document proves the elevation of 12 reached the
                // model, not only the reply.
                Assert.Equal(12.0, ((Level)document.GetElement(new ElementId((long)created["levelId"]!))!).Elevation);
                Assert.Equal("edunopeedv", (string)JObject.Parse(PipeClient.Send(Pipe, new JObject { ["getstring95"] = token, ["edt"] = "nope" }.ToString()))["error"]!);

                // A wrong token, or no token file at all, closes the connection without a reply.
                Assert.Equal("", PipeClient.Send(Pipe, new JObject { ["getstring95"] = "wrong", ["edt"] = "eea", ["eds"] = "listlevels" }.ToString()));
                File.Delete(tokenFile);
                Assert.Equal("", PipeClient.Send(Pipe, new JObject { ["getstring95"] = token, ["edt"] = "eea", ["eds"] = "listlevels" }.ToString()));
            }
            finally
            {
                // Setting stop lets RunMainThread return, so the Join that follows cannot wait
                // forever.
                stop.Set();
                main.Join();
                plugin.OnShutdown(StandInHost.UIControlledApplication);
            }
            // Shutdown ends the listener that waits for the next client.
            using (var client = new System.IO.Pipes.NamedPipeClientStream(".", Pipe, System.IO.Pipes.PipeDirection.InOut))
                Assert.Throws<System.TimeoutException>(() => client.Connect(500));
        }
    }
}
