using System;
using System.Collections.Concurrent;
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
    /// message loop, which raises Idle; each line typed at the console is a command (TypeCommands);
    /// Ctrl+C ends the loop and calls Terminate.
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
            TypeCommands(Console.In); // after CancelKeyPress, which sets up Mono's terminal: else the first line read holds its cursor report
            Console.WriteLine($"\nAutoCAD stand-in running with {drawing}; pipes JalraRel_C3D and JalraRel_C3D_Sheet start on the first Idle. Type a command, its answers on the next lines; Ctrl+C stops.");
            StandInHost.RunMainLoop(stop);
            app.Terminate();
            return 0;
        }

        /// <summary>The host's command line: each line read is a command, run on the main thread at its next Idle
        /// through the editor, and a prompt of that command takes the next line as its answer. The end of the input
        /// only ends the typing: the host keeps serving until it is stopped.</summary>
        internal static void TypeCommands(TextReader input)
        {
            var typed = new BlockingCollection<string>();
            new Thread(() => { string line; while ((line = input.ReadLine()) != null) typed.Add(line.Trim()); typed.CompleteAdding(); }) { IsBackground = true }.Start();
            StandInHost.AnswerWanted = editor => { if (typed.TryTake(out string answer, Timeout.Infinite)) editor.StandInAnswer(answer); };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += (_, e) =>
            {
                if (typed.TryTake(out string command) && command.Length > 0)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.Command(command);
            };
        }
    }
}
