/*
 * Runs a blocking loop that serves one named-pipe client at a time and hands each connection to a
 * PipeSession together with the document and a UI control. After each session it tears the pipe
 * down and creates a fresh one. Stop cancels a token that the loop checks only between connections
 * and right after a client connects. Log appends timestamped lines to a per-user file and ignores
 * any failure.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace AlignmentExport
{
    public class PipeListener
    {
        public const string PipeName = "JalraRel_C3D_AutoCorridor";

        public static readonly string LogPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraRel", "logs", "AutomationPipe.log");

        private readonly Document _doc;
        private readonly System.Windows.Forms.Control _mainThreadControl;
        /// <summary>
        /// Volatile so that threads reading IsListening see the value this listening thread last
        /// wrote.
        /// </summary>
        private volatile bool _isListening;
        private CancellationTokenSource _cts;

        public bool IsListening => _isListening;

        public PipeListener(Document doc, System.Windows.Forms.Control mainThreadControl)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _mainThreadControl = mainThreadControl ?? throw new ArgumentNullException(nameof(mainThreadControl));
        }

        public static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath));
                System.IO.File.AppendAllText(LogPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        public void Listen2()
        {
            // Each call makes a new token source, so Stop cancels whichever call started last.
            _cts = new CancellationTokenSource();
            _isListening = true;
            var token = _cts.Token;
            Log($"Listen() started on thread {Thread.CurrentThread.ManagedThreadId}");
            Log($"Pipe name: {PipeName}");

            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    Log("Creating NamedPipeServerStream...");
                    // Allows one server instance under this name, in both directions in byte mode,
                    // with 64 KB buffers.
                    pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None,
                        65536,
                        65536);

                    Log("Pipe created. Calling WaitForConnection()...");
                    // Blocks without a token, so Stop alone does not wake a listener that is
                    // waiting here.
                    pipe.WaitForConnection();

                    if (token.IsCancellationRequested)
                    {
                        Log("Cancelled after WaitForConnection.");
                        break;
                    }

                    Log($"Client connected! IsConnected={pipe.IsConnected}, CanRead={pipe.CanRead}, CanWrite={pipe.CanWrite}");
                    var session = new PipeSession(pipe, _doc, _mainThreadControl);
                    session.HandleRequest(token);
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
                    // The 500 ms pause keeps a failure that repeats, such as pipe creation
                    // failing, from spinning the loop.
                    if (!token.IsCancellationRequested)
                    {
                        Thread.Sleep(500);
                    }
                }
                finally
                {
                    // Disconnect and Dispose errors are swallowed so cleanup never stops the loop.
                    try { pipe?.Disconnect(); } catch { }
                    try { pipe?.Dispose(); } catch { }
                    Log("Pipe disconnected/disposed, looping.");
                }
            }

            // Reached only after a break or once cancellation is seen at the loop test.
            _isListening = false;
            Log("Listen() exiting.");
        }

        public void Stop()
        {
            _cts?.Cancel();
        }
    }
}
