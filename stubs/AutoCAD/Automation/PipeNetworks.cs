// Stand-in for the Civil 3D .NET API (gravity and pressure pipe networks, parts lists): not the real
// product. A network holds its pipes and structures (entities of model space); a pipe runs between
// its start and end points (inverts at its ends), a structure stands at its position with rim and
// sump elevations. A new pipe end that lies within a structure's footprint (plan) is connected to
// it; a new pressure pipe end that meets a free end of another pipe of its network is joined to it.
// Slopes are in percent (rise over plan length x 100). Parts shown in a profile view are kept as a
// list of views. The drawing's parts list set starts with one list "Standard" holding the families
// "Concrete Pipe" (sizes 300/450/600 mm) and "Round Manhole" (1200 mm). The drawing extents are
// those of its model space entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        public ObjectIdCollection GetPipeNetworkIds() => ModelSpaceIds<Network>();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum DomainType { Pipe = 1, Structure = 2 }

    public static partial class CivilDocumentPressurePipesExtension
    {
        public static ObjectIdCollection GetPressurePipeNetworkIds(ApplicationServices.CivilDocument document)
        {
            var ids = new ObjectIdCollection();
            foreach (var e in ApplicationServices.CivilDocument.ModelSpace(document.Database).Entities) if (e is PressurePipeNetwork) ids.Add(e.ObjectId);
            return ids;
        }
    }

    /// <summary>A gravity network: its pipes and structures are the model space parts naming it.</summary>
    public sealed partial class Network : Entity
    {
        /// <summary>A new, empty gravity network of that name in model space (names are unique among networks).</summary>
        public static ObjectId Create(Database database, string networkName) => AddNamed(database, new Network { Name = networkName });

        /// <summary>Appends a new gravity or pressure network to model space unless its name is blank or taken.</summary>
        internal static ObjectId AddNamed(Database database, Entity network)
        {
            if (string.IsNullOrWhiteSpace(network.Name)) throw new ArgumentException("A network name is required.");
            var ms = ApplicationServices.CivilDocument.ModelSpace(database);
            if (ms.Entities.Any(e => (e is Network || e is PressurePipeNetwork) && string.Equals(((Entity)e).Name, network.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A network named '" + network.Name + "' already exists.");
            return ms.AppendEntity(network);
        }

        private IEnumerable<Part> Parts => ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<Part>().Where(p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetPipeIds() => new ObjectIdCollection(Parts.OfType<Pipe>().Select(p => p.ObjectId).ToArray());
        public ObjectIdCollection GetStructureIds() => new ObjectIdCollection(Parts.OfType<Structure>().Select(p => p.ObjectId).ToArray());

        /// <summary>A straight pipe of the family and size along the line (its ends are the inverts).</summary>
        public void AddLinePipe(ObjectId partFamilyId, ObjectId partSizeId, LineSegment3d line, ref ObjectId newPipeId, bool applyRules)
        {
            var size = Size(partFamilyId, partSizeId, DomainType.Pipe);
            var pipe = new Pipe { NetworkId = ObjectId, FamilyId = partFamilyId, SizeId = partSizeId, StartPoint = line.StartPoint, EndPoint = line.EndPoint, InnerDiameterOrWidth = size.Diameter, Layer = Layer };
            pipe.Name = "Pipe - (" + (GetPipeIds().Count + 1) + ")";
            pipe.StartStructureId = StructureAt(line.StartPoint);
            pipe.EndStructureId = StructureAt(line.EndPoint);
            newPipeId = ApplicationServices.CivilDocument.ModelSpace(Database).AppendEntity(pipe);
        }

        /// <summary>The structure of this network whose footprint (plan) holds the point, or Null.</summary>
        private ObjectId StructureAt(Point3d p) =>
            Parts.OfType<Structure>().Where(s => new Point2d(s.Position.X, s.Position.Y).GetDistanceTo(new Point2d(p.X, p.Y)) <= Math.Max(s.InnerDiameterOrWidth / 2, 1e-6))
                 .Select(s => s.ObjectId).FirstOrDefault();

        /// <summary>A structure of the family and size at the location; its rim is at the location's Z.</summary>
        public void AddStructure(ObjectId partFamilyId, ObjectId partSizeId, Point3d location, double rotation, ref ObjectId newStructureId, bool applyRules)
        {
            var size = Size(partFamilyId, partSizeId, DomainType.Structure);
            var s = new Structure { NetworkId = ObjectId, FamilyId = partFamilyId, SizeId = partSizeId, Position = location, Rotation = rotation, RimElevation = location.Z, SumpElevation = location.Z - 2.0, InnerDiameterOrWidth = size.Diameter, Layer = Layer };
            s.Name = "Structure - (" + (GetStructureIds().Count + 1) + ")";
            newStructureId = ApplicationServices.CivilDocument.ModelSpace(Database).AppendEntity(s);
        }

        private static PartSize Size(ObjectId familyId, ObjectId sizeId, DomainType domain)
        {
            if (!(familyId.Obj is PartFamily f) || f.Domain != domain) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a " + domain + " part family.");
            if (!(sizeId.Obj is PartSize s) || s.FamilyId != familyId) throw new AcRuntimeException(ErrorStatus.InvalidInput, "The size is not one of the family's.");
            return s;
        }

        public override Extents3d GeometricExtents => Extents3d.Of(Parts.SelectMany(p => new[] { p.GeometricExtents.MinPoint, p.GeometricExtents.MaxPoint }).DefaultIfEmpty(Point3d.Origin));
        public override void TransformBy(Matrix3d transform) { }
    }

    /// <summary>A part of a gravity network, made from a family and a size of the parts list.</summary>
    public abstract partial class Part : Entity
    {
        public ObjectId NetworkId { get; internal set; }
        internal ObjectId FamilyId, SizeId;
        public string NetworkName => (NetworkId.Obj as Network)?.Name ?? "";
        public string PartFamilyName => (FamilyId.Obj as PartFamily)?.Name ?? "";
        public string PartSizeName => (SizeId.Obj as PartSize)?.Name ?? "";
        public double InnerDiameterOrWidth { get; internal set; }

        internal List<ObjectId> ProfileViews = new List<ObjectId>();
        /// <summary>Shows the part in the profile view (kept as a list of views).</summary>
        public void AddToProfileView(ObjectId profileViewId)
        {
            if (!(profileViewId.Obj is ProfileView)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a profile view.");
            Database?.TransactionManager.Touch(this);
            if (!ProfileViews.Contains(profileViewId)) ProfileViews.Add(profileViewId);
        }
        public ObjectIdCollection GetProfileViewsDisplayingMe() => new ObjectIdCollection(ProfileViews.Where(v => !v.IsErased).ToArray());
    }

    public sealed partial class Pipe : Part
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public ObjectId StartStructureId { get; set; }
        public ObjectId EndStructureId { get; set; }
        public double Length2D => new Point2d(StartPoint.X, StartPoint.Y).GetDistanceTo(new Point2d(EndPoint.X, EndPoint.Y));
        /// <summary>Rise from start to end over the plan length, as a ratio (negative when the pipe falls towards its end).</summary>
        public double Slope => Length2D > 1e-12 ? (EndPoint.Z - StartPoint.Z) / Length2D : 0;

        /// <summary>Keeps the start invert and moves the end invert to the slope (a ratio).</summary>
        public void SetSlopeHoldStart(double slope) { Database?.TransactionManager.Touch(this); EndPoint = new Point3d(EndPoint.X, EndPoint.Y, StartPoint.Z + slope * Length2D); }
        /// <summary>Keeps the end invert and moves the start invert to the slope (a ratio).</summary>
        public void SetSlopeHoldEnd(double slope) { Database?.TransactionManager.Touch(this); StartPoint = new Point3d(StartPoint.X, StartPoint.Y, EndPoint.Z - slope * Length2D); }

        public override Extents3d GeometricExtents => Extents3d.Of(new[] { StartPoint, EndPoint });
        public override void TransformBy(Matrix3d transform) { StartPoint = StartPoint.TransformBy(transform); EndPoint = EndPoint.TransformBy(transform); }
    }

    public sealed partial class Structure : Part
    {
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public double RimElevation { get; set; }
        public double SumpElevation { get; set; }
        public double Northing => Position.Y;
        public double Easting => Position.X;
        public override Extents3d GeometricExtents => new Extents3d(new Point3d(Position.X - InnerDiameterOrWidth / 2, Position.Y - InnerDiameterOrWidth / 2, SumpElevation), new Point3d(Position.X + InnerDiameterOrWidth / 2, Position.Y + InnerDiameterOrWidth / 2, RimElevation));
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }

    /// <summary>A pressure network: its pipes, fittings and appurtenances name it.</summary>
    public sealed partial class PressurePipeNetwork : Entity
    {
        /// <summary>A new, empty pressure network of that name in model space (names are unique among networks).</summary>
        public static ObjectId Create(Database database, string networkName) => Network.AddNamed(database, new PressurePipeNetwork { Name = networkName });

        /// <summary>A straight pressure pipe along the line; each end that meets a free end of another
        /// pipe of the network (within 1 mm) is joined to it.</summary>
        public ObjectId AddLinePipe(LineSegment3d line)
        {
            var pipe = new PressurePipe { NetworkId = ObjectId, StartPoint = line.StartPoint, EndPoint = line.EndPoint, Layer = Layer };
            pipe.Name = "Pressure Pipe - (" + (GetPipeIds().Count + 1) + ")";
            var others = ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<PressurePipe>().Where(p => p.NetworkId == ObjectId).ToList();
            var id = ApplicationServices.CivilDocument.ModelSpace(Database).AppendEntity(pipe);
            pipe.StartConnection = Join(others, id, line.StartPoint);
            pipe.EndConnection = Join(others, id, line.EndPoint);
            return id;
        }

        private PressurePartConnection Join(List<PressurePipe> others, ObjectId newId, Point3d p)
        {
            foreach (var o in others)
            {
                bool atStart = o.StartPoint.DistanceTo(p) <= 1e-3 && o.StartConnection.Open;
                bool atEnd = !atStart && o.EndPoint.DistanceTo(p) <= 1e-3 && o.EndConnection.Open;
                if (!atStart && !atEnd) continue;
                Database.TransactionManager.Touch(o);
                if (atStart) o.StartConnection = new PressurePartConnection { ConnectedId = newId };
                else o.EndConnection = new PressurePartConnection { ConnectedId = newId };
                return new PressurePartConnection { ConnectedId = o.ObjectId };
            }
            return new PressurePartConnection();
        }

        public ObjectIdCollection GetPipeIds() => new ObjectIdCollection(ApplicationServices.CivilDocument.ModelSpace(Database).Entities.OfType<PressurePipe>().Where(p => p.NetworkId == ObjectId).Select(p => p.ObjectId).ToArray());
        public override Extents3d GeometricExtents => throw new AcRuntimeException(ErrorStatus.InvalidExtents);
        public override void TransformBy(Matrix3d transform) { }
    }

    public abstract partial class PressurePart : Entity
    {
        internal List<ObjectId> ProfileViews = new List<ObjectId>();
        public ObjectId NetworkId { get; internal set; }
        public string NetworkName => (NetworkId.Obj as PressurePipeNetwork)?.Name ?? "";
        public virtual Point3d Position { get; set; }
        /// <summary>Shows the part in the profile view (kept as a list of views).</summary>
        public void AddToProfileView(ObjectId profileViewId)
        {
            if (!(profileViewId.Obj is ProfileView)) throw new AcRuntimeException(ErrorStatus.InvalidInput, "Not a profile view.");
            Database?.TransactionManager.Touch(this);
            if (!ProfileViews.Contains(profileViewId)) ProfileViews.Add(profileViewId);
        }
        public ObjectIdCollection GetProfileViewsDisplayingMe() => new ObjectIdCollection(ProfileViews.Where(v => !v.IsErased).ToArray());
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }

    public sealed partial class PressurePipe : PressurePart
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public PressurePartConnection StartConnection { get; internal set; } = new PressurePartConnection();
        public PressurePartConnection EndConnection { get; internal set; } = new PressurePartConnection();
        /// <summary>A ratio, as the gravity pipe's.</summary>
        public double Slope { get { double l = new Point2d(StartPoint.X, StartPoint.Y).GetDistanceTo(new Point2d(EndPoint.X, EndPoint.Y)); return l > 1e-12 ? (EndPoint.Z - StartPoint.Z) / l : 0; } }
        public override Point3d Position { get => new Point3d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2, (StartPoint.Z + EndPoint.Z) / 2); set { var d = value - Position; StartPoint += d; EndPoint += d; } }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { StartPoint, EndPoint });
    }

    public sealed partial class PressureFitting : PressurePart { }
    public sealed partial class PressureAppurtenance : PressurePart { }

    /// <summary>An end of a pressure part: open, or joined to another part.</summary>
    public sealed partial class PressurePartConnection
    {
        public ObjectId ConnectedId { get; internal set; }
        public bool Open => ConnectedId.IsNull;
    }

    /// <summary>The parts lists of the drawing.</summary>
    public sealed partial class PartsListSet : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _lists = new List<ObjectId>();
        internal PartsListSet(Database db)
        {
            var list = new PartsList { Name = "Standard" };
            _lists.Add(db.RegisterKept(list, ObjectId.Null));
            list.AddFamily(db, "Concrete Pipe", DomainType.Pipe, new[] { ("300 mm", 0.3), ("450 mm", 0.45), ("600 mm", 0.6) });
            list.AddFamily(db, "Round Manhole", DomainType.Structure, new[] { ("1200 mm", 1.2) });
        }
        public int Count => _lists.Count;
        public IEnumerator<ObjectId> GetEnumerator() => _lists.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class PartsList : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        private readonly List<ObjectId> _families = new List<ObjectId>();
        public string Name { get; set; } = "";
        public int Count => _families.Count;
        public ObjectId this[int index] => _families[index];
        public ObjectId this[string familyName] => _families.FirstOrDefault(f => string.Equals(((PartFamily)f.Obj).Name, familyName, StringComparison.OrdinalIgnoreCase)) is var id && !id.IsNull ? id : throw new ArgumentException("No part family '" + familyName + "'.");
        internal void AddFamily(Database db, string name, DomainType domain, IEnumerable<(string Name, double Diameter)> sizes)
        {
            var family = new PartFamily { Name = name, Domain = domain };
            var id = db.RegisterKept(family, ObjectId);
            _families.Add(id);
            foreach (var s in sizes) family.Sizes.Add(db.RegisterKept(new PartSize { Name = s.Name, Diameter = s.Diameter, FamilyId = id }, id));
        }
    }

    public sealed partial class PartFamily : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        internal List<ObjectId> Sizes = new List<ObjectId>();
        public string Name { get; set; } = "";
        public DomainType Domain { get; internal set; }
        public int SizeCount => Sizes.Count;
        public ObjectId this[int index] => Sizes[index];
        public ObjectId this[string sizeName] => Sizes.FirstOrDefault(s => string.Equals(((PartSize)s.Obj).Name, sizeName, StringComparison.OrdinalIgnoreCase)) is var id && !id.IsNull ? id : throw new ArgumentException("No size '" + sizeName + "'.");
    }

    public sealed partial class PartSize : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        public string Name { get; set; } = "";
        internal ObjectId FamilyId;
        internal double Diameter;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>The lower corner of the model space entities' extents ((1e20,1e20,1e20) in an empty drawing).</summary>
        public Point3d Extmin => ModelExtents()?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);
        /// <summary>The upper corner of the model space entities' extents ((-1e20,-1e20,-1e20) in an empty drawing).</summary>
        public Point3d Extmax => ModelExtents()?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);

        private Extents3d? ModelExtents()
        {
            var pts = new List<Point3d>();
            foreach (var e in Civil.ApplicationServices.CivilDocument.ModelSpace(this).Entities)
            {
                try { var x = e.GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); }
                catch (AcRuntimeException) { }
            }
            return pts.Count == 0 ? (Extents3d?)null : Extents3d.Of(pts);
        }
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public sealed partial class StylesRoot
    {
        public PartsListSet PartsListSet => Get("PartsListSet", d => new PartsListSet(d));
    }
}
