using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;

namespace App.SweptPath
{
    /// <summary>
    /// Generic NamedPipeServerStream listener. Owns a background thread that accepts
    /// client connections in a loop, forwards each request line to the injected
    /// dispatcher delegate, and writes the response line back.
    ///
    /// Robustness notes:
    ///  - WaitForConnection blocks indefinitely, so Stop() first calls a dummy
    ///    NamedPipeClientStream.Connect to unblock the server, then waits for the
    ///    background thread to finish.
    ///  - The per-client body is wrapped in try/catch so handler errors are reported
    ///    back to the client instead of escaping the listener thread.
    ///  - Unexpected errors are logged to a text file for post-mortem inspection.
    /// </summary>
    internal sealed class PipeListener : IDisposable
    {
        /// <summary>
        /// Bare pipe name; GetPipePath and PokePipe add the local-machine prefix themselves, so it
        /// must not already carry one.
        /// </summary>
        private readonly string pipeName;   // Named pipe name (no \\.\pipe\ prefix)
        private readonly string label;   // Label used in log lines and as the thread name
        private readonly Func<string, string> dispatcher; // Request dispatcher
        private CancellationTokenSource cancellation;
        private Thread listenThread;
        /// <summary>
        /// Volatile because Stop() clears it from the caller's thread while ListenLoop sets and
        /// clears it on the listener thread.
        /// </summary>
        private volatile bool running;

        public PipeListener(string pipeName, string label, Func<string, string> dispatcher)
        {
            this.pipeName = pipeName;
            this.label = label;
            this.dispatcher = dispatcher;
        }

        public string GetPipePath()
        {
            return "\\\\.\\pipe\\" + pipeName;
        }

        public bool IsRunning()
        {
            // A running flag alone is not enough: the loop can exit (for example after failed
            // create retries) before Stop() runs, so the thread must also be alive.
            if (running)
            {
                return listenThread?.IsAlive ?? false;
            }
            return false;
        }

        // File logging defaults ON so a silent AutoCAD crash still leaves a post-mortem
        // trail; per-line verbose tracing stays opt-in (JALRAREL_C3D_LOG_VERBOSE=1).
        // Crash-class messages (rejects, handler errors, stream faults) always log.
        private static bool IsEnvFlagSet(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // Any non-empty value other than "0" enables the flag, so "false" or "no" also turn it
            // on.
            return !string.IsNullOrEmpty(value) && value != "0";
        }

        /// <summary>
        /// Resolved once per process; changing JALRAREL_C3D_LOG after the type is loaded has no
        /// effect.
        /// </summary>
        public static readonly string LogPath = ResolveLogPath();
        
        private static string ResolveLogPath()
        {
            string envPath = Environment.GetEnvironmentVariable("JALRAREL_C3D_LOG");
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                return envPath;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "logs", "UnifiedMcpPipe.log");
        }

        private static readonly bool Verbose = IsEnvFlagSet("JALRAREL_C3D_LOG_VERBOSE");
        private static readonly bool Timing = IsEnvFlagSet("JALRAREL_C3D_TIMING");

