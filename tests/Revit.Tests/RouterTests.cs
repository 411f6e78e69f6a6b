/*
 * Exercises HandlerEntry.Handle's routing: unknown actions, an empty request, malformed JSON,
 * case-insensitive matching of action and command, and the error each handler returns for a
 * command it does not know. NoProjectOpen calls StandInHost.Start again without loading a scene.
 * It then checks that requests to several different handlers all return the same error.
 */
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using JalraRel.Revit.Handler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Revit.Tests
{
    /// <summary>The router's matching and errors, each handler's unknown-command error, and no open project.</summary>
    public class RouterTests : RevitTest
    {
        /// <summary>
        /// Calls with no arguments and reads only the error text of the reply.
        /// </summary>
        private string Error(string action, string command) => (string)Call(action, command)["error"]!;

        [Fact]
        public void ActionsCommandsAndErrors()
        {
            Assert.Equal("edunopeedv", Error("nope", "x"));
            // An empty object has neither action nor command and gets its own error, distinct from
            // the unknown-action one.
            Assert.Equal("eduedv", (string)JObject.Parse(HandlerEntry.Handle("{}", App))["error"]!);
            // Unclosed JSON does not parse, yet Handle still returns a JSON reply with an error
            // instead of throwing.
            Assert.StartsWith("edw", (string)JObject.Parse(HandlerEntry.Handle("{", App))["error"]!);
            // Upper-case action and command still route, so matching ignores case; the scene holds
            // one level.
            Assert.Equal(1, (int)Ok("EEA", "ListLevels")["count"]!);

            // Each handler builds its unknown-command error around the command text, here X, so
            // the expected strings embed it.
            Assert.Equal("deiXgetstring286", Error("dio", "X"));
            Assert.Equal("dtvXgetstring286", Error("eed", "X"));
            Assert.Equal("getstring1336Xgetstring286", Error("eee", "X"));
            Assert.Equal("getstring940Xgetstring286", Error("eei", "X"));
            Assert.Equal("getstring540Xgetstring286", Error("eel", "X"));
            Assert.Equal("Unknown Handler command: Xgetstring286", Error("eer", "X"));
            Assert.Equal("getstring1066Xgetstring286", Error("getstring312", "X"));
            Assert.Equal("getstring758Xgetstring286", Error("eex", "X"));
            Assert.StartsWith("Unknown", Error("eeb", "X"));
            Assert.StartsWith("Unknown", Error("eep", "X"));
            Assert.StartsWith("Unknown", Error("eeu", "X"));
            Assert.StartsWith("Unknown", Error("eez", "X"));
        }

        [Fact]
        public void NoProjectOpen()
        {
            // No LoadScene follows this Start, and every request below returns one shared error,
            // unlike the earlier tests where a scene is open.
            StandInHost.Start();
            var app = new UIApplication(StandInHost.Application);
            foreach (var (action, command) in new[] { ("dmd", "ddy"), ("eei", "getstring923"), ("eex", "getstring719"), ("eea", "listlevels") })
                Assert.Equal("getstring287", (string)JObject.Parse(HandlerEntry.Handle(new JObject { ["edt"] = action, ["eds"] = command }.ToString(), app))["error"]!);
        }
    }
}
