/*
 * Runs a background listen thread that serves one named-pipe client at a time. For each client it
 * sends a ready frame, reads one request frame and checks a session token unless the request is a
 * ping. It then answers with one response frame unless the request was rejected. Pings are
 * answered locally with version details; all other requests go through MainThreadHost to the
 * reflected handler. The loop ends when cancelled or when PipeGeneration moves past the generation
 * it was started with. AppendLog is the log shared across Support.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Support
{
    /// <summary>
    /// Reusable named-pipe server. Answers ping handshakes and forwards other requests to
    /// JalraRel.Navisworks.Handler.dll:HandlerEntry.Handle.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        /// <summary>
        /// The log is written to the user's desktop; write errors are swallowed so logging never
        /// breaks a request.
        /// </summary>
        public static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "JalraRel_NavisworksMcp.log");
        private const string NavisworksRelease = "2026";
        private readonly string _pipeName;
        private readonly string _label;
        private CancellationTokenSource _cts;
        private Thread _thread;
        private volatile bool _running;
        /// <summary>
        /// The generation this server's loop was started for; the loop stops once PipeGeneration
        /// differs.
        /// </summary>
        private long _expectedGeneration;

        public PipeServer(string pipeName, string label)
        {
            _pipeName = pipeName;
            _label = label;
        }

        public string GetPipePath() => @"\\.\pipe\" + _pipeName;
        /// <summary>
        /// True only after the loop has set _running and while its thread is still alive.
        /// </summary>
        public bool IsListening() => _running && (_thread?.IsAlive == true);

        public static void AppendLog(string message)
        {
            try
            {
                File.AppendAllText(LogFilePath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {message}\r\n");
            }
            catch { }
        }

        public void Restart(long expectedGeneration)
        {
            // A repeat call for the same generation while listening is a no-op instead of a
            // restart.
            if (IsListening() && _expectedGeneration == expectedGeneration)
                return;

            // Stop runs first because it clears _thread and _cts, which are then replaced for the
            // new loop.
            Stop();
            _expectedGeneration = expectedGeneration;
            _cts = new CancellationTokenSource();
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = _label };
            _thread.Start();
            AppendLog($"{_label}: Start() thread launched for {_pipeName}");
        }

        public void Stop()
        {
            _running = false;
            _cts?.Cancel();
            // Cancelling also disposes the pipe a waiting loop listens on, so the join need not time out.
            _thread?.Join(TimeSpan.FromSeconds(3));
            _thread = null;
            _cts = null;
        }

        private void ListenLoop()
        {
            // Set by the loop itself, so IsListening stays false until the thread has actually
            // started.
            _running = true;
            var ct = _cts.Token;
            AppendLog($"{_label}: ListenLoop started on {_pipeName}");
            while (!ct.IsCancellationRequested && PipeGeneration.GetGeneration() == _expectedGeneration)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Allows up to 4 server instances of this name, with 64 KiB (64 << 10 = 65536
                    // bytes) in and out buffers.
                    pipe = new NamedPipeServerStream(
                        _pipeName, PipeDirection.InOut, 4,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 << 10, 64 << 10);
                    AppendLog($"{_label}: waiting for connection on {_pipeName}...");
                    // Through this registration, cancelling disposes the pipe and ends the wait;
                    // the registration is dropped once a client connects.
                    using (ct.Register(pipe.Dispose))
                        pipe.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
                    if (ct.IsCancellationRequested) break;
                    AppendLog($"{_label}: client connected on {_pipeName}");
                    // Clients are served inline, so a second client waits until this exchange
                    // ends.
                    HandleClient(pipe);
                } 
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Exceptions raised during cancellation end the loop quietly.
                    break;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    AppendLog($"{_label}: ERROR {_pipeName}: {ex.Message}");
                    // Other errors are logged and retried after half a second, so a recurring
                    // failure doesn't spin the loop.
                    Thread.Sleep(500);
                }
                finally
                {
                    // Each connection carries a single request, so the pipe is disconnected and
                    // disposed before the next wait.
                    try { pipe?.Disconnect(); } catch { }
                    try { pipe?.Dispose(); } catch { }
                }
            }
            // Only the thread still registered as current clears _running, so an older loop
            // exiting after a restart doesn't mark the new one as stopped.
            if (_thread == Thread.CurrentThread) _running = false;
            AppendLog($"{_label}: ListenLoop exited for {_pipeName}");
        }

        #region Auth

        private static bool IsDevModeEnabled(string variableName)
        {
            var devEnv = Environment.GetEnvironmentVariable(variableName);
            // An unset, empty or "0" value disables dev mode; "1" or any other text enables it.
            return !string.IsNullOrEmpty(devEnv) && devEnv != "0";
        }

        private static string LoadSessionToken()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The session file under local app data is checked first; if it is absent, a
                // plain-text token file in the temp folder is used instead.
                var sessionPath = Path.Combine(appData, "JalraRel", "pipe-session.tmp");

                if (!File.Exists(sessionPath))
                {
                    var tempPath = Path.Combine(Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                    if (File.Exists(tempPath))
                        return File.ReadAllText(tempPath).Trim();
                    return null;
                }

                var encrypted = File.ReadAllBytes(sessionPath);
                try
                {
                    // Decrypted with DPAPI under the current user's scope.
                    var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted).Trim();
                }
                catch (CryptographicException)
                {
                    // Contents that can't be decrypted are accepted only as a raw 64-character hex
                    // token; anything else yields null.
                    var token = Encoding.UTF8.GetString(encrypted).Trim();
                    if (token.Length == 64 && IsHexOnly(token))
                        return token;
                    return null;
                }
            }
            catch { return null; }
        }

        private static bool IsHexOnly(string s)
        {
            foreach (var c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        #endregion

        #region Per-Client

        private static bool IsPingRequest(string msg)
        {
            try
            {
                var jo = Newtonsoft.Json.Linq.JObject.Parse(msg);
                var action = JsonHelper.GetStringProperty(jo, "action");
                return string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void HandleClient(NamedPipeServerStream pipe)
        {
            try
            {
                // The ready frame goes out before any read, telling the client the server end is
                // attached.
                FrameIO.WriteFrame(pipe, FrameIO.ReadyMessage());
                AppendLog($"{_label}: ready handshake sent");

                var msg = FrameIO.ReadFrame(pipe);
                // An empty frame means the client closed without sending a request.
                if (string.IsNullOrWhiteSpace(msg)) return;
                AppendLog($"{_label}: request received ({msg.Length} chars)");

                // Pings skip authentication, so a client can probe liveness without a token.
                if (!IsPingRequest(msg))
                {
                    var expectedToken = LoadSessionToken();
                    if (expectedToken != null)
                    {
                        string providedToken = null;
                        try
                        {
                            var jo = Newtonsoft.Json.Linq.JObject.Parse(msg);
                            providedToken = JsonHelper.GetStringProperty(jo, "sessionToken");
                        }
                        catch { }

                        // Requires an exact ordinal match; a missing or non-string sessionToken
                        // gives null and fails.
                        if (!string.Equals(providedToken, expectedToken, StringComparison.Ordinal))
                        {
                            AppendLog($"{_label}: rejected — sessionToken mismatch");
                            // A rejected request gets no response, and the loop then disconnects
                            // the pipe.
                            return;
                        }
                    }
                    else if (!IsDevModeEnabled("JALRAREL_PIPE_DEV"))
                    {
                        // With no token available, requests are refused unless the dev environment
                        // variable enables the bypass.
                        AppendLog($"{_label}: rejected — pipe-session.tmp missing (set JALRAREL_PIPE_DEV=1 to bypass)");
                        return;
                    }
                }

                string response;
                if (IsPingRequest(msg))
                {
                    response = JsonHelper.SerializeJson(new
                    {
                        success = true,
                        version = $"JalraRel Navisworks MCP v{VersionInfo.Version} is alive. Pipe: {GetPipePath()}",
                        pluginVersion = VersionInfo.Version,
                        navisworksVersion = NavisworksRelease
                    });
                }
                else
                {
                    response = MainThreadHost.HandleOnMainThread(msg);
                }

                FrameIO.WriteFrame(pipe, response);
                AppendLog($"{_label}: response sent");
            }
            catch (Exception ex)
            {
                AppendLog($"{_label}: HandleClient error: {ex.Message}");
                // Best-effort error reply; the client may already be gone, so a failed write is
                // ignored.
                try { FrameIO.WriteFrame(pipe, JsonHelper.BuildFailureJson(ex.Message)); } catch { }
            }
        }

        public void Dispose() => Stop();

        #endregion
    }
}
