// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): not the real product.
// Plain value types: points, vectors, an affine 4x4 matrix, point collections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public override string ToString() => $"({X},{Y})";
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Point3d Add(Vector3d v) => this + v;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public bool IsEqualTo(Point3d p) => DistanceTo(p) < 1e-10;
        public Point2d Convert2d() => new Point2d(X, Y);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l < 1e-300 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d DivideBy(double d) => new Vector3d(X / d, Y / d, Z / d);
        public Vector3d MultiplyBy(double d) => new Vector3d(X * d, Y * d, Z * d);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public bool IsZeroLength() => Length < 1e-12;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double d) => a.MultiplyBy(d);
        public static Vector3d operator *(double d, Vector3d a) => a.MultiplyBy(d);
        public static Vector3d operator /(Vector3d a, double d) => a.DivideBy(d);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    /// <summary>An unbounded line through two points (used to mirror).</summary>
    public partial class Line3d
    {
        public Line3d(Point3d point1, Point3d point2) { PointOnLine = point1; Direction = (point2 - point1).GetNormal(); }
        public Point3d PointOnLine { get; }
        public Vector3d Direction { get; }
    }

    /// <summary>Affine transform, row-major 4x4; points transform as columns.</summary>
    public partial struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix3d Identity => new Matrix3d(null);
        public double this[int row, int column] => M[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 });

        /// <summary>Right-handed rotation by angle (radians) about axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1
            };
            return Displacement(center - Point3d.Origin) * new Matrix3d(r) * Displacement(Point3d.Origin - center);
        }

        /// <summary>Reflection across a line (about the plane through it that holds the Z axis).</summary>
        public static Matrix3d Mirroring(Line3d line)
        {
            var d = line.Direction;
            var n = new Vector3d(-d.Y, d.X, 0).GetNormal();
            var r = new double[]
            {
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, 0, 0,
                -2 * n.X * n.Y, 1 - 2 * n.Y * n.Y, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1
            };
            var p = line.PointOnLine;
            return Displacement(p - Point3d.Origin) * new Matrix3d(r) * Displacement(Point3d.Origin - p);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;
        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            var m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        /// <summary>Uniform scale factor of the transform (length of the image of a unit X vector).</summary>
        internal double ScaleFactor => Apply(Vector3d.XAxis).Length;

        /// <summary>True when the transform mirrors (negative determinant of its 2-D part).</summary>
        internal bool IsMirroring { get { var m = M; return m[0] * m[5] - m[1] * m[4] < 0; } }
    }

    public partial class Point3dCollection : IEnumerable
    {
        private readonly List<Point3d> _items = new List<Point3d>();
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { _items.AddRange(points); }
        public int Count => _items.Count;
        public Point3d this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(Point3d p) { _items.Add(p); return _items.Count - 1; }
        public void Clear() => _items.Clear();
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(Point3d p) => _items.Contains(p);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        internal List<Point3d> Items => _items;
    }

    /// <summary>How a spline's knots are spaced between its fit points.</summary>
    public enum KnotParameterizationEnum { Chord = 0 }
}
