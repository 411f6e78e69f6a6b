// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api, .DocumentParts): not the real product.
// Models and their item trees: property categories, boxes, hidden flags, colour and transform overrides,
// and property searches over every item of the document.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Navisworks.Api
{
    public class Model
    {
        internal Model(string fileName, ModelItem root) { FileName = fileName; RootItem = root; }
        public string FileName { get; }
        public ModelItem RootItem { get; }
    }

    public class ModelItem
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();
        private readonly List<PropertyCategory> _categories = new List<PropertyCategory>();

        /// <summary>Every item carries the "Item" category (internal name LcOaNode) with its name and class name, which the searches look for.</summary>
        internal ModelItem(Guid id, string name, string className, BoundingBox3D? box, ModelItem? parent)
        {
            InstanceGuid = id; DisplayName = name; ClassName = className; OwnBox = box; Parent = parent;
            parent?._children.Add(this);
            var item = new PropertyCategory("LcOaNode", "Item");
            item.Add("Name", "Name", VariantData.FromDisplayString(name));
            item.Add("LcOaSceneBaseClassUserName", "Class Name", VariantData.FromDisplayString(className));
            _categories.Add(item);
        }

        public Guid InstanceGuid { get; }
        public string DisplayName { get; }
        public string ClassName { get; }
        /// <summary>The stand-in keeps one class name, shown to users and used inside alike.</summary>
        public string ClassDisplayName => ClassName;
        public bool HasGeometry => OwnBox != null;
        public bool IsHidden { get; internal set; }
        public ModelItem? Parent { get; }
        public IReadOnlyList<ModelItem> Children => _children;
        public IReadOnlyList<PropertyCategory> PropertyCategories => _categories;

        internal BoundingBox3D? OwnBox { get; }
        internal Vector3D? Offset { get; set; }
        internal Color? OverrideColor { get; set; }

        internal void AddCategory(PropertyCategory category) => _categories.Add(category);

        /// <summary>The item, then its parent, up to the model's root item.</summary>
        public IEnumerable<ModelItem> AncestorsAndSelf { get { for (var i = this; i != null; i = i.Parent) yield return i; } }

        internal IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(_children.SelectMany(c => c.DescendantsAndSelf));

        /// <summary>The item's own box and its descendants' boxes, moved by the transform overrides of the item and its ancestors.</summary>
        public BoundingBox3D BoundingBox()
        {
            var own = PlacedBox == null ? Enumerable.Empty<BoundingBox3D>() : new[] { PlacedBox };
            return BoundingBox3D.Union(own.Concat(_children.Where(c => c.DescendantsAndSelf.Any(d => d.HasGeometry)).Select(c => c.BoundingBox())))
                   ?? new BoundingBox3D();
        }

        internal BoundingBox3D? PlacedBox => OwnBox?.Moved(TotalOffset());

        private Vector3D TotalOffset()
        {
            double x = 0, y = 0, z = 0;
            for (var i = this; i != null; i = i.Parent)
                if (i.Offset != null) { x += i.Offset.X; y += i.Offset.Y; z += i.Offset.Z; }
            return new Vector3D(x, y, z);
        }
    }

    public class ModelItemCollection : Collection<ModelItem>
    {
        public void AddRange(IEnumerable<ModelItem> items) { foreach (var i in items) Add(i); }
        public BoundingBox3D BoundingBox() => BoundingBox3D.Union(this.Select(i => i.BoundingBox())) ?? new BoundingBox3D();
    }

    public class PropertyCategory
    {
        private readonly List<DataProperty> _properties = new List<DataProperty>();
        internal PropertyCategory(string name, string displayName) { Name = name; DisplayName = displayName; }
        internal string Name { get; }
        public string DisplayName { get; }
        public IReadOnlyList<DataProperty> Properties => _properties;
        internal void Add(string name, string displayName, VariantData value) => _properties.Add(new DataProperty(name, displayName, value));
    }

    public class DataProperty
    {
        internal DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
        internal string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    /// <summary>A property value: text (a display string) or a number, kept as its invariant text.</summary>
    public class VariantData
    {
        private readonly string _text;
        internal VariantData(string text, bool isDisplayString) { _text = text; IsDisplayString = isDisplayString; }
        public bool IsDisplayString { get; }
        public static VariantData FromDisplayString(string text) => new VariantData(text, true);
        internal static VariantData FromDouble(double value) => new VariantData(value.ToString(CultureInfo.InvariantCulture), false);
        public string ToDisplayString() => _text;
        public override string ToString() => _text;
    }

    /// <summary>Matches items holding a property, by category and property name (internal or display name, ignoring case).</summary>
    public class SearchCondition
    {
        private readonly string _category, _property;
        private readonly Func<VariantData, bool> _test;

        private SearchCondition(string category, string property, Func<VariantData, bool> test) { _category = category; _property = property; _test = test; }

        public static SearchCondition HasPropertyByName(string category, string property) => new SearchCondition(category, property, _ => true);
        public static SearchCondition HasPropertyByDisplayName(string category, string property) => new SearchCondition(category, property, _ => true);

        /// <summary>Case-insensitive substring of the value's text.</summary>
        public SearchCondition DisplayStringContains(string text)
            => new SearchCondition(_category, _property, v => v.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Case-insensitive wildcard match of the whole value's text: * any run, ? one character.</summary>
        public SearchCondition DisplayStringWildcard(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return new SearchCondition(_category, _property, v => regex.IsMatch(v.ToString()));
        }

        /// <summary>The same value text, case-sensitive.</summary>
        public SearchCondition EqualValue(VariantData value)
            => new SearchCondition(_category, _property, v => string.Equals(v.ToString(), value.ToString(), StringComparison.Ordinal));

        internal bool Matches(ModelItem item)
            => item.PropertyCategories.Where(c => Named(c.Name, c.DisplayName, _category))
                   .SelectMany(c => c.Properties).Any(p => Named(p.Name, p.DisplayName, _property) && _test(p.Value));

        private static bool Named(string name, string displayName, string wanted)
            => string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(displayName, wanted, StringComparison.OrdinalIgnoreCase);
    }

    public class Search
    {
        public Collection<SearchCondition> SearchConditions { get; } = new Collection<SearchCondition>();
        /// <summary>The items searched, with their descendants; empty until filled (SelectAll: every model).</summary>
        public Selection Selection { get; } = new Selection();

        /// <summary>Every item of the selection and below it, in tree order, that meets all the conditions.</summary>
        public ModelItemCollection FindAll(Document document, bool _)
        {
            var found = new ModelItemCollection();
            var scope = Selection.All ? document.Models.RootItemDescendantsAndSelf : Selection.Items.SelectMany(i => i.DescendantsAndSelf).Distinct();
            foreach (var item in scope)
                if (SearchConditions.All(c => c.Matches(item))) found.Add(item);
            return found;
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : IEnumerable<Model>
    {
        internal List<Model> List { get; } = new List<Model>();
        public int Count => List.Count;
        public IEnumerator<Model> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Every item of every model, roots included, in tree order.</summary>
        public IEnumerable<ModelItem> RootItemDescendantsAndSelf => List.SelectMany(m => m.RootItem.DescendantsAndSelf).ToList();

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden) { foreach (var i in items.ToList()) i.IsHidden = hidden; }
        public void ResetAllHidden() => SetHidden(RootItemDescendantsAndSelf, false);

        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) i.OverrideColor = color; }
        public void ResetAllPermanentMaterials() { foreach (var i in RootItemDescendantsAndSelf) i.OverrideColor = null; }

        /// <summary>Replaces the items' transform override with this one; the items' boxes (and their descendants') move by it.</summary>
        public void OverridePermanentTransform(IEnumerable<ModelItem> items, Transform3D transform, bool _)
        {
            foreach (var i in items) i.Offset = transform.Translation;
        }

        public void ResetPermanentTransform(IEnumerable<ModelItem> items) { foreach (var i in items) i.Offset = null; }
        public void ResetAllPermanentTransforms() => ResetPermanentTransform(RootItemDescendantsAndSelf);
    }
}
