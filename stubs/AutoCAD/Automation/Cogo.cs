// Stand-in for the Civil 3D .NET API (COGO points, point groups, feature lines, projections of
// objects into profile views, the document's settings): not the real product. Points are numbered
// from 1 in the order added and a number is used once; a point group holds the points its query
// includes (listed numbers and ranges, and descriptions matching its wildcard patterns); a feature
// line is a 3-D chain of points (PIs) in a site whose elevations can be taken from a surface; the
// host command AECCPROJECTOBJECTSTOPROF puts one projection of each picked COGO point in the
// picked profile view, at the point's station and elevation. TIN surface edits: CogoSurfaces.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

[assembly: CommandClass(typeof(Autodesk.Civil.StandInCivilCommands))]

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
        private uint _number;

        /// <summary>A number another point of the drawing has is refused.</summary>
        public uint PointNumber
        {
            get => _number;
            set
            {
                if (Database != null && ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<CogoPoint>().Any(p => p != this && p.PointNumber == value))
                    throw new ArgumentException("Point number " + value + " is already in use.");
                _number = value;
            }
        }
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

    /// <summary>A named group of COGO points: those its query includes.</summary>
    public sealed partial class PointGroup : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        internal string RawMatch = "", FullMatch = "";
        internal bool UseRawMatch, UseFullMatch;

        public string Name { get; set; } = "";
        public ObjectId PointStyleId { get; set; }
        /// <summary>Included point numbers as a list of numbers and ranges, e.g. "1-3,7".</summary>
        public string IncludeNumbers { get; set; } = "";
        /// <summary>The group's query (its settings are the group's own).</summary>
        public PointGroupQuery Query => new PointGroupQuery(this);
        public int StandInUpdateCount { get; private set; }
        public void Update() => StandInUpdateCount++;

        public uint[] PointNumbers => GetPointNumbers();

        /// <summary>The numbers of the existing points the query includes, in order.</summary>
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
            return ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<CogoPoint>()
                .Where(p => wanted.Contains(p.PointNumber) || (UseRawMatch && Matches(p.RawDescription, RawMatch)) || (UseFullMatch && Matches(p.FullDescription, FullMatch)))
                .Select(p => p.PointNumber).OrderBy(n => n).ToArray();
        }

        /// <summary>Comma-separated wildcard patterns ('*' any text, '?' one character), without case.</summary>
        private static bool Matches(string text, string patterns) =>
            (patterns ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Any(p => Regex.IsMatch(text ?? "", "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    /// <summary>What a point group includes: point numbers, and points whose raw or full description matches.</summary>
    public sealed partial class PointGroupQuery
    {
        private readonly PointGroup _group;
        internal PointGroupQuery(PointGroup group) { _group = group; }
        public string IncludeNumbers { get => _group.IncludeNumbers; set => _group.IncludeNumbers = value ?? ""; }
        public string RawDescriptionMatchString { get => _group.RawMatch; set => _group.RawMatch = value ?? ""; }
        public string FullDescriptionMatchString { get => _group.FullMatch; set => _group.FullMatch = value ?? ""; }
        public bool UseRawDescriptionMatch { get => _group.UseRawMatch; set => _group.UseRawMatch = value; }
        public bool UseFullDescriptionMatch { get => _group.UseFullMatch; set => _group.UseFullMatch = value; }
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

    /// <summary>A feature line: a 3-D chain of points (PIs) in a site.</summary>
    public sealed partial class FeatureLine : Entity
    {
        internal List<Point3d> Points = new List<Point3d>();
        public ObjectId SiteId { get; internal set; }
        public double Length2D { get { double l = 0; for (int i = 1; i < Points.Count; i++) l += new Point2d(Points[i - 1].X, Points[i - 1].Y).GetDistanceTo(new Point2d(Points[i].X, Points[i].Y)); return l; } }
        public int PICount => Points.Count;

        /// <summary>A feature line without points in the site, in model space.</summary>
        public static ObjectId Create(string featureLineName, ObjectId siteId, ObjectId styleId)
        {
            if (!(siteId.Obj is Site site) || site.IsErased) throw new AcRuntimeException(ErrorStatus.InvalidInput, "siteId is not a site.");
            return ApplicationServices.CivilDocument.ModelSpace(site.Database).AppendEntity(new FeatureLine { Name = featureLineName ?? "", SiteId = siteId, StyleId = styleId });
        }

        /// <summary>Adds a point at the end.</summary>
        public void AddPI(Point3d point) { Database?.TransactionManager.Touch(this); Points.Add(point); }

        public double GetElevationAt(int index) { Check(index); return Points[index].Z; }

        public void SetElevationAt(int index, double elevation)
        {
            Check(index);
            Database?.TransactionManager.Touch(this);
            Points[index] = new Point3d(Points[index].X, Points[index].Y, elevation);
        }

        /// <summary>Each point takes the surface's elevation under it (points off the surface keep theirs);
        /// asked to, points are first added where the line crosses the edges of a TIN surface's triangles.</summary>
        public void AssignElevationsFromSurface(ObjectId surfaceId, bool insertIntermediateGradeBreakPoints)
        {
            if (!(surfaceId.Obj is Surface s)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a surface.");
            Database?.TransactionManager.Touch(this);
            if (insertIntermediateGradeBreakPoints && s is TinSurface tin) Points = tin.StandInAddEdgeCrossings(Points);
            for (int i = 0; i < Points.Count; i++)
                try { Points[i] = new Point3d(Points[i].X, Points[i].Y, s.FindElevationAtXY(Points[i].X, Points[i].Y)); } catch (AcRuntimeException) { }
        }

        private void Check(int index)
        {
            if (index < 0 || index >= Points.Count) throw new AcRuntimeException(ErrorStatus.OutOfRange, "No point " + index + " on the feature line.");
        }

        public override Extents3d GeometricExtents => Extents3d.Of(Points);
        public override void TransformBy(Matrix3d transform) => Points = Points.Select(p => p.TransformBy(transform)).ToList();
    }

    /// <summary>An object shown in a profile view at its station along the view's alignment and its elevation.</summary>
    public sealed partial class ProfileProjection : Entity
    {
        public ObjectId SourceId { get; internal set; }
        public ObjectId ProfileViewId { get; internal set; }
        public double Station { get; internal set; }
        public double Elevation { get; internal set; }
        /// <summary>The style name the command's settings held when the projection was made.</summary>
        public string StyleName { get; internal set; } = "";
        public Point3d Location { get; internal set; }
        public override Extents3d GeometricExtents => new Extents3d(Location, Location);
        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);
    }
}

namespace Autodesk.Civil.Settings
{
    /// <summary>The settings of the "project objects to profile" command (looked up by name): the styles it gives.</summary>
    public sealed partial class SettingsCmdProjectObjectsToProf
    {
        public SettingsCmdProjectObjectsToProfStyles Styles { get; } = new SettingsCmdProjectObjectsToProfStyles();
    }

    public sealed partial class SettingsCmdProjectObjectsToProfStyles
    {
        public SettingsProperty<string> ProjectionStyle { get; } = new SettingsProperty<string> { Value = "Standard" };
        public SettingsProperty<string> ProjectionLabelStyle { get; } = new SettingsProperty<string> { Value = "Standard" };
    }

    public sealed partial class SettingsProperty<T>
    {
        public T Value { get; set; }
    }
}

namespace Autodesk.Civil
{
    /// <summary>The host's own Civil commands that the stand-in runs (see StandInCommands).</summary>
    internal static class StandInCivilCommands
    {
        /// <summary>Projects the picked COGO points (the implied selection, or objects among the answers)
        /// into the picked profile view: one projection each, at the point's station and elevation, with
        /// the style of the command's settings. Points off the view's alignment or its station range are
        /// left out. The implied selection is used up.</summary>
        [CommandMethod("AECCPROJECTOBJECTSTOPROF")]
        public static void ProjectObjectsToProfile()
        {
            var (ed, args) = (StandInCommands.Running.Item1, StandInCommands.Running.Item2);
            var picked = new List<ObjectId>(ed.StandInImpliedSelection);
            ed.SetImpliedSelection(new ObjectId[0]);
            foreach (var a in args.Skip(1))
                if (a is ObjectId id) picked.Add(id);
                else if (a is SelectionSet ss) picked.AddRange(ss.GetObjectIds());
            var points = picked.Where(id => id.Obj is DatabaseServices.CogoPoint && !id.IsErased).Distinct().ToList();
            var view = picked.Select(id => id.Obj).OfType<DatabaseServices.ProfileView>().LastOrDefault(v => !v.IsErased);
            if (points.Count == 0 || view == null) { ed.WriteMessage("\n*Invalid selection*: select COGO points, then a profile view."); return; }

            var db = ed.Document.Database;
            var alignment = view.AlignmentId.Obj as DatabaseServices.Alignment;
            string style = ApplicationServices.CivilDocument.GetCivilDocument(db).Settings.GetSettings<Settings.SettingsCmdProjectObjectsToProf>().Styles.ProjectionStyle.Value;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in points)
                {
                    var p = (DatabaseServices.CogoPoint)tr.GetObject(id, OpenMode.ForRead);
                    double station = 0, offset = 0, x = 0, y = 0;
                    try { alignment.StationOffset(p.Easting, p.Northing, ref station, ref offset); }
                    catch (AcRuntimeException) { ed.WriteMessage("\nPoint " + p.PointNumber + " is off the alignment."); continue; }
                    if (!view.FindXYAtStationAndElevation(station, p.Elevation, ref x, ref y)) { ed.WriteMessage("\nPoint " + p.PointNumber + " is outside the profile view."); continue; }
                    var projection = new DatabaseServices.ProfileProjection
                    {
                        SourceId = id, ProfileViewId = view.ObjectId, Station = station, Elevation = p.Elevation,
                        StyleName = style ?? "", Location = new Point3d(x, y, 0), Layer = view.Layer,
                    };
                    ApplicationServices.CivilDocument.ModelSpace(db).AppendEntity(projection);
                    tr.AddNewlyCreatedDBObject(projection, true);
                }
                tr.Commit();
            }
        }
    }
}
