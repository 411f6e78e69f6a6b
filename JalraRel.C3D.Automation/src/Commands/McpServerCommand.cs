/*
 * Starts and stops one background named-pipe listener (PipeServer) for each loaded copy of this
 * assembly, together with a hidden WinForms form that is created on the starting thread and handed
 * to the server. On load, the code hooks Application.Idle once. The first idle tick starts the
 * server against the active document, or, if no document is active yet, waits for the first
 * DocumentCreated event. StartServerCore and StopServerInternal share the static server, thread
 * and form under one lock, and StartServerCore does nothing while a server reports IsRunning. The
 * profile-pipe entry point first stops every same-named copy of this class in the AppDomain, then
 * starts this one.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Forms;
using System.Drawing;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands
{
    public class McpServerCommand : IExtensionApplication
    {
        /// <summary>
        /// The server, the listener thread and the hidden form are set together by StartServerCore
        /// and cleared together by StopServerInternal, both while holding _lock.
        /// </summary>
        static PipeServer              _server;
        static Thread                  _serverThread;
        static Form                    _mainThreadForm;
        /// <summary>
        /// These two flags record whether the one-shot handlers are subscribed, so that each
        /// handler is removed at most once and DocumentCreated is never subscribed twice.
        /// </summary>
        static bool                    _idleHooked;
        static bool                    _docCreatedHooked;
        static readonly object         _lock = new object();

        public void Initialize()
        {
            // Deferred start via Application.Idle works in stock Civil 3D NETLOAD.
            // Netload's own Document may not be MdiActiveDocument until a later frame.
            try
            {
                // If subscribing throws, _idleHooked stays false and no automatic start happens;
                // the pipe can still be started through AgentOsStartProfilePipe.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnApplicationIdle;
                _idleHooked = true;
            }
            catch { }
        }

        public void Terminate()
        {
            StopServerInternal();
        }

        /// <summary>
        /// Runs once: the handler unsubscribes itself before doing anything else, so later idle
        /// ticks never restart a server that was stopped.
        /// </summary>
        static void OnApplicationIdle(object sender, EventArgs e)
        {
            if (!_idleHooked) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnApplicationIdle;
                _idleHooked = false;
            }
            catch { }

            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var doc = dm?.MdiActiveDocument;
                // With an active document the server starts at once and silently; otherwise the
                // start waits for the first created document, subscribing at most once.
                if (doc != null)
                    StartServerCore(doc, writeEditorMessages: false);
                else if (dm != null && !_docCreatedHooked)
                {
                    _docCreatedHooked = true;
                    dm.DocumentCreated += OnDocumentCreatedForAutoStart;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the server for the newly created document. The unsubscribe sits in finally, so
        /// only the first DocumentCreated event triggers a start, even when that start throws or
        /// the event carries no document.
        /// </summary>
        static void OnDocumentCreatedForAutoStart(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                var doc = e?.Document;
                if (doc == null)
                    return;
                StartServerCore(doc, writeEditorMessages: false);
            }
            catch { }
            finally
            {
                try
                {
                    var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                    if (dm != null && _docCreatedHooked)
                    {
                        dm.DocumentCreated -= OnDocumentCreatedForAutoStart;
                        _docCreatedHooked = false;
                    }
                }
                catch { }
            }
        }

        // ================================================================
        // AGENT OS
        // ================================================================

        public static void AgentOsStopProfilePipe() => StopServerInternal();

        /// <summary>
        /// Stopping comes first because the reflective sweep also clears this copy's _server.
        /// Without that, StartServerCore below would return early on its running check. The sweep
        /// also leaves no other loaded copy listening.
        /// </summary>
        public static void AgentOsStartProfilePipe(Document doc)
        {
            StopAllAutomationPipeServersInAppDomain();
            StartServerCore(doc, writeEditorMessages: false);
        }

        /// <summary>
        /// Handles a request synchronously on the caller's thread, without going through the pipe;
        /// AutomationDirectDispatch does the work.
        /// </summary>
        public static string HandleRequestDirect(Document doc, string requestJson)
        {
            return AutomationDirectDispatch.Handle(doc, requestJson);
        }

        /// <summary>Shuts down the background thread + form. Safe when not running.</summary>
        internal static void StopServerInternal()
        {
            // Stop is requested before Join so the listener can leave Listen. Join waits at most 3
            // seconds, and finally clears the fields whether the thread ended, timed out or Stop
            // threw.
            lock (_lock)
            {
                try { _server?.Stop(); _serverThread?.Join(TimeSpan.FromSeconds(3)); }
                catch { }
                finally
                {
                    _server       = null;
                    _serverThread = null;
                    try { _mainThreadForm?.Dispose(); }
                    catch { }
                    _mainThreadForm = null;
                }
            }
        }


        /// <summary>
        /// Other Automation versions each have their own static _server.
        /// Call every McpServerCommand type on AppDomain so duplicate
        /// AgentOsStartProfilePipe invocations cannot stack multiple listener threads.
        /// </summary>
        internal static void StopAllAutomationPipeServersInAppDomain()
        {
            // Searches every loaded assembly whose simple name starts with the
            // JalraRel.C3D.Automation prefix (case-insensitive) for this class by full name,
            // including the assembly holding this code.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var nm = asm.GetName().Name ?? string.Empty;
                    if (!nm.StartsWith("JalraRel.C3D.Automation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var t = asm.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", throwOnError: false);
                    if (t == null) continue;
                    // AgentOsStopProfilePipe is preferred and StopServerInternal is the fallback.
                    // Both are static and take no parameters, so Invoke gets a null target and no
                    // arguments. An exception from one assembly is swallowed and the loop moves
                    // on.
                    var m = t.GetMethod(
                                "AgentOsStopProfilePipe",
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic |
                                System.Reflection.BindingFlags.Static) ??
                            t.GetMethod(
                                "StopServerInternal",
                                System.Reflection.BindingFlags.NonPublic |
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.Static);
                    m?.Invoke(null, null);
                }
                catch { }
            }
        }

        /// <summary>Creates the hidden form + pipe server thread.</summary>
        internal static void StartServerCore(Document doc, bool writeEditorMessages)
        {
            // A null document leaves any existing server untouched and writes nothing.
            if (doc == null) return;
            var ed = doc.Editor;

            lock (_lock)
            {
                // A server that exists but no longer reports IsRunning falls through and is
                // replaced by a new one.
                if (_server != null && _server.IsRunning)
                {
                    if (writeEditorMessages && ed != null)
                    {
                        ed.WriteMessage("\n[JalraRel] Profile pipe already running.\n");
                        ed.WriteMessage("   Pipe name: JalraRel_C3D_AutoCorridor\n");
                    }
                    return;
                }

                try
                {
                    PipeServer.Log("=== MCP server: Creating hidden form for Control.Invoke...");
                    // The form is created on the calling thread, so its window handle belongs to
                    // that thread and any Control.Invoke through it runs there. Zero size, no
                    // border and no taskbar entry keep it out of sight.
                    _mainThreadForm = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar   = false,
                        Size            = new System.Drawing.Size(0, 0)
                    };
                    // Invoke requires the target form to have a valid window handle.
                    _mainThreadForm.CreateControl();
                    _mainThreadForm.Visible = false;
                    PipeServer.Log($"Form created. Handle={_mainThreadForm.Handle}, " +
                                   $"IsHandleCreated={_mainThreadForm.IsHandleCreated}");

                    _server = new PipeServer(doc, _mainThreadForm);

                    // Listen runs on a named background thread, so it does not keep the process
                    // alive at exit. The form must already exist here because the server is
                    // constructed with it.
                    _serverThread = new Thread(_server.Listen)
                    {
                        IsBackground = true,
                        Name         = "JalraRel_PipeServer"
                    };
                    _serverThread.Start();

                    PipeServer.Log("Background thread started.");

                    if (writeEditorMessages && ed != null)
                    {
                        ed.WriteMessage("\n[JalraRel] Profile pipe started.\n");
                        ed.WriteMessage("   Pipe name : JalraRel_C3D_AutoCorridor\n");
                        ed.WriteMessage("   Log file  : " + PipeServer.LogPath + "\n");
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures are logged with type, message and stack trace. Editor output
                    // appears only when writeEditorMessages is true, and every call in this class
                    // passes false.
                    PipeServer.Log("MCP server FAILED: " + ex.GetType().Name +
                                   ": " + ex.Message + "\n" + ex.StackTrace);
                    if (writeEditorMessages && ed != null)
                        ed.WriteMessage(
                            "\n[JalraRel] Failed to start profile pipe: "
                            + ex.Message + "\n");
                }
            }
        }

    }
}
