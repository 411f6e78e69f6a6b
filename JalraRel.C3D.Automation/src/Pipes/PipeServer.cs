using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Environment = System.Environment;
using Exception = System.Exception;

namespace JalraRel.C3D.Automation.Pipes
{
    /// <summary>
    /// Named-pipe server that hands each client connection to a <see cref="PipeSession"/>.
    ///
    /// Pipe name: <c>"JalraRel_C3D_AutoCorridor"</c>
    ///
    /// The server loop:
    ///   1. Creates a <see cref="NamedPipeServerStream"/>
    ///   2. Waits for a client to connect
    ///   3. Runs a <see cref="PipeSession"/> to handle all messages on that connection
    ///   4. Disconnects (client done), loops back to step 1
    /// </summary>
    public class PipeServer
    {
        public const string PipeName = "JalraRel_C3D_AutoCorridor";

        public static readonly string LogPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraRel", "logs", "AutomationPipe.log");

        private readonly Document _doc;
        private readonly Control  _mainThreadControl;

        private volatile bool _running;
        private CancellationTokenSource _cts;

        public bool IsRunning => _running;

        public PipeServer(Document doc, Control mainThreadControl)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _mainThreadControl = mainThreadControl
                ?? throw new ArgumentNullException(nameof(mainThreadControl));
        }

        /// <summary>
        /// Logging must never throw into the pipe loop, so any I/O failure is swallowed and the
        /// message is lost.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Blocking method that runs the pipe accept-loop.
        /// Must be called on a background thread.
        /// </summary>
        public void Listen()
        {
            // A fresh token source per Listen call; Stop only affects the loop that is currently
            // running.
            _cts = new CancellationTokenSource();
            _running = true;

            var ct = _cts.Token;
            Log($"Listen() started on thread {Thread.CurrentThread.ManagedThreadId}");
            Log($"Pipe name: {PipeName}");

            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    Log("Creating NamedPipeServerStream...");
                    // PipeDirection.InOut - bilateral communication
                    // maxNumberOfServerInstances=1 - one client at a time
                    // PipeTransmissionMode.Byte - raw byte stream
                    // PipeOptions.None - synchronous I/O
                    // 65536 bytes buffers
                    pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None,
                        inBufferSize: 65536,
                        outBufferSize: 65536);

                    Log("Pipe created. Calling WaitForConnection()...");

                    // Blocks until a client connects
                    pipe.WaitForConnection();

                    // Stop may be requested while blocked in WaitForConnection; this check drops
                    // that late client instead of starting a session after shutdown.
                    if (ct.IsCancellationRequested)
                    {
                        Log("Cancelled after WaitForConnection.");
                        break;
                    }

                    Log($"Client connected! IsConnected={pipe.IsConnected}, CanRead={pipe.CanRead}, CanWrite={pipe.CanWrite}");

                    // One session at a time: with a single server instance allowed, a second
                    // client cannot connect until this session returns and the pipe is disposed.
                    var session = new PipeSession(pipe, _doc, _mainThreadControl);
                    session.Handle(ct);

                    Log("Session.Handle() returned normally.");
                }
                catch (OperationCanceledException)
                {
                    Log("OperationCanceledException - breaking.");
                    break;
                }
                catch (Exception ex)
                {
                    Log($"ERROR in listen loop: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    // Pause before retrying so a repeating failure, such as the name still being
                    // held, does not spin the loop and flood the log.
                    if (!ct.IsCancellationRequested)
                        Thread.Sleep(500);
                }
                finally
                {
                    // Runs on success, cancellation and error alike, so the single pipe instance
                    // is always released before the next iteration creates a new one with the same
                    // name.
                    try { pipe?.Disconnect(); } catch { }
                    try { pipe?.Dispose(); } catch { }
                    Log("Pipe disconnected/disposed, looping.");
                }
            }

            // Cleared only after the loop ends, so IsRunning stays true until the last pipe has
            // been disposed.
            _running = false;
            Log("Listen() exiting.");
        }

        /// <summary>
        /// Signal the server to stop by cancelling the loop's token.
        /// </summary>
        public void Stop()
        {
            // Cancelling alone does not wake a thread blocked in WaitForConnection, so a client
            // connects once: the loop then sees the token and releases the pipe.
            _cts?.Cancel();
            try { using (var poke = new NamedPipeClientStream(".", PipeName)) poke.Connect(200); } catch { }
        }
    }
}
