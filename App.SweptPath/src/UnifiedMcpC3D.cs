/*
 * Exposes AutoCAD drawing operations as JSON-style calls: layer and linetype management,
 * model-space scanning with filters, and per-entity geometry descriptions. Public methods read
 * their arguments from a JObject through JsonArgs and work inside a transaction on the active
 * database. They commit that transaction on success and return an anonymous object carrying ok and
 * a suggestedNextAction string. LayerCommands routes single-layer flag changes through ModifyL and
 * loads missing linetypes through EnsureLt. EntityQueries filters model space with MatchFilter and
 * passes each match to EntityGeometry.DescribeEntity, which also supplies the text lookup and
 * anchor point used for proximity searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    /// <summary>
    /// Holds no state: every call fetches AcadHelpers.ActiveDatabase() again, so each operation
    /// acts on whichever drawing is active at that moment.
    /// </summary>
    internal sealed class LayerCommands
    {
        /// <summary>
        /// Returns one entry per layer record, with its ACI color index and its off, frozen and
        /// locked flags. A layer whose linetype id is invalid is reported as "Continuous". The
        /// current layer name falls back to "0" when Clayer is not a valid id.
        /// </summary>
        public object ListLayers()
        {
            List<object> list = new List<object>();
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (SymbolTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    list.Add(new { name = l.Name, color = l.Color.ColorIndex, isFrozen = l.IsFrozen,
                        isLocked = l.IsLocked, isOff = l.IsOff, linetype = l.LinetypeObjectId.IsValid
                        ? ((LinetypeTableRecord)tr.GetObject(l.LinetypeObjectId, OpenMode.ForRead)).Name : "Continuous" });
                }
                string cur = "0";
                if (AcadHelpers.ActiveDatabase().Clayer.IsValid)
                    cur = ((LayerTableRecord)tr.GetObject(AcadHelpers.ActiveDatabase().Clayer, OpenMode.ForRead)).Name;
                tr.Commit();
                return new { ok = true, layers = list, current = cur, suggestedNextAction = "list_layers" };
            }
        }

        /// <summary>
        /// Color defaults to ACI 7 and linetype to "Continuous". A duplicate name throws while the
        /// table is still open for read, so the drawing is left unchanged.
        /// </summary>
        public object CreateLayer(JObject p)
        {
            string name = JsonArgs.GetString(p, "name") ?? throw new ArgumentException("name required");
            int color = JsonArgs.GetInt(p, "color").GetValueOrDefault(7);
            string lt = JsonArgs.GetString(p, "linetype") ?? "Continuous";
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                LayerTable lt2 = (LayerTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead);
                if (lt2.Has(name)) throw new InvalidOperationException("Layer '" + name + "' already exists.");
                // The table was opened for read only to test for the name; Add needs write access,
                // so the open is upgraded here.
                lt2.UpgradeOpen();
                LayerTableRecord newLayer = new LayerTableRecord();
                newLayer.Name = name;
                newLayer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)color);
                // EnsureLt may load the linetype from acad.lin. If it is still absent afterwards,
                // the next check skips the assignment and the new layer keeps its default
                // linetype.
                EnsureLt(tr, lt);
                LinetypeTable ltt = (LinetypeTable)tr.GetObject(AcadHelpers.ActiveDatabase().LinetypeTableId, OpenMode.ForRead);
                if (ltt.Has(lt)) newLayer.LinetypeObjectId = ltt[lt];
                lt2.Add(newLayer);
                // Registers the new record with the transaction so that it is saved by the commit
                // that follows.
                tr.AddNewlyCreatedDBObject(newLayer, true);
                tr.Commit();
                return new { ok = true, name, suggestedNextAction = "create_layer" };
            }
        }

        /// <summary>
        /// An unknown name throws before Clayer is touched. Otherwise the layer's id becomes the
        /// database's current layer.
        /// </summary>
        public object SetCurrentLayer(JObject p)
        {
            string name = JsonArgs.GetString(p, "name") ?? throw new ArgumentException("name required");
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead);
                if (!lt.Has(name)) throw new InvalidOperationException("Layer '" + name + "' not found.");
                AcadHelpers.ActiveDatabase().Clayer = lt[name];
                tr.Commit();
                return new { ok = true, name, suggestedNextAction = "set_current_layer" };
            }
        }

        /// <summary>
        /// "on" defaults to true and is stored inverted, so on=false sets IsOff=true.
        /// </summary>
        public object SetLayerOnOff(JObject p)
        {
            string name = JsonArgs.GetString(p, "name") ?? throw new ArgumentException("name required");
            bool on = JsonArgs.GetBool(p, "on", true);
            ModifyL(name, l => l.IsOff = !on);
            return new { ok = true, name, on, suggestedNextAction = "set_layer_on_off" };
        }

        /// <summary>
        /// "frozen" defaults to true, so a call that passes only a name freezes the layer.
        /// </summary>
        public object FreezeLayer(JObject p)
        {
            string name = JsonArgs.GetString(p, "name") ?? throw new ArgumentException("name required");
            bool f = JsonArgs.GetBool(p, "frozen", true);
            ModifyL(name, l => l.IsFrozen = f);
            return new { ok = true, name, frozen = f, suggestedNextAction = "freeze_layer" };
        }

        /// <summary>
        /// "locked" defaults to true, so a call that passes only a name locks the layer.
        /// </summary>
        public object LockLayer(JObject p)
        {
            string name = JsonArgs.GetString(p, "name") ?? throw new ArgumentException("name required");
            bool lck = JsonArgs.GetBool(p, "locked", true);
            ModifyL(name, l => l.IsLocked = lck);
            return new { ok = true, name, locked = lck, suggestedNextAction = "lock_layer" };
        }

        /// <summary>
        /// Returns only linetype names, in the order the table enumerates them.
        /// </summary>
        public object ListLinetypes()
        {
            List<string> lts = new List<string>();
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (SymbolTable)tr.GetObject(AcadHelpers.ActiveDatabase().LinetypeTableId, OpenMode.ForRead))
                {
                    LinetypeTableRecord lt = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    lts.Add(lt.Name);
                }
                tr.Commit();
                return new { ok = true, linetypes = lts, suggestedNextAction = "list_linetypes" };
            }
        }

        /// <summary>
        /// The selection is collected before the transaction opens. The linetype is loaded if
        /// needed, and the call throws if it is still missing, so no entity is changed in that
        /// case.
        /// </summary>
        public object SetLinetype(JObject p)
        {
            string ltName = JsonArgs.GetString(p, "linetype") ?? throw new ArgumentException("linetype required");
            List<ObjectId> ids = AcadHelpers.CollectSelection(p);
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                EnsureLt(tr, ltName);
                LinetypeTable lt = (LinetypeTable)tr.GetObject(AcadHelpers.ActiveDatabase().LinetypeTableId, OpenMode.ForRead);
                if (!lt.Has(ltName)) throw new InvalidOperationException("Linetype '" + ltName + "' not loaded.");
                ObjectId ltId = lt[ltName];
                foreach (ObjectId id in ids)
                {
                    // Each id is opened for write. Ids that are not entities are skipped, but
                    // entitiesModified still reports ids.Count.
                    Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (e != null) e.Linetype = ltName;
                }
                tr.Commit();
                return new { ok = true, linetype = ltName, entitiesModified = ids.Count,
                    suggestedNextAction = "set_linetype" };
            }
        }

        /// <summary>
        /// Shared by the on/off, freeze and lock setters. It opens the named layer for write,
        /// applies the action and commits. An unknown name throws before any change is made.
        /// </summary>
        private static void ModifyL(string name, Action<LayerTableRecord> act)
        {
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead);
                if (!lt.Has(name)) throw new InvalidOperationException("Layer '" + name + "' not found.");
                LayerTableRecord l = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                act(l); tr.Commit();
            }
        }

        /// <summary>
        /// Looks the name up with the caller's transaction. When the name is absent it loads that
        /// linetype from acad.lin, and callers check Has again afterwards.
        /// </summary>
        private static void EnsureLt(Transaction tr, string name)
        {
            LinetypeTable lt = (LinetypeTable)tr.GetObject(AcadHelpers.ActiveDatabase().LinetypeTableId, OpenMode.ForRead);
            if (!lt.Has(name)) AcadHelpers.ActiveDatabase().LoadLineTypeFile(name, "acad.lin");
        }
    }

    internal sealed class EntityQueries
    {
        /// <summary>
        /// maxResults defaults to 500, and counting stops at that limit. truncated is true whenever
        /// the count reaches the limit, including when exactly 500 entities match and none are left
        /// over.
        /// </summary>
        public object ScanModelSpace(JObject p)
        {
            int maxResults = JsonArgs.GetInt(p, "maxResults").GetValueOrDefault(500);
            string[] typeFilter = JsonArgs.GetStringArray(p, "entityTypes");
            string[] layerFilter = JsonArgs.GetStringArray(p, "layers");
            string pattern = JsonArgs.GetString(p, "layerPattern");
            JObject window = p["window"] as JObject;
            List<object> results = new List<object>();
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    // The limit is tested before each entity, so maxResults 0 returns an empty
                    // list with truncated true.
                    if (results.Count >= maxResults) break;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    if (!MatchFilter(e, typeFilter, layerFilter, pattern, window, tr)) continue;
                    // Scan results never include polyline vertices; GetObjectGeometry is the call
                    // that returns them.
                    results.Add(EntityGeometry.DescribeEntity(e, id, false, 0));
                }
                tr.Commit();
                return new { ok = true, count = results.Count, truncated = results.Count >= maxResults,
                    entities = results, suggestedNextAction = "scan_model_space" };
            }
        }

        /// <summary>
        /// A non-empty "handles" array takes precedence, and the single "handle" is used only when
        /// the array is empty. Blank entries are skipped. maxVertices defaults to 200.
        /// </summary>
        public object GetObjectGeometry(JObject p)
        {
            string[] handles = JsonArgs.GetStringArray(p, "handles");
            if (handles.Length == 0)
            {
                string h = JsonArgs.GetString(p, "handle");
                if (!string.IsNullOrWhiteSpace(h)) handles = new[] { h };
            }
            if (handles.Length == 0)
                throw new ArgumentException("handle or handles required");
            int maxVertices = JsonArgs.GetInt(p, "maxVertices").GetValueOrDefault(200);
            List<object> results = new List<object>();
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (string handle in handles)
                {
                    if (string.IsNullOrWhiteSpace(handle)) continue;
                    ObjectId id = AcadHelpers.IdFromHandle(handle);
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Handles that resolve to non-entity objects are dropped silently, so count
                    // can be lower than the number of handles passed in.
                    if (e == null) continue;
                    results.Add(EntityGeometry.DescribeEntity(e, id, true, maxVertices));
                }
                tr.Commit();
                return new { ok = true, count = results.Count, entities = results,
                    suggestedNextAction = "get_object_geometry" };
            }
        }

        /// <summary>
        /// maxResults defaults to 100 and counts only accepted entities. The single layer name is
        /// wrapped in an array for MatchFilter. Distance filtering applies only when nearPoint and
        /// radius are both given.
        /// </summary>
        public object FindEntities(JObject p)
        {
            string textFilter = JsonArgs.GetString(p, "textContains");
            string layer = JsonArgs.GetString(p, "layer");
            string pattern = JsonArgs.GetString(p, "layerPattern");
            string[] typeFilter = JsonArgs.GetStringArray(p, "entityTypes");
            JObject window = p["window"] as JObject;
            JsonPoint? near = JsonArgs.GetPoint(p, "nearPoint");
            double? radius = JsonArgs.GetDouble(p, "radius");
            int maxResults = JsonArgs.GetInt(p, "maxResults").GetValueOrDefault(100);
            List<object> results = new List<object>();
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    if (results.Count >= maxResults) break;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    if (!MatchFilter(e, typeFilter, layer != null ? new[] { layer } : Array.Empty<string>(), pattern, window, tr)) continue;
                    // The description is built before the text and distance tests, and it is
                    // discarded if either test rejects the entity.
                    object item = EntityGeometry.DescribeEntity(e, id, false, 0);
                    if (!string.IsNullOrWhiteSpace(textFilter))
                    {
                        string txt = EntityGeometry.GetEntityText(e);
                        // Case-insensitive substring match. Only DBText and MText yield text, so
                        // any textContains value excludes every other entity type.
                        if (txt == null || txt.IndexOf(textFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    if (near.HasValue && radius.HasValue)
                    {
                        // Distance is measured from the anchor point, not from the nearest
                        // geometry. A line from (0,0) to (10,0) anchors at (5,0), so nearPoint
                        // (0,0) with radius 4 rejects it even though the target point lies on the
                        // line.
                        Point3d center = EntityGeometry.GetAnchorPoint(e);
                        Point3d target = AcadHelpers.ToPoint3d(near.Value);
                        double dist = center.DistanceTo(target);
                        if (dist > radius.Value) continue;
                    }
                    results.Add(item);
                }
                tr.Commit();
                return new { ok = true, count = results.Count, entities = results, suggestedNextAction = "find_entities" };
            }
        }

        /// <summary>
        /// Each filter is skipped when empty or blank. Types are compared case-insensitively to the
        /// .NET class name, such as "Line" or "Polyline". layerPattern is a substring test. The
        /// window keeps entities whose extents overlap it, not only those inside it: extents
        /// spanning X 5..15 pass a window with maxX 10.
        /// </summary>
        private static bool MatchFilter(Entity e, string[] types, string[] layers, string layerPattern, JObject win, Transaction tr)
        {
            if (types.Length > 0 && !types.Any(t => string.Equals(e.GetType().Name, t, StringComparison.OrdinalIgnoreCase))) return false;
            if (layers.Length > 0 && !layers.Any(l => string.Equals(e.Layer, l, StringComparison.OrdinalIgnoreCase))) return false;
            if (!string.IsNullOrWhiteSpace(layerPattern) && e.Layer.IndexOf(layerPattern, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (win != null)
            {
                Extents3d ext;
                // When a window is given, entities whose extents cannot be computed are excluded.
                try { ext = e.GeometricExtents; } catch { return false; }
                // A missing window bound is treated as unbounded on that side.
                double minX = win["minX"]?.Value<double>() ?? double.MinValue;
                double minY = win["minY"]?.Value<double>() ?? double.MinValue;
                double maxX = win["maxX"]?.Value<double>() ?? double.MaxValue;
                double maxY = win["maxY"]?.Value<double>() ?? double.MaxValue;
                if (ext.MaxPoint.X < minX || ext.MinPoint.X > maxX || ext.MaxPoint.Y < minY || ext.MinPoint.Y > maxY) return false;
            }
            return true;
        }
    }

    internal static class EntityGeometry
    {
        /// <summary>
        /// Builds a dictionary of common keys and adds type-specific keys. If the anchor point
        /// throws, the origin is used instead. If the extents throw, a zero-size box at the anchor
        /// is reported.
        /// </summary>
        public static object DescribeEntity(Entity e, ObjectId id, bool includeVertices, int maxVertices)
        {
            Point3d c;
            try { c = GetAnchorPoint(e); } catch { c = Point3d.Origin; }
            Extents3d ext;
            try { ext = e.GeometricExtents; } catch { ext = new Extents3d(c, c); }
            var item = new Dictionary<string, object>
            {
                ["handle"] = AcadHelpers.HandleFromId(id), ["type"] = e.GetType().Name,
                ["layer"] = e.Layer, ["color"] = e.Color.ColorIndex,
                ["bounds"] = new { minX = ext.MinPoint.X, minY = ext.MinPoint.Y, maxX = ext.MaxPoint.X, maxY = ext.MaxPoint.Y },
                ["x"] = c.X, ["y"] = c.Y, ["z"] = c.Z
            };
            string txt = GetEntityText(e);
            if (txt != null) item["text"] = txt;
            // Rotations are converted from radians to degrees, so π/2 is reported as 90.
            if (e is DBText dt) { item["rotationDegrees"] = dt.Rotation * 180.0 / Math.PI; item["height"] = dt.Height; }
            else if (e is MText mt) { item["rotationDegrees"] = mt.Rotation * 180.0 / Math.PI; item["height"] = mt.TextHeight; item["width"] = mt.Width; }
            else if (e is Curve cv)
            {
                // The distance at EndParam is the full curve length.
                item["length"] = cv.GetDistanceAtParameter(cv.EndParam);
                if (cv is Line ln) { item["start"] = PtDict(ln.StartPoint); item["end"] = PtDict(ln.EndPoint);
                    item["bearingDegrees"] = BearingDegrees(ln.StartPoint, ln.EndPoint); }
                else if (cv is Polyline pl)
                {
                    item["closed"] = pl.Closed; item["vertexCount"] = pl.NumberOfVertices;
                    if (includeVertices) {
                        // Vertices are capped. A 250-vertex polyline with maxVertices 200 returns
                        // the first 200 vertices plus verticesTruncated. Without includeVertices,
                        // only vertexCount is reported.
                        var verts = new List<object>(); int n = Math.Min(pl.NumberOfVertices, maxVertices);
                        for (int i = 0; i < n; i++) verts.Add(PtDict(pl.GetPoint3dAt(i)));
                        item["vertices"] = verts; if (pl.NumberOfVertices > maxVertices) item["verticesTruncated"] = true;
                    }
                }
                else if (cv is Arc arc) { item["radius"] = arc.Radius; item["center"] = PtDict(arc.Center); item["startAngleDegrees"] = arc.StartAngle * 180.0 / Math.PI; item["endAngleDegrees"] = arc.EndAngle * 180.0 / Math.PI; }
                else if (cv is Circle ci) { item["radius"] = ci.Radius; item["center"] = PtDict(ci.Center); }
            }
            return item;
        }

        /// <summary>
        /// Only DBText and MText return text; every other entity returns null, and callers treat
        /// null as "no text".
        /// </summary>
        public static string GetEntityText(Entity e) => e is DBText dt ? dt.TextString : (e is MText mt ? mt.Text : null);

        /// <summary>
        /// Text uses its insertion point. Curves use the midpoint of their start and end points,
        /// not the midpoint along the curve. For a circle the start and end points coincide, so its
        /// anchor is a point on the circle rather than its center. Other entities use the center of
        /// their extents.
        /// </summary>
        public static Point3d GetAnchorPoint(Entity e)
        {
            if (e is DBText dt) return dt.Position;
            if (e is MText mt) return mt.Location;
            if (e is Line ln) return MidPt(ln.StartPoint, ln.EndPoint);
            if (e is Curve cv) return MidPt(cv.StartPoint, cv.EndPoint);
            return e.GeometricExtents.MinPoint + 0.5 * (e.GeometricExtents.MaxPoint - e.GeometricExtents.MinPoint);
        }

        /// <summary>
        /// Emits a point as an anonymous object with x, y and z.
        /// </summary>
        private static object PtDict(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };

        /// <summary>
        /// Averages each coordinate, for example (0,0,0) and (10,4,2) give (5,2,1).
        /// </summary>
        private static Point3d MidPt(Point3d a, Point3d b) => new Point3d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, (a.Z + b.Z) / 2.0);

        /// <summary>
        /// Returns the counterclockwise angle from the +X axis, in -180..180 degrees. For example,
        /// (0,0)→(0,1) gives 90 and (0,0)→(-1,-1) gives -135.
        /// </summary>
        public static double BearingDegrees(Point3d a, Point3d b)
        {
            double dx = b.X - a.X; return Math.Atan2(b.Y - a.Y, dx) * 180.0 / Math.PI;
        }
    }
}
