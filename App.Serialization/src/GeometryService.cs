/*
 * Turns requests into JSON string replies for two geometry actions: baking Grasshopper objects
 * into the active Rhino document, and listing Rhino objects with optional filters. Execute picks
 * the action. Bake resolves each GUID on the active canvas document and bakes it, either through
 * the object's own bake support or through its parameters' volatile data via BakeParam. Everything
 * baked goes onto one layer that EnsureLayer finds or builds. GetRhinoObjects reads only the Rhino
 * document, filters lazily, caps the count, and projects each object to its id, name, layer, type
 * and bounding-box centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using Rhino.DocObjects;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Handles geometry baking – converting Grasshopper parameters into
    /// Rhino scene geometry – and querying geometry objects in the Rhino document.
    /// </summary>
    internal sealed class GeometryService
    {
        #region Dispatch

        /// <summary>
        /// Matches the action name without regard to case, so "Bake" and "BAKE" both reach Bake. An
        /// unknown name yields a failure reply rather than an exception, and Router passes an empty
        /// string when the action is missing, which lands in the default case.
        /// </summary>
        public string Execute(JObject request, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "bake":              return Bake(request);
                case "get_rhino_objects": return GetRhinoObjects(request);
                default:
                    return JsonArgs.Failure($"GeometryService: unknown action '{action}'.", null);
            }
        }

        #endregion

        // ── bake ──────────────────────────────────────────────────────────────────

        private static GH_Document GetDoc() => Grasshopper.Instances.ActiveCanvas?.Document;

        /// <summary>
        /// Needs the active canvas document to find components and the active Rhino document to
        /// receive geometry, and a missing one ends the request before anything is baked. Per-id
        /// problems do not stop the loop: they are gathered and appended to the message, and the
        /// reply still reports success.
        /// </summary>
        private static string Bake(JObject req)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
            if (rhinoDoc == null)
                return JsonArgs.Failure("No active Rhino document.", null);

            var ids = JsonArgs.GetStringArray(req, "componentIds");
            if (ids.Length == 0)
                return JsonArgs.Failure("'componentIds' must have at least one entry.", null);

            // Resolve target layer
            var layerPath = JsonArgs.GetString(req, "layer") ?? "JalraRel::Baked";
            // A null layer argument falls back to a fixed default path, while an explicit empty
            // string is kept and reaches EnsureLayer as is.
            int layerIdx  = EnsureLayer(rhinoDoc, layerPath);

            // This one attribute set is shared by every bake in the request, so all objects land
            // on the same layer with the same colour.
            var attrs = new ObjectAttributes { LayerIndex = layerIdx };

            // Optional colour
            var colorHex = JsonArgs.GetString(req, "color");
            if (!string.IsNullOrEmpty(colorHex))
            {
                try
                {
                    // FromHtml accepts forms such as "#FF8000" or a colour name. If it throws, the
                    // catch leaves the attributes using the layer colour and the request
                    // continues.
                    var c = System.Drawing.ColorTranslator.FromHtml(colorHex);
                    attrs.ColorSource = ObjectColorSource.ColorFromObject;
                    attrs.ObjectColor = c;
                }
                catch { /* ignore bad colour strings */ }
            }

            int bakedTotal = 0;
            var errors = new List<string>();
            var bakedDetails = new List<object>();

            foreach (var id in ids)
            {
                if (!Guid.TryParse(id, out var guid))
                {
                    errors.Add($"Invalid GUID: '{id}'.");
                    continue;
                }

                var obj = doc.FindObject(guid, true);
                if (obj == null)
                {
                    errors.Add($"Component '{id}' not found.");
                    continue;
                }

                // Only actual param/component types that support baking
                if (!(obj is IGH_BakeAwareData) && !(obj is IGH_BakeAwareObject)
                    && !(obj is IGH_Component) && !(obj is IGH_Param))
                {
                    errors.Add($"Component '{id}' ({obj.GetType().Name}) does not support baking.");
                    continue;
                }

                var baked = new List<Guid>();

                // A bake-aware object bakes itself and appends its new ids to the list. Only
                // objects without that support fall through to baking every output parameter, or
                // the parameter's own data.
                if (obj is IGH_BakeAwareObject bao)
                {
                    bao.BakeGeometry(rhinoDoc, attrs, baked);
                }
                else if (obj is IGH_Component comp)
                {
                    // Bake all output params
                    foreach (var p in comp.Params.Output)
                        baked.AddRange(BakeParam(p, rhinoDoc, attrs));
                }
                else if (obj is IGH_Param param)
                {
                    baked.AddRange(BakeParam(param, rhinoDoc, attrs));
                }

                // An id that baked nothing still counts as processed, but it adds no entry to
                // bakedObjects.
                bakedTotal += baked.Count;
                if (baked.Count > 0)
                    bakedDetails.Add(new { componentId = id, bakedIds = baked.Select(g => g.ToString()).ToList() });
            }

            // The views are redrawn once after the whole loop rather than once per baked object.
            rhinoDoc.Views.Redraw();

            string msg = bakedTotal > 0
                ? $"Baked {bakedTotal} object(s) to layer '{layerPath}'."
                : "No geometry was baked.";
            if (errors.Count > 0)
                msg += " Errors: " + string.Join("; ", errors);

            return JsonArgs.Serialize(new { success = true, bakedCount = bakedTotal, layer = layerPath, bakedObjects = bakedDetails, message = msg });
        }

        /// <summary>
        /// Walks every branch of the parameter's current volatile data and bakes each item that
        /// supports baking. Items of other types are skipped silently, and a successful bake that
        /// returns an empty GUID is not recorded, so the list holds only usable object ids.
        /// </summary>
        private static List<Guid> BakeParam(IGH_Param param, Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes attrs)
        {
            var baked = new List<Guid>();
            var tree  = param.VolatileData;
            foreach (var path in tree.Paths)
            {
                var branch = tree.get_Branch(path);
                if (branch == null) continue;
                foreach (var item in branch)
                {
                    if (!(item is IGH_BakeAwareData bad)) continue;
                    if (bad.BakeGeometry(doc, attrs, out var guid))
                        if (guid != Guid.Empty)
                            baked.Add(guid);
                }
            }
            return baked;
        }

        /// <summary>
        /// Ensures the named layer hierarchy exists (e.g. "JalraRel::Baked"),
        /// creating layers as needed. Returns the zero-based layer index.
        /// </summary>
        private static int EnsureLayer(Rhino.RhinoDoc doc, string layerPath)
        {
            // First try direct match
            int idx = doc.Layers.FindByFullPath(layerPath, Rhino.RhinoMath.UnsetIntIndex);
            // A full-path match ends the search at once, so an existing nested layer costs a
            // single lookup.
            if (idx >= 0) return idx;

            // Walk path segments and create as needed
            var segments = layerPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            // Each segment is looked up by its accumulated full path. An existing layer becomes
            // the parent of the next segment, and a missing one is created under the current
            // parent. For "A::B" with only "A" present, A's index becomes the parent, B is added
            // beneath it, and B's new index is returned.
            int parentIdx = -1;
            string accumulated = string.Empty;

            foreach (var seg in segments)
            {
                accumulated = accumulated.Length > 0 ? accumulated + "::" + seg : seg;
                idx = doc.Layers.FindByFullPath(accumulated, Rhino.RhinoMath.UnsetIntIndex);
                if (idx < 0)
                {
                    var layer = new Rhino.DocObjects.Layer { Name = seg };
                    // The first segment has no parent, so its layer is created at the root.
                    if (parentIdx >= 0)
                        layer.ParentLayerId = doc.Layers[parentIdx].Id;
                    parentIdx = doc.Layers.Add(layer);
                }
                else
                {
                    parentIdx = idx;
                }
            }

            // A path that is empty or made only of separators yields no segments, and -1 is
            // returned.
            return parentIdx;
        }

        // ── get_rhino_objects ─────────────────────────────────────────────────────

        private static string GetRhinoObjects(JObject req)
        {
            // Reads only the Rhino document, so this action works without a Grasshopper canvas.
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return JsonArgs.Failure("No active Rhino document.", null);

            string layerFilter = JsonArgs.GetString(req, "layer");
            string typeFilter  = JsonArgs.GetString(req, "objectType") ?? "Any";
            bool   selectedOnly = JsonArgs.GetBool(req, "selected", false);
            // Without maxResults, at most 100 objects are returned.
            int    maxResults   = JsonArgs.GetInt(req, "maxResults") ?? 100;

            // Hidden objects, lights and grips are left out and locked objects are included. When
            // selected is true, only selected objects are enumerated.
            var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                ActiveObjects   = true,
                LockedObjects   = true,
                HiddenObjects   = false,
                IncludeLights   = false,
                IncludeGrips    = false,
                SelectedObjectsFilter = selectedOnly
            };

            // The query is lazy, so Where and Take run together and enumeration stops once
            // maxResults matches are found. ToList forces the query here.
            var objs = doc.Objects.GetObjectList(settings)
                .Where(o =>
                {
                    if (!string.IsNullOrEmpty(layerFilter))
                    {
                        // Check the layer's full path
                        var layer = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                        // The layer filter is a case-insensitive substring test on the full path,
                        // so "Baked" also matches any layer whose path contains that text, such as
                        // a child or parent.
                        if (layer == null || layer.FullPath.IndexOf(layerFilter, StringComparison.OrdinalIgnoreCase) < 0)
                            return false;
                    }

                    if (!string.Equals(typeFilter, "Any", StringComparison.OrdinalIgnoreCase))
                    {
                        var geo = o.Geometry;
                        // An unrecognised type name matches no case and filters nothing, so every
                        // object passes. A Brep is not a Surface in RhinoCommon, so the surface
                        // and brep filters select different objects.
                        switch (typeFilter.ToLowerInvariant())
                        {
                            case "curve":   if (!(geo is Rhino.Geometry.Curve))   return false; break;
                            case "surface": if (!(geo is Rhino.Geometry.Surface)) return false; break;
                            case "brep":    if (!(geo is Rhino.Geometry.Brep))    return false; break;
                            case "mesh":    if (!(geo is Rhino.Geometry.Mesh))    return false; break;
                            case "point":   if (!(geo is Rhino.Geometry.Point))   return false; break;
                        }
                    }

                    return true;
                })
                .Take(maxResults)
                .Select(o =>
                {
                    var layer = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                    // The nullable box is null only when the object has no geometry, and center is
                    // then serialized as null.
                    var bb    = o.Geometry?.GetBoundingBox(false);
                    return new
                    {
                        id          = o.Id.ToString(),
                        name        = o.Attributes.Name,
                        layer       = layer?.FullPath,
                        geometryType = o.Geometry?.GetType().Name,
                        center      = bb.HasValue
                            ? new { x = bb.Value.Center.X, y = bb.Value.Center.Y, z = bb.Value.Center.Z }
                            : null
                    };
                })
                .ToList();

            // count is the number returned after the cap, not the total number of matching
            // objects.
            return JsonArgs.Serialize(new { success = true, count = objs.Count, objects = objs });
        }
    }
}
