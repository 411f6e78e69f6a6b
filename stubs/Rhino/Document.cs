// Stand-in for RhinoCommon's document (Rhino.RhinoDoc and the Rhino.DocObjects tables): not the real
// product. One in-memory document: objects with ids and attributes, layers, groups, materials, blocks,
// views, named views and construction planes, selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; internal set; }

        internal RhinoDoc(string name, string path)
        {
            Name = name; Path = path;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Layers.Add(new Layer { Name = "Default" });
        }

        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public bool Modified { get; set; }
        /// <summary>
        /// These three values are fixed for every document in this stub, at 0.001, one degree and
        /// millimetres. RhinoCommon reads them from the model's settings, where they can be
        /// changed.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;
        public double ModelAngleToleranceRadians => RhinoMath.ToRadians(1.0);
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; } = new ViewTable();
        public GroupTable Groups => new GroupTable(this);
        public MaterialTable Materials { get; } = new MaterialTable();
        public NamedViewTable NamedViews => new NamedViewTable(this);
        internal List<ViewInfo> NamedViewList = new List<ViewInfo>();
        public NamedConstructionPlaneTable NamedConstructionPlanes { get; } = new NamedConstructionPlaneTable();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public HatchPatternTable HatchPatterns { get; } = new HatchPatternTable();
        internal List<string> GroupNames = new List<string>();

        /// <summary>Writes every object (geometry and attributes) to the stand-in's JSON file format.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            // Only the objects are written, and options is ignored. Layers, groups, materials,
            // block definitions and named views are left out of the file, unlike a RhinoCommon
            // model file.
            if (!StandInFile.Write(path, Objects.ToList())) return false;
            Modified = false;
            return true;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions { }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

    public class ObjectAttributes
    {
        internal Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        internal List<int> Groups = new List<int>();
        internal int Argb = Color.Black.ToArgb();

        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get => Color.FromArgb(Argb); set => Argb = value.ToArgb(); }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }

        /// <summary>
        /// A null value is stored under the key here, whereas RhinoCommon removes the key instead.
        /// </summary>
        public bool SetUserString(string key, string value) { UserStrings[key] = value; return true; }
        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var v) ? v : null;
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var kv in UserStrings) c[kv.Key] = kv.Value;
            return c;
        }
        /// <summary>Null when the object is in no group, as RhinoCommon.</summary>
        public int[] GetGroupList() => Groups.Count == 0 ? null : Groups.ToArray();
        public void RemoveFromGroup(int groupIndex) => Groups.Remove(groupIndex);
        internal ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a.UserStrings = new Dictionary<string, string>(UserStrings); a.Groups = Groups.ToList();
            return a;
        }
    }

    public class RhinoObject
    {
        internal RhinoDoc Doc; internal bool Selected;
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) { Doc = doc; Geometry = geometry; Attributes = attributes; }
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }
        public bool Visible { get; internal set; } = true;
        public bool IsLocked { get; internal set; }
        /// <summary>
        /// Only marks the document modified. Attributes hands out the stored object itself, so
        /// edits to it already act on the document here, while in RhinoCommon attribute and
        /// geometry edits reach the document through this call.
        /// </summary>
        public bool CommitChanges() { Doc.Modified = true; return true; }
        /// <summary>1 when the object is selected afterwards, else 0.</summary>
        public int Select(bool on) => Doc.Objects.Select(Id, on) && on ? 1 : 0;
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool ActiveObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool SelectedObjectsFilter { get; set; }
    }

    public class Layer
    {
        internal LayerTable Table;
        private int argb = Color.Black.ToArgb();
        public string Name { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public Color Color { get => Color.FromArgb(argb); set => argb = value.ToArgb(); }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FirstOrDefault(l => l.Id == ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
    }

    public class Material
    {
        private int diffuse = Color.White.ToArgb(), specular = Color.White.ToArgb();
        public string Name { get; set; }
        public Color DiffuseColor { get => Color.FromArgb(diffuse); set => diffuse = value.ToArgb(); }
        public Color SpecularColor { get => Color.FromArgb(specular); set => specular = value.ToArgb(); }
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public double Reflectivity { get; set; }
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
    }

    public class InstanceDefinition
    {
        internal List<GeometryBase> Geometry = new List<GeometryBase>();
        internal Point3d BasePoint;
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public int Index { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public int ObjectCount => Geometry.Count;
    }

    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; }
        internal ConstructionPlane Copy() => new ConstructionPlane { Plane = Plane, Name = Name };
    }

    public class ViewInfo
    {
        public string Name { get; internal set; }
        internal Point3d Location, Target; internal double Lens;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> list = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => list.Count;
        public IEnumerator<RhinoObject> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            if (doc.Layers.FindIndex(a.LayerIndex) == null) a.LayerIndex = doc.Layers.CurrentLayerIndex;
            var o = new RhinoObject(doc, geometry, a);
            list.Add(o);
            doc.Modified = true;
            return o.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Geometry.Point(point), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes) => Add(surface, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddRadialDimension(RadialDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddLeader(Leader leader, ObjectAttributes attributes) => Add(leader, attributes);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = doc.InstanceDefinitions.FirstOrDefault(d => d.Index == instanceDefinitionIndex && !d.IsDeleted);
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry { Definition = def, Xform = instanceXform }, attributes);
        }

        public RhinoObject FindId(Guid id) => list.FirstOrDefault(o => o.Id == id);
        public RhinoObject[] FindByLayer(Layer layer) => list.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !list.Remove(obj)) return false;
            doc.Modified = true;
            return true;
        }

        /// <summary>Moves the object in place (same id) or adds a transformed copy with a new id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            if (o == null) return Guid.Empty;
            var g = o.Geometry.Transformed(xform);
            if (!deleteOriginal) return Add(g, o.Attributes);
            o.Geometry = g; doc.Modified = true;
            return o.Id;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
        public bool Hide(RhinoObject obj, bool ignoreLayerMode)
        {
            if (obj == null || !obj.Visible) return false;
            obj.Visible = false; obj.Selected = false;
            return true;
        }
        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);
        public bool Show(RhinoObject obj, bool ignoreLayerMode)
        {
            if (obj == null || obj.Visible) return false;
            obj.Visible = true;
            return true;
        }
        public bool Lock(Guid objectId, bool ignoreLayerMode)
        {
            var o = FindId(objectId);
            if (o == null || o.IsLocked) return false;
            o.IsLocked = true; o.Selected = false;
            return true;
        }
        public bool Unlock(Guid objectId, bool ignoreLayerMode)
        {
            var o = FindId(objectId);
            if (o == null || !o.IsLocked) return false;
            o.IsLocked = false;
            return true;
        }

        public bool Select(Guid objectId) => Select(objectId, true);
        /// <summary>Hidden and locked objects can't be selected.</summary>
        public bool Select(Guid objectId, bool select)
        {
            var o = FindId(objectId);
            if (o == null || select && (!o.Visible || o.IsLocked)) return false;
            o.Selected = select;
            return true;
        }
        public int UnselectAll() { int n = list.Count(o => o.Selected); list.ForEach(o => o.Selected = false); return n; }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => list.Where(o => o.Selected).ToList();

        /// <summary>
        /// ActiveObjects, IncludeLights and IncludeGrips play no part here, and objects of every
        /// kind pass the filter, whereas RhinoCommon filters on these settings too.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
            => list.Where(o => (settings.HiddenObjects || o.Visible) && (settings.LockedObjects || !o.IsLocked) && (!settings.SelectedObjectsFilter || o.Selected)).ToList();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc doc;
        private readonly List<Layer> list = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => list.Count;
        public Layer this[int index] => list[index];
        public int CurrentLayerIndex { get; private set; }
        public IEnumerator<Layer> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var l = list.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFoundReturnValue;
        }

        public Layer FindIndex(int index) => index >= 0 && index < list.Count && !list[index].IsDeleted ? list[index] : null;

        /// <summary>Refuses an empty name or a name its siblings already use.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || list.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            layer.Table = this; layer.Index = list.Count;
            list.Add(layer);
            return layer.Index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = FindIndex(layerIndex);
            if (l == null) return false;
            l.Name = newSettings.Name; l.Color = newSettings.Color; l.IsVisible = newSettings.IsVisible; l.IsLocked = newSettings.IsLocked; l.ParentLayerId = newSettings.ParentLayerId;
            return true;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) == null) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        /// <summary>Fails for the current layer, a layer with objects, or one with live child layers.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = FindIndex(layerIndex);
            if (l == null || layerIndex == CurrentLayerIndex || doc.Objects.FindByLayer(l).Length > 0 || list.Any(c => !c.IsDeleted && c.ParentLayerId == l.Id)) return false;
            l.IsDeleted = true;
            return true;
        }
    }

    public sealed class GroupTable
    {
        private readonly RhinoDoc doc;
        internal GroupTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => doc.GroupNames.Count;
        public int Add() { doc.GroupNames.Add(null); return doc.GroupNames.Count - 1; }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
        {
            if (groupIndex < 0 || groupIndex >= Count) return false;
            foreach (var id in objectIds)
            {
                var o = doc.Objects.FindId(id);
                if (o != null && !o.Attributes.Groups.Contains(groupIndex)) o.Attributes.Groups.Add(groupIndex);
            }
            return true;
        }
        public bool ChangeGroupName(int groupIndex, string newName) { doc.GroupNames[groupIndex] = newName; return true; }
        public string GroupName(int groupIndex) => doc.GroupNames[groupIndex];
        public RhinoObject[] GroupMembers(int groupIndex) => doc.Objects.Where(o => o.Attributes.Groups.Contains(groupIndex)).ToArray();
    }

    public sealed class MaterialTable : IEnumerable<Material>
    {
        private readonly List<Material> list = new List<Material>();
        public IEnumerator<Material> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int Add(Material material) { material.Index = list.Count; list.Add(material); return material.Index; }
        public bool Modify(Material newMaterial, int materialIndex, bool quiet)
        {
            if (materialIndex < 0 || materialIndex >= list.Count) return false;
            newMaterial.Index = materialIndex; list[materialIndex] = newMaterial;
            return true;
        }
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly List<InstanceDefinition> list = new List<InstanceDefinition>();
        public IEnumerator<InstanceDefinition> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Refuses a name in use; the geometry is kept as copies.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (list.Any(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))) return -1;
            // attributes is ignored, so definition geometry keeps no per-object layer, colour or
            // name, whereas RhinoCommon stores attributes with each piece.
            var def = new InstanceDefinition { Name = name, Description = description, BasePoint = basePoint, Index = list.Count, Geometry = geometry.Select(g => g.Transformed(Transform.Identity)).ToList() };
            list.Add(def);
            return def.Index;
        }
    }

    public sealed class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly RhinoDoc doc;
        internal NamedViewTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => doc.NamedViewList.Count;
        public IEnumerator<ViewInfo> GetEnumerator() => doc.NamedViewList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int FindByName(string name) => doc.NamedViewList.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Delete(int index) { if (index < 0 || index >= Count) return false; doc.NamedViewList.RemoveAt(index); return true; }

        /// <summary>Saves the camera of the viewport with that id.</summary>
        public int Add(string name, Guid viewportId)
        {
            var vp = doc.Views.AllViewports().FirstOrDefault(v => v.Id == viewportId);
            if (vp == null) return -1;
            doc.NamedViewList.Add(new ViewInfo { Name = name, Location = vp.CameraLocation, Target = vp.CameraTarget, Lens = vp.Camera35mmLensLength });
            return Count - 1;
        }

        public bool Restore(int index, RhinoViewport viewport, bool backgroundBitmap)
        {
            if (index < 0 || index >= Count) return false;
            var v = doc.NamedViewList[index];
            viewport.SetCameraLocation(v.Location, false); viewport.SetCameraTarget(v.Target, false); viewport.Camera35mmLensLength = v.Lens;
            return true;
        }
    }

    public sealed class NamedConstructionPlaneTable
    {
        private readonly List<ConstructionPlane> list = new List<ConstructionPlane>();
        public int Count => list.Count;
        public ConstructionPlane this[int index] => list[index].Copy();
        public int Find(string name) => list.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Delete(int index) { if (index < 0 || index >= Count) return false; list.RemoveAt(index); return true; }
        public int Add(string name, Plane plane) { list.Add(new ConstructionPlane { Name = name, Plane = plane }); return list.Count - 1; }
    }

    public sealed class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }

    public sealed class HatchPatternTable
    {
        /// <summary>
        /// A fixed set of three patterns that has no Add. A lookup of any other name gives null,
        /// whereas RhinoCommon holds the document's own patterns.
        /// </summary>
        private readonly List<HatchPattern> list = new[] { "Solid", "Hatch1", "Grid" }.Select((n, i) => new HatchPattern { Name = n, Index = i }).ToList();
        public HatchPattern FindName(string name) => list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class ViewTable
    {
        private readonly List<RhinoPageView> pages = new List<RhinoPageView>();
        internal int RedrawCount;
        public RhinoView ActiveView { get; } = new RhinoView();
        /// <summary>
        /// Only counts calls, and no view is repainted.
        /// </summary>
        public void Redraw() => RedrawCount++;

        /// <summary>Refuses a page name already in use.</summary>
        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            if (pages.Any(p => string.Equals(p.PageName, title, StringComparison.OrdinalIgnoreCase))) return null;
            var page = new RhinoPageView { PageName = title, PageWidth = pageWidth, PageHeight = pageHeight };
            pages.Add(page);
            return page;
        }
        public RhinoPageView[] GetPageViews() => pages.ToArray();
        internal IEnumerable<RhinoViewport> AllViewports() => new[] { ActiveView.ActiveViewport }.Concat(pages.Select(p => p.ActiveViewport));
    }
}

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        public string EnglishName { get; internal set; }
    }

    public class RhinoViewport
    {
        private ConstructionPlane cplane = new ConstructionPlane { Name = "Top" };
        internal Stack<ConstructionPlane> Previous = new Stack<ConstructionPlane>();
        internal bool ShowGrid = true;
        public Guid Id { get; } = Guid.NewGuid();
        public DisplayModeDescription DisplayMode { get; internal set; } = new DisplayModeDescription { EnglishName = "Wireframe" };
        public Point3d CameraLocation { get; private set; } = new Point3d(100, -100, 100);
        public Point3d CameraTarget { get; private set; } = Point3d.Origin;
        public double Camera35mmLensLength { get; set; } = 50;

        public ConstructionPlane GetConstructionPlane() => cplane.Copy();
        public void SetConstructionPlane(ConstructionPlane plane) { Previous.Push(cplane); cplane = plane.Copy(); }
        internal bool RestorePrevious() { if (Previous.Count == 0) return false; cplane = Previous.Pop(); return true; }
        /// <summary>
        /// updateTargetLocation and updateCameraLocation are ignored, so only the one point moves.
        /// RhinoCommon, with the flag set, also moves the other point to keep the view direction.
        /// </summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation) => CameraLocation = cameraLocation;
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation) => CameraTarget = targetLocation;
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    public class RhinoPageView : RhinoView
    {
        public string PageName { get; internal set; }
        internal double PageWidth, PageHeight;
    }
}
