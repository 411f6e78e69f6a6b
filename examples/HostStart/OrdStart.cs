using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Bentley.MstnPlatformNET;
using JalraRel.ORD.Automation;

namespace HostStart
{
    /// <summary>
    /// HostStart ord [scene.json]: opens a design file in the stand-in host (empty, or filled from the
    /// scene), loads the add-in as the host does (constructor and Run on the main thread), runs the
    /// main thread's message loop until Ctrl+C, then unloads the add-in.
    /// </summary>
    internal static class OrdStart
    {
        public static int Run(string[] args)
        {
            if (args.Length > 1) StandInHost.OpenSceneFile(args[1]);
            else StandInHost.OpenDesignFile(Path.Combine(Path.GetTempPath(), "JalraRel_ORD", "Design.dgn"));

            var mainThread = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(mainThread);
            var addIn = StandInHost.LoadAddIn(typeof(OrdAutomationAddIn).Assembly);
            Console.WriteLine($"OpenRoads stand-in running, design file {Session.Instance?.GetActiveFileName()}; pipe {OrdAutomationAddIn.PipeName}. Ctrl+C stops.");
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; mainThread.Post(__ => Application.ExitThread(), null); };
            Application.Run();
            StandInHost.UnloadAddIn(addIn);
            return 0;
        }
    }
}
