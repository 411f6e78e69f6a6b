// Stand-in for the Civil 3D .NET API (Autodesk.Civil.ApplicationServices, .DatabaseServices): not the real product.
// The Civil document of a drawing, named Civil entities, alignments with stationing along their
// lines and arcs (offsets positive to the right), and profiles as PVI station/elevation lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public static partial class CivilApplication
    {
        public static CivilDocument ActiveDocument
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : CivilDocument.Of(doc.Database);
            }
        }
    }

    /// <summary>The Civil view of one drawing: its alignments and surfaces are entities of its model space.</summary>
    public sealed partial class CivilDocument
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> Documents = new ConditionalWeakTable<Database, CivilDocument>();
        private CivilDocument(Database db) { Database = db; }
        internal Database Database { get; }
        internal static CivilDocument Of(Database db) => Documents.GetValue(db, d => new CivilDocument(d));

        public ObjectIdCollection GetAlignmentIds() => ModelSpaceIds<DatabaseServices.Alignment>();
        public ObjectIdCollection GetSurfaceIds() => ModelSpaceIds<DatabaseServices.Surface>();

        private ObjectIdCollection ModelSpaceIds<T>()
        {
            var ids = new ObjectIdCollection();
            foreach (var e in ModelSpace(Database).Entities) if (e is T) ids.Add(e.ObjectId);
            return ids;
        }

        internal static BlockTableRecord ModelSpace(Database db) =>
            (BlockTableRecord)((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace].Obj;
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A Civil object of the drawing: an AutoCAD entity with a name.</summary>
    public abstract partial class Entity : AcEntity
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>Horizontal alignment: a chain of lines and arcs, stationed from StartingStation along its length.</summary>
    public sealed partial class Alignment : Entity
    {
        private List<(double X, double Y, double Bulge)> _vertices = new List<(double, double, double)>();

        internal Alignment(string name, IEnumerable<StandInSeg> segs)
        {
            Name = name;
            foreach (var s in segs) _vertices.Add((s.Start.X, s.Start.Y, StandInCurveMath.BulgeOf(s)));
            var last = segs.Last().End;
            _vertices.Add((last.X, last.Y, 0));
        }

        public double StartingStation { get; internal set; }
        public double Length => StandInSegs.Sum(s => s.Length);
        public double EndingStation => StartingStation + Length;

        internal override List<StandInSeg> StandInSegs
        {
            get
            {
                var segs = new List<StandInSeg>();
                for (int i = 0; i + 1 < _vertices.Count; i++)
                    segs.Add(StandInCurveMath.FromBulge(new Point3d(_vertices[i].X, _vertices[i].Y, 0), new Point3d(_vertices[i + 1].X, _vertices[i + 1].Y, 0), _vertices[i].Bulge));
                return segs;
            }
        }

        /// <summary>The point at a station, moved by offset to the right of the direction of travel (left if negative).</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            double dist = station - StartingStation;
            if (dist < -1e-6 || dist > Length + 1e-6) throw new AcRuntimeException(ErrorStatus.OutOfRange, $"Station {station} is outside {StartingStation}..{EndingStation}.");
            var segs = StandInSegs;
            int i = 0;
            while (i < segs.Count - 1 && dist > segs[i].Length) { dist -= segs[i].Length; i++; }
            double t = segs[i].Length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, dist / segs[i].Length));
            var p = segs[i].At(t);
            var dir = segs[i].Derivative(t).GetNormal();
            easting = p.X + dir.Y * offset;
            northing = p.Y - dir.X * offset;
        }

        /// <summary>Station and offset (right positive) of the nearest point of the alignment.</summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var segs = StandInSegs;
            var p = new Point3d(easting, northing, 0);
            double bestD = double.MaxValue, along = 0, before = 0;
            int best = 0; double bestT = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                double t = segs[i].ClosestT(p, false);
                double d = segs[i].At(t).DistanceTo(p);
                if (d < bestD - 1e-12) { bestD = d; best = i; bestT = t; along = before + t * segs[i].Length; }
                before += segs[i].Length;
            }
            var foot = segs[best].At(bestT);
            var dir = segs[best].Derivative(bestT).GetNormal();
            station = StartingStation + along;
            offset = (p.X - foot.X) * dir.Y - (p.Y - foot.Y) * dir.X;
        }

        public ObjectIdCollection GetProfileIds()
        {
            var ids = new ObjectIdCollection();
            foreach (var o in Database.AllObjects())
                if (o is Profile p && !p.IsErased && p.AlignmentId == ObjectId) ids.Add(p.ObjectId);
            return ids;
        }

        /// <summary>A new, empty alignment in model space; siteId must be null or a site.</summary>
        public static ObjectId Create(ApplicationServices.CivilDocument document, string alignmentName, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            var db = document.Database;
            if (document.GetAlignmentIds().Cast<ObjectId>().Any(id => string.Equals(((Alignment)id.Obj).Name, alignmentName, StringComparison.OrdinalIgnoreCase)))
                throw new AcRuntimeException(ErrorStatus.DuplicateRecordName, "An alignment named '" + alignmentName + "' already exists.");
            if (!siteId.IsNull && !(siteId.Obj is Site)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "siteId is not a site.");
            // The new alignment gets no style, label set or site here: styleId and labelSetId are
            // ignored and siteId is only checked, whereas Civil 3D gives the alignment that style
            // and label set and places it in the given site.
            var alignment = new Alignment(alignmentName);
            if (!layerId.IsNull) alignment.LayerId = layerId;
            return ApplicationServices.CivilDocument.ModelSpace(db).AppendEntity(alignment);
        }

        public override void TransformBy(Matrix3d transform) =>
            _vertices = _vertices.Select(v => { var p = new Point3d(v.X, v.Y, 0).TransformBy(transform); return (p.X, p.Y, transform.IsMirroring ? -v.Bulge : v.Bulge); }).ToList();
    }

    /// <summary>Vertical profile of an alignment: PVIs (station, elevation) in station order.</summary>
    public sealed partial class Profile : Entity
    {
        internal List<(double Station, double Elevation)> Points = new List<(double, double)>();
        internal Profile(string name, ObjectId alignmentId) { Name = name; AlignmentId = alignmentId; }
        public ObjectId AlignmentId { get; }
        public ProfilePVICollection PVIs => new ProfilePVICollection(this);
        public override Extents3d GeometricExtents => throw new AcRuntimeException(ErrorStatus.InvalidExtents);
    }

    public sealed partial class ProfilePVICollection : IEnumerable
    {
        private readonly Profile _profile;
        internal ProfilePVICollection(Profile profile) { _profile = profile; }
        public int Count => _profile.Points.Count;
        public ProfilePVI this[int index] => index >= 0 && index < Count ? new ProfilePVI(_profile, index) : throw new AcRuntimeException(ErrorStatus.OutOfRange);
        public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return new ProfilePVI(_profile, i); }
    }

    /// <summary>One PVI of its profile; setting Elevation changes the profile.</summary>
    public sealed partial class ProfilePVI
    {
        private readonly Profile _profile;
        private readonly int _index;
        internal ProfilePVI(Profile profile, int index) { _profile = profile; _index = index; }
        public double RawStation => _profile.Points[_index].Station;
        /// <summary>
        /// Station always equals RawStation in this stub, which applies no station equations; in
        /// Civil 3D, Station is the raw station adjusted by the alignment's station equations.
        /// </summary>
        public double Station => RawStation;
        public double Elevation
        {
            get => _profile.Points[_index].Elevation;
            set => _profile.Points[_index] = (RawStation, value);
        }
    }
}
