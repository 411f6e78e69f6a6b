// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api, .DocumentParts): not the real product.
// Geometry values, the application with its active document, the document and its parts, views and
// viewpoints. The document's state lives in memory; see Scene.cs for the file it can be opened from.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Timeliner;

namespace Autodesk.Navisworks.Api
{
    public class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBox3D
    {
        /// <summary>An empty box: both corners at the origin.</summary>
        public BoundingBox3D() : this(new Point3D(0, 0, 0), new Point3D(0, 0, 0)) { }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        internal BoundingBox3D Moved(Vector3D v)
            => new BoundingBox3D(new Point3D(Min.X + v.X, Min.Y + v.Y, Min.Z + v.Z), new Point3D(Max.X + v.X, Max.Y + v.Y, Max.Z + v.Z));

        internal static BoundingBox3D? Union(IEnumerable<BoundingBox3D> boxes)
        {
            BoundingBox3D? all = null;
            foreach (var b in boxes)
                all = all == null ? b : new BoundingBox3D(
                    new Point3D(Math.Min(all.Min.X, b.Min.X), Math.Min(all.Min.Y, b.Min.Y), Math.Min(all.Min.Z, b.Min.Z)),
                    new Point3D(Math.Max(all.Max.X, b.Max.X), Math.Max(all.Max.Y, b.Max.Y), Math.Max(all.Max.Z, b.Max.Z)));
            return all;
        }
    }

