/*
 * Reads the pipe name from the RHINO_PIPE_NAME environment variable, falling back to a default,
 * loads the request handler, and then starts the named-pipe server on a background thread. The
 * static pipe server is created in OnLoad and disposed in OnShutdown. Any load failure is reported
 * back to Rhino and also written to the log file.
 */
using System;
using Rhino.PlugIns;
using RhinoMcp.Internal;

namespace JalraRel.RhinoMcp
{
    /// <summary>
    /// Minimal Rhino plug-in skeleton: loopback pipe, thread marshal, ping response.
    /// </summary>
    public sealed class RhinoMcpPlugin : PlugIn
    {
        /// <summary>
        /// Null until OnLoad succeeds and again after OnShutdown. It is static so that OnShutdown
        /// reaches the same server that OnLoad created.
        /// </summary>
        private static PipeServer pipeServer;

        private static RhinoMcpPlugin instance;

        /// <summary>
        /// Registers this plug-in as the singleton instance.
        /// </summary>
        public RhinoMcpPlugin()
        {
            // Set when Rhino constructs the plug-in, so it is available before OnLoad runs.
            Instance = this;
        }

        /// <summary>
        /// Singleton access.
        /// </summary>
        public static RhinoMcpPlugin Instance
        {
            get
            {
                return instance;
            }
            private set
            {
                instance = value;
            }
        }

        /// <summary>
        /// Loads the named-pipe responder.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                String pipeName = Environment.GetEnvironmentVariable("RHINO_PIPE_NAME") ?? "JalraRel_Rhino";
                // The handler is loaded before the pipe opens so that the first request can
                // already be served. If the handler is missing, Dispatch retries the load on every
                // request.
                HandlerHost.Initialize();
                pipeServer = new PipeServer(pipeName, "JalraRel-Rhino-Pipe");
                pipeServer.Start();
                PipeServer.Log("JalraRel Rhino MCP v" + BuildInfo.Version + " loaded. Pipe: " + pipeServer.GetPipePath());
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Rhino shows only the short message in its dialog, while the log gets the full
                // exception with its stack trace.
                errorMessage = "JalraRel Rhino MCP failed to load: " + ex.Message;
                PipeServer.Log(String.Format("FAILED to load: {0}", ex));
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        /// <summary>
        /// Tears down the loopback thread.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                // Dispose cancels the listen loop and waits up to 3 seconds for the thread. Errors
                // are swallowed so that the final log line is still written.
                pipeServer?.Dispose();
                pipeServer = null;
            }
            catch
            {
            }
            PipeServer.Log("RhinoMcpPlugin: shutdown.");
        }
    }
}
