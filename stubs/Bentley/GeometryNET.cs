// Stand-in for the host's geometry API (Bentley.GeometryNET): not the real product.
// Plain value types and curves with exact math for lines, line strings and circular arcs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bentley.GeometryNET
{
    /// <summary>
    /// Imitates the host geometry types as plain structs and classes. Points, vectors and ranges
    /// are bare fields, and a range grows by taking the per-axis minimum and maximum of each point
    /// it is given. An arc is evaluated from its center and two axis vectors at an angle taken from
    /// its start plus a fraction of its sweep. A curve primitive holds a line, an arc or a point
    /// list, and reports through its TryGet methods which of these it holds.
    /// </summary>
    public struct DPoint3d
    {
        public double X, Y, Z;
        public DPoint3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
    }

    public struct DVector3d
    {
        public double X, Y, Z;
        public DVector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Angle
    {
        public double Radians;
        public double Degrees => Radians * 180.0 / Math.PI;
        public bool IsFullCircle => Math.Abs(Math.Abs(Radians) - 2 * Math.PI) < 1e-12;
    }

    /// <summary>Rotation matrix; text in the stand-in is unrotated, so this is a plan rotation.</summary>
    public struct DMatrix3d
    {
        internal double RotationRadians;
        /// <summary>
        /// In this stub this always returns true and reports the stored plan angle, whereas the
        /// library returns false for a matrix that is not a rotation about the Z axis.
        /// </summary>
        public bool IsXYRotation(out Angle angle) { angle = new Angle { Radians = RotationRadians }; return true; }
        public DVector3d GetColumn(int i) => i == 0
            ? new DVector3d(Math.Cos(RotationRadians), Math.Sin(RotationRadians), 0)
            : i == 1 ? new DVector3d(-Math.Sin(RotationRadians), Math.Cos(RotationRadians), 0) : new DVector3d(0, 0, 1);
    }

    public struct DRange3d
    {
        public DPoint3d Low, High;
        public static DRange3d NullRange => new DRange3d
        {
            Low = new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue),
            High = new DPoint3d(double.MinValue, double.MinValue, double.MinValue)
        };
        public bool IsNull() => Low.X > High.X;
        internal void Extend(DPoint3d p)
        {
            Low = new DPoint3d(Math.Min(Low.X, p.X), Math.Min(Low.Y, p.Y), Math.Min(Low.Z, p.Z));
            High = new DPoint3d(Math.Max(High.X, p.X), Math.Max(High.Y, p.Y), Math.Max(High.Z, p.Z));
        }
        internal static DRange3d Of(IEnumerable<DPoint3d> points)
        {
            var r = NullRange;
            foreach (var p in points) r.Extend(p);
            return r;
        }
    }

    public struct DSegment3d
    {
        public DPoint3d StartPoint, EndPoint;
        public DSegment3d(DPoint3d start, DPoint3d end) { StartPoint = start; EndPoint = end; }
    }

    /// <summary>Ellipse or arc: Center + Vector0 cos(t) + Vector90 sin(t), t from the start angle over the sweep.</summary>
    public struct DEllipse3d
    {
        public DPoint3d Center;
        public DVector3d Vector0, Vector90;
        internal double StartRadians;
        public Angle SweepAngle;

        public DPoint3d PointAtFraction(double f)
        {
            double t = StartRadians + f * SweepAngle.Radians;
            return new DPoint3d(Center.X + Vector0.X * Math.Cos(t) + Vector90.X * Math.Sin(t),
                                Center.Y + Vector0.Y * Math.Cos(t) + Vector90.Y * Math.Sin(t),
                                Center.Z + Vector0.Z * Math.Cos(t) + Vector90.Z * Math.Sin(t));
        }

        /// <summary>
        /// In this stub the normal is always set to +Z, whereas the library derives it from the two
        /// axis vectors, so a tilted circle still reports a plan normal here.
        /// </summary>
        public bool IsCircular(out double radius, out DVector3d normal)
        {
            double a = Math.Sqrt(Vector0.X * Vector0.X + Vector0.Y * Vector0.Y + Vector0.Z * Vector0.Z);
            double b = Math.Sqrt(Vector90.X * Vector90.X + Vector90.Y * Vector90.Y + Vector90.Z * Vector90.Z);
            double dot = Vector0.X * Vector90.X + Vector0.Y * Vector90.Y + Vector0.Z * Vector90.Z;
            radius = a;
            normal = new DVector3d(0, 0, 1);
            return Math.Abs(a - b) <= 1e-10 * Math.Max(1, a) && Math.Abs(dot) <= 1e-10 * Math.Max(1, a * b);
        }

        public bool IsFull() => Math.Abs(SweepAngle.Radians) >= 2 * Math.PI - 1e-12;

        /// <summary>Exact plan range: the end points plus every axis extreme inside the sweep.</summary>
        internal IEnumerable<DPoint3d> RangePoints()
        {
            yield return PointAtFraction(0);
            yield return PointAtFraction(1);
            double sweep = SweepAngle.Radians;
            for (int k = -8; k <= 8; k++)
            {
                double f = (k * Math.PI / 2 - StartRadians) / sweep;
                if (sweep != 0 && f > 0 && f < 1) yield return PointAtFraction(f);
            }
        }
    }

    public class CurvePrimitive
    {
        internal DSegment3d? Line;
        internal DEllipse3d? Arc;
        internal List<DPoint3d>? Points;

        public bool TryGetLine(out DSegment3d segment) { segment = Line ?? default; return Line.HasValue; }
        public bool TryGetArc(out DEllipse3d ellipse) { ellipse = Arc ?? default; return Arc.HasValue; }
        public bool TryGetLineString(List<DPoint3d> points)
        {
            if (Points == null) return false;
            points.AddRange(Points);
            return true;
        }
        public CurveVector? GetChildCurveVector() => null;
        public bool FractionToPoint(double f, out DPoint3d point)
        {
            point = Arc.HasValue ? Arc.Value.PointAtFraction(f) : default;
            return Arc.HasValue;
        }
    }

    public class CurveVector
    {
        public enum BoundaryType { None, Open, Outer }
        internal readonly List<CurvePrimitive> Primitives = new List<CurvePrimitive>();
        internal BoundaryType Boundary;

        public int Count => Primitives.Count;
        public CurvePrimitive GetPrimitive(int index) => Primitives[index];

        public static CurveVector CreateLinear(IList<DPoint3d> points, BoundaryType boundary, bool closed)
        {
            var cv = new CurveVector { Boundary = boundary };
            cv.Primitives.Add(new CurvePrimitive { Points = points.ToList() });
            return cv;
        }

        internal static CurveVector Of(CurvePrimitive primitive)
        {
            var cv = new CurveVector { Boundary = BoundaryType.Open };
            cv.Primitives.Add(primitive);
            return cv;
        }
    }
}
