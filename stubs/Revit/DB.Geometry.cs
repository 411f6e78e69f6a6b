// Stand-in for the Revit API (RevitAPI.dll, Autodesk.Revit.DB geometry): not the real product.
// Points, transforms, boxes, lines and arcs computed exactly; references and locations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the Revit geometry types with exact arithmetic, so points, vectors, transforms,
    /// boxes, lines and arcs give computed results. Transforms map points and vectors through their
    /// origin and basis vectors, and curves, boxes and references are built on them.
    /// </summary>
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : this / length;
        }

        public bool IsAlmostEqualTo(XYZ other) => DistanceTo(other) < 1e-9;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public sealed class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
    }

    public class Transform
    {
        public Transform(Transform source) { Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; }
        private Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        /// <summary>Mirror in the plane: p - 2((p - o)·n)n.</summary>
        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal;
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            return new Transform
            {
                BasisX = Reflect(XYZ.BasisX), BasisY = Reflect(XYZ.BasisY), BasisZ = Reflect(XYZ.BasisZ),
                Origin = n * (2 * plane.Origin.DotProduct(n))
            };
        }

        /// <summary>Rotation by the angle about the axis through the point (right-hand rule).</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rotate(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        internal double Volume => Math.Abs((Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z));
        internal BoundingBoxXYZ Copy() => new BoundingBoxXYZ { Min = Min, Max = Max, Transform = new Transform(Transform), Enabled = Enabled };

        internal static BoundingBoxXYZ Of(params XYZ[] points) => new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
        };

        /// <summary>A box of the given width and depth centred on the point, from its z up by the height.</summary>
        internal static BoundingBoxXYZ Around(XYZ p, double halfX, double halfY, double below, double height)
            => new BoundingBoxXYZ { Min = new XYZ(p.X - halfX, p.Y - halfY, p.Z - below), Max = new XYZ(p.X + halfX, p.Y + halfY, p.Z + height) };
    }

    public sealed class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public Reference? Reference { get; internal set; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract double GetEndParameter(int index);
        /// <summary>The point at the parameter; normalized runs 0 to 1 along the curve.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        internal abstract Curve CreateTransformed(Transform t);
        internal Curve WithReference(Reference? reference) { var c = (Curve)MemberwiseClone(); c.Reference = reference; return c; }
    }

    public sealed class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        /// <summary>A bound line; ends closer than the short-curve tolerance throw.</summary>
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1.0 / 256.0) throw new ArgumentException("The curve is too short: its ends are closer than the short-curve tolerance.");
            return new Line(start, end);
        }

        public XYZ Direction => (_end - _start).Normalize();
        /// <summary>
        /// Any index other than 0 gives the end point here, unlike Revit, which throws for an index
        /// that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_end);
        /// <summary>
        /// Any index other than 0 gives the length here, unlike Revit, which throws for an index
        /// that is not 0 or 1.
        /// </summary>
        public override double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public override XYZ Evaluate(double parameter, bool normalized) => _start + (_end - _start) * (normalized ? parameter : parameter / Length);
        internal override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_start), t.OfPoint(_end)) { Reference = Reference };
    }

    public sealed class Arc : Curve
    {
        private readonly XYZ _xAxis, _yAxis;
        private readonly double _start, _end;

        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        { Center = center; Radius = radius; _start = start; _end = end; _xAxis = xAxis.Normalize(); _yAxis = yAxis.Normalize(); }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new ArgumentException("The arc needs a positive radius and an end angle past its start angle.");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        internal double Angle => _end - _start;
        private XYZ At(double a) => Center + _xAxis * (Radius * Math.Cos(a)) + _yAxis * (Radius * Math.Sin(a));
        /// <summary>
        /// Any index other than 0 gives the end point here, unlike Revit, which throws for an index
        /// that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);
        public override double Length => Radius * (_end - _start);
        /// <summary>
        /// Any index other than 0 gives the end angle here, unlike Revit, which throws for an index
        /// that is not 0 or 1.
        /// </summary>
        public override double GetEndParameter(int index) => index == 0 ? _start : _end;
        public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? _start + (_end - _start) * parameter : parameter);
        internal override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius, _start, _end, t.OfVector(_xAxis), t.OfVector(_yAxis)) { Reference = Reference };
    }

    public sealed class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        internal PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }
        public IList<XYZ> GetCoordinates() => _points.ToList();
    }

    public sealed class Solid : GeometryObject
    {
        internal Solid(double volume) { Volume = volume; }
        public double Volume { get; }
    }

    public sealed class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        /// <summary>
        /// Always zero in this stub, unlike Revit, which returns the mesh's triangle count.
        /// </summary>
        public int NumTriangles => 0;
        /// <summary>
        /// Always the invalid id in this stub, unlike Revit, which returns the id of the mesh's
        /// material.
        /// </summary>
        public ElementId MaterialElementId => ElementId.InvalidElementId;
    }

    public sealed class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public sealed class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public sealed class Options
    {
        public View? View { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Undefined;
        /// <summary>Once a view is set the detail level is the view's, and setting it throws.</summary>
        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set { if (View != null) throw new InvalidOperationException("The detail level cannot be set once a view is set."); _detailLevel = value; }
        }
    }

    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element?.Id ?? throw new ArgumentNullException(nameof(element));
            Element = element;
        }

        public ElementId ElementId { get; internal set; }
        internal Element Element { get; }
        /// <summary>For a face reference (left, right...), the point it passes through.</summary>
        internal XYZ? Point { get; set; }
        internal Curve? Curve { get; set; }
        internal XYZ Position => Point ?? Element.ReferencePoint();
    }

    public sealed class ReferenceArray : IEnumerable<Reference>
    {
        internal readonly List<Reference> Items = new List<Reference>();
        public void Append(Reference reference) => Items.Add(reference);
        public int Size => Items.Count;
        public IEnumerator<Reference> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Location { }

    public sealed class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public sealed class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }
}
