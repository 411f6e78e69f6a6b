// Stand-in for the AutoCAD .NET API: not the real product. The plane geometry behind its curves:
// every curve is a chain of straight pieces and circular arcs (in the XY plane at an elevation),
// measured, split, offset and intersected exactly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>One piece of a curve; t runs 0..1 along it (beyond that only when extended).</summary>
    internal abstract class StandInSeg
    {
        public abstract double Length { get; }
        public abstract Point3d At(double t);
        /// <summary>dP/dt.</summary>
        public abstract Vector3d Derivative(double t);
        public abstract double ClosestT(Point3d p, bool extend);
        public abstract StandInSeg Sub(double t0, double t1);
        /// <summary>Moved d to the left of the direction of travel; null when nothing is left of it.</summary>
        public abstract StandInSeg Offset(double d);
        public abstract StandInSeg Transform(Matrix3d m);
        public abstract IEnumerable<Point3d> ExtremePoints();
        public StandInSeg Reverse() => Sub(1, 0);
        public Point3d Start => At(0);
        public Point3d End => At(1);
        /// <summary>Signed area between the piece and the origin (shoelace term plus the arc's bulge).</summary>
        public abstract double AreaTerm { get; }
    }

    internal sealed class StandInLineSeg : StandInSeg
    {
        public StandInLineSeg(Point3d p0, Point3d p1, bool infiniteStart = false, bool infiniteEnd = false)
        { P0 = p0; P1 = p1; InfiniteStart = infiniteStart; InfiniteEnd = infiniteEnd; }
        public Point3d P0 { get; }
        public Point3d P1 { get; }
        public bool InfiniteStart { get; }
        public bool InfiniteEnd { get; }

        public override double Length => P0.DistanceTo(P1);
        public override Point3d At(double t) => P0 + (P1 - P0) * t;
        public override Vector3d Derivative(double t) => P1 - P0;
        public override double ClosestT(Point3d p, bool extend)
        {
            var d = P1 - P0;
            double l2 = d.X * d.X + d.Y * d.Y;
            double t = l2 < 1e-24 ? 0 : ((p.X - P0.X) * d.X + (p.Y - P0.Y) * d.Y) / l2;
            if (!extend && !InfiniteStart) t = Math.Max(0, t);
            if (!extend && !InfiniteEnd) t = Math.Min(1, t);
            return t;
        }
        public override StandInSeg Sub(double t0, double t1) => new StandInLineSeg(At(t0), At(t1));
        public override StandInSeg Offset(double d)
        {
            var dir = (P1 - P0).GetNormal();
            var n = new Vector3d(-dir.Y, dir.X, 0) * d;
            return new StandInLineSeg(P0 + n, P1 + n, InfiniteStart, InfiniteEnd);
        }
        public override StandInSeg Transform(Matrix3d m) => new StandInLineSeg(P0.TransformBy(m), P1.TransformBy(m), InfiniteStart, InfiniteEnd);
        public override IEnumerable<Point3d> ExtremePoints() { yield return P0; yield return P1; }
        public override double AreaTerm => (P0.X * P1.Y - P1.X * P0.Y) / 2;
    }

    internal sealed class StandInArcSeg : StandInSeg
    {
        /// <summary>Sweep in radians, positive counter-clockwise.</summary>
        public StandInArcSeg(Point3d center, double radius, double startAngle, double sweep)
        { Center = center; Radius = radius; StartAngle = startAngle; Sweep = sweep; }
        public Point3d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double Sweep { get; }

        public double AngleAt(double t) => StartAngle + Sweep * t;
        public override double Length => Math.Abs(Sweep) * Radius;
        public override Point3d At(double t)
        {
            double a = AngleAt(t);
            return new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        }
        public override Vector3d Derivative(double t)
        {
            double a = AngleAt(t);
            return new Vector3d(-Math.Sin(a), Math.Cos(a), 0) * (Radius * Sweep);
        }
        /// <summary>t of the point at this angle on the arc's circle, in [0, 2π/|sweep|) measured from the start.</summary>
        public double TOfAngle(double angle)
        {
            double delta = StandInCurveMath.Norm(Math.Sign(Sweep) * (angle - StartAngle));
            if (delta > 2 * Math.PI - 1e-12) delta = 0;
            return delta / Math.Abs(Sweep);
        }
        public override double ClosestT(Point3d p, bool extend)
        {
            if (Math.Abs(p.X - Center.X) < 1e-15 && Math.Abs(p.Y - Center.Y) < 1e-15) return 0;
            double t = TOfAngle(Math.Atan2(p.Y - Center.Y, p.X - Center.X));
            if (extend || t <= 1) return t;
            // Off the arc: the nearer end.
            return At(0).DistanceTo(p) <= At(1).DistanceTo(p) ? 0 : 1;
        }
        public override StandInSeg Sub(double t0, double t1) => new StandInArcSeg(Center, Radius, AngleAt(t0), Sweep * (t1 - t0));
        public override StandInSeg Offset(double d)
        {
            double r = Sweep > 0 ? Radius - d : Radius + d;
            return r <= 1e-12 ? null : new StandInArcSeg(Center, r, StartAngle, Sweep);
        }
        public override StandInSeg Transform(Matrix3d m)
        {
            var c = Center.TransformBy(m);
            var s = At(0).TransformBy(m);
            double sweep = m.IsMirroring ? -Sweep : Sweep;
            return new StandInArcSeg(c, Radius * m.ScaleFactor, Math.Atan2(s.Y - c.Y, s.X - c.X), sweep);
        }
        public override IEnumerable<Point3d> ExtremePoints()
        {
            yield return At(0);
            yield return At(1);
            for (int k = 0; k < 4; k++)
            {
                double t = TOfAngle(k * Math.PI / 2);
                if (t <= 1) yield return At(t);
            }
        }
        public override double AreaTerm
        {
            get
            {
                var a = At(0); var b = At(1);
                return (a.X * b.Y - b.X * a.Y) / 2 + Radius * Radius / 2 * (Sweep - Math.Sin(Sweep));
            }
        }
    }

    internal static class StandInCurveMath
    {
        public const double Tol = 1e-9;

        /// <summary>Angle into [0, 2π).</summary>
        public static double Norm(double a)
        {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>Pairs (ta, tb) where a and b meet; ext flags let an end of a piece run on (an arc becomes its circle).</summary>
        public static List<Tuple<double, double>> Intersect(StandInSeg a, (bool, bool) extA, StandInSeg b, (bool, bool) extB)
        {
            var raw = new List<Tuple<double, double>>();
            // Only X and Y enter these formulas, so pieces at different elevations are still found
            // to meet, where AutoCAD's intersection of 3D curves would find no point.
            if (a is StandInLineSeg la && b is StandInLineSeg lb) raw.AddRange(LineLine(la, lb));
            else if (a is StandInLineSeg l1 && b is StandInArcSeg c1) raw.AddRange(LineCircle(l1, c1));
            else if (a is StandInArcSeg c2 && b is StandInLineSeg l2) raw.AddRange(LineCircle(l2, c2).Select(h => Tuple.Create(h.Item2, h.Item1)));
            else if (a is StandInArcSeg ca && b is StandInArcSeg cb) raw.AddRange(CircleCircle(ca, cb));
            return raw.Where(h => InRange(a, h.Item1, extA) && InRange(b, h.Item2, extB)).ToList();
        }

        private static bool InRange(StandInSeg s, double t, (bool start, bool end) ext)
        {
            if (s is StandInArcSeg) return ext.start || ext.end || t <= 1 + Tol;
            var l = (StandInLineSeg)s;
            return (ext.start || l.InfiniteStart || t >= -Tol) && (ext.end || l.InfiniteEnd || t <= 1 + Tol);
        }

        private static IEnumerable<Tuple<double, double>> LineLine(StandInLineSeg a, StandInLineSeg b)
        {
            var d1 = a.P1 - a.P0; var d2 = b.P1 - b.P0;
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) <= 1e-12 * Math.Max(1e-300, d1.Length * d2.Length)) yield break;
            double qx = b.P0.X - a.P0.X, qy = b.P0.Y - a.P0.Y;
            yield return Tuple.Create((qx * d2.Y - qy * d2.X) / cross, (qx * d1.Y - qy * d1.X) / cross);
        }

        private static IEnumerable<Tuple<double, double>> LineCircle(StandInLineSeg l, StandInArcSeg c)
        {
            var d = l.P1 - l.P0;
            double fx = l.P0.X - c.Center.X, fy = l.P0.Y - c.Center.Y;
            double A = d.X * d.X + d.Y * d.Y, B = 2 * (fx * d.X + fy * d.Y), C = fx * fx + fy * fy - c.Radius * c.Radius;
            if (A < 1e-24) yield break;
            double disc = B * B - 4 * A * C;
            if (disc < -1e-12 * Math.Max(1, B * B)) yield break;
            disc = Math.Max(0, disc);
            var ts = disc == 0 ? new[] { -B / (2 * A) } : new[] { (-B - Math.Sqrt(disc)) / (2 * A), (-B + Math.Sqrt(disc)) / (2 * A) };
            foreach (var t in ts)
            {
                var p = l.At(t);
                yield return Tuple.Create(t, c.TOfAngle(Math.Atan2(p.Y - c.Center.Y, p.X - c.Center.X)));
            }
        }

        private static IEnumerable<Tuple<double, double>> CircleCircle(StandInArcSeg a, StandInArcSeg b)
        {
            double dx = b.Center.X - a.Center.X, dy = b.Center.Y - a.Center.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || d > a.Radius + b.Radius + 1e-9 || d < Math.Abs(a.Radius - b.Radius) - 1e-9) yield break;
            double x = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - x * x));
            double mx = a.Center.X + x * dx / d, my = a.Center.Y + x * dy / d;
            var pts = h < 1e-12 ? new[] { (mx, my) } : new[] { (mx - h * dy / d, my + h * dx / d), (mx + h * dy / d, my - h * dx / d) };
            foreach (var (px, py) in pts)
                yield return Tuple.Create(a.TOfAngle(Math.Atan2(py - a.Center.Y, px - a.Center.X)), b.TOfAngle(Math.Atan2(py - b.Center.Y, px - b.Center.X)));
        }

        /// <summary>Offsets a chain of pieces and joins neighbours where their extensions meet (else with a straight piece).</summary>
        public static List<StandInSeg> OffsetChain(List<StandInSeg> segs, double d, bool closed)
        {
            var moved = new List<StandInSeg>();
            var corners = new List<Point3d>();
            foreach (var s in segs)
            {
                var o = s.Offset(d);
                if (o != null && o.Length > 1e-12) { moved.Add(o); corners.Add(s.End); }
            }
            int n = moved.Count;
            if (n < 2) return moved;
            var result = new List<StandInSeg>(moved);
            var bridges = new Dictionary<int, StandInSeg>();
            int pairs = closed ? n : n - 1;
            for (int i = 0; i < pairs; i++)
            {
                int j = (i + 1) % n;
                var a = result[i]; var b = result[j];
                if (a.End.DistanceTo(b.Start) < 1e-9) continue;
                var hits = Intersect(a, (true, true), b, (true, true));
                var corner = corners[i];
                var best = hits.OrderBy(h => a.At(h.Item1).DistanceTo(corner)).FirstOrDefault();
                if (best != null && a.At(best.Item1).DistanceTo(corner) < 10 * Math.Abs(d) + 1e-9)
                {
                    double ta = best.Item1, tb = best.Item2;
                    if (a is StandInArcSeg) ta = ArcEndT(a, ta);
                    if (b is StandInArcSeg) tb = ArcStartT(b, tb);
                    result[i] = a.Sub(0, ta);
                    result[j] = b.Sub(tb, 1);
                }
                else bridges[i] = new StandInLineSeg(a.End, b.Start);
            }
            var joined = new List<StandInSeg>();
            for (int i = 0; i < n; i++)
            {
                joined.Add(result[i]);
                if (bridges.TryGetValue(i, out var br)) joined.Add(br);
            }
            return joined;
        }

        // On a circle a meeting point has two readings, t and t less a full turn: take the one nearer the end that moves.
        private static double ArcEndT(StandInSeg a, double t) { double full = 2 * Math.PI / Math.Abs(((StandInArcSeg)a).Sweep); return Math.Abs(t - full - 1) < Math.Abs(t - 1) ? t - full : t; }
        private static double ArcStartT(StandInSeg b, double t) { double full = 2 * Math.PI / Math.Abs(((StandInArcSeg)b).Sweep); return Math.Abs(t - full) < Math.Abs(t) ? t - full : t; }

        /// <summary>Arc piece from p0 to p1 with a polyline bulge (tan of a quarter of the sweep).</summary>
        public static StandInSeg FromBulge(Point3d p0, Point3d p1, double bulge)
        {
            if (Math.Abs(bulge) < 1e-12 || p0.DistanceTo(p1) < 1e-12) return new StandInLineSeg(p0, p1);
            double sweep = 4 * Math.Atan(bulge);
            double c = p0.DistanceTo(p1);
            var dir = (p1 - p0).GetNormal();
            var left = new Vector3d(-dir.Y, dir.X, 0);
            var mid = p0 + (p1 - p0) * 0.5;
            var center = mid + left * (c / 2 / Math.Tan(sweep / 2));
            double r = c / 2 / Math.Abs(Math.Sin(sweep / 2));
            return new StandInArcSeg(center, r, Math.Atan2(p0.Y - center.Y, p0.X - center.X), sweep);
        }

        public static double BulgeOf(StandInSeg s) => s is StandInArcSeg a ? Math.Tan(a.Sweep / 4) : 0;
    }
}
