/*
 * Provides two AutoCAD commands that start and stop a SheetPipeServer on the active document.
 * Static fields hold the one server, its background thread and a hidden host form; both commands
 * share them and change them only under _gate. Starting builds the hidden form on the command
 * thread, hands it with the document to the server, then runs the server's Listen on a background
 * thread. Stopping reverses this, waiting for the thread before disposing the form.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using AlignmentExport;

namespace ProfileTools
{
    /// <summary>
    /// Commands that start and stop the sheet pipe server.
    /// </summary>
    public class SheetServerCommands
    {
        /// <summary>
        /// Only shown in editor messages; the server is constructed without it.
        /// </summary>
        const string PipeName = "C3D_Sheet_MCP";

        /// <summary>
        /// Shared by both commands so start and stop never interleave their field updates.
        /// </summary>
        static readonly object _gate = new object();
        static SheetPipeServer _server;
        static System.Threading.Thread _thread;
        static System.Windows.Forms.Form _hostForm;

        /// <summary>
        /// Starts the pipe server on the current document.
        /// Re-entrancy is guarded by _gate; the host Form is never shown.
        /// </summary>
        [CommandMethod(
            "C3D_SHEET_MCP_SERVER",
            CommandFlags.Modal
        )]
        public void StartSheetServer()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document neither command prints anything or touches the server.
            if (doc == null) return;

            Editor ed = doc.Editor;

            lock (_gate)
            {
                // A server that exists but is not listening is replaced by a new one.
                if (_server != null && _server.IsListening())
                {
                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server is already running.\n");
                    ed.WriteMessage("   Pipe: " + PipeName + "\n");
                    return;
                }

                try
                {
                    _hostForm = new System.Windows.Forms.Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false,
                        Size = new System.Drawing.Size(0, 0)
                    };
                    _hostForm.CreateControl();
                    // Reading Handle makes sure the window handle exists before the form is passed
                    // to the server.
                    IntPtr hostHandle = _hostForm.Handle;
                    _hostForm.Visible = false;

                    _server = new SheetPipeServer(doc, _hostForm);
                    // A background thread, so it does not hold the process open at exit.
                    _thread = new System.Threading.Thread(_server.Listen)
                    {
                        IsBackground = true,
                        Name = "JalraRel_SheetPipeServer"
                    };
                    _thread.Start();

                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server started.\n");
                    ed.WriteMessage("   Pipe name : " + PipeName + "\n");
                    ed.WriteMessage("   Log file  : " + SheetPipeServer.LogPath + "\n");
                    ed.WriteMessage("   Use C3D_SHEET_MCP_SERVER_STOP to shut it down.\n");
                }
                catch (System.Exception ex)
                {
                    SheetPipeServer.Log($"START FAILED: {ex.Message}");
                    ed.WriteMessage("\n[JalraRel] Failed to start sheet server: " + ex.Message + "\n");
                }
            }
        }

        /// <summary>
        /// Stops the sheet pipe server gracefully.
        /// </summary>
        [CommandMethod(
            "C3D_SHEET_MCP_SERVER_STOP",
            CommandFlags.Modal
        )]
        public void StopSheetServer()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            lock (_gate)
            {
                // A server that exists but has stopped listening is reported as not running, and
                // its fields are left set.
                if (_server == null || !_server.IsListening())
                {
                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server is not running.\n");
                    return;
                }

                try
                {
                    _server.Stop();
                    // Waits at most 5 seconds; the fields are cleared afterwards even if the
                    // thread has not ended.
                    _thread?.Join(TimeSpan.FromSeconds(5));
                    _server = null;
                    _thread = null;
                    // If Stop or Dispose throws, fields not yet cleared keep their values and only
                    // the error is printed.
                    _hostForm?.Dispose();
                    _hostForm = null;

                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server stopped.\n");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n[JalraRel] Error stopping sheet server: " + ex.Message + "\n");
                }
            }
        }
    }
}
