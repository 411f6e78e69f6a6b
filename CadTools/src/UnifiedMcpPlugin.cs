/*
 * Civil 3D extension entry point that starts two named-pipe listeners sharing one request router,
 * plus the automation profile pipe, on AutoCAD's first idle after load. On that first idle it asks
 * any earlier server still holding the pipe names to shut down and waits briefly. It then creates
 * the main-thread host form before starting the listeners. PELVOVEL_C3D restarts everything, while
 * PELVOVEL_C3D_STOP, Terminate and RequestShutdown tear it all down. The compiled product year is
 * also compared with the running host's version, and a mismatch is logged.
 */
using System;
using System.IO.Pipes;
using System.Threading;

[assembly: Autodesk.AutoCAD.Runtime.ExtensionApplication(typeof(JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin))]
[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin))]

namespace CadTools
{
    /// <summary>
    /// Runtime guard — flags a build compiled for one product year that is loaded into another.
    /// </summary>
    internal static class ProductVersion
    {
        public const string ReleaseVersion = "2026.06.20-v17";
        public const string CompiledYear = "2026";
        public static string LiveYear; // filled at runtime from Application.Version
        /// <summary>
        /// No mismatch is reported before LiveYear is set or when the version was not recognised.
        /// For example, LiveYear "2025" against CompiledYear "2026" is a mismatch.
        /// </summary>
        public static bool IsYearMismatch() => LiveYear != null && !LiveYear.StartsWith("unknown") && LiveYear != CompiledYear;
    }
}

namespace JalraRel.C3D.UnifiedMcp
{
    public sealed class UnifiedMcpPlugin : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public const string MainPipeName = "JalraRel_C3D";
        public const string SheetPipeName = "JalraRel_C3D_Sheet";

        /// <summary>
        /// Current listeners; replaced on each start and set to null on stop.
        /// </summary>
        private static CadTools.PipeServer s_main;
        private static CadTools.PipeServer s_sheet;
        /// <summary>
        /// True while OnApplicationIdle is subscribed. It keeps the one-time idle start from
        /// running twice and lets a manual start unsubscribe it first.
        /// </summary>
        private static bool s_idleHooked;
        /// <summary>
        /// Both pipes dispatch through this single router instance.
        /// </summary>
        private static readonly CadTools.DomainRouter s_mainRouter = new CadTools.DomainRouter();

