// Stand-in for the Revit API (RevitAPI.dll, Autodesk.Revit.DB views): not the real product.
// Views, plans, sections, elevations, drafting views, sheets, viewports, schedules, filters, export options.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
        DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport,
        ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemBrowser, Internal
    }

    public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, StructuralPlan, Section, Elevation, Drafting, Detail, ThreeDimensional, Schedule, Sheet }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class View : Element
    {
        internal HashSet<long> HiddenIds = new HashSet<long>();
        internal HashSet<long> HiddenCategories = new HashSet<long>();
        internal Dictionary<long, bool> Filters = new Dictionary<long, bool>();
        private BoundingBoxXYZ _crop = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
        private ElementId _template = ElementId.InvalidElementId;

        internal View() { CategoryValue = BuiltInCategory.OST_Views; }

        public ViewType ViewType { get; internal set; }
        public bool IsTemplate { get; internal set; }
        public int Scale { get; set; } = 100;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;
        internal virtual bool ShowsModel => true;

        /// <summary>View names are unique among views (sheets aside).</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && !(this is ViewSheet) && Document.All<View>().Any(v => v != this && !(v is ViewSheet) && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The name \"" + value + "\" is already in use by another view.");
                base.Name = value;
            }
        }

        /// <summary>A copy each read; set it back to change it.</summary>
        public BoundingBoxXYZ CropBox { get => _crop.Copy(); set => _crop = value.Copy(); }

        public ElementId ViewTemplateId
        {
            get => _template;
            set
            {
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is View { IsTemplate: true }))
                    throw new ArgumentException("The element " + value + " is not a view template.");
                _template = value;
            }
        }

        internal override IEnumerable<ParamSpec> ParamSpecs()
        {
            yield return CropRegion;
            foreach (var s in base.ParamSpecs()) yield return s;
        }

        private static readonly ParamSpec CropRegion = new ParamSpec("Crop View", StorageType.Integer, false, BuiltInParameter.VIEWER_CROP_REGION, GroupTypeId.Graphics);

        internal override object? ReadParam(ParamSpec spec) => spec == CropRegion ? (CropBoxActive ? 1 : 0) : base.ReadParam(spec);
        internal override bool WriteParam(ParamSpec spec, object value)
        {
            if (spec != CropRegion) return base.WriteParam(spec, value);
            CropBoxActive = (int)value != 0;
            return true;
        }

        internal override BoundingBoxXYZ? ComputeBox() => null;

        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && !(this is ViewSheet) && !(this is ViewSchedule && option != ViewDuplicateOption.Duplicate);

        /// <summary>A new view named "&lt;name&gt; Copy n"; with detailing it also copies the elements this view owns.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Document.RequireTransaction();
            if (!CanViewBeDuplicated(option)) throw new InvalidOperationException("The view " + Name + " cannot be duplicated with " + option + ".");
            var copy = (View)CloneForCopy();
            copy.Name = Document.UniqueViewName(Name + " Copy ");
            Document.Add(copy);
            // AsDependent gives a plain independent copy here, with nothing linking it back to
            // this view; in Revit that option makes a dependent view of this one.
            if (option == ViewDuplicateOption.WithDetailing)
            {
                var owned = Document.Elements.Values.Where(e => e.OwnerViewId == Id && !(e is Viewport)).Select(e => e.Id).ToList();
                if (owned.Count > 0) ElementTransformUtils.CopyElements(this, owned, copy, Transform.Identity, new CopyPasteOptions());
            }
            return copy.Id;
        }

        internal override Element CloneForCopy()
        {
            var copy = (View)base.CloneForCopy();
            copy.HiddenIds = new HashSet<long>(HiddenIds);
            copy.HiddenCategories = new HashSet<long>(HiddenCategories);
            copy.Filters = new Dictionary<long, bool>(Filters);
            copy._crop = _crop.Copy();
            return copy;
        }

        public void HideElements(ICollection<ElementId> ids) { Document.RequireTransaction(); foreach (var id in ids) HiddenIds.Add(id.Value); }
        public void UnhideElements(ICollection<ElementId> ids) { Document.RequireTransaction(); foreach (var id in ids) HiddenIds.Remove(id.Value); }
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId.Value);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document.RequireTransaction();
            if (hide) HiddenCategories.Add(categoryId.Value); else HiddenCategories.Remove(categoryId.Value);
        }

        public ICollection<ElementId> GetFilters() => Filters.Keys.Select(k => new ElementId(k)).ToList();

        public void AddFilter(ElementId filterId)
        {
            Document.RequireTransaction();
            if (!(Document.GetElement(filterId) is ParameterFilterElement)) throw new ArgumentException("Not a filter: " + filterId);
            Filters[filterId.Value] = true;
        }

        public void SetFilterVisibility(ElementId filterId, bool visible)
        {
            Document.RequireTransaction();
            if (!Filters.ContainsKey(filterId.Value)) throw new ArgumentException("The filter " + filterId + " is not applied to the view.");
            Filters[filterId.Value] = visible;
        }

        internal bool IsHidden(Element element)
        {
            if (HiddenIds.Contains(element.Id.Value)) return true;
            if (element.Category != null && HiddenCategories.Contains(element.Category.Id.Value)) return true;
            return Filters.Any(f => !f.Value && Document.GetElement(new ElementId(f.Key)) is ParameterFilterElement filter && filter.Matches(element));
        }

        internal string Describe() => $"{ViewType} {Name} (id {Id.Value}, scale 1:{Scale})";
    }

    public class ViewPlan : View
    {
        private PlanViewRange _range = new PlanViewRange();
        public Level? GenLevel { get; internal set; }

        internal void InitRange()
        {
            var level = GenLevel?.Id ?? ElementId.InvalidElementId;
            _range = new PlanViewRange();
            _range.Set(PlanViewPlane.TopClipPlane, level, 10);
            _range.Set(PlanViewPlane.CutPlane, level, 4);
            _range.Set(PlanViewPlane.BottomClipPlane, level, 0);
            _range.Set(PlanViewPlane.ViewDepthPlane, level, 0);
        }

        public PlanViewRange GetViewRange() => _range.Copy();

        /// <summary>The planes must stay in order: view depth ≤ bottom ≤ cut ≤ top.</summary>
        public void SetViewRange(PlanViewRange range)
        {
            Document.RequireTransaction();
            double Height(PlanViewPlane p) => (Document.GetElement(range.GetLevelId(p)) as Level)?.Elevation + range.GetOffset(p)
                ?? throw new ArgumentException("The " + p + " has no level.");
            if (!(Height(PlanViewPlane.ViewDepthPlane) <= Height(PlanViewPlane.BottomClipPlane) && Height(PlanViewPlane.BottomClipPlane) <= Height(PlanViewPlane.CutPlane)
                && Height(PlanViewPlane.CutPlane) <= Height(PlanViewPlane.TopClipPlane)))
                throw new InvalidOperationException("The view range planes are out of order (view depth ≤ bottom ≤ cut ≤ top).");
            _range = range.Copy();
        }

        internal override Element CloneForCopy()
        {
            var copy = (ViewPlan)base.CloneForCopy();
            copy._range = _range.Copy();
            return copy;
        }
    }

    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planes = new Dictionary<PlanViewPlane, (ElementId, double)>();
        internal void Set(PlanViewPlane plane, ElementId level, double offset) => _planes[plane] = (level, offset);
        public ElementId GetLevelId(PlanViewPlane plane) => _planes.TryGetValue(plane, out var p) ? p.Level : ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane plane) => _planes.TryGetValue(plane, out var p) ? p.Offset : 0;
        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => Set(plane, levelId, GetOffset(plane));
        public void SetOffset(PlanViewPlane plane, double offset) => Set(plane, GetLevelId(plane), offset);
        internal PlanViewRange Copy() { var c = new PlanViewRange(); foreach (var p in _planes) c._planes[p.Key] = p.Value; return c; }
    }

    public class ViewSection : View
    {
        /// <summary>A section whose crop box and directions are the given box and its transform.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            RequireType(document, viewFamilyTypeId, ViewFamily.Section);
            var t = sectionBox.Transform;
            var view = new ViewSection { ViewType = ViewType.Section, TypeId = viewFamilyTypeId, CropBox = sectionBox, CropBoxActive = true, Origin = t.Origin, RightDirection = t.BasisX, UpDirection = t.BasisY };
            view.Name = document.UniqueViewName("Section ");
            return document.Add(view);
        }

        /// <summary>A callout of the parent view over the rectangle between the two corners.</summary>
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            var parent = document.GetElement(parentViewId) as View ?? throw new ArgumentException("Not a view: " + parentViewId);
            var type = RequireType(document, viewFamilyTypeId, null);
            if (!parent.ShowsModel) throw new InvalidOperationException("A callout cannot be made in the view " + parent.Name + ".");
            if (Math.Abs(point1.X - point2.X) < 1e-9 || Math.Abs(point1.Y - point2.Y) < 1e-9) throw new ArgumentException("The callout corners do not span a rectangle.");
            var view = new ViewSection
            {
                ViewType = type.ViewFamily == ViewFamily.Section ? ViewType.Section : ViewType.Detail, TypeId = viewFamilyTypeId, CropBoxActive = true,
                CropBox = new BoundingBoxXYZ { Min = new XYZ(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Min(point1.Z, point2.Z)), Max = new XYZ(Math.Max(point1.X, point2.X), Math.Max(point1.Y, point2.Y), Math.Max(point1.Z, point2.Z)) },
                Origin = parent.Origin, RightDirection = parent.RightDirection, UpDirection = parent.UpDirection, Scale = Math.Max(1, parent.Scale / 2),
            };
            view.Name = document.UniqueViewName("Callout of " + parent.Name + " ");
            return document.Add(view);
        }

        internal static ViewFamilyType RequireType(Document document, ElementId typeId, ViewFamily? family)
        {
            var type = document.GetElement(typeId) as ViewFamilyType ?? throw new ArgumentException("Not a view family type: " + typeId);
            if (family.HasValue && type.ViewFamily != family.Value) throw new ArgumentException("The view family type " + type.Name + " is not a " + family.Value + " type.");
            return type;
        }
    }

    public class ViewDrafting : View
    {
        internal override bool ShowsModel => false;

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewSection.RequireType(document, viewFamilyTypeId, ViewFamily.Drafting);
            var view = new ViewDrafting { ViewType = ViewType.DraftingView, TypeId = viewFamilyTypeId };
            view.Name = document.UniqueViewName("Drafting ");
            return document.Add(view);
        }
    }

    public class ElevationMarker : Element
    {
        private int _scale;
        private readonly ElementId[] _views = new ElementId[4];

        /// <summary>A marker at the point; its elevations take the initial view scale.</summary>
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            ViewSection.RequireType(document, viewFamilyTypeId, ViewFamily.Elevation);
            if (initialViewScale <= 0) throw new ArgumentException("The view scale must be positive.");
            return document.Add(new ElevationMarker { _scale = initialViewScale, TypeId = viewFamilyTypeId, Location = new LocationPoint(origin), CategoryValue = BuiltInCategory.OST_Elev });
        }

        /// <summary>The elevation looking out of the marker at index 0-3, a quarter turn apart.</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan)) throw new ArgumentException("Not a plan view: " + viewPlanId);
            if (index < 0 || index > 3 || _views[index] != null) throw new ArgumentException("The marker has no free index " + index + ".");
            double angle = index * Math.PI / 2;
            var origin = ((LocationPoint)Location!).Point;
            var view = new ViewSection { ViewType = ViewType.Elevation, TypeId = TypeId, Scale = _scale, Origin = origin, RightDirection = new XYZ(Math.Cos(angle), Math.Sin(angle), 0), UpDirection = XYZ.BasisZ };
            view.Name = document.UniqueViewName("Elevation ");
            document.Add(view);
            _views[index] = view.Id;
            return view;
        }
    }

    public class ViewSheet : View
    {
        private string _number = "";
        internal ViewSheet() { CategoryValue = BuiltInCategory.OST_Sheets; ViewType = ViewType.DrawingSheet; }
        internal override bool ShowsModel => false;

        /// <summary>Sheet numbers are unique.</summary>
        public string SheetNumber
        {
            get => _number;
            set
            {
                if (Document != null && Document.All<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The sheet number \"" + value + "\" is already in use.");
                _number = value;
            }
        }

        /// <summary>A new sheet numbered with the next free number; the title block type, if valid, is placed at its origin.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = new ViewSheet { Name = "Sheet" };
            document.Add(sheet);
            int n = 1;
            while (document.All<ViewSheet>().Any(s => s.SheetNumber == n.ToString())) n++;
            sheet.SheetNumber = n.ToString();
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                var symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (symbol?.CategoryValue != BuiltInCategory.OST_TitleBlocks) throw new ArgumentException("Not a title block type: " + titleBlockTypeId);
                document.Add(new FamilyInstance(symbol, XYZ.Zero) { OwnerViewId = sheet.Id });
            }
            return sheet;
        }

        public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(Document.All<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));

        /// <summary>
        /// A sheet lists only these three parameters and skips the base view parameters, so even
        /// Crop View is missing; a Revit sheet exposes many more.
        /// </summary>
        internal override IEnumerable<ParamSpec> ParamSpecs()
        {
            yield return Number;
            yield return SheetName;
            yield return ParamSpec.Comments;
        }

        private static readonly ParamSpec Number = new ParamSpec("Sheet Number", StorageType.String);
        private static readonly ParamSpec SheetName = new ParamSpec("Sheet Name", StorageType.String);

        internal override object? ReadParam(ParamSpec spec) => spec == Number ? SheetNumber : spec == SheetName ? Name : base.ReadParam(spec);

        internal override bool WriteParam(ParamSpec spec, object value)
        {
            if (spec == Number) SheetNumber = (string)value;
            else if (spec == SheetName) Name = (string)value;
            else return base.WriteParam(spec, value);
            return true;
        }
    }

    public class Viewport : Element
    {
        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        private XYZ _center = XYZ.Zero;

        /// <summary>False when the view is a sheet, template or schedule, or already sits on a sheet.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
            => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet) && !(view is ViewSchedule)
               && !view.IsTemplate && !document.All<Viewport>().Any(v => v.ViewId == viewId);

        /// <summary>
        /// The check above turns down any view already on a sheet, legends included, so a legend
        /// can be placed only once here; Revit lets a legend sit on several sheets.
        /// </summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new ArgumentException("The view " + viewId + " cannot be added to the sheet " + viewSheetId + ".");
            return document.Add(new Viewport { OwnerViewId = viewSheetId, ViewId = viewId, _center = point });
        }

        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ point) { Document.RequireTransaction(); _center = point; }

        /// <summary>The view's crop box on paper: its size over the view scale, around the box centre.</summary>
        public Outline GetBoxOutline()
        {
            var view = (View)Document.GetElement(ViewId)!;
            var crop = view.CropBox;
            double halfW = (crop.Max.X - crop.Min.X) / view.Scale / 2, halfH = (crop.Max.Y - crop.Min.Y) / view.Scale / 2;
            return new Outline(new XYZ(_center.X - halfW, _center.Y - halfH, 0), new XYZ(_center.X + halfW, _center.Y + halfH, 0));
        }

        internal override BoundingBoxXYZ? ComputeBox() { var o = GetBoxOutline(); return BoundingBoxXYZ.Of(o.MinimumPoint, o.MaximumPoint); }
        internal override IEnumerable<ElementId> DependsOn() { yield return ViewId; }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; } = XYZ.Zero;
        /// <summary>
        /// Always false in this stub; in Revit it is true for a revision schedule placed as part of
        /// a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new ArgumentException("Not a sheet: " + viewSheetId);
            if (!(document.GetElement(scheduleId) is ViewSchedule)) throw new ArgumentException("Not a schedule: " + scheduleId);
            return document.Add(new ScheduleSheetInstance { OwnerViewId = viewSheetId, ScheduleId = scheduleId, Point = origin });
        }

        internal override IEnumerable<ElementId> DependsOn() { yield return ScheduleId; }
    }

    public enum ScheduleSortOrder { Ascending, Descending }

    public sealed class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }
        public int IntegerValue { get; }
    }

    public sealed class SchedulableField
    {
        internal SchedulableField(string name) { Name = name; }
        internal string Name { get; }
        /// <summary>
        /// The document argument is ignored and the stored name is returned; Revit uses the
        /// document to resolve the field's name.
        /// </summary>
        public string GetName(Document document) => Name;
    }

    public sealed class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, string name) { FieldId = id; Name = name; }
        public ScheduleFieldId FieldId { get; }
        internal string Name { get; }
        public string GetName() => Name;
    }

    public sealed class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; set; }
    }

    /// <summary>The fields a schedule can show are the parameters its elements have.</summary>
    public sealed class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleSortGroupField> _sort = new List<ScheduleSortGroupField>();
        internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }
        public ElementId CategoryId => new ElementId(_schedule.ScheduledCategory);

        public IList<SchedulableField> GetSchedulableFields()
        {
            var document = _schedule.Document;
            IEnumerable<Element> sample = _schedule.ScheduledCategory == BuiltInCategory.OST_Sheets
                ? document.All<ViewSheet>().Cast<Element>().DefaultIfEmpty(new ViewSheet())
                : document.Elements.Values.Where(e => e.CategoryValue == _schedule.ScheduledCategory && !(e is ElementType)).DefaultIfEmpty(new Element());
            return sample.SelectMany(e => e.ParamSpecs()).Select(s => s.Name).Distinct().Select(n => new SchedulableField(n)).ToList();
        }

        public ScheduleField AddField(SchedulableField field)
        {
            _schedule.Document.RequireTransaction();
            if (_fields.Any(f => f.Name == field.Name)) throw new ArgumentException("The field " + field.Name + " is already in the schedule.");
            var added = new ScheduleField(new ScheduleFieldId(_fields.Count), field.Name);
            _fields.Add(added);
            return added;
        }

        public void AddSortGroupField(ScheduleSortGroupField field) { _schedule.Document.RequireTransaction(); _sort.Add(field); }
        public int GetFieldCount() => _fields.Count;
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule() { CategoryValue = BuiltInCategory.OST_Schedules; ViewType = ViewType.Schedule; Definition = new ScheduleDefinition(this); }
        internal override bool ShowsModel => false;
        internal BuiltInCategory ScheduledCategory { get; private set; }
        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var category = Category.GetCategory(document, categoryId) ?? throw new ArgumentException("Not a category: " + categoryId);
            var schedule = new ViewSchedule { ScheduledCategory = (BuiltInCategory)categoryId.Value };
            schedule.Name = document.UniqueViewName(category.Name + " Schedule ");
            return document.Add(schedule);
        }

        public static ViewSchedule CreateSheetList(Document document)
        {
            var schedule = new ViewSchedule { ScheduledCategory = BuiltInCategory.OST_Sheets };
            schedule.Name = document.UniqueViewName("Sheet List ");
            return document.Add(schedule);
        }

        internal override Element CloneForCopy()
        {
            var copy = (ViewSchedule)base.CloneForCopy();
            // The copy gets a new, empty definition, so a duplicated schedule here has no fields
            // or sort fields; a schedule duplicated in Revit keeps its fields and sorting.
            copy.Definition = new ScheduleDefinition(copy);
            return copy;
        }
    }

    // ── View filters ────────────────────────────────────────────────────────

    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);
    }

    internal sealed class ParameterRule : FilterRule
    {
        private readonly ElementId _parameterId;
        private readonly Func<Parameter, bool> _test;
        public ParameterRule(ElementId parameterId, Func<Parameter, bool> test) { _parameterId = parameterId; _test = test; }
        internal override bool Passes(Element element) => element.Parameters.Where(p => p.Id == _parameterId).Any(p => p.HasValue && _test(p));
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new ParameterRule(parameter, p => (p.AsString() ?? "").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new ParameterRule(parameter, p => string.Equals(p.AsString(), value, StringComparison.OrdinalIgnoreCase));
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new ParameterRule(parameter, p => p.AsInteger() == value);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new ParameterRule(parameter, p => Math.Abs(Number(p) - value) <= epsilon);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new ParameterRule(parameter, p => Number(p) > value + epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new ParameterRule(parameter, p => Number(p) < value - epsilon);
        private static double Number(Parameter p) => p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsDouble();
    }

    public sealed class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        internal override bool Passes(Element element) => _rules.All(r => r.Passes(element));
    }

    public class ParameterFilterElement : Element
    {
        private List<long> _categories = new List<long>();
        private ElementFilter? _filter;

        /// <summary>A named filter over the categories; names are unique.</summary>
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            if (document.All<ParameterFilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A filter named " + name + " already exists.");
            return document.Add(new ParameterFilterElement { Name = name, _categories = categories.Select(c => c.Value).ToList() });
        }

        public bool SetElementFilter(ElementFilter filter) { Document.RequireTransaction(); _filter = filter; return true; }
        internal bool Matches(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value) && (_filter == null || _filter.Passes(element));
    }

    // ── Export options ──────────────────────────────────────────────────────

    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions
    {
        internal List<ElementId> ViewIds = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public string FilePath { get; set; } = "";
        public void SetViewsAndSheets(IList<ElementId> views) => ViewIds = views.ToList();
    }

    public class PDFExportOptions
    {
        public string? FileName { get; set; }
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
    }
}
