/*
 * Registers the C3D_STYLES_MCP_SERVER and C3D_STYLES_MCP_SERVER_STOP commands. They share one
 * StylesPipeServer, its background listening thread and a hidden host form through static fields
 * changed only while _gate is held. Start creates the never-shown form on the command's thread,
 * gives it and the active document to the server, and launches Listen on a background thread. Stop
 * calls Stop, waits for that thread, then disposes the form.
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
    /// Commands that start and stop the styles pipe server.
    /// </summary>
    public class StylesServerCommands
    {
        /// <summary>
        /// Appears only in the editor messages below.
        /// </summary>
        const string PipeName = "C3D_Styles_MCP";

        static readonly object _gate = new object();
        /// <summary>
        /// Null before the first start and after a successful stop.
        /// </summary>
        static StylesPipeServer _server;
        static System.Threading.Thread _thread;
        static System.Windows.Forms.Form _hostForm;

        [Autodesk.AutoCAD.Runtime.CommandMethod(
            "C3D_STYLES_MCP_SERVER",
            Autodesk.AutoCAD.Runtime.CommandFlags.Modal
        )]
        public void StartStylesServer()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Both commands return silently when no document is active.
            if (doc == null) return;
            Editor ed = doc.Editor;

            lock (_gate)
            {
                // Only a listening server blocks a restart; one that has stopped is replaced along
                // with a new form.
                if (_server != null && _server.IsListening())
                {
                    ed.WriteMessage("\n[JalraRel] C3D Styles MCP server is already running.\n");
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
                    // Reading Handle guarantees the window handle exists before the server gets
                    // the form.
                    IntPtr hostHandle = _hostForm.Handle;
                    _hostForm.Visible = false;

                    _server = new StylesPipeServer(doc, _hostForm);
                    // IsBackground lets the process end without waiting for Listen.
                    _thread = new System.Threading.Thread(_server.Listen)
                    {
                        IsBackground = true,
                        Name = "JalraRel_StylesPipeServer"
                    };
                    _thread.Start();

                    ed.WriteMessage("\n[JalraRel] C3D Styles MCP server started.\n");
                    ed.WriteMessage("   Pipe name : " + PipeName + "\n");
                    ed.WriteMessage("   Log file  : " + StylesPipeServer.LogPath + "\n");
                    ed.WriteMessage("   Use C3D_STYLES_MCP_SERVER_STOP to shut it down.\n");
                }
                catch (System.Exception ex)
                {
                    // Logged through StylesPipeServer and echoed to the command line; fields
                    // assigned before the failure remain.
                    StylesPipeServer.Log($"START FAILED: {ex.Message}");
                    ed.WriteMessage("\n[JalraRel] Failed to start styles server: " + ex.Message + "\n");
                }
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod(
            "C3D_STYLES_MCP_SERVER_STOP",
            Autodesk.AutoCAD.Runtime.CommandFlags.Modal
        )]
        public void StopStylesServer()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            lock (_gate)
            {
                // A server that is present but stopped counts as not running and is left as is.
                if (_server == null || !_server.IsListening())
                {
                    ed.WriteMessage("\n[JalraRel] C3D Styles MCP server is not running.\n");
                    return;
                }
                try
                {
                    _server.Stop();
                    // Join gives up after 5 seconds; the references are dropped either way.
                    _thread?.Join(TimeSpan.FromSeconds(5));
                    _server = null;
                    _thread = null;
                    // An exception before this point leaves the form undisposed and the remaining
                    // fields set; only its message is shown.
                    _hostForm?.Dispose();
                    _hostForm = null;
                    ed.WriteMessage("\n[JalraRel] C3D Styles MCP server stopped.\n");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n[JalraRel] Error stopping styles server: " + ex.Message + "\n");
                }
            }
        }
    }
}
