using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.StandIn;

namespace HostStart
{
    /// <summary>
    /// HostStart revit [scene.json]: opens the scene in the stand-in Revit, creates the plug-in its .addin names,
    /// calls OnStartup, raises ApplicationInitialized, serves ExternalEvent and Idling on this (main) thread until
    /// Ctrl+C, then calls OnShutdown.
    /// </summary>
    internal static class RevitStart
    {
        /// <summary>The plug-in reads the session token from this temp file; its real name is hidden (GetString90).</summary>
        public const string TokenFileName = "getstring90";

        public static int Run(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            StandInHost.Start();
            var document = StandInHost.LoadScene(args.Length > 1 ? args[1] : Path.Combine(dir, "revit", "scene.json"));
            // The client's token, written where this plug-in reads it.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), TokenFileName), PipeClient.EnsureSessionToken());

            var plugin = StandInHost.LoadAddIn(Path.Combine(dir, "JalraRel.Revit.UnifiedMcp.addin"));
            plugin.OnStartup(StandInHost.UIControlledApplication);
            StandInHost.RaiseApplicationInitialized();
            Console.WriteLine($"Revit stand-in running with \"{document.Title}\"; pipe getstring59. Ctrl+C stops.");

            var stop = new ManualResetEvent(false);
            new Thread(() => { Program.WaitForStop(); stop.Set(); }) { IsBackground = true }.Start();
            StandInHost.RunMainThread(stop);
            plugin.OnShutdown(StandInHost.UIControlledApplication);
            return 0;
        }
    }
}
