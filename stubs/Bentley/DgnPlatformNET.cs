// Stand-in for the host's DGN API (Bentley.DgnPlatformNET, .Elements, .DgnEC): not the real product.
// A design file holds models and a level table; a model holds graphic elements (lines, line strings,
// arcs, text) in storage units (UOR); what is set on an element is stored and read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
    public class DgnFile
    {
        internal readonly string FileName;
        internal readonly FileLevelCache Levels;
        internal readonly List<DgnModel> Models = new List<DgnModel>();
        internal readonly Dictionary<string, DgnTextStyle> TextStyles = new Dictionary<string, DgnTextStyle>(StringComparer.OrdinalIgnoreCase);
        internal long NextElementId = 1000;

        internal DgnFile(string fileName) { FileName = fileName; Levels = new FileLevelCache(this); }
        public string GetFileName() => FileName;
    }

    public class ModelInfo
    {
        public double UorPerMaster { get; internal set; } = 1.0;
        /// <summary>Read only by reflection (its Label) in the code.</summary>
        public UnitDefinition MasterUnit { get; } = new UnitDefinition();
    }

    public class UnitDefinition
    {
        public string Label { get; internal set; } = "m";
    }

    public class DgnModelRef
    {
        internal readonly ModelInfo Info = new ModelInfo();
        public ModelInfo GetModelInfo() => Info;
    }

    /// <summary>A reference attachment as seen from the model that attaches it.</summary>
    public class DgnAttachment
    {
        public string AttachDescription { get; internal set; } = "";
        public string AttachFileName { get; internal set; } = "";
        public string AttachModelName { get; internal set; } = "";
    }

    public class DgnModel : DgnModelRef
    {
        internal readonly DgnFile File;
        internal readonly List<Element> Elements = new List<Element>();
        internal DgnAttachment? Attachment;

        internal DgnModel(DgnFile file, string name) { File = file; ModelName = name; file.Models.Add(this); }

        public string ModelName { get; }
        public bool IsDgnAttachment => Attachment != null;
        public DgnAttachment? AsDgnAttachment() => Attachment;
        public DgnFile GetDgnFile() => File;
        public FileLevelCache GetFileLevelCache() => File.Levels;
        public IEnumerable<Element> GetGraphicElements() => Elements.ToList();

        public void GetRange(out DRange3d range)
        {
            range = DRange3d.NullRange;
            foreach (var e in Elements.OfType<DisplayableElement>())
            {
                e.CalcElementRange(out var r);
                if (!r.IsNull()) { range.Extend(r.Low); range.Extend(r.High); }
            }
        }
    }

    public struct LevelId : IEquatable<LevelId>
    {
        internal readonly uint Value;
        internal LevelId(uint value) { Value = value; }
        public bool Equals(LevelId other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is LevelId o && Equals(o);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(LevelId a, LevelId b) => a.Value == b.Value;
        public static bool operator !=(LevelId a, LevelId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class LevelHandle
    {
        internal LevelHandle(string name, LevelId id) { Name = name; LevelId = id; }
        public string Name { get; }
        public LevelId LevelId { get; }
        internal LevelDefinitionColor? Color;
    }

    public class EditLevelHandle : LevelHandle
    {
        internal EditLevelHandle(string name, LevelId id) : base(name, id) { }
        public void SetByLevelColor(LevelDefinitionColor color) => Color = color;
    }

    public class LevelDefinitionColor
    {
        internal readonly uint Index;
        public LevelDefinitionColor(uint index, DgnFile file) { Index = index; }
    }

    public class LevelCache
    {
        internal readonly List<LevelHandle> Handles = new List<LevelHandle>();
        public IEnumerable<LevelHandle> GetHandles() => Handles.ToList();
    }

    /// <summary>The file's level table; it starts with the level "Default".</summary>
    public class FileLevelCache : LevelCache
    {
        private readonly DgnFile _file;
        internal FileLevelCache(DgnFile file) { _file = file; CreateLevel("Default"); }

        internal LevelId DefaultLevel => Handles[0].LevelId;

        public LevelHandle? GetLevelByName(string name)
            => Handles.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));

        public EditLevelHandle CreateLevel(string name)
        {
            var handle = new EditLevelHandle(name, new LevelId((uint)(64 + Handles.Count)));
            Handles.Add(handle);
            return handle;
        }

        public bool IsLevelUsedInFile(LevelId id) => _file.Models.Any(m => m.Elements.Any(e => e.LevelId == id));

        /// <summary>Saves the level table to the file; the file lives in memory, so the table already holds it.</summary>
        public void Write() { }
    }

    public class ElementPropertiesSetter
    {
        private LevelId? _level;
        private uint? _color, _weight;
        private bool _entire;

        public void SetLevel(LevelId id) => _level = id;
        public void SetChangeEntireElement(bool entire) => _entire = entire;
        public void SetColor(uint color) => _color = color;
        public void SetWeight(uint weight) => _weight = weight;

        public bool Apply(Element element)
        {
            if (_level.HasValue) element.LevelId = _level.Value;
            if (_color.HasValue) element.Color = _color.Value;
            if (_weight.HasValue) element.Weight = _weight.Value;
            return true;
        }
    }

    public enum TextStyleProperty { Height, Width }

    public class DgnTextStyle
    {
        internal readonly string Name;
        internal double Height = 1, Width = 1;
        public DgnTextStyle(string name, DgnFile file) { Name = name; }

        public static DgnTextStyle? GetByName(string name, DgnFile file)
            => file.TextStyles.TryGetValue(name, out var style) ? style : null;

        public void SetProperty(TextStyleProperty property, double value)
        {
            if (property == TextStyleProperty.Height) Height = value; else Width = value;
        }

        public void Add(DgnFile file) => file.TextStyles[Name] = this;
    }

    public struct TextQueryOptions { }

    public class TextPartId { }

    public class TextPartIdCollection : IEnumerable<TextPartId>, IDisposable
    {
        internal readonly List<TextPartId> Ids = new List<TextPartId>();
        public IEnumerator<TextPartId> GetEnumerator() => Ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class RunProperties
    {
        public DPoint2d FontSize { get; internal set; }
    }

    public class TextBlock : IDisposable
    {
        internal readonly DgnTextStyle Style;
        internal readonly DgnModel Model;
        internal string Text = "";
        internal DPoint3d Origin;

        public TextBlock(DgnTextStyle style, DgnModel model) { Style = style; Model = model; }
        public void AppendText(string text) => Text += text;
        public void SetUserOrigin(DPoint3d origin) => Origin = origin;
        public DPoint3d GetUserOrigin() => Origin;
        /// <summary>
        /// Returns an all-zero matrix in this stub, whereas the real text block returns its
        /// rotation matrix, which is the identity when the text is unrotated.
        /// </summary>
        public DMatrix3d GetOrientation() => default;
        public RunProperties GetRunPropertiesForAdd() => new RunProperties { FontSize = new DPoint2d(Style.Width, Style.Height) };
        public override string ToString() => Text;
        public void Dispose() { }
    }

    public class TextString : IDisposable
    {
        internal string? Value;
        public double Height { get; internal set; }
        public DMatrix3d Rotation { get; internal set; }
        public DPoint3d Origin { get; internal set; }
        public string? GetString() => Value;
        public void Dispose() { }
    }

    public enum ElementType { Line, LineString, Shape, ComplexString, ComplexShape, Ellipse, Arc, Text, TextNode, PointString, Curve, BsplineCurve }
}

namespace Bentley.DgnPlatformNET.DgnEC
{
    // DraftLevelModeling imports this namespace but uses nothing from it.
    internal static class NamespaceMarker { }
}

namespace Bentley.DgnPlatformNET.Elements
{
    public abstract class Element
    {
        internal DgnModel? Model;
        internal uint Color, Weight;

        protected Element(DgnModel? model)
        {
            Model = model;
            if (model != null) LevelId = model.File.Levels.DefaultLevel;
        }

        public abstract ElementType ElementType { get; }
        public long ElementId { get; internal set; }
        public LevelId LevelId { get; internal set; }
        public bool IsDeleted { get; private set; }
        /// <summary>
        /// IsGraphics is fixed at true in this stub, whereas the real element reports false for
        /// non-graphic elements.
        /// </summary>
        public bool IsGraphics => true;

        public void AddToModel()
        {
            if (Model == null) throw new InvalidOperationException("Element has no model.");
            ElementId = ++Model.File.NextElementId;
            Model.Elements.Add(this);
        }

        public virtual void DeleteFromModel()
        {
            if (Model == null || !Model.Elements.Remove(this)) throw new InvalidOperationException("Element is not in a model.");
            IsDeleted = true;
        }

        /// <summary>A template element gives a new element its level, color and weight.</summary>
        internal void CopySymbology(Element? template)
        {
            if (template == null) return;
            LevelId = template.LevelId;
            Color = template.Color;
            Weight = template.Weight;
        }

        /// <summary>Writes this element in place of the stored element with the same id.</summary>
        public void ReplaceInModel(Element original)
        {
            int i = Model?.Elements.FindIndex(e => e.ElementId == original.ElementId) ?? -1;
            if (i < 0) throw new InvalidOperationException("Element is not in a model.");
            ElementId = original.ElementId;
            Model!.Elements[i] = this;
        }
    }

    public abstract class DisplayableElement : Element
    {
        protected DisplayableElement(DgnModel? model) : base(model) { }
        internal abstract IEnumerable<DPoint3d> RangePoints();
        public void CalcElementRange(out DRange3d range) => range = DRange3d.Of(RangePoints());
    }

    public class LineElement : DisplayableElement
    {
        internal readonly DSegment3d Segment;
        public LineElement(DgnModel model, Element? template, DSegment3d segment) : base(model) { Segment = segment; CopySymbology(template); }
        public override ElementType ElementType => ElementType.Line;
        public CurveVector GetCurveVector() => CurveVector.Of(new CurvePrimitive { Line = Segment });
        internal override IEnumerable<DPoint3d> RangePoints() => new[] { Segment.StartPoint, Segment.EndPoint };
    }

    public abstract class LineStringBaseElement : DisplayableElement
    {
        internal readonly DPoint3d[] Points;
        protected LineStringBaseElement(DgnModel model, DPoint3d[] points) : base(model) { Points = points.ToArray(); }
        public CurveVector GetCurveVector() => CurveVector.Of(new CurvePrimitive { Points = Points.ToList() });
        internal override IEnumerable<DPoint3d> RangePoints() => Points;
    }

    public class LineStringElement : LineStringBaseElement
    {
        public LineStringElement(DgnModel model, Element? template, DPoint3d[] points) : base(model, points) { CopySymbology(template); }
        public override ElementType ElementType => ElementType.LineString;
    }

    public abstract class EllipticArcBaseElement : DisplayableElement
    {
        internal readonly DEllipse3d Ellipse;
        protected EllipticArcBaseElement(DgnModel model, DEllipse3d ellipse) : base(model) { Ellipse = ellipse; }
        public CurveVector GetCurveVector() => CurveVector.Of(new CurvePrimitive { Arc = Ellipse });
        internal override IEnumerable<DPoint3d> RangePoints() => Ellipse.RangePoints();
    }

    public class ArcElement : EllipticArcBaseElement
    {
        internal ArcElement(DgnModel model, DEllipse3d ellipse) : base(model, ellipse) { }
        public override ElementType ElementType => ElementType.Arc;
    }

    public class EllipseElement : EllipticArcBaseElement
    {
        internal EllipseElement(DgnModel model, DEllipse3d ellipse) : base(model, ellipse) { }
        public override ElementType ElementType => ElementType.Ellipse;
    }

    /// <summary>Text: one run whose width is the style width per character.</summary>
    public abstract class TextHandlerBase : DisplayableElement
    {
        internal readonly TextBlock Block;
        protected TextHandlerBase(TextBlock block) : base(block.Model) { Block = block; }

        /// <summary>
        /// The template is ignored in this stub, so the new text keeps the model's default level
        /// and zero color and weight. The real handler takes the symbology from the template
        /// element.
        /// </summary>
        public static Element CreateElement(Element? template, TextBlock block) => new TextElement(block);

        /// <summary>
        /// Always yields exactly one part, whatever the options, and that part is the whole block.
        /// The real call returns one id for each text part that matches the query.
        /// </summary>
        public TextPartIdCollection GetTextPartIds(TextQueryOptions options)
        {
            var ids = new TextPartIdCollection();
            ids.Ids.Add(new TextPartId());
            return ids;
        }

        public TextBlock GetTextPart(TextPartId id) => Block;

        internal override IEnumerable<DPoint3d> RangePoints()
        {
            var o = Block.Origin;
            return new[] { o, new DPoint3d(o.X + Block.Style.Width * Block.Text.Length, o.Y + Block.Style.Height, o.Z) };
        }
    }

    public class TextElement : TextHandlerBase
    {
        internal TextElement(TextBlock block) : base(block) { }
        public override ElementType ElementType => ElementType.Text;

        /// <summary>
        /// Only the string, height and origin are filled here, so Rotation keeps its all-zero
        /// default. The real call also fills in the text's rotation.
        /// </summary>
        public void InitTextString(TextString textString)
        {
            textString.Value = Block.Text;
            textString.Height = Block.Style.Height;
            textString.Origin = Block.Origin;
        }
    }

    // Element kinds the code tests with is/as; the stand-in's files hold none of them.
    public abstract class ShapeElement : LineStringBaseElement { private ShapeElement() : base(null!, new DPoint3d[0]) { } }
    public abstract class TextNodeElement : TextHandlerBase { private TextNodeElement(TextBlock b) : base(b) { } }
    public abstract class ComplexShapeElement : DisplayableElement { private ComplexShapeElement() : base(null) { } }
    public abstract class ChainHeaderElement : DisplayableElement { private protected ChainHeaderElement() : base(null) { } public CurveVector? GetCurveVector() => null; }
    public abstract class ComplexStringElement : ChainHeaderElement { private ComplexStringElement() { } }
    public abstract class CurveElement : DisplayableElement { private CurveElement() : base(null) { } public CurveVector? GetCurveVector() => null; }
    public abstract class BSplineCurveElement : DisplayableElement { private BSplineCurveElement() : base(null) { } public CurveVector? GetCurveVector() => null; }
    public abstract class PointStringElement : DisplayableElement { private PointStringElement() : base(null) { } public CurveVector? GetCurveVector() => null; }
}
