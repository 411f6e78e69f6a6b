// Stand-in for the Civil 3D .NET API (assemblies, assembly groups, subassemblies and the stock
// subassembly collection): not the real product. An assembly is a base point with side groups;
// each group is a chain of subassemblies laid outwards one after the other (right offsets positive).
// A stock subassembly is known by its macro key: the stand-in's small catalog gives each kind its
// inside/outside point codes, link codes, double parameters and target parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>What the stand-in knows of a stock subassembly, by the kind its key names.</summary>
    internal sealed class StandInStock
    {
        public string InsideCode, OutsideCode;
        public string[] LinkCodes;
        public (string Name, double Value)[] Doubles;
        public (string Display, string Type)[] Targets;

        private static readonly (string Display, string Type)[] WidthTarget = { ("Width Target Horizontal", "Offset") };

        public static StandInStock For(string stockKey)
        {
            string k = (stockKey ?? "").ToLowerInvariant();
            StandInStock S(string inside, string outside, string[] links, double width, double slope) =>
                new StandInStock { InsideCode = inside, OutsideCode = outside, LinkCodes = links, Doubles = new[] { ("Width", width), ("Slope", slope) }, Targets = WidthTarget };
            if (k.Contains("daylight"))
                return new StandInStock { InsideCode = "Hinge", OutsideCode = "Daylight", LinkCodes = new[] { "Daylight" }, Doubles = new[] { ("CutSlope", 2.0), ("FillSlope", 4.0) }, Targets = new[] { ("Target Surface", "Surface") } };
            if (k.Contains("lane")) return S("Crown", "ETW", new[] { "Top", "Pave" }, 3.5, -0.02);
            if (k.Contains("curb")) return S("Flange", "Back_Curb", new[] { "Top" }, 0.6, -0.02);
            if (k.Contains("sidewalk")) return S("Sidewalk_In", "Sidewalk_Out", new[] { "Top" }, 2.0, 0.02);
            if (k.Contains("shoulder")) return S("EOP", "Shoulder", new[] { "Top" }, 2.0, -0.04);
            if (k.Contains("ditch")) return S("Ditch_In", "Ditch_Out", new[] { "Top" }, 3.0, -0.25);
            return S("Inside", "Outside", new[] { "Top" }, 3.0, -0.02);
        }
    }

    /// <summary>An assembly: a base point and side groups of subassemblies attached to it.</summary>
    public sealed partial class Assembly : Entity
    {
        internal List<AssemblyGroup> GroupList = new List<AssemblyGroup>();
        public Point3d Location { get; set; }
        public AssemblyGroupCollection Groups => new AssemblyGroupCollection(this);

        internal IEnumerable<Subassembly> Chain() => GroupList.SelectMany(g => g.Subassemblies());

        /// <summary>Attaches a subassembly at the outer end of the last group (a new group on the
        /// subassembly's side when there is none).</summary>
        public void AddSubassembly(ObjectId subassemblyId)
        {
            var s = Free(subassemblyId);
            Database?.TransactionManager.Touch(this);
            var g = GroupList.LastOrDefault() ?? NewGroup(s.Side != "Left");
            Attach(s, g, g.SubassemblyIds.Count);
        }

        /// <summary>Attaches a subassembly at a point: after the subassembly the point belongs to, at the
        /// crown of a side (the point's side), or at the outer end of the side the point's offset is on.</summary>
        public void AddSubassembly(ObjectId subassemblyId, SubassemblyPoint point)
        {
            if (point == null) throw new AcRuntimeException(ErrorStatus.InvalidInput, "No point.");
            var s = Free(subassemblyId);
            Database?.TransactionManager.Touch(this);
            if (point.Owner is Subassembly prev)
            {
                var g = GroupList.FirstOrDefault(x => x.SubassemblyIds.Contains(prev.ObjectId)) ?? throw new AcRuntimeException(ErrorStatus.InvalidInput, "The point's subassembly is not in this assembly.");
                Attach(s, g, g.SubassemblyIds.IndexOf(prev.ObjectId) + 1);
                return;
            }
            bool right = point.RightSide ?? point.Offset >= 0;
            var side = GroupList.FirstOrDefault(x => x.IsRight == right) ?? NewGroup(right);
            Attach(s, side, point.Owner == this ? 0 : side.SubassemblyIds.Count);
        }

        /// <summary>Takes a subassembly off the assembly and erases it; a group left empty goes too.</summary>
        public void RemoveSubassembly(ObjectId subassemblyId)
        {
            var g = GroupList.FirstOrDefault(x => x.SubassemblyIds.Contains(subassemblyId)) ?? throw new AcRuntimeException(ErrorStatus.InvalidInput, "The subassembly is not in this assembly.");
            Database?.TransactionManager.Touch(this);
            g.SubassemblyIds.Remove(subassemblyId);
            if (g.SubassemblyIds.Count == 0) GroupList.Remove(g);
            if (subassemblyId.Obj is Subassembly s) { s.AssemblyId = ObjectId.Null; if (!s.IsErased) s.Erase(); }
        }

        /// <summary>The baseline's two crown connectors; a side's is connected once a subassembly hangs on it.</summary>
        public AssemblyConnector[] GetConnectors() => new[] { Connector(0, true), Connector(1, false) };

        private AssemblyConnector Connector(int index, bool right)
        {
            string name = right ? "Crown_Right" : "Crown_Left";
            return new AssemblyConnector
            {
                Index = index, Name = name, Position = Location,
                IsConnected = GroupList.Any(g => g.IsRight == right && g.Subassemblies().Any()),
                Point = new SubassemblyPoint(0, 0, name) { Owner = this, RightSide = right },
            };
        }

        private Subassembly Free(ObjectId id)
        {
            if (!(id.Obj is Subassembly s) || s.IsErased) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a subassembly.");
            if (s.Database != Database) throw new AcRuntimeException(ErrorStatus.InvalidInput, "The subassembly is in another drawing.");
            if (!s.AssemblyId.IsNull && !s.AssemblyId.IsErased) throw new AcRuntimeException(ErrorStatus.InvalidInput, "The subassembly is already attached to an assembly.");
            return s;
        }

        private AssemblyGroup NewGroup(bool right)
        {
            var g = new AssemblyGroup { Name = "(" + (GroupList.Count + 1) + ")", IsRight = right };
            GroupList.Add(g);
            return g;
        }

        private void Attach(Subassembly s, AssemblyGroup g, int index)
        {
            g.SubassemblyIds.Insert(index, s.ObjectId);
            s.AssemblyId = ObjectId;
            s.ParamsLong["Side"].Value = g.IsRight ? 0 : 1;
        }

        /// <summary>Start and end (offset, elevation) of each subassembly of a group, laid outwards from the base point.</summary>
        internal static IEnumerable<(Subassembly Sub, double Off0, double Z0, double Off1, double Z1, bool Last)> Lay(AssemblyGroup g)
        {
            int sign = g.IsRight ? 1 : -1;
            double off = 0, z = 0;
            var subs = g.Subassemblies().ToList();
            for (int i = 0; i < subs.Count; i++)
            {
                double w = subs[i].Width, z1 = z + subs[i].Rise(w);
                yield return (subs[i], sign * off, z, sign * (off + w), z1, i == subs.Count - 1);
                off += w; z = z1;
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d> { Location };
                foreach (var g in GroupList)
                    foreach (var l in Lay(g)) pts.Add(new Point3d(Location.X + l.Off1, Location.Y + l.Z1, Location.Z));
                return Extents3d.Of(pts);
            }
        }
        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);
    }

    /// <summary>A connector of the assembly's baseline.</summary>
    public sealed partial class AssemblyConnector
    {
        public int Index { get; internal set; }
        public string Name { get; internal set; } = "";
        public bool IsConnected { get; internal set; }
        public SubassemblyPoint Point { get; internal set; }
        public Point3d Position { get; internal set; }
    }

    /// <summary>A point of an assembly's section: its codes, its offset (right positive) and
    /// elevation from the base point. Made with (offset, elevation) it names a place to attach at.</summary>
    public sealed partial class SubassemblyPoint
    {
        private string[] m_pCodes;
        private Point2d m_pProxy;
        private int m_nIndex;
        internal object Owner;
        internal bool? RightSide;

        public SubassemblyPoint(double offset, double elevation) : this(offset, elevation, new string[0]) { }
        internal SubassemblyPoint(double offset, double elevation, params string[] codes) { m_pProxy = new Point2d(offset, elevation); m_pCodes = codes; }

        public string[] Codes => m_pCodes.ToArray();
        public double Offset => m_pProxy.X;
        public double Elevation => m_pProxy.Y;
        public int Index { get => m_nIndex; internal set => m_nIndex = value; }
        public bool IsConnected { get; internal set; }
    }

    public sealed partial class AssemblyGroup
    {
        internal List<ObjectId> SubassemblyIds = new List<ObjectId>();
        internal bool IsRight = true;
        public string Name { get; set; } = "";
        public string Side => IsRight ? "Right" : "Left";
        public SubassemblyIdCollection GetSubassemblyIds() => new SubassemblyIdCollection(SubassemblyIds.Where(i => !i.IsErased).ToArray());
        internal IEnumerable<Subassembly> Subassemblies() => SubassemblyIds.Where(i => !i.IsErased).Select(i => i.Obj).OfType<Subassembly>();
    }

    /// <summary>The ids of a group's subassemblies, inside first.</summary>
    public sealed partial class SubassemblyIdCollection : ObjectIdCollection, IEnumerable<ObjectId>
    {
        internal SubassemblyIdCollection(ObjectId[] ids) : base(ids) { }
        IEnumerator<ObjectId> IEnumerable<ObjectId>.GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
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
        private List<SubassemblyParam<double>> _doubles;
        private List<SubassemblyParam<long>> _longs;

        public string StockKey { get; internal set; } = "";
        public ObjectId AssemblyId { get; internal set; }
        public Point3d Origin { get; set; }
        private Dictionary<string, string> _renamedCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal StandInStock Stock => StandInStock.For(StockKey);
        internal string InsideCode => _renamedCodes.TryGetValue(Stock.InsideCode, out var c) ? c : Stock.InsideCode;
        internal string OutsideCode => _renamedCodes.TryGetValue(Stock.OutsideCode, out var c) ? c : Stock.OutsideCode;

        /// <summary>Gives one of the subassembly's point codes another name.</summary>
        public void RenameCode(string code, string newCode)
        {
            var stock = _renamedCodes.FirstOrDefault(p => string.Equals(p.Value, code, StringComparison.OrdinalIgnoreCase)).Key
                ?? new[] { Stock.InsideCode, Stock.OutsideCode }.FirstOrDefault(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase) && !_renamedCodes.ContainsKey(c))
                ?? throw new ArgumentException("The subassembly has no point code '" + code + "'.");
            if (string.IsNullOrWhiteSpace(newCode)) throw new ArgumentException("A code is required.");
            Database?.TransactionManager.Touch(this);
            _renamedCodes[stock] = newCode;
        }

        public SubassemblyParamCollection<double> ParamsDouble =>
            new SubassemblyParamCollection<double>(_doubles ?? (_doubles = Stock.Doubles.Select(d => new SubassemblyParam<double>(d.Name, d.Value)).ToList()));
        public SubassemblyParamCollection<long> ParamsLong =>
            new SubassemblyParamCollection<long>(_longs ?? (_longs = new List<SubassemblyParam<long>> { new SubassemblyParam<long>("Side", 0) }));

        /// <summary>"Right" or "Left": the Side parameter (0 right, 1 left).</summary>
        public string Side
        {
            get => ParamsLong["Side"].Value == 0 ? "Right" : "Left";
            set => ParamsLong["Side"].Value = string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        private double? Param(string name) => ParamsDouble.FirstOrDefault(p => p.Name == name)?.Value;
        /// <summary>Horizontal extent: the Width parameter; a daylight without one runs out one unit of fall at its fill slope.</summary>
        internal double Width => Param("Width") ?? Math.Abs(Param("FillSlope") ?? 4.0);
        internal double Rise(double width) => Param("Slope") is double s ? s * width : -width / Math.Max(1e-9, Math.Abs(Param("FillSlope") ?? 4.0));

        /// <summary>The inside and outside points as the subassembly lies in its assembly.</summary>
        public SubassemblyPoint[] Points
        {
            get
            {
                var g = (AssemblyId.Obj as Assembly)?.GroupList.FirstOrDefault(x => x.SubassemblyIds.Contains(ObjectId));
                var lay = g == null ? (Sub: this, Off0: 0.0, Z0: 0.0, Off1: (Side == "Left" ? -1 : 1) * Width, Z1: Rise(Width), Last: true) : Assembly.Lay(g).First(l => l.Sub == this);
                bool? right = g?.IsRight ?? Side != "Left";
                return new[]
                {
                    new SubassemblyPoint(lay.Off0, lay.Z0, InsideCode) { Owner = this, Index = 0, IsConnected = g != null, RightSide = right },
                    new SubassemblyPoint(lay.Off1, lay.Z1, OutsideCode) { Owner = this, Index = 1, IsConnected = !lay.Last, RightSide = right },
                };
            }
        }

        public override Extents3d GeometricExtents => new Extents3d(Origin, Origin);
        public override void TransformBy(Matrix3d transform) => Origin = Origin.TransformBy(transform);
    }

    /// <summary>One named parameter of a subassembly; setting Value changes the subassembly.</summary>
    public sealed partial class SubassemblyParam<T>
    {
        internal SubassemblyParam(string name, T value) { Name = name; Value = value; }
        public string Name { get; }
        public T Value { get; set; }
    }

    public sealed partial class SubassemblyParamCollection<T> : IEnumerable<SubassemblyParam<T>>
    {
        private readonly List<SubassemblyParam<T>> _items;
        internal SubassemblyParamCollection(List<SubassemblyParam<T>> items) { _items = items; }
        public int Count => _items.Count;
        public SubassemblyParam<T> this[string name] =>
            _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No parameter named '" + name + "'.");
        public IEnumerator<SubassemblyParam<T>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
}
