// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices, .EditorInput, .GraphicsSystem,
// .Runtime): not the real product. What the Civil 3D automation assembly adds to the core: the
// application's system variables and main window, the full-product Application class, the editor's
// regen/view calls and the implied selection.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "CMDDIA", (short)1 }, { "FILEDIA", (short)1 }, { "CMDECHO", (short)1 }, { "LOGFILEMODE", (short)0 },
            { "LOGFILENAME", "" }, { "CTAB", "Model" }, { "TILEMODE", (short)1 }, { "INSUNITS", (short)6 }, { "LUNITS", (short)2 },
        };

        /// <summary>A variable nobody set reads as null (the host would throw for an unknown name).</summary>
        public static object GetSystemVariable(string name)
        {
            lock (SystemVariables) return SystemVariables.TryGetValue(name ?? "", out var v) ? v : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            lock (SystemVariables) SystemVariables[name ?? ""] = value;
        }

        public static Window MainWindow { get; } = new Window();
    }

    /// <summary>The application's main window; the stand-in has no real window, its handle is zero.</summary>
    public sealed partial class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The full-product application class: the same state as Core.Application.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Core.Window MainWindow => Core.Application.MainWindow;
        public static Version Version => Core.Application.Version;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];

        /// <summary>How often the drawing was regenerated / the screen updated (the stand-in draws nothing).</summary>
        public int StandInRegenCount { get; private set; }
        public int StandInUpdateCount { get; private set; }

        public void Regen() => StandInRegenCount++;
        public void UpdateScreen() => StandInUpdateCount++;

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects ?? new ObjectId[0];
        public ObjectId[] StandInImpliedSelection => _implied;
    }
}
