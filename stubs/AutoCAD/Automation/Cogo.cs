// Stand-in for the Civil 3D .NET API (COGO points, point groups, feature lines, TIN surface edits,
// the document's settings): not the real product. Points are numbered from 1 in the order added;
// a point group lists the point numbers it includes; surfaces take added vertices into their
// triangulation; a feature line is a 3-D polyline whose elevations can be taken from a surface.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        private DatabaseServices.CogoPointCollection _points;
        private DatabaseServices.PointGroupCollection _groups;
        private SettingsRoot _settings;

        public DatabaseServices.CogoPointCollection CogoPoints => _points ?? (_points = new DatabaseServices.CogoPointCollection(Database));
        public DatabaseServices.PointGroupCollection PointGroups => _groups ?? (_groups = new DatabaseServices.PointGroupCollection(Database));
        public SettingsRoot Settings => _settings ?? (_settings = new SettingsRoot());
    }

    /// <summary>The drawing's settings objects, one per settings type, made on first request.</summary>
    public sealed partial class SettingsRoot
    {
        private readonly Dictionary<Type, object> _settings = new Dictionary<Type, object>();
        public T GetSettings<T>() where T : class, new()
        {
            lock (_settings) { if (!_settings.TryGetValue(typeof(T), out var s)) _settings[typeof(T)] = s = new T(); return (T)s; }
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A COGO point of model space.</summary>
    public sealed partial class CogoPoint : Entity
    {
        public uint PointNumber { get; set; }
        public string PointName { get; set; } = "";
        public double Easting { get; set; }
        public double Northing { get; set; }
        public double Elevation { get; set; }
        public string RawDescription { get; set; } = "";
        public string FullDescription => RawDescription;
        public double LabelRotation { get; set; }
        public Point3d Location => new Point3d(Easting, Northing, Elevation);
        public override Extents3d GeometricExtents => new Extents3d(Location, Location);
        public override void TransformBy(Matrix3d transform) { var p = Location.TransformBy(transform); Easting = p.X; Northing = p.Y; Elevation = p.Z; }
    }

    public sealed partial class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal CogoPointCollection(Database db) { _db = db; }
        private IEnumerable<CogoPoint> Items => ApplicationServices.CivilDocument.ModelSpace(_db).Entities.OfType<CogoPoint>();
        public int Count => Items.Count();

        /// <summary>One point per location, numbered after the highest number in use.</summary>
        public ObjectIdCollection Add(Point3dCollection locations, string rawDescription, bool useNextPointNumber)
        {
            var ids = new ObjectIdCollection();
            uint next = Items.Select(p => p.PointNumber).DefaultIfEmpty(0u).Max() + 1;
            foreach (Point3d p in locations)
                ids.Add(ApplicationServices.CivilDocument.ModelSpace(_db).AppendEntity(new CogoPoint { PointNumber = next++, Easting = p.X, Northing = p.Y, Elevation = p.Z, RawDescription = rawDescription ?? "" }));
            return ids;
        }

        public ObjectIdCollection Add(Point3dCollection locations, bool useNextPointNumber) => Add(locations, "", useNextPointNumber);

        public ObjectId GetPointByPointNumber(uint pointNumber) =>
            Items.FirstOrDefault(p => p.PointNumber == pointNumber)?.ObjectId ?? throw new ArgumentException("No point numbered " + pointNumber + ".");

        public IEnumerator<ObjectId> GetEnumerator() => Items.Select(p => p.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A named group of COGO points: the point numbers it includes.</summary>
    public sealed partial class PointGroup : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        public string Name { get; set; } = "";
        public ObjectId PointStyleId { get; set; }
        /// <summary>Included point numbers as a list of numbers and ranges, e.g. "1-3,7".</summary>
        public string IncludeNumbers { get; set; } = "";
        public int StandInUpdateCount { get; private set; }
        public void Update() => StandInUpdateCount++;

        /// <summary>The numbers of the existing points the group includes.</summary>
        public uint[] GetPointNumbers()
        {
            var wanted = new HashSet<uint>();
            foreach (var part in (IncludeNumbers ?? "").Split(','))
            {
                var r = part.Split('-');
                if (r.Length == 1 && uint.TryParse(r[0].Trim(), out var one)) wanted.Add(one);
                else if (r.Length == 2 && uint.TryParse(r[0].Trim(), out var lo) && uint.TryParse(r[1].Trim(), out var hi))
                    for (uint n = lo; n <= hi && n >= lo; n++) wanted.Add(n);
            }
            return ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<CogoPoint>().Select(p => p.PointNumber).Where(wanted.Contains).OrderBy(n => n).ToArray();
        }
    }

    public sealed partial class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        private readonly List<PointGroup> _groups = new List<PointGroup>();
        internal PointGroupCollection(Database db) { _db = db; }
        public int Count => _groups.Count(g => !g.IsErased);
        public bool Contains(string name) => _groups.Any(g => !g.IsErased && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId Add(string groupName)
        {
            if (Contains(groupName)) throw new ArgumentException("A point group named '" + groupName + "' already exists.");
            var g = new PointGroup { Name = groupName };
            var id = _db.Register(g, ObjectId.Null);
            _groups.Add(g);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _groups.Where(g => !g.IsErased && g.Database != null).Select(g => g.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A feature line: a 3-D chain of points in a site.</summary>
    public sealed partial class FeatureLine : Entity
    {
        internal List<Point3d> Points = new List<Point3d>();
        public ObjectId SiteId { get; internal set; }
        public double Length2D { get { double l = 0; for (int i = 1; i < Points.Count; i++) l += new Point2d(Points[i - 1].X, Points[i - 1].Y).GetDistanceTo(new Point2d(Points[i].X, Points[i].Y)); return l; } }

        /// <summary>Each point takes the surface's elevation under it (points off the surface keep theirs).</summary>
        public void AssignElevationsFromSurface(ObjectId surfaceId, bool insertIntermediateGradeBreakPoints)
        {
            if (!(surfaceId.Obj is Surface s)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a surface.");
            Database?.TransactionManager.Touch(this);
            for (int i = 0; i < Points.Count; i++)
                try { Points[i] = new Point3d(Points[i].X, Points[i].Y, s.FindElevationAtXY(Points[i].X, Points[i].Y)); } catch (AcRuntimeException) { }
        }

        public override Extents3d GeometricExtents => Extents3d.Of(Points);
        public override void TransformBy(Matrix3d transform) => Points = Points.Select(p => p.TransformBy(transform)).ToList();
    }

    public sealed partial class TinSurface
    {
        public void AddVertices(Point3dCollection points)
        {
            Database?.TransactionManager.Touch(this);
            foreach (Point3d p in points) AddPoint(p.X, p.Y, p.Z);
        }

        public SurfaceDefinitionBreaklines BreaklinesDefinition => new SurfaceDefinitionBreaklines(this);
        internal int StandInTriangleCount => Triangles().Count;
    }

    public abstract partial class Surface
    {
        /// <summary>The triangles of a TIN surface (none for other kinds).</summary>
        public TinSurfaceTriangleCollection Triangles => new TinSurfaceTriangleCollection(this is TinSurface t ? t.StandInTriangleCount : 0);
    }

    /// <summary>The breaklines of a TIN surface: their vertices join the surface.</summary>
    public sealed partial class SurfaceDefinitionBreaklines
    {
        private readonly TinSurface _surface;
        internal SurfaceDefinitionBreaklines(TinSurface surface) { _surface = surface; }
        public int Count { get; private set; }
    }

    public sealed partial class TinSurfaceTriangleCollection
    {
        internal TinSurfaceTriangleCollection(int count) { Count = count; }
        public int Count { get; }
    }

    public sealed partial class TinVolumeSurface : Surface
    {
        public override double FindElevationAtXY(double x, double y) => throw new AcRuntimeException(ErrorStatus.PointNotOnEntity);
    }
}

namespace Autodesk.Civil.Settings
{
    /// <summary>The settings of the "project objects to profile" command (looked up by name).</summary>
    public sealed partial class SettingsCmdProjectObjectsToProf
    {
    }
}
