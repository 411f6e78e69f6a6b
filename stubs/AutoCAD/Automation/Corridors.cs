// Stand-in for the Civil 3D .NET API (corridors, baselines, regions, targets, corridor surfaces,
// sites): not the real product. Corridors are not solved: Rebuild lays each region's assembly
// (CorridorsAssemblies.cs) across the baseline at the region's stations: the centre on the
// alignment at the profile's elevation, each side's subassemblies one after the other at their
// widths and slopes; a subassembly whose width target is set reaches out to where the target
// crosses the section. Corridor surfaces are TIN surfaces of the points on their link codes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil
{
    public enum AssemblyType { Undivided = 1, Divided = 2 }
}

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        private AssemblyCollection _assemblies;
        private SubassemblyCollection _subassemblies;
        private CorridorCollection _corridors;

        public AssemblyCollection AssemblyCollection => _assemblies ?? (_assemblies = new AssemblyCollection(Database));
        public SubassemblyCollection SubassemblyCollection => _subassemblies ?? (_subassemblies = new SubassemblyCollection(Database));
        public CorridorCollection CorridorCollection => _corridors ?? (_corridors = new CorridorCollection(Database));

        public ObjectIdCollection GetSiteIds()
        {
            var ids = new ObjectIdCollection();
            foreach (var o in Database.AllObjects()) if (o is Site s && !s.IsErased) ids.Add(s.ObjectId);
            return ids;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>The drawing's corridors (entities of model space).</summary>
    public sealed partial class CorridorCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal CorridorCollection(Database db) { _db = db; }
        private IEnumerable<Corridor> Items => ApplicationServices.CivilDocument.ModelSpace(_db).Entities.OfType<Corridor>();
        public int Count => Items.Count();

        /// <summary>A new corridor with one baseline along the alignment and profile, and no regions yet.</summary>
        public ObjectId Add(string corridorName, string baselineName, ObjectId alignmentId, ObjectId profileId)
        {
            if (string.IsNullOrWhiteSpace(corridorName)) throw new ArgumentException("A corridor name is required.");
            if (Items.Any(c => string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase)))
                throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "A corridor named '" + corridorName + "' already exists.");
            if (!(alignmentId.Obj is Alignment)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "alignmentId is not an alignment.");
            if (!(profileId.Obj is Profile p) || p.AlignmentId != alignmentId) throw new AcRuntimeException(ErrorStatus.InvalidInput, "profileId is not a profile of the alignment.");
            var corridor = new Corridor { Name = corridorName };
            var id = ApplicationServices.CivilDocument.ModelSpace(_db).AppendEntity(corridor);
            corridor.Baselines.Add(baselineName, alignmentId, profileId);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Items.Select(c => c.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A corridor: baselines along alignments/profiles, each cut into regions that apply an assembly.</summary>
    public sealed partial class Corridor : Entity
    {
        internal List<Baseline> BaselineList = new List<Baseline>();
        internal List<CorridorSurface> SurfaceList = new List<CorridorSurface>();
        public BaselineCollection Baselines => new BaselineCollection(this);
        public CorridorSurfaceCollection CorridorSurfaces => new CorridorSurfaceCollection(this);
        public bool RebuildAutomatic { get; set; }
        /// <summary>
        /// Counts the calls to Rebuild so that a caller can see how many rebuilds have run; the
        /// public Civil 3D Corridor class has no such property.
        /// </summary>
        public int StandInRebuildCount { get; private set; }

        /// <summary>Lays the sections of every region again, then remakes the corridor surfaces from them.</summary>
        public void Rebuild()
        {
            Database?.TransactionManager.Touch(this);
            StandInRebuildCount++;
            foreach (var b in BaselineList) b.Build();
            foreach (var s in SurfaceList) s.Build();
        }

        /// <summary>The point codes of the built sections, in the order first met.</summary>
        public string[] GetPointCodes() => BaselineList.SelectMany(b => b.SectionList).SelectMany(s => s.Points).Select(p => p.Code).Distinct().ToArray();
        public string[] GetLinkCodes() => BaselineList.SelectMany(b => b.SectionList).SelectMany(s => s.Links).Select(l => l.Code).Distinct().ToArray();

        /// <summary>
        /// The extents here span only the extents of the baselines' alignments and ignore how far
        /// the laid sections reach to each side, whereas a real corridor's extents cover its built
        /// geometry. With no alignment left, reading them throws InvalidExtents.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = BaselineList.Select(b => b.AlignmentId.Obj).OfType<Alignment>().SelectMany(a => new[] { a.GeometricExtents.MinPoint, a.GeometricExtents.MaxPoint }).ToList();
                return pts.Count == 0 ? throw new AcRuntimeException(ErrorStatus.InvalidExtents) : Extents3d.Of(pts);
            }
        }
        public override void TransformBy(Matrix3d transform) { }
    }

    public sealed partial class BaselineCollection : IEnumerable<Baseline>
    {
        private readonly Corridor _corridor;
        internal BaselineCollection(Corridor corridor) { _corridor = corridor; }
        public int Count => _corridor.BaselineList.Count;
        public Baseline this[int index] => _corridor.BaselineList[index];
        public Baseline Add(string baselineName, ObjectId alignmentId, ObjectId profileId)
        {
            _corridor.Database?.TransactionManager.Touch(_corridor);
            var b = new Baseline { Name = baselineName, AlignmentId = alignmentId, ProfileId = profileId, Corridor = _corridor };
            _corridor.BaselineList.Add(b);
            return b;
        }
        public void Remove(Baseline baseline) { _corridor.Database?.TransactionManager.Touch(_corridor); _corridor.BaselineList.Remove(baseline); }
        public IEnumerator<Baseline> GetEnumerator() => _corridor.BaselineList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class Baseline
    {
        internal Corridor Corridor;
        internal List<BaselineRegion> Regions = new List<BaselineRegion>();
        internal List<CorridorSection> SectionList = new List<CorridorSection>();
        public string Name { get; set; } = "";
        public ObjectId AlignmentId { get; set; }
        public ObjectId ProfileId { get; set; }
        public BaselineRegionCollection BaselineRegions => new BaselineRegionCollection(this);
        /// <summary>The sections of the last rebuild, in station order.</summary>
        public IReadOnlyList<CorridorSection> Sections => SectionList.AsReadOnly();

        internal void Build()
        {
            SectionList = new List<CorridorSection>();
            if (!(AlignmentId.Obj is Alignment a) || a.IsErased) return;
            var profile = ProfileId.Obj as Profile;
            foreach (var r in Regions)
                if (r.AssemblyId.Obj is Assembly asm && !asm.IsErased)
                    foreach (var st in r.Stations(a))
                        SectionList.Add(CorridorSection.Lay(a, profile, r, asm, st));
            SectionList.Sort((x, y) => x.Station.CompareTo(y.Station));
        }
    }

    public sealed partial class BaselineRegionCollection : IEnumerable<BaselineRegion>
    {
        private readonly Baseline _baseline;
        internal BaselineRegionCollection(Baseline baseline) { _baseline = baseline; }
        public int Count => _baseline.Regions.Count;
        public BaselineRegion this[int index] => _baseline.Regions[index];
        public BaselineRegion Add(string regionName, ObjectId assemblyId, double startStation, double endStation)
        {
            if (endStation <= startStation) throw new AcRuntimeException(ErrorStatus.InvalidInput, "A region must end after it starts.");
            _baseline.Corridor?.Database?.TransactionManager.Touch(_baseline.Corridor);
            var r = new BaselineRegion { Name = regionName, AssemblyId = assemblyId, StartStation = startStation, EndStation = endStation, Baseline = _baseline };
            _baseline.Regions.Add(r);
            _baseline.Regions.Sort((a, b) => a.StartStation.CompareTo(b.StartStation));
            return r;
        }
        public void Remove(BaselineRegion region) { _baseline.Corridor?.Database?.TransactionManager.Touch(_baseline.Corridor); _baseline.Regions.Remove(region); }
        public void RemoveAt(int index) { _baseline.Corridor?.Database?.TransactionManager.Touch(_baseline.Corridor); _baseline.Regions.RemoveAt(index); }
        public IEnumerator<BaselineRegion> GetEnumerator() => _baseline.Regions.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A station range of a baseline that applies one assembly at a section every Frequency
    /// stations (plus its ends); its targets are kept per subassembly and target parameter.</summary>
    public sealed partial class BaselineRegion
    {
        internal Baseline Baseline;
        private double _start, _end, _frequency = 10.0;
        private ObjectId _assemblyId;
        private Dictionary<string, ObjectId[]> _targets = new Dictionary<string, ObjectId[]>(StringComparer.OrdinalIgnoreCase);
        public string Name { get; set; } = "";
        public ObjectId AssemblyId { get => _assemblyId; set { Touch(); _assemblyId = value; } }
        public double StartStation { get => _start; set { Touch(); _start = value; } }
        public double EndStation { get => _end; set { Touch(); _end = value; } }
        public double Frequency
        {
            get => _frequency;
            set { if (!(value > 0)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Frequency must be positive."); Touch(); _frequency = value; }
        }

        private void Touch() => Baseline?.Corridor?.Database?.TransactionManager.Touch(Baseline.Corridor);
        private static string Key(string subassembly, string parameter) => subassembly + "\n" + parameter;

        internal IEnumerable<double> Stations(Alignment a)
        {
            double s = Math.Max(_start, a.StartingStation), e = Math.Min(_end, a.EndingStation);
            for (double st = s; st < e - 1e-6; st += _frequency) yield return st;
            if (e >= s) yield return e;
        }

        internal ObjectId[] TargetsOf(string subassembly, string parameter) => _targets.TryGetValue(Key(subassembly, parameter), out var ids) ? ids : new ObjectId[0];

        /// <summary>One entry per target parameter of each subassembly of the region's assembly, with the objects it targets.</summary>
        public SubassemblyTargetInfoCollection GetTargets()
        {
            var list = new List<SubassemblyTargetInfo>();
            if (AssemblyId.Obj is Assembly asm)
                foreach (var sub in asm.Chain())
                    foreach (var (display, type) in sub.Stock.Targets)
                        list.Add(new SubassemblyTargetInfo { DisplayName = display, TargetType = type, SubassemblyName = sub.Name, TargetIds = new ObjectIdCollection(TargetsOf(sub.Name, display)) });
            return new SubassemblyTargetInfoCollection(list);
        }

        public void SetTargets(SubassemblyTargetInfoCollection targets)
        {
            Touch();
            foreach (var t in targets)
                _targets[Key(t.SubassemblyName, t.DisplayName)] = (t.TargetIds ?? new ObjectIdCollection()).Cast<ObjectId>().ToArray();
        }
    }

    public sealed partial class SubassemblyTargetInfoCollection : IEnumerable<SubassemblyTargetInfo>
    {
        private readonly List<SubassemblyTargetInfo> _items;
        internal SubassemblyTargetInfoCollection(List<SubassemblyTargetInfo> items) { _items = items; }
        public int Count => _items.Count;
        public SubassemblyTargetInfo this[int index] => _items[index];
        public IEnumerator<SubassemblyTargetInfo> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One target parameter of a subassembly in a region ("Offset", "Surface"), and the objects it targets.</summary>
    public sealed partial class SubassemblyTargetInfo
    {
        public string DisplayName { get; set; } = "";
        public string SubassemblyName { get; set; } = "";
        public string TargetType { get; set; } = "";
        public ObjectIdCollection TargetIds { get; set; } = new ObjectIdCollection();
    }

    /// <summary>One section of a baseline: the assembly's points and links laid at a station.</summary>
    public sealed partial class CorridorSection
    {
        public double Station { get; private set; }
        public string RegionName { get; private set; } = "";
        public IReadOnlyList<CorridorSectionPoint> Points { get; private set; }
        public IReadOnlyList<CorridorSectionLink> Links { get; private set; }

        internal static CorridorSection Lay(Alignment a, Profile profile, BaselineRegion region, Assembly asm, double station)
        {
            double cx = 0, cy = 0, rx = 0, ry = 0;
            a.PointLocation(station, 0, ref cx, ref cy);
            a.PointLocation(station, 1, ref rx, ref ry);
            var right = new Vector3d(rx - cx, ry - cy, 0);
            double z0 = 0;
            if (profile != null) try { z0 = profile.ElevationAt(station); } catch (AcRuntimeException) { }
            var points = new List<CorridorSectionPoint> { new CorridorSectionPoint("Crown", "Center", 0, z0, new Point3d(cx, cy, z0)) };
            var links = new List<CorridorSectionLink>();
            foreach (var g in asm.GroupList)
            {
                int sign = g.IsRight ? 1 : -1;
                double off = 0, z = z0;
                foreach (var sub in g.Subassemblies())
                {
                    var stock = sub.Stock;
                    double width = sub.Width;
                    var widthTargets = stock.Targets.Where(t => t.Type == "Offset").SelectMany(t => region.TargetsOf(sub.Name, t.Display)).ToArray();
                    var reach = TargetOffset(widthTargets, new Point3d(cx, cy, 0), right, sign);
                    if (reach.HasValue && reach.Value > off) width = reach.Value - off;
                    double z1 = z + sub.Rise(width);
                    var end = new Point3d(cx + right.X * sign * (off + width), cy + right.Y * sign * (off + width), z1);
                    foreach (var sid in stock.Targets.Where(t => t.Type == "Surface").SelectMany(t => region.TargetsOf(sub.Name, t.Display)))
                        if (sid.Obj is Surface s && !s.IsErased) try { z1 = s.FindElevationAtXY(end.X, end.Y); end = new Point3d(end.X, end.Y, z1); break; } catch (AcRuntimeException) { }
                    var start = new Point3d(cx + right.X * sign * off, cy + right.Y * sign * off, z);
                    string side = g.IsRight ? "Right" : "Left";
                    points.Add(new CorridorSectionPoint(sub.InsideCode, side, sign * off, z, start));
                    points.Add(new CorridorSectionPoint(sub.OutsideCode, side, sign * (off + width), z1, end));
                    foreach (var code in stock.LinkCodes) links.Add(new CorridorSectionLink(code, side, start, end));
                    off += width; z = z1;
                }
            }
            return new CorridorSection { Station = station, RegionName = region.Name, Points = points, Links = links };
        }

        /// <summary>Where the nearest target curve crosses the section line on one side, as a distance from the centre.</summary>
        private static double? TargetOffset(ObjectId[] targets, Point3d centre, Vector3d right, int sign)
        {
            double? best = null;
            var ray = new Line(centre, centre + right * (sign * 10000.0));
            foreach (var id in targets)
            {
                if (!(id.Obj is Autodesk.AutoCAD.DatabaseServices.Entity e) || e.IsErased) continue;
                var hits = new Point3dCollection();
                e.IntersectWith(ray, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in hits)
                {
                    double d = new Point3d(p.X, p.Y, 0).DistanceTo(centre);
                    if (best == null || d < best) best = d;
                }
            }
            return best;
        }
    }

    public sealed partial class CorridorSectionPoint
    {
        internal CorridorSectionPoint(string code, string side, double offset, double elevation, Point3d location) { Code = code; Side = side; Offset = offset; Elevation = elevation; Location = location; }
        public string Code { get; }
        /// <summary>"Left", "Right" or "Center".</summary>
        public string Side { get; }
        /// <summary>Signed distance from the baseline, right positive.</summary>
        public double Offset { get; }
        public double Elevation { get; }
        public Point3d Location { get; }
    }

    public sealed partial class CorridorSectionLink
    {
        internal CorridorSectionLink(string code, string side, Point3d start, Point3d end) { Code = code; Side = side; Start = start; End = end; }
        public string Code { get; }
        public string Side { get; }
        public Point3d Start { get; }
        public Point3d End { get; }
    }

    public sealed partial class CorridorSurfaceCollection : IEnumerable<CorridorSurface>
    {
        private readonly Corridor _corridor;
        internal CorridorSurfaceCollection(Corridor corridor) { _corridor = corridor; }
        public int Count => _corridor.SurfaceList.Count;
        public CorridorSurface this[string name] => _corridor.SurfaceList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A corridor surface with a TIN surface of that name in model space (empty until the corridor is rebuilt).</summary>
        public CorridorSurface Add(string surfaceName)
        {
            if (string.IsNullOrWhiteSpace(surfaceName)) throw new ArgumentException("A surface name is required.");
            var db = _corridor.Database;
            if (ApplicationServices.CivilDocument.Of(db).GetSurfaceIds().Cast<ObjectId>().Any(id => string.Equals(((Surface)id.Obj).Name, surfaceName, StringComparison.OrdinalIgnoreCase)))
                throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "A surface named '" + surfaceName + "' already exists.");
            db.TransactionManager.Touch(_corridor);
            var tin = new TinSurface(surfaceName) { Layer = _corridor.Layer };
            var cs = new CorridorSurface { Name = surfaceName, SurfaceId = ApplicationServices.CivilDocument.ModelSpace(db).AppendEntity(tin), Corridor = _corridor };
            _corridor.SurfaceList.Add(cs);
            return cs;
        }

        public IEnumerator<CorridorSurface> GetEnumerator() => _corridor.SurfaceList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A surface of a corridor: the section points on the links whose codes it holds.</summary>
    public sealed partial class CorridorSurface
    {
        internal Corridor Corridor;
        internal List<string> Codes = new List<string>();
        public string Name { get; internal set; } = "";
        public ObjectId SurfaceId { get; internal set; }
        public string[] LinkCodes => Codes.ToArray();

        /// <summary>
        /// Takes only the link code and stores it once, ignoring case; the public
        /// CorridorSurface.AddLinkCode also takes a flag for whether the code is added as a
        /// breakline. This stub has no such flag and adds no breaklines.
        /// </summary>
        public void AddLinkCode(string linkCode)
        {
            if (string.IsNullOrWhiteSpace(linkCode)) throw new ArgumentException("A link code is required.");
            if (!Codes.Contains(linkCode, StringComparer.OrdinalIgnoreCase)) Codes.Add(linkCode);
        }

        internal void Build()
        {
            if (!(SurfaceId.Obj is TinSurface tin) || tin.IsErased) return;
            tin.Database?.TransactionManager.Touch(tin);
            tin.Points.Clear();
            foreach (var l in Corridor.BaselineList.SelectMany(b => b.SectionList).SelectMany(s => s.Links))
                if (Codes.Contains(l.Code, StringComparer.OrdinalIgnoreCase))
                {
                    tin.AddPoint(l.Start.X, l.Start.Y, l.Start.Z);
                    tin.AddPoint(l.End.X, l.End.Y, l.End.Z);
                }
        }
    }

    /// <summary>A site: the container of feature lines (and parcels) that interact with each other.</summary>
    public sealed partial class Site : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        public string Name { get; set; } = "";
        public ObjectIdCollection GetFeatureLineIds()
        {
            var ids = new ObjectIdCollection();
            foreach (var o in Database.AllObjects()) if (o is FeatureLine f && !f.IsErased && f.SiteId == ObjectId) ids.Add(f.ObjectId);
            return ids;
        }
        public static ObjectId Create(ApplicationServices.CivilDocument document, string siteName) => document.Database.Register(new Site { Name = siteName }, ObjectId.Null);
    }
}
