// Stand-in for the Civil 3D .NET API (TIN surface edits, statistics and volume surfaces): not the real
// product. A TIN surface is made empty in model space and takes added vertices, and the vertices of
// the entities added as breaklines, into its triangulation (the breaklines do not constrain it);
// its statistics are read off its points. A volume surface is the comparison surface minus the base
// surface; its cut and fill are the exact volumes between the two triangulated surfaces where both
// exist (fill where the comparison surface is above the base, cut where it is below).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class TinSurface
    {
        internal int StandInBreaklineCount;

        /// <summary>An empty TIN surface in model space.</summary>
        public static ObjectId Create(Database database, string surfaceName) =>
            ApplicationServices.CivilDocument.ModelSpace(database).AppendEntity(new TinSurface(surfaceName ?? ""));

        public void AddVertices(Point3dCollection points)
        {
            Database?.TransactionManager.Touch(this);
            foreach (Point3d p in points) AddPoint(p.X, p.Y, p.Z);
        }

        public SurfaceDefinitionBreaklines BreaklinesDefinition => new SurfaceDefinitionBreaklines(this);
        public GeneralSurfaceProperties GetGeneralProperties() => new GeneralSurfaceProperties(Points.Count, Points.Count == 0 ? 0 : Points.Min(p => p.Z), Points.Count == 0 ? 0 : Points.Max(p => p.Z));
        internal int StandInTriangleCount => Triangles().Count;

        /// <summary>The triangles, each as its three corners.</summary>
        internal List<Point3d[]> StandInTriangles() =>
            Triangles().Select(t => t.Select(k => new Point3d(Points[k].X, Points[k].Y, Points[k].Z)).ToArray()).ToList();

        /// <summary>The chain with a point added wherever a piece of it crosses a triangle edge (in plan).</summary>
        internal List<Point3d> StandInAddEdgeCrossings(List<Point3d> chain)
        {
            var edges = Triangles().SelectMany(t => new[] { (t[0], t[1]), (t[1], t[2]), (t[2], t[0]) })
                .Select(e => e.Item1 < e.Item2 ? e : (e.Item2, e.Item1)).Distinct().ToList();
            var result = new List<Point3d>();
            for (int i = 0; i < chain.Count; i++)
            {
                result.Add(chain[i]);
                if (i + 1 == chain.Count) break;
                Point3d a = chain[i], b = chain[i + 1];
                var ts = new List<double>();
                foreach (var (i0, i1) in edges)
                {
                    var (p, q) = (Points[i0], Points[i1]);
                    double dx = b.X - a.X, dy = b.Y - a.Y, ex = q.X - p.X, ey = q.Y - p.Y;
                    double den = dx * ey - dy * ex;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = ((p.X - a.X) * ey - (p.Y - a.Y) * ex) / den, u = ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / den;
                    if (t > 1e-9 && t < 1 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) ts.Add(t);
                }
                foreach (var t in ts.OrderBy(t => t).Distinct()) result.Add(a + (b - a) * t);
            }
            return result;
        }
    }

    public abstract partial class Surface
    {
        /// <summary>The triangles of a TIN surface (none for other kinds).</summary>
        public TinSurfaceTriangleCollection Triangles => new TinSurfaceTriangleCollection(this is TinSurface t ? t.StandInTriangleCount : 0);
    }

    /// <summary>What a surface's points span.</summary>
    public sealed partial class GeneralSurfaceProperties
    {
        internal GeneralSurfaceProperties(long points, double min, double max) { NumberOfPoints = points; MinimumElevation = min; MaximumElevation = max; }
        public long NumberOfPoints { get; }
        public double MinimumElevation { get; }
        public double MaximumElevation { get; }
    }

    /// <summary>The breaklines of a TIN surface: their vertices join the surface.</summary>
    public sealed partial class SurfaceDefinitionBreaklines
    {
        private readonly TinSurface _surface;
        internal SurfaceDefinitionBreaklines(TinSurface surface) { _surface = surface; }
        public int Count => _surface.StandInBreaklineCount;

        /// <summary>One breakline of the entities (lines, polylines, 3-D polylines, feature lines): every
        /// vertex, at its elevation, joins the surface. The distances and the angle (arcs' chords, points
        /// added along longer pieces, points left out by weeding) are not followed: 0 means none.</summary>
        public void AddStandardBreaklines(ObjectIdCollection entities, double midOrdinateDistance, double maximumDistance, double weedingDistance, double weedingAngle)
        {
            var vertices = new List<Point3d>();
            foreach (ObjectId id in entities)
            {
                if (id.Obj is FeatureLine f) vertices.AddRange(f.Points);
                else if (id.Obj is Curve c && c.StandInSegs.Count > 0) { vertices.AddRange(c.StandInSegs.Select(s => s.Start)); vertices.Add(c.StandInSegs.Last().End); }
                else throw new AcRuntimeException(ErrorStatus.InvalidInput, "Object " + id.Handle + " cannot be a breakline.");
            }
            _surface.Database?.TransactionManager.Touch(_surface);
            foreach (var p in vertices) _surface.AddPoint(p.X, p.Y, p.Z);
            _surface.StandInBreaklineCount++;
        }
    }

    public sealed partial class TinSurfaceTriangleCollection
    {
        internal TinSurfaceTriangleCollection(int count) { Count = count; }
        public int Count { get; }
    }

    /// <summary>The difference of two TIN surfaces: comparison minus base.</summary>
    public sealed partial class TinVolumeSurface : Surface
    {
        public ObjectId BaseSurfaceId { get; private set; }
        public ObjectId ComparisonSurfaceId { get; private set; }

        public static ObjectId Create(Database database, string surfaceName, ObjectId baseSurface, ObjectId comparisonSurface)
        {
            if (!(baseSurface.Obj is TinSurface) || !(comparisonSurface.Obj is TinSurface)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Both surfaces must be TIN surfaces.");
            var v = new TinVolumeSurface { Name = surfaceName ?? "", BaseSurfaceId = baseSurface, ComparisonSurfaceId = comparisonSurface };
            return ApplicationServices.CivilDocument.ModelSpace(database).AppendEntity(v);
        }

        public override double FindElevationAtXY(double x, double y) =>
            ((Surface)ComparisonSurfaceId.Obj).FindElevationAtXY(x, y) - ((Surface)BaseSurfaceId.Obj).FindElevationAtXY(x, y);

        /// <summary>Cut, fill and net (fill - cut), integrated exactly over each pair of overlapping triangles.</summary>
        public VolumeSurfaceProperties GetVolumeProperties()
        {
            double cut = 0, fill = 0;
            var baseTris = ((TinSurface)BaseSurfaceId.Obj).StandInTriangles();
            foreach (var c in ((TinSurface)ComparisonSurfaceId.Obj).StandInTriangles())
                foreach (var b in baseTris)
                {
                    var overlap = Clip(Ccw(c).Select(p => new Point2d(p.X, p.Y)).ToList(), Ccw(b));
                    if (overlap.Count < 3) continue;
                    var (pc, pb) = (Plane(c), Plane(b));
                    Func<Point2d, double> d = p => (pc.A - pb.A) * p.X + (pc.B - pb.B) * p.Y + (pc.C - pb.C);
                    fill += Integral(ClipByValue(overlap, d, 1), d);
                    cut -= Integral(ClipByValue(overlap, d, -1), d);
                }
            return new VolumeSurfaceProperties(cut, fill);
        }

        public override Extents3d GeometricExtents => ((Surface)ComparisonSurfaceId.Obj).GeometricExtents;
        public override void TransformBy(Matrix3d transform) => throw new AcRuntimeException(ErrorStatus.NotApplicable);

        private static Point3d[] Ccw(Point3d[] t) =>
            (t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[1].Y - t[0].Y) * (t[2].X - t[0].X) >= 0 ? t : new[] { t[0], t[2], t[1] };

        /// <summary>z = A x + B y + C through the triangle's corners.</summary>
        private static (double A, double B, double C) Plane(Point3d[] t)
        {
            var n = (t[1] - t[0]).CrossProduct(t[2] - t[0]);
            return (-n.X / n.Z, -n.Y / n.Z, t[0].Z + (n.X * t[0].X + n.Y * t[0].Y) / n.Z);
        }

        /// <summary>The part of the convex polygon inside the counter-clockwise triangle (Sutherland-Hodgman).</summary>
        private static List<Point2d> Clip(List<Point2d> poly, Point3d[] tri)
        {
            for (int i = 0; i < 3 && poly.Count > 0; i++)
            {
                Point3d a = tri[i], b = tri[(i + 1) % 3];
                poly = ClipByValue(poly, p => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X), 1);
            }
            return poly;
        }

        /// <summary>The part of the polygon where sign * f >= 0 (f linear).</summary>
        private static List<Point2d> ClipByValue(List<Point2d> poly, Func<Point2d, double> f, int sign)
        {
            var result = new List<Point2d>();
            for (int i = 0; i < poly.Count; i++)
            {
                Point2d p = poly[i], q = poly[(i + 1) % poly.Count];
                double fp = sign * f(p), fq = sign * f(q);
                if (fp >= 0) result.Add(p);
                if ((fp >= 0) != (fq >= 0)) result.Add(p + (q - p) * (fp / (fp - fq)));
            }
            return result;
        }

        /// <summary>The integral of the linear f over the polygon: its area times f at its centroid.</summary>
        private static double Integral(List<Point2d> poly, Func<Point2d, double> f)
        {
            if (poly.Count < 3) return 0;
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Point2d p = poly[i], q = poly[(i + 1) % poly.Count];
                double w = p.X * q.Y - q.X * p.Y;
                area += w / 2; cx += (p.X + q.X) * w; cy += (p.Y + q.Y) * w;
            }
            return Math.Abs(area) < 1e-12 ? 0 : area * f(new Point2d(cx / (6 * area), cy / (6 * area)));
        }
    }

    public sealed partial class VolumeSurfaceProperties
    {
        internal VolumeSurfaceProperties(double cut, double fill) { UnadjustedCutVolume = cut; UnadjustedFillVolume = fill; }
        public double UnadjustedCutVolume { get; }
        public double UnadjustedFillVolume { get; }
        public double UnadjustedNetVolume => UnadjustedFillVolume - UnadjustedCutVolume;
    }
}
