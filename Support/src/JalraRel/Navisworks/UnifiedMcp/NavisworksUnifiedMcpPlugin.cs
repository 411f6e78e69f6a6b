/*
 * Hosts the Navisworks side of a named-pipe bridge. When Navisworks loads the plugin, it captures
 * the loading thread's synchronization context, loads the handler through HandlerHost and starts a
 * PipeServer listen thread. On unload it stops that thread. The static constructor wires the
 * assembly resolver before any other member runs. Startup progress goes to a temp-folder log,
 * while pipe activity goes to PipeServer's log.
 */
using System;
using System.IO;
using Autodesk.Navisworks.Api.Plugins;
using Support;

namespace JalraRel.Navisworks.UnifiedMcp
{
    /// <summary>
    /// Navisworks EventWatcherPlugin that hosts a named pipe ("JalraRel_Navisworks")
    /// to receive JSON tool calls from an external UnifiedMcp client.
    /// </summary>
    [Plugin("JalraRel.Navisworks.UnifiedMcp", "PELVOVEL", DisplayName = "JalraRel Navisworks MCP")]
    public sealed class NavisworksUnifiedMcpPlugin : EventWatcherPlugin
    {
        public const string MainPipeName = "JalraRel_Navisworks";

        static NavisworksUnifiedMcpPlugin()
        {
            // Runs once per AppDomain, before OnLoaded, so later references to assemblies beside
            // the plugin or in its Dependencies folder can be resolved.
            AssemblyResolver.RegisterResolver();
            Log("Static constructor - assembly loaded.");
        }

        public override void OnLoaded()
        {
            Log("OnLoaded() called.");
            // Must run before StartPipe and on the thread Navisworks calls OnLoaded on, because
            // handler requests are later marshalled back to this captured context.
            MainThreadHost.CaptureUiContext();
            StartPipe();
        }

        /// <summary>
        /// Called by Navisworks before unloading the plugin or closing the application.
        /// Release our pipe thread so NW can shut down cleanly and detect the plugin state.
        /// </summary>
        public override void OnUnloading()
        {
            try
            {
                // Dispose calls Stop, which cancels the listen loop and waits up to three seconds
                // for its thread to end.
                _mainPipe?.Dispose();
                _mainPipe = null;
                PipeServer.AppendLog("NavisworksUnifiedMcpPlugin.OnUnloading — pipe stopped.");
            }
            catch { }
        }

        private static PipeServer _mainPipe;
        private static readonly object StartLockObj = new object();
        private static bool _started;
        private static readonly string StartupLogPath = Path.Combine(Path.GetTempPath(), "JalraRel_NavisworksMcp_startup.log");

        private static void StartPipe()
        {
            lock (StartLockObj)
            {
                if (_started && (_mainPipe?.IsListening() ?? false))
                {
                    Log("Pipe already running.");
                    return;
                }
            }

            try
            {
                // The generation is bumped first so that any older listen loop exits at its next
                // check, since each loop compares against the generation it was started with.
                PipeGeneration.Advance();
                HandlerHost.LoadHandler();
                _mainPipe = new PipeServer(MainPipeName, "Navisworks-MCP");
                _mainPipe.Restart(PipeGeneration.GetGeneration());
                var msg = "JalraRel Navisworks MCP v" + VersionInfo.Version + " started. Pipe: " + _mainPipe.GetPipePath();
                PipeServer.AppendLog(msg);
                Log(msg);

                // Set only after every step above succeeded, so a failed start leaves a later
                // StartPipe call free to try again.
                lock (StartLockObj) { _started = true; }
            }
            catch (Exception ex)
            {
                var err = $"NavisworksUnifiedMcpPlugin.StartPipe FAILED: {ex}";
                PipeServer.AppendLog(err);
                Log(err);
            }
        }

        private static void Log(string message)
        {
            try
            {
                File.AppendAllText(StartupLogPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {message}\r\n");
            }
            catch { }
        }
    }
}
