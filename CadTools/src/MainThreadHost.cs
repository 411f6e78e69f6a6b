/*
 * Keeps one hidden, zero-size form whose window handle lets pipe threads run a handler
 * synchronously on the thread that created the form. The handler's result, or its exception, comes
 * back as a JSON string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CadTools
{
    /// <summary>
    /// Hidden form used to marshal handler calls onto the CAD main thread.
    /// </summary>
    internal static class MainThreadHost
    {
        public const string BuildVersion = "2026.06.20-v17";

        private static Form s_hostForm;
        private static readonly object s_lock = new object();

        /// <summary>
        /// Does nothing if the handle already exists. The form is bound to whichever thread calls
        /// this; UnifiedMcpPlugin calls it from its start command and its idle handler.
        /// </summary>
        public static void EnsureHostForm()
        {
            lock (s_lock)
            {
                if (s_hostForm != null && s_hostForm.IsHandleCreated)
                    return;

                var form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    Size = new Size(0, 0)
                };
                form.Visible = false;
                s_hostForm = form;
                // CreateControl forces the window handle to exist without showing the form.
                s_hostForm.CreateControl();
                PipeServer.WriteLog($"MainThreadHost form ready. Handle={s_hostForm.Handle}");
            }
        }

        public static string RunOnMainThread(Func<string> handler)
        {
            // The form is only created on the main thread; a pipe thread never builds it.
            Form form;
            lock (s_lock) { form = s_hostForm; }
            if (form == null || !form.IsHandleCreated)
                return JsonArgs.Error("Main thread host not ready.", null);
            string result = null;
            Exception error = null;
            try
            {
                // Invoke blocks the calling thread until the delegate finishes. Handler exceptions
                // are captured inside the delegate, so they come back as an error result rather
                // than as an Invoke failure.
                form.Invoke(new MethodInvoker(() =>
                {
                    try { result = handler(); }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex)
            {
                return JsonArgs.Error("Main thread invoke failed: " + ex.Message, null);
            }

            if (error != null)
                return JsonArgs.Error(error.Message, null);
            // A null handler result is reported as an error too.
            return result ?? JsonArgs.Error("Empty handler result.", null);
        }

        /// <summary>
        /// After this, RunOnMainThread returns "not ready" until EnsureHostForm runs again.
        /// </summary>
        public static void DisposeHostForm()
        {
            lock (s_lock)
            {
                try { s_hostForm?.Dispose(); } catch { }
                s_hostForm = null;
            }
        }
    }
}
