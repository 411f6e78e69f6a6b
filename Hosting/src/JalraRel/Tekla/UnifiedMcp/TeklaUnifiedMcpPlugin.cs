/*
 * Starts and stops one process-wide named-pipe server. Run bumps the generation counter,
 * initializes the handler host and starts a PipeServer on MainPipeName with the new generation;
 * Stop disposes it. Errors are caught and logged to a temp file and through PipeServer.AppendLog.
 */
using System;
using System.IO;
using Hosting;

namespace JalraRel.Tekla.UnifiedMcp
{
    public sealed class TeklaUnifiedMcpPlugin
    {
        public const string MainPipeName = "JalraRel_Tekla";

        private static readonly object  _startupGate = new object();
        private static readonly string _startupLog   =
            Path.Combine(Path.GetTempPath(), "JalraRel_TeklaMcp_startup.log");
        private static PipeServer?      _teklaServer;
        private static bool             _started;

        public static void Run()
        {
            Log("Run() called.");
            lock (_startupGate)
            {
                // Returns early only if a prior Run succeeded and the server still listens; after
                // Stop the server is null, so a new one starts.
                if (_started && _teklaServer?.IsListening() == true)
                {
                    Log("Pipe already running — nothing to do.");
                    return;
                }
                _started = false;
            }
            try
            {
                GenerationCounter.BumpGeneration();
                HandlerHost.Initialize();

                _teklaServer = new PipeServer(MainPipeName, "Tekla-MCP");
                _teklaServer.Start(GenerationCounter.GetGeneration());

                string msg = $"JalraRel Tekla MCP v{VersionInfo.Current} started. Pipe: {_teklaServer.GetPipePath()}";
                PipeServer.AppendLog(msg);
                Log(msg);

                // Set only after a full successful start, so a failed Run leaves it false and the
                // next call retries.
                lock (_startupGate)
                    _started = true;
            }
            catch (Exception ex)
            {
                var msg = $"TeklaUnifiedMcpPlugin.Run FAILED: {ex}";
                PipeServer.AppendLog(msg);
                Log(msg);
            }
        }

        public static void Stop()
        {
            try
            {
                _teklaServer?.Dispose();
                _teklaServer = null;
                PipeServer.AppendLog("TeklaUnifiedMcpPlugin.Stop — pipe stopped.");
            }
            catch { }
        }

        private static void Log(string m)
        {
            // Logging failures are swallowed so they can never interrupt startup or shutdown.
            try { File.AppendAllText(_startupLog, $"[{DateTime.Now:HH:mm:ss.fff}] {m}\r\n"); }
            catch { }
        }
    }
}
