/*
 * Serves one request per pipe connection. A background thread creates a named pipe, waits for a
 * client and sends the ready message, then reads one request. If the request is authorized,
 * ActionRouter.Route runs with the active document locked and the reply is written back. Each
 * connection gets a fresh pipe instance, which is disposed after the exchange, and the loop then
 * creates the next.
 */
#nullable enable
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Automation.Bridge {
    internal sealed class UnifiedPipeServer : IDisposable {
        public const string DefaultPipeName = "JalraRel_C3D";
        private readonly string pipeName;
        private readonly ActionRouter router;
        private CancellationTokenSource? cancellation;
        private Thread? thread;
        public UnifiedPipeServer(ActionRouter router, string? pipeName = null) {
            this.router = router;
            // The pipe name comes from the argument, then the C3D_PIPE_NAME variable, then
            // DefaultPipeName.
            this.pipeName = (pipeName ?? System.Environment.GetEnvironmentVariable("C3D_PIPE_NAME")) ?? DefaultPipeName;
        }
        public string PipePath {
            get {
                return @"\\.\pipe\" + pipeName;
            }
        }
        public void Start() {
            cancellation = new CancellationTokenSource();
            thread = new Thread(ListenLoop) { IsBackground = true, Name = "C3D-Unified-MCP" };
            thread.Start();
        }
        public void Stop() {
            cancellation?.Cancel();
            // Waits at most 3 seconds for the listener thread to finish.
            thread?.Join(TimeSpan.FromSeconds(3.0));
        }
        private void ListenLoop() {
            CancellationToken token = cancellation!.Token;
            while (!token.IsCancellationRequested) {
                try {
                    // A new server instance per connection; -1 is the library's value for the
                    // largest allowed number of instances.
                    using (var namedPipeServerStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
                        namedPipeServerStream.WaitForConnection();
                        HandleClient(namedPipeServerStream);
                    }
                } catch (Exception) when (!token.IsCancellationRequested) {
                    // An error while running is followed by a 500 ms pause before the next
                    // instance is created; once cancellation is requested, the filter no longer
                    // matches.
                    Thread.Sleep(500);
                }
            }
        }
        private void HandleClient(NamedPipeServerStream stream) {
            try {
                PipeMessenger.WriteMessage(stream, PipeMessenger.ReadyMessage());
                string request = PipeMessenger.ReadMessage(stream);
                // An empty request ends the connection without a reply.
                if (string.IsNullOrWhiteSpace(request)) {
                    return;
                }
                // An unauthorized request also ends the connection with no reply at all.
                if (!IsAuthorized(request)) {
                    return;
                }
                // The document is read and locked on the UI thread.
                string response = UiThreadHost.RunOnUiThread(() => {
                    Autodesk.AutoCAD.ApplicationServices.Document mdiActiveDocument = CadApp.DocumentManager.MdiActiveDocument;
                    if (mdiActiveDocument == null) {
                        return JsonArgs.Error("No active Civil 3D drawing.", null);
                    }
                    using (mdiActiveDocument.LockDocument()) {
                        return router.Route(request);
                    }
                });
                PipeMessenger.WriteMessage(stream, response);
            } catch (Exception ex) {
                // Tries to send the exception message as an error reply and ignores a failure to
                // write it, for example when the client has gone.
                try {
                    PipeMessenger.WriteMessage(stream, JsonArgs.Error(ex.Message, null));
                } catch {
                }
            }
        }
        /// <summary>
        /// Pings always pass. Otherwise the request must carry the exact token, or, when no token
        /// file exists, JALRAREL_PIPE_DEV must be set to something other than "0".
        /// </summary>
        private static bool IsAuthorized(string request) {
            string? action = null;
            string? sessionToken = null;
            try {
                // If parsing fails, action and sessionToken stay null, so an unparseable request
                // passes only through the dev-variable branch, and Route then answers it with a
                // parse error.
                JObject json = JObject.Parse(request);
                action = JsonArgs.GetString(json, "action");
                sessionToken = JsonArgs.GetString(json, "sessionToken");
            } catch {
            }
            if (string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            // The token file is read on every request, so a new token applies to the next request.
            string? expectedToken = ReadSessionToken();
            if (expectedToken != null) {
                return string.Equals(sessionToken, expectedToken, StringComparison.Ordinal);
            }
            string dev = Environment.GetEnvironmentVariable("JALRAREL_PIPE_DEV");
            return !string.IsNullOrEmpty(dev) && dev != "0";
        }
        /// <summary>
        /// Tries the DPAPI-protected file for the current user first, accepting its raw text after
        /// failed decryption only as exactly 64 hex digits. Otherwise it reads a temp-folder file
        /// as plain text with no format check. Any read error yields null.
        /// </summary>
        private static string? ReadSessionToken() {
            try {
                string tokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "pipe-session.tmp");
                if (File.Exists(tokenPath)) {
                    byte[] raw = File.ReadAllBytes(tokenPath);
                    try {
                        return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser)).Trim();
                    } catch (CryptographicException) {
                        string candidate = Encoding.UTF8.GetString(raw).Trim();
                        return candidate.Length == 64 && Array.TrueForAll(candidate.ToCharArray(), Uri.IsHexDigit) ? candidate : null;
                    }
                }
                string legacyPath = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                return File.Exists(legacyPath) ? File.ReadAllText(legacyPath).Trim() : null;
            } catch {
                return null;
            }
        }
        public void Dispose() {
            Stop();
        }
    }
}
