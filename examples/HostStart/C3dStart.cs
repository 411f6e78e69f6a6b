using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace HostStart
{
    /// <summary>
    /// HostStart c3d [drawing.json]: the stand-in AutoCAD with a drawing open (c3d-drawing.json beside
    /// the program unless another stand-in drawing is named), loads the plug-in as AutoCAD does
    /// (the class its ExtensionApplication attribute names, Initialize), then runs the main thread's
    /// message loop, which raises Idle; Ctrl+C ends the loop and calls Terminate.
    /// </summary>
    internal static class C3dStart
    {
        public static int Run(string[] args)
        {
            string drawing = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "c3d-drawing.json");
            StandInHost.Output = Console.Out;
            StandInHost.OpenDrawing(Path.GetFileNameWithoutExtension(drawing) + ".dwg", drawing);

            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalraRel.C3D.UnifiedMcp.dll"));
            var entry = plugin.GetCustomAttribute<ExtensionApplicationAttribute>();
            var app = (IExtensionApplication)Activator.CreateInstance(entry.Type);
            app.Initialize();

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine($"\nAutoCAD stand-in running with {drawing}; pipes JalraRel_C3D and JalraRel_C3D_Sheet start on the first Idle. Ctrl+C stops.");
            StandInHost.RunMainLoop(stop);
            app.Terminate();
            return 0;
        }
    }
}
