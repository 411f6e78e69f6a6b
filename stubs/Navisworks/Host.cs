// Stand-in for the Navisworks host program: not the real product. Opens the active document (empty,
// or from a scene file, see Scene.cs) and runs the host's UI thread: a WinForms message loop that
// plug-in callbacks run on and that calls marshalled to that thread are pumped by.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Autodesk.Navisworks.Api
{
    public static class StandInHost
    {
        private static Thread? _uiThread;
        private static Control? _uiControl;

        /// <summary>Makes a document the active one: empty (clear) without a scene file, else opened from it.</summary>
        public static Document OpenDocument(string? sceneFile = null)
        {
            var doc = sceneFile == null ? new Document("", Units.Meters) : Scene.Load(sceneFile);
            Application.ActiveDocument = doc;
            return doc;
        }

        /// <summary>Starts the UI thread with its message loop and a WinForms SynchronizationContext.</summary>
        public static void StartUiThread()
        {
            using (var ready = new ManualResetEventSlim())
            {
                _uiThread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    _uiControl = new Control();
                    _uiControl.CreateControl();
                    ready.Set();
                    System.Windows.Forms.Application.Run();
                }) { IsBackground = true, Name = "Navisworks UI" };
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.Start();
                ready.Wait();
            }
        }

        /// <summary>Runs an action on the UI thread and waits for it, as the host calls its plug-ins.</summary>
        public static void RunOnUiThread(Action action) => _uiControl!.Invoke(action);

        /// <summary>Leaves the message loop and waits for the UI thread to end.</summary>
        public static void StopUiThread()
        {
            RunOnUiThread(System.Windows.Forms.Application.ExitThread);
            _uiThread!.Join();
            _uiThread = null;
            _uiControl = null;
        }
    }
}
