/*
 * Runs the plugin's lifecycle in AutoCAD. On load it records the detected host year, logs a
 * warning when that year differs from the build target, and hooks the Idle event. The first Idle
 * asks any server still listening on either pipe name to shut down, waits briefly, and then starts
 * both named-pipe listeners plus the automation pipe through AutomationLoader. The two listeners
 * share one CommandRouter. The PELVOVEL_C3D and PELVOVEL_C3D_STOP commands run the same start and
 * stop paths by hand, and Terminate stops everything silently.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(App.SweptPath.AutomationPlugin))]
[assembly: CommandClass(typeof(App.SweptPath.AutomationPlugin))]

namespace App.SweptPath
{
    public sealed class AutomationPlugin : IExtensionApplication
    {
        public const string MainPipeName = "JalraRel_C3D";
        public const string SheetPipeName = "JalraRel_C3D_Sheet";

        /// <summary>
        /// One router instance handles requests from both listeners.
        /// </summary>
        private static readonly CommandRouter _router = new CommandRouter();
        private static PipeListener _alignmentServer;
        private static PipeListener _sheetServer;
        /// <summary>
        /// True while OnIdle is subscribed; whichever of OnIdle or CoreStart runs first unhooks it,
        /// so the automatic start does not repeat.
        /// </summary>
        private static bool _idleArmed;

        public void Initialize()
        {
            PipeListener.WriteLog($"UnifiedMcpPlugin.Initialize() v={VersionInfo.PluginVersion}");
            VersionInfo.HostVersion = DetectProductYear();
            if (VersionInfo.IsVersionMismatch)
            {
                PipeListener.WriteLog($"VERSION MISMATCH: this DLL was compiled for AutoCAD/Civil 3D {VersionInfo.BaseProductYear} " +
                    $"but is running inside {VersionInfo.HostVersion}. Real commands WILL fail. Rebuild with " +
                    $"-p:ProductYear={VersionInfo.HostVersion} and redeploy into the {VersionInfo.HostVersion} folder.");
            }
            try
            {
                // Starting the pipes is deferred to the first Idle event rather than done inside
                // Initialize.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _idleArmed = true;
            }
            catch (System.Exception ex)
            {
                PipeListener.WriteLog("Idle hook failed: " + ex.Message);
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage(
                $"\nJalraRel MCP v{VersionInfo.PluginVersion} loaded.\n" +
                $"Pipes auto-start on idle. Manual restart: PELVOVEL_C3D\n" +
                $"Log: {PipeListener.LogPath}\n");
        }

        private static string DetectProductYear()
        {
            try
            {
                Version v = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
                // Maps the host's major.minor version to a product year, for example 25.1 gives
                // "2026". Any other version yields an "unknown (...)" string, which
                // IsVersionMismatch never reports as a mismatch.
                if (v.Major == 24 && v.Minor == 3) return "2024";
                if (v.Major == 25 && v.Minor == 0) return "2025";
                if (v.Major == 25 && v.Minor == 1) return "2026";
                return $"unknown ({v})";
            }
            catch (System.Exception ex)
            {
                return "unknown (read failed: " + ex.Message + ")";
            }
        }

        public void Terminate()
        {
            CoreStop(silent: true);
        }

        public static void StopPipesSilently()
        {
            CoreStop(silent: true);
        }

        // ---- Idle: ensure pipes are alive ------------------------------------
        private static void OnIdle(object sender, EventArgs e)
        {
            if (!_idleArmed) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                _idleArmed = false;
            }
            catch { }

            // A listener left by an earlier load on the same names is asked to shut down first,
            // and the 400 ms pause gives it time to release the names before new listeners take
            // them.
            RequestPreviousServerShutdown(MainPipeName);
            RequestPreviousServerShutdown(SheetPipeName);
            System.Threading.Thread.Sleep(400);

            CoreStart(silent: false);
        }

        /// <summary>
        /// Connects with a 300 ms timeout and reads and discards any first message the listener
        /// sends. It then writes the __shutdown__ action and reads one reply. Setting ReadTimeout
        /// can throw on a pipe stream, so that and both reads may fail silently; a failed connect
        /// means nothing is listening.
        /// </summary>
        private static void RequestPreviousServerShutdown(string pipeName)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName,
                    PipeDirection.InOut, PipeOptions.None))
                {
                    client.Connect(300);
                    try { client.ReadTimeout = 500; } catch { }
                    try { PipeFraming.ReadMessage(client); } catch { }
                    PipeFraming.WriteMessage(client, "{\"action\":\"__shutdown__\"}");
                    try { PipeFraming.ReadMessage(client); } catch { }
                    PipeListener.WriteLog($"Sent __shutdown__ to previous server on {pipeName}");
                }
            }
            catch
            {
                // No listener yet (normal on first load).
            }
        }

        // ---- Commands ------------------------------------------------------
        [CommandMethod("PELVOVEL_C3D", CommandFlags.Modal)]
        public static void RunStartCommand()
        {
            CoreStart(silent: false);
        }

        [CommandMethod("PELVOVEL_C3D_STOP", CommandFlags.Modal)]
        public static void RunStopCommand()
        {
            CoreStop(silent: false);
        }

        // ---- Core start/stop -----------------------------------------------
        private static void CoreStart(bool silent)
        {
            // A manual start before the first Idle unhooks the automatic one, so the pipes are not
            // restarted a second time afterwards.
            if (_idleArmed)
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                }
                catch { }
                _idleArmed = false;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            // The host form is created on this thread before the listeners start. force:true
            // disposes any existing listener and builds a fresh one.
            MainThreadHost.EnsureHostForm();
            StartMcpServer(force: true);
            StartSheetServer(force: true);

            // The automation pipe is started even in silent mode; only the status output is
            // skipped.
            string profilesLine = AutomationLoader.EnsurePipeStarted(doc);
            if (silent) return;

            ed?.WriteMessage($"\nJalraRel v{VersionInfo.PluginVersion}\n");
            // A listener shows UP only if it exists and reports running, so a null listener shows
            // FAIL.
            ed?.WriteMessage($"  {(_alignmentServer?.IsRunning() == true ? "UP" : "FAIL")}  \\\\.\\pipe\\{MainPipeName}\n");
            ed?.WriteMessage($"  {(_sheetServer?.IsRunning() == true ? "UP" : "FAIL")}  \\\\.\\pipe\\{SheetPipeName}\n");
            ed?.WriteMessage($"  {profilesLine}\n");
            ed?.WriteMessage("  Commands: PELVOVEL_C3D | PELVOVEL_C3D_STOP\n");
        }

        private static void StartMcpServer(bool force = false)
        {
            // Without force, a listener that reports running is left alone.
            if (!force && _alignmentServer?.IsRunning() == true) return;

            _alignmentServer?.Dispose();
            _alignmentServer = new PipeListener(MainPipeName, "C3D-Unified-MCP", _router.Route);
            _alignmentServer.Start();
            PipeListener.WriteLog("Main pipe listener (re)started");
        }

        private static void StartSheetServer(bool force = false)
        {
            if (!force && _sheetServer?.IsRunning() == true) return;

            _sheetServer?.Dispose();
            _sheetServer = new PipeListener(SheetPipeName, "C3D-Sheet-MCP", _router.Route);
            _sheetServer.Start();
            PipeListener.WriteLog("Sheet pipe listener (re)started");
        }

        private static void CoreStop(bool silent)
        {
            // The editor is captured before teardown; listeners are disposed and nulled, then the
            // automation pipes are stopped and the host form disposed.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            _alignmentServer?.Dispose();
            _alignmentServer = null;
            _sheetServer?.Dispose();
            _sheetServer = null;
            AutomationLoader.StopProfilePipes();
            MainThreadHost.DisposeHostForm();
            if (!silent) ed?.WriteMessage("\nJalraRel — all pipes stopped.\n");
        }
    }
}
