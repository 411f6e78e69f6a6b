// Stand-in for the Civil 3D .NET API (alignments, profiles, profile views and their styles): not the
// real product. Alignment geometry comes from the core's alignment (lines and arcs, stationed along
// its length; directions are radians from the X axis); new alignments are made empty or from a
// polyline and grown by fixed lines and arcs. Profiles are PVI lists (tangents
// between them, symmetric parabolas where a curve length is set); a profile view maps
// station/elevation linearly to drawing X/Y from its location. Styles are named objects in
// per-kind collections; a new drawing has one "Standard" of each kind.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices.Styles;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        public static CivilDocument GetCivilDocument(Database database) => Of(database);

        private StylesRoot _styles;
        public StylesRoot Styles => _styles ?? (_styles = new StylesRoot(Database));
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentSubEntityType { Line = 1, Arc = 2, Spiral = 3 }
    public enum AlignmentEntityType { Line = 257, Arc = 258, Spiral = 259 }
    public enum ElevationRangeType { Automatic = 0, UserSpecified = 1 }
    /// <summary>How a profile was made: laid out by PVIs, or sampled from a surface.</summary>
    public enum ProfileType { Layout = 0, FromSurface = 1 }

    /// <summary>The polyline a new alignment follows.</summary>
    public sealed partial class PolylineOptions
    {
        public ObjectId PlineId { get; set; }
        public bool AddCurvesBetweenTangents { get; set; }
        public bool EraseExistingEntities { get; set; }
    }

    public abstract partial class Entity
    {
        public ObjectId StyleId { get; set; }
    }

    public sealed partial class Alignment
    {
        /// <summary>An alignment without geometry yet.</summary>
        internal Alignment(string name) { Name = name; }

        /// <summary>An empty alignment on the named layer with the named style ("" = the first style).</summary>
        public static ObjectId Create(ApplicationServices.CivilDocument document, string alignmentName, string siteName, string layerName, string styleName, string labelSetName)
            => StandInAdd(document, new Alignment(alignmentName), layerName, styleName);

        /// <summary>A new alignment along the options' polyline (lines and arcs kept), by layer and style names.</summary>
        public static ObjectId Create(ApplicationServices.CivilDocument document, PolylineOptions polylineOptions, string alignmentName, string siteName, string layerName, string styleName, string labelSetName)
        {
            if (!(polylineOptions.PlineId.Obj is Curve source) || source.IsErased || source.StandInSegs.Count == 0)
                throw new AcRuntimeException(ErrorStatus.InvalidInput, "PlineId is not a polyline.");
            // The siteName and labelSetName arguments are not read here, and neither is the
            // options' AddCurvesBetweenTangents: the polyline's lines and arcs are copied as they
            // are. In Civil 3D these arguments place the new alignment in a site and give it a
            // label set, and that option adds curves between the tangents.
            return StandInAdd(document, new Alignment(alignmentName, source.StandInSegs), layerName, styleName);
        }

        /// <summary>A new alignment along the options' polyline (lines and arcs kept), by layer and style ids
        /// (null = none, the first style); siteId must be null or a site.</summary>
        public static ObjectId Create(ApplicationServices.CivilDocument document, PolylineOptions polylineOptions, string alignmentName, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            if (!siteId.IsNull && !(siteId.Obj is Site)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "siteId is not a site.");
            // The labelSetId argument is never read, so the new alignment gets no label set. Civil
            // 3D applies that label set to the alignment.
            var id = Create(document, polylineOptions, alignmentName, "", "", "", "");
            var alignment = (Alignment)id.Obj;
            if (!layerId.IsNull) alignment.LayerId = layerId;
            if (!styleId.IsNull) alignment.StyleId = styleId;
            if (polylineOptions.EraseExistingEntities) polylineOptions.PlineId.Obj.Erase();
            return id;
        }

        private static ObjectId StandInAdd(ApplicationServices.CivilDocument document, Alignment alignment, string layerName, string styleName)
        {
            var db = document.Database;
            if (document.GetAlignmentIds().Cast<ObjectId>().Any(id => string.Equals(((Alignment)id.Obj).Name, alignment.Name, StringComparison.OrdinalIgnoreCase)))
                throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "An alignment named '" + alignment.Name + "' already exists.");
            if (!string.IsNullOrEmpty(layerName))
            {
                if (!((LayerTable)db.LayerTableId.Obj).Has(layerName)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "No layer '" + layerName + "'.");
                alignment.Layer = layerName;
            }
            var styles = document.Styles.AlignmentStyles;
            alignment.StyleId = !string.IsNullOrEmpty(styleName) && styles.Contains(styleName) ? styles[styleName] : styles[0];
            return ApplicationServices.CivilDocument.ModelSpace(db).AppendEntity(alignment);
        }

        /// <summary>One entity per line or arc of the alignment, numbered from 1.</summary>
        public AlignmentEntityCollection Entities
        {
            get
            {
                var list = new List<AlignmentEntity>();
                double sta = StartingStation;
                int id = 1;
                foreach (var s in StandInSegs)
                {
                    list.Add(s is StandInArcSeg a ? (AlignmentEntity)new AlignmentArc(id++, sta, a) : new AlignmentLine(id++, sta, (StandInLineSeg)s));
                    sta += s.Length;
                }
                return new AlignmentEntityCollection(this, list);
            }
        }

        /// <summary>Adds a straight piece (bulge 0) or an arc; it continues the chain from its last point
        /// (a gap is closed by a straight join).</summary>
        internal AlignmentEntity StandInAppend(Point3d start, Point3d end, double bulge)
        {
            Database?.TransactionManager.Touch(this);
            if (_vertices.Count == 0 || Math.Abs(_vertices[_vertices.Count - 1].X - start.X) > 1e-9 || Math.Abs(_vertices[_vertices.Count - 1].Y - start.Y) > 1e-9)
                _vertices.Add((start.X, start.Y, 0));
            var last = _vertices[_vertices.Count - 1];
            _vertices[_vertices.Count - 1] = (last.X, last.Y, bulge);
            _vertices.Add((end.X, end.Y, 0));
            return Entities[Entities.Count - 1];
        }
    }

    public partial class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly Alignment _owner;
        private readonly List<AlignmentEntity> _items;
        internal AlignmentEntityCollection(Alignment owner, List<AlignmentEntity> items) { _owner = owner; _items = items; }
        public AlignmentLine AddFixedLine(Point3d startPoint, Point3d endPoint) => (AlignmentLine)_owner.StandInAppend(startPoint, endPoint, 0);

        /// <summary>The arc from startPoint through passPoint to endPoint.</summary>
        public AlignmentArc AddFixedCurve(Point3d startPoint, Point3d passPoint, Point3d endPoint)
        {
            double ax = startPoint.X, ay = startPoint.Y, bx = passPoint.X, by = passPoint.Y, cx = endPoint.X, cy = endPoint.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) throw new AcRuntimeException(ErrorStatus.InvalidInput, "The three points are on one line.");
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            double a0 = Math.Atan2(ay - uy, ax - ux);
            double sweep = StandInCurveMath.Norm(Math.Atan2(cy - uy, cx - ux) - a0);
            if (StandInCurveMath.Norm(Math.Atan2(by - uy, bx - ux) - a0) > sweep) sweep -= 2 * Math.PI;
            return (AlignmentArc)_owner.StandInAppend(startPoint, endPoint, Math.Tan(sweep / 4));
        }

        /// <summary>The shorter arc of the given radius from startPoint to endPoint, turning clockwise or not.</summary>
        public AlignmentArc AddFixedCurve(Point3d startPoint, Point3d endPoint, double radius, bool isClockwise)
        {
            double chord = startPoint.DistanceTo(endPoint);
            if (radius <= 0 || chord > 2 * radius + 1e-9 || chord < 1e-12) throw new AcRuntimeException(ErrorStatus.InvalidInput, "No arc of radius " + radius + " joins the points.");
            double sweep = 2 * Math.Asin(Math.Min(1, chord / (2 * radius)));
            return (AlignmentArc)_owner.StandInAppend(startPoint, endPoint, Math.Tan((isClockwise ? -sweep : sweep) / 4));
        }
        public int Count => _items.Count;
        public AlignmentEntity this[int index] => _items[index];
        public IEnumerator<AlignmentEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One element of an alignment; the stand-in's elements are simple (one sub-entity each).</summary>
    public abstract partial class AlignmentEntity
    {
        internal AlignmentEntity(int id, AlignmentEntityType type) { EntityId = id; EntityType = type; }
        public int EntityId { get; }
        public AlignmentEntityType EntityType { get; }
        /// <summary>
        /// This is fixed at 1 because the stub builds only lines and arcs. In Civil 3D, a grouped
        /// entity such as a spiral-curve-spiral reports one sub-entity for each of its pieces.
        /// </summary>
        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? Sub() : throw new AcRuntimeException(ErrorStatus.OutOfRange);
        internal abstract AlignmentSubEntity Sub();
    }

    public abstract partial class AlignmentSubEntity
    {
        public abstract AlignmentSubEntityType SubEntityType { get; }
    }

    public partial class AlignmentLine : AlignmentEntity
    {
        private readonly StandInLineSeg _s;
        internal AlignmentLine(int id, double startStation, StandInLineSeg s) : base(id, AlignmentEntityType.Line) { _s = s; StartStation = startStation; }
        public double StartStation { get; }
        public double EndStation => StartStation + Length;
        public double Length => _s.Length;
        public Point2d StartPoint => _s.P0.Convert2d();
        public Point2d EndPoint => _s.P1.Convert2d();
        /// <summary>Direction of travel, radians from the X axis.</summary>
        public double Direction => Math.Atan2(_s.P1.Y - _s.P0.Y, _s.P1.X - _s.P0.X);
        internal override AlignmentSubEntity Sub() => new AlignmentSubEntityLine(this);
    }

    public partial class AlignmentArc : AlignmentEntity
    {
        private readonly StandInArcSeg _s;
        internal AlignmentArc(int id, double startStation, StandInArcSeg s) : base(id, AlignmentEntityType.Arc) { _s = s; StartStation = startStation; }
        public double StartStation { get; }
        public double EndStation => StartStation + Length;
        public double Length => _s.Length;
        public double Radius => _s.Radius;
        public bool Clockwise => _s.Sweep < 0;
        /// <summary>Total turn, radians.</summary>
        public double Delta => Math.Abs(_s.Sweep);
        public bool GreaterThan180 => Delta > Math.PI;
        public Point2d StartPoint => _s.Start.Convert2d();
        public Point2d EndPoint => _s.End.Convert2d();
        public Point2d CenterPoint => _s.Center.Convert2d();
        public double StartDirection { get { var d = _s.Derivative(0); return Math.Atan2(d.Y, d.X); } }
        public double EndDirection { get { var d = _s.Derivative(1); return Math.Atan2(d.Y, d.X); } }
        public double ChordLength => _s.Start.DistanceTo(_s.End);
        public double ChordDirection => Math.Atan2(_s.End.Y - _s.Start.Y, _s.End.X - _s.Start.X);
        public double MidOrdinate => Radius * (1 - Math.Cos(Delta / 2));
        public double ExternalTangent => Radius * Math.Tan(Delta / 2);
        /// <summary>Station of the point where the two tangents meet.</summary>
        public double PIStation => StartStation + ExternalTangent;
        internal override AlignmentSubEntity Sub() => new AlignmentSubEntityArc(this);
    }

    /// <summary>Spirals: the stand-in never makes one (its alignments are lines and arcs).</summary>
    public partial class AlignmentSpiral : AlignmentEntity
    {
        private AlignmentSpiral() : base(0, AlignmentEntityType.Spiral) { }
        /// <summary>
        /// Every value of this stub spiral is a constant. A Civil 3D spiral reports its own
        /// stations, points, radii and parameters.
        /// </summary>
        public double StartStation => 0; public double EndStation => 0; public double Length => 0;
        public Point2d StartPoint => Point2d.Origin; public Point2d EndPoint => Point2d.Origin;
        public double A => 0; public double K => 0; public double P => 0; public double RadiusIn => 0; public double RadiusOut => 0;
        public double Delta => 0; public double Direction => 0; public double StartDirection => 0; public double EndDirection => 0;
        public bool Compound => false; public string SpiralDefinition => "Clothoid";
        internal override AlignmentSubEntity Sub() => new AlignmentSubEntitySpiral();
    }

    public partial class AlignmentSubEntityLine : AlignmentSubEntity
    {
        private readonly AlignmentLine _e;
        internal AlignmentSubEntityLine(AlignmentLine e) { _e = e; }
        public override AlignmentSubEntityType SubEntityType => AlignmentSubEntityType.Line;
        public double StartStation => _e.StartStation; public double EndStation => _e.EndStation; public double Length => _e.Length;
        public Point2d StartPoint => _e.StartPoint; public Point2d EndPoint => _e.EndPoint; public double Direction => _e.Direction;
    }

    public partial class AlignmentSubEntityArc : AlignmentSubEntity
    {
        private readonly AlignmentArc _e;
        internal AlignmentSubEntityArc(AlignmentArc e) { _e = e; }
        public override AlignmentSubEntityType SubEntityType => AlignmentSubEntityType.Arc;
        public double StartStation => _e.StartStation; public double EndStation => _e.EndStation; public double Length => _e.Length;
        public Point2d StartPoint => _e.StartPoint; public Point2d EndPoint => _e.EndPoint; public Point2d CenterPoint => _e.CenterPoint;
        public double Radius => _e.Radius; public bool Clockwise => _e.Clockwise; public double Delta => _e.Delta; public bool GreaterThan180 => _e.GreaterThan180;
        public double StartDirection => _e.StartDirection; public double EndDirection => _e.EndDirection; public double ChordLength => _e.ChordLength;
        public double ChordDirection => _e.ChordDirection; public double MidOrdinate => _e.MidOrdinate; public double ExternalTangent => _e.ExternalTangent; public double PIStation => _e.PIStation;
    }

    public partial class AlignmentSubEntitySpiral : AlignmentSubEntity
    {
        public override AlignmentSubEntityType SubEntityType => AlignmentSubEntityType.Spiral;
        /// <summary>
        /// As with the stub's spiral entity, all of these are constants rather than values read
        /// from any geometry.
        /// </summary>
        public double StartStation => 0; public double EndStation => 0; public double Length => 0;
        public Point2d StartPoint => Point2d.Origin; public Point2d EndPoint => Point2d.Origin;
        public double A => 0; public double K => 0; public double P => 0; public double RadiusIn => 0; public double RadiusOut => 0;
        public double Delta => 0; public double Direction => 0; public double StartDirection => 0; public double EndDirection => 0;
        public bool Compound => false; public string SpiralDefinition => "Clothoid";
    }

    public sealed partial class Profile
    {
        // Curve length per PVI station (a symmetric parabola centred on the PVI); none = no curve.
        internal List<(double Station, double Length)> CurveLengths = new List<(double, double)>();

        public ProfileType ProfileType { get; internal set; }
        public ObjectId LabelSetId { get; set; }
        public double StartingStation => Points.Count == 0 ? 0 : Points[0].Station;
        public double EndingStation => Points.Count == 0 ? 0 : Points[Points.Count - 1].Station;

        internal double CurveLengthAt(double station)
        {
            foreach (var c in CurveLengths) if (Math.Abs(c.Station - station) < 1e-9) return c.Length;
            return 0;
        }

        internal void SetCurveLength(double station, double length)
        {
            CurveLengths.RemoveAll(c => Math.Abs(c.Station - station) < 1e-9);
            if (length > 0) CurveLengths.Add((station, length));
        }

        /// <summary>Elevation on the tangents, or on the parabola of a PVI whose curve spans the station;
        /// up to 10 mm past an end PVI the end tangent runs on.</summary>
        public double ElevationAt(double station)
        {
            if (Points.Count == 0 || station < StartingStation - 0.01 || station > EndingStation + 0.01)
                throw new AcRuntimeException(ErrorStatus.OutOfRange, $"Station {station} is outside profile '{Name}'.");
            for (int i = 1; i + 1 < Points.Count; i++)
            {
                double l = CurveLengthAt(Points[i].Station);
                if (l <= 0 || Math.Abs(station - Points[i].Station) > l / 2) continue;
                double g1 = Grade(i - 1), g2 = Grade(i), bvc = Points[i].Station - l / 2;
                double x = station - bvc, eBvc = Points[i].Elevation - g1 * l / 2;
                return eBvc + g1 * x + (g2 - g1) / (2 * l) * x * x;
            }
            return Tangent(station);
        }

        private double Grade(int i) => (Points[i + 1].Elevation - Points[i].Elevation) / Math.Max(Points[i + 1].Station - Points[i].Station, 1e-12);

        private double Tangent(double station)
        {
            if (Points.Count == 1) return Points[0].Elevation;
            int i = 0;
            while (i < Points.Count - 2 && station > Points[i + 1].Station) i++;
            return Points[i].Elevation + Grade(i) * (station - Points[i].Station);
        }

        /// <summary>In station order: the tangents between the PVIs, and a parabola centred on each PVI with a curve.</summary>
        public ProfileEntityCollection Entities
        {
            get
            {
                var list = new List<ProfileEntity>();
                double from = StartingStation;
                for (int i = 1; i < Points.Count; i++)
                {
                    bool interior = i + 1 < Points.Count;
                    double half = interior ? CurveLengthAt(Points[i].Station) / 2 : 0;
                    double to = Points[i].Station - half;
                    if (to - from > 1e-9) list.Add(new ProfileEntity((from, ElevationAt(from)), (to, ElevationAt(to))));
                    if (half > 0)
                    {
                        double evc = Points[i].Station + half;
                        list.Add(new ProfileParabolaSymmetric((to, ElevationAt(to)), (evc, ElevationAt(evc)), Grade(i - 1), Grade(i)));
                        to = evc;
                    }
                    from = to;
                }
                return new ProfileEntityCollection(list);
            }
        }

        /// <summary>An empty layout profile of the alignment.</summary>
        public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            if (!(alignmentId.Obj is Alignment a)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "alignmentId is not an alignment.");
            var p = new Profile(profileName, alignmentId) { StyleId = styleId, LabelSetId = labelSetId, Layer = layerId.Obj is LayerTableRecord l ? l.Name : a.Layer };
            return a.Database.Register(p, alignmentId);
        }

        /// <summary>The existing-ground profile: the surface's elevation at the alignment's vertices and
        /// every 10 units of station, where the surface is under the alignment.</summary>
        public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            if (!(alignmentId.Obj is Alignment a)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "alignmentId is not an alignment.");
            if (!(surfaceId.Obj is Surface s)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "surfaceId is not a surface.");
            var stations = new SortedSet<double>();
            // The stub samples the surface every 10 units of station, plus the entity starts and
            // the end station. Civil 3D samples an existing-ground profile where the alignment
            // crosses the surface's triangle edges, so the two can give different elevations
            // between samples.
            for (double st = a.StartingStation; st < a.EndingStation; st += 10) stations.Add(st);
            foreach (var e in a.Entities.Cast<AlignmentEntity>()) stations.Add(e is AlignmentLine l ? l.StartStation : ((AlignmentArc)e).StartStation);
            stations.Add(a.EndingStation);
            var p = new Profile(profileName, alignmentId) { ProfileType = ProfileType.FromSurface, StyleId = styleId, LabelSetId = labelSetId, Layer = layerId.Obj is LayerTableRecord lr ? lr.Name : a.Layer };
            foreach (var st in stations)
            {
                double e = 0, n = 0;
                a.PointLocation(st, 0, ref e, ref n);
                try { p.Points.Add((st, s.FindElevationAtXY(e, n))); } catch (AcRuntimeException) { }
            }
            return a.Database.Register(p, alignmentId);
        }
    }

    public sealed partial class ProfilePVICollection
    {
        public ProfilePVI AddPVI(double station, double elevation)
        {
            if (_profile.Points.Any(p => Math.Abs(p.Station - station) < 1e-9)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "A PVI already stands at station " + station + ".");
            _profile.Points.Add((station, elevation));
            _profile.Points.Sort((a, b) => a.Station.CompareTo(b.Station));
            return new ProfilePVI(_profile, _profile.Points.FindIndex(p => p.Station == station));
        }

        /// <summary>A PVI with a symmetric parabola of the given length centred on it.</summary>
        public ProfilePVI AddPVISymParabola(double station, double elevation, double curveLength)
        {
            var pvi = AddPVI(station, elevation);
            _profile.SetCurveLength(station, curveLength);
            return pvi;
        }

        /// <summary>Removes the PVI (and its curve) at the index.</summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= Count) throw new AcRuntimeException(ErrorStatus.OutOfRange);
            _profile.SetCurveLength(_profile.Points[index].Station, 0);
            _profile.Points.RemoveAt(index);
        }
    }

    public sealed partial class ProfilePVI
    {
        /// <summary>Length of the symmetric parabola centred on this PVI (0: none).</summary>
        public double CurveLength => _profile.CurveLengthAt(RawStation);
    }

    public sealed partial class ProfileEntityCollection : IEnumerable<ProfileEntity>
    {
        private readonly List<ProfileEntity> _items;
        internal ProfileEntityCollection(List<ProfileEntity> items) { _items = items; }
        public int Count => _items.Count;
        public ProfileEntity this[int index] => _items[index];
        public IEnumerator<ProfileEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One tangent of a profile.</summary>
    public partial class ProfileEntity
    {
        internal ProfileEntity((double Station, double Elevation) a, (double Station, double Elevation) b)
        { StartStation = a.Station; StartElevation = a.Elevation; EndStation = b.Station; EndElevation = b.Elevation; }
        public double StartStation { get; }
        public double EndStation { get; }
        public double StartElevation { get; }
        public double EndElevation { get; }
    }

    /// <summary>A vertical curve: grades as fractions, K = length per percent of grade change.</summary>
    public partial class ProfileParabolaSymmetric : ProfileEntity
    {
        internal ProfileParabolaSymmetric((double Station, double Elevation) a, (double Station, double Elevation) b, double startGrade, double endGrade)
            : base(a, b) { StartGrade = startGrade; EndGrade = endGrade; }
        public double StartGrade { get; }
        public double EndGrade { get; }
        public double Length => EndStation - StartStation;
        public double KValue => Math.Abs(EndGrade - StartGrade) < 1e-12 ? 0 : Length / (Math.Abs(EndGrade - StartGrade) * 100);
    }

    /// <summary>A profile view: the grid at Location shows StationStart..StationEnd across (1 unit per
    /// station unit) and ElevationMin..ElevationMax up (1 unit per elevation unit).</summary>
    public sealed partial class ProfileView : Entity
    {
        private double? _elevMin, _elevMax;

        public ObjectId AlignmentId { get; internal set; }
        public string AlignmentName => (AlignmentId.Obj as Alignment)?.Name ?? "";
        public Point3d Location { get; set; }
        public double StationStart { get; set; }
        public double StationEnd { get; set; }
        public ElevationRangeType ElevationRangeMode { get; set; }
        public bool SplitProfileView { get; set; }
        /// <summary>The band set style the view's bands come from.</summary>
        public ObjectId BandSetStyleId { get; set; }

        /// <summary>Automatic range: the lowest and highest elevation of the alignment's profiles (0..10 without any).</summary>
        public double ElevationMin { get => ElevationRangeMode == ElevationRangeType.UserSpecified && _elevMin.HasValue ? _elevMin.Value : AutoRange().Item1; set { _elevMin = value; } }
        public double ElevationMax { get => ElevationRangeMode == ElevationRangeType.UserSpecified && _elevMax.HasValue ? _elevMax.Value : AutoRange().Item2; set { _elevMax = value; } }

        private Tuple<double, double> AutoRange()
        {
            var elevs = (AlignmentId.Obj as Alignment)?.GetProfileIds().Cast<ObjectId>().SelectMany(id => ((Profile)id.Obj).Points.Select(p => p.Elevation)).ToList() ?? new List<double>();
            return elevs.Count == 0 ? Tuple.Create(0.0, 10.0) : Tuple.Create(Math.Floor(elevs.Min()), Math.Ceiling(elevs.Max()));
        }

        public bool FindXYAtStationAndElevation(double station, double elevation, ref double x, ref double y)
        {
            // The mapping here is 1:1 on both axes. In Civil 3D, the view style's vertical
            // exaggeration scales the elevation offset, so the result of the same call differs
            // whenever that exaggeration is not 1.
            x = Location.X + (station - StationStart);
            y = Location.Y + (elevation - ElevationMin);
            return station >= StationStart - 1e-6 && station <= StationEnd + 1e-6;
        }

        public override Extents3d GeometricExtents =>
            new Extents3d(Location, new Point3d(Location.X + (StationEnd - StationStart), Location.Y + (ElevationMax - ElevationMin), Location.Z));

        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);

        /// <summary>A view of the alignment's whole station range at the given point, in model space.</summary>
        public static ObjectId Create(ObjectId alignmentId, Point3d insertionPoint, string name, ObjectId bandSetId, ObjectId styleId)
        {
            if (!(alignmentId.Obj is Alignment a)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "alignmentId is not an alignment.");
            var pv = new ProfileView { Name = name ?? "", AlignmentId = alignmentId, Location = insertionPoint, StationStart = a.StartingStation, StationEnd = a.EndingStation, StyleId = styleId, BandSetStyleId = bandSetId, Layer = a.Layer };
            return ApplicationServices.CivilDocument.ModelSpace(a.Database).AppendEntity(pv);
        }
    }

    public sealed partial class ProfileProjectionLabel : Entity
    {
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>The drawing's styles, by kind; each collection starts with a "Standard" style.</summary>
    public sealed partial class StylesRoot
    {
        private readonly Database _db;
        private readonly Dictionary<string, object> _collections = new Dictionary<string, object>();
        internal StylesRoot(Database db) { _db = db; }

        internal T Get<T>(string kind, Func<Database, T> make) where T : class
        {
            lock (_collections)
            {
                if (!_collections.TryGetValue(kind, out var c)) _collections[kind] = c = make(_db);
                return (T)c;
            }
        }

        public AlignmentStyleCollection AlignmentStyles => Get("AlignmentStyles", d => new AlignmentStyleCollection(d));
        public ProfileStyleCollection ProfileStyles => Get("ProfileStyles", d => new ProfileStyleCollection(d));
        public ProfileViewStyleCollection ProfileViewStyles => Get("ProfileViewStyles", d => new ProfileViewStyleCollection(d));
        public ProfileViewBandSetStyleCollection ProfileViewBandSetStyles => Get("ProfileViewBandSetStyles", d => new ProfileViewBandSetStyleCollection(d));
        public SurfaceStyleCollection SurfaceStyles => Get("SurfaceStyles", d => new SurfaceStyleCollection(d));
        public PointStyleCollection PointStyles => Get("PointStyles", d => new PointStyleCollection(d));
        public LabelSetStylesRoot LabelSetStyles => Get("LabelSetStyles", d => new LabelSetStylesRoot(this));
        public LabelSetStylesRoot LabelSetStylesRoot => LabelSetStyles;
    }

    public sealed partial class LabelSetStylesRoot
    {
        private readonly StylesRoot _root;
        internal LabelSetStylesRoot(StylesRoot root) { _root = root; }
        public AlignmentLabelSetStyleCollection AlignmentLabelSetStyles => _root.Get("AlignmentLabelSetStyles", d => new AlignmentLabelSetStyleCollection(d));
        public ProfileLabelSetStyleCollection ProfileLabelSetStyles => _root.Get("ProfileLabelSetStyles", d => new ProfileLabelSetStyleCollection(d));
    }

    /// <summary>Named styles of one kind, in the order added; names compare without case.</summary>
    public abstract partial class StyleCollection<T> : IEnumerable<ObjectId> where T : StyleBase, new()
    {
        private readonly Database _db;
        private readonly List<T> _styles = new List<T>();
        internal StyleCollection(Database db) { _db = db; Add("Standard"); }

        public int Count => _styles.Count(s => !s.IsErased);
        public ObjectId this[int index] => _styles.Where(s => !s.IsErased).ElementAt(index).ObjectId;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new ArgumentException("Style '" + name + "' not found.");
        public bool Contains(string name) => Find(name) != null;
        public bool Contains(ObjectId id) => _styles.Any(s => s.ObjectId == id && !s.IsErased);

        public ObjectId Add(string name)
        {
            if (Contains(name)) throw new ArgumentException("A style named '" + name + "' already exists.");
            var style = new T { Name = name };
            var id = _db.Register(style, ObjectId.Null);
            _styles.Add(style);
            style.Owner = this;
            return id;
        }

        internal ObjectId AddCopy(T source, string name)
        {
            var id = Add(name);
            ((T)id.Obj).CopyFrom(source);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _styles.Where(s => !s.IsErased).Select(s => s.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        private T Find(string name) => _styles.FirstOrDefault(s => !s.IsErased && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class AlignmentStyleCollection : StyleCollection<AlignmentStyle> { internal AlignmentStyleCollection(Database db) : base(db) { } }
    public sealed partial class ProfileStyleCollection : StyleCollection<ProfileStyle> { internal ProfileStyleCollection(Database db) : base(db) { } }
    public sealed partial class ProfileViewStyleCollection : StyleCollection<ProfileViewStyle> { internal ProfileViewStyleCollection(Database db) : base(db) { } }
    public sealed partial class ProfileViewBandSetStyleCollection : StyleCollection<ProfileViewBandSetStyle> { internal ProfileViewBandSetStyleCollection(Database db) : base(db) { } }
    public sealed partial class SurfaceStyleCollection : StyleCollection<SurfaceStyle> { internal SurfaceStyleCollection(Database db) : base(db) { } }
    public sealed partial class PointStyleCollection : StyleCollection<PointStyle> { internal PointStyleCollection(Database db) : base(db) { } }
    public sealed partial class AlignmentLabelSetStyleCollection : StyleCollection<AlignmentLabelSetStyle> { internal AlignmentLabelSetStyleCollection(Database db) : base(db) { } }
    public sealed partial class ProfileLabelSetStyleCollection : StyleCollection<ProfileLabelSetStyle> { internal ProfileLabelSetStyleCollection(Database db) : base(db) { } }

    /// <summary>Every Civil style: a named object of the drawing.</summary>
    public abstract partial class StyleBase : DBObject
    {
        public string Name { get; set; } = "";
        internal object Owner;
        internal virtual void CopyFrom(StyleBase source) { }
    }

    public sealed partial class AlignmentStyle : StyleBase { }
    public sealed partial class ProfileStyle : StyleBase { }
    public sealed partial class SurfaceStyle : StyleBase { }
    public sealed partial class PointStyle : StyleBase { }
    public sealed partial class ProfileViewBandSetStyle : StyleBase { }
    public sealed partial class AlignmentLabelSetStyle : StyleBase { }
    public sealed partial class ProfileLabelSetStyle : StyleBase { }

    /// <summary>A profile view style: its four axes and their tick intervals.</summary>
    public sealed partial class ProfileViewStyle : StyleBase
    {
        public AxisStyle TopAxis { get; private set; } = new AxisStyle();
        public AxisStyle BottomAxis { get; private set; } = new AxisStyle();
        public AxisStyle LeftAxis { get; private set; } = new AxisStyle();
        public AxisStyle RightAxis { get; private set; } = new AxisStyle();

        /// <summary>A copy of this style under a new name, in the same collection.</summary>
        public ObjectId CopyAsSibling(string newName) => ((ProfileViewStyleCollection)Owner).AddCopy(this, newName);

        internal override void CopyFrom(StyleBase source)
        {
            var s = (ProfileViewStyle)source;
            TopAxis = s.TopAxis.Copy(); BottomAxis = s.BottomAxis.Copy(); LeftAxis = s.LeftAxis.Copy(); RightAxis = s.RightAxis.Copy();
        }
    }

    public sealed partial class AxisStyle
    {
        public TickStyle MajorTickStyle { get; private set; } = new TickStyle { Interval = 100 };
        public TickStyle MinorTickStyle { get; private set; } = new TickStyle { Interval = 10 };
        internal AxisStyle Copy() => new AxisStyle { MajorTickStyle = new TickStyle { Interval = MajorTickStyle.Interval }, MinorTickStyle = new TickStyle { Interval = MinorTickStyle.Interval } };
    }

    public sealed partial class TickStyle
    {
        public double Interval { get; set; }
    }
}
