// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices, .EditorInput, .GraphicsSystem,
// .Runtime): not the real product. What the Civil 3D automation assembly adds to the core: the
// application's system variables and main window, the full-product Application class, the editor's
// regen/view calls and the implied selection.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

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

        /// <summary>
        /// Any name is stored with any value and no type check, so a misspelt name or a wrong type
        /// goes in quietly; the host throws for a name it does not know.
        /// </summary>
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
    /// <summary>INSUNITS codes.</summary>
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Yards = 10 }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);
    public partial class DatabaseIOEventArgs : EventArgs { }

    /// <summary>The runtime class of an object, named as the host names it (AcDb... / AeccDb...).</summary>
    public sealed partial class RXClass
    {
        internal RXClass(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// The DXF name is the class name here, such as AcDbLine, while the host gives the DXF
        /// entity name, such as LINE.
        /// </summary>
        public string DxfName => Name;
        private static readonly Dictionary<string, string> CivilNames = new Dictionary<string, string>
        { { "TinSurface", "AeccDbSurfaceTin" }, { "TinVolumeSurface", "AeccDbSurfaceTinVolume" }, { "Profile", "AeccDbVAlignment" }, { "ProfileView", "AeccDbProfileView" } };
        internal static RXClass Of(Type t)
        {
            if (CivilNames.TryGetValue(t.Name, out var n)) return new RXClass(n) { Type = t };
            // Other names are built from the namespace prefix plus the .NET type name, so DBText
            // gives AcDbDBText here, where the host's class is AcDbText.
            return new RXClass((t.Namespace ?? "").StartsWith("Autodesk.Civil") ? "AeccDb" + t.Name : t.Namespace != null && t.Namespace.StartsWith("Autodesk.Aec") ? "AecDb" + t.Name : "AcDb" + t.Name) { Type = t };
        }
    }

    public partial struct ObjectId
    {
        public RXClass ObjectClass => Obj == null ? new RXClass("") : RXClass.Of(Obj.GetType());
        /// <summary>
        /// This is the object's handle value, not a pointer to the object in memory as in the host.
        /// </summary>
        public IntPtr OldIdPtr => new IntPtr(Handle.Value);
        /// <summary>
        /// With no open transaction the object comes back directly; the host throws when there is
        /// no top transaction.
        /// </summary>
        public DBObject GetObject(OpenMode mode)
        {
            var tr = Database?.TransactionManager.TopTransaction;
            return tr != null ? tr.GetObject(this, mode) : Obj;
        }
    }

    public sealed partial class Database
    {
        private ObjectId _nod, _textStyles;

        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;
        public bool TileMode { get; set; } = true;
        public event DatabaseIOEventHandler SaveComplete;

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            lock (_objects)
                if (_objects.TryGetValue(objHandle.Value, out var obj)) { id = obj.ObjectId; return true; }
            id = ObjectId.Null;
            return false;
        }

        /// <summary>The named objects dictionary; made on first use and kept even if that transaction is undone.</summary>
        public ObjectId NamedObjectsDictionaryId { get { lock (_objects) if (_nod.IsNull) _nod = RegisterKept(new DBDictionary(), ObjectId.Null); return _nod; } }

        public ObjectId TextStyleTableId
        {
            get
            {
                lock (_objects)
                {
                    if (!_textStyles.IsNull) return _textStyles;
                    var t = new TextStyleTable();
                    _textStyles = RegisterKept(t, ObjectId.Null);
                    t.AddKept(new TextStyleTableRecord { Name = "Standard" });
                    return _textStyles;
                }
            }
        }

        /// <summary>Re-reads the given external references from their paths.</summary>
        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
            // Each id is only checked to be an external reference; no file is read again, unlike
            // the host, which reloads the drawings.
            foreach (ObjectId id in xrefIds)
                if (!(id.Obj is BlockTableRecord b) || !b.IsFromExternalReference) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not an external reference.");
        }

        /// <summary>
        /// The sharing argument is ignored: the drawing is always read as OpenForReadAndAllShare.
        /// </summary>
        public void ReadDwgFile(string fileName, System.IO.FileShare fileSharing, bool allowCPConversion, string password) =>
            ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, allowCPConversion, password);

        internal void RaiseSaveComplete() => SaveComplete?.Invoke(this, new DatabaseIOEventArgs());

        /// <summary>Registers an object that belongs to the drawing from its start (not undone with a transaction).</summary>
        internal ObjectId RegisterKept(DBObject obj, ObjectId owner)
        {
            long handle;
            lock (_objects) { handle = _nextHandle++; _objects[handle] = obj; }
            obj.SetIdentity(this, handle);
            obj.OwnerId = owner;
            return obj.ObjectId;
        }
    }

    public abstract partial class DBObject
    {
        public ObjectId ExtensionDictionary { get; private set; }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull && !ExtensionDictionary.IsErased) return;
            if (Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The object is not in a database.");
            Database.TransactionManager.Touch(this);
            ExtensionDictionary = Database.Register(new DBDictionary(), ObjectId);
        }
    }

    public partial class DBObjectCollection { }

    public abstract partial class SymbolTable
    {
        internal ObjectId AddKept(SymbolTableRecord record)
        {
            var id = Database.RegisterKept(record, ObjectId);
            _records.Add(record);
            return id;
        }
    }

    public sealed partial class TextStyleTable : SymbolTable { }
    public sealed partial class TextStyleTableRecord : SymbolTableRecord { }

    public sealed partial class Transaction
    {
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (forceOpenOnLockedLayer && mode == OpenMode.ForWrite && !id.IsNull && id.Obj.Database != null && !(id.Obj.IsErased && !openErased)) { Touch(id.Obj); return id.Obj; }
            return GetObject(id, mode, openErased);
        }
    }

    public sealed partial class TransactionManager
    {
        /// <summary>
        /// An ordinary transaction comes back here, where the host returns an OpenCloseTransaction.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
    }

    public abstract partial class Entity
    {
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    }

    public sealed partial class DBText
    {
        public ObjectId TextStyleId { get; set; }
    }

    public sealed partial class MText
    {
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    }

    public sealed partial class BlockReference
    {
        private AttributeCollection _attributes;
        public AttributeCollection AttributeCollection => _attributes ?? (_attributes = new AttributeCollection(this));
        /// <summary>
        /// The normal is always the world Z axis here, whatever the insert's orientation; the host
        /// returns the reference's own normal.
        /// </summary>
        public Geometry.Vector3d Normal => Geometry.Vector3d.ZAxis;
    }

    /// <summary>The attributes of one block reference.</summary>
    public sealed partial class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private List<ObjectId> _ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _ids.Count(i => !i.IsErased);
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (_owner.Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The block reference is not in a database.");
            var id = _owner.Database.Register(attribute, _owner.ObjectId);
            _ids.Add(id);
            _owner.Database.TransactionManager.OnUndo(() => _ids.Remove(id));
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Text of an attribute: the placement fields of single-line text plus its tag.</summary>
    public abstract partial class AttributeText : Entity
    {
        public string Tag { get; set; } = "";
        public string TextString { get; set; } = "";
        public Geometry.Point3d Position { get; set; }
        public Geometry.Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }
        /// <summary>
        /// The box is estimated from the character count, height, width factor and a fixed
        /// character width, while the host measures the font's glyphs.
        /// </summary>
        public override Extents3d GeometricExtents => Extents3d.Of(StandInText.Box(Position, TextString.Length * Height * StandInText.CharWidth * WidthFactor, Height, 0, 0, Rotation));
        public override void TransformBy(Geometry.Matrix3d m)
        {
            Rotation = StandInText.AngleAfter(Rotation, m); Height *= m.ScaleFactor;
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
        }
    }

    public sealed partial class AttributeDefinition : AttributeText
    {
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
    }

    public sealed partial class AttributeReference : AttributeText
    {
        /// <summary>Takes the definition's tag, text and placement, moved by the insert's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Geometry.Matrix3d blockTransform)
        {
            Tag = definition.Tag; TextString = definition.TextString; Height = definition.Height; Rotation = definition.Rotation;
            WidthFactor = definition.WidthFactor; HorizontalMode = definition.HorizontalMode; VerticalMode = definition.VerticalMode;
            Position = definition.Position; AlignmentPoint = definition.AlignmentPoint; Layer = definition.Layer; TextStyleId = definition.TextStyleId;
            TransformBy(blockTransform);
        }
    }

    /// <summary>A dictionary of named objects owned by the database or by another object.</summary>
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<(string Key, DBObject Value)> _entries = new List<(string, DBObject)>();

        public int Count => Live().Count();
        public bool Contains(string entryName) => Find(entryName) != null;
        public bool Contains(ObjectId id) => Live().Any(e => e.Value.ObjectId == id);
        public ObjectId GetAt(string entryName) => Find(entryName)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + entryName);

        /// <summary>Adds or replaces an entry; an object not yet in the database joins it, owned by this dictionary.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The dictionary is not in a database.");
            Database.TransactionManager.Touch(this);
            if (newValue.Database == null) Database.Register(newValue, ObjectId);
            int i = _entries.FindIndex(e => !e.Value.IsErased && string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _entries[i] = (searchKey, newValue); else _entries.Add((searchKey, newValue));
            return newValue.ObjectId;
        }

        public void Remove(string key)
        {
            Database?.TransactionManager.Touch(this);
            _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() { foreach (var e in Live().ToList()) yield return new DBDictionaryEntry(e.Key, e.Value.ObjectId); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void SetKept(string key, DBObject value)
        {
            if (value.Database == null) Database.RegisterKept(value, ObjectId);
            _entries.Add((key, value));
        }

        private IEnumerable<(string Key, DBObject Value)> Live() => _entries.Where(e => !e.Value.IsErased);
        private DBObject Find(string key) => Live().FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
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

    /// <summary>Old-style 2-D polyline; the stand-in never makes one, it is only tested for.</summary>
    public sealed partial class Polyline2d : Curve
    {
    }

    /// <summary>3-D polyline through its vertices (straight pieces).</summary>
    public sealed partial class Polyline3d : Curve
    {
        private List<Geometry.Point3d> _points = new List<Geometry.Point3d>();
        private bool _closed;
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Geometry.Point3dCollection vertices, bool closed) { _points = vertices.Items.ToList(); _closed = closed; }
        internal override bool IsClosedCurve => _closed;
        internal override List<Geometry.StandInSeg> StandInSegs
        {
            get
            {
                var segs = new List<Geometry.StandInSeg>();
                int n = _points.Count, count = _closed ? n : n - 1;
                for (int i = 0; i < count && n > 1; i++) segs.Add(new Geometry.StandInLineSeg(_points[i], _points[(i + 1) % n]));
                return segs;
            }
        }
        public override void TransformBy(Geometry.Matrix3d transform) => _points = _points.Select(p => p.TransformBy(transform)).ToList();
    }

    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
    }

    /// <summary>The host's services for the working database.</summary>
    public static partial class HostApplicationServices
    {
        private static Database _working;
        private static object _workingIn;
        /// <summary>A database set here stays the working one while the same drawing is active; another drawing
        /// becoming active makes its database the working one.</summary>
        public static Database WorkingDatabase
        {
            get { var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; return _working != null && _workingIn == active ? _working : active?.Database; }
            set { _working = value; _workingIn = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
        }
    }

    public sealed partial class LayerTableRecord { }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point2d
    {
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
    }

    public partial struct Vector2d
    {
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        public Vector2d GetNormal() { double l = Length; return l < 1e-300 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double d) => new Vector2d(a.X * d, a.Y * d);
        public static Vector2d operator *(double d, Vector2d a) => new Vector2d(a.X * d, a.Y * d);
        public static Vector2d operator /(Vector2d a, double d) => new Vector2d(a.X / d, a.Y / d);
        public override string ToString() => $"({X},{Y})";
    }

    public partial struct Vector3d
    {
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        /// <summary>Angle between the two vectors, 0..π.</summary>
        public double GetAngleTo(Vector3d v) => Math.Acos(Math.Max(-1, Math.Min(1, GetNormal().DotProduct(v.GetNormal()))));
    }

    public partial struct Matrix3d
    {
        /// <summary>The inverse of the affine transform.</summary>
        public Matrix3d Inverse()
        {
            var m = M;
            double a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], k = m[10];
            double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The matrix cannot be inverted.");
            var r = new double[]
            {
                (e * k - f * h) / det, (c * h - b * k) / det, (b * f - c * e) / det, 0,
                (f * g - d * k) / det, (a * k - c * g) / det, (c * d - a * f) / det, 0,
                (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0,
                0, 0, 0, 1
            };
            var t = new Matrix3d(r).Apply(new Point3d(m[3], m[7], m[11]));
            r[3] = -t.X; r[7] = -t.Y; r[11] = -t.Z;
            return new Matrix3d(r);
        }

        /// <summary>From the plane with this normal (its arbitrary-axis X and Y) to world coordinates.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
            var ay = n.CrossProduct(ax).GetNormal();
            return new Matrix3d(new double[] { ax.X, ay.X, n.X, 0, ax.Y, ay.Y, n.Y, 0, ax.Z, ay.Z, n.Z, 0, 0, 0, 0, 1 });
        }
    }

    public partial class Point3dCollection : IDisposable
    {
        /// <summary>
        /// Nothing is released here; the library's collection frees its native storage on disposal.
        /// </summary>
        public void Dispose() { }
    }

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

    /// <summary>The circular arc through three points.</summary>
    public partial class CircularArc2d
    {
        public CircularArc2d(Point2d startPoint, Point2d point, Point2d endPoint)
        {
            double ax = startPoint.X, ay = startPoint.Y, bx = point.X, by = point.Y, cx = endPoint.X, cy = endPoint.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The three points are on one line.");
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            Center = new Point2d(ux, uy);
            Radius = Center.GetDistanceTo(startPoint);
        }
        public Point2d Center { get; }
        public double Radius { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Keyword = -5005, Cancel = -5002, OK = 5100, Error = -5001, Other = 5028 }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string value) { Status = status; StringResult = value; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public partial class PromptStringOptions
    {
        public PromptStringOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowSpaces { get; set; }
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>A set of picked objects.</summary>
    public abstract partial class SelectionSet : IEnumerable<SelectedObject>
    {
        public abstract ObjectId[] GetObjectIds();
        public int Count => GetObjectIds().Length;
        public IEnumerator<SelectedObject> GetEnumerator()
        {
            foreach (var id in GetObjectIds()) yield return new SelectedObject(id);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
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
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed partial class Editor
    {
        private DatabaseServices.ViewTableRecord _view;
        private readonly Queue<string> _answers = new Queue<string>();

        /// <summary>Answers the stand-in's user gives to the next prompts (none left, even after StandInHost.AnswerWanted:
        /// the prompt is cancelled).</summary>
        public void StandInAnswer(string answer) { lock (_answers) _answers.Enqueue(answer); }

        /// <summary>
        /// AllowSpaces is ignored: each queued answer is returned whole, spaces included, whereas
        /// the host ends input at a space when spaces are not allowed.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            WriteMessage("\n" + options.Message);
            bool given;
            lock (_answers) given = _answers.Count > 0;
            if (!given) ApplicationServices.StandInHost.AnswerWanted?.Invoke(this);
            lock (_answers)
                return _answers.Count == 0 ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, _answers.Dequeue());
        }

        /// <summary>The implied selection: OK with the set, Error when nothing is selected.</summary>
        public PromptSelectionResult SelectImplied() =>
            _implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(_implied));

        /// <summary>The view in the current viewport (initially 100 x 100 units around the origin).</summary>
        public DatabaseServices.ViewTableRecord GetCurrentView() => (_view ?? new DatabaseServices.ViewTableRecord { CenterPoint = Point2d.Origin, Height = 100, Width = 100 }).Copy();
        public void SetCurrentView(DatabaseServices.ViewTableRecord value) => _view = value.Copy();

        /// <summary>Screen pixel of a world point in viewport number: the stand-in's screen shows the current
        /// view at 10 pixels per unit, with the view's top-left corner at pixel (0, 0).</summary>
        public System.Drawing.Point PointToScreen(Point3d pt, int viewportNumber)
        {
            var v = GetCurrentView();
            return new System.Drawing.Point((int)Math.Round((pt.X - (v.CenterPoint.X - v.Width / 2)) * 10), (int)Math.Round(((v.CenterPoint.Y + v.Height / 2) - pt.Y) * 10));
        }
    }
}
