// Stand-in for RhinoCommon points, annotations, hatches and block instances: not the real product.
// Each keeps the points it was made from; text is measured as 0.6 x height per character.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Imitates RhinoCommon points, annotations, hatches and block instances as planes plus point
    /// lists with a rough text extent, enough for bounding boxes and transforms.
    /// </summary>
    public enum AnnotationType { Aligned, Rotated, Radius, Diameter, Leader, Text }

    public class DimensionStyle
    {
        public string Name { get; set; } = "Default";
        public double TextHeight { get; set; } = 1.0;
    }

    public class HatchPattern
    {
        public string Name { get; internal set; }
        public int Index { get; internal set; }
    }
}

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        internal Point() { }
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
        internal override GeometryBase Transformed(Transform x) => new Point(x.Apply(Location));
    }

    /// <summary>Base of the annotations: a plane and the points that define the annotation on it.</summary>
    public abstract class AnnotationBase : GeometryBase
    {
        internal Plane Plane;
        internal List<Point3d> Points = new List<Point3d>();
        internal string PlainText = "";
        internal override IEnumerable<Point3d> BoxPoints() => Points;
        internal T CopyTo<T>(T a, Transform x) where T : AnnotationBase
        {
            a.Plane = x.Apply(Plane); a.Points = Points.Select(x.Apply).ToList(); a.PlainText = PlainText;
            return a;
        }
    }

    public class TextEntity : AnnotationBase
    {
        private double height = 1.0;
        public double TextHeight { get => height; set { height = value; Layout(); } }
        private void Layout() => Points = new List<Point3d> { Plane.Origin, Plane.PointAt(0.6 * height * PlainText.Length, height) };

        /// <summary>
        /// Only the text, the plane and the style's text height are used here; the wrapped,
        /// rectWidth and rotationRadians arguments are ignored, though Rhino applies them.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var t = new TextEntity { Plane = plane, PlainText = text };
            t.TextHeight = style?.TextHeight ?? 1.0;
            return t;
        }
        internal override GeometryBase Transformed(Transform x) => CopyTo(new TextEntity { height = height }, x);
    }

    /// <summary>Distance between the two extension points, drawn through the dimension-line point.</summary>
    public class LinearDimension : AnnotationBase
    {
        internal LinearDimension() { }
        public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        {
            Plane = dimensionPlane;
            Points = new[] { extensionLine1End, extensionLine2End, pointOnDimensionLine }.Select(p => dimensionPlane.PointAt(p.X, p.Y)).ToList();
            PlainText = NumericValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        internal double NumericValue => Points[0].DistanceTo(Points[1]);
        internal override GeometryBase Transformed(Transform x) => CopyTo(new LinearDimension(), x);
    }

    public class RadialDimension : AnnotationBase
    {
        internal RadialDimension() { }
        /// <summary>
        /// The dimensionType argument is ignored, so the text is always the radius with an "R"
        /// prefix, where Rhino measures and shows a diameter for a Diameter dimension.
        /// </summary>
        public RadialDimension(AnnotationType dimensionType, Plane plane, Point3d centerPoint, Point3d radiusPoint, Point3d dimensionLinePoint)
        {
            Plane = plane; Points = new List<Point3d> { centerPoint, radiusPoint, dimensionLinePoint };
            PlainText = "R" + NumericValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        internal double NumericValue => Points[0].DistanceTo(Points[1]);
        internal override GeometryBase Transformed(Transform x) => CopyTo(new RadialDimension(), x);
    }

    public class Leader : AnnotationBase
    {
        /// <summary>
        /// The dimstyle argument is ignored in this stub, unlike Rhino, which formats the leader
        /// with it.
        /// </summary>
        public static Leader Create(string text, Plane plane, DimensionStyle dimstyle, Point3d[] points)
            => points == null || points.Length < 2 ? null : new Leader { Plane = plane, Points = points.ToList(), PlainText = text };
        internal override GeometryBase Transformed(Transform x) => CopyTo(new Leader(), x);
    }

    /// <summary>A hatch fills one closed planar boundary.</summary>
    public class Hatch : GeometryBase
    {
        internal Curve Boundary; internal int PatternIndex; internal double Rotation, Scale;
        /// <summary>
        /// The tolerance argument is ignored here, and each closed planar curve gives its own
        /// hatch.
        /// </summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => curves.Where(c => c.IsClosed && c.TryGetPlane(out _)).Select(c => new Hatch { Boundary = c, PatternIndex = hatchPatternIndex, Rotation = rotationRadians, Scale = scale }).ToArray();
        internal override IEnumerable<Point3d> BoxPoints() => Boundary.BoxPoints();
        internal override GeometryBase Transformed(Transform x) => new Hatch { Boundary = (Curve)Boundary.Transformed(x), PatternIndex = PatternIndex, Rotation = Rotation, Scale = Scale };
    }

    /// <summary>A placed block: the definition's geometry under a transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceDefinition Definition; internal Transform Xform;
        internal override IEnumerable<Point3d> BoxPoints()
            => Definition.Geometry.Select(g => (GeometryBase)g.Transformed(Xform * Transform.Translation(Point3d.Origin - Definition.BasePoint))).SelectMany(g => g.BoxPoints());
        internal override GeometryBase Transformed(Transform x) => new InstanceReferenceGeometry { Definition = Definition, Xform = x * Xform };
    }
}
