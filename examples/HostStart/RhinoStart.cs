using System;
using System.IO;
using System.Threading;
using JalraRel.RhinoMcp;
using Rhino;
using Rhino.PlugIns;

namespace HostStart
{
    /// <summary>HostStart rhino: the stand-in Rhino opens an empty document and a Grasshopper canvas, loads the
    /// plug-in (OnLoad), pumps its UI thread until Ctrl+C, then shuts the plug-in down (OnShutdown).</summary>
    internal static class RhinoStart
    {
        public static int Run(string[] args)
        {
            string docPath = Path.Combine(Path.GetTempPath(), "JalraRel_Rhino.standin.json");
            StandInHost.NewDocument("StandIn", docPath);
            var plugIn = new RhinoMcpPlugin();
            if (StandInHost.LoadPlugIn(plugIn, out string error) != LoadReturnCode.Success)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            string pipe = Environment.GetEnvironmentVariable("RHINO_PIPE_NAME") ?? "JalraRel_Rhino";
            Console.WriteLine($"Rhino stand-in running, document {docPath}, Grasshopper canvas open; pipe {pipe}. Ctrl+C stops.");
            StandInHost.RunUiThread(stop);
            StandInHost.ShutdownPlugIn(plugIn);
            return 0;
        }
    }
}
