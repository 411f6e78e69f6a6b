/*
 * Keeps a hidden, zero-size form whose window handle binds it to the thread that created it. Code
 * on other threads, such as pipe handlers, can then run a function on that thread and get back its
 * string result. EnsureHostForm must run first. InvokeOnMainThread turns a missing form, a failed
 * marshal, a thrown exception or a null result into a failure string.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Windows.Forms;

namespace App.SweptPath
{
    internal static class MainThreadHost
    {
        private static readonly object _sync = new object();
        public const string Version = "2026.06.20-v17";
        private static Form _form;

        public static void EnsureHostForm()
        {
            lock (_sync)
            {
                // An existing form is reused only while its handle exists; one without a handle is
                // replaced.
                if (_form != null && _form.IsHandleCreated)
                    return;

                var f = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    Size = new System.Drawing.Size(0, 0)
                };
                f.Visible = false;
                _form = f;

                // CreateControl creates the handle now and binds the form to this thread, and
                // Invoke cannot marshal without a handle.
                _form.CreateControl();
                PipeListener.WriteLog($"MainThreadHost form ready. Handle={_form.Handle}");
            }
        }

        public static string InvokeOnMainThread(Func<string> fn)
        {
            string result = null;
            Exception exception = null;

            // The form is only created on the main thread; a pipe thread never builds it.
            Form form;
            lock (_sync) { form = _form; }
            if (form == null || !form.IsHandleCreated)
                return JsonArgs.Fail("Main thread host not ready.", null);
            try
            {
                // Invoke blocks until the delegate has run on the form's thread; exceptions from
                // fn are caught there and reported after Invoke returns.
                form.Invoke(new MethodInvoker(() =>
                {
                    try { result = fn(); }
                    catch (Exception ex) { exception = ex; }
                }));
            }
            catch (Exception ex)
            {
                return JsonArgs.Fail("Main thread invoke failed: " + ex.Message, null);
            }

            if (exception != null)
                return JsonArgs.Fail(exception.Message, null);

            return result ?? JsonArgs.Fail("Empty handler result.", null);
        }

        public static void DisposeHostForm()
        {
            lock (_sync)
            {
                try { _form?.Dispose(); } catch { }
                _form = null;
            }
        }
    }
}
