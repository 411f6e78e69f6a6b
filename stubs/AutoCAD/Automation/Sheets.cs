// Stand-in for the AutoCAD / Civil 3D .NET API (layouts, the layout manager, paper space viewports, views, plot
// settings, annotation scales, raster images, plan production view frames): not the real product. A drawing
// starts with the "Model" layout and one paper layout "Layout1"; each paper layout has its own paper space block.
// Plotting and view display are not rebuilt: what is set is kept and read back.
// The stand-in drawing file (DrawingFile.cs) may also hold, read here:
//   "blocks":     [ {"name","attributes":[{"tag","text","position","height","invisible"}]} ]
//   "layouts":    [ {"name","inserts":[{"block","position","attributes":{"TAG":"value"}}]} ]   (paper layouts, made when new)
//   "viewFrames": [ {"name","alignment","startStation","endStation","height","layer"} ]   (along the alignment's chord)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1, Scale1To1 = 16 }

    public sealed partial class Database
    {
        private ObjectId _layouts;
        private ObjectContextManager _contexts;

        /// <summary>The layout dictionary (ACAD_LAYOUT in the named objects dictionary); made on first use
        /// with "Model" on model space and "Layout1" on paper space.</summary>
        public ObjectId LayoutDictionaryId
        {
            get
            {
                lock (_objects)
                {
                    if (!_layouts.IsNull) return _layouts;
                    var nod = (DBDictionary)NamedObjectsDictionaryId.Obj;
                    var dict = new DBDictionary();
                    nod.SetKept("ACAD_LAYOUT", dict);
                    _layouts = dict.ObjectId;
                    var bt = (BlockTable)BlockTableId.Obj;
                    dict.SetKept("Model", new Layout { LayoutName = "Model", TabOrder = 0, BlockTableRecordId = bt[BlockTableRecord.ModelSpace], ModelType = true });
                    dict.SetKept("Layout1", new Layout { LayoutName = "Layout1", TabOrder = 1, BlockTableRecordId = bt[BlockTableRecord.PaperSpace] });
                    return _layouts;
                }
            }
        }

        public ObjectContextManager ObjectContextManager { get { lock (_objects) return _contexts ?? (_contexts = new ObjectContextManager(this)); } }
    }

    /// <summary>Plot settings: the paper and how the drawing sits on it.</summary>
    public partial class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; internal set; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "ANSI_B_(11.00_x_17.00_Inches)";
        /// <summary>Paper width and height in millimetres.</summary>
        public Point2d PlotPaperSize { get; internal set; } = new Point2d(431.8, 279.4);
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Inches;
        public PlotRotation PlotRotation { get; internal set; } = PlotRotation.Degrees000;

        public void CopyFrom(PlotSettings source)
        {
            Database?.TransactionManager.Touch(this);
            PlotConfigurationName = source.PlotConfigurationName; CanonicalMediaName = source.CanonicalMediaName;
            PlotPaperSize = source.PlotPaperSize; PlotPaperUnits = source.PlotPaperUnits; PlotRotation = source.PlotRotation;
        }
    }

    /// <summary>A layout: its name, tab position, the block that holds its entities, and its plot settings.</summary>
    public partial class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    /// <summary>The paper sizes the stand-in's plotter offers (name -> width x height in millimetres).</summary>
    public sealed partial class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        private static readonly Dictionary<string, Point2d> Media = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase)
        {
            { "ANSI_A_(8.50_x_11.00_Inches)", new Point2d(279.4, 215.9) }, { "ANSI_B_(11.00_x_17.00_Inches)", new Point2d(431.8, 279.4) },
            { "ANSI_C_(17.00_x_22.00_Inches)", new Point2d(558.8, 431.8) }, { "ANSI_D_(22.00_x_34.00_Inches)", new Point2d(863.6, 558.8) },
            { "ANSI_E_(34.00_x_44.00_Inches)", new Point2d(1117.6, 863.6) }, { "ISO_A4_(297.00_x_210.00_MM)", new Point2d(297, 210) },
            { "ISO_A3_(420.00_x_297.00_MM)", new Point2d(420, 297) }, { "ISO_A2_(594.00_x_420.00_MM)", new Point2d(594, 420) },
            { "ISO_A1_(841.00_x_594.00_MM)", new Point2d(841, 594) }, { "ISO_A0_(1189.00_x_841.00_MM)", new Point2d(1189, 841) },
            { "ARCH_C_(24.00_x_18.00_Inches)", new Point2d(609.6, 457.2) }, { "ARCH_D_(36.00_x_24.00_Inches)", new Point2d(914.4, 609.6) },
            { "ARCH_E_(48.00_x_36.00_Inches)", new Point2d(1219.2, 914.4) },
        };

        /// <summary>
        /// RefreshLists does nothing in this stub because its paper sizes are a fixed table, unlike
        /// AutoCAD, which reloads the plot devices and media available to the settings.
        /// </summary>
        public void RefreshLists(PlotSettings settings) { }

        /// <summary>
        /// Every settings object gets the same fixed list of media names here, whereas AutoCAD
        /// lists the media of the plot device that the settings name.
        /// </summary>
        public System.Collections.Specialized.StringCollection GetCanonicalMediaNameList(PlotSettings settings)
        {
            var list = new System.Collections.Specialized.StringCollection();
            foreach (var k in Media.Keys) list.Add(k);
            return list;
        }

        /// <summary>
        /// Any device name is stored without a check in this stub, unlike AutoCAD, which throws
        /// when it cannot find the named plot device.
        /// </summary>
        public void SetPlotConfigurationName(PlotSettings settings, string plotConfigurationName, string canonicalMediaName)
        {
            settings.PlotConfigurationName = plotConfigurationName ?? "None";
            if (canonicalMediaName != null) SetCanonicalMediaName(settings, canonicalMediaName);
        }

        public void SetCanonicalMediaName(PlotSettings settings, string mediaName)
        {
            if (!Media.TryGetValue(mediaName ?? "", out var size)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown paper size '" + mediaName + "'.");
            settings.Database?.TransactionManager.Touch(settings);
            settings.CanonicalMediaName = mediaName;
            settings.PlotPaperSize = size;
            settings.PlotPaperUnits = mediaName.StartsWith("ISO", StringComparison.OrdinalIgnoreCase) ? PlotPaperUnit.Millimeters : PlotPaperUnit.Inches;
        }

        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation)
        {
            settings.Database?.TransactionManager.Touch(settings);
            settings.PlotRotation = rotation;
        }
    }

    /// <summary>Creates, copies, deletes and switches the layouts of the working database.</summary>
    public sealed partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "No working database.");
        private static DBDictionary Dict(Database db) => (DBDictionary)db.LayoutDictionaryId.Obj;

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Database, string> CurrentNames = new System.Runtime.CompilerServices.ConditionalWeakTable<Database, string>();

        public string CurrentLayout
        {
            get { var db = Db; return CurrentNames.TryGetValue(db, out var n) && Dict(db).Contains(n) ? n : "Model"; }
            set
            {
                var db = Db;
                if (!Dict(db).Contains(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Layout '" + value + "' not found.");
                CurrentNames.Remove(db);
                CurrentNames.Add(db, ((Layout)Dict(db).GetAt(value).Obj).LayoutName);
                db.TileMode = string.Equals(value, "Model", StringComparison.OrdinalIgnoreCase);
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var d = Dict(Db);
            return d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        }

        /// <summary>A new paper layout with its own (empty) paper space block, last in tab order.</summary>
        public ObjectId CreateLayout(string newLayoutName) => CreateLayout(Db, newLayoutName);

        internal static ObjectId CreateLayout(Database db, string newLayoutName)
        {
            var d = Dict(db);
            if (string.IsNullOrWhiteSpace(newLayoutName) || d.Contains(newLayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "Layout '" + newLayoutName + "' exists or is not a valid name.");
            var bt = (BlockTable)db.BlockTableId.Obj;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btrId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n });
            var layout = new Layout { LayoutName = newLayoutName, BlockTableRecordId = btrId, TabOrder = d.Count };
            return d.SetAt(newLayoutName, layout);
        }

        /// <summary>A copy of a layout (plot settings and every entity of its block) under a new name.</summary>
        public void CopyLayout(string copyname, string newname)
        {
            var db = Db;
            var src = GetLayoutId(copyname);
            if (src.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Layout '" + copyname + "' not found.");
            var id = CreateLayout(newname);
            var srcLayout = (Layout)src.Obj;
            var layout = (Layout)id.Obj;
            layout.CopyFrom(srcLayout);
            var target = (BlockTableRecord)layout.BlockTableRecordId.Obj;
            foreach (var e in ((BlockTableRecord)srcLayout.BlockTableRecordId.Obj).Entities.ToList())
            {
                var copy = (Entity)e.Clone();
                target.AppendEntity(copy);
            }
        }

        public void DeleteLayout(string delname)
        {
            var db = Db;
            var id = GetLayoutId(delname);
            if (id.IsNull || string.Equals(delname, "Model", StringComparison.OrdinalIgnoreCase)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Layout '" + delname + "' cannot be deleted.");
            var layout = (Layout)id.Obj;
            if (string.Equals(CurrentLayout, layout.LayoutName, StringComparison.OrdinalIgnoreCase)) CurrentNames.Remove(db);
            layout.Erase();
            Dict(db).Remove(delname);
        }
    }

    /// <summary>A paper space viewport: a window (center, width, height on the sheet) onto model space
    /// (view center, view height, twist); its scale is paper height / view height.</summary>
    public sealed partial class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewHeight { get; set; } = 100;
        public double TwistAngle { get; set; }
        public bool Locked { get; set; }
        public bool On { get; set; }
        public AnnotationScale AnnotationScale { get; set; }
        public StandardScaleType StandardScale { get; set; } = StandardScaleType.ScaleToFit;

        /// <summary>Number 1 is the paper space view itself; the stand-in numbers others by handle order from 2.</summary>
        public int Number
        {
            get
            {
                if (!(OwnerId.Obj is BlockTableRecord owner) || !On) return -1;
                var vps = owner.Entities.OfType<Viewport>().Where(v => v.On).OrderBy(v => v.Handle.Value).ToList();
                return vps.IndexOf(this) + 2;
            }
        }

        /// <summary>Paper height over view height; setting it sets the view height and makes the scale custom.</summary>
        public double CustomScale
        {
            get => ViewHeight > 0 ? Height / ViewHeight : 1;
            set { if (value > 0) ViewHeight = Height / value; StandardScale = StandardScaleType.CustomScale; }
        }

        public override Extents3d GeometricExtents =>
            new Extents3d(new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z), new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z));

        public override void TransformBy(Matrix3d transform)
        {
            double k = transform.ScaleFactor;
            CenterPoint = CenterPoint.TransformBy(transform); Width *= k; Height *= k;
        }
    }

    /// <summary>A named view: its center and size in the view plane, target and direction.</summary>
    public sealed partial class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        internal ViewTableRecord Copy() => new ViewTableRecord { Name = Name, CenterPoint = CenterPoint, Height = Height, Width = Width, Target = Target, ViewDirection = ViewDirection, ViewTwist = ViewTwist };
    }

    /// <summary>The context collections of a database; "ACDB_ANNOTATIONSCALES" holds the standard scales.</summary>
    public sealed partial class ObjectContextManager
    {
        private readonly Dictionary<string, ObjectContextCollection> _collections = new Dictionary<string, ObjectContextCollection>(StringComparer.OrdinalIgnoreCase);
        internal ObjectContextManager(Database db)
        {
            var scales = new ObjectContextCollection("ACDB_ANNOTATIONSCALES");
            foreach (var d in new[] { 1.0, 2, 4, 5, 8, 10, 16, 20, 30, 40, 50, 100, 200, 250, 500, 1000, 2000, 5000 })
                scales.AddContext(new AnnotationScale { Name = "1:" + d, PaperUnits = 1, DrawingUnits = d });
            _collections[scales.Name] = scales;
        }
        public ObjectContextCollection GetContextCollection(string collectionName) => _collections.TryGetValue(collectionName ?? "", out var c) ? c : null;
    }

    public partial class ObjectContextCollection : IEnumerable<ObjectContext>
    {
        private readonly List<ObjectContext> _items = new List<ObjectContext>();
        internal ObjectContextCollection(string name) { Name = name; }
        public string Name { get; }
        public void AddContext(ObjectContext context)
        {
            if (_items.Any(c => string.Equals(c.Name, context.Name, StringComparison.OrdinalIgnoreCase))) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + context.Name);
            _items.Add(context);
        }
        public IEnumerator<ObjectContext> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ObjectContext
    {
        public string Name { get; set; } = "";
    }

    /// <summary>An annotation scale: PaperUnits on paper show DrawingUnits of the drawing.</summary>
    public partial class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
    }

    /// <summary>An image file shown in the drawing (the stand-in keeps its name and placement only).</summary>
    public sealed partial class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        /// <summary>Loading only checks that the file exists; the stand-in reads no pixels.</summary>
        public void Load()
        {
            if (!System.IO.File.Exists(SourceFileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "Image file not found: " + SourceFileName);
        }
        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Obj;
            return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database db)
        {
            var id = GetImageDictionary(db);
            return id.IsNull ? ((DBDictionary)db.NamedObjectsDictionaryId.Obj).SetAt("ACAD_IMAGE_DICT", new DBDictionary()) : id;
        }
    }

    /// <summary>A placed image: its definition and the rectangle (origin, U and V edges) it fills.</summary>
    public sealed partial class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public bool ShowImage { get; set; }
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        /// <summary>
        /// AssociateRasterDef has an empty body here, so only ImageDefId ties an image to its
        /// definition, unlike AutoCAD, where the call links the image to that definition.
        /// </summary>
        public void AssociateRasterDef(RasterImageDef imageDef) { }
        /// <summary>
        /// EnableReactors does nothing in this stub; in AutoCAD it switches on the reactors that
        /// keep raster images and their definitions in step.
        /// </summary>
        public static void EnableReactors(bool enable) { }
        public override Extents3d GeometricExtents
        {
            get
            {
                var o = Orientation.Origin; var u = Orientation.Xaxis; var v = Orientation.Yaxis;
                return Extents3d.Of(new[] { o, o + u, o + v, o + u + v });
            }
        }
        public override void TransformBy(Matrix3d transform) =>
            Orientation = new CoordinateSystem3d(Orientation.Origin.TransformBy(transform), Orientation.Xaxis.TransformBy(transform), Orientation.Yaxis.TransformBy(transform));
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The sheet part of the stand-in drawing file: block definitions with attributes, inserts of them on
    /// paper layouts (with their attribute references, as an insert makes them) and view frames.</summary>
    internal static partial class StandInDrawingFile
    {
        static partial void ReadSheets(Database db, JObject root);
        static partial void ReadSheets(Database db, JObject root)
        {
            var bt = (BlockTable)db.BlockTableId.Obj;
            foreach (JObject b in root["blocks"] as JArray ?? new JArray())
            {
                var btr = new BlockTableRecord { Name = (string)b["name"] };
                bt.Add(btr);
                foreach (JObject a in b["attributes"] as JArray ?? new JArray())
                    btr.AppendEntity(new AttributeDefinition { Tag = (string)a["tag"], TextString = (string)a["text"] ?? "", Position = P(a["position"]), Height = (double?)a["height"] ?? 2.5, Invisible = (bool?)a["invisible"] ?? false });
            }

            foreach (JObject l in root["layouts"] as JArray ?? new JArray())
            {
                string name = (string)l["name"];
                var dict = (DBDictionary)db.LayoutDictionaryId.Obj;
                var layout = (Layout)(dict.Contains(name) ? dict.GetAt(name) : LayoutManager.CreateLayout(db, name)).Obj;
                var space = (BlockTableRecord)layout.BlockTableRecordId.Obj;
                foreach (JObject i in l["inserts"] as JArray ?? new JArray())
                {
                    var def = (BlockTableRecord)bt[(string)i["block"]].Obj;
                    var br = new BlockReference(P(i["position"]), def.ObjectId);
                    space.AppendEntity(br);
                    foreach (var ad in def.Entities.OfType<AttributeDefinition>().Where(d => !d.Invisible))
                    {
                        var ar = new AttributeReference();
                        ar.SetAttributeFromBlock(ad, br.BlockTransform);
                        ar.TextString = (string)i["attributes"]?[ad.Tag] ?? ar.TextString;
                        br.AttributeCollection.AppendAttribute(ar);
                    }
                }
            }

            foreach (JObject f in root["viewFrames"] as JArray ?? new JArray())
            {
                var alignmentId = Civil.ApplicationServices.CivilDocument.Of(db).GetAlignmentIds().Cast<ObjectId>()
                    .First(id => ((Civil.DatabaseServices.Alignment)id.Obj).Name == (string)f["alignment"]);
                Civil.ApplicationServices.CivilDocument.ModelSpace(db).AppendEntity(
                    Civil.DatabaseServices.ViewFrame.Along(alignmentId, (double)f["startStation"], (double)f["endStation"], (double?)f["height"] ?? 100, (string)f["name"], EnsureLayer(db, (string)f["layer"] ?? "0")));
            }
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>A plan production view frame: a Width x Height rectangle whose Ocs origin is its lower-left
    /// corner and whose X axis runs along the alignment from StartStation to EndStation.</summary>
    public sealed partial class ViewFrame : Entity
    {
        public ObjectId AlignmentId { get; internal set; }
        public double StartStation { get; internal set; }
        public double EndStation { get; internal set; }
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public CoordinateSystem3d Ocs { get; internal set; }

        /// <summary>The frame over the chord between the two stations, height across it, centred on the alignment.</summary>
        internal static ViewFrame Along(ObjectId alignmentId, double startStation, double endStation, double height, string name, string layer)
        {
            var a = (Alignment)alignmentId.Obj;
            double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
            a.PointLocation(startStation, 0, ref x1, ref y1);
            a.PointLocation(endStation, 0, ref x2, ref y2);
            var along = new Vector3d(x2 - x1, y2 - y1, 0);
            var x = along.GetNormal();
            var y = new Vector3d(-x.Y, x.X, 0);
            return new ViewFrame
            {
                Name = name ?? "", Layer = layer, AlignmentId = alignmentId, StartStation = startStation, EndStation = endStation,
                Width = along.Length, Height = height, Ocs = new CoordinateSystem3d(new Point3d(x1, y1, 0) - y * (height / 2), x, y),
            };
        }

        private IEnumerable<Point3d> Corners
        {
            get
            {
                var o = Ocs.Origin; var u = Ocs.Xaxis * Width; var v = Ocs.Yaxis * Height;
                return new[] { o, o + u, o + u + v, o + v };
            }
        }

        public override Extents3d GeometricExtents => Extents3d.Of(Corners);

        public override void TransformBy(Matrix3d transform) =>
            Ocs = new CoordinateSystem3d(Ocs.Origin.TransformBy(transform), Ocs.Xaxis.TransformBy(transform).GetNormal(), Ocs.Yaxis.TransformBy(transform).GetNormal());
    }
}
