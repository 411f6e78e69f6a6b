/*
 * Serves a named pipe on a background thread and hands each accepted connection to its own task,
 * so a slow request does not hold up the next listen. Each connection carries exactly one request:
 * the server writes the protocol token frame, reads one frame, checks the session token unless the
 * request is a metadata query, then answers metadata locally or passes the JSON to
 * ExternalRequestHandler.DispatchOnMainThread and writes back its reply. Start ties the listener
 * to a stamp value, and the loop keeps serving only while StartupStamp.ReadStamp returns that same
 * value. Stop cancels the token, which also ends a pending wait.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resources;

namespace Bridge
{
    /// <summary>用户级命名管道监听服务：接收 MCP 请求，经主线程间接执行 Revit API。</summary>
    internal sealed class PipeServer : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is first used, from the user's desktop folder and a name
        /// taken from StringTable. Log appends to this path directly and creates no folder for it.
        /// </summary>
        public static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringTable.GetString102());

        /// <summary>
        /// Used as the listener thread's name and as the prefix of every log line this instance
        /// writes.
        /// </summary>
        private readonly string _extraName;
        /// <summary>
        /// Replaced on each Start and nulled by Stop. Listen copies its Token on entry, so clearing
        /// the field does not affect a loop that is already running.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private Thread _listeningThread;
        /// <summary>
        /// Volatile because the listener thread writes it while callers read it through IsRunning
        /// from other threads.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// The stamp passed to Start. Listen compares it with the stamp file on every turn of its
        /// loop.
        /// </summary>
        private long _serverToken;

        public PipeServer(string mainPipeName, string extraName)
        {
            _mainPipeName = mainPipeName;
            _extraName = extraName;
        }

        public string PipeAddress
        {
            get { return StringTable.GetString78() + _mainPipeName; }
        }

        public bool IsRunning
        {
            // Both conditions are needed: a loop that ended on its own because the stamp changed
            // leaves a dead thread, so IsRunning reads false and a later Start launches a new one.
            get { return _running && _listeningThread?.IsAlive == true; }
        }

        public static void Log(string message)
        {
            // Every failure is swallowed, so logging never throws into the listener thread or a
            // worker task.
            try
            {
                string line = StringTable.GetString71() + DateTime.Now.ToString(StringTable.GetString72()) + StringTable.GetString73() + message + StringTable.GetString74();
                File.AppendAllText(LogFilePath, line);
            }
            catch { }
        }

        public void Start(long token)
        {
            // Restarting with the same stamp while running is a no-op; a new stamp forces a stop
            // and a new thread.
            if (IsRunning && _serverToken == token)
                return;

            // Stop runs even when nothing is running. It cancels and joins any earlier thread
            // before the fields are replaced, so two loops do not both create instances of the
            // same name.
            Stop();
            // This must be set before the thread starts, because Listen checks the stamp against
            // it at once.
            _serverToken = token;
            _cancellationToken = new CancellationTokenSource();
            _listeningThread = new Thread(Listen) { IsBackground = true, Name = _extraName };
            _listeningThread.Start();
            Log(_extraName + StringTable.GetString79() + _mainPipeName);
        }

        public void Dispose()
        {
            Stop();
        }

        public void Stop()
        {
            // Cleared first, so IsRunning reads false immediately, even while Join is still
            // waiting.
            _running = false;
            _cancellationToken?.Cancel();
            // Waits at most 3 s; cancellation also disposes the pipe a waiting thread listens on.
            _listeningThread?.Join(TimeSpan.FromSeconds(3));
            // The fields are cleared even if Join timed out. The old thread holds its own copy of
            // the already cancelled token, so it still leaves its loop.
            _listeningThread = null;
            _cancellationToken = null;
        }

        private void Listen()
        {
            _running = true;
            var cancellationToken = _cancellationToken.Token;
            Log(_extraName + StringTable.GetString80() + _mainPipeName);

            // The loop also exits once the stamp file no longer matches, so only one live Revit
            // instance keeps serving; an unreadable stamp reads as 0 and ends the loop.
            while (!cancellationToken.IsCancellationRequested && StartupStamp.ReadStamp() == _serverToken)
            {
                NamedPipeServerStream pipeServer = null;
                try
                {
                    // Allows up to 4 server instances so that clients handed off to worker tasks
                    // do not block the next listen.
                    pipeServer = new NamedPipeServerStream(
                        _mainPipeName,
                        PipeDirection.InOut,
                        4,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        65536,
                        65536);
                    Log(_extraName + StringTable.GetString81() + _mainPipeName + StringTable.GetString82());
                    // Disposing the registration once the wait returns means a later cancellation
                    // cannot dispose a pipe that has already been handed to a worker task.
                    using (cancellationToken.Register(pipeServer.Dispose))
                        pipeServer.WaitForConnectionAsync(cancellationToken).GetAwaiter().GetResult();
                    // A connection that arrives as Stop cancels is not served. pipeServer is still
                    // set, so the finally block disconnects and disposes it.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    Log(_extraName + StringTable.GetString83() + _mainPipeName);
                    // Ownership moves to the worker task; nulling the local keeps the finally
                    // block from disposing a pipe that is still in use.
                    var pipe = pipeServer;
                    pipeServer = null;
                    // The task is not awaited, so the loop goes straight back to creating the next
                    // instance. While four clients are still being served, that creation fails and
                    // goes through the logging catch and its back-off.
                    Task.Run(() =>
                    {
                        try
                        {
                            HandleClient(pipe);
                        }
                        catch (Exception ex)
                        {
                            Log(_extraName + StringTable.GetString104() + ex.Message);
                        }
                        finally
                        {
                            try
                            {
                                // Disconnect and Dispose each have their own try, so a failed
                                // Disconnect still lets the pipe be disposed.
                                pipe.Disconnect();
                            }
                            catch { }
                            try
                            {
                                pipe.Dispose();
                            }
                            catch { }
                        }
                    });
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    Log(_extraName + StringTable.GetString84() + _mainPipeName + StringTable.GetString85() + ex.Message);
                    // A back-off so that repeated pipe-creation failures, such as the name being
                    // held, do not spin the CPU.
                    Thread.Sleep(500);
                }
                finally
                {
                    try
                    {
                        // This acts only when the pipe was not handed off, for example when the
                        // wait failed or the loop is breaking after a cancelled connect.
                        pipeServer?.Disconnect();
                    }
                    catch { }
                    try
                    {
                        pipeServer?.Dispose();
                    }
                    catch { }
                }
            }

            // Only the thread that is still registered clears the flag. An old loop that outlived
            // a timed-out Join therefore cannot mark a newer listener as stopped.
            if (_listeningThread == Thread.CurrentThread) _running = false;
            Log(_extraName + StringTable.GetString86() + _mainPipeName);
        }

        private static bool IsEnvironmentFlagSet(string variableName)
        {
            string value = Environment.GetEnvironmentVariable(variableName);
            // A flag is on whenever the variable is non-empty and differs from one StringTable
            // value, so any other text turns it on.
            return !string.IsNullOrEmpty(value) && value != StringTable.GetString87();
        }

        /// <summary>
        /// Prefers a DPAPI-protected token file and falls back to plain text only if it is exactly
        /// 64 hex characters, then to a temp file. Any failure returns null.
        /// </summary>
        private static string ReadAuthToken()
        {
            try
            {
                string protectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString88(), StringTable.GetString89());
                // The AppData file wins whenever it exists. If it fails both decryption and the
                // hex check, the result is null and the temp file is never consulted.
                if (File.Exists(protectedPath))
                {
                    byte[] raw = File.ReadAllBytes(protectedPath);
                    try
                    {
                        byte[] plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                        // Decrypted content is only trimmed; it gets no length or hex check.
                        return Encoding.UTF8.GetString(plain).Trim();
                    }
                    catch (CryptographicException)
                    {
                        string text = Encoding.UTF8.GetString(raw).Trim();
                        // For example, 64 hex characters pass, while 63 characters or a single
                        // non-hex character give null.
                        if (text.Length == 64 && IsHexString(text))
                            return text;
                        return null;
                    }
                }
                string tempPath = Path.Combine(Path.GetTempPath(), StringTable.GetString90());
                if (File.Exists(tempPath))
                    return File.ReadAllText(tempPath).Trim();
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsHexString(string value)
        {
            foreach (char c in value)
            {
                // Both upper-case and lower-case hex digits are accepted.
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!isHex)
                    return false;
            }
            return true;
        }

        private static bool IsMetadataRequest(string requestJson)
        {
            try
            {
                // A parse failure counts as not metadata, so malformed input goes through the
                // token check.
                return string.Equals(JsonMessages.GetStringProperty(JObject.Parse(requestJson), StringTable.GetString49()), StringTable.GetString91(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>发送协议标识并读取请求；校验令牌后返回元数据或主线程执行结果。</summary>
        private void HandleClient(NamedPipeServerStream pipeServer)
        {
            // Each connection gets a single request and reply. After this method returns, the
            // worker task disconnects the pipe.
            try
            {
                // The protocol token is sent before reading, so the client can check it is talking
                // to this server.
                MessageFraming.WriteFrame(pipeServer, MessageFraming.GetProtocolToken());
                Log(_extraName + StringTable.GetString92());
                string requestJson = MessageFraming.ReadFrame(pipeServer);
                // An empty or whitespace request ends the connection without any reply.
                if (string.IsNullOrWhiteSpace(requestJson))
                    return;

                string resultJson;
                Log(_extraName + StringTable.GetString93() + requestJson.Length + StringTable.GetString94());
                // Metadata requests skip token checks so clients can discover the version before
                // they authenticate.
                if (!IsMetadataRequest(requestJson))
                {
                    // The token is read again for each connection, so a change to the token file
                    // applies to the next client.
                    string expectedToken = ReadAuthToken();
                    // If no token file exists, requests are refused unless the environment flag is
                    // set. A token mismatch closes the connection with no reply.
                    if (expectedToken != null)
                    {
                        string providedToken = null;
                        try
                        {
                            // A parse failure leaves providedToken null, which never matches a
                            // non-null expected token, so the request is dropped.
                            providedToken = JsonMessages.GetStringProperty(JObject.Parse(requestJson), StringTable.GetString95());
                        }
                        catch { }
                        if (!string.Equals(providedToken, expectedToken, StringComparison.Ordinal))
                        {
                            Log(_extraName + StringTable.GetString96());
                            return;
                        }
                    }
                    else if (!IsEnvironmentFlagSet(StringTable.GetString97()))
                    {
                        Log(_extraName + StringTable.GetString98());
                        return;
                    }
                }

                // The request is parsed a second time here, with the same outcome as the first
                // check.
                if (IsMetadataRequest(requestJson))
                {
                    resultJson = JsonMessages.SerializeJson(new
                    {
                        success = true,
                        pipeName = StringTable.GetString99() + PipeAddress,
                        supportedVersion = StringTable.GetString52(),
                        revitVersion = PluginInfo.RevitVersion,
                        versionMismatch = PluginInfo.IsVersionResolved
                    });
                }
                else
                {
                    // This blocks only this worker task until Revit's main thread replies or the
                    // dispatcher times out. Other connections continue on their own tasks.
                    resultJson = ExternalRequestHandler.DispatchOnMainThread(requestJson);
                }
                MessageFraming.WriteFrame(pipeServer, resultJson);
                Log(_extraName + StringTable.GetString100());
            }
            catch (Exception ex)
            {
                Log(_extraName + StringTable.GetString101() + ex.Message);
                try
                {
                    // Best effort: if the pipe is already broken, the error reply is dropped.
                    MessageFraming.WriteFrame(pipeServer, JsonMessages.SerializeRequest(ex.Message, null));
                }
                catch { }
            }
        }

        /// <summary>
        /// Assigned in the constructor. It is used as the pipe name, in PipeAddress and in log
        /// lines.
        /// </summary>
        private readonly string _mainPipeName;
    }
}
