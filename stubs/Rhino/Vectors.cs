// Stand-in for RhinoCommon's value types (Rhino.Geometry points, vectors, planes, transforms, boxes):
// not the real product. Plain vector maths written for the calls the project makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public const int UnsetIntIndex = int.MinValue + 1;
        /// <summary>
        /// RhinoCommon sets ZeroTolerance to 2^-32, about 2.3e-10. This stub uses a much smaller
        /// value, and here it is also the cutoff below which Unitize gives false.
        /// </summary>
        public const double ZeroTolerance = 1e-12;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }

    /// <summary>
    /// RhinoCommon's UnitSystem has many more members, and its values for these units differ (for
    /// example Millimeters is 2 and Feet is 9). Here the six members are numbered 0 to 5 by
    /// position, so casting to or from int does not match the real enum.
    /// </summary>
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Inches, Feet }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        /// <summary>
        /// RhinoCommon's Unset point has every coordinate set to RhinoMath.UnsetValue, a large
        /// negative number. This stub uses NaN, so here Unset == Unset is false, and a check
        /// against the real sentinel value will not match.
        /// </summary>
        public static Point3d Unset => new Point3d(double.NaN, double.NaN, double.NaN);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator *(Point3d a, double f) => new Point3d(a.X * f, a.Y * f, a.Z * f);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool Unitize()
        {
            double l = Length;
            if (l < RhinoMath.ZeroTolerance) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        /// <summary>1 parallel, -1 antiparallel, 0 neither (within one degree), as RhinoCommon.</summary>
        public int IsParallelTo(Vector3d other)
        {
            double ll = Length * other.Length;
            if (ll <= 0) return 0;
            double cos = (this * other) / ll, tol = Math.Cos(Math.PI / 180.0);
            return cos >= tol ? 1 : cos <= -tol ? -1 : 0;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator *(double f, Vector3d v) => v * f;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d v, double f) => new Vector3d(v.X / f, v.Y / f, v.Z / f);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        internal Vector3d Unit { get { var u = this; u.Unitize(); return u; } }
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        /// <summary>X axis as given (unitized), Y made perpendicular to it in the plane of the two.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection.Unit;
            var z = Vector3d.CrossProduct(x, yDirection).Unit;
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit;
            var helper = Math.Abs(z.Z) > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
            var x = (helper - z * (helper * z)).Unit;
            Origin = origin; ZAxis = z; XAxis = x; YAxis = Vector3d.CrossProduct(z, x);
        }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public bool RemapToPlaneSpace(Point3d point, out Point3d planePoint)
        {
            var d = point - Origin;
            planePoint = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ); Max = new Point3d(maxX, maxY, maxZ);
        }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) { this = Empty; return; }
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
        public static BoundingBox Empty => new BoundingBox(1, 1, 1, -1, -1, -1);
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;
        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            return new BoundingBox(new[] { a.Min, a.Max, b.Min, b.Max });
        }
        internal static BoundingBox Intersection(BoundingBox a, BoundingBox b)
            => new BoundingBox(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z),
                               Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
        internal double Volume => IsValid ? (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z) : 0;
    }

    /// <summary>Affine transform: a 3x3 linear part M and a translation T (p' = M p + T).</summary>
    public struct Transform
    {
        /// <summary>
        /// Only the top three rows are stored. RhinoCommon's Transform is a full 4x4 matrix with
        /// public M00 to M33. This stub has no bottom row and treats it as fixed at 0, 0, 0, 1, so
        /// it cannot hold a projective transform.
        /// </summary>
        internal double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1 };

        public static Transform Translation(Vector3d v)
        {
            var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t;
        }

        /// <summary>Rotation by the right-hand rule about an axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            var a = axis.Unit;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            var r = new Transform
            {
                M00 = c + a.X * a.X * k, M01 = a.X * a.Y * k - a.Z * s, M02 = a.X * a.Z * k + a.Y * s,
                M10 = a.Y * a.X * k + a.Z * s, M11 = c + a.Y * a.Y * k, M12 = a.Y * a.Z * k - a.X * s,
                M20 = a.Z * a.X * k - a.Y * s, M21 = a.Z * a.Y * k + a.X * s, M22 = c + a.Z * a.Z * k,
            };
            return Translation(center - Point3d.Origin) * r * Translation(Point3d.Origin - center);
        }

        public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), factor, factor, factor);

        /// <summary>Scales along the plane's axes about its origin.</summary>
        public static Transform Scale(Plane plane, double xFactor, double yFactor, double zFactor)
        {
            Transform t = Identity;
            var axes = new[] { plane.XAxis, plane.YAxis, plane.ZAxis };
            var f = new[] { xFactor, yFactor, zFactor };
            // M = sum f_i * a_i a_i^T
            double[,] m = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                var a = new[] { axes[i].X, axes[i].Y, axes[i].Z };
                for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[r, c] += f[i] * a[r] * a[c];
            }
            t.M00 = m[0, 0]; t.M01 = m[0, 1]; t.M02 = m[0, 2];
            t.M10 = m[1, 0]; t.M11 = m[1, 1]; t.M12 = m[1, 2];
            t.M20 = m[2, 0]; t.M21 = m[2, 1]; t.M22 = m[2, 2];
            var o = plane.Origin;
            var mo = t.ApplyVector(o - Point3d.Origin);
            t.M03 = o.X - mo.X; t.M13 = o.Y - mo.Y; t.M23 = o.Z - mo.Z;
            return t;
        }

        /// <summary>Reflection in the plane through origin with the given normal.</summary>
        public static Transform Mirror(Point3d origin, Vector3d normal)
        {
            var n = normal.Unit;
            var r = new Transform
            {
                M00 = 1 - 2 * n.X * n.X, M01 = -2 * n.X * n.Y, M02 = -2 * n.X * n.Z,
                M10 = -2 * n.Y * n.X, M11 = 1 - 2 * n.Y * n.Y, M12 = -2 * n.Y * n.Z,
                M20 = -2 * n.Z * n.X, M21 = -2 * n.Z * n.Y, M22 = 1 - 2 * n.Z * n.Z,
            };
            return Translation(origin - Point3d.Origin) * r * Translation(Point3d.Origin - origin);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            r.M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20;
            r.M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21;
            r.M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22;
            r.M03 = a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03;
            r.M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20;
            r.M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21;
            r.M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22;
            r.M13 = a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13;
            r.M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20;
            r.M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21;
            r.M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22;
            r.M23 = a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23;
            return r;
        }

        internal Point3d Apply(Point3d p) => new Point3d(
            M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
            M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
            M20 * p.X + M21 * p.Y + M22 * p.Z + M23);

        internal Vector3d ApplyVector(Vector3d v) => new Vector3d(
            M00 * v.X + M01 * v.Y + M02 * v.Z,
            M10 * v.X + M11 * v.Y + M12 * v.Z,
            M20 * v.X + M21 * v.Y + M22 * v.Z);

        internal double Determinant =>
            M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

        /// <summary>Length factor when the linear part is a rotation/reflection times a uniform scale, else null.</summary>
        internal double? SimilarityFactor
        {
            get
            {
                var x = ApplyVector(Vector3d.XAxis); var y = ApplyVector(Vector3d.YAxis); var z = ApplyVector(Vector3d.ZAxis);
                double s = x.Length;
                bool same = Math.Abs(y.Length - s) < 1e-9 * Math.Max(1, s) && Math.Abs(z.Length - s) < 1e-9 * Math.Max(1, s);
                bool ortho = Math.Abs(x * y) < 1e-9 * Math.Max(1, s * s) && Math.Abs(y * z) < 1e-9 * Math.Max(1, s * s) && Math.Abs(x * z) < 1e-9 * Math.Max(1, s * s);
                return same && ortho ? s : (double?)null;
            }
        }

        internal Plane Apply(Plane p)
        {
            var r = p;
            r.Origin = Apply(p.Origin);
            r.XAxis = ApplyVector(p.XAxis).Unit; r.YAxis = ApplyVector(p.YAxis).Unit;
            r.ZAxis = Vector3d.CrossProduct(r.XAxis, r.YAxis).Unit;
            return r;
        }
    }
}
