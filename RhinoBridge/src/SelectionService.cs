/*
 * Reads and changes the object selection of whichever Rhino document is active when each call
 * runs, and returns a JSON result string built by ResultFactory. Every operation looks up
 * RhinoDoc.ActiveDoc again and returns an error if there is none. The select-by operations share
 * one pattern. They clear the existing selection unless the payload's "add" flag is true, then
 * walk every object in doc.Objects and select each one that passes a test. They count the selected
 * objects, redraw the views once, and report that count.
 */
#nullable disable
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Selection tools: read current selection, clear, invert, select by layer/type,
    /// or select objects inside a bounding box (crossing or window mode).
    /// </summary>
    internal sealed class SelectionService
    {
        /// <summary>
        /// The action is lower-cased with the invariant culture, so "Clear" and "CLEAR" both match.
        /// The router passes an empty string, never null, when the action is missing, and an empty
        /// action lands in the default case.
        /// </summary>
        public string Dispatch(JObject payload, string action)
        {
            string result;
            switch (action.ToLowerInvariant())
            {
                case "get_selection":
                    result = GetSelection(payload);
                    break;
                case "clear":
                    result = Clear();
                    break;
                case "invert":
                    result = Invert();
                    break;
                case "by_layer":
                    result = SelectByLayer(payload);
                    break;
                case "by_type":
                    result = SelectByType(payload);
                    break;
                case "by_bounding_box":
                    result = SelectByBoundingBox(payload);
                    break;
                default:
                    result = ResultFactory.Err($"SelectionService: unknown action '{action}'.");
                    break;
            }
            return result;
        }

        // ── helpers ───────────────────────────────────────────────────────────

        RhinoDoc ActiveDoc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// Lights and grips are left out. For each selected object the result gives its id, name,
        /// layer full path, geometry runtime type name and an approximate center. The layer is null
        /// when the index lookup finds no layer, and the type and center are null when the object
        /// has no geometry.
        /// </summary>
        private string GetSelection(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var objs = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();
            var items = objs.Select(o =>
            {
                var layer = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                // With accurate: false the box is computed quickly and may be looser than the real
                // extents, so the reported center is approximate.
                var bb    = o.Geometry?.GetBoundingBox(accurate: false);
                return new
                {
                    id       = o.Id.ToString(),
                    name     = o.Attributes.Name,
                    layer    = layer?.FullPath,
                    geoType  = o.Geometry?.GetType().Name,
                    center   = bb == null ? null : new { x = bb.Value.Center.X, y = bb.Value.Center.Y, z = bb.Value.Center.Z },
                };
            }).ToList();
            return ResultFactory.Ok(new { success = true, count = items.Count, objects = items });
        }

        private string Clear()
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, message = "Selection cleared." });
        }

        /// <summary>
        /// The selected ids are copied into a set before UnselectAll runs. Without that snapshot,
        /// the selected-objects query would return nothing after the clear, and every object would
        /// end up selected.
        /// </summary>
        private string Invert()
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
                               .Select(o => o.Id).ToHashSet();
            doc.Objects.UnselectAll();
            int count = 0;
            foreach (var obj in doc.Objects)
            {
                if (!selected.Contains(obj.Id))
                {
                    // The count goes up for every Select call whether or not the call reports
                    // success, so selectedCount is the number of objects that were not previously
                    // selected.
                    doc.Objects.Select(obj.Id, true);
                    count++;
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, selectedCount = count, message = $"Inverted selection — {count} object(s) now selected." });
        }

        /// <summary>
        /// Layer matching is a case-insensitive substring test on the full layer path. For example,
        /// "wall" matches "Walls", "Exterior::Wall" and "Wall::Trim", so nested and similarly named
        /// layers are all included.
        /// </summary>
        private string SelectByLayer(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string layer = ResultFactory.GetString(payload, "layer");
            if (string.IsNullOrEmpty(layer)) return ResultFactory.Err("'layer' is required.");
            bool addToSelection = ResultFactory.GetBool(payload, "add", false);

            // Without "add", the new selection replaces the old one; with "add", matching objects
            // are added to whatever is already selected.
            if (!addToSelection) doc.Objects.UnselectAll();

            int count = 0;
            foreach (var obj in doc.Objects)
            {
                var lyr = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
                if (lyr != null && lyr.FullPath.IndexOf(layer, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    doc.Objects.Select(obj.Id, true);
                    count++;
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, count, layer, message = $"Selected {count} object(s) on layer '{layer}'." });
        }

        private string SelectByType(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            // When "geoType" is missing it defaults to "Any", which selects every object that has
            // geometry.
            string geoType    = ResultFactory.GetString(payload, "geoType") ?? "Any";
            bool addToSelection = ResultFactory.GetBool(payload, "add", false);

            if (!addToSelection) doc.Objects.UnselectAll();

            int count = 0;
            foreach (var obj in doc.Objects)
            {
                if (MatchesType(obj.Geometry, geoType))
                {
                    doc.Objects.Select(obj.Id, true);
                    count++;
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, count, geoType, message = $"Selected {count} {geoType} object(s)." });
        }

        /// <summary>
        /// Both corners default to the origin when missing, which gives a degenerate box. The Min
        /// and Max calls below order the corners on each axis, so they can be given in either
        /// order. For example, min (5,0,0) and max (0,2,1) give a box spanning x 0–5, y 0–2 and z
        /// 0–1.
        /// </summary>
        private string SelectByBoundingBox(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var min = ResultFactory.GetPoint3d(payload, "min", new Point3d(0, 0, 0));
            var max = ResultFactory.GetPoint3d(payload, "max", new Point3d(0, 0, 0));
            // Any mode other than "window" acts as crossing, including misspelled modes; the
            // response still echoes the mode string that was given.
            string mode = (ResultFactory.GetString(payload, "mode") ?? "crossing").ToLowerInvariant();
            bool addToSelection = ResultFactory.GetBool(payload, "add", false);

            var bb = new BoundingBox(
                Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z),
                Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));

            if (!addToSelection) doc.Objects.UnselectAll();

            int count = 0;
            foreach (var obj in doc.Objects)
            {
                var geoBB = obj.Geometry?.GetBoundingBox(accurate: false);
                if (geoBB == null) continue;
                var objBB = geoBB.Value;
                // Objects without geometry, or whose box is invalid, are skipped and never
                // selected, whatever the mode.
                if (!objBB.IsValid) continue;
                var p0 = objBB.Min;
                var p1 = objBB.Max;
                // This is an axis-by-axis overlap test with inclusive bounds, so a box that only
                // touches the selection box counts as crossing. For example, an object spanning x
                // 4–6 against a selection box spanning x 0–5 gives intersects true but inside
                // false.
                bool intersects = p0.X <= bb.Max.X && p1.X >= bb.Min.X &&
                                  p0.Y <= bb.Max.Y && p1.Y >= bb.Min.Y &&
                                  p0.Z <= bb.Max.Z && p1.Z >= bb.Min.Z;
                bool inside     = p0.X >= bb.Min.X && p1.X <= bb.Max.X &&
                                  p0.Y >= bb.Min.Y && p1.Y <= bb.Max.Y &&
                                  p0.Z >= bb.Min.Z && p1.Z <= bb.Max.Z;
                // Window mode requires the whole object box to lie inside the selection box;
                // crossing mode accepts any overlap.
                bool match = mode == "window" ? inside : intersects;
                if (match)
                {
                    doc.Objects.Select(obj.Id, true);
                    count++;
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, count, mode, message = $"Selected {count} object(s) by bounding box ({mode})." });
        }

        /// <summary>
        /// Null geometry never matches, not even for "Any". The named keywords use type tests, so
        /// subclasses count; for example, "curve" matches any Curve subclass. Any other string is a
        /// case-insensitive substring test on the runtime type name. For example, "nurbs" matches
        /// both NurbsCurve and NurbsSurface. An empty string matches every geometry, because
        /// IndexOf returns 0 for an empty search string.
        /// </summary>
        private static bool MatchesType(GeometryBase geo, string t)
        {
            if (geo == null) return false;
            if (string.Equals(t, "Any", StringComparison.OrdinalIgnoreCase)) return true;
            switch (t.ToLowerInvariant())
            {
                case "curve":    return geo is Curve;
                case "surface":  return geo is Surface;
                case "brep":     return geo is Brep;
                case "mesh":     return geo is Mesh;
                case "point":    return geo is Point;
                case "extrusion": return geo is Extrusion;
                default:         return geo.GetType().Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }
}
