/*
 * Handles layer commands on the active Rhino document. Dispatch sends each one to a handler. The
 * handlers identify layers by full "::"-separated path, not by leaf name. EnsureLayerPath turns a
 * path into a layer index and creates any missing ancestors along the way. CreateLayer relies on
 * it, and it is public so object attributes elsewhere can be placed on layers the same way. After
 * a lookup, each handler edits a Layer instance and writes it back through doc.Layers.Modify or
 * Delete.
 */
using System;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace RhinoBridge
{
    /// <summary>
    /// Handles layer creation, modification, and deletion operations.
    /// </summary>
    internal sealed class LayerService
    {
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        public string Dispatch(JObject body, string action)
        {
            // Action names are compared without regard to case; a null action throws before any
            // handler runs.
            switch (action.ToLowerInvariant())
            {
                case "list_layers":
                    return ListLayers(body);

                case "create_layer":
                    return CreateLayer(body);

                case "set_layer_props":
                    return SetLayerProps(body);

                case "set_current_layer":
                    return SetCurrentLayer(body);

                case "delete_layer":
                    return DeleteLayer(body);

                default:
                    return ResultFactory.Err($"LayerService: unknown action '{action}'.");
            }
        }

        private static string ListLayers(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var filterName = ResultFactory.GetString(body, "nameFilter");
            // Deleted layers are left out. The filter is a case-insensitive substring test on the
            // full path, so "wall" matches "Site::Walls::Ext". An empty or missing filter returns
            // every layer. objectCount runs one FindByLayer query per layer.
            var layers = doc.Layers
                .Where(l => !l.IsDeleted && (string.IsNullOrEmpty(filterName) || l.FullPath.IndexOf(filterName, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(l => new
                {
                    fullPath = l.FullPath,       // e.g. "Parent::Child::Grandchild" — required for create/set
                    name     = l.Name,           // short leaf name, for display only
                    color    = ColorTranslator.ToHtml(l.Color),
                    visible  = l.IsVisible,
                    locked   = l.IsLocked,
                    isCurrent= l.Index == doc.Layers.CurrentLayerIndex,
                    objectCount = doc.Objects.FindByLayer(l).Length
                })
                .ToList();

            return ResultFactory.Ok(new { ok = true, count = layers.Count, layers });
        }

        /// <summary>
        /// Resolves a layer full path (like "Parent::Child::Grandchild") into
        /// a valid layer index, creating any missing intermediate layers on the fly.
        /// </summary>
        public static int EnsureLayerPath(RhinoDoc doc, string fullPath)
        {
            // Try exact match first
            var idx = doc.Layers.FindByFullPath(fullPath, RhinoMath.UnsetIntIndex);
            // An existing layer is returned untouched, so callers cannot tell an existing layer
            // from a newly created one.
            if (idx >= 0) return idx;

            // Layer doesn't exist — build the full path hierarchy, creating as needed
            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            int parentIndex = -1;
            string currentPath = "";

            // Walks each prefix in turn. Example: for "A::B::C" where A exists at index 3, step
            // one finds A and sets parentIndex to 3. Step two creates B under layer 3's Id and
            // gets, say, index 7. Step three creates C under 7, and 7's child index is returned.
            for (int i = 0; i < parts.Length; i++)
            {
                currentPath = currentPath.Length > 0
                    ? (currentPath + "::" + parts[i])
                    : parts[i];

                idx = doc.Layers.FindByFullPath(currentPath, RhinoMath.UnsetIntIndex);
                if (idx < 0)
                {
                    // Layer doesn't exist — create it
                    var newLayer = new Layer { Name = parts[i] };
                    if (parentIndex >= 0)
                        newLayer.ParentLayerId = doc.Layers[parentIndex].Id;
                    parentIndex = doc.Layers.Add(newLayer);
                }
                else
                {
                    parentIndex = idx;
                }
            }
            return parentIndex;
        }

        private static string CreateLayer(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // An existing path is not an error: its index comes back, and the properties below are
            // then applied to that layer while the response still says "created".
            var layerIndex = EnsureLayerPath(doc, name);
            if (layerIndex < 0)
                return ResultFactory.Err($"Could not create layer '{name}'.");
            var layer = doc.Layers[layerIndex];

            var color = ResultFactory.GetString(body, "color");
            if (!string.IsNullOrEmpty(color))
                layer.Color = ColorTranslator.FromHtml(color);

            // visible and locked are changed only when the key is present; the fallbacks passed to
            // GetBool are the values used for a fresh layer.
            if (body["visible"] != null)
                layer.IsVisible = ResultFactory.GetBool(body, "visible", true);
            if (body["locked"] != null)
                layer.IsLocked = ResultFactory.GetBool(body, "locked", false);

            // Unlike SetLayerProps and DeleteLayer, no redraw is requested here.
            doc.Layers.Modify(layer, layerIndex, false);

            return ResultFactory.Ok(new { ok = true, name, index = layerIndex,
                message = $"Layer '{name}' created." });
        }

        private static string SetLayerProps(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Must use full path to find nested layers
            var idx = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
            if (idx < 0)
                return ResultFactory.Err($"Layer '{name}' not found.");

            var layer = doc.Layers[idx];

            var color = ResultFactory.GetString(body, "color");
            if (!string.IsNullOrEmpty(color))
                layer.Color = ColorTranslator.FromHtml(color);
            if (body["visible"] != null)
                layer.IsVisible = ResultFactory.GetBool(body, "visible", layer.IsVisible);
            if (body["locked"] != null)
                layer.IsLocked = ResultFactory.GetBool(body, "locked", layer.IsLocked);

            doc.Layers.Modify(layer, idx, false);
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, name, message = $"Layer '{name}' updated." });
        }

        private static string SetCurrentLayer(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Must use full path — FindByName doesn't handle nested layers
            var idx = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
            if (idx < 0)
                return ResultFactory.Err($"Layer '{name}' not found.");

            // The layer index comes from the full-path lookup, so the same rule about nested names
            // applies here.
            doc.Layers.SetCurrentLayerIndex(idx, true);
            return ResultFactory.Ok(new { ok = true, name, message = $"Current layer set to '{name}'." });
        }

        private static string DeleteLayer(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            // deleteObjects defaults to false, so a layer that still holds objects is normally
            // refused by Layers.Delete below.
            var deleteObjects = ResultFactory.GetBool(body, "deleteObjects", false);

            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Must use full path to find nested layers
            var idx = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
            if (idx < 0)
                return ResultFactory.Err($"Layer '{name}' not found.");

            // Objects go first so the layer is empty when deletion is attempted. If the layer
            // delete then fails, these objects stay deleted.
            if (deleteObjects)
            {
                foreach (var obj in doc.Objects.FindByLayer(doc.Layers[idx]))
                    doc.Objects.Delete(obj, true);
            }

            var deleted = doc.Layers.Delete(idx, true);
            // The redraw runs before the result is checked, so views reflect any objects already
            // removed even when an error is returned.
            doc.Views.Redraw();

            if (!deleted)
                return ResultFactory.Err($"Could not delete layer '{name}' — it may still have objects or children.");

            return ResultFactory.Ok(new { ok = true, name, message = $"Layer '{name}' deleted." });
        }
    }
}
