// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not the real product.
// Curves: lines, arcs, circles, polylines with bulges (exact), ellipses and splines (as fine chords),
// construction lines and rays. Lengths, parameters, closest points, intersections, split, offset, join.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Parameters: a line's run from 0 to its length, an arc's and a circle's are angles,
    /// a polyline's go 0, 1, 2 ... at its vertices.</summary>
    public abstract partial class Curve : Entity
    {
        internal virtual double ParamBase(int seg) => seg;
        internal virtual double ParamSpan(int seg) => 1;
        internal virtual bool IsClosedCurve => false;
        /// <summary>A curve of this kind (or a polyline) made of the given pieces.</summary>
        internal virtual Curve FromSegs(List<StandInSeg> segs, bool closed) => Polyline.Of(segs, closed);

        public bool Closed => IsClosedCurve;
        public virtual Point3d StartPoint => StandInSegs[0].Start;
        public virtual Point3d EndPoint => StandInSegs[StandInSegs.Count - 1].End;
        public double StartParam => ParamBase(0);
        public double EndParam { get { int n = StandInSegs.Count; return ParamBase(n - 1) + ParamSpan(n - 1); } }

        public virtual double Area
        {
            get
            {
                var segs = StandInSegs;
                double a = segs.Sum(s => s.AreaTerm);
                if (!IsClosedCurve) { var e = segs[segs.Count - 1].End; var s0 = segs[0].Start; a += (e.X * s0.Y - s0.X * e.Y) / 2; }
                return Math.Abs(a);
            }
        }

        public double GetDistanceAtParameter(double value)
        {
            var segs = StandInSegs;
            var (i, t) = SegOf(value, segs.Count);
            return segs.Take(i).Sum(s => s.Length) + t * segs[i].Length;
        }

        public double GetParameterAtDistance(double dist)
        {
            var segs = StandInSegs;
            for (int i = 0; i < segs.Count; i++)
            {
                double l = segs[i].Length;
                if (dist <= l + StandInCurveMath.Tol || i == segs.Count - 1)
                    return ParamBase(i) + (l < 1e-300 ? 0 : dist / l) * ParamSpan(i);
                dist -= l;
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }

        public Point3d GetPointAtParameter(double value)
        {
            var segs = StandInSegs;
            var (i, t) = SegOf(value, segs.Count);
            return segs[i].At(t);
        }

        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

        public double GetParameterAtPoint(Point3d point)
        {
            var (i, t, d) = Closest(point, false);
            if (d > 1e-6) throw new Runtime.Exception(ErrorStatus.PointNotOnEntity);
            return ParamBase(i) + t * ParamSpan(i);
        }

        public Vector3d GetFirstDerivative(double value)
        {
            var segs = StandInSegs;
            var (i, t) = SegOf(value, segs.Count);
            return segs[i].Derivative(t) / ParamSpan(i);
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var (i, t, _) = Closest(givenPoint, extend);
            return StandInSegs[i].At(t);
        }

        /// <summary>The pieces between the given points (taken at their nearest places on the curve).</summary>
        public DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            var segs = StandInSegs;
            int n = segs.Count;
            var cuts = new List<double>();
            foreach (Point3d p in points)
            {
                var (i, t, _) = Closest(p, false);
                double u = i + t;
                if (!IsClosedCurve && (u < 1e-9 || u > n - 1e-9)) continue;
                if (IsClosedCurve && u > n - 1e-9) u = 0;
                if (cuts.All(c => Math.Abs(c - u) > 1e-9)) cuts.Add(u);
            }
            cuts.Sort();
            var result = new DBObjectCollection();
            if (cuts.Count == 0) return result;
            var spans = new List<(double, double)>();
            if (IsClosedCurve)
            {
                for (int k = 0; k < cuts.Count; k++)
                    spans.Add((cuts[k], k + 1 < cuts.Count ? cuts[k + 1] : cuts[0] + n));
            }
            else
            {
                var bounds = new List<double> { 0 };
                bounds.AddRange(cuts);
                bounds.Add(n);
                for (int k = 0; k + 1 < bounds.Count; k++) spans.Add((bounds[k], bounds[k + 1]));
            }
            foreach (var (u, v) in spans)
            {
                var piece = new List<StandInSeg>();
                for (int k = (int)Math.Floor(u); k < v - 1e-12; k++)
                {
                    var s = segs[k % n];
                    double t0 = Math.Max(u - k, 0), t1 = Math.Min(v - k, 1);
                    if (t1 - t0 > 1e-12) piece.Add(s.Sub(t0, t1));
                }
                if (piece.Count == 0) continue;
                var c = FromSegs(piece, false);
                c.CopyPropertiesFrom(this);
                result.Add(c);
            }
            return result;
        }

        /// <summary>Positive distances go to the right of the direction of travel (outside a counter-clockwise circle), as the
        /// automation's offset helpers take them (left negative, right positive).</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var result = new DBObjectCollection();
            var segs = StandInCurveMath.OffsetChain(StandInSegs, -offsetDist, IsClosedCurve);
            if (segs.Count == 0) return result;
            var c = FromSegs(segs, IsClosedCurve);
            c.CopyPropertiesFrom(this);
            result.Add(c);
            return result;
        }

        public virtual void JoinEntity(Entity secondaryEntity) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        internal override (bool, bool) ExtendFlags(int i) => IsClosedCurve ? (false, false) : (i == 0, i == StandInSegs.Count - 1);

        internal (int, double) SegOf(double param, int n)
        {
            for (int i = 0; i < n; i++)
                if (i == n - 1 || param <= ParamBase(i) + ParamSpan(i) + 1e-12)
                    return (i, (param - ParamBase(i)) / ParamSpan(i));
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }

        internal (int, double, double) Closest(Point3d p, bool extend)
        {
            var segs = StandInSegs;
            int best = 0; double bestT = 0, bestD = double.MaxValue;
            for (int i = 0; i < segs.Count; i++)
            {
                var (es, ee) = extend ? ExtendFlags(i) : (false, false);
                double t;
                if (segs[i] is StandInLineSeg l)
                {
                    t = l.ClosestT(p, true);
                    if (!es && !l.InfiniteStart) t = Math.Max(0, t);
                    if (!ee && !l.InfiniteEnd) t = Math.Min(1, t);
                }
                else t = segs[i].ClosestT(p, es || ee);
                // Distance is measured in plan, with the given point moved to the curve's own Z,
                // so a point above or below the curve counts as lying on it; the real API measures
                // closest points and on-curve tests in 3-D.
                double d = segs[i].At(t).DistanceTo(new Point3d(p.X, p.Y, segs[i].At(t).Z));
                if (d < bestD - 1e-12) { best = i; bestT = t; bestD = d; }
            }
            return (best, bestT, bestD);
        }
    }

    public sealed partial class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public new Point3d StartPoint { get => _start; set => _start = value; }
        public new Point3d EndPoint { get => _end; set => _end = value; }
        public double Length => _start.DistanceTo(_end);
        public Vector3d Delta => _end - _start;
        public double Angle => StandInCurveMath.Norm(Math.Atan2(_end.Y - _start.Y, _end.X - _start.X));

        internal override List<StandInSeg> StandInSegs => new List<StandInSeg> { new StandInLineSeg(_start, _end) };
        internal override double ParamBase(int seg) => 0;
        internal override double ParamSpan(int seg) => Math.Max(Length, 1e-300);
        internal override (bool, bool) ExtendFlags(int i) => (true, true);
        internal override Curve FromSegs(List<StandInSeg> segs, bool closed) =>
            segs.Count == 1 && segs[0] is StandInLineSeg l ? new Line(l.P0, l.P1) : base.FromSegs(segs, closed);

        public override void TransformBy(Matrix3d transform) { _start = _start.TransformBy(transform); _end = _end.TransformBy(transform); }

        /// <summary>Joins a line that lies on the same infinite line and touches or overlaps this one.</summary>
        public override void JoinEntity(Entity secondaryEntity)
        {
            if (!(secondaryEntity is Line other)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var seg = new StandInLineSeg(_start, _end);
            double t0 = seg.ClosestT(other._start, true), t1 = seg.ClosestT(other._end, true);
            if (seg.At(t0).DistanceTo(other._start) > 1e-6 || seg.At(t1).DistanceTo(other._end) > 1e-6) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Lines are not collinear.");
            double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1), tol = 1e-6 / Math.Max(Length, 1e-9);
            if (hi < -tol || lo > 1 + tol) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Lines do not touch.");
            var a = seg.At(Math.Min(0, lo)); var b = seg.At(Math.Max(1, hi));
            _start = a; _end = b;
        }
    }

    public sealed partial class Arc : Curve
    {
        private double _startAngle, _endAngle;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        /// <summary>
        /// The normal is ignored here and the arc always lies in a plane square to the Z axis,
        /// whereas the real Arc is built in the plane of the given normal.
        /// </summary>
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal => Vector3d.ZAxis;
        public double StartAngle { get => _startAngle; set => _startAngle = StandInCurveMath.Norm(value); }
        public double EndAngle { get => _endAngle; set => _endAngle = StandInCurveMath.Norm(value); }
        public double TotalAngle { get { double s = StandInCurveMath.Norm(_endAngle - _startAngle); return s < 1e-12 ? 2 * Math.PI : s; } }
        public double Length => TotalAngle * Radius;

        internal override List<StandInSeg> StandInSegs => new List<StandInSeg> { new StandInArcSeg(Center, Radius, _startAngle, TotalAngle) };
        internal override double ParamBase(int seg) => _startAngle;
        internal override double ParamSpan(int seg) => TotalAngle;
        internal override (bool, bool) ExtendFlags(int i) => (true, true);
        internal override Curve FromSegs(List<StandInSeg> segs, bool closed) =>
            segs.Count == 1 && segs[0] is StandInArcSeg a ? OfSeg(a) : base.FromSegs(segs, closed);

        internal static Arc OfSeg(StandInArcSeg a) =>
            a.Sweep >= 0 ? new Arc(a.Center, a.Radius, a.StartAngle, a.StartAngle + a.Sweep) : new Arc(a.Center, a.Radius, a.StartAngle + a.Sweep, a.StartAngle);

        public override void TransformBy(Matrix3d transform)
        {
            var a = OfSeg((StandInArcSeg)StandInSegs[0].Transform(transform));
            Center = a.Center; Radius = a.Radius; _startAngle = a._startAngle; _endAngle = a._endAngle;
        }

        /// <summary>Joins an arc of the same circle that starts where this one ends, or ends where it starts.</summary>
        public override void JoinEntity(Entity secondaryEntity)
        {
            if (!(secondaryEntity is Arc o) || o.Center.DistanceTo(Center) > 1e-6 || Math.Abs(o.Radius - Radius) > 1e-6)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Arcs are not on one circle.");
            if (Touch(o._startAngle, _endAngle)) _endAngle = o._endAngle;
            else if (Touch(_startAngle, o._endAngle)) _startAngle = o._startAngle;
            else throw new Runtime.Exception(ErrorStatus.InvalidInput, "Arcs do not touch.");
        }

        private static bool Touch(double a, double b) { double d = StandInCurveMath.Norm(a - b); return d < 1e-7 || d > 2 * Math.PI - 1e-7; }
    }

    public sealed partial class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored, so every circle in this stub lies flat with a Z-axis normal,
        /// unlike the real Circle, which takes the plane of the given normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal => Vector3d.ZAxis;
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Radius;

        internal override List<StandInSeg> StandInSegs => new List<StandInSeg> { new StandInArcSeg(Center, Radius, 0, 2 * Math.PI) };
        internal override bool IsClosedCurve => true;
        internal override double ParamBase(int seg) => 0;
        internal override double ParamSpan(int seg) => 2 * Math.PI;
        internal override Curve FromSegs(List<StandInSeg> segs, bool closed)
        {
            if (segs.Count == 1 && segs[0] is StandInArcSeg a)
                return closed && Math.Abs(Math.Abs(a.Sweep) - 2 * Math.PI) < 1e-9 ? new Circle(a.Center, Vector3d.ZAxis, a.Radius) : (Curve)Arc.OfSeg(a);
            return base.FromSegs(segs, closed);
        }

        public override void TransformBy(Matrix3d transform) { Radius *= transform.ScaleFactor; Center = Center.TransformBy(transform); }
    }

    /// <summary>Lightweight polyline: 2-D vertices with bulges (tan of a quarter of each arc's sweep) and widths.</summary>
    public sealed partial class Polyline : Curve
    {
        private struct Vertex { public Point2d Point; public double Bulge, StartWidth, EndWidth; }
        private List<Vertex> _vertices = new List<Vertex>();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }

        public int NumberOfVertices => _vertices.Count;
        public new bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public Vector3d Normal => Vector3d.ZAxis;
        public double Length => NumberOfVertices < 2 ? 0 : GetDistanceAtParameter(EndParam);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _vertices.Count) throw new Runtime.Exception(ErrorStatus.OutOfRange);
            _vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        public void RemoveVertexAt(int index) { Check(index); _vertices.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { Check(index); return _vertices[index].Point; }
        public Point3d GetPoint3dAt(int index) { Check(index); var p = _vertices[index].Point; return new Point3d(p.X, p.Y, Elevation); }
        public void SetPointAt(int index, Point2d pt) { Check(index); var v = _vertices[index]; v.Point = pt; _vertices[index] = v; }
        public double GetBulgeAt(int index) { Check(index); return _vertices[index].Bulge; }
        public void SetBulgeAt(int index, double bulge) { Check(index); var v = _vertices[index]; v.Bulge = bulge; _vertices[index] = v; }
        public double GetStartWidthAt(int index) { Check(index); return _vertices[index].StartWidth; }
        public double GetEndWidthAt(int index) { Check(index); return _vertices[index].EndWidth; }
        public void SetStartWidthAt(int index, double width) { Check(index); var v = _vertices[index]; v.StartWidth = width; _vertices[index] = v; }
        public void SetEndWidthAt(int index, double width) { Check(index); var v = _vertices[index]; v.EndWidth = width; _vertices[index] = v; }

        /// <summary>Width shared by every segment; setting it sets both widths of every vertex.</summary>
        public double ConstantWidth
        {
            get => _vertices.Count == 0 ? 0 : _vertices[0].StartWidth;
            set { for (int i = 0; i < _vertices.Count; i++) { SetStartWidthAt(i, value); SetEndWidthAt(i, value); } }
        }

        private void Check(int index) { if (index < 0 || index >= _vertices.Count) throw new Runtime.Exception(ErrorStatus.OutOfRange); }

        internal override bool IsClosedCurve => _closed;

        internal override List<StandInSeg> StandInSegs
        {
            get
            {
                var segs = new List<StandInSeg>();
                int n = _vertices.Count;
                if (n == 1) segs.Add(new StandInLineSeg(GetPoint3dAt(0), GetPoint3dAt(0)));
                int count = _closed ? n : n - 1;
                for (int i = 0; i < count && n > 1; i++)
                    segs.Add(StandInCurveMath.FromBulge(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), _vertices[i].Bulge));
                if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The polyline has no vertices.");
                return segs;
            }
        }

        internal static Polyline Of(List<StandInSeg> segs, bool closed)
        {
            var pl = new Polyline();
            for (int i = 0; i < segs.Count; i++)
                pl.AddVertexAt(i, segs[i].Start.Convert2d(), StandInCurveMath.BulgeOf(segs[i]), 0, 0);
            if (closed && segs[segs.Count - 1].End.DistanceTo(segs[0].Start) < 1e-9) pl._closed = true;
            else pl.AddVertexAt(segs.Count, segs[segs.Count - 1].End.Convert2d(), 0, 0, 0);
            pl.Elevation = segs[0].Start.Z;
            return pl;
        }

        public override void TransformBy(Matrix3d transform)
        {
            double k = transform.ScaleFactor;
            bool mirror = transform.IsMirroring;
            for (int i = 0; i < _vertices.Count; i++)
            {
                var v = _vertices[i];
                var p = new Point3d(v.Point.X, v.Point.Y, Elevation).TransformBy(transform);
                v.Point = new Point2d(p.X, p.Y);
                if (mirror) v.Bulge = -v.Bulge;
                v.StartWidth *= k; v.EndWidth *= k;
                _vertices[i] = v;
            }
            if (_vertices.Count > 0) Elevation = new Point3d(0, 0, Elevation).TransformBy(transform).Z;
        }

        /// <summary>Lines and arcs, one per segment.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var s in StandInSegs)
            {
                Curve c = s is StandInArcSeg a ? (Curve)Arc.OfSeg(a) : new Line(s.Start, s.End);
                c.CopyPropertiesFrom(this);
                entitySet.Add(c);
            }
        }

        /// <summary>Adds a line, arc or polyline whose start or end meets this polyline's start or end.</summary>
        public override void JoinEntity(Entity secondaryEntity)
        {
            if (_closed || !(secondaryEntity is Line || secondaryEntity is Arc || secondaryEntity is Polyline))
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var mine = StandInSegs;
            var theirs = secondaryEntity.StandInSegs;
            var rev = Enumerable.Reverse(theirs).Select(s => s.Reverse()).ToList();
            Point3d s0 = mine[0].Start, e0 = mine[mine.Count - 1].End, s1 = theirs[0].Start, e1 = theirs[theirs.Count - 1].End;
            List<StandInSeg> joined;
            if (e0.DistanceTo(s1) < 1e-6) joined = mine.Concat(theirs).ToList();
            else if (e0.DistanceTo(e1) < 1e-6) joined = mine.Concat(rev).ToList();
            else if (s0.DistanceTo(e1) < 1e-6) joined = theirs.Concat(mine).ToList();
            else if (s0.DistanceTo(s1) < 1e-6) joined = rev.Concat(mine).ToList();
            else throw new Runtime.Exception(ErrorStatus.InvalidInput, "The curves do not meet at an end.");
            var pl = Of(joined, joined[joined.Count - 1].End.DistanceTo(joined[0].Start) < 1e-6);
            _vertices = pl._vertices;
            _closed = pl._closed;
        }
    }

    /// <summary>Ellipse or elliptical arc; its geometry is taken as 96 chords per turn.</summary>
    public sealed partial class Ellipse : Curve
    {
        public Ellipse() { }
        /// <summary>
        /// The unit normal is dropped, and every ellipse here lies in a plane square to Z; the real
        /// Ellipse keeps the given normal.
        /// </summary>
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { Center = center; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public double RadiusRatio { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Vector3d Normal => Vector3d.ZAxis;
        public Vector3d MinorAxis => new Vector3d(-MajorAxis.Y, MajorAxis.X, 0) * RadiusRatio;
        public double MajorRadius => MajorAxis.Length;
        public double MinorRadius => MajorAxis.Length * RadiusRatio;
        private double Sweep { get { double s = EndAngle - StartAngle; return s <= 1e-12 ? s + 2 * Math.PI : s; } }

        internal override bool IsClosedCurve => Math.Abs(Sweep - 2 * Math.PI) < 1e-9;
        internal override List<StandInSeg> StandInSegs
        {
            get
            {
                // Lengths, closest points and areas of open arcs come from this chord polygon, so
                // they differ slightly from the exact ellipse the real API computes. Parameters
                // run 0, 1, 2 ... per chord, as the base Curve gives them, where the real
                // Ellipse's parameters are angles.
                int n = Math.Max(4, (int)Math.Ceiling(96 * Sweep / (2 * Math.PI)));
                var segs = new List<StandInSeg>();
                for (int i = 0; i < n; i++) segs.Add(new StandInLineSeg(At(StartAngle + Sweep * i / n), At(StartAngle + Sweep * (i + 1) / n)));
                return segs;
            }
        }
        private Point3d At(double a) => Center + MajorAxis * Math.Cos(a) + MinorAxis * Math.Sin(a);
        public override double Area => IsClosedCurve ? Math.PI * MajorRadius * MinorRadius : base.Area;
        public override void TransformBy(Matrix3d transform) { Center = Center.TransformBy(transform); MajorAxis = MajorAxis.TransformBy(transform); }
    }

    /// <summary>Spline through fit points; its geometry is taken as the chords between them.</summary>
    public sealed partial class Spline : Curve
    {
        private List<Point3d> _fitPoints = new List<Point3d>();
        public Spline() { }
        /// <summary>
        /// The tangents, order and fit tolerance are ignored. The curve is the straight chords
        /// between the fit points, with parameters 0, 1, 2 ... at those points, whereas the real
        /// Spline fits a smooth curve with its own parameters.
        /// </summary>
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance)
        { _fitPoints = fitPoints.Items.ToList(); }
        /// <summary>Through the fit points; a periodic spline closes back to the first point.</summary>
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        { _fitPoints = fitPoints.Items.ToList(); _periodic = periodic; }
        private bool _periodic;
        public int NumFitPoints => _fitPoints.Count;
        public Point3d GetFitPointAt(int index) => _fitPoints[index];
        internal override bool IsClosedCurve => _periodic || _fitPoints.Count > 2 && _fitPoints[0].DistanceTo(_fitPoints[_fitPoints.Count - 1]) < 1e-9;
        internal override List<StandInSeg> StandInSegs
        {
            get
            {
                var segs = new List<StandInSeg>();
                for (int i = 0; i + 1 < _fitPoints.Count; i++) segs.Add(new StandInLineSeg(_fitPoints[i], _fitPoints[i + 1]));
                if (_periodic && _fitPoints.Count > 1) segs.Add(new StandInLineSeg(_fitPoints[_fitPoints.Count - 1], _fitPoints[0]));
                return segs;
            }
        }
        public override void TransformBy(Matrix3d transform) => _fitPoints = _fitPoints.Select(p => p.TransformBy(transform)).ToList();
    }

    /// <summary>Construction line, unbounded both ways.</summary>
    public sealed partial class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        internal override List<StandInSeg> StandInSegs => new List<StandInSeg> { new StandInLineSeg(BasePoint, BasePoint + UnitDir, true, true) };
        public override Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);
        public override void TransformBy(Matrix3d transform) { BasePoint = BasePoint.TransformBy(transform); UnitDir = UnitDir.TransformBy(transform).GetNormal(); }
    }

    /// <summary>Ray from a base point, unbounded in one direction.</summary>
    public sealed partial class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        internal override List<StandInSeg> StandInSegs => new List<StandInSeg> { new StandInLineSeg(BasePoint, BasePoint + UnitDir, false, true) };
        public override Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);
        public override void TransformBy(Matrix3d transform) { BasePoint = BasePoint.TransformBy(transform); UnitDir = UnitDir.TransformBy(transform).GetNormal(); }
    }
}
