/*
 * Runs a named-pipe server on its own background thread and serves one exchange per connection: a
 * ready frame, one request frame, one response frame, then disconnect. Ping requests are answered
 * here; every other request goes to HandlerHost.InvokeHandler. GenerationCounter holds a
 * process-wide number, and a listen loop keeps running only while that number equals the
 * generation it was started with, so bumping it retires running loops after their current
 * connection. AppendLog writes timestamped lines to one log file on the desktop, which HandlerHost
 * uses as well.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Hosting
{
    internal static class VersionInfo
    {
        /// <summary>
        /// Reported in the ping reply, both in the text and in the count field.
        /// </summary>
        public const string Current = "1.0.0";
    }

    internal static class GenerationCounter
    {
        /// <summary>
        /// Read and incremented through Interlocked so the 64-bit value is never seen half-written
        /// across threads.
        /// </summary>
        private static long _generation;

        public static long GetGeneration() => Interlocked.Read(ref _generation);

        public static void BumpGeneration() => Interlocked.Increment(ref _generation);
    }

    // Low-level named-pipe server.
    internal sealed class PipeServer : IDisposable
    {
        public static readonly string logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "JalraRel_TeklaMcp.log");
        private readonly string _pipeName;
        private readonly string _label;

        private CancellationTokenSource? _cts;
        private Thread?                  _thread;
        private volatile bool            _listening;
        /// <summary>
        /// The generation this instance's loop compares against GenerationCounter.
        /// </summary>
        private long                     _generation;

        public PipeServer(string pipeName, string label)
        { _pipeName = pipeName; _label = label; }

        public string GetPipePath()   => @"\\.\pipe\" + _pipeName;
        /// <summary>
        /// Both are needed: _listening is set by the loop itself, so it reads false for a moment
        /// right after Start, and a dead thread can leave it stale.
        /// </summary>
        public bool   IsListening()   => _listening && (_thread?.IsAlive ?? false);

        /// <summary>
        /// Write errors are swallowed so logging can never make the caller fail.
        /// </summary>
        public static void AppendLog(string m)
        { try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {m}\r\n"); } catch { } }

        public void Start(long generation)
        {
            // Calling Start again for the same generation while listening does nothing; any other
            // call stops the old loop before launching a new one.
            if (IsListening() && _generation == generation) return;

            Stop();

            _generation = generation;
            _cts        = new CancellationTokenSource();
            _thread     = new Thread(ListenLoop) { IsBackground = true, Name = _label };
            _thread.Start();
            AppendLog($"{_label}: Start() thread launched for {_pipeName}");
        }

        public void Stop()
        {
            _listening = false;
            _cts?.Cancel();
            // Waits at most three seconds; the thread is a background thread, so one that has not
            // ended does not keep the process alive.
            _thread?.Join(TimeSpan.FromSeconds(3));
            _thread = null;
            _cts    = null;
        }

        private void ListenLoop()
        {
            _listening = true;
            var token  = _cts!.Token;
            AppendLog($"{_label}: ListenLoop started on {_pipeName}");

            // The generation check only runs between connections, since the wait below blocks
            // until a client arrives or cancellation fires.
            while (!token.IsCancellationRequested && GenerationCounter.GetGeneration() == _generation)
            {
                NamedPipeServerStream? pipe = null;
                try
                {
                    // Asynchronous mode is needed for the cancellable WaitForConnectionAsync; up
                    // to four instances may share the pipe name.
                    pipe = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 4,
                        transmissionMode: PipeTransmissionMode.Byte,
                        options: PipeOptions.Asynchronous,
                        inBufferSize: 65536,
                        outBufferSize: 65536);

                    AppendLog($"{_label}: waiting for connection on {_pipeName}...");
                    // Disposing the pipe on cancellation also breaks the wait, so Stop is not held
                    // up by a listener with no client.
                    using (token.Register(pipe.Dispose))
                        pipe.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                    if (token.IsCancellationRequested) break;
                    AppendLog($"{_label}: client connected on {_pipeName}");
                    HandleClient(pipe);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    AppendLog($"{_label}: ERROR {_pipeName}: {ex.Message}");
                    // The half-second pause keeps a repeating failure, such as the pipe name being
                    // unavailable, from spinning the loop.
                    Thread.Sleep(500);
                }
                finally
                {
                    // Each pipe instance serves one client and is then disconnected and disposed
                    // before the next instance is created.
                    try { pipe?.Disconnect(); } catch { }
                    try { pipe?.Dispose();    } catch { }
                }
            }

            _listening = false;
            AppendLog($"{_label}: ListenLoop exited for {_pipeName}");
        }

        private static bool IsPingRequest(string json)
        {
            try
            {
                // Unparseable JSON counts as not a ping, so it goes to the handler, which produces
                // its own reply.
                var o = Newtonsoft.Json.Linq.JObject.Parse(json);
                string? action = JsonHelper.GetStringField(o, "action");
                return string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void HandleClient(NamedPipeServerStream pipe)
        {
            try
            {
                // The ready frame is written before anything is read from the client.
                FrameIO.WriteFrame(pipe, FrameIO.ReadyPayload());
                AppendLog($"{_label}: ready handshake sent");

                string request = FrameIO.ReadFrame(pipe);
                // An empty or whitespace request ends the exchange with no response frame.
                if (string.IsNullOrWhiteSpace(request)) return;
                AppendLog($"{_label}: request received ({request.Length} chars)");

                string response;
                // Fast ping — reply immediately without waiting for handler queue
                if (IsPingRequest(request))
                {
                    response = JsonHelper.Serialize(new
                    {
                        ok    = true,
                        text  = $"JalraRel Tekla MCP v{VersionInfo.Current} is alive. Pipe: {GetPipePath()}",
                        count = VersionInfo.Current
                    });
                }
                else
                {
                    response = HandlerHost.InvokeHandler(request);
                }

                FrameIO.WriteFrame(pipe, response);
                AppendLog($"{_label}: response sent");
            }
            catch (Exception ex)
            {
                AppendLog($"{_label}: HandleClient error: {ex.Message}");
                // Sends an error frame if the pipe still allows it; a broken pipe makes this write
                // fail and it is ignored.
                try { FrameIO.WriteFrame(pipe, JsonHelper.SerializeError(ex.Message)); } catch { }
            }
        }

        public void Dispose() => Stop();
    }
}