        public static void WriteLog(string line)
        {
            try
            {
                string dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                FileInfo fileInfo = new FileInfo(LogPath);
                // Rotation keeps at most two files: once the current log passes 8 MB it replaces
                // the single ".1" backup, capping disk use near 16 MB.
                if (fileInfo.Exists && fileInfo.Length > 8388608)
                {
                    string rotated = LogPath + ".1";
                    try
                    {
                        // The backup is deleted first because File.Move fails if the target
                        // exists; each step swallows errors so a locked file never stops the
                        // append below.
                        File.Delete(rotated);
                    }
                    catch
                    {
                    }
                    try
                    {
                        File.Move(LogPath, rotated);
                    }
                    catch
                    {
                    }
                }
                // Any failure here is swallowed; logging must never throw into the listener or
                // AutoCAD.
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        private static void WriteVerbose(string line)
        {
            if (Verbose)
            {
                WriteLog(line);
            }
        }

        // 8 MB log rotation threshold
        private const long MaxLogBytes = 8388608L;

        /// <summary>
        /// -1 is the unlimited-instances value; CreateServer passes the same literal rather than
        /// this constant.
        /// </summary>
        private const int MaxServerInstances = -1;

        /// <summary>Start the background accept loop. Safe to call once per instance.</summary>
        public void Start()
        {
            // Guards against launching a second listen thread while the first is still alive.
            if (this.IsRunning())
            {
                return;
            }
            cancellation = new CancellationTokenSource();
            listenThread = new Thread(ListenLoop)
            {
                IsBackground = true,
                Name = label
            };
            listenThread.Start();
            WriteLog(label + ": Start() thread launched for " + pipeName);
        }

        /// <summary>
        /// Stop the listener and wait (bounded) for the background thread to exit. Sets a
        /// cancel flag, pokes the pipe with a throwaway client connect to unblock
        /// WaitForConnection, then Join with a 3s timeout.
        /// </summary>
        public void Stop()
        {
            // Cleared before cancelling so IsRunning reports false at once, even if the thread
            // takes up to the join timeout to finish.
            running = false;
            cancellation?.Cancel();
            // Unblock WaitForConnection with a no-op client connect.
            PokePipe();
            // Bounded wait: if a handler is still busy on the main thread the join gives up after
            // 3 s and the background thread is simply abandoned.
            listenThread?.Join(TimeSpan.FromSeconds(3.0));
            listenThread = null;
            cancellation = null;
        }

        private void PokePipe()
        {
            try
            {
                using (NamedPipeClientStream namedPipeClientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    // 100 ms timeout; if the pipe is already gone the connect throws and is
                    // ignored.
                    namedPipeClientStream.Connect(100);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Create one NamedPipeServerStream instance for our pipe.
        ///
        /// MaxNumberOfServerInstances = -1 (PIPE_UNLIMITED_INSTANCES), so a new instance
        /// can be armed while the previous one is still connected and a connecting
        /// client always finds a free server instance.
        /// </summary>
        private NamedPipeServerStream CreateServer()
        {
            // CurrentUserOnly rejects clients running as another user; both buffers are 64 KB.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly, 65536, 65536);
        }

        private void ListenLoop()
        {
            // Set here rather than in Start so IsRunning only turns true once the thread is
            // actually executing.
            running = true;
            CancellationToken token = cancellation.Token;
            WriteLog($"{label}: ListenLoop started on {pipeName} " + $"(instances={-1}, verbose={Verbose}, timing={Timing})");
            NamedPipeServerStream namedPipeServerStream = null;
            try
            {
                // Up to 10 attempts 500 ms apart (about 5 s) to cover a previous instance still
                // releasing the pipe; retrying stops once cancellation is requested.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        namedPipeServerStream = CreateServer();
                        break;
                    }
                    catch (IOException)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        WriteLog($"{label}: CreateServer attempt {i + 1} failed (pipe busy) — retrying in 500ms");
                        Thread.Sleep(500);
                    }
                }
                if (namedPipeServerStream == null)
                {
                    WriteLog(label + ": Could not create server after retries — giving up");
                    return;
                }
                while (!token.IsCancellationRequested)
                {
                    // Ownership moves to the local so the finally below disposes exactly the
                    // connected instance, and the outer finally only the next armed one.
                    NamedPipeServerStream namedPipeServerStream2 = namedPipeServerStream;
                    namedPipeServerStream = null;
                    try
                    {
                        WriteVerbose(label + ": waiting for connection on " + pipeName + "...");
                        // Stop() pokes the pipe with a throwaway client connect,
                        // which unblocks this wait.
                        namedPipeServerStream2.WaitForConnection();
                        // A poke from Stop() completes the wait too; the cancellation check keeps
                        // it from being served as a real client.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        try
                        {
                            // A fresh instance is armed before serving this client, so another
                            // client connecting meanwhile finds a listening server.
                            namedPipeServerStream = CreateServer();
                        }
                        catch (Exception ex)
                        {
                            WriteLog(label + ": pre-create failed: " + ex.Message);
                        }
                        WriteVerbose(label + ": client connected on " + pipeName);
                        HandleClient(namedPipeServerStream2);
                    }
                    catch (Exception ex2) when (!token.IsCancellationRequested)
                    {
                        WriteLog($"{label}: ERROR {pipeName}: {ex2.Message}");
                        // Short pause so a persistent fault does not spin the loop at full CPU.
                        Thread.Sleep(250);
                    }
                    finally
                    {
                        try
                        {
                            if (namedPipeServerStream2.IsConnected)
                            {
                                namedPipeServerStream2.Disconnect();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            namedPipeServerStream2.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    // Covers the case where pre-create failed or was skipped; without a re-armed
                    // instance the next iteration would have nothing to wait on.
                    if (namedPipeServerStream == null && !token.IsCancellationRequested)
                    {
                        try
                        {
                            namedPipeServerStream = CreateServer();
                        }
                        catch (Exception ex3)
                        {
                            WriteLog(label + ": re-arm failed: " + ex3.Message);
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    namedPipeServerStream?.Dispose();
                }
                catch
                {
                }
            }
            // Also reached by the early return after failed retries? No: that return skips this
            // line, leaving running unchanged until Stop().
            running = false;
            WriteLog(label + ": ListenLoop exited for " + pipeName);
        }

        /// <summary>
        /// True when the request is a "ping" action. These skip session-token validation
        /// (fast-path handshake) and acquire no AutoCAD locks.
        /// </summary>
        private static bool IsPing(string request)
        {
            try
            {
                string action = JsonArgs.GetString(JObject.Parse(request), "action");
                return string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the 64-char session token from the well-known on-disk session file
        /// written by the launcher. Returns null when the file is absent or
        /// unreadable.
        /// </summary>
        private static string ReadSessionToken()
        {
            try
            {
                string sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "pipe-session.tmp");
                if (File.Exists(sessionPath))
                {
                    byte[] bytes = File.ReadAllBytes(sessionPath);
                    try
                    {
                        // The session file is normally DPAPI-encrypted for the current user;
                        // decryption failure falls back to reading it as plain text.
                        byte[] inner = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        return System.Text.Encoding.UTF8.GetString(inner).Trim();
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        string raw = System.Text.Encoding.UTF8.GetString(bytes).Trim();
                        // The plain-text form is accepted only as exactly 64 hex characters;
                        // anything else counts as no token.
                        if (raw.Length == 64 && IsHex(raw))
                            return raw;
                        return null;
                    }
                }
                // Fallback: temp-dir location.
                string tmp = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                if (File.Exists(tmp))
                    return File.ReadAllText(tmp).Trim();
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Per-client request/response loop. Reads newline-delimited JSON requests
        /// until the client disconnects, dispatching each via <c>Dispatch</c>.
        /// </summary>
        private void HandleClient(NamedPipeServerStream stream)
        {
            try
            {
                // The ready handshake goes out before any token check, so every connecting client
                // receives it.
                PipeFraming.Write(stream, PipeFraming.Ready());
                WriteVerbose(label + ": ready handshake sent");
                // Read once per connection; a token rewritten mid-session is not picked up until
                // the client reconnects.
                string expectedToken = ReadSessionToken();
                bool devMode = IsEnvFlagSet("JALRAREL_PIPE_DEV");
                int reqNum = 0;
                while (stream.IsConnected)
                {
                    Stopwatch stopwatch = Timing ? Stopwatch.StartNew() : null;
                    string requestLine;
                    try
                    {
                        requestLine = PipeFraming.Read(stream);
                    }
                    catch (EndOfStreamException)
                    {
                        // Client disconnected cleanly — normal exit, not an error.
                        return;
                    }
                    // An empty or whitespace line ends the session without a reply.
                    if (string.IsNullOrWhiteSpace(requestLine))
                    {
                        return;
                    }
                    reqNum++;
                    WriteVerbose($"{label}: request received ({requestLine.Length} chars)");
                    long mark0 = stopwatch?.ElapsedMilliseconds ?? 0;
                    if (!IsPing(requestLine)) // ping skips token check (fast-path handshake)
                    {
                        string providedToken = null;
                        try { providedToken = JsonArgs.GetString(JObject.Parse(requestLine), "sessionToken"); }
                        catch { }
                        // With a token on disk, a missing or different sessionToken closes the
                        // connection; the comparison is ordinal and case-sensitive.
                        if (expectedToken != null)
                        {
                            if (!string.Equals(providedToken, expectedToken, StringComparison.Ordinal))
                            {
                                WriteLog($"{label}: rejected req#{reqNum} — sessionToken mismatch");
                                return;
                            }
                        }
                        else if (!devMode)
                        {
                            WriteLog($"{label}: rejected req#{reqNum} — pipe-session.tmp missing (set JALRAREL_PIPE_DEV=1 to bypass)");
                            return;
                        }
                    }
                    string responseLine = Dispatch(requestLine);
                    long mark1 = stopwatch?.ElapsedMilliseconds ?? 0;
                    PipeFraming.Write(stream, responseLine);
                    WriteVerbose(label + ": response sent");
                    if (stopwatch != null)
                    {
                        // Example: read finished at 2 ms, dispatch at 40 ms, write at 41 ms gives
                        // read=2 dispatch=38 write=1 total=41.
                        WriteLog($"{label}: TIMING req#{reqNum} " + $"read={mark0}ms dispatch={mark1 - mark0}ms " + $"write={stopwatch.ElapsedMilliseconds - mark1}ms " + $"total={stopwatch.ElapsedMilliseconds}ms " + $"action={TryGetAction(requestLine)}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(label + ": HandleClient error: " + ex.Message);
                try
                {
                    // Best-effort error reply; the stream may already be broken, so a second
                    // failure is ignored and the connection closes.
                    PipeFraming.Write(stream, JsonArgs.Error(ex.Message, null));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Router dispatch entry used by the pipe. Ping-only requests (handshake probe)
        /// bypass the document-lock marshal so the client gets an instant reply.
        /// All other actions are marshalled to the AutoCAD main thread via
        /// InvokeOnMainThread and run under a document lock.
        /// </summary>
        private string Dispatch(string request)
        {
            if (IsPing(request))
            {
                // Pings run on the listener thread with no document lock, so the dispatcher's ping
                // path must not touch the drawing.
                return this.dispatcher(request);
            }
            return MainThreadHost.InvokeOnMainThread(() =>
            {
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (mdiActiveDocument == null)
                {
                    return JsonArgs.Error("No active Civil 3D drawing.", null);
                }
                // The lock is held only for the dispatcher call and released before the response
                // is written back on the listener thread.
                using (mdiActiveDocument.LockDocument())
                {
                    return this.dispatcher(request);
                }
            });
        }

        /// <summary>
        /// Safe action name extractor for diagnostic logging. Never throws.
        /// </summary>
        private static string TryGetAction(string request)
        {
            try
            {
                return JsonArgs.GetString(JObject.Parse(request), "action") ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
