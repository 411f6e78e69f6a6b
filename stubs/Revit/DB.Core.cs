// Stand-in for the Revit API (RevitAPI.dll, Autodesk.Revit.DB): not the real product.
// Ids, elements, parameters, categories, the document with its transactions and collectors.
// The host's state lives in memory: what is set is stored and read back, created elements get ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId? other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>The built-in categories the code names (values are the stand-in's own).</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_AreaSchemeLines = -1000001, OST_AreaTags, OST_Areas, OST_CLines, OST_Cameras, OST_Casework, OST_Ceilings, OST_Columns,
        OST_Cornices, OST_CurtaSystem, OST_CurtainWallMullions, OST_CurtainWallPanels, OST_DetailComponents, OST_Doors,
        OST_DuctFitting, OST_ElectricalEquipment, OST_ElectricalFixtures, OST_Elev, OST_FabricationContainment,
        OST_FabricationContainmentTags, OST_FabricationDuctworkTags, OST_FabricationHangerTags, OST_FabricationHangers,
        OST_FabricationPipeworkTags, OST_Floors, OST_Furniture, OST_GenericAnnotation, OST_GenericModel, OST_GenericModelTags,
        OST_Grids, OST_KeynoteTags, OST_Levels, OST_LightingFixtureTags, OST_LightingFixtures, OST_LineLoads, OST_MEPSpaces,
        OST_Mass, OST_Matchline, OST_MechanicalEquipment, OST_Parts, OST_PipeFitting, OST_PlumbingFixtures, OST_PointLoads,
        OST_RailingHandRail, OST_Railings, OST_Ramps, OST_Roofs, OST_RoomSeparationLines, OST_RoomTags, OST_Rooms, OST_Sheets,
        OST_Site, OST_SketchLines, OST_Stairs, OST_StairsLandings, OST_StairsRailing, OST_StairsRuns, OST_StructuralColumns,
        OST_StructuralFraming, OST_StructuralFoundation, OST_TitleBlocks, OST_Topography, OST_Viewers, OST_Views, OST_Walls,
        OST_Windows,
        // Categories the stand-in gives to its own elements.
        OST_Dimensions, OST_DuctCurves, OST_PipeCurves, OST_Conduit, OST_FlexDuctCurves, OST_FlexPipeCurves, OST_Schedules,
    }

    /// <summary>The built-in parameters the code names; others are read as raw values.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        FAMILY_TOP_LEVEL_PARAM = -3000001,
        VIEWER_CROP_REGION = -3000002,
    }

    public sealed class Category
    {
        internal Category(BuiltInCategory bic)
        {
            Id = new ElementId(bic);
            string raw = bic.ToString();
            // The name is the enum text without its OST_ prefix, so OST_CurtainWallMullions gives
            // "CurtainWallMullions", where Revit gives the category's localized display name. The
            // type is guessed from that text by IsAnnotation, while Revit holds a fixed type for
            // each category.
            Name = raw.StartsWith("OST_", StringComparison.Ordinal) ? raw.Substring(4) : raw;
            CategoryType = IsAnnotation(raw) ? CategoryType.Annotation : CategoryType.Model;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }

        public static Category? GetCategory(Document document, ElementId categoryId)
            => document.Settings.Categories.Find((BuiltInCategory)categoryId.Value);

        private static bool IsAnnotation(string name) =>
            name.EndsWith("Tags", StringComparison.Ordinal) || name.EndsWith("Lines", StringComparison.Ordinal)
            || new[] { "OST_Dimensions", "OST_Grids", "OST_Levels", "OST_GenericAnnotation", "OST_Viewers", "OST_Elev", "OST_Matchline",
                       "OST_Views", "OST_Sheets", "OST_TitleBlocks", "OST_Cameras", "OST_CLines", "OST_Schedules", "OST_DetailComponents" }.Contains(name);
    }

    /// <summary>Every category of the document: the enum's own values, plus raw values on first use.</summary>
    public sealed class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<long, Category> _byId = new Dictionary<long, Category>();

        internal Categories()
        {
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) _byId[(long)bic] = new Category(bic);
        }

        public Category get_Item(BuiltInCategory category) => Find(category) ?? throw new ArgumentException("No such category: " + category);

        internal Category? Find(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID) return null;
            // Any value not met before gets a category made on the spot, so GetCategory finds a
            // category for every id except INVALID. Revit gives null for an id that is not a
            // category.
            if (!_byId.TryGetValue((long)category, out var c)) _byId[(long)category] = c = new Category(category);
            return c;
        }

        public IEnumerator<Category> GetEnumerator() => _byId.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object? obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class GroupTypeId
    {
        /// <summary>
        /// Revit's group ids are longer schema ids. The stub's ids are the bare words, which
        /// GetLabelForGroup turns into labels; Revit looks its labels up.
        /// </summary>
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("identityData");
        internal static ForgeTypeId Constraints { get; } = new ForgeTypeId("constraints");
        internal static ForgeTypeId Dimensions { get; } = new ForgeTypeId("dimensions");
        internal static ForgeTypeId Graphics { get; } = new ForgeTypeId("graphics");
    }

    public static class LabelUtils
    {
        /// <summary>The group id in words: "identityData" gives "Identity Data".</summary>
        public static string GetLabelForGroup(ForgeTypeId groupId)
        {
            string id = groupId.TypeId;
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                if (i > 0 && char.IsUpper(id[i])) text.Append(' ');
                text.Append(i == 0 ? char.ToUpperInvariant(id[i]) : id[i]);
            }
            return text.ToString();
        }
    }

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId group) { Name = name; Group = group; }
        public string Name { get; }
        internal ForgeTypeId Group { get; }
        public ForgeTypeId GetGroupTypeId() => Group;
    }

    public sealed class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId group) : base(name, group) { }
    }

    /// <summary>A parameter of an element: a view onto a value the element keeps or computes.</summary>
    public class Parameter
    {
        private static readonly Dictionary<string, long> NameIds = new Dictionary<string, long>();
        private readonly ParamSpec _spec;

        internal Parameter(Element element, ParamSpec spec) { Element = element; _spec = spec; Definition = new InternalDefinition(spec.Name, spec.Group); }

        public Definition Definition { get; }
        public Element Element { get; }
        public StorageType StorageType => _spec.Storage;
        public bool IsReadOnly => _spec.ReadOnly;
        public bool HasValue => Element.ReadParam(_spec) != null;

        public ElementId Id
        {
            get
            {
                if (_spec.BuiltIn.HasValue) return new ElementId(_spec.BuiltIn.Value);
                lock (NameIds)
                {
                    // Parameters with no built-in value take ids from one static table shared by
                    // every document: the first name asked gets 900001, the next 900002. Revit
                    // uses the id of the parameter's own element in that document.
                    if (!NameIds.TryGetValue(_spec.Name, out long id)) NameIds[_spec.Name] = id = 900001 + NameIds.Count;
                    return new ElementId(id);
                }
            }
        }

        internal string Name => _spec.Name;
        internal object? Value => Element.ReadParam(_spec);

        public string? AsString() => StorageType == StorageType.String ? (string?)Value : null;
        public int AsInteger() => StorageType == StorageType.Integer && Value is int i ? i : 0;
        public double AsDouble() => StorageType == StorageType.Double && Value is double d ? d : 0d;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && Value is ElementId id ? id : ElementId.InvalidElementId;

        public string? AsValueString()
        {
            object? v = Value;
            if (v is ElementId id) return Element.Document?.GetElement(id)?.Name;
            // Numbers come back as the invariant raw value in stored units, so a double 3.5 gives
            // "3.5". Revit formats them with the document's display units.
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();
        }

        public bool Set(string value) => Write(StorageType.String, value);
        public bool Set(int value) => Write(StorageType.Integer, value);
        public bool Set(double value) => Write(StorageType.Double, value);
        public bool Set(ElementId value) => Write(StorageType.ElementId, value);

        private bool Write(StorageType storage, object value)
        {
            if (IsReadOnly || storage != StorageType) return false;
            Element.Document?.RequireTransaction();
            return Element.WriteParam(_spec, value);
        }
    }

    internal sealed class ParamSpec
    {
        public ParamSpec(string name, StorageType storage, bool readOnly = false, BuiltInParameter? builtIn = null, ForgeTypeId? group = null)
        { Name = name; Storage = storage; ReadOnly = readOnly; BuiltIn = builtIn; Group = group ?? GroupTypeId.IdentityData; }
        public string Name { get; }
        public StorageType Storage { get; }
        public bool ReadOnly { get; }
        public BuiltInParameter? BuiltIn { get; }
        public ForgeTypeId Group { get; }

        public static readonly ParamSpec Comments = new ParamSpec("Comments", StorageType.String);
        public static readonly ParamSpec Mark = new ParamSpec("Mark", StorageType.String);
        /// <summary>The level parameter the callers read first for an element's level.</summary>
        public static readonly ParamSpec Level = new ParamSpec("Level", StorageType.ElementId, true, (BuiltInParameter)(-1001352), GroupTypeId.Constraints);
        public static readonly ParamSpec Length = new ParamSpec("Length", StorageType.Double, true, null, GroupTypeId.Dimensions);
    }

    public sealed class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Element
    {
        /// <summary>Stored parameter values by name; copied with the element.</summary>
        internal Dictionary<string, object?> Values = new Dictionary<string, object?>();
        private string _name = "";

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId => $"{Document?.Guid ?? Guid.Empty}-{Id.Value:x8}";
        /// <summary>An element with no name of its own goes by its type's name.</summary>
        public virtual string Name { get => _name.Length == 0 && TypeId != ElementId.InvalidElementId ? Document?.GetElement(TypeId)?.Name ?? "" : _name; set => _name = value ?? ""; }
        public Category? Category => Document?.Settings.Categories.Find(CategoryValue);
        internal BuiltInCategory CategoryValue { get; set; } = BuiltInCategory.INVALID;
        public virtual Location? Location { get; internal set; }
        public bool Pinned { get; set; }
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public virtual ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            Document.RequireTransaction();
            if (Document.GetElement(typeId) is not ElementType) throw new ArgumentException("Not an element type: " + typeId);
            TypeId = typeId;
            return typeId;
        }

        public ParameterSet Parameters => new ParameterSet(ParamSpecs().Select(s => new Parameter(this, s)));
        public Parameter? get_Parameter(BuiltInParameter parameter) => ParamSpecs().Where(s => s.BuiltIn == parameter).Select(s => new Parameter(this, s)).FirstOrDefault();
        public Parameter? LookupParameter(string name) => ParamSpecs().Where(s => s.Name == name).Select(s => new Parameter(this, s)).FirstOrDefault();

        /// <summary>
        /// Only Comments, Mark and, when there is a level, Level exist here. Revit exposes many
        /// more built-in parameters, so LookupParameter and get_Parameter give null here where
        /// Revit would find one.
        /// </summary>
        internal virtual IEnumerable<ParamSpec> ParamSpecs()
        {
            yield return ParamSpec.Comments;
            yield return ParamSpec.Mark;
            if (LevelId != ElementId.InvalidElementId) yield return ParamSpec.Level;
        }

        internal virtual object? ReadParam(ParamSpec spec)
        {
            if (spec == ParamSpec.Level) return LevelId;
            return Values.TryGetValue(spec.Name, out var v) ? v : null;
        }

        internal virtual bool WriteParam(ParamSpec spec, object value) { Values[spec.Name] = value; return true; }

        /// <summary>The element's extent; a view the element is hidden in gives null.</summary>
        public BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            if (view != null && view.IsHidden(this)) return null;
            return ComputeBox();
        }

        internal virtual BoundingBoxXYZ? ComputeBox()
        {
            // Point-located elements get a box of fixed size around the point, and curve-located
            // ones the box of the curve's two ends. Revit measures the element's real geometry.
            if (Location is LocationPoint lp) return BoundingBoxXYZ.Around(lp.Point, 0.5, 0.5, 0, 1);
            if (Location is LocationCurve lc) return BoundingBoxXYZ.Of(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1));
            return null;
        }

        public GeometryElement? get_Geometry(Options options)
        {
            if (options.View != null && options.View.IsHidden(this)) return null;
            var items = BuildGeometry(options).ToList();
            return items.Count == 0 ? null : new GeometryElement(items);
        }

        internal virtual IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            if (Location is LocationCurve lc) yield return lc.Curve.WithReference(options.ComputeReferences ? new Reference(this) { Curve = lc.Curve } : null);
            var box = ComputeBox();
            // The only geometry is the location curve, or one Solid holding the box volume for
            // point elements. Revit returns the element's full geometry.
            if (box != null && Location is LocationPoint) yield return new Solid(box.Volume);
        }

        /// <summary>
        /// This is judged by the view's type alone, so an element owned by another view still
        /// passes. Revit checks the element itself against the view.
        /// </summary>
        public bool CanBeVisibleInView(View view) => !(view is ViewSheet || view is ViewSchedule || view is ViewDrafting);

        /// <summary>The point a plain reference to this element measures from.</summary>
        internal virtual XYZ ReferencePoint()
        {
            if (Location is LocationPoint lp) return lp.Point;
            if (Location is LocationCurve lc) return lc.Curve.GetEndPoint(0);
            var box = ComputeBox();
            return box != null ? (box.Min + box.Max) / 2.0 : XYZ.Zero;
        }

        /// <summary>Moves, rotates or mirrors the element.</summary>
        internal virtual void ApplyTransform(Transform t)
        {
            if (Location is LocationPoint lp) Location = new LocationPoint(t.OfPoint(lp.Point));
            else if (Location is LocationCurve lc) Location = new LocationCurve(lc.Curve.CreateTransformed(t));
        }

        /// <summary>A copy with no id yet; ids it refers to are mapped after all copies exist.</summary>
        internal virtual Element CloneForCopy()
        {
            var copy = (Element)MemberwiseClone();
            copy.Values = new Dictionary<string, object?>(Values);
            copy.Id = ElementId.InvalidElementId;
            copy.Pinned = false;
            return copy;
        }

        internal virtual void RemapCopied(IDictionary<long, long> map, ElementId? newOwnerView) { if (newOwnerView != null && ViewSpecific) OwnerViewId = newOwnerView; }

        /// <summary>Ids of elements that go when this one is deleted.</summary>
        internal virtual IEnumerable<ElementId> DependsOn() { yield break; }
    }

    public class ElementType : Element
    {
        public virtual string FamilyName { get; internal set; } = "";
        internal override IEnumerable<ParamSpec> ParamSpecs() { yield return TypeComments; }
        internal static readonly ParamSpec TypeComments = new ParamSpec("Type Comments", StorageType.String);
    }

    public class Phase : Element { }

    public sealed class DocumentSet : IEnumerable
    {
        private readonly List<Document> _documents;
        internal DocumentSet(List<Document> documents) { _documents = documents; }
        public int Size => _documents.Count;
        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
    }

    /// <summary>An open project or family document: its elements by id, in creation order.</summary>
    public class Document
    {
        internal readonly SortedDictionary<long, Element> Elements = new SortedDictionary<long, Element>();
        /// <summary>
        /// Ids count up from 1000 in creation order and are not reused within a document. Revit
        /// picks its own ids.
        /// </summary>
        private long _nextId = 1000;
        internal Transaction? OpenTransaction;
        internal bool Loading;
        internal readonly HashSet<long> Selection = new HashSet<long>();
        internal readonly List<FailureMessageAccessor> Failures = new List<FailureMessageAccessor>();
        internal readonly HashSet<long> CheckedOut = new HashSet<long>();

        internal Document(Application application, string title, bool isFamily)
        {
            Application = application;
            Title = title;
            IsFamilyDocument = isFamily;
            Create = new Creation.Document(this);
            if (isFamily) FamilyManager = new FamilyManager(this);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; } = "";
        public bool IsWorkshared { get; internal set; }
        public bool IsFamilyDocument { get; }
        public FamilyManager? FamilyManager { get; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public Settings Settings { get; } = new Settings();
        public Creation.Document Create { get; }
        internal Guid Guid { get; } = Guid.NewGuid();
        internal View? ActiveView { get; set; }

        public Element? GetElement(ElementId id) => id != null && Elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element? GetElement(string uniqueId) => Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>Deletes the element and what depends on it; returns every deleted id.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            RequireTransaction();
            if (GetElement(elementId) == null) throw new ArgumentException("The element " + elementId + " does not exist in the document.");
            var deleted = new List<ElementId>();
            var pending = new Queue<ElementId>(new[] { elementId });
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                if (!Elements.TryGetValue(id.Value, out var element)) continue;
                Elements.Remove(id.Value);
                OpenTransaction!.Removed.Add(element);
                deleted.Add(id);
                foreach (var other in Elements.Values.Where(o => o.OwnerViewId == id || o.DependsOn().Contains(id)).ToList())
                    pending.Enqueue(other.Id);
            }
            Selection.ExceptWith(deleted.Select(d => d.Value));
            return deleted;
        }

        internal void RequireTransaction()
        {
            // Revit throws its ModificationOutsideTransactionException here. This stub throws a
            // plain System.InvalidOperationException instead, and skips the check entirely while
            // Loading is set.
            if (!Loading && (OpenTransaction == null || OpenTransaction.GetStatus() != TransactionStatus.Started))
                throw new InvalidOperationException("Modifying the document is forbidden because there is no open transaction.");
        }

        /// <summary>Adds a created element: gives it an id within the open transaction.</summary>
        internal T Add<T>(T element) where T : Element
        {
            RequireTransaction();
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            Elements[element.Id.Value] = element;
            OpenTransaction?.Added.Add(element.Id.Value);
            return element;
        }

        internal IEnumerable<T> All<T>() where T : Element => Elements.Values.OfType<T>();

        /// <summary>The prefix with the first number no view name uses yet.</summary>
        internal string UniqueViewName(string prefix)
        {
            int n = 1;
            while (All<View>().Any(v => !(v is ViewSheet) && string.Equals(v.Name, prefix + n, StringComparison.OrdinalIgnoreCase))) n++;
            return prefix + n;
        }

        /// <summary>Writes one file per sheet or view: the folder and the options' file name, ".pdf".</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var views = viewIds.Select(GetElement).OfType<View>().ToList();
            if (views.Count == 0) return false;
            Directory.CreateDirectory(folder);
            for (int i = 0; i < views.Count; i++)
            {
                string name = (options.FileName ?? views[i].Name) + (views.Count > 1 && !options.Combine ? "-" + views[i].Id.Value : "") + ".pdf";
                // Each file holds a line of text and the views' descriptions, not a PDF. For
                // example, FileName "Set" with views 12 and 13 and Combine off gives Set-12.pdf
                // and Set-13.pdf; with Combine on it gives a single Set.pdf listing both views.
                File.WriteAllText(Path.Combine(folder, name), "stand-in PDF export\n" + string.Join("\n", (options.Combine ? views : new List<View> { views[i] }).Select(v => v.Describe())) + "\n");
                if (options.Combine) break;
            }
            return true;
        }

        /// <summary>Writes the options' file path (".png" added when it has no extension) for each view.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.ViewIds.Select(GetElement).OfType<View>().ToList();
            if (views.Count == 0) throw new InvalidOperationException("No views to export.");
            string path = Path.HasExtension(options.FilePath) ? options.FilePath : options.FilePath + ".png";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A text file is written under the image path, not a picture.
            File.WriteAllText(path, $"stand-in image {options.PixelSize}px\n" + string.Join("\n", views.Select(v => v.Describe())) + "\n");
        }

        /// <summary>Reads a family file of the stand-in's own JSON (see README) into the document.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            RequireTransaction();
            family = StandIn.FamilyFile.Load(this, filename, null)!;
            return family != null;
        }

        public bool LoadFamilySymbol(string filename, string symbolName, out FamilySymbol symbol)
        {
            RequireTransaction();
            var loaded = StandIn.FamilyFile.Load(this, filename, symbolName);
            symbol = loaded == null ? null! : (FamilySymbol)GetElement(loaded.GetFamilySymbolIds().First())!;
            return symbol != null;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        internal readonly List<long> Added = new List<long>();
        internal readonly List<Element> Removed = new List<Element>();

        public Transaction(Document document, string name) { _document = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null) throw new InvalidOperationException("A transaction is already open in the document.");
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            var failures = new FailuresAccessor(_document.Failures);
            // Revit rolls back or reports error failures that are left unresolved. This stub
            // commits whenever no preprocessor is set, or when the preprocessor returns anything
            // but ProceedWithRollBack, even with error messages pending.
            if (failures.Messages.Count > 0 && _options.Preprocessor != null
                && _options.Preprocessor.PreprocessFailures(failures) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            _document.Failures.Clear();
            _document.OpenTransaction = null;
            return _status = TransactionStatus.Committed;
        }

        /// <summary>Undoes what the transaction added and deleted.</summary>
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            // Only added and deleted elements are restored. Parameter writes, moves and type
            // changes made in the transaction stay, whereas Revit undoes every change.
            foreach (long id in Added) _document.Elements.Remove(id);
            foreach (var e in Removed) _document.Elements[e.Id.Value] = e;
            _document.Failures.Clear();
            _document.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor? Preprocessor;
        /// <summary>
        /// This value is stored and copied but never read, so no failure dialog is ever shown.
        /// </summary>
        internal bool ForcedModal = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool value) { ForcedModal = value; return this; }
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public sealed class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureSeverity severity, string text) { Severity = severity; Text = text; }
        internal FailureSeverity Severity { get; }
        internal string Text { get; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Text;
    }

    public sealed class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages;
        internal FailuresAccessor(List<FailureMessageAccessor> messages) { Messages = messages; }
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message) => Messages.Remove(message);
    }

    public enum CheckoutStatus { OwnedByOtherUser, NotOwned, OwnedByCurrentUser }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id)
            => document.CheckedOut.Contains(id.Value) ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.NotOwned;

        public static ICollection<ElementId> CheckoutElements(Document document, ISet<ElementId> ids)
        {
            // Every id is reported as checked out. Revit returns only those it managed to take.
            foreach (var id in ids) document.CheckedOut.Add(id.Value);
            return ids.ToList();
        }
    }

    // ── Collectors and filters ──────────────────────────────────────────────

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public sealed class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        internal override bool Passes(Element element)
        {
            var box = element.ComputeBox();
            return box != null && box.Min.X <= _outline.MaximumPoint.X && box.Max.X >= _outline.MinimumPoint.X
                && box.Min.Y <= _outline.MaximumPoint.Y && box.Max.Y >= _outline.MinimumPoint.Y
                && box.Min.Z <= _outline.MaximumPoint.Z && box.Max.Z >= _outline.MinimumPoint.Z;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        /// <summary>
        /// Iterating with no filter applied works here and yields every element, including types
        /// and views. Revit throws when a collector with no filter is iterated.
        /// </summary>
        public FilteredElementCollector(Document document) { _items = document.Elements.Values.ToList(); }

        /// <summary>The elements seen in a view: those it owns, and model elements it does not hide.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("Not a view: " + viewId);
            _items = document.Elements.Values.Where(e => e.OwnerViewId == viewId
                || (view.ShowsModel && !e.ViewSpecific && !(e is ElementType) && !(e is View) && e.Category != null && !view.IsHidden(e))).ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _items = _items.Where(e => e.CategoryValue == category); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.Passes); return this; }

        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            var set = new HashSet<long>(ids.Select(i => i.Value));
            _items = _items.Where(e => !set.Contains(e.Id.Value));
            return this;
        }

        public Element? FirstElement() => _items.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation)
            => Transform(document, id, DB.Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId id, Line axis, double angle)
            => Transform(document, id, DB.Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));

        /// <summary>Copies the elements within the view with the transform; the new ids come in the order given.</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> ids, View destinationView, Transform transform, CopyPasteOptions options)
        {
            var document = sourceView.Document;
            var map = new Dictionary<long, long>();
            var copies = new List<Element>();
            foreach (var id in ids)
            {
                var source = document.GetElement(id) ?? throw new ArgumentException("The element " + id + " does not exist.");
                var copy = source.CloneForCopy();
                copy.ApplyTransform(transform);
                document.Add(copy);
                map[id.Value] = copy.Id.Value;
                copies.Add(copy);
            }
            foreach (var copy in copies) copy.RemapCopied(map, destinationView.Id);
            return copies.Select(c => c.Id).ToList();
        }

        private static void Transform(Document document, ElementId id, Transform t)
        {
            document.RequireTransaction();
            var element = document.GetElement(id) ?? throw new ArgumentException("The element " + id + " does not exist.");
            if (element.Pinned) throw new InvalidOperationException("The element " + id + " is pinned.");
            element.ApplyTransform(t);
        }
    }

    public sealed class CopyPasteOptions { }

    // ── Shared parameters and bindings ──────────────────────────────────────

    public sealed class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, string dataType) : base(name, GroupTypeId.IdentityData) { DataType = new ForgeTypeId(dataType); }
        internal ForgeTypeId DataType { get; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public sealed class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public sealed class Definitions : IEnumerable<Definition>
    {
        internal readonly List<Definition> Items = new List<Definition>();
        public IEnumerator<Definition> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
        public IEnumerator<DefinitionGroup> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A shared parameter file in the stand-in's own plain format: one parameter a line,
    /// "group&lt;TAB&gt;name[&lt;TAB&gt;data type]"; blank lines and lines starting with # are skipped.
    /// </summary>
    public sealed class DefinitionFile
    {
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal DefinitionFile(string filename)
        {
            Filename = filename;
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] parts = line.Split('\t');
                if (parts.Length < 2) throw new InvalidDataException("Bad shared parameter line: " + raw);
                var group = Groups.Items.FirstOrDefault(g => g.Name == parts[0].Trim());
                if (group == null) Groups.Items.Add(group = new DefinitionGroup(parts[0].Trim()));
                group.Definitions.Items.Add(new ExternalDefinition(parts[1].Trim(), parts.Length > 2 ? parts[2].Trim() : "text"));
            }
        }
    }

    public sealed class CategorySet : IEnumerable<Category>
    {
        internal readonly List<Category> Items = new List<Category>();
        public void Insert(Category category) { if (!Items.Contains(category)) Items.Add(category); }
        public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public sealed class InstanceBinding : ElementBinding { }
    public sealed class TypeBinding : ElementBinding { }

    public sealed class BindingMap
    {
        internal readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();

        /// <summary>
        /// No open transaction is needed here, whereas Revit requires one to change the parameter
        /// bindings.
        /// </summary>
        public bool Insert(Definition definition, Binding binding)
        {
            if (Items.Any(i => i.Key.Name == definition.Name)) return false;
            Items.Add(new KeyValuePair<Definition, Binding>(definition, binding));
            return true;
        }

        public bool Remove(Definition definition) => Items.RemoveAll(i => i.Key == definition) > 0;
        public int Size => Items.Count;
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items.ToList());
    }

    public sealed class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public bool MoveNext() => ++_index < _items.Count;
        public Definition? Key => _index >= 0 && _index < _items.Count ? _items[_index].Key : null;
        public object? Current => _index >= 0 && _index < _items.Count ? _items[_index].Value : null;
    }

    public sealed class FamilyParameter
    {
        internal FamilyParameter(Definition definition, bool isInstance) { Definition = definition; IsInstance = isInstance; }
        public Definition Definition { get; }
        public bool IsInstance { get; }
    }

    public sealed class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        internal readonly List<FamilyParameter> Items = new List<FamilyParameter>();
        public int Size => Items.Count;
        public IEnumerator<FamilyParameter> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class FamilyManager
    {
        private readonly Document _document;
        internal FamilyManager(Document document) { _document = document; }
        public FamilyParameterSet Parameters { get; } = new FamilyParameterSet();

        public FamilyParameter AddParameter(ExternalDefinition definition, ForgeTypeId groupTypeId, bool isInstance)
        {
            _document.RequireTransaction();
            if (Parameters.Items.Any(p => p.Definition.Name == definition.Name)) throw new ArgumentException("The family already has a parameter named " + definition.Name);
            var parameter = new FamilyParameter(definition, isInstance);
            Parameters.Items.Add(parameter);
            return parameter;
        }
    }
}
