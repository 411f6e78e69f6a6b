// Stand-in for the Civil 3D .NET API (corridors, baselines, regions, targets, assemblies and
// subassemblies, sites): not the real product. Corridors are not solved: the stand-in keeps the
// baselines, regions and targets that are set, and Rebuild only counts rebuilds. Assemblies hold
// groups of subassemblies; stock subassemblies are imported by name.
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

        public AssemblyCollection AssemblyCollection => _assemblies ?? (_assemblies = new AssemblyCollection(Database));
        public SubassemblyCollection SubassemblyCollection => _subassemblies ?? (_subassemblies = new SubassemblyCollection(Database));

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
    /// <summary>A corridor: baselines along alignments/profiles, each cut into regions that apply an assembly.</summary>
    public sealed partial class Corridor : Entity
    {
        internal List<Baseline> BaselineList = new List<Baseline>();
        public BaselineCollection Baselines => new BaselineCollection(this);
        public int StandInRebuildCount { get; private set; }
        public void Rebuild() { Database?.TransactionManager.Touch(this); StandInRebuildCount++; }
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
        public string Name { get; set; } = "";
        public ObjectId AlignmentId { get; set; }
        public ObjectId ProfileId { get; set; }
        public BaselineRegionCollection BaselineRegions => new BaselineRegionCollection(this);
    }

    public sealed partial class BaselineRegionCollection : IEnumerable<BaselineRegion>
    {
        private readonly Baseline _baseline;
        internal BaselineRegionCollection(Baseline baseline) { _baseline = baseline; }
        public int Count => _baseline.Regions.Count;
        public BaselineRegion this[int index] => _baseline.Regions[index];
        public BaselineRegion Add(string regionName, ObjectId assemblyId, double startStation, double endStation)
        {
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

    /// <summary>A station range of a baseline that applies one assembly; its targets are kept as set.</summary>
    public sealed partial class BaselineRegion
    {
        internal Baseline Baseline;
        private List<SubassemblyTargetInfo> _targets = new List<SubassemblyTargetInfo>();
        public string Name { get; set; } = "";
        public ObjectId AssemblyId { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        /// <summary>A copy of the region's targets; changes reach the region through SetTargets.</summary>
        public SubassemblyTargetInfoCollection GetTargets() => new SubassemblyTargetInfoCollection(_targets.Select(t => t.Copy()).ToList());
        public void SetTargets(SubassemblyTargetInfoCollection targets)
        {
            Baseline?.Corridor?.Database?.TransactionManager.Touch(Baseline.Corridor);
            _targets = targets.Select(t => t.Copy()).ToList();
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

    /// <summary>One target parameter of a subassembly in a region, and the objects it targets.</summary>
    public sealed partial class SubassemblyTargetInfo
    {
        public string DisplayName { get; set; } = "";
        public string SubassemblyName { get; set; } = "";
        public ObjectIdCollection TargetIds { get; set; } = new ObjectIdCollection();
        internal SubassemblyTargetInfo Copy() => new SubassemblyTargetInfo { DisplayName = DisplayName, SubassemblyName = SubassemblyName, TargetIds = new ObjectIdCollection(TargetIds.Cast<ObjectId>().ToArray()) };
    }

    /// <summary>An assembly: a base point and groups of subassemblies attached to it.</summary>
    public sealed partial class Assembly : Entity
    {
        internal List<AssemblyGroup> GroupList = new List<AssemblyGroup>();
        public Point3d Location { get; set; }
        public AssemblyGroupCollection Groups => new AssemblyGroupCollection(this);

        /// <summary>Attaches a subassembly: to the last group, or to a new group when there is none.</summary>
        public void AddSubassembly(ObjectId subassemblyId)
        {
            if (!(subassemblyId.Obj is Subassembly s)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a subassembly.");
            Database?.TransactionManager.Touch(this);
            if (GroupList.Count == 0) GroupList.Add(new AssemblyGroup { Name = "(" + (GroupList.Count + 1) + ")" });
            GroupList[GroupList.Count - 1].SubassemblyIds.Add(subassemblyId);
            s.AssemblyId = ObjectId;
        }

        public override Extents3d GeometricExtents => new Extents3d(Location, Location);
        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);
    }

    public sealed partial class AssemblyGroup
    {
        internal List<ObjectId> SubassemblyIds = new List<ObjectId>();
        public string Name { get; set; } = "";
        public ObjectIdCollection GetSubassemblyIds() => new ObjectIdCollection(SubassemblyIds.Where(i => !i.IsErased).ToArray());
    }

    public sealed partial class AssemblyGroupCollection : IEnumerable<AssemblyGroup>
    {
        private readonly Assembly _assembly;
        internal AssemblyGroupCollection(Assembly assembly) { _assembly = assembly; }
        public int Count => _assembly.GroupList.Count;
        public AssemblyGroup this[int index] => _assembly.GroupList[index];
        public void Remove(AssemblyGroup group) { _assembly.Database?.TransactionManager.Touch(_assembly); _assembly.GroupList.Remove(group); }
        public IEnumerator<AssemblyGroup> GetEnumerator() => _assembly.GroupList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A subassembly: a named piece of an assembly made from a stock macro, with its parameters.</summary>
    public sealed partial class Subassembly : Entity
    {
        public string StockKey { get; internal set; } = "";
        public ObjectId AssemblyId { get; internal set; }
        public Point3d Origin { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Origin, Origin);
        public override void TransformBy(Matrix3d transform) => Origin = Origin.TransformBy(transform);
    }

    /// <summary>The drawing's assemblies (entities of model space), by name.</summary>
    public sealed partial class AssemblyCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal AssemblyCollection(Database db) { _db = db; }
        private IEnumerable<Assembly> Items => ApplicationServices.CivilDocument.ModelSpace(_db).Entities.OfType<Assembly>();
        public int Count => Items.Count();
        public bool Contains(string name) => Items.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string name] => Items.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? throw new ArgumentException("Assembly '" + name + "' not found.");
        public ObjectId Add(string name, AssemblyType type, Point3d location)
        {
            if (Contains(name)) throw new ArgumentException("An assembly named '" + name + "' already exists.");
            return ApplicationServices.CivilDocument.ModelSpace(_db).AppendEntity(new Assembly { Name = name, Location = location });
        }
        public IEnumerator<ObjectId> GetEnumerator() => Items.Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The drawing's subassemblies; stock ones are imported by their macro key.</summary>
    public sealed partial class SubassemblyCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal SubassemblyCollection(Database db) { _db = db; }
        private IEnumerable<Subassembly> Items => ApplicationServices.CivilDocument.ModelSpace(_db).Entities.OfType<Subassembly>();
        public int Count => Items.Count();
        public ObjectId ImportStockSubassembly(string subassemblyName, string stockSubassemblyName, Point3d location)
        {
            if (string.IsNullOrWhiteSpace(stockSubassemblyName)) throw new ArgumentException("A stock subassembly name is required.");
            return ApplicationServices.CivilDocument.ModelSpace(_db).AppendEntity(new Subassembly { Name = subassemblyName, StockKey = stockSubassemblyName, Origin = location });
        }
        public IEnumerator<ObjectId> GetEnumerator() => Items.Select(s => s.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
