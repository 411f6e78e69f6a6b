// Stand-in for the host's civil SDK (Bentley.CifNET.SDK, .SDK.Edit, .LinearGeometry), terrain model
// (Bentley.TerrainModelNET) and drainage (Bentley.Civil.Subsurface.SDKNet): not the real product.
// Horizontal geometry is exact for lines and circular arcs; profiles are (distance, elevation) curves.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace Bentley.CifNET.SDK
{
    public class ConsensusItem
    {
        public DgnModel? DgnModel { get; internal set; }
    }

    /// <summary>The civil view of the open design file: its active geometric model and those of its references.</summary>
    public class ConsensusConnection
    {
        internal GeometricModel? Active;
        internal readonly List<GeometricModel> All = new List<GeometricModel>();

        public GeometricModel? GetActiveGeometricModel() => Active;
        public IEnumerable<GeometricModel> GetAllGeometricModels() => All.ToList();
    }
}

namespace Bentley.CifNET.SDK.Edit
{
    public class ConsensusConnectionEdit : ConsensusConnection
    {
        /// <summary>The connection of the open design file; null when none is open.</summary>
        public static ConsensusConnectionEdit? GetActive() => Current;
        internal static ConsensusConnectionEdit? Current;

        // Edits apply at once in the stand-in; the mode is only recorded.
        internal bool InTransientMode;
        public void StartTransientMode() => InTransientMode = true;
        public void PersistTransients() => InTransientMode = false;
    }
}

namespace Bentley.CifNET.LinearGeometry
{
    public class LinearPoint
    {
        internal LinearPoint(DPoint3d coordinates, double distanceAlong) { Coordinates = coordinates; DistanceAlong = distanceAlong; }
        public DPoint3d Coordinates { get; }
        public double DistanceAlong { get; }
    }

    public class Curvature
    {
        public double Value { get; internal set; }
        public double SignedRadius { get; internal set; }
    }

    public class VerticalControlPointSet
    {
        internal readonly DPoint3d[] Vertices;
        internal VerticalControlPointSet(DPoint3d[] vertices) { Vertices = vertices; }
        public DPoint3d[] GetVertices() => Vertices;
    }

    /// <summary>
    /// The code asks for control points under two sets of names; both are here. The stand-in marks
    /// profile points as VerticalPI, ParabolicStartPoint or ParabolicEndPoint only.
    /// </summary>
    [Flags]
    public enum VerticalControlPointTypes
    {
        AtHorizontalControlPoints = 1, VCP_IP = 2,
        VerticalPI = 4, VCP_VPI = 4,
        ParabolicStartPoint = 8, VCP_BVC = 8,
        ParabolicEndPoint = 16, VCP_EVC = 16,
        CubicStartPoint = 32, VCP_BVCE = 32, CubicEndPoint = 64, VCP_EVCE = 64,
        BSplineStartPoint = 128, VCP_PVT = 128, BSplineEndPoint = 256, VCP_LVLVER = 256,
        EquationStartPoint = 512, VCP_UVLVER = 512, EquationEndPoint = 1024, VCP_VERANGE = 1024,
        VCP_OFFMAIN = 2048,
    }

    public abstract class LinearElement
    {
        public abstract double Length { get; }

        /// <summary>Point and unit tangent at a distance along the element.</summary>
        internal abstract (DPoint3d Point, DVector3d Tangent) At(double distance);

        public LinearPoint StartPoint => new LinearPoint(At(0).Point, 0);
        public LinearPoint EndPoint => new LinearPoint(At(Length).Point, Length);

        /// <summary>Positive offsets lie to the right of the direction of travel; null off the element.</summary>
        public LinearPoint? GetPointAtDistanceOffset(double distance, double offset)
        {
            if (distance < -1e-9 || distance > Length + 1e-9) return null;
            var (p, t) = At(Math.Max(0, Math.Min(Length, distance)));
            return new LinearPoint(new DPoint3d(p.X + offset * t.Y, p.Y - offset * t.X, p.Z), distance);
        }

        public virtual Curvature GetCurvatureAtParameter(double distance) => new Curvature();

        public VerticalControlPointSet GetVerticalControlPoints(VerticalControlPointTypes types)
            => new VerticalControlPointSet(ControlPoints().Where(c => (c.Type & types) != 0).Select(c => c.Point).ToArray());

        internal virtual IEnumerable<(DPoint3d Point, VerticalControlPointTypes Type)> ControlPoints()
            => Enumerable.Empty<(DPoint3d, VerticalControlPointTypes)>();
    }

