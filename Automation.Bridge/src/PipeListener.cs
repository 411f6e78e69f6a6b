/*
 * Runs a named-pipe server on a background thread that serves clients one after another, with many
 * requests per connection. ListenLoop creates the pipe with retries, waits for a client,
 * pre-creates the next instance and passes the connection to HandleClient. Stop cancels and makes
 * a throwaway connection to release the blocked wait. HandleClient sends the ready message and
 * checks the sessionToken of each non-ping request. Dispatch then runs the handler on the UI
 * thread with the active document locked, while pings run directly on the pipe thread. A
 * size-capped log with one backup records events.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Automation.Bridge {
    internal sealed class PipeListener : IDisposable {
        /// <summary>
        /// Resolved once at type load: the JALRAREL_C3D_LOG variable if it is set and not blank,
        /// otherwise UnifiedMcpPipe.log in a logs folder under local application data.
        /// </summary>
        public static readonly string LogPath = ResolveLogPath();
        /// <summary>
        /// 8,388,608 bytes is 8 MiB; a larger log is rotated before the next line is written.
        /// </summary>
        private const long MaxLogBytes = 8388608L;
        /// <summary>
        /// Both flags are read once when the type loads, so changing the variables later has no
        /// effect within the running process.
        /// </summary>
        private static readonly bool verbose = EnvFlag("JALRAREL_C3D_LOG_VERBOSE");
        private static readonly bool timing = EnvFlag("JALRAREL_C3D_TIMING");
        /// <summary>
        /// -1 is the library's value for the largest allowed number of server instances, which lets
        /// CreateServer make the next instance while the current one is still connected.
        /// </summary>
        private const int MaxInstances = -1;
        private readonly string pipeName;
        private readonly string threadName;
        private readonly Func<string, string> handler;
        private CancellationTokenSource? cancellation;
        private Thread? thread;
        /// <summary>
        /// Volatile because the listener thread writes it while Start, Stop and IsListening read it
        /// from other threads.
        /// </summary>
        private volatile bool listening;
        public PipeListener(string pipeName, string threadName, Func<string, string> handler) {
            this.pipeName = pipeName;
            this.threadName = threadName;
            this.handler = handler;
        }
        public string PipePath {
            get {
                return @"\\.\pipe\" + pipeName;
            }
        }
        public bool IsListening {
            get {
                // True only while the flag is set and the thread is alive, so a thread that died
                // without clearing the flag reads as not listening.
                return listening ? (thread?.IsAlive ?? default(bool)) : default(bool);
            }
        }
        private static bool EnvFlag(string name) {
            string value = Environment.GetEnvironmentVariable(name);
            // Unset or empty gives false, and "0" gives false; any other value, even "false" or
            // "no", gives true.
            if (!string.IsNullOrEmpty(value)) {
                return value != "0";
            } else {
                return default(bool);
            }
        }
        private static string ResolveLogPath() {
            string path = Environment.GetEnvironmentVariable("JALRAREL_C3D_LOG");
            if (!string.IsNullOrWhiteSpace(path)) {
                return path;
            } else {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "logs", "UnifiedMcpPipe.log");
            }
        }
        /// <summary>
        /// Never throws: every failure, including rotation and the append itself, is swallowed.
        /// Rotation keeps one backup: above 8 MiB the old .1 file is deleted and the current log is
        /// renamed to it, and a failed delete or move is ignored so the append still runs.
        /// </summary>
        public static void AppendLog(string message) {
            try {
                string dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir)) {
                    Directory.CreateDirectory(dir);
                }
                var info = new FileInfo(LogPath);
                if (info.Exists && info.Length > MaxLogBytes) {
                    string backup = LogPath + ".1";
                    try {
                        File.Delete(backup);
                    } catch {
                    }
                    try {
                        File.Move(LogPath, backup);
                    } catch {
                    }
                }
                // Each line gets a local-time stamp to the millisecond and a CRLF ending.
                File.AppendAllText(LogPath, string.Format("[{0:HH:mm:ss.fff}] {1}\r\n", System.DateTime.Now, message));
            } catch {
            }
        }
        private static void LogVerbose(string message) {
            if (verbose) {
                AppendLog(message);
            }
        }
        public void Start() {
            // Calling Start on a running listener does nothing.
            if (this.IsListening) {
                return;
            }
            cancellation = new CancellationTokenSource();
            thread = new Thread(ListenLoop) { IsBackground = true, Name = threadName };
            thread.Start();
            AppendLog(threadName + ": Start() thread launched for " + pipeName);
        }
        public void Stop() {
            listening = false;
            // Cancelling alone does not end a blocked WaitForConnection, so WakeListener connects
            // once to release it; the loop then sees the cancelled token and breaks.
            cancellation?.Cancel();
            WakeListener();
            // The join waits at most 3 seconds, and the references are cleared even if the thread
            // is still running.
            thread?.Join(TimeSpan.FromSeconds(3.0));
            thread = null;
            cancellation = null;
        }
        private void WakeListener() {
            try {
                using (var namedPipeClientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) {
                    // Waits at most 100 ms; if no server is there to accept, the failure is
                    // ignored.
                    namedPipeClientStream.Connect(100);
                }
            } catch {
            }
        }
        private NamedPipeServerStream CreateServer() {
            // Synchronous byte-mode pipe with 64 KiB input and output buffers.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536);
        }
        private void ListenLoop() {
            listening = true;
            // Start sets cancellation before it starts the thread, so the value is non-null here.
            CancellationToken token = cancellation!.Token;
            AppendLog(threadName + ": ListenLoop started on " + pipeName + " " + string.Format("(instances={0}, verbose={1}, timing={2})", MaxInstances, verbose, timing));
            NamedPipeServerStream? server = null;
            try {
                // A pipe left by a previous listener may still hold the name. The loop makes 10
                // tries spaced 500 ms apart (about 5 s) before it gives up. A cancelled token ends
                // the tries at once instead of retrying.
                for (int attempt = 0; attempt < 10; attempt++) {
                    try {
                        server = this.CreateServer();
                        break;
                    } catch (IOException) when (!token.IsCancellationRequested) {
                        AppendLog(string.Format("{0}: CreateServer attempt {1} failed (pipe busy) — retrying in 500ms", threadName, attempt + 1));
                        Thread.Sleep(500);
                    } catch (IOException) {
                        break;
                    }
                }
                if (server == null) {
                    AppendLog(threadName + ": Could not create server after retries — giving up");
                    return;
                } else {
                    while (!token.IsCancellationRequested) {
                        // The instance in use is taken out of server, so the code below can tell
                        // whether a next instance was made during this pass.
                        NamedPipeServerStream current = server!;
                        server = null;
                        try {
                            LogVerbose(threadName + ": waiting for connection on " + pipeName + "...");
                            current.WaitForConnection();
                            // The connection that released the wait may be Stop's wake-up call;
                            // with cancellation requested, the loop ends without handling it.
                            if (token.IsCancellationRequested) {
                                break;
                            }
                            try {
                                // Creating the next instance before serving this client keeps the
                                // pipe name open, so a new client can connect meanwhile and is
                                // accepted on the next pass. A failure here is only logged and
                                // handled by the re-arm step after the client is done.
                                server = this.CreateServer();
                            } catch (Exception ex) {
                                AppendLog(threadName + ": pre-create failed: " + ex.Message);
                            }
                            LogVerbose(threadName + ": client connected on " + pipeName);
                            this.HandleClient(current);
                        } catch (Exception ex2) when (!token.IsCancellationRequested) {
                            // Errors while running are logged and followed by a 250 ms pause; the
                            // finally block still tears the connection down.
                            AppendLog(threadName + ": ERROR " + pipeName + ": " + ex2.Message);
                            Thread.Sleep(250);
                        } finally {
                            // Every pass disconnects and disposes the instance it used, whatever
                            // happened while serving.
                            try {
                                if (current.IsConnected) {
                                    current.Disconnect();
                                }
                            } catch {
                            }
                            try {
                                current.Dispose();
                            } catch {
                            }
                        }
                        // Re-arms when the pre-create failed or an error came before it; if this
                        // also fails, it is logged and followed by a 250 ms pause.
                        if (server == null && !token.IsCancellationRequested) {
                            try {
                                server = this.CreateServer();
                            } catch (Exception ex3) {
                                AppendLog(threadName + ": re-arm failed: " + ex3.Message);
                                Thread.Sleep(250);
                            }
                        }
                    }
                }
            } finally {
                try {
                    // Disposes a pre-created instance that no client used.
                    server?.Dispose();
                } catch {
                }
            }
            listening = false;
            AppendLog(threadName + ": ListenLoop exited for " + pipeName);
        }
        private static bool IsPing(string request) {
            try {
                // Case-insensitive, so "PING" counts; unparseable text is not a ping.
                return string.Equals(JsonArgs.GetString(JObject.Parse(request), "action"), "ping", StringComparison.OrdinalIgnoreCase);
            } catch {
                return default(bool);
            }
        }
        /// <summary>
        /// First tries the file under local application data, which is decrypted with DPAPI for the
        /// current user; if decryption fails, its raw text is accepted only when it is exactly 64
        /// hex digits. Without that file, a plain-text file in the temp folder is read and trimmed
        /// with no format check. Any read error gives null.
        /// </summary>
        private static string? ReadSessionToken() {
            try {
                string tokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "pipe-session.tmp");
                string legacyPath;
                if (File.Exists(tokenPath)) {
                    byte[] raw = File.ReadAllBytes(tokenPath);
                    try {
                        byte[] plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                        return Encoding.UTF8.GetString(plain).Trim();
                    } catch (CryptographicException) {
                        string candidate = Encoding.UTF8.GetString(raw).Trim();
                        if (candidate.Length == 64 && IsHex(candidate)) {
                            return candidate;
                        }
                        return null;
                    }
                }
                legacyPath = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                if (!File.Exists(legacyPath)) {
                    return null;
                }
                return File.ReadAllText(legacyPath).Trim();
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Accepts ASCII hex digits only: "3fA0" passes and "3g" fails at the second character. An
        /// empty string passes, but the 64-character check before the call rules it out.
        /// </summary>
        private static bool IsHex(string value) {
            string text = value;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) {
                    return default(bool);
                }
            }
            return true;
        }
        private void HandleClient(NamedPipeServerStream stream) {
            try {
                // The ready message goes out before any request is read.
                PipeMessenger.WriteMessage(stream, PipeMessenger.ReadyMessage());
                LogVerbose(threadName + ": ready handshake sent");
                // The token is read once per connection, so a new token file takes effect on the
                // next connection; the dev flag is also read here instead of being cached at type
                // load.
                string? expectedToken = ReadSessionToken();
                bool devMode = EnvFlag("JALRAREL_PIPE_DEV");
                int requestCount = 0;
                // A connection carries any number of requests and ends on end of stream, an empty
                // message, a rejected token or an error.
                while (stream.IsConnected) {
                    Stopwatch? stopwatch = (timing ? Stopwatch.StartNew() : null);
                    string request;
                    try {
                        request = PipeMessenger.ReadMessage(stream);
                    } catch (EndOfStreamException) {
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(request)) {
                        break;
                    }
                    requestCount++;
                    LogVerbose(string.Format("{0}: request received ({1} chars)", threadName, request.Length));
                    // Timing starts before the read, so readMs includes the time spent waiting for
                    // the client's message.
                    long readMs = stopwatch?.ElapsedMilliseconds ?? 0;
                    // Pings skip the token check. A request without a sessionToken, or one that
                    // fails to parse, has a null token and fails the match whenever a token file
                    // exists.
                    if (!IsPing(request)) {
                        string? sessionToken = null;
                        try {
                            sessionToken = JsonArgs.GetString(JObject.Parse(request), "sessionToken");
                        } catch {
                        }
                        if (expectedToken != null) {
                            if (!string.Equals(sessionToken, expectedToken, StringComparison.Ordinal)) {
                                AppendLog(string.Format("{0}: rejected req#{1} — sessionToken mismatch", threadName, requestCount));
                                // A rejection sends no reply; leaving the loop ends the
                                // connection, and ListenLoop then disconnects it.
                                break;
                            }
                        } else if (!devMode) {
                            AppendLog(string.Format("{0}: rejected req#{1} — pipe-session.tmp missing (set JALRAREL_PIPE_DEV=1 to bypass)", threadName, requestCount));
                            break;
                        }
                    }
                    string response = Dispatch(request);
                    long dispatchMs = stopwatch?.ElapsedMilliseconds ?? 0;
                    PipeMessenger.WriteMessage(stream, response);
                    LogVerbose(threadName + ": response sent");
                    if (stopwatch != null) {
                        // The figures are differences of one stopwatch: with readMs 2, dispatchMs
                        // 50 and a total of 53, the line shows read=2ms dispatch=48ms write=3ms
                        // total=53ms.
                        AppendLog(string.Format("{0}: TIMING req#{1} ", threadName, requestCount) + string.Format("read={0}ms dispatch={1}ms ", readMs, dispatchMs - readMs) + string.Format("write={0}ms ", stopwatch.ElapsedMilliseconds - dispatchMs) + string.Format("total={0}ms ", stopwatch.ElapsedMilliseconds) + "action=" + ActionOf(request));
                    }
                }
            } catch (Exception ex) {
                // After logging, it tries to send the message as a final error reply, ignores a
                // failed write, and ends the connection.
                AppendLog(threadName + ": HandleClient error: " + ex.Message);
                try {
                    PipeMessenger.WriteMessage(stream, JsonArgs.Error(ex.Message, null));
                } catch {
                }
            }
        }
        private string Dispatch(string request) {
            // Pings run on the pipe thread, so they are answered with no open drawing and without
            // waiting for the UI thread.
            if (IsPing(request)) {
                return handler(request);
            }
            // Other requests run on the UI thread with the active document locked for the whole
            // handler call; with no active document, an error reply is returned instead.
            return UiThreadHost.RunOnUiThread(() => {
                Autodesk.AutoCAD.ApplicationServices.Document mdiActiveDocument = CadApp.DocumentManager.MdiActiveDocument;
                if (mdiActiveDocument == null) {
                    return JsonArgs.Error("No active Civil 3D drawing.", null);
                }
                using (mdiActiveDocument.LockDocument()) {
                    return this.handler(request);
                }
            });
        }
        private static string ActionOf(string request) {
            try {
                // Used only for the timing line; gives "?" when the action is missing or the text
                // is not JSON.
                return JsonArgs.GetString(JObject.Parse(request), "action") ?? "?";
            } catch {
                return "?";
            }
        }
        public void Dispose() {
            this.Stop();
        }
    }
}
