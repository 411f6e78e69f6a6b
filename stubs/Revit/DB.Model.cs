// Stand-in for the Revit API (RevitAPI.dll: Autodesk.Revit.DB model elements, .Structure, .Architecture,
// .Mechanical, .Plumbing, .Electrical, Autodesk.Revit.Creation): not the real product.
// Levels, grids, walls, families, instances, dimensions, tags and MEP curves kept in the document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        private double _elevation;
        internal Level() { CategoryValue = BuiltInCategory.OST_Levels; }

        public double Elevation { get => _elevation; set { Document?.RequireTransaction(); _elevation = value; } }

        /// <summary>Level names are unique.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.All<Level>().Any(l => l != this && string.Equals(l.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The name \"" + value + "\" is already in use by another level.");
                base.Name = value;
            }
        }

        /// <summary>A new level at the elevation, named "Level n" with the next free n.</summary>
        public static Level Create(Document document, double elevation)
        {
            var level = document.Add(new Level { _elevation = elevation });
            int n = 1;
            while (document.All<Level>().Any(l => l.Name == "Level " + n)) n++;
            level.Name = "Level " + n;
            return level;
        }

        private static readonly ParamSpec ElevationSpec = new ParamSpec("Elevation", StorageType.Double, false, null, GroupTypeId.Constraints);
        internal override IEnumerable<ParamSpec> ParamSpecs() => base.ParamSpecs().Concat(new[] { ElevationSpec });
        internal override object? ReadParam(ParamSpec spec) => spec == ElevationSpec ? _elevation : base.ReadParam(spec);
        internal override bool WriteParam(ParamSpec spec, object value) { if (spec != ElevationSpec) return base.WriteParam(spec, value); _elevation = (double)value; return true; }
        internal override XYZ ReferencePoint() => new XYZ(0, 0, _elevation);
        internal override void ApplyTransform(Transform t) => _elevation = t.OfPoint(new XYZ(0, 0, _elevation)).Z;
    }

    public class Grid : Element
    {
        internal Grid() { CategoryValue = BuiltInCategory.OST_Grids; }
        public Curve Curve { get; private set; } = null!;

        /// <summary>Grid names are unique.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.All<Grid>().Any(g => g != this && string.Equals(g.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The name \"" + value + "\" is already in use by another grid.");
                base.Name = value;
            }
        }

        /// <summary>A new grid on the line, named with the next free number.</summary>
        public static Grid Create(Document document, Line line)
        {
            var grid = document.Add(new Grid { Curve = line });
            int n = 1;
            while (document.All<Grid>().Any(g => g.Name == n.ToString())) n++;
            grid.Name = n.ToString();
            return grid;
        }

        internal override BoundingBoxXYZ? ComputeBox() => BoundingBoxXYZ.Of(Curve.GetEndPoint(0), Curve.GetEndPoint(1));
        internal override IEnumerable<GeometryObject> BuildGeometry(Options options) { yield return Curve.WithReference(options.ComputeReferences ? new Reference(this) { Curve = Curve } : null); }
        internal override XYZ ReferencePoint() => Curve.GetEndPoint(0);
        internal override void ApplyTransform(Transform t) => Curve = Curve.CreateTransformed(t);
    }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public class WallType : ElementType
    {
        public WallKind Kind { get; internal set; }
        public double Width { get; internal set; } = 0.5;
    }

    public class Wall : Element
    {
        internal Wall() { CategoryValue = BuiltInCategory.OST_Walls; }
        /// <summary>
        /// Wall type is read-only in this stub, while in Revit `Wall.WallType` can also be set to
        /// change the wall to another type.
        /// </summary>
        public WallType WallType => (WallType)Document.GetElement(TypeId)!;
        internal double Height { get; set; }
        internal double BaseOffset { get; set; }
        private Curve Curve => ((LocationCurve)Location!).Curve;

        /// <summary>
        /// The `flip` and `structural` arguments are never stored in this stub. In Revit they flip
        /// the wall's orientation and make it a structural wall.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(document.GetElement(wallTypeId) is WallType)) throw new ArgumentException("Not a wall type: " + wallTypeId);
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("Not a level: " + levelId);
            if (height <= 0) throw new ArgumentException("The wall height must be positive.");
            return document.Add(new Wall { TypeId = wallTypeId, LevelId = levelId, Height = height, BaseOffset = offset, Location = new LocationCurve(curve) });
        }

        private double BaseZ => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + BaseOffset;

        internal override BoundingBoxXYZ? ComputeBox()
        {
            var a = Curve.GetEndPoint(0); var b = Curve.GetEndPoint(1);
            return BoundingBoxXYZ.Of(new XYZ(a.X, a.Y, BaseZ), new XYZ(b.X, b.Y, BaseZ + Height));
        }

        internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            foreach (var g in base.BuildGeometry(options)) yield return g;
            yield return new Solid(Curve.Length * Height * WallType.Width);
        }

        private static readonly ParamSpec HeightSpec = new ParamSpec("Unconnected Height", StorageType.Double, false, null, GroupTypeId.Constraints);
        internal override IEnumerable<ParamSpec> ParamSpecs() => base.ParamSpecs().Concat(new[] { HeightSpec, ParamSpec.Length });
        internal override object? ReadParam(ParamSpec spec) => spec == HeightSpec ? Height : spec == ParamSpec.Length ? Curve.Length : base.ReadParam(spec);

        internal override bool WriteParam(ParamSpec spec, object value)
        {
            if (spec != HeightSpec) return base.WriteParam(spec, value);
            if ((double)value <= 0) return false;
            Height = (double)value;
            return true;
        }
    }

    public class WallFoundationType : ElementType { }

    public class WallFoundation : Element
    {
        internal WallFoundation() { CategoryValue = BuiltInCategory.OST_StructuralFoundation; }
        public ElementId WallId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>A foundation along the wall's base; a wall takes one.</summary>
        public static WallFoundation Create(Document document, ElementId wallFoundationTypeId, ElementId wallId)
        {
            if (!(document.GetElement(wallFoundationTypeId) is WallFoundationType)) throw new ArgumentException("Not a wall foundation type: " + wallFoundationTypeId);
            var wall = document.GetElement(wallId) as Wall ?? throw new ArgumentException("Not a wall: " + wallId);
            if (document.All<WallFoundation>().Any(f => f.WallId == wallId)) throw new InvalidOperationException("The wall " + wallId + " already has a foundation.");
            return document.Add(new WallFoundation { TypeId = wallFoundationTypeId, WallId = wallId, LevelId = wall.LevelId, Location = wall.Location });
        }

        internal override IEnumerable<ElementId> DependsOn() { yield return WallId; }
    }

    public class Family : Element
    {
        internal readonly List<ElementId> SymbolIds = new List<ElementId>();
        /// <summary>The family's category; the family element itself has none, so it is no instance of it.</summary>
        public Category? FamilyCategory => Document.Settings.Categories.Find(FamilyCategoryValue);
        internal BuiltInCategory FamilyCategoryValue { get; set; } = BuiltInCategory.INVALID;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
    }

    public class FamilySymbol : ElementType
    {
        private bool _active;
        public Family Family => (Family)Document.GetElement(FamilyId)!;
        internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;
        public override string FamilyName => Document?.GetElement(FamilyId)?.Name ?? base.FamilyName;
        /// <summary>Width (along the hand), depth (along the facing) and height of an instance.</summary>
        internal XYZ Size { get; set; } = new XYZ(1, 1, 1);
        public bool IsActive => _active;
        public void Activate() { Document.RequireTransaction(); _active = true; }
    }

    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top, NotAReference, StrongReference, WeakReference }

    public class FamilyInstance : Element
    {
        internal FamilyInstance() { }

        internal FamilyInstance(FamilySymbol symbol, XYZ point)
        {
            if (!symbol.IsActive && !symbol.Document.Loading && symbol.CategoryValue != BuiltInCategory.OST_TitleBlocks)
                throw new InvalidOperationException("The family symbol " + symbol.Name + " is not active.");
            TypeId = symbol.Id;
            CategoryValue = symbol.CategoryValue;
            Location = new LocationPoint(point);
        }

        public FamilySymbol? Symbol => Document?.GetElement(TypeId) as FamilySymbol;
        public override string Name { get => Symbol?.Name ?? base.Name; set => base.Name = value; }
        public Element? Host => Document?.GetElement(HostId);
        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; internal set; } = XYZ.BasisX;
        public StructuralType StructuralType { get; internal set; }

        /// <summary>The references through the instance's sides, computed from its symbol's size.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            if (!(Location is LocationPoint lp)) return new List<Reference>();
            var size = Symbol?.Size ?? new XYZ(1, 1, 1);
            XYZ hand = HandOrientation * (size.X / 2), facing = FacingOrientation * (size.Y / 2), up = XYZ.BasisZ * size.Z;
            XYZ? point = referenceType switch
            {
                FamilyInstanceReferenceType.Left => lp.Point - hand,
                FamilyInstanceReferenceType.Right => lp.Point + hand,
                FamilyInstanceReferenceType.Front => lp.Point + facing,
                FamilyInstanceReferenceType.Back => lp.Point - facing,
                FamilyInstanceReferenceType.CenterLeftRight or FamilyInstanceReferenceType.CenterFrontBack or FamilyInstanceReferenceType.Bottom => lp.Point,
                FamilyInstanceReferenceType.CenterElevation => lp.Point + up / 2,
                FamilyInstanceReferenceType.Top => lp.Point + up,
                _ => null
            };
            return point == null ? new List<Reference>() : new List<Reference> { new Reference(this) { Point = point } };
        }

        internal override BoundingBoxXYZ? ComputeBox()
        {
            if (!(Location is LocationPoint lp)) return base.ComputeBox();
            var size = Symbol?.Size ?? new XYZ(1, 1, 1);
            XYZ hand = HandOrientation * (size.X / 2), facing = FacingOrientation * (size.Y / 2), up = XYZ.BasisZ * size.Z;
            var corners = new[] { -1, 1 }.SelectMany(a => new[] { -1, 1 }.SelectMany(b => new[] { 0, 1 }.Select(c => lp.Point + hand * a + facing * b + up * c))).ToArray();
            return BoundingBoxXYZ.Of(corners);
        }

        internal override void ApplyTransform(Transform t)
        {
            base.ApplyTransform(t);
            FacingOrientation = t.OfVector(FacingOrientation);
            HandOrientation = t.OfVector(HandOrientation);
        }

        private static readonly ParamSpec TopLevel = new ParamSpec("Top Level", StorageType.ElementId, false, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, GroupTypeId.Constraints);

        internal override IEnumerable<ParamSpec> ParamSpecs()
            => CategoryValue == BuiltInCategory.OST_StructuralColumns ? base.ParamSpecs().Concat(new[] { TopLevel }) : base.ParamSpecs();

        internal override IEnumerable<ElementId> DependsOn() { yield return HostId; }
    }

    public class Mullion : FamilyInstance { }
    public class Panel : FamilyInstance { }

    // ── Annotation ──────────────────────────────────────────────────────────

    public enum DimensionStyleType { Linear, Angular }

    public class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; internal set; }
    }

    /// <summary>A dimension measures the span of its references along its line.</summary>
    public class Dimension : Element
    {
        internal Dimension() { CategoryValue = BuiltInCategory.OST_Dimensions; }
        internal Line? Line { get; set; }
        internal List<Reference> Refs = new List<Reference>();
        public ReferenceArray References { get { var a = new ReferenceArray(); a.Items.AddRange(Refs); return a; } }
        public DimensionType? DimensionType => Document.GetElement(TypeId) as DimensionType;
        public virtual int NumberOfSegments => Refs.Count - 1;

        public virtual double? Value
        {
            get
            {
                // With three or more references this stub returns the whole span from the lowest
                // to the highest reference along the line. In Revit a dimension with more than one
                // segment has a null `Value`, and the lengths are read per segment.
                if (Line == null || Refs.Count < 2) return null;
                var along = Refs.Select(r => r.Position.DotProduct(Line.Direction)).ToList();
                return along.Max() - along.Min();
            }
        }

        internal override BoundingBoxXYZ? ComputeBox() => Line == null ? null : BoundingBoxXYZ.Of(Line.GetEndPoint(0), Line.GetEndPoint(1));

        internal override void ApplyTransform(Transform t)
        {
            if (Line != null) Line = (Line)Line.CreateTransformed(t);
            Refs = Refs.Select(r => new Reference(r.Element) { Point = r.Point == null ? null : t.OfPoint(r.Point), Curve = r.Curve?.CreateTransformed(t) }).ToList();
        }

        internal override void RemapCopied(IDictionary<long, long> map, ElementId? newOwnerView)
        {
            base.RemapCopied(map, newOwnerView);
            Refs = Refs.Select(r => map.TryGetValue(r.ElementId.Value, out long id) ? new Reference(Document.GetElement(new ElementId(id))!) { Point = r.Point, Curve = r.Curve } : r).ToList();
        }

        internal override IEnumerable<ElementId> DependsOn() => Refs.Select(r => r.ElementId);

        internal static T Place<T>(Document document, View view, T dimension, IEnumerable<Reference> references) where T : Dimension
        {
            if (view == null || view.ViewType == ViewType.ThreeD || !view.ShowsModel && !(view is ViewDrafting)) throw new ArgumentException("Dimensions need a 2D view that shows the model.");
            dimension.Refs = references.ToList();
            if (dimension.Refs.Any(r => document.GetElement(r.ElementId) == null)) throw new ArgumentException("A reference points to an element that does not exist.");
            dimension.OwnerViewId = view.Id;
            dimension.TypeId = document.All<DimensionType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            return document.Add(dimension);
        }
    }

    public class SpotDimension : Dimension
    {
        internal XYZ Origin { get; set; } = XYZ.Zero;
        public override int NumberOfSegments => 0;
        /// <summary>A spot elevation reads the height of its point.</summary>
        public override double? Value => Origin.Z;
        internal override void ApplyTransform(Transform t) { base.ApplyTransform(t); Origin = t.OfPoint(Origin); }
    }

    public class AngularDimension : Dimension
    {
        internal Arc? Arc { get; set; }
        public override int NumberOfSegments => 0;
        /// <summary>The angle of its arc, in radians.</summary>
        public override double? Value => Arc?.Angle;

        public static AngularDimension Create(Document document, View view, Arc arc, IList<Reference> references, DimensionType dimensionStyle)
        {
            if (references.Count != 2) throw new ArgumentException("An angular dimension takes two references.");
            if (dimensionStyle.StyleType != DimensionStyleType.Angular) throw new ArgumentException("The dimension type is not an angular style.");
            var dimension = Place(document, view, new AngularDimension { Arc = arc }, references);
            dimension.TypeId = dimensionStyle.Id;
            return dimension;
        }
    }

    public class RadialDimension : Dimension
    {
        public override int NumberOfSegments => 0;
        /// <summary>The radius of the referenced arc; null when the reference is not to an arc.</summary>
        public override double? Value => (Refs.FirstOrDefault()?.Curve as Arc)?.Radius;
        internal bool ShowCenterMark { get; set; }

        public static RadialDimension Create(Document document, View view, Reference arcReference, bool showCenterMark)
            => Place(document, view, new RadialDimension { ShowCenterMark = showCenterMark }, new[] { arcReference });
    }

    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public class IndependentTag : Element
    {
        private ElementId _tagged = ElementId.InvalidElementId;
        private XYZ? _leaderEnd, _leaderElbow;
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }

        /// <summary>A tag of the referenced element in the view, in the "&lt;category&gt;Tags" category.</summary>
        public static IndependentTag Create(Document document, ElementId ownerViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ tagHeadPosition)
        {
            var view = document.GetElement(ownerViewId) as View ?? throw new ArgumentException("Not a view: " + ownerViewId);
            var tagged = document.GetElement(referenceToTag.ElementId) ?? throw new ArgumentException("The element to tag does not exist.");
            if (!view.ShowsModel || view.ViewType == ViewType.ThreeD) throw new ArgumentException("Tags need a 2D view that shows the model.");
            if (tagged.Category == null) throw new ArgumentException("The element has no category to tag by.");
            // The `tagMode` argument is never read in this stub, so a multicategory or material
            // mode still gives a tag by the element's own category. In Revit the mode decides
            // which kind of tag is made.
            var category = Enum.TryParse("OST_" + tagged.Category.Name.TrimEnd('s') + "Tags", out BuiltInCategory c) ? c : BuiltInCategory.OST_GenericModelTags;
            return document.Add(new IndependentTag { _tagged = tagged.Id, OwnerViewId = ownerViewId, HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = tagHeadPosition, CategoryValue = category });
        }

        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId> { _tagged };
        private Element Tagged => Document.GetElement(_tagged) ?? throw new InvalidOperationException("The tagged element is gone.");

        public XYZ GetLeaderEnd(Reference reference) => Leader(reference) ?? _leaderEnd ?? Tagged.ReferencePoint();
        public XYZ GetLeaderElbow(Reference reference) => Leader(reference) ?? _leaderElbow ?? (TagHeadPosition + GetLeaderEnd(reference)) / 2;
        public void SetLeaderEnd(Reference reference, XYZ point) { Leader(reference); _leaderEnd = point; }
        public void SetLeaderElbow(Reference reference, XYZ point) { Leader(reference); _leaderElbow = point; }

        private XYZ? Leader(Reference reference)
        {
            if (!HasLeader) throw new InvalidOperationException("The tag has no leader.");
            if (reference.ElementId != _tagged) throw new ArgumentException("The reference is not to the tagged element.");
            return null;
        }

        internal override BoundingBoxXYZ? ComputeBox() => BoundingBoxXYZ.Around(TagHeadPosition, 0.25, 0.1, 0, 0);
        internal override XYZ ReferencePoint() => TagHeadPosition;

        internal override void ApplyTransform(Transform t)
        {
            TagHeadPosition = t.OfPoint(TagHeadPosition);
            if (_leaderEnd != null) _leaderEnd = t.OfPoint(_leaderEnd);
            if (_leaderElbow != null) _leaderElbow = t.OfPoint(_leaderElbow);
        }

        internal override void RemapCopied(IDictionary<long, long> map, ElementId? newOwnerView)
        {
            base.RemapCopied(map, newOwnerView);
            if (map.TryGetValue(_tagged.Value, out long id)) _tagged = new ElementId(id);
        }

        internal override IEnumerable<ElementId> DependsOn() { yield return _tagged; }
    }

    // ── MEP base ────────────────────────────────────────────────────────────

    public class MEPCurveType : ElementType { }
    public class MEPSystemType : ElementType { }

    public class MEPCurve : Element
    {
        internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
        internal override IEnumerable<ParamSpec> ParamSpecs() => base.ParamSpecs().Concat(new[] { ParamSpec.Length });
        internal override object? ReadParam(ParamSpec spec) => spec == ParamSpec.Length ? ((Location as LocationCurve)?.Curve.Length ?? 0) : base.ReadParam(spec);

        internal static T Place<T, TType>(Document document, T curve, ElementId typeId, ElementId levelId, XYZ start, XYZ end) where T : MEPCurve where TType : ElementType
        {
            if (!(document.GetElement(typeId) is TType)) throw new ArgumentException("Not a " + typeof(TType).Name + ": " + typeId);
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("Not a level: " + levelId);
            curve.TypeId = typeId;
            curve.LevelId = levelId;
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            return document.Add(curve);
        }

        internal static T CheckSystem<T, TSystem>(Document document, ElementId systemTypeId, T curve) where T : MEPCurve where TSystem : MEPSystemType
        {
            if (!(document.GetElement(systemTypeId) is TSystem)) throw new ArgumentException("Not a " + typeof(TSystem).Name + ": " + systemTypeId);
            curve.SystemTypeId = systemTypeId;
            return curve;
        }
    }

    /// <summary>A flexible run through its points.</summary>
    public class FlexCurve : MEPCurve
    {
        internal List<XYZ> Points = new List<XYZ>();
        internal XYZ StartTangent = XYZ.Zero, EndTangent = XYZ.Zero;

        internal static T Place<T, TType, TSystem>(Document document, T flex, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points)
            where T : FlexCurve where TType : ElementType where TSystem : MEPSystemType
        {
            if (points.Count < 2) throw new ArgumentException("A flexible run needs at least two points.");
            if (startTangent.GetLength() < 1e-9 || endTangent.GetLength() < 1e-9) throw new ArgumentException("The tangents must not be zero.");
            CheckSystem<T, TSystem>(document, systemTypeId, flex);
            if (!(document.GetElement(typeId) is TType)) throw new ArgumentException("Not a " + typeof(TType).Name + ": " + typeId);
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("Not a level: " + levelId);
            flex.TypeId = typeId; flex.LevelId = levelId; flex.Points = points.ToList(); flex.StartTangent = startTangent; flex.EndTangent = endTangent;
            return document.Add(flex);
        }

        internal override BoundingBoxXYZ? ComputeBox() => BoundingBoxXYZ.Of(Points.ToArray());
        internal override IEnumerable<GeometryObject> BuildGeometry(Options options) { yield return new PolyLine(Points); }
        internal override XYZ ReferencePoint() => Points[0];
        internal override void ApplyTransform(Transform t) { Points = Points.Select(t.OfPoint).ToList(); StartTangent = t.OfVector(StartTangent); EndTangent = t.OfVector(EndTangent); }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room() { CategoryValue = BuiltInCategory.OST_Rooms; }
    }
}

namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public double Area { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { }
    public class MechanicalSystemType : MEPSystemType { }

    public class Duct : MEPCurve
    {
        internal Duct() { CategoryValue = BuiltInCategory.OST_DuctCurves; }
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => Place<Duct, DuctType>(document, CheckSystem<Duct, MechanicalSystemType>(document, systemTypeId, new Duct()), ductTypeId, levelId, startPoint, endPoint);
    }

    public class FlexDuct : FlexCurve
    {
        internal FlexDuct() { CategoryValue = BuiltInCategory.OST_FlexDuctCurves; }
        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points)
            => Place<FlexDuct, DuctType, MechanicalSystemType>(document, new FlexDuct(), systemTypeId, ductTypeId, levelId, startTangent, endTangent, points);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }
    public class PipingSystemType : MEPSystemType { }

    public class Pipe : MEPCurve
    {
        internal Pipe() { CategoryValue = BuiltInCategory.OST_PipeCurves; }
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => Place<Pipe, PipeType>(document, CheckSystem<Pipe, PipingSystemType>(document, systemTypeId, new Pipe()), pipeTypeId, levelId, startPoint, endPoint);
    }

    public class FlexPipe : FlexCurve
    {
        internal FlexPipe() { CategoryValue = BuiltInCategory.OST_FlexPipeCurves; }
        public static FlexPipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startTangent, XYZ endTangent, IList<XYZ> points)
            => Place<FlexPipe, PipeType, PipingSystemType>(document, new FlexPipe(), systemTypeId, pipeTypeId, levelId, startTangent, endTangent, points);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : MEPCurveType { }

    public class Conduit : MEPCurve
    {
        internal Conduit() { CategoryValue = BuiltInCategory.OST_Conduit; }
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
            => Place<Conduit, ConduitType>(document, new Conduit(), conduitTypeId, levelId, startPoint, endPoint);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's creation methods (Document.Create).</summary>
    public class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
            => _document.Add(new FamilyInstance(symbol, location) { LevelId = level.Id, StructuralType = structuralType });

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
            => _document.Add(new FamilyInstance(symbol, location) { StructuralType = structuralType });

        /// <summary>A line-based instance (a beam) along the curve.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var instance = new FamilyInstance(symbol, curve.GetEndPoint(0)) { LevelId = level.Id, StructuralType = structuralType };
            instance.Location = new LocationCurve(curve);
            return _document.Add(instance);
        }

        /// <summary>An instance hosted by a wall: the point moves onto the wall's line and the instance faces out of it.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!(host is Wall wall) || !(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) throw new ArgumentException("The host must be a straight wall.");
            var start = line.GetEndPoint(0);
            double along = (location - start).DotProduct(line.Direction);
            if (along < 0 || along > line.Length) throw new ArgumentException("The point is beyond the ends of the wall.");
            var onWall = start + line.Direction * along;
            return _document.Add(new FamilyInstance(symbol, new XYZ(onWall.X, onWall.Y, location.Z))
            {
                LevelId = level.Id, HostId = host.Id, StructuralType = structuralType,
                HandOrientation = line.Direction, FacingOrientation = XYZ.BasisZ.CrossProduct(line.Direction)
            });
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references.Size < 2) throw new ArgumentException("A dimension needs at least two references.");
            var dimension = new Dimension { Line = line, Refs = references.ToList() };
            if (dimension.Value < 1e-9) throw new ArgumentException("The references do not span any length along the dimension line.");
            return Dimension.Place(_document, view, dimension, references);
        }

        /// <summary>
        /// The `bend`, `refPt` and `hasLeader` arguments are ignored in this stub, which keeps only
        /// `origin` and `end`. In Revit, `hasLeader` and `bend` shape the spot elevation's leader.
        /// </summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
            => Dimension.Place(_document, view, new SpotDimension { Origin = origin, Line = Line.CreateBound(origin, end) }, new[] { reference });
    }
}
