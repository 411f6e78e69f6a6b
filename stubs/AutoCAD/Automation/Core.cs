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

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    /// <summary>The host's services for the working database.</summary>
    public static partial class HostApplicationServices
    {
        public static Database WorkingDatabase
        {
            get => _working ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _working = value;
        }
        private static Database _working;
    }

    public static partial class SymbolUtilityServices
    {
    }

    /// <summary>A dictionary of named objects owned by the database or by another object.</summary>
    public partial class DBDictionary : DBObject, System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<(string Key, DBObject Value)> _entries = new System.Collections.Generic.List<(string, DBObject)>();
        public System.Collections.IEnumerator GetEnumerator() { foreach (var e in _entries.ToArray()) if (!e.Value.IsErased) yield return new DBDictionaryEntry(e.Key, e.Value.ObjectId); }
    }

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed partial class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public sealed partial class Polyline2d : Curve
    {
    }

    public sealed partial class Polyline3d : Curve
    {
    }

    public sealed partial class AttributeReference : Entity
    {
    }

    public sealed partial class AttributeDefinition : Entity
    {
    }

    public sealed partial class TextStyleTable : SymbolTable { }

    public partial class ObjectContext
    {
    }

    public partial class ObjectContextCollection : System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<ObjectContext> _items = new System.Collections.Generic.List<ObjectContext>();
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class AnnotationScale : ObjectContext
    {
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    public partial class LineSegment3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
    }

    public partial class CircularArc2d
    {
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Keyword = -5005, Cancel = -5002, OK = 5100, Error = -5001, Other = 5028 }

    public partial class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; }
    }

    public partial class PromptStringOptions
    {
    }

    public partial class PromptSelectionResult
    {
        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; internal set; }
    }

    /// <summary>A set of picked objects.</summary>
    public abstract partial class SelectionSet : System.Collections.IEnumerable
    {
        public abstract ObjectId[] GetObjectIds();
        public int Count => GetObjectIds().Length;
        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (var id in GetObjectIds()) yield return new SelectedObject { ObjectId = id };
        }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new StandInSelectionSet(ids);
    }

    internal sealed class StandInSelectionSet : SelectionSet
    {
        private readonly ObjectId[] _ids;
        public StandInSelectionSet(ObjectId[] ids) { _ids = ids ?? new ObjectId[0]; }
        public override ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public partial class SelectedObject
    {
        public ObjectId ObjectId { get; internal set; }
    }
}
