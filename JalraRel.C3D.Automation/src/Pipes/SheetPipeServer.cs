/*
 * Runs named-pipe servers that each answer one JSON request per connection inside an AutoCAD
 * transaction on the main thread. Listen loops on a background thread. For each client it creates
 * a single-instance pipe, sends the ready frame and reads the request. Run then marshals the
 * request onto the control's thread, where the document is locked and a transaction wraps the
 * subclass's Execute, and the reply is written before the pipe is disconnected. Subclasses supply
 * only the log file and the request parser and dispatcher. Stop cancels the token and connects
 * once so that a blocked wait returns.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using JalraRel.C3D.Automation.Sheets;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalraRel.C3D.Automation.Pipes
{
    /// <summary>
    /// A pipe server started by an AutoCAD command (C3D_SHEET_MCP_SERVER, C3D_STYLES_MCP_SERVER). It
    /// speaks the frames of <see cref="PipeSession"/>: a ready frame, one request, one reply per
    /// connection. Each request runs on the main thread under the document lock, in one transaction.
    /// </summary>
    public abstract class CommandPipeServer
    {
        private readonly string _pipeName;
        private readonly Document _doc;
        private readonly Control _mainThreadControl;
        /// <summary>
        /// Written by the listener thread and read through IsRunning from other threads, so it is
        /// volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Created by Listen, so calling Stop before Listen has nothing to cancel and only sends
        /// the wake-up connection.
        /// </summary>
        private CancellationTokenSource _cts;

        protected CommandPipeServer(string pipeName, Document doc, Control mainThreadControl)
        {
            _pipeName = pipeName;
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _mainThreadControl = mainThreadControl ?? throw new ArgumentNullException(nameof(mainThreadControl));
            // Invoke needs the window handle, which a hidden form only gets when asked for it: made
            // here, on the thread that owns the control.
            _ = _mainThreadControl.Handle;
        }

        public bool IsRunning => _running;

        protected abstract void WriteLog(string msg);

        /// <summary>Answers one request inside the open transaction.</summary>
        protected abstract string Execute(string json, Transaction tr, Database db);

        /// <summary>
        /// Logging failures are swallowed so that a log problem can never interrupt the accept
        /// loop.
        /// </summary>
        protected static void Append(string logPath, string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        /// <summary>Blocking accept loop; run it on a background thread.</summary>
        public void Listen()
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _running = true;
            WriteLog("Listen() started on pipe " + _pipeName);
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // With one allowed instance, a second client waits until this stream is
                    // disposed and the loop creates the next one.
                    pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536);
                    pipe.WaitForConnection();
                    // After Stop, its wake-up connection lands here and the loop ends without
                    // sending a ready frame.
                    if (ct.IsCancellationRequested) break;
                    string reply;
                    try
                    {
                        PipeSession.WriteMessage(pipe, "{\"ready\":true}");
                        reply = Run(PipeSession.ReadMessage(pipe, ct));
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        // Only non-I/O failures are answered as error JSON. An IOException means
                        // the pipe itself failed, so it goes to the outer catch instead.
                        reply = Error(ex.Message);
                    }
                    PipeSession.WriteMessage(pipe, reply);
                }
                catch (Exception ex)
                {
                    WriteLog("ERROR in listen loop: " + ex.GetType().Name + ": " + ex.Message);
                    // The pause keeps the loop from spinning when pipe creation or the connection
                    // keeps failing.
                    if (!ct.IsCancellationRequested) Thread.Sleep(500);
                }
                finally
                {
                    // Each step is guarded separately, so a failed Disconnect still lets Dispose
                    // run.
                    try { pipe?.Disconnect(); } catch { }
                    try { pipe?.Dispose(); } catch { }
                }
            }
            _running = false;
            WriteLog("Listen() exiting.");
        }

        /// <summary>Ends the loop; a client connects once to wake a wait that is still blocked.</summary>
        public void Stop()
        {
            _cts?.Cancel();
            // Waits at most 200 ms. If no server is waiting, the failed connect is ignored.
            try { using (var poke = new NamedPipeClientStream(".", _pipeName)) poke.Connect(200); } catch { }
        }

        private string Run(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Error("Empty request received.");
            // The document that is active when the request arrives takes precedence. The document
            // given at construction is only the fallback.
            Document doc = AppServices.DocumentManager?.MdiActiveDocument ?? _doc;
            string result = null;
            Exception error = null;
            // Invoke blocks this thread until the delegate finishes on the main thread, so result
            // and error are set before they are read below.
            _mainThreadControl.Invoke(new MethodInvoker(delegate
            {
                try
                {
                    using (doc.LockDocument())
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        result = Execute(json, tr, doc.Database);
                        // Reached only if Execute returns. An exception disposes the transaction
                        // uncommitted, which discards its changes.
                        tr.Commit();
                    }
                }
                catch (Exception ex) { error = ex; }
            }));
            // The error takes precedence, then the result. A null result from Execute becomes "No
            // response generated."
            return error != null ? Error(error.Message) : result ?? Error("No response generated.");
        }

        /// <summary>
        /// Produces {"success":false,"errors":[msg]}.
        /// </summary>
        private static string Error(string msg) => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }

    /// <summary>Pipe C3D_Sheet_MCP: the sheet and layout actions of <see cref="SheetHandler"/>.</summary>
    public sealed class SheetPipeServer : CommandPipeServer
    {
        public const string PipeName = "C3D_Sheet_MCP";

        public static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "logs", "SheetPipe.log");

        public SheetPipeServer(Document doc, Control mainThreadControl) : base(PipeName, doc, mainThreadControl) { }

        public static void Log(string msg) => Append(LogPath, msg);

        protected override void WriteLog(string msg) => Log(msg);

        /// <summary>
        /// A parse exception is caught in Run and returned as an error reply.
        /// </summary>
        protected override string Execute(string json, Transaction tr, Database db) =>
            SheetHandler.Execute(SheetRequest.Parse(json), tr, db);
    }

    /// <summary>Pipe C3D_Styles_MCP: list objects and styles by type, and set an object's style
    /// (<see cref="RequestHandler"/>).</summary>
    public sealed class StylesPipeServer : CommandPipeServer
    {
        public const string PipeName = "C3D_Styles_MCP";

        public static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraRel", "logs", "StylesPipe.log");

        public StylesPipeServer(Document doc, Control mainThreadControl) : base(PipeName, doc, mainThreadControl) { }

        public static void Log(string msg) => Append(LogPath, msg);

        protected override void WriteLog(string msg) => Log(msg);

        protected override string Execute(string json, Transaction tr, Database db) =>
            RequestHandler.HandleRequest(CommandRequest.Parse(json), tr, db);
    }
}
