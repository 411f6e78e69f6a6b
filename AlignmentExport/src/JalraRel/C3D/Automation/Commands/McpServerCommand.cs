/*
 * Starts and stops a named-pipe listener inside AutoCAD for profile automation. One listener, its
 * background thread and a hidden host form are kept in static fields that every method shares, and
 * they change only while _gate is held. On load the code waits for the first Idle event: if a
 * document is active then, the listener starts on it, otherwise the first created document starts
 * it. StartServerCore builds the hidden form on the calling thread before the listener thread
 * starts. StopServerInternal stops the listener, waits for its thread and disposes the form, and
 * copies of this class in other loaded assemblies can be stopped by reflection before a fresh
 * start.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AlignmentExport;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// IExtensionApplication entry point.
    ///
    /// Initialize() subscribes to Application.Idle. The profile pipe server starts on the first Idle
    /// event that has a valid MdiActiveDocument, or once a document is created if none is open yet.
    /// </summary>
    public class McpServerCommand : IExtensionApplication
    {
        /// <summary>
        /// Serializes start and stop so the three static fields below change together and two
        /// starts cannot each create a listener.
        /// </summary>
        static readonly object _gate = new object();
        static PipeListener _server;
        static Thread _thread;
        // Hidden form whose handle lets the pipe server marshal work onto the AutoCAD main thread
        // via Control.Invoke.
        static System.Windows.Forms.Form _hostForm;

        /// <summary>
        /// True only while OnApplicationIdle is attached; an Idle event already queued after
        /// detaching sees false and returns at once.
        /// </summary>
        static bool _idleSubscribed = false;

        /// <summary>
        /// Only shown in editor messages here; PipeListener is constructed without it.
        /// </summary>
        const string PipeName = "JalraRel_C3D_AutoCorridor";

        /// <summary>
        /// Keeps OnDocumentCreatedForAutoStart from being attached more than once; it is cleared
        /// again when that handler detaches itself.
        /// </summary>
        static bool _documentCreatedSubscribed = false;

        /// <summary>
        /// Does no document work at load time; startup waits for the first Idle event. A failure to
        /// subscribe is swallowed, leaving the flag false and no automatic start.
        /// </summary>
        public void Initialize()
        {
            // Subscribe to Application.Idle but do nothing heavy here.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnApplicationIdle;
                _idleSubscribed = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs when AutoCAD unloads the extension; it stops only this class's listener, not copies
        /// in other assemblies.
        /// </summary>
        public void Terminate()
        {
            StopServerInternal();
        }

        static void OnApplicationIdle(object sender, EventArgs e)
        {
            if (!_idleSubscribed)
                return;

            try
            {
                // Detaching first makes the start attempt below run once, however many Idle events
                // follow.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnApplicationIdle;
                _idleSubscribed = false;
            }
            catch { }

            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var document = dm?.MdiActiveDocument;
                // With no DocumentManager at all, neither branch runs, and with Idle already
                // detached no later attempt is made.
                if (document != null)
                {
                    StartServerCore(document, writeEditorMessages: false);
                }
                else if (dm != null && !_documentCreatedSubscribed)
                {
                    _documentCreatedSubscribed = true;
                    dm.DocumentCreated += OnDocumentCreatedForAutoStart;
                }
            }
            catch { }
        }

        static void OnDocumentCreatedForAutoStart(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                var doc = e?.Document;
                if (doc == null) return;
                StartServerCore(doc, writeEditorMessages: false);
            }
            catch { }
            finally
            {
                // Runs whether the start succeeded, threw or had no document, so only the first
                // created document triggers an attempt.
                try
                {
                    var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                    if (dm != null && _documentCreatedSubscribed)
                    {
                        dm.DocumentCreated -= OnDocumentCreatedForAutoStart;
                        _documentCreatedSubscribed = false;
                    }
                }
                catch { }
            }
        }

        internal static void StopServerInternal()
        {
            // Holding _gate keeps a concurrent StartServerCore from seeing half-cleared fields.
            lock (_gate)
            {
                try
                {
                    _server?.Stop();
                    // Waits at most 3 seconds; if the thread is still running then, the references
                    // are dropped anyway and the background thread is left to end on its own.
                    _thread?.Join(TimeSpan.FromSeconds(3));
                }
                catch { }
                finally
                {
                    // Cleared in finally so even a throwing Stop leaves the fields empty and the
                    // next start builds a new listener and form.
                    _server = null;
                    _thread = null;
                    // Dispose the host form so its window handle is released.
                    try { _hostForm?.Dispose(); } catch { }
                    _hostForm = null;
                }
            }
        }

        /// <summary>Stops the profile pipe server.</summary>
        public static void AgentOsStopProfilePipe()
        {
            StopServerInternal();
        }

        /// <summary>Stops any running profile pipe servers and starts a fresh one for the given document.</summary>
        public static void AgentOsStartProfilePipe(Document doc)
        {
            // Stopping every loaded copy first, this one included, frees the pipe before the new
            // listener is created.
            StopAllAutomationPipeServersInAppDomain();
            StartServerCore(doc, writeEditorMessages: false);
        }

        /// <summary>Handles a request directly, without going through the pipe.</summary>
        public static string HandleRequestDirect(Document doc, string requestJson)
        {
            // Runs on the caller's thread with no listener, thread or host form involved.
            return DirectDispatcher.Dispatch(doc, requestJson);
        }

        /// <summary>
        /// Reflects into every loaded automation assembly's McpServerCommand, this one included,
        /// and tells it to release the profile pipe.
        /// </summary>
        internal static void StopAllAutomationPipeServersInAppDomain()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var name = asm.GetName().Name ?? string.Empty;
                    // Case-insensitive prefix match on the assembly name; matching assemblies
                    // without the exact type name below are skipped.
                    if (!name.StartsWith("JalraRel.C3D.Automation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var ty = asm.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", false);
                    if (ty == null)
                        continue;
                    // Prefers the public stop method and falls back to StopServerInternal,
                    // searching non-public members too, so copies exposing only the internal
                    // method are still stopped.
                    var m = ty.GetMethod("AgentOsStopProfilePipe",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                        ?? ty.GetMethod("StopServerInternal",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    // Both candidates are static and parameterless, hence the null target and
                    // argument list; a throw from any one assembly is swallowed so the loop
                    // continues.
                    m?.Invoke(null, null);
                }
                catch { }
            }
        }

        internal static void StartServerCore(Document doc, bool writeEditorMessages)
        {
            // With no document nothing is started and nothing is logged.
            if (doc == null) return;

            Editor ed = doc.Editor;
            lock (_gate)
            {
                // A listener that exists but reports not listening falls through and is replaced
                // by a new form and listener.
                if (_server != null && _server.IsListening())
                {
                    if (writeEditorMessages && ed != null)
                    {
                        ed.WriteMessage("\n[JalraRel] Profile pipe already running.\n");
                        ed.WriteMessage("   Pipe name: " + PipeName + "\n");
                    }
                    return;
                }

                try
                {
                    PipeListener.Log("=== MCP server: Creating hidden form for Control.Invoke...");

                    // Create the hidden host form on the AutoCAD main thread.
                    // Form.CreateControl() creates the Handle without calling Show().
                    _hostForm = new System.Windows.Forms.Form
                    {
                        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                        ShowInTaskbar = false,
                        Size = new System.Drawing.Size(0, 0)
                    };
                    _hostForm.CreateControl();   // allocates Handle without Show()
                    _hostForm.Visible = false;

                    PipeListener.Log($"Form created. Handle={_hostForm.Handle}, IsHandleCreated={_hostForm.IsHandleCreated}");

                    _server = new PipeListener(doc, _hostForm);
                    // The listener runs on a background thread so it does not keep the process
                    // alive when AutoCAD exits; the hidden form stays owned by the calling thread.
                    _thread = new Thread(_server.Listen2)
                    {
                        IsBackground = true,
                        Name         = "JalraRel_PipeServer"
                    };
                    _thread.Start();

                    PipeListener.Log("Background thread started.");

                    if (writeEditorMessages && ed != null)
                    {
                        ed.WriteMessage("\n[JalraRel] Profile pipe started.\n");
                        ed.WriteMessage("   Pipe name : " + PipeName + "\n");
                        ed.WriteMessage("   Log file  : " + PipeListener.LogPath + "\n");
                    }
                }
                catch (System.Exception ex)
                {
                    // Logged whether or not editor messages are requested; fields assigned before
                    // the failure keep their values.
                    PipeListener.Log($"MCP server FAILED: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    if (writeEditorMessages && ed != null)
                    {
                        ed.WriteMessage("\n[JalraRel] Failed to start profile pipe: " + ex.Message + "\n");
                    }
                }
            }
        }
    }
}
