// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not the real product.
// The entity base class (layer, colour, linetype, extents, transforms, intersections) and points.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public partial struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            Extents3d? e = null;
            foreach (var p in points)
            {
                if (e == null) e = new Extents3d(p, p);
                else { var x = e.Value; x.AddPoint(p); e = x; }
            }
            return e ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);
        }

        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        private string _linetype = "ByLayer";
        /// <summary>A name the linetype table lacks (the entity's database, else the working one) throws,
        /// as the host does.</summary>
        public string Linetype
        {
            get => _linetype;
            set
            {
                var table = (Database ?? HostApplicationServices.WorkingDatabase)?.LinetypeTableId.Obj as LinetypeTable;
                if (table != null && !table.Has(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + value);
                _linetype = value;
            }
        }
        public double LinetypeScale { get; set; } = 1.0;
        public bool Visible { get; set; } = true;

        public ObjectId LayerId
        {
            get { var t = Database?.LayerTableId.Obj as LayerTable; return t != null && t.Has(Layer) ? t[Layer] : ObjectId.Null; }
            set { Layer = ((LayerTableRecord)value.Obj).Name; }
        }

        /// <summary>The current layer of the database; the rest keeps its defaults.</summary>
        public void SetDatabaseDefaults(Database db) => Layer = db.CurrentLayerName;
        /// <summary>
        /// An entity that is in no database is left unchanged here, whereas AutoCAD then takes the
        /// defaults from the working database; with either overload, AutoCAD also sets colour,
        /// linetype, linetype scale, lineweight, plot style and visibility, where this stub sets
        /// only the layer.
        /// </summary>
        public void SetDatabaseDefaults() { if (Database != null) SetDatabaseDefaults(Database); }

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d>();
                foreach (var s in StandInSegs) pts.AddRange(s.ExtremePoints());
                return Extents3d.Of(pts);
            }
        }

        public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }

        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        /// <summary>Adds to points where this entity meets another; the mode says which of the two
        /// may be extended past its ends.</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            bool extThis = intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth;
            bool extOther = intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth;
            var mine = StandInSegs;
            var theirs = entityPointer.StandInSegs;
            for (int i = 0; i < mine.Count; i++)
                for (int j = 0; j < theirs.Count; j++)
                    foreach (var hit in StandInCurveMath.Intersect(mine[i], extThis ? ExtendFlags(i) : (false, false), theirs[j], extOther ? entityPointer.ExtendFlags(j) : (false, false)))
                    {
                        var p = mine[i].At(hit.Item1);
                        bool seen = false;
                        foreach (Point3d q in points) if (q.DistanceTo(p) < 1e-9) seen = true;
                        if (!seen) points.Add(p);
                    }
        }

        /// <summary>The entity's outline as straight pieces and arcs; empty for entities without one.</summary>
        internal virtual List<StandInSeg> StandInSegs => new List<StandInSeg>();

        /// <summary>Which ends of piece i may run on when the entity is extended.</summary>
        internal virtual (bool, bool) ExtendFlags(int i) => (false, false);

        internal void CopyPropertiesFrom(Entity e)
        {
            Layer = e.Layer; Color = e.Color; Linetype = e.Linetype; LinetypeScale = e.LinetypeScale;
        }
    }

    public sealed partial class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }
}