    /// <summary>A rotation as a quaternion: A, B, C the vector part, D the scalar part.</summary>
    public class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }

        /// <summary>Rotates a vector by this quaternion: v + 2w(q x v) + 2 q x (q x v).</summary>
        internal Vector3D Rotate(double x, double y, double z)
        {
            double tx = 2 * (B * z - C * y), ty = 2 * (C * x - A * z), tz = 2 * (A * y - B * x);
            return new Vector3D(x + D * tx + (B * tz - C * ty), y + D * ty + (C * tx - A * tz), z + D * tz + (A * ty - B * tx));
        }
    }

    /// <summary>Only translations are made by the code; that is all this transform holds.</summary>
    public class Transform3D
    {
        private Transform3D(Vector3D translation) { Translation = translation; }
        internal Vector3D Translation { get; }
        public static Transform3D CreateTranslation(Vector3D translation) => new Transform3D(translation);
    }

    /// <summary>A colour with components from 0 to 1.</summary>
    public class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        internal double R { get; }
        internal double G { get; }
        internal double B { get; }
    }

    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches }

    public class UserMessageEventArgs : EventArgs
    {
        public string Category { get; internal set; } = "";
        public string Source { get; internal set; } = "";
        public string Message { get; internal set; } = "";
        public string ExtendedMessage { get; internal set; } = "";
    }

    /// <summary>The running application: its active document and the messages it posts to the user.</summary>
    public static class Application
    {
        public static Document? ActiveDocument { get; internal set; }

        public static event EventHandler<UserMessageEventArgs>? UserMessagePosted;

        internal static void PostUserMessage(string category, string source, string message)
            => UserMessagePosted?.Invoke(null, new UserMessageEventArgs { Category = category, Source = source, Message = message });
    }

    public class Document
    {
        internal Document(string fileName, Units units)
        {
            FileName = CurrentFileName = fileName;
            Units = units;
            Models = new DocumentModels();
            CurrentSelection = new DocumentCurrentSelection();
            CurrentViewpoint = new DocumentCurrentViewpoint(ActiveView.Width / (double)ActiveView.Height);
        }

        /// <summary>The file the document was opened from; CurrentFileName is the one it was last opened from or saved to.</summary>
        public string FileName { get; }
        public string CurrentFileName { get; private set; }
        /// <summary>A document with no models loaded is clear.</summary>
        public bool IsClear => Models.Count == 0;
        public Units Units { get; }
        public DocumentModels Models { get; }
        public DocumentCurrentSelection CurrentSelection { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; }
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        public View ActiveView { get; } = new View(1280, 720);
        public DocumentGrids Grids { get; } = new DocumentGrids();
        internal DocumentClash Clash { get; } = new DocumentClash();
        internal DocumentTimeliner Timeliner { get; } = new DocumentTimeliner();
        internal Scene.File? Source { get; set; }

        /// <summary>Writes the document, with any transform overrides baked into the boxes, as a scene file.</summary>
        public void SaveFile(string fileName)
        {
            Scene.Save(this, fileName);
            CurrentFileName = fileName;
        }

        internal ModelItem? FindItem(Guid id) => Models.RootItemDescendantsAndSelf.FirstOrDefault(i => i.InstanceGuid == id);
    }

    public enum ViewRedrawRequests { All }
    public enum ImageGenerationStyle { ScenePlusOverlay }

    /// <summary>The view has no renderer: a redraw request has nothing to redraw, an image is a plain background.</summary>
    public class View
    {
        internal View(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public void RequestDelayedRedraw(ViewRedrawRequests requests) { }

        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, bool _)
        {
            var image = new Bitmap(width, height);
            using (var g = Graphics.FromImage(image)) g.Clear(System.Drawing.Color.White);
            return image;
        }
    }

    public enum ViewpointProjection { Perspective, Orthographic }

    /// <summary>A camera: position, rotation (looking along -Z when unrotated), projection and aspect ratio.</summary>
    public class Viewpoint
    {
        public Point3D Position { get; internal set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; internal set; } = new Rotation3D(0, 0, 0, 1);
        public ViewpointProjection Projection { get; internal set; }
        public double AspectRatio { get; internal set; } = 1;

        /// <summary>Keeps the rotation and backs the camera away from the box centre, along its view direction, by the box diagonal.</summary>
        public void ZoomBox(BoundingBox3D box)
        {
            var c = box.Center;
            double dx = box.Max.X - box.Min.X, dy = box.Max.Y - box.Min.Y, dz = box.Max.Z - box.Min.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var dir = Rotation.Rotate(0, 0, -1);
            Position = new Point3D(c.X - dir.X * distance, c.Y - dir.Y * distance, c.Z - dir.Z * distance);
        }

        internal Viewpoint Copy() => (Viewpoint)MemberwiseClone();
    }

    /// <summary>A named thing the document keeps (viewpoint, set, clash test, clash result). A copy keeps the Guid.</summary>
    public abstract class SavedItem
    {
        public string DisplayName { get; set; } = "";
        public Guid Guid { get; internal set; } = Guid.NewGuid();
        internal virtual SavedItem Copy() => (SavedItem)MemberwiseClone();
    }

    public class SavedItemCollection : ReadOnlyCollection<SavedItem>
    {
        internal SavedItemCollection() : base(new List<SavedItem>()) { }
        internal IList<SavedItem> List => Items;
    }

    public class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; private set; } = new SavedItemCollection();

        internal override SavedItem Copy()
        {
            var copy = (GroupItem)base.Copy();
            copy.Children = new SavedItemCollection();
            foreach (var child in Children) copy.Children.List.Add(child.Copy());
            return copy;
        }
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint.Copy(); }
        public Viewpoint Viewpoint { get; }
    }

    public class SelectionSet : SavedItem
    {
        private readonly List<ModelItem> _items;
        public SelectionSet(ModelItemCollection items) { _items = items.ToList(); }
        internal IReadOnlyList<ModelItem> Items => _items;

        /// <summary>The set's items that are still in the document.</summary>
        public ModelItemCollection GetSelectedItems(Document document)
        {
            var result = new ModelItemCollection();
            foreach (var item in _items)
                if (document.FindItem(item.InstanceGuid) != null) result.Add(item);
            return result;
        }
    }

    /// <summary>A set of items held by another object (a clash test's side).</summary>
    public class Selection
    {
        internal List<ModelItem> Items { get; private set; } = new List<ModelItem>();
        internal bool All { get; private set; }
        public void CopyFrom(IEnumerable<ModelItem> items) { Items = items.ToList(); All = false; }
        /// <summary>Selects every model of the document (the items are not listed).</summary>
        public void SelectAll() { Items = new List<ModelItem>(); All = true; }
    }

    /// <summary>One grid level (a named elevation).</summary>
    public class GridLevel
    {
        public string DisplayName { get; internal set; } = "";
        internal double Elevation { get; set; }
    }

    internal class GridLine
    {
        public string Name = "";
        public double At;
    }

    /// <summary>Grid lines along X (at fixed x) and along Y (at fixed y), and levels.</summary>
    public class GridSystem
    {
        internal string DisplayName = "";
        internal List<GridLine> XLines = new List<GridLine>();
        internal List<GridLine> YLines = new List<GridLine>();
        internal List<GridLevel> Levels = new List<GridLevel>();

        /// <summary>The crossing of the nearest x line and nearest y line, on the highest level at or below the point (else the lowest).</summary>
        public GridIntersection? ClosestIntersection(Point3D point)
        {
            if (XLines.Count == 0 || YLines.Count == 0) return null;
            var x = XLines.OrderBy(l => Math.Abs(l.At - point.X)).First();
            var y = YLines.OrderBy(l => Math.Abs(l.At - point.Y)).First();
            var level = Levels.Where(l => l.Elevation <= point.Z).OrderByDescending(l => l.Elevation).FirstOrDefault()
                        ?? Levels.OrderBy(l => l.Elevation).FirstOrDefault();
            return new GridIntersection(new Point3D(x.At, y.At, level?.Elevation ?? 0), level, x.Name + "-" + y.Name);
        }
    }

    public class GridIntersection
    {
        internal GridIntersection(Point3D position, GridLevel? level, string name) { Position = position; Level = level; DisplayName = name; }
        public Point3D Position { get; }
        public GridLevel? Level { get; }
        public string DisplayName { get; }

        /// <summary>The level name (the code asks with a zero offset only; the stand-in adds none).</summary>
        public string FormatLevelDisplayString(Point3D point, double offset) => Level?.DisplayName ?? "";

        /// <summary>The intersection name, e.g. "B-2" (no offset added, as for FormatLevelDisplayString).</summary>
        public string FormatIntersectionDisplayString(Point3D point, double offset) => DisplayName;
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentCurrentSelection
    {
        private List<ModelItem> _items = new List<ModelItem>();

        public ModelItemCollection SelectedItems
        {
            get { var c = new ModelItemCollection(); foreach (var i in _items) c.Add(i); return c; }
        }

        public void CopyFrom(IEnumerable<ModelItem> items) { _items = items.ToList(); }
    }

    public class DocumentCurrentViewpoint
    {
        internal DocumentCurrentViewpoint(double aspectRatio) { Value = new Viewpoint { AspectRatio = aspectRatio }; }
        public Viewpoint Value { get; private set; }
        public Viewpoint CreateCopy() => Value.Copy();
        public void CopyFrom(Viewpoint viewpoint) { Value = viewpoint.Copy(); }
    }

    public class DocumentSavedViewpoints : SavedItemCollection
    {
        public void InsertCopy(int index, SavedItem item) => List.Insert(index, item.Copy());
    }

    public class DocumentSelectionSets
    {
        public SavedItemCollection Value { get; } = new SavedItemCollection();
        public void AddCopy(SavedItem item) => Value.List.Add(item.Copy());
    }

    public class DocumentGrids
    {
        public GridSystem? ActiveSystem { get; internal set; }
        public IReadOnlyList<GridSystem> Systems => SystemList;
        internal List<GridSystem> SystemList { get; } = new List<GridSystem>();
    }
}
