// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not the real product.
// Text, multiline text, hatches, dimensions (measured exactly), leaders and block references.
// Text has no font here: each character is taken as 0.6 of the text height wide.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    internal static class StandInText
    {
        public const double CharWidth = 0.6;

        /// <summary>Corners of a box w x h whose reference point (at fractions fx, fy of the box) sits at p, turned by rotation.</summary>
        public static IEnumerable<Point3d> Box(Point3d p, double w, double h, double fx, double fy, double rotation)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            foreach (var (u, v) in new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) })
            {
                double x = (u - fx) * w, y = (v - fy) * h;
                yield return new Point3d(p.X + x * c - y * s, p.Y + x * s + y * c, p.Z);
            }
        }

        public static double AngleAfter(double rotation, Matrix3d m)
        {
            var d = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(m);
            return Math.Atan2(d.Y, d.X);
        }
    }

    public sealed partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public string TextString { get; set; } = "";
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }

        /// <summary>Left/base text hangs from Position; any other justification is placed around AlignmentPoint.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                double w = Height * WidthFactor * StandInText.CharWidth * Math.Max(1, TextString.Length);
                bool left = HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
                double fx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? 0.5 : HorizontalMode == TextHorizontalMode.TextRight ? 1 : 0;
                double fy = VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? 0.5 : VerticalMode == TextVerticalMode.TextTop ? 1 : 0;
                return Extents3d.Of(StandInText.Box(left ? Position : AlignmentPoint, w, Height, fx, fy, Rotation));
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Rotation = StandInText.AngleAfter(Rotation, transform);
            Height *= transform.ScaleFactor;
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
        }
    }

    /// <summary>Multiline text: Location is its top-left corner; lines break at \P.</summary>
    public sealed partial class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public string Text => Contents.Replace("\\P", "\n");
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }

        public override Extents3d GeometricExtents
        {
            get
            {
                var lines = Text.Split('\n');
                double w = Math.Max(Width, TextHeight * StandInText.CharWidth * lines.Max(l => l.Length));
                return Extents3d.Of(StandInText.Box(Location, w, TextHeight * lines.Length, 0, 1, Rotation));
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Rotation = StandInText.AngleAfter(Rotation, transform);
            TextHeight *= transform.ScaleFactor; Width *= transform.ScaleFactor;
            Location = Location.TransformBy(transform);
        }
    }

    /// <summary>Hatch over closed boundary loops; the area is the outer loops' less the others'.</summary>
    public sealed partial class Hatch : Entity
    {
        private List<(HatchLoopTypes Type, List<StandInSeg> Segs)> _loops = new List<(HatchLoopTypes, List<StandInSeg>)>();
        public string PatternName { get; private set; } = "";
        public HatchPatternType PatternType { get; private set; }
        public double PatternScale { get; set; } = 1.0;
        public double PatternAngle { get; set; }
        public bool Associative { get; set; }
        public int NumberOfLoops => _loops.Count;

        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            if (string.IsNullOrWhiteSpace(patternName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Pattern name required.");
            PatternType = patternType; PatternName = patternName;
        }

        /// <summary>The curves must be in the database and close up, one after another, into one loop.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var segs = new List<StandInSeg>();
            foreach (ObjectId id in dbObjIds)
            {
                if (!(id.Obj is Curve c) || c.Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Loop objects must be curves in the database.");
                segs.AddRange(c.StandInSegs);
            }
            if (segs.Count == 0 || segs[segs.Count - 1].End.DistanceTo(segs[0].Start) > 1e-6)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The loop is not closed.");
            _loops.Add((loopType, segs));
        }

        /// <summary>
        /// Does nothing in this stub. In AutoCAD, EvaluateHatch evaluates the hatch and builds its
        /// pattern geometry.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        public double Area
        {
            get
            {
                double outer = 0, inner = 0;
                foreach (var (type, segs) in _loops)
                {
                    double a = Math.Abs(segs.Sum(s => s.AreaTerm));
                    if ((type & (HatchLoopTypes.Outermost | HatchLoopTypes.External)) != 0 || _loops.Count == 1) outer += a; else inner += a;
                }
                return outer - inner;
            }
        }

        internal override List<StandInSeg> StandInSegs => _loops.SelectMany(l => l.Segs).ToList();
        public override void TransformBy(Matrix3d transform) =>
            _loops = _loops.Select(l => (l.Type, l.Segs.Select(s => s.Transform(transform)).ToList())).ToList();
    }

    public abstract partial class Dimension : Entity
    {
        public ObjectId DimensionStyle { get; set; }
        /// <summary>Text shown instead of the measurement; empty shows the measurement.</summary>
        public string DimensionText { get; set; } = "";
        public abstract double Measurement { get; }
        internal abstract IEnumerable<Point3d> DefiningPoints { get; }
        public override Extents3d GeometricExtents => Extents3d.Of(DefiningPoints);
    }

    /// <summary>Linear dimension measured along the direction given by Rotation.</summary>
    public sealed partial class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        { Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
        internal override IEnumerable<Point3d> DefiningPoints => new[] { XLine1Point, XLine2Point, DimLinePoint };
        public override void TransformBy(Matrix3d m)
        { Rotation = StandInText.AngleAfter(Rotation, m); XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public sealed partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        { XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
        internal override IEnumerable<Point3d> DefiningPoints => new[] { XLine1Point, XLine2Point, DimLinePoint };
        public override void TransformBy(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public sealed partial class RadialDimension : Dimension
    {
        public RadialDimension() { }
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle; }
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        internal override IEnumerable<Point3d> DefiningPoints => new[] { Center, ChordPoint };
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); ChordPoint = ChordPoint.TransformBy(m); LeaderLength *= m.ScaleFactor; }
    }

    public sealed partial class DiametricDimension : Dimension
    {
        public DiametricDimension() { }
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { ChordPoint = chordPoint; FarChordPoint = farChordPoint; LeaderLength = leaderLength; DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle; }
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
        internal override IEnumerable<Point3d> DefiningPoints => new[] { ChordPoint, FarChordPoint };
        public override void TransformBy(Matrix3d m) { ChordPoint = ChordPoint.TransformBy(m); FarChordPoint = FarChordPoint.TransformBy(m); LeaderLength *= m.ScaleFactor; }
    }

    /// <summary>Leader line through its vertices; the arrowhead is at the first one.</summary>
    public sealed partial class Leader : Entity
    {
        private List<Point3d> _vertices = new List<Point3d>();
        public int NumVertices => _vertices.Count;
        public Point3d VertexAt(int index) => _vertices[index];
        public bool AppendVertex(Point3d pt) { _vertices.Add(pt); return true; }
        public bool HasArrowHead { get; set; } = true;
        public ObjectId Annotation { get; set; }
        public ObjectId DimensionStyle { get; set; }
        /// <summary>
        /// Does nothing in this stub. In AutoCAD, EvaluateLeader recomputes the leader's geometry.
        /// </summary>
        public void EvaluateLeader() { }
        internal override List<StandInSeg> StandInSegs =>
            _vertices.Zip(_vertices.Skip(1), (a, b) => (StandInSeg)new StandInLineSeg(a, b)).ToList();
        public override Extents3d GeometricExtents => Extents3d.Of(_vertices);
        public override void TransformBy(Matrix3d m) => _vertices = _vertices.Select(p => p.TransformBy(m)).ToList();
    }

    /// <summary>An insert of a block (or external reference) at a position, turned and scaled.</summary>
    public sealed partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }
        /// <summary>
        /// This stub keeps a single uniform scale. AutoCAD's BlockReference keeps a scale for each
        /// axis in ScaleFactors, a Scale3d.
        /// </summary>
        public double ScaleFactor { get; set; } = 1.0;
        public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactor, Point3d.Origin);

        private IEnumerable<Entity> Contents => (BlockTableRecord.Obj as BlockTableRecord)?.Entities ?? Enumerable.Empty<Entity>();

        /// <summary>The block's own entities placed where this insert puts them; an empty block gives its insertion point.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d> { Position };
                foreach (var e in Contents)
                {
                    try { var x = e.GetTransformedCopy(BlockTransform).GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); }
                    catch (Runtime.Exception) { }
                }
                return Extents3d.Of(pts.Count > 1 ? pts.Skip(1) : pts);
            }
        }

        public override void Explode(DBObjectCollection entitySet) { foreach (var e in Contents) entitySet.Add(e.GetTransformedCopy(BlockTransform)); }

        public override void TransformBy(Matrix3d m)
        {
            Rotation = StandInText.AngleAfter(Rotation, m);
            ScaleFactor *= m.ScaleFactor;
            Position = Position.TransformBy(m);
        }
    }
}
