using System;
using System.IO;
using Autodesk.Navisworks.Api;
using JalraRel.Navisworks.UnifiedMcp;

namespace HostStart
{
    /// <summary>
    /// HostStart navisworks [scene.json]: opens the stand-in document (empty, or from the scene file), then,
    /// as Navisworks does, creates the plug-in and calls OnLoaded() on the host's UI thread, whose message
    /// loop runs the handler calls the plug-in marshals to it; OnUnloading() on the way out.
    /// </summary>
    internal static class NavisworksStart
    {
        public static int Run(string[] args)
        {
            string? scene = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
            StandInHost.StartUiThread();
            StandInHost.OpenDocument(scene);
            NavisworksUnifiedMcpPlugin? plugin = null;
            StandInHost.RunOnUiThread(() => { plugin = new NavisworksUnifiedMcpPlugin(); plugin.OnLoaded(); });
            Console.WriteLine($"Navisworks stand-in running, document {scene ?? "(empty)"}; pipe {NavisworksUnifiedMcpPlugin.MainPipeName}. Ctrl+C stops.");
            Program.WaitForStop();
            StandInHost.RunOnUiThread(() => plugin!.OnUnloading());
            StandInHost.StopUiThread();
            return 0;
        }
    }
}
