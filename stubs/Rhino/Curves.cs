// Stand-in for RhinoCommon curves (Rhino.Geometry.Curve and its kinds): not the real product.
// A curve is a chain of exact segments, straight lines or elliptic arcs (circles being the equal-axis
// case); its parameter runs over [0, length], each segment taking a span equal to its own length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum CurveEnd { None, Start, End, Both }
    public enum CurveExtensionStyle { Line, Arc, Smooth }

    /// <summary>One piece of a curve: a line A-B, or an arc P(t) = C + cos(t) U + sin(t) V for t from T0 over Sweep.</summary>
    internal sealed class Seg
    {
        public bool IsArc;
        public Point3d A, B, C;
        public Vector3d U, V;
        public double T0, Sweep;

        public static Seg Line(Point3d a, Point3d b) => new Seg { A = a, B = b };
        public static Seg Arc(Point3d c, Vector3d u, Vector3d v, double t0, double sweep) => new Seg { IsArc = true, C = c, U = u, V = v, T0 = t0, Sweep = sweep };

        public Point3d At(double f)
        {
            if (!IsArc) return A + (B - A) * f;
            double t = T0 + Sweep * f;
            return C + U * Math.Cos(t) + V * Math.Sin(t);
        }

        public Vector3d Tangent(double f)
        {
            if (!IsArc) return (B - A).Unit;
            double t = T0 + Sweep * f;
            return ((U * -Math.Sin(t) + V * Math.Cos(t)) * Math.Sign(Sweep)).Unit;
        }

        public Point3d Start => At(0);
        public Point3d End => At(1);
        bool IsCircular => Math.Abs(U.Length - V.Length) < 1e-12 * Math.Max(1, U.Length) && Math.Abs(U * V) < 1e-12 * Math.Max(1, U * U);

        public double Length
        {
            get
            {
                if (!IsArc) return A.DistanceTo(B);
                if (IsCircular) return U.Length * Math.Abs(Sweep);
                int n = 2048; double h = 1.0 / n, sum = 0;       // Simpson's rule on |P'(t)|
                for (int i = 0; i <= n; i++)
                {
                    double t = T0 + Sweep * i * h;
                    double w = i == 0 || i == n ? 1 : (i % 2 == 1 ? 4 : 2);
                    sum += w * (U * -Math.Sin(t) + V * Math.Cos(t)).Length;
                }
                return sum * h / 3 * Math.Abs(Sweep);
            }
        }

        public Seg Sub(double f0, double f1) => IsArc ? Arc(C, U, V, T0 + Sweep * f0, Sweep * (f1 - f0)) : Line(At(f0), At(f1));
        public Seg Reversed() => IsArc ? Arc(C, U, V, T0 + Sweep, -Sweep) : Line(B, A);

        public Seg Transformed(Transform x) => IsArc
            ? Arc(x.Apply(C), x.ApplyVector(U), x.ApplyVector(V), T0, Sweep)
            : Line(x.Apply(A), x.Apply(B));

        /// <summary>Points along the segment: both ends of a line; an arc every 1/64 turn.</summary>
        public IEnumerable<Point3d> Samples(int perTurn = 64)
        {
            int n = IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(Sweep) / (2 * Math.PI) * perTurn)) : 1;
            for (int i = 0; i <= n; i++) yield return At((double)i / n);
        }

        /// <summary>Exact extreme points (ends, and arc points where a coordinate peaks inside the sweep).</summary>
        public IEnumerable<Point3d> Extremes()
        {
            yield return Start; yield return End;
            if (!IsArc) yield break;
            foreach (var (u, v) in new[] { (U.X, V.X), (U.Y, V.Y), (U.Z, V.Z) })
            {
                double t = Math.Atan2(v, u);
                for (int k = -4; k <= 4; k++)
                {
                    double f = (t + k * Math.PI - T0) / Sweep;
                    if (f > 0 && f < 1) yield return At(f);
                }
            }
        }

        /// <summary>Twice the signed area swept from the origin, as a vector (Green's theorem), exact for both kinds.</summary>
        public Vector3d AreaVector()
        {
            if (!IsArc) return Vector3d.CrossProduct(A - Point3d.Origin, B - Point3d.Origin);
            double t1 = T0 + Sweep;
            var c = C - Point3d.Origin;
            return Vector3d.CrossProduct(c, U) * (Math.Cos(t1) - Math.Cos(T0)) + Vector3d.CrossProduct(c, V) * (Math.Sin(t1) - Math.Sin(T0))
                   + Vector3d.CrossProduct(U, V) * Sweep;
        }
    }

    public abstract class GeometryBase
    {
        internal abstract IEnumerable<Point3d> BoxPoints();
        internal abstract GeometryBase Transformed(Transform xform);
        /// <summary>
        /// The accurate flag is ignored here. The box always comes from the exact ends and arc
        /// extremes of every segment, whereas RhinoCommon may give a looser box when accurate is
        /// false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());
    }

    public class Curve : GeometryBase
    {
        internal List<Seg> Segs = new List<Seg>();
        internal Curve() { }
        internal Curve(IEnumerable<Seg> segs) { Segs = segs.ToList(); }

        internal static Curve FromPoints(IList<Point3d> pts)
        {
            var c = new NurbsCurve();
            for (int i = 0; i + 1 < pts.Count; i++) c.Segs.Add(Seg.Line(pts[i], pts[i + 1]));
            return c;
        }

        public Point3d PointAtStart => Segs.Count > 0 ? Segs[0].Start : Point3d.Unset;
        public Point3d PointAtEnd => Segs.Count > 0 ? Segs[Segs.Count - 1].End : Point3d.Unset;
        public bool IsClosed => Segs.Count > 0 && GetLength() > 1e-9 && PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
        public double GetLength() => Segs.Sum(s => s.Length);
        /// <summary>
        /// In this stub the parameter is always arc length, so every curve's domain is [0, length].
        /// RhinoCommon curves keep their own parameterization, which in general is not arc length,
        /// so code that treats parameters as distances can behave differently here than in Rhino.
        /// </summary>
        public Interval Domain => new Interval(0, GetLength());

        public bool IsLinear()
        {
            if (Segs.Count == 0 || Segs.Any(s => s.IsArc)) return false;
            var a = PointAtStart; var d = PointAtEnd - a;
            if (d.Length < 1e-12) return false;
            return Segs.All(s => Vector3d.CrossProduct(s.B - a, d).Length <= 1e-9 * d.Length * Math.Max(1, (s.B - a).Length));
        }

        internal Point3d PointAt(double t)
        {
            var (i, f) = Locate(t);
            return Segs[i].At(f);
        }

        internal Vector3d TangentAt(double t)
        {
            var (i, f) = Locate(t);
            return Segs[i].Tangent(f);
        }

        private (int, double) Locate(double t)
        {
            double acc = 0;
            for (int i = 0; i < Segs.Count; i++)
            {
                double l = Segs[i].Length;
                if (t <= acc + l || i == Segs.Count - 1) return (i, l > 0 ? Math.Max(0, Math.Min(1, (t - acc) / l)) : 0);
                acc += l;
            }
            return (0, 0);
        }

        internal IEnumerable<Point3d> Samples(int perTurn = 64)
        {
            for (int i = 0; i < Segs.Count; i++)
                foreach (var p in Segs[i].Samples(perTurn).Skip(i == 0 ? 0 : 1)) yield return p;
        }

        internal override IEnumerable<Point3d> BoxPoints() => Segs.SelectMany(s => s.Extremes());
        internal override GeometryBase Transformed(Transform xform) => Copy(Segs.Select(s => s.Transformed(xform)));
        internal Curve Copy(IEnumerable<Seg> segs) => this is LineCurve && segs.All(s => !s.IsArc) && segs.Count() == 1 ? new LineCurve(segs.First().A, segs.First().B) : new NurbsCurve { Segs = segs.ToList() };

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (Segs.Count == 0 || Segs.Any(s => s.IsArc)) return false;
            polyline = new Polyline(Samples());
            return true;
        }

        public bool TryGetPlane(out Plane plane)
        {
            plane = Plane.WorldXY;
            if (Segs.Count == 0 || IsLinear()) return false;
            var pts = Samples().ToList();
            var n = new Vector3d();
            for (int i = 0; i < pts.Count; i++)   // Newell's normal of the (closed) sample loop
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            if (!n.Unitize()) return false;
            var o = pts[0];
            if (pts.Any(p => Math.Abs((p - o) * n) > 1e-6)) return false;
            plane = new Plane(o, n);
            return true;
        }

        /// <summary>Area of a closed planar curve, by Green's theorem on its exact segments.</summary>
        internal double EnclosedArea() => Segs.Aggregate(new Vector3d(), (acc, s) => acc + s.AreaVector()).Length / 2;

        /// <summary>Centroid of the region a closed curve bounds (polygon of fine samples).</summary>
        internal Point3d AreaCentroid()
        {
            var pts = Samples(720).ToList();
            if (!TryGetPlane(out var pl)) return new BoundingBox(pts).Center;
            double a = 0, cx = 0, cy = 0;
            var loc = pts.Select(p => { pl.RemapToPlaneSpace(p, out var q); return q; }).ToList();
            for (int i = 0; i < loc.Count; i++)
            {
                var p = loc[i]; var q = loc[(i + 1) % loc.Count];
                double cr = p.X * q.Y - q.X * p.Y;
                a += cr; cx += (p.X + q.X) * cr; cy += (p.Y + q.Y) * cr;
            }
            if (Math.Abs(a) < 1e-15) return new BoundingBox(pts).Center;
            return pl.PointAt(cx / (3 * a), cy / (3 * a));
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve { Segs = Segs.ToList() };

        /// <summary>
        /// A t1 at or below t0 gives null here even for a closed curve, whereas RhinoCommon trims
        /// across the seam of a closed curve instead.
        /// </summary>
        public Curve Trim(double t0, double t1)
        {
            if (t1 - t0 < 1e-12) return null;
            var result = new List<Seg>();
            double acc = 0;
            foreach (var s in Segs)
            {
                double l = s.Length, a = Math.Max(t0, acc), b = Math.Min(t1, acc + l);
                if (b - a > 1e-12 && l > 0) result.Add(s.Sub((a - acc) / l, (b - acc) / l));
                acc += l;
            }
            return result.Count == 0 ? null : new NurbsCurve { Segs = result };
        }

        public Curve[] Split(IEnumerable<double> t)
        {
            var cuts = new[] { Domain.T0 }.Concat(t.OrderBy(x => x)).Concat(new[] { Domain.T1 }).ToList();
            return cuts.Zip(cuts.Skip(1), (a, b) => Trim(a, b)).Where(c => c != null).ToArray();
        }

        /// <summary>Offset to the side of tangent x plane normal; line pieces meet at their intersections,
        /// arcs keep their centre and change radius.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // tolerance and cornerStyle are ignored. Corners between straight pieces are always
            // sharp, with the lines extended to meet, and a gap beside an arc is bridged by a
            // straight piece except at the seam of a closed curve. RhinoCommon builds the corner
            // the style asks for, and here the result always holds exactly one curve.
            var n = plane.Normal;
            var segs = new List<Seg>();
            foreach (var s in Segs)
            {
                if (!s.IsArc)
                {
                    var side = Vector3d.CrossProduct(s.B - s.A, n).Unit * distance;
                    segs.Add(Seg.Line(s.A + side, s.B + side));
                }
                else
                {
                    double r = s.U.Length;
                    bool ccw = Vector3d.CrossProduct(s.U, s.V) * n * s.Sweep > 0;
                    double nr = r + (ccw ? distance : -distance);
                    if (nr <= 0) return null;
                    segs.Add(Seg.Arc(s.C, s.U * (nr / r), s.V * (nr / r), s.T0, s.Sweep));
                }
            }
            bool closed = IsClosed;
            var joined = new List<Seg>();
            for (int i = 0; i < segs.Count; i++)
            {
                var cur = segs[i];
                joined.Add(cur);
                if (i + 1 < segs.Count || closed)
                {
                    var next = segs[(i + 1) % segs.Count];
                    if (!cur.IsArc && !next.IsArc && LineLine(cur, next, out var x))
                    {
                        cur.B = x; next.A = x;
                    }
                    else if (cur.End.DistanceTo(next.Start) > 1e-9 && i + 1 < segs.Count)
                        joined.Add(Seg.Line(cur.End, next.Start));
                }
            }
            return new Curve[] { new NurbsCurve { Segs = joined } };
        }

        private static bool LineLine(Seg p, Seg q, out Point3d x)
        {
            x = p.B;
            var d1 = p.B - p.A; var d2 = q.B - q.A; var w = q.A - p.A;
            var c = Vector3d.CrossProduct(d1, d2);
            if (c.Length < 1e-12 * d1.Length * d2.Length) return false;
            double t = Vector3d.CrossProduct(w, d2) * c / (c * c);
            x = p.A + d1 * t;
            return true;
        }

        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || Segs.Count == 0) return null;
            var segs = Segs.ToList();
            if (side == CurveEnd.End || side == CurveEnd.Both) segs[segs.Count - 1] = ExtendSeg(segs[segs.Count - 1], length, style, segs, true);
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var r = ExtendSeg(segs[0].Reversed(), length, style, segs, false);
                segs[0] = r.Reversed();
            }
            return new NurbsCurve { Segs = segs };
        }

        private static Seg ExtendSeg(Seg s, double length, CurveExtensionStyle style, List<Seg> all, bool atEnd)
        {
            if (!s.IsArc) return Seg.Line(s.A, s.B + (s.B - s.A).Unit * length);
            if (style == CurveExtensionStyle.Line)
            {
                var line = Seg.Line(s.End, s.End + s.Tangent(1) * length);
                all.Insert(atEnd ? all.Count : 0, atEnd ? line : line.Reversed());
                return s;
            }
            return Seg.Arc(s.C, s.U, s.V, s.T0, s.Sweep + Math.Sign(s.Sweep) * length / s.U.Length);
        }

        /// <summary>The stand-in interpolates with straight pieces through the points (degree ignored).</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points.ToList();
            for (int i = 1; i < pts.Count; i++) if (pts[i].DistanceTo(pts[i - 1]) < 1e-12) return null;
            return pts.Count < 2 ? null : FromPoints(pts);
        }

        /// <summary>Fillet of two straight curves: a tangent arc of the given radius at the corner they make;
        /// trim cuts both back to the arc, join makes one curve of the three.</summary>
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius,
            bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            // Any input that is not a straight line gives null here, whereas RhinoCommon also
            // fillets curved inputs. arcExtension, tolerance and angleTolerance play no part.
            if (!curve0.IsLinear() || !curve1.IsLinear()) return null;
            var l0 = Seg.Line(curve0.PointAtStart, curve0.PointAtEnd);
            var l1 = Seg.Line(curve1.PointAtStart, curve1.PointAtEnd);
            if (!LineLine(l0, l1, out var x)) return null;
            // The kept part of each curve runs from its end farther from the picked point.
            var far0 = curve0.PointAtStart.DistanceTo(point0) > curve0.PointAtEnd.DistanceTo(point0) ? curve0.PointAtStart : curve0.PointAtEnd;
            var far1 = curve1.PointAtStart.DistanceTo(point1) > curve1.PointAtEnd.DistanceTo(point1) ? curve1.PointAtStart : curve1.PointAtEnd;
            var d0 = (far0 - x).Unit; var d1 = (far1 - x).Unit;
            double theta = Math.Acos(Math.Max(-1, Math.Min(1, d0 * d1)));
            if (theta < 1e-9 || Math.PI - theta < 1e-9) return null;
            double t = radius / Math.Tan(theta / 2);
            if (t > far0.DistanceTo(x) || t > far1.DistanceTo(x)) return null;
            var p0 = x + d0 * t; var p1 = x + d1 * t;
            var c = x + (d0 + d1).Unit * (radius / Math.Sin(theta / 2));
            var u = p0 - c;
            var v = Vector3d.CrossProduct(Vector3d.CrossProduct(u, p1 - c), u).Unit * radius;
            var arc = Seg.Arc(c, u, v, 0, Math.PI - theta);
            if (!trim) return new Curve[] { new NurbsCurve { Segs = { arc } } };
            var a = Seg.Line(far0, p0); var b = Seg.Line(p1, far1);
            return join ? new Curve[] { new NurbsCurve { Segs = { a, arc, b } } }
                        : new Curve[] { new LineCurve(far0, p0), new NurbsCurve { Segs = { arc } }, new LineCurve(p1, far1) };
        }

        /// <summary>Chains curves whose ends meet within tolerance, reversing pieces where needed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var left = inputCurves.Select(c => c.Segs.ToList()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = left[0]; left.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < left.Count && !grew; i++)
                    {
                        var s = left[i];
                        var end = chain[chain.Count - 1].End; var start = chain[0].Start;
                        if (end.DistanceTo(s[0].Start) <= joinTolerance) chain.AddRange(s);
                        else if (end.DistanceTo(s[s.Count - 1].End) <= joinTolerance) chain.AddRange(Reverse(s));
                        else if (start.DistanceTo(s[s.Count - 1].End) <= joinTolerance) chain.InsertRange(0, s);
                        else if (start.DistanceTo(s[0].Start) <= joinTolerance) chain.InsertRange(0, Reverse(s));
                        else continue;
                        left.RemoveAt(i); grew = true;
                    }
                }
                result.Add(new NurbsCurve { Segs = chain });
            }
            return result.ToArray();
        }

        private static IEnumerable<Seg> Reverse(List<Seg> segs) => Enumerable.Reverse(segs).Select(s => s.Reversed()).ToList();
    }

    public class LineCurve : Curve
    {
        internal LineCurve() { }
        public LineCurve(Point3d from, Point3d to) { Segs.Add(Seg.Line(from, to)); }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve() { }

        /// <summary>The stand-in's control points: the segment ends, and arc points every quarter turn.</summary>
        public IEnumerable<ControlPoint> Points => Samples(4).Select(p => new ControlPoint { Location = p }).ToList();
    }

    public struct ControlPoint
    {
        public Point3d Location { get; set; }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) < 1e-9;
        public NurbsCurve ToNurbsCurve() => (NurbsCurve)Curve.FromPoints(this);
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Vector3d Direction => To - From;
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve { Segs = { Seg.Arc(Plane.Origin, Plane.XAxis * Radius, Plane.YAxis * Radius, 0, 2 * Math.PI) } };
    }

    public struct Arc
    {
        private readonly Plane plane; private readonly double radius; private readonly Interval angles;
        public Arc(Circle circle, Interval angleIntervalRadians) { plane = circle.Plane; radius = circle.Radius; angles = angleIntervalRadians; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve { Segs = { Seg.Arc(plane.Origin, plane.XAxis * radius, plane.YAxis * radius, angles.T0, angles.Length) } };
    }

    public struct Ellipse
    {
        private readonly Plane plane; private readonly double r1, r2;
        public Ellipse(Plane plane, double radius1, double radius2) { this.plane = plane; r1 = radius1; r2 = radius2; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve { Segs = { Seg.Arc(plane.Origin, plane.XAxis * r1, plane.YAxis * r2, 0, 2 * Math.PI) } };
    }

    public struct Rectangle3d
    {
        private readonly Plane plane; private readonly double w, h;
        public Rectangle3d(Plane plane, double width, double height) { this.plane = plane; w = width; h = height; }
        public NurbsCurve ToNurbsCurve()
            => (NurbsCurve)Curve.FromPoints(new[] { plane.PointAt(0, 0), plane.PointAt(w, 0), plane.PointAt(w, h), plane.PointAt(0, h), plane.PointAt(0, 0) });
    }
}
