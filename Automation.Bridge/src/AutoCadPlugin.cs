/*
 * Hosts the AutoCAD extension that serves the drawing to outside clients over two named pipes.
 * Initialize records the host product year, logs any mismatch with the compiled target year and
 * subscribes to Idle. On the first idle tick, any earlier copy holding the pipe names is asked to
 * shut down, and then StartServer runs. StartServer builds the hidden form, recreates both
 * PipeListener instances on one shared ActionRouter, and starts the automation assembly's own
 * pipe. UiThreadHost runs delegates on the thread that created the form, so EnsureForm must run
 * before RunOnUiThread can succeed. StopServer tears down the listeners, then the automation, then
 * the form.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Automation.Bridge
{
    /// <summary>Hidden form created on the AutoCAD UI thread; work is marshalled onto that thread through its handle.</summary>
    internal static class UiThreadHost
    {
        public const string ProductVersion = "2026.06.20-v17";

        /// <summary>
        /// Guards every read and write of _form, because pipe threads read it while the UI thread
        /// creates and disposes it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static System.Windows.Forms.Form _form;

        /// <summary>Create the hidden form AND materialize its HWND on the calling (UI) thread.</summary>
        public static void EnsureForm()
        {
            lock (SyncRoot)
            {
                // A form whose handle was never created is replaced rather than reused.
                if (_form != null && _form.IsHandleCreated)
                    return;

                _form = new System.Windows.Forms.Form
                {
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                    ShowInTaskbar = false,
                    Size = new System.Drawing.Size(0, 0),
                    Visible = false
                };
                // Creating the handle here ties the form to the calling thread, so every later
                // Invoke through it runs on this thread.
                _form.CreateControl(); // force Win32 handle creation now
                PipeListener.AppendLog(string.Format("MainThreadHost form ready. Handle={0}", _form.Handle));
            }
        }

        /// <summary>Marshal a func onto the AutoCAD UI thread via the form handle; blocks caller until done, returns its string.</summary>
        public static string RunOnUiThread(Func<string> handler)
        {
            // The form is only created on the UI thread; a pipe thread never builds it.
            System.Windows.Forms.Form form;
            // The reference is copied under the lock, and Invoke is called outside it. A UI-thread
            // call to DisposeForm or EnsureForm while this caller waits therefore does not block
            // on SyncRoot.
            lock (SyncRoot) { form = _form; }
            if (form == null || !form.IsHandleCreated)
                return JsonArgs.Error("Main thread host not ready.", null);
            string result = null;
            System.Exception error = null;
            try
            {
                // Invoke blocks until the delegate has finished on the form's thread. Handler
                // exceptions are captured inside the delegate, so the outer catch only sees
                // failures of the marshalling itself. Every outcome reaches the caller as a
                // string, with failures turned into JsonArgs.Error text.
                form.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    try { result = handler(); }
                    catch (System.Exception ex) { error = ex; }
                }));
            }
            catch (System.Exception ex)
            {
                return JsonArgs.Error("Main thread invoke failed: " + ex.Message, null);
            }

            if (error != null)
                return JsonArgs.Error(error.Message, null);
            // A handler that returns null is reported as an error, not passed back as null.
            return result ?? JsonArgs.Error("Empty handler result.", null);
        }

        public static void DisposeForm()
        {
            lock (SyncRoot)
            {
                // Disposal errors are ignored, and the field is cleared either way, so the next
                // EnsureForm builds a fresh form.
                try { if (_form != null) _form.Dispose(); } catch { }
                _form = null;
            }
        }
    }

    /// <summary>
    /// Plugin version markers: the build stamp and target product year baked in at compile time,
    /// and the product year reported by the running host.
    /// </summary>
    internal static class VersionInfo
    {
        public const string PluginVersion = "2026.06.20-v17";
        public const string TargetYear = "2024";

        /// <summary>Set at Initialize() from the host application version; <c>unknown (…)</c> on failure.</summary>
        public static string HostYear;

        /// <summary>
        /// True only when a year was read successfully and differs from the target. For example,
        /// HostYear "2025" against TargetYear "2024" gives true, while null or any "unknown (…)"
        /// value gives false.
        /// </summary>
        public static bool IsYearMismatch
        {
            get
            {
                return HostYear != null
                    && !HostYear.StartsWith("unknown")
                    && HostYear != TargetYear;
            }
        }
    }

    public sealed class AutoCadPlugin : IExtensionApplication
    {
        public const string MainPipeName = "JalraRel_C3D";
        public const string SheetPipeName = "JalraRel_C3D_Sheet";
        /// <summary>
        /// Both listeners hand requests to this single router, so the main and sheet pipes accept
        /// the same actions.
        /// </summary>
        static readonly ActionRouter Router = new ActionRouter();
        static PipeListener _server;
        static PipeListener _sheetServer;
        /// <summary>
        /// True while OnIdleStartPipeOnce is subscribed. Both the idle handler and StartServer
        /// clear it, so the automatic start happens at most once.
        /// </summary>
        static bool _idleHooked;

        public void Initialize()
        {
            PipeListener.AppendLog(string.Format("UnifiedMcpPlugin.Initialize() v={0}", VersionInfo.PluginVersion));
            VersionInfo.HostYear = ReadRuntimeProduct();
            // A mismatch is only logged; loading continues.
            if (VersionInfo.IsYearMismatch)
            {
                PipeListener.AppendLog("VERSION MISMATCH: this DLL was compiled for AutoCAD/Civil 3D " + VersionInfo.TargetYear +
                        " but is running inside " + VersionInfo.HostYear + ". Real commands WILL fail. Rebuild with -p:ProductYear=" +
                        VersionInfo.HostYear + " and redeploy into the " + VersionInfo.HostYear + " folder.");
            }
            try
            {
                // Initialize only subscribes here; the pipes start later, on the first Idle event.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleStartPipeOnce;
                _idleHooked = true;
            }
            catch (System.Exception ex)
            {
                PipeListener.AppendLog("Idle hook failed: " + ex.Message);
            }
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.Editor.WriteMessage("\nJalraRel MCP v" + VersionInfo.PluginVersion + " loaded.\n" +
                    "Pipes auto-start on idle. Manual restart: ENAI_C3D\n" +
                    "Log: " + PipeListener.LogPath + "\n");
            }
        }

        /// <summary>
        /// The Civil 3D product year the RUNTIME reports, e.g. "2024" or "2025".
        /// Wrapped in try/catch: a failure to read the version must never fail the plugin load.
        /// </summary>
        private static string ReadRuntimeProduct()
        {
            try
            {
                System.Version v = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
                // Maps runtime version 24.3 to "2024", 25.0 to "2025" and 25.1 to "2026". Any
                // other version yields "unknown (" followed by the full version string and ")".
                // That "unknown" value makes IsYearMismatch false.
                if (v.Major == 24 && v.Minor == 3) return "2024";
                if (v.Major == 25 && v.Minor == 0) return "2025";
                if (v.Major == 25 && v.Minor == 1) return "2026";
                return string.Format("unknown ({0})", v.ToString());
            }
            catch (System.Exception ex)
            {
                return "unknown (read failed: " + ex.Message + ")";
            }
        }

        public void Terminate()
        {
            StopServer(silent: true);
        }

        public static void ShutdownQuiet()
        {
            StopServer(silent: true);
        }

        static void OnIdleStartPipeOnce(object sender, EventArgs e)
        {
            // Returns without doing anything once StartServer or an earlier call has already
            // unhooked the handler.
            if (!_idleHooked)
                return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleStartPipeOnce;
                _idleHooked = false;
            }
            catch { }

            // Reclaim the name from any previously loaded copy of this DLL.
            NudgeOldPipeServer(MainPipeName);
            // Both pipe names are cleared before the listeners are created, because StartServer
            // creates listeners under the same names.
            NudgeOldPipeServer(SheetPipeName);
            // Brief pause so the new instance wins the name.
            Thread.Sleep(400);
            StartServer(silent: false);
        }

        /// <summary>
        /// Best-effort: ask a previously loaded copy of this DLL to stop, by sending it a
        /// reserved __shutdown__ action over the pipe.
        /// </summary>
        static void NudgeOldPipeServer(string pipe)
        {
            // Best-effort only. The connect waits at most 300 ms, and any failure, including
            // having no server to connect to, is swallowed.
            try
            {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", pipe,
                    PipeDirection.InOut, PipeOptions.None))
                {
                    c.Connect(300);
                    try { c.ReadTimeout = 500; } catch { }
                    // One message is read and discarded before the request is sent, and errors
                    // from this read and the reply read are ignored.
                    try { PipeMessenger.ReadMessage(c); } catch { }
                    PipeMessenger.WriteMessage(c, "{\"action\":\"__shutdown__\"}");
                    try { PipeMessenger.ReadMessage(c); } catch { }
                    PipeListener.AppendLog("Sent __shutdown__ to previous server on " + pipe);
                }
            }
            catch { }
        }

        [CommandMethod("ENAI_C3D")]
        public static void RunStartCommand()
        {
            StartServer(silent: false);
        }

        [CommandMethod("ENAI_C3D_STOP")]
        public static void RunStopCommand()
        {
            StopServer(silent: false);
        }

        static void StartServer(bool silent)
        {
            // A manual start also cancels the pending idle start, so the idle handler cannot
            // restart the pipes a second time.
            if (_idleHooked)
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleStartPipeOnce;
                }
                catch { }
                _idleHooked = false;
            }

            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc == null ? null : doc.Editor;

            // The form is created on whichever thread calls StartServer, which makes that thread
            // the target of RunOnUiThread.
            UiThreadHost.EnsureForm();
            // force: true disposes and recreates a listener even when it is still listening.
            StartMainListener(force: true);
            StartSheetListener(force: true);

            // Runs even with no active document; the returned status line is shown only when not
            // silent.
            string msg = AutomationLoader.StartPipeServer(doc);
            if (silent)
                return;

            // A listener that is null or not listening is reported as FAIL.
            string mainStatus = _server != null && _server.IsListening() ? "UP" : "FAIL";
            string sheetStatus = _sheetServer != null && _sheetServer.IsListening() ? "UP" : "FAIL";
            ed?.WriteMessage("\nJalraRel v" + VersionInfo.PluginVersion + "\n" +
                             "  " + mainStatus + "  \\\\.\\pipe\\" + MainPipeName + "\n" +
                             "  " + sheetStatus + "  \\\\.\\pipe\\" + SheetPipeName + "\n" +
                             "  " + msg + "\n" +
                             "  Commands: ENAI_C3D | ENAI_C3D_STOP\n");
        }

        static void StartMainListener(bool force)
        {
            // Without force, a listener that is still listening is kept as it is.
            if (!force && _server != null && _server.IsListening())
                return;
            if (_server != null)
            {
                _server.Dispose();
            }
            _server = new PipeListener(MainPipeName, "C3D-Unified-MCP", Router.Route);
            _server.Start();
            PipeListener.AppendLog("Main pipe listener (re)started");
        }

        static void StartSheetListener(bool force)
        {
            if (!force && _sheetServer != null && _sheetServer.IsListening())
                return;
            if (_sheetServer != null)
            {
                _sheetServer.Dispose();
            }
            _sheetServer = new PipeListener(SheetPipeName, "C3D-Sheet-MCP", Router.Route);
            _sheetServer.Start();
            PipeListener.AppendLog("Sheet pipe listener (re)started");
        }

        static void StopServer(bool silent)
        {
            Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null
                    ? null
                    : Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Both listeners are disposed and nulled, so a later StartServer creates new ones.
            if (_server != null)
            {
                _server.Dispose();
                _server = null;
            }
            if (_sheetServer != null)
            {
                _sheetServer.Dispose();
                _sheetServer = null;
            }
            // Clears the automation cache, so the next start resolves and loads the assembly
            // again.
            AutomationLoader.ResetLoadedAutomation();
            UiThreadHost.DisposeForm();
            if (!silent)
                ed?.WriteMessage("\nJalraRel — all pipes stopped.\n");
        }
    }
}