    public class Line : LinearElement
    {
        internal readonly DPoint3d Start, End;
        internal Line(DPoint3d start, DPoint3d end) { Start = start; End = end; }
        public override double Length => Math.Sqrt(Math.Pow(End.X - Start.X, 2) + Math.Pow(End.Y - Start.Y, 2));
        internal override (DPoint3d, DVector3d) At(double d)
        {
            double len = Length, f = len > 0 ? d / len : 0;
            var t = len > 0 ? new DVector3d((End.X - Start.X) / len, (End.Y - Start.Y) / len, 0) : new DVector3d(1, 0, 0);
            return (new DPoint3d(Start.X + f * (End.X - Start.X), Start.Y + f * (End.Y - Start.Y), Start.Z + f * (End.Z - Start.Z)), t);
        }
    }

    /// <summary>Circular arc; a positive sweep turns left (counter-clockwise).</summary>
    public class CircularArc : LinearElement
    {
        internal readonly DPoint3d Center;
        internal readonly double Radius, StartAngle, Sweep;
        internal CircularArc(DPoint3d center, double radius, double startAngle, double sweep)
        { Center = center; Radius = radius; StartAngle = startAngle; Sweep = sweep; }

        public override double Length => Radius * Math.Abs(Sweep);
        internal override (DPoint3d, DVector3d) At(double d)
        {
            double sign = Math.Sign(Sweep), a = StartAngle + sign * d / Radius;
            return (new DPoint3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z),
                    new DVector3d(-sign * Math.Sin(a), sign * Math.Cos(a), 0));
        }
        public override Curvature GetCurvatureAtParameter(double distance)
            => new Curvature { Value = Math.Sign(Sweep) / Radius, SignedRadius = Math.Sign(Sweep) * Radius };
    }

    public class LinearComplex : LinearElement
    {
        internal readonly LinearElement[] Parts;
        internal LinearComplex(LinearElement[] parts) { Parts = parts; }
        public LinearElement[] GetSubLinearElements() => Parts.ToArray();
        public override double Length => Parts.Sum(p => p.Length);
        internal override (DPoint3d, DVector3d) At(double d)
        {
            foreach (var p in Parts)
            {
                if (d <= p.Length || p == Parts[Parts.Length - 1]) return p.At(Math.Min(d, p.Length));
                d -= p.Length;
            }
            throw new InvalidOperationException("Empty complex.");
        }
        public override Curvature GetCurvatureAtParameter(double d)
        {
            foreach (var p in Parts)
            {
                if (d <= p.Length) return p.GetCurvatureAtParameter(d);
                d -= p.Length;
            }
            return new Curvature();
        }
    }

    /// <summary>A profile curve: X is the distance along the alignment, Y the elevation.</summary>
    public abstract class ProfileElement : LinearElement
    {
        internal abstract double StartX { get; }
        internal abstract double EndX { get; }
        internal abstract double ElevationAt(double x);
        public override double Length => EndX - StartX;
        internal override IEnumerable<(DPoint3d, VerticalControlPointTypes)> ControlPoints() => this.PartControlPoints(true, true);
        internal override (DPoint3d, DVector3d) At(double d)
        {
            double x = StartX + d, h = 1e-6;
            double slope = (ElevationAt(x + h) - ElevationAt(x - h)) / (2 * h), m = Math.Sqrt(1 + slope * slope);
            return (new DPoint3d(x, ElevationAt(x), 0), new DVector3d(1 / m, slope / m, 0));
        }
    }

    public class ProfileLine : ProfileElement
    {
        private readonly DPoint3d _a, _b;
        public ProfileLine(DPoint3d start, DPoint3d end) { _a = start; _b = end; }
        internal override double StartX => _a.X;
        internal override double EndX => _b.X;
        internal override double ElevationAt(double x) => _b.X == _a.X ? _a.Y : _a.Y + (x - _a.X) / (_b.X - _a.X) * (_b.Y - _a.Y);
    }

    /// <summary>Symmetric vertical curve through the VPI; the tangents are direction vectors (dx, dy).</summary>
    public class ProfileParabola : ProfileElement
    {
        public ProfileParabola(DPoint3d vpi, DPoint3d leftTangent, DPoint3d rightTangent, double projectedLength)
        {
            if (projectedLength <= 0 || leftTangent.X <= 0 || rightTangent.X <= 0)
                throw new ArgumentException("Parabola needs a positive length and forward tangents.");
            VPIPoint = vpi; LeftTangent = leftTangent; RightTangent = rightTangent; ProjectedLength = projectedLength;
        }
        public DPoint3d VPIPoint { get; }
        public DPoint3d LeftTangent { get; }
        public DPoint3d RightTangent { get; }
        public double ProjectedLength { get; }

        private double G1 => LeftTangent.Y / LeftTangent.X;
        private double G2 => RightTangent.Y / RightTangent.X;
        internal override double StartX => VPIPoint.X - ProjectedLength / 2;
        internal override double EndX => VPIPoint.X + ProjectedLength / 2;
        internal override double ElevationAt(double x)
        {
            double u = x - StartX;
            return VPIPoint.Y - G1 * ProjectedLength / 2 + G1 * u + (G2 - G1) / (2 * ProjectedLength) * u * u;
        }
    }

    public class ProfileComplex : ProfileElement
    {
        private readonly ProfileElement[] _parts;
        public ProfileComplex(ProfileElement[] parts) { _parts = parts.ToArray(); }
        public ProfileElement[] GetSubProfileElements() => _parts.ToArray();
        internal override double StartX => _parts[0].StartX;
        internal override double EndX => _parts[_parts.Length - 1].EndX;
        internal override double ElevationAt(double x)
            => (_parts.FirstOrDefault(p => x <= p.EndX + 1e-9) ?? _parts[_parts.Length - 1]).ElevationAt(x);

        internal override IEnumerable<(DPoint3d, VerticalControlPointTypes)> ControlPoints()
        {
            for (int i = 0; i < _parts.Length; i++)
                foreach (var c in _parts[i].PartControlPoints(i == 0 || _parts[i - 1] is ProfileLine, i == _parts.Length - 1))
                    yield return c;
        }
    }

    internal static class ProfileControlPoints
    {
        /// <summary>A line gives its start (unless a curve already ended there) and, last, its end, as VPIs; a parabola its BVC, VPI and EVC.</summary>
        internal static IEnumerable<(DPoint3d, VerticalControlPointTypes)> PartControlPoints(this ProfileElement e, bool withStart, bool withEnd)
        {
            DPoint3d P(double x) => new DPoint3d(x, e.ElevationAt(x), 0);
            if (e is ProfileParabola par)
            {
                yield return (P(par.StartX), VerticalControlPointTypes.ParabolicStartPoint);
                yield return (par.VPIPoint, VerticalControlPointTypes.VerticalPI);
                yield return (P(par.EndX), VerticalControlPointTypes.ParabolicEndPoint);
                yield break;
            }
            if (withStart) yield return (P(e.StartX), VerticalControlPointTypes.VerticalPI);
            if (withEnd) yield return (P(e.EndX), VerticalControlPointTypes.VerticalPI);
        }
    }
}

