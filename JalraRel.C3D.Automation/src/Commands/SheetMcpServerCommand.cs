/*
 * Two AutoCAD commands start and stop a SheetPipeServer listener on a background thread for the
 * active document. Static fields hold the server, its thread and a hidden form, so every document
 * and command instance shares one listener. Both commands take the same lock and check IsRunning
 * before acting. Start builds the form on the command's thread before constructing the server with
 * it. Stop stops the server, waits up to 5 seconds for the thread, then disposes the form.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Forms;
using System.Drawing;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// AutoCAD + MCP wrappers for SheetPipeServer (pipe C3D_Sheet_MCP).
    /// NETLOAD this assembly, then run C3D_SHEET_MCP_SERVER.
    /// </summary>
    public class SheetMcpServerCommand
    {
        private static SheetPipeServer _server;
        private static System.Threading.Thread _serverThread;
        private static Form _form;
        private static readonly object _lock = new object();

        [CommandMethod("C3D_SHEET_MCP_SERVER")]
        public void StartServer()
        {
            // Without an active document there is no editor to report to, so the command does
            // nothing.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            lock (_lock)
            {
                // A server that has stopped but still occupies _server does not block a restart;
                // it is replaced.
                if (_server != null && _server.IsRunning)
                {
                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server is already running.\n");
                    ed.WriteMessage("   Pipe: C3D_Sheet_MCP\n");
                    return;
                }

                try
                {
                    // The hidden zero-size form gets its window handle here, on the command
                    // thread, before SheetPipeServer is constructed with it.
                    _form = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar   = false,
                        Size            = new System.Drawing.Size(0, 0)
                    };
                    _form.CreateControl();
                    _form.Visible = false;

                    _server = new SheetPipeServer(doc, _form);
                    // A background thread, so a listener that was never stopped does not keep the
                    // process from exiting.
                    _serverThread = new System.Threading.Thread(_server.Listen)
                    {
                        IsBackground = true,
                        Name         = "JalraRel_SheetPipeServer"
                    };
                    _serverThread.Start();

                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server started.\n");
                    ed.WriteMessage("   Pipe name : C3D_Sheet_MCP\n");
                    ed.WriteMessage("   Log file  : " + SheetPipeServer.LogPath + "\n");
                    ed.WriteMessage("   Use C3D_SHEET_MCP_SERVER_STOP to shut it down.\n");
                }
                catch (System.Exception ex)
                {
                    SheetPipeServer.Log("START FAILED: " + ex.Message);
                    ed.WriteMessage("\n[JalraRel] Failed to start sheet server: " + ex.Message + "\n");
                }
            }
        }

        [CommandMethod("C3D_SHEET_MCP_SERVER_STOP")]
        public void StopServer()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            lock (_lock)
            {
                // Reports "not running" when no server exists or IsRunning is false; in that case
                // nothing is stopped or disposed.
                if (_server == null || !_server.IsRunning)
                {
                    ed.WriteMessage("\n[JalraRel] C3D Sheet MCP server is not running.\n");
                    return;
                }

                try
                {
                    // Order matters: Stop lets Listen return, Join waits at most 5 seconds, and
                    // only then are the references dropped and the form disposed. An exception
                    // here skips the clearing and is only printed to the editor.
                    _server.Stop();
                    _serverThread?.Join(TimeSpan.FromSeconds(5));
                    _server = null;
                    _serverThread = null;
                    _form?.Dispose();
                    _form = null;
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
