// Stand-in for RhinoCommon surfaces, breps and meshes: not the real product. Every face carries a
// tessellation (the mesh the meshing job returns); areas, volumes and centroids are the exact formulas
// for the primitives and for extrusions and revolutions, else computed from the tessellation.
// Booleans, sweeps, lofts and fillets are not a modelling kernel: see each method for the simple rule.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Gives RhinoCommon's surface, brep and mesh types a simplified behaviour. Every face holds a
    /// polygon mesh. Area, volume and centroid queries use an exact value when one was stored at
    /// construction, and otherwise sum triangles of the joined face meshes. Transforms carry stored
    /// areas over only under a similarity, while stored volumes are scaled by the determinant.
    /// Booleans, lofts, sweeps and fillets build their results from bounding boxes, ruled grids,
    /// moved profiles and per-length formulas rather than from true geometry.
    /// </summary>
    public enum LoftType { Normal, Loose, Tight, Straight, Developable, Uniform }
    public enum BlendType { Fillet, Chamfer, Blend }
    public enum RailType { DistanceFromEdge, RollingBall, DistanceBetweenRails }

    public class MeshingParameters
    {
        /// <summary>
        /// All four presets are the same empty object here, and nothing reads them. In RhinoCommon
        /// each preset sets its own mesh density and tolerance values.
        /// </summary>
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters Coarse => new MeshingParameters();
        public static MeshingParameters Smooth => new MeshingParameters();
        public static MeshingParameters Minimal => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<int[]> F = new List<int[]>();
        internal int NormalCount;

        public Mesh() { }
        public VertexList Vertices => new VertexList(this);
        public FaceList Faces => new FaceList(this);
        public NormalList Normals => new NormalList(this);
        /// <summary>
        /// FaceNormals returns the same list as Normals here, so its Count is the vertex-normal
        /// count. In RhinoCommon it is a separate face-normal list whose count follows the faces.
        /// </summary>
        public NormalList FaceNormals => new NormalList(this);

        public class VertexList { readonly Mesh m; internal VertexList(Mesh m) { this.m = m; } public int Count => m.V.Count; }
        public class FaceList
        {
            readonly Mesh m; internal FaceList(Mesh m) { this.m = m; }
            public int Count => m.F.Count;
            public int TriangleCount => m.F.Count(f => f.Length == 3);
            public int QuadCount => m.F.Count(f => f.Length == 4);
        }
        public class NormalList
        {
            readonly Mesh m; internal NormalList(Mesh m) { this.m = m; }
            public int Count => m.NormalCount;
            /// <summary>
            /// Only records that every vertex has a normal; no normal vectors are calculated or
            /// stored. ComputeFaceNormals below just returns true, whereas RhinoCommon computes and
            /// stores the normals.
            /// </summary>
            public bool ComputeNormals() { m.NormalCount = m.V.Count; return true; }
            public bool ComputeFaceNormals() => true;
        }

        public void Append(Mesh other)
        {
            int o = V.Count;
            bool normals = NormalCount == V.Count && other.NormalCount == other.V.Count;
            V.AddRange(other.V);
            F.AddRange(other.F.Select(f => f.Select(i => i + o).ToArray()));
            NormalCount = normals ? V.Count : 0;
        }

        internal static Mesh Of(IEnumerable<Point3d> v, IEnumerable<int[]> f) => new Mesh { V = v.ToList(), F = f.ToList() };

        /// <summary>Grid of (nu+1) x (nv+1) points; quads that collapse at a pole become triangles.</summary>
        internal static Mesh Grid(Func<double, double, Point3d> at, int nu, int nv)
        {
            var m = new Mesh();
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.V.Add(at((double)i / nu, (double)j / nv));
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    int a = j * (nu + 1) + i;
                    var q = new[] { a, a + 1, a + nu + 2, a + nu + 1 };
                    var distinct = q.Where((k, n) => m.V[k].DistanceTo(m.V[q[(n + 1) % 4]]) > 1e-12).ToArray();
                    if (distinct.Length >= 3) m.F.Add(distinct);
                }
            return m;
        }

        /// <summary>Fan of triangles around the mean of a closed loop of points (a planar cap).</summary>
        internal static Mesh Fan(IList<Point3d> loop, bool flip)
        {
            var m = new Mesh { V = loop.ToList() };
            var c = new Point3d(loop.Average(p => p.X), loop.Average(p => p.Y), loop.Average(p => p.Z));
            m.V.Add(c);
            for (int i = 0; i < loop.Count; i++)
                m.F.Add(flip ? new[] { loop.Count, (i + 1) % loop.Count, i } : new[] { loop.Count, i, (i + 1) % loop.Count });
            return m;
        }

        private IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            foreach (var f in F)
                for (int k = 1; k + 1 < f.Length; k++) yield return (V[f[0]], V[f[k]], V[f[k + 1]]);
        }

        internal double Area => Triangles().Sum(t => Vector3d.CrossProduct(t.Item2 - t.Item1, t.Item3 - t.Item1).Length / 2);

        internal Point3d AreaCentroid()
        {
            double a = 0; var c = new Vector3d();
            foreach (var (p, q, r) in Triangles())
            {
                double w = Vector3d.CrossProduct(q - p, r - p).Length / 2;
                a += w; c += ((p - Point3d.Origin) + (q - Point3d.Origin) + (r - Point3d.Origin)) * (w / 3);
            }
            return a > 0 ? Point3d.Origin + c / a : new BoundingBox(V).Center;
        }

        internal double Volume => Math.Abs(SignedVolume());
        private double SignedVolume() => Triangles().Sum(t => (t.Item1 - Point3d.Origin) * Vector3d.CrossProduct(t.Item2 - Point3d.Origin, t.Item3 - Point3d.Origin) / 6);

        internal Point3d VolumeCentroid()
        {
            double v = 0; var c = new Vector3d();
            foreach (var (p, q, r) in Triangles())
            {
                double w = (p - Point3d.Origin) * Vector3d.CrossProduct(q - Point3d.Origin, r - Point3d.Origin) / 6;
                v += w; c += ((p - Point3d.Origin) + (q - Point3d.Origin) + (r - Point3d.Origin)) * (w / 4);
            }
            return Math.Abs(v) > 1e-15 ? Point3d.Origin + c / v : new BoundingBox(V).Center;
        }

        /// <summary>Edge use counts over vertices welded by position.</summary>
        private Dictionary<(long, long), int> EdgeUse()
        {
            var key = new Dictionary<(long, long, long), long>();
            long Weld(Point3d p)
            {
                var k = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
                if (!key.TryGetValue(k, out var id)) key[k] = id = key.Count;
                return id;
            }
            var use = new Dictionary<(long, long), int>();
            foreach (var f in F)
                for (int i = 0; i < f.Length; i++)
                {
                    long a = Weld(V[f[i]]), b = Weld(V[f[(i + 1) % f.Length]]);
                    if (a == b) continue;
                    var e = a < b ? (a, b) : (b, a);
                    use[e] = use.TryGetValue(e, out var n) ? n + 1 : 1;
                }
            return use;
        }

        public bool IsClosed => F.Count > 0 && EdgeUse().Values.All(n => n == 2);

        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var use = EdgeUse();
            // topologicalTest is ignored and isOriented is always reported true. RhinoCommon's
            // test checks the face orientation and can report false.
            isOriented = true;
            hasBoundary = use.Values.Any(n => n == 1);
            return use.Values.All(n => n <= 2);
        }

        internal override IEnumerable<Point3d> BoxPoints() => V;
        internal override GeometryBase Transformed(Transform x) => new Mesh { V = V.Select(x.Apply).ToList(), F = F.Select(f => f.ToArray()).ToList(), NormalCount = NormalCount };

        /// <summary>One mesh per brep face: the face's tessellation (the meshing parameters don't change it).</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            => brep.FaceList.Select(f => { var m = (Mesh)f.Tess.Transformed(Rhino.Geometry.Transform.Identity); m.NormalCount = m.V.Count; return m; }).ToArray();
    }

    public class Surface : GeometryBase
    {
        internal Mesh Tess = new Mesh();
        internal double? ExactArea;
        internal Plane? Flat;
        internal Interval DomainU = new Interval(0, 1), DomainV = new Interval(0, 1);

        internal Surface() { }
        internal double Area => ExactArea ?? Tess.Area;
        public Interval Domain(int direction) => direction == 0 ? DomainU : DomainV;
        /// <summary>
        /// Planarity here is only the plane stored at construction. A flat face made by a loft or
        /// sweep therefore reports false, where RhinoCommon tests the surface geometry itself.
        /// </summary>
        public bool IsPlanar() => Flat.HasValue;
        public bool TryGetPlane(out Plane plane) { plane = Flat ?? Plane.WorldXY; return Flat.HasValue; }
        public virtual Brep ToBrep() => Brep.CreateFromSurface(this);

        internal override IEnumerable<Point3d> BoxPoints() => Tess.V;
        internal override GeometryBase Transformed(Transform x) => CopyTo(new Surface(), x);

        internal T CopyTo<T>(T s, Transform x) where T : Surface
        {
            s.Tess = (Mesh)Tess.Transformed(x);
            var f = x.SimilarityFactor;
            s.ExactArea = ExactArea.HasValue && f.HasValue ? ExactArea * f * f : null;
            s.Flat = Flat.HasValue ? x.Apply(Flat.Value) : (Plane?)null;
            s.DomainU = DomainU; s.DomainV = DomainV;
            return s;
        }

        internal static Surface Planar(Mesh tess, Plane plane, double? area) => new Surface { Tess = tess, Flat = plane, ExactArea = area };

        /// <summary>The curve moved along the direction; the brep of it can be capped when the curve is closed and planar.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.Segs.Count == 0 || direction.IsZero) return null;
            return new Extrusion(profile, direction);
        }
    }

    public class PlaneSurface : Surface
    {
        internal PlaneSurface() { }
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            Tess = Mesh.Of(new[] { plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1) }, new[] { new[] { 0, 1, 2, 3 } });
            Flat = plane; ExactArea = Math.Abs(xExtents.Length * yExtents.Length);
            DomainU = xExtents; DomainV = yExtents;
        }
        internal override GeometryBase Transformed(Transform x) => CopyTo(new PlaneSurface(), x);
    }

    /// <summary>A curve extruded along a vector.</summary>
    public class Extrusion : Surface
    {
        internal Curve Profile; internal Vector3d Direction;
        internal Extrusion() { }
        internal Extrusion(Curve profile, Vector3d direction)
        {
            Profile = profile; Direction = direction;
            var pts = profile.Samples().ToList();
            Tess = Mesh.Grid((u, v) => pts[(int)Math.Round(u * (pts.Count - 1))] + direction * v, pts.Count - 1, 1);
            // Lateral area: exact for straight pieces and for circular arcs extruded square to their plane.
            double area = 0; bool exact = true;
            foreach (var s in profile.Segs)
            {
                if (!s.IsArc) area += Vector3d.CrossProduct(s.B - s.A, direction).Length;
                else if (Vector3d.CrossProduct(Vector3d.CrossProduct(s.U, s.V), direction).Length < 1e-9 * direction.Length * s.U.Length * s.V.Length) area += s.Length * direction.Length;
                else exact = false;
            }
            ExactArea = exact ? area : (double?)null;
            DomainU = profile.Domain; DomainV = new Interval(0, direction.Length);
        }

        /// <summary>
        /// Always false here, because the extrusion itself never has caps and capping happens only
        /// in ToBrep. In RhinoCommon an extrusion with end caps reports true.
        /// </summary>
        public bool IsSolid => false;
        public override Brep ToBrep()
        {
            var b = Brep.CreateFromSurface(this);
            b.EdgeList = Profile.Segs.Select(s => (Curve)new NurbsCurve { Segs = { s } }).Concat(Profile.Segs.Select(s => (Curve)new NurbsCurve { Segs = { s.Transformed(Rhino.Geometry.Transform.Translation(Direction)) } })).ToList();
            if (Profile.IsClosed && Profile.TryGetPlane(out var plane))
            {
                var capped = Brep.CreateFromSurface(this);
                var loop = Profile.Samples().ToList(); loop.RemoveAt(loop.Count - 1);
                double enc = Profile.EnclosedArea();
                bool up = Direction * plane.Normal > 0;
                capped.FaceList.Add(new BrepFace(Planar(Mesh.Fan(loop, up), plane, enc)));
                var top = loop.Select(p => p + Direction).ToList();
                capped.FaceList.Add(new BrepFace(Planar(Mesh.Fan(top, !up), new Plane(plane.Origin + Direction, plane.XAxis, plane.YAxis), enc)));
                capped.EdgeList = b.EdgeList;
                capped.Solid = true;
                capped.ExactVolume = enc * Math.Abs(Direction * plane.Normal);
                capped.ExactArea = ExactArea.HasValue ? ExactArea + 2 * enc : null;
                capped.ExactCentroid = Profile.AreaCentroid() + Direction * 0.5;
                b.Capped = capped;
            }
            return b;
        }
        internal override GeometryBase Transformed(Transform x) => new Extrusion((Curve)Profile.Transformed(x), x.ApplyVector(Direction));
    }

    /// <summary>A curve revolved about an axis.</summary>
    public class RevSurface : Surface
    {
        internal bool ClosedSolid; internal double? SolidVolume; internal Point3d? SolidCentroid;

        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            var axis = axisOfRevolution.Direction.Unit;
            var o = axisOfRevolution.From;
            double sweep = endAngleRadians - startAngleRadians;
            if (axis.IsZero || Math.Abs(sweep) < 1e-12) return null;
            var pts = revoluteCurve.Samples().ToList();
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (2 * Math.PI) * 64));
            var s = new RevSurface
            {
                Tess = Mesh.Grid((u, v) => Rhino.Geometry.Transform.Rotation(startAngleRadians + sweep * v, axis, o).Apply(pts[(int)Math.Round(u * (pts.Count - 1))]), pts.Count - 1, n),
                DomainU = revoluteCurve.Domain, DomainV = new Interval(startAngleRadians, endAngleRadians),
            };
            double Dist(Point3d p) => Vector3d.CrossProduct(p - o, axis).Length;
            // Pappus: area = sum of length x distance to the axis x angle (midpoint rule on fine pieces).
            var fine = revoluteCurve.Samples(2048).ToList();
            s.ExactArea = fine.Zip(fine.Skip(1), (a, b) => a.DistanceTo(b) * Dist(a + (b - a) * 0.5)).Sum() * Math.Abs(sweep);
            if (revoluteCurve.IsClosed && Math.Abs(sweep) >= 2 * Math.PI - 1e-9)
            {
                var c = revoluteCurve.AreaCentroid();
                s.ClosedSolid = true;
                s.SolidVolume = revoluteCurve.EnclosedArea() * 2 * Math.PI * Dist(c);
                s.SolidCentroid = o + axis * ((c - o) * axis);
            }
            return s;
        }
    }

    public class BrepFace : Surface
    {
        internal BrepFace() { }
        internal BrepFace(Surface s) { Tess = s.Tess; ExactArea = s.ExactArea; Flat = s.Flat; DomainU = s.DomainU; DomainV = s.DomainV; }
    }

    public class Brep : GeometryBase
    {
        internal List<BrepFace> FaceList = new List<BrepFace>();
        internal List<Curve> EdgeList = new List<Curve>();
        internal bool Solid;
        internal double? ExactVolume, ExactArea;
        internal Point3d? ExactCentroid;
        internal Brep Capped;

        internal Brep() { }
        public IReadOnlyList<BrepFace> Faces => FaceList;
        public IReadOnlyList<Curve> Edges => EdgeList;
        public bool IsSolid => Solid;
        public double GetArea() => ExactArea ?? FaceList.Sum(f => f.Area);
        public double GetVolume() => Solid ? ExactVolume ?? ToMesh().Volume : 0;
        internal Point3d Centroid() => ExactCentroid ?? ToMesh().VolumeCentroid();
        internal Mesh ToMesh() { var m = new Mesh(); foreach (var f in FaceList) m.Append(f.Tess); return m; }

        internal override IEnumerable<Point3d> BoxPoints() => FaceList.SelectMany(f => f.Tess.V);
        internal override GeometryBase Transformed(Transform x)
        {
            var f = x.SimilarityFactor; double det = Math.Abs(x.Determinant);
            return new Brep
            {
                FaceList = FaceList.Select(s => s.CopyTo(new BrepFace(), x)).ToList(),
                EdgeList = EdgeList.Select(e => (Curve)e.Transformed(x)).ToList(),
                Solid = Solid,
                ExactVolume = ExactVolume * det,
                ExactArea = f.HasValue ? ExactArea * f * f : null,
                ExactCentroid = ExactCentroid.HasValue ? x.Apply(ExactCentroid.Value) : (Point3d?)null,
                Capped = (Brep)Capped?.Transformed(x),
            };
        }
        internal Brep Copy() => (Brep)Transformed(Rhino.Geometry.Transform.Identity);

        /// <summary>The capped version where the brep came from a closed planar curve extruded; else null.</summary>
        public Brep CapPlanarHoles(double tolerance) => Capped?.Copy();

        public static Brep CreateFromSurface(Surface surface)
        {
            var b = new Brep { FaceList = { new BrepFace(surface) }, ExactArea = surface.ExactArea };
            if (surface is RevSurface r && r.ClosedSolid)
            {
                b.Solid = true; b.ExactVolume = r.SolidVolume; b.ExactCentroid = r.SolidCentroid;
            }
            return b;
        }

        internal static Brep Primitive(IEnumerable<Surface> faces, IEnumerable<Curve> edges, bool solid, double? volume, double? area, Point3d? centroid)
            => new Brep { FaceList = faces.Select(f => new BrepFace(f)).ToList(), EdgeList = edges.ToList(), Solid = solid, ExactVolume = volume, ExactArea = area, ExactCentroid = centroid };

        // Booleans: the overlap is taken as the overlap of the bounding boxes, so volumes and centroids are
        // exact for boxes square to the world axes; breps whose boxes don't overlap give no result.
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps.ToList();
            var acc = list[0];
            foreach (var b in list.Skip(1))
            {
                var i = Overlap(acc, b);
                if (i == null) return null;
                double v = acc.GetVolume() + b.GetVolume() - i.GetVolume();
                acc = new Brep
                {
                    FaceList = acc.FaceList.Concat(b.FaceList).ToList(), EdgeList = acc.EdgeList.Concat(b.EdgeList).ToList(), Solid = true, ExactVolume = v,
                    ExactCentroid = Weighted(v, (acc, 1), (b, 1), (i, -1)),
                };
            }
            return new[] { acc };
        }

        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var a0 in firstSet)
            {
                var a = a0;
                foreach (var b in secondSet)
                {
                    var i = Overlap(a, b);
                    if (i == null) continue;
                    double v = a.GetVolume() - i.GetVolume();
                    a = new Brep { FaceList = a.FaceList.Concat(i.FaceList).ToList(), EdgeList = a.EdgeList.Concat(i.EdgeList).ToList(), Solid = true, ExactVolume = v, ExactCentroid = Weighted(v, (a, 1), (i, -1)) };
                }
                if (a != a0) result.Add(a);
            }
            return result.ToArray();
        }

        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
            => firstSet.SelectMany(a => secondSet.Select(b => Overlap(a, b))).Where(i => i != null).ToArray();

        private static Brep Overlap(Brep a, Brep b)
        {
            if (!a.Solid || !b.Solid) return null;
            var i = BoundingBox.Intersection(a.GetBoundingBox(true), b.GetBoundingBox(true));
            if (!i.IsValid || i.Volume <= 0) return null;
            return new Box(Plane.WorldXY, new Interval(i.Min.X, i.Max.X), new Interval(i.Min.Y, i.Max.Y), new Interval(i.Min.Z, i.Max.Z)).ToBrep();
        }

        private static Point3d? Weighted(double v, params (Brep b, int sign)[] parts)
        {
            if (Math.Abs(v) < 1e-15) return null;
            var c = new Vector3d();
            foreach (var (b, sign) in parts) c += (b.Centroid() - Point3d.Origin) * (sign * b.GetVolume());
            return Point3d.Origin + c / v;
        }

        /// <summary>A ruled face between each pair of curves (all loft types alike), sampled at equal parameters.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // The start, end and loftType arguments are ignored, so no pointed ends are added.
            // RhinoCommon closes the loft to given start and end points.
            var list = curves.ToList();
            if (list.Count < 2 || list.Any(c => c.IsClosed) && !list.All(c => c.IsClosed)) return null;
            var pairs = list.Zip(list.Skip(1), (a, b) => (a, b)).ToList();
            if (closed) pairs.Add((list[list.Count - 1], list[0]));
            var b = new Brep { EdgeList = list.ToList() };
            foreach (var (c0, c1) in pairs)
            {
                int n = c0.Segs.Concat(c1.Segs).Any(s => s.IsArc) ? 64 : Math.Max(c0.Segs.Count, c1.Segs.Count);
                b.FaceList.Add(new BrepFace(new Surface { Tess = Mesh.Grid((u, v) => v == 0 ? c0.PointAt(c0.Domain.ParameterAt(u)) : c1.PointAt(c1.Domain.ParameterAt(u)), n, 1) }));
            }
            return new[] { b };
        }

        /// <summary>The first profile moved (not turned) along the rail.</summary>
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
            => Sweep(rail.Samples().ToList(), shapes.First());

        /// <summary>The first profile moved (not turned) along the middle of the two rails.</summary>
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance)
            => Sweep(Enumerable.Range(0, 33).Select(k => rail1.PointAt(rail1.Domain.ParameterAt(k / 32.0)) + (rail2.PointAt(rail2.Domain.ParameterAt(k / 32.0)) - Point3d.Origin)).Select(p => p * 0.5).ToList(), shapes.First());

        private static Brep[] Sweep(List<Point3d> path, Curve profile)
        {
            var pts = profile.Samples().ToList();
            var s = new Surface { Tess = Mesh.Grid((u, v) => pts[(int)Math.Round(u * (pts.Count - 1))] + (path[(int)Math.Round(v * (path.Count - 1))] - path[0]), pts.Count - 1, path.Count - 1) };
            return new[] { new Brep { FaceList = { new BrepFace(s) }, EdgeList = { profile } } };
        }

        /// <summary>Each edge blended along its length as a square edge would be: a fillet takes (1 - pi/4) r^2 per unit
        /// length of volume, a chamfer r^2 / 2; fails when 2r reaches an edge's length.</summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
        {
            // Only startRadii is read; endRadii, railType and tolerance are ignored, so the radius
            // never varies along an edge as it can in RhinoCommon. The faces added for the edges
            // have vertices but no triangles, so they add nothing to meshes or to the summed area.
            // Volume and area come from the per-length formulas, and the centroid stays that of
            // the input brep.
            var idx = edgeIndices.ToList(); var r = startRadii.ToList();
            if (idx.Any(i => i < 0 || i >= brep.EdgeList.Count)) return null;
            var b = brep.Copy();
            double dv = 0, da = 0;
            for (int k = 0; k < idx.Count; k++)
            {
                var e = brep.EdgeList[idx[k]]; double len = e.GetLength(), rad = r[k];
                if (2 * rad >= len && !e.IsClosed) return null;
                dv += (blendType == BlendType.Chamfer ? 0.5 : 1 - Math.PI / 4) * rad * rad * len;
                da += (blendType == BlendType.Chamfer ? Math.Sqrt(2) - 2 : Math.PI / 2 - 2) * rad * len;
                b.FaceList.Add(new BrepFace(new Surface { Tess = Mesh.Of(e.Samples(), new int[0][]) }));
            }
            b.ExactVolume = brep.GetVolume() - dv;
            b.ExactArea = brep.GetArea() + da;
            b.ExactCentroid = brep.Centroid();
            return new[] { b };
        }
    }

    public struct Box
    {
        private readonly Plane plane; private readonly Interval x, y, z;
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { plane = basePlane; x = xSize; y = ySize; z = zSize; }

        public Brep ToBrep()
        {
            var p = plane; Interval X = x, Y = y, Z = z;
            Point3d P(int i, int j, int k) => p.PointAt(i == 0 ? X.Min : X.Max, j == 0 ? Y.Min : Y.Max, k == 0 ? Z.Min : Z.Max);
            var quads = new[] { (0, 2, 6, 4), (1, 5, 7, 3), (0, 4, 5, 1), (2, 3, 7, 6), (0, 1, 3, 2), (4, 6, 7, 5) };   // outward
            var c = Enumerable.Range(0, 8).Select(n => P(n & 1, (n >> 1) & 1, (n >> 2) & 1)).ToArray();
            var faces = quads.Select(q =>
            {
                var v = new[] { c[q.Item1], c[q.Item2], c[q.Item3], c[q.Item4] };
                return Surface.Planar(Mesh.Of(v, new[] { new[] { 0, 1, 2, 3 } }), new Plane(v[0], v[1] - v[0], v[3] - v[0]), (v[1] - v[0]).Length * (v[3] - v[0]).Length);
            }).ToList();
            var edges = new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) }
                .Select(e => (Curve)new LineCurve(c[e.Item1], c[e.Item2]));
            double w = X.Length, d = Y.Length, h = Z.Length;
            return Brep.Primitive(faces, edges, true, Math.Abs(w * d * h), 2 * (Math.Abs(w * d) + Math.Abs(w * h) + Math.Abs(d * h)), p.PointAt((X.Min + X.Max) / 2, (Y.Min + Y.Max) / 2, (Z.Min + Z.Max) / 2));
        }
    }

    public struct Sphere
    {
        private readonly Point3d c; private readonly double r;
        public Sphere(Point3d center, double radius) { c = center; r = radius; }
        public Brep ToBrep()
        {
            Point3d C = c; double R = r;
            var face = new Surface { Tess = Mesh.Grid((u, v) => C + new Vector3d(Math.Cos(2 * Math.PI * u) * Math.Sin(Math.PI * v), Math.Sin(2 * Math.PI * u) * Math.Sin(Math.PI * v), -Math.Cos(Math.PI * v)) * R, 64, 32), ExactArea = 4 * Math.PI * R * R };
            var seam = new NurbsCurve { Segs = { Seg.Arc(C, new Vector3d(0, 0, -R), new Vector3d(R, 0, 0), 0, Math.PI) } };
            return Brep.Primitive(new[] { face }, new Curve[] { seam }, true, 4.0 / 3 * Math.PI * R * R * R, 4 * Math.PI * R * R, C);
        }
    }

    public struct Cylinder
    {
        private readonly Circle circle; private readonly double h;
        public Cylinder(Circle baseCircle, double height) { circle = baseCircle; h = height; }
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            var pl = circle.Plane; double r = circle.Radius, H = h;
            var bottom = circle.ToNurbsCurve();
            var side = new Extrusion(bottom, pl.ZAxis * H);
            var faces = new List<Surface> { side };
            var loop = bottom.Samples().Take(64).ToList();
            if (capBottom) faces.Add(Surface.Planar(Mesh.Fan(loop, false), pl, Math.PI * r * r));
            if (capTop) faces.Add(Surface.Planar(Mesh.Fan(loop.Select(p => p + pl.ZAxis * H).ToList(), true), new Plane(pl.Origin + pl.ZAxis * H, pl.XAxis, pl.YAxis), Math.PI * r * r));
            bool solid = capBottom && capTop;
            return Brep.Primitive(faces, new Curve[] { bottom, (Curve)bottom.Transformed(Transform.Translation(pl.ZAxis * H)), new LineCurve(pl.PointAt(r, 0), pl.PointAt(r, 0, H)) }, solid,
                solid ? Math.PI * r * r * Math.Abs(H) : (double?)null, 2 * Math.PI * r * Math.Abs(H) + (capBottom ? Math.PI * r * r : 0) + (capTop ? Math.PI * r * r : 0), pl.PointAt(0, 0, H / 2));
        }
    }

    /// <summary>Base circle of the radius on the plane, apex at height along its normal.</summary>
    public struct Cone
    {
        private readonly Plane plane; private readonly double h, r;
        public Cone(Plane plane, double height, double radius) { this.plane = plane; h = height; r = radius; }
        public Brep ToBrep(bool capBottom)
        {
            var pl = plane; double H = h, R = r;
            var side = new Surface { Tess = Mesh.Grid((u, v) => pl.PointAt(R * (1 - v) * Math.Cos(2 * Math.PI * u), R * (1 - v) * Math.Sin(2 * Math.PI * u), H * v), 64, 1), ExactArea = Math.PI * R * Math.Sqrt(R * R + H * H) };
            var faces = new List<Surface> { side };
            var rim = new Circle(pl, R).ToNurbsCurve();
            if (capBottom) faces.Add(Surface.Planar(Mesh.Fan(rim.Samples().Take(64).ToList(), true), pl, Math.PI * R * R));
            return Brep.Primitive(faces, new Curve[] { rim, new LineCurve(pl.PointAt(R, 0), pl.PointAt(0, 0, H)) }, capBottom,
                capBottom ? Math.PI * R * R * Math.Abs(H) / 3 : (double?)null, side.ExactArea + (capBottom ? Math.PI * R * R : 0), pl.PointAt(0, 0, H / 4));
        }
    }

    public struct Torus
    {
        private readonly Plane plane; private readonly double major, minor;
        public Torus(Plane basePlane, double majorRadius, double minorRadius) { plane = basePlane; major = majorRadius; minor = minorRadius; }
        public Brep ToBrep()
        {
            var pl = plane; double R = major, r = minor;
            var face = new Surface { Tess = Mesh.Grid((u, v) => pl.PointAt((R + r * Math.Cos(2 * Math.PI * v)) * Math.Cos(2 * Math.PI * u), (R + r * Math.Cos(2 * Math.PI * v)) * Math.Sin(2 * Math.PI * u), r * Math.Sin(2 * Math.PI * v)), 64, 32), ExactArea = 4 * Math.PI * Math.PI * R * r };
            var seam = new Circle(new Plane(pl.PointAt(R, 0), pl.XAxis, pl.ZAxis), r).ToNurbsCurve();
            return Brep.Primitive(new[] { face }, new Curve[] { seam }, true, 2 * Math.PI * Math.PI * R * r * r, 4 * Math.PI * Math.PI * R * r, pl.Origin);
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
            => closedPlanarCurve.IsClosed && closedPlanarCurve.TryGetPlane(out _) ? new AreaMassProperties { Area = closedPlanarCurve.EnclosedArea(), Centroid = closedPlanarCurve.AreaCentroid() } : null;
        public static AreaMassProperties Compute(Brep brep) => new AreaMassProperties { Area = brep.GetArea(), Centroid = brep.ToMesh().AreaCentroid() };
        public static AreaMassProperties Compute(Surface surface) => new AreaMassProperties { Area = surface.Area, Centroid = surface.Tess.AreaCentroid() };
        public static AreaMassProperties Compute(Mesh mesh) => new AreaMassProperties { Area = mesh.Area, Centroid = mesh.AreaCentroid() };
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        public static VolumeMassProperties Compute(Brep brep) => brep.IsSolid ? new VolumeMassProperties { Volume = brep.GetVolume(), Centroid = brep.Centroid() } : null;
        public static VolumeMassProperties Compute(Mesh mesh) => mesh.IsClosed ? new VolumeMassProperties { Volume = mesh.Volume, Centroid = mesh.VolumeCentroid() } : null;
        public static VolumeMassProperties Compute(Extrusion extrusion) => Compute(extrusion.ToBrep());
    }
}