        public void Initialize()
        {
            CadTools.PipeServer.WriteLog("UnifiedMcpPlugin.Initialize() v=" + CadTools.ProductVersion.ReleaseVersion);

            CadTools.ProductVersion.LiveYear = DetectLiveYear();
            if (CadTools.ProductVersion.IsYearMismatch())
                CadTools.PipeServer.WriteLog($"VERSION MISMATCH: this DLL was compiled for AutoCAD/Civil 3D {CadTools.ProductVersion.CompiledYear} " +
                          $"but is running inside {CadTools.ProductVersion.LiveYear}. Real commands WILL fail. Rebuild with " +
                          $"-p:ProductYear={CadTools.ProductVersion.LiveYear} and redeploy into the {CadTools.ProductVersion.LiveYear} folder.");

            // The pipes are started from the first Idle event, not here.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnApplicationIdle;
                s_idleHooked = true;
            }
            catch (System.Exception ex) { CadTools.PipeServer.WriteLog("Idle hook failed: " + ex.Message); }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage(
                $"\nJalraRel MCP v{CadTools.ProductVersion.ReleaseVersion} loaded.\n" +
                "Pipes auto-start on idle. Manual restart: PELVOVEL_C3D\n" +
                $"Log: {CadTools.PipeServer.LogFilePath}\n");
        }

        private static string DetectLiveYear()
        {
            try
            {
                var v = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
                // Maps AutoCAD's major.minor version to a product year. Any other pair gives an
                // "unknown (...)" value, which IsYearMismatch ignores.
                if (v.Major == 24 && v.Minor == 3) return "2024";
                if (v.Major == 25 && v.Minor == 0) return "2025";
                if (v.Major == 25 && v.Minor == 1) return "2026";
                return $"unknown ({v})";
            }
            catch (System.Exception ex) { return "unknown (read failed: " + ex.Message + ")"; }
        }

        public void Terminate()
        {
            // Terminate and RequestShutdown both stop quietly, writing nothing to the editor.
            StopAllServers(silent: true);
        }

        public static void RequestShutdown()
        {
            StopAllServers(silent: true);
        }

        private static void OnApplicationIdle(object sender, System.EventArgs e)
        {
            // Unsubscribes before doing any work so that the start runs only once.
            if (!s_idleHooked) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnApplicationIdle;
                s_idleHooked = false;
            }
            catch { }

            // If a PREVIOUS plugin instance is still holding our pipes,
            // ask it to shut down over the pipe itself.
            SignalShutdownToPreviousServer(MainPipeName);
            SignalShutdownToPreviousServer(SheetPipeName);
            // Gives a previous server time to release the pipe names before new listeners are
            // created on them.
            Thread.Sleep(400);
            StartAllServersInternal(silent: false);
        }

        /// <summary>
        /// Connect to an existing pipe with a known name and send {"action":"__shutdown__"}
        /// so the previous server tears down and releases its slot.
        /// </summary>
        private static void SignalShutdownToPreviousServer(string pipeName)
        {
            try
            {
                // Handshake: connect within 300 ms, try to read one message with a 500 ms read
                // timeout, send the shutdown action, then try to read one reply. Every failure,
                // including no server on that name, is swallowed.
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
                client.Connect(timeout: 300);
                try { client.ReadTimeout = 500; } catch { }
                try { CadTools.PipeMessenger.ReadMessage(client); } catch { }
                CadTools.PipeMessenger.WriteMessage(client, "{\"action\":\"__shutdown__\"}");
                try { CadTools.PipeMessenger.ReadMessage(client); } catch { }
                CadTools.PipeServer.WriteLog("Sent __shutdown__ to previous server on " + pipeName);
            }
            catch { }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("PELVOVEL_C3D", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public static void StartCommand()
        {
            StartAllServersInternal(silent: false);
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("PELVOVEL_C3D_STOP", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public static void StopCommand()
        {
            StopAllServers(silent: false);
        }

        /// <summary>
        /// Also reached from the manual command, so the idle subscription is removed here in case
        /// the first Idle never fired.
        /// </summary>
        private static void StartAllServersInternal(bool silent)
        {
            if (s_idleHooked)
            {
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnApplicationIdle; } catch { }
                s_idleHooked = false;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            // The host form is created on the thread running this method, before the listeners
            // start.
            CadTools.MainThreadHost.EnsureHostForm();
            // force: true disposes and recreates each listener even when it is already running.
            EnsureMainListener(force: true);
            EnsureSheetListener(force: true);
            // The returned status text is shown only when not silent.
            string profiles = CadTools.AutomationLoader.StartProfilePipe(doc);

            if (silent) return;

            ed?.WriteMessage($"\nJalraRel v{CadTools.ProductVersion.ReleaseVersion}\n");
            // A listener that is null or no longer running shows FAIL.
            ed?.WriteMessage($"  {((s_main?.IsRunning() ?? false) ? "UP" : "FAIL")}  \\\\.\\pipe\\{MainPipeName}\n");
            ed?.WriteMessage($"  {((s_sheet?.IsRunning() ?? false) ? "UP" : "FAIL")}  \\\\.\\pipe\\{SheetPipeName}\n");
            ed?.WriteMessage("  " + profiles + "\n");
            ed?.WriteMessage("  Commands: PELVOVEL_C3D | PELVOVEL_C3D_STOP\n");
        }

        private static void EnsureMainListener(bool force = false)
        {
            if (!force && (s_main?.IsRunning() ?? false)) return;
            s_main?.Dispose();
            s_main = new CadTools.PipeServer(MainPipeName, "C3D-Unified-MCP", s_mainRouter.Route);
            s_main.Start();
            CadTools.PipeServer.WriteLog("Main pipe listener (re)started");
        }

        private static void EnsureSheetListener(bool force = false)
        {
            if (!force && (s_sheet?.IsRunning() ?? false)) return;
            s_sheet?.Dispose();
            s_sheet = new CadTools.PipeServer(SheetPipeName, "C3D-Sheet-MCP", s_mainRouter.Route);
            s_sheet.Start();
            CadTools.PipeServer.WriteLog("Sheet pipe listener (re)started");
        }

        /// <summary>
        /// Listeners are disposed first, then the automation pipe is stopped and the host form is
        /// disposed.
        /// </summary>
        private static void StopAllServers(bool silent)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            s_main?.Dispose();
            s_main = null;
            s_sheet?.Dispose();
            s_sheet = null;
            CadTools.AutomationLoader.StopProfilePipe();
            CadTools.MainThreadHost.DisposeHostForm();
            if (!silent)
                ed?.WriteMessage("\nJalraRel — all pipes stopped.\n");
        }
    }
}
