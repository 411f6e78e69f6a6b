/*
 * Runs the Rhino command script given in "command" and reports whether RhinoApp.RunScript returned
 * true; "run_command", in any casing, is the only action accepted.
 */
using System;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoBridge
{
    /// <summary>Raw Rhino command script runner. Routes by "action".</summary>
    internal sealed class CommandService
    {
        public string Execute(JObject p, string action)
        {
            if (action.ToLowerInvariant() != "run_command")
                return ResultFactory.Err("CommandService: unknown action '" + action + "'.");
            return RunCommand(p);
        }

        private static string RunCommand(JObject p)
        {
            var command = ResultFactory.GetString(p, "command");
            if (string.IsNullOrEmpty(command)) return ResultFactory.Err("'command' is required.");

            // Echo defaults to false. The ok field is the RunScript result itself, so a command
            // that is cancelled also reports ok as false.
            var echo = ResultFactory.GetBool(p, "echo", false);
            var success = RhinoApp.RunScript(command, echo);
            return ResultFactory.ToJson(new
                {
                    ok = success,
                    command,
                    message = success ? "Command '" + command + "' executed." : "Command '" + command + "' returned false (may have failed or been cancelled).",
                });
        }
    }
}