namespace Bentley.TerrainModelNET
{
    public enum DTMDrapedPointCode { Void, Triangle, External }

    public class DTMDrapedPoint
    {
        public DTMDrapedPointCode Code { get; internal set; }
        public DPoint3d Coordinates { get; internal set; }
    }

    /// <summary>Triangulated terrain: a point inside a triangle gets the plane's elevation there; outside is external.</summary>
    public class DTM
    {
        internal readonly List<DPoint3d> Points = new List<DPoint3d>();
        internal readonly List<int[]> Triangles = new List<int[]>();

        public DTMDrapedPoint DrapePoint(DPoint3d p)
        {
            foreach (var t in Triangles)
            {
                DPoint3d a = Points[t[0]], b = Points[t[1]], c = Points[t[2]];
                double det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(det) < 1e-12) continue;
                double l1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / det;
                double l2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / det;
                double l3 = 1 - l1 - l2;
                if (l1 < -1e-9 || l2 < -1e-9 || l3 < -1e-9) continue;
                return new DTMDrapedPoint { Code = DTMDrapedPointCode.Triangle, Coordinates = new DPoint3d(p.X, p.Y, l1 * a.Z + l2 * b.Z + l3 * c.Z) };
            }
            return new DTMDrapedPoint { Code = DTMDrapedPointCode.External, Coordinates = p };
        }
    }
}

namespace Bentley.Civil.Subsurface.SDKNet
{
    public class Node
    {
        public string Name { get; internal set; } = "";
        public string FeatureName { get; internal set; } = "";
        public FeatureDefinition? FeatureDefinition { get; internal set; }
    }

    public class Link
    {
        public string Name { get; internal set; } = "";
        public string FeatureName { get; internal set; } = "";
        public FeatureDefinition? FeatureDefinition { get; internal set; }
    }

    public class Reach
    {
        public string Name { get; internal set; } = "";
        public string FeatureName { get; internal set; } = "";
    }

    /// <summary>The drainage network of a geometric model.</summary>
    public class SubsurfaceModel
    {
        internal readonly List<Node> Nodes = new List<Node>();
        internal readonly List<Link> Links = new List<Link>();
        internal readonly List<Reach> Reaches = new List<Reach>();

        /// <summary>Null when the model holds no drainage network.</summary>
        public static SubsurfaceModel? Create(GeometricModel model) => model.Subsurface;
        public IEnumerable<Node> GetNodes() => Nodes.ToList();
        public IEnumerable<Link> GetLinks() => Links.ToList();
        public IEnumerable<Reach> GetReachs() => Reaches.ToList();
    }
}
