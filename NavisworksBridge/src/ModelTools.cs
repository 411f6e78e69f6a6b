/*
 * Implements the bridge's document, selection, visibility, color, viewpoint and save commands as
 * static methods that each return a JSON string carrying a success flag. Each method fetches the
 * active document through DocumentAccess.Active, and methods that take instanceIds turn them into
 * a ModelItemCollection with ModelItemLookup.ResolveItemIds before acting on the current
 * selection, hidden state, permanent colors, viewpoint or file. Empty ID lists, missing arguments
 * and unparsable colors come back as success:false with an error text rather than as exceptions.
 * The class keeps no state of its own; the save command reads TransformOverrides' preview count to
 * decide whether to write the file.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    internal static class ModelTools
    {
        // session.get_state
        public static string GetDocumentStatus()
        {
            var doc = DocumentAccess.Active();
            // The two names returned by UnitsHelper.GetUnitNames are reported under the
            // documentType and activeTool keys of the response.
            var (unitsName, unitLabel) = UnitsHelper.GetUnitNames(doc);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                fileName = doc.FileName,
                currentFileName = doc.CurrentFileName,
                isClear = doc.IsClear,
                modelCount = doc.Models.Count,
                selectedItemCount = doc.CurrentSelection.SelectedItems.Count,
                documentType = unitsName,
                activeTool = unitLabel,
            });
        }

        // model.list
        public static string ListModels()
        {
            var doc = DocumentAccess.Active();
            var models = new List<object>();
            foreach (Model model in doc.Models)
            {
                // The display name comes from each model's root item, while fileName comes from
                // the model itself.
                models.Add(new { fileName = model.FileName, displayName = model.RootItem.DisplayName });
            }
            return JsonConvert.SerializeObject(new
            {
                success = true,
                modelCount = models.Count,
                models,
            });
        }

        // selection.read
        public static string GetSelectedItems()
        {
            var selection = DocumentAccess.Active().CurrentSelection.SelectedItems;
            // Each selected item is projected through ToSummary, so every entry carries
            // instanceId, displayName, className, hasGeometry and isHidden.
            var items = selection.Select<ModelItem, object>(ModelItemLookup.ToSummary).ToList();

            return JsonConvert.SerializeObject(new
            {
                success = true,
                count = items.Count,
                items,
            });
        }

        // selection.update
        public static string SetSelection(JObject args)
        {
            var doc = DocumentAccess.Active();
            var requested = ModelItemLookup.ResolveItemIds(doc, args["instanceIds"]);
            // The call fails only when no ID resolved at all; unresolvable IDs mixed in with
            // resolvable ones are dropped without being reported.
            if (requested.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "No matching items found for instanceIds." });
            }

            // Mode defaults to replace when absent, and it is lower-cased first, so "ADD" also
            // selects add mode; any other value, such as "toggle", falls through to replace.
            var mode = args["mode"]?.ToString()?.ToLowerInvariant() ?? "replace";

            if (mode == "add")
            {
                // CopyFrom with a union so existing selection is preserved.
                var union = new ModelItemCollection();
                // The union starts as a copy of the current selection so that CopyFrom, which
                // replaces the whole selection, keeps those items.
                foreach (ModelItem existing in doc.CurrentSelection.SelectedItems)
                {
                    union.Add(existing);
                }
                foreach (ModelItem item in requested)
                {
                    // The Contains check stops an already selected or repeated item from being
                    // added twice. Example: with 3 items selected and 2 requested, one of them
                    // already selected, selectedCount is 4.
                    if (!union.Contains(item))
                    {
                        union.Add(item);
                    }
                }
                doc.CurrentSelection.CopyFrom(union);
                return JsonConvert.SerializeObject(new { success = true, selectedCount = union.Count, mode });
            }

            // replace
            doc.CurrentSelection.CopyFrom(requested);
            // Here selectedCount is requested.Count, which counts an ID repeated in instanceIds
            // once per occurrence.
            return JsonConvert.SerializeObject(new { success = true, selectedCount = requested.Count, mode });
        }

        // selection.clear
        public static string ClearSelection()
        {
            // Copying from an empty collection empties the current selection.
            DocumentAccess.Active().CurrentSelection.CopyFrom(new ModelItemCollection());
            return JsonConvert.SerializeObject(new { success = true, error = "Selection cleared." });
        }

        // item.find
        public static string FindItems(JObject args)
        {
            var doc = DocumentAccess.Active();
            var name = args["displayName"]?.ToString();
            var className = args["className"]?.ToString();
            // maxResults defaults to 100 when the argument is absent.
            var maxResults = args["maxResults"]?.Value<int>() ?? 100;

            var search = new Search();
            // SelectAll makes every item in the document the search scope; the conditions added
            // below then narrow it.
            search.Selection.SelectAll();

            if (!string.IsNullOrEmpty(name))
            {
                // Matches items whose Item category Name property has a display string containing
                // the given text.
                search.SearchConditions.Add(
                    SearchCondition.HasPropertyByDisplayName("Item", "Name").DisplayStringContains(name));
            }
            if (!string.IsNullOrEmpty(className))
            {
                // The class name is first matched against the LcOaNode category's
                // LcOaSceneBaseClassUserName property; the loop below filters the results again on
                // ClassName and ClassDisplayName.
                search.SearchConditions.Add(
                    SearchCondition.HasPropertyByName("LcOaNode", "LcOaSceneBaseClassUserName").DisplayStringContains(className));
            }

            // With neither filter set, only the SelectAll scope applies, so every item is a
            // candidate and maxResults becomes the only bound on the reply.
            ModelItemCollection found = search.FindAll(doc, false);
            var results = new List<object>();
            foreach (ModelItem item in found)
            {
                // The API search doesn't match internal class names, so filter those here.
                if (string.IsNullOrEmpty(className) || item.ClassName.IndexOf(className, System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (item.ClassDisplayName ?? string.Empty).IndexOf(className, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(ModelItemLookup.ToSummary(item));
                    // The cap counts only items that passed the class filter, and because it is
                    // checked after adding, a maxResults of 0 or less still returns one item.
                    if (results.Count >= maxResults)
                    {
                        break;
                    }
                }
            }

            return JsonConvert.SerializeObject(new { success = true, count = results.Count, items = results });
        }

        // property.read
        public static string GetItemDetails(JObject args)
        {
            var doc = DocumentAccess.Active();
            var instanceId = args["instanceId"]?.ToString();
            // Blank IDs are rejected here; a non-GUID string passes this check and then comes back
            // as not found, because FindItemById returns null without scanning.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "instanceId is required." });
            }

            ModelItem item = ModelItemLookup.FindItemById(doc, instanceId);
            if (item == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Item not found: " + instanceId });
            }

            var categories = new List<object>();
            // Only category names and their property counts are returned; property values come
            // from GetItemProperties.
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                categories.Add(new { name = category.DisplayName, propertyCount = category.Properties.Count });
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                instanceId,
                displayName = item.DisplayName,
                className = item.ClassName,
                categoryCount = categories.Count,
                categories,
            });
        }

        // property.getValue
        public static string GetItemProperties(JObject args)
        {
            var doc = DocumentAccess.Active();
            var instanceId = args["instanceId"]?.ToString();
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "instanceId is required." });
            }

            ModelItem item = ModelItemLookup.FindItemById(doc, instanceId);
            if (item == null)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Item not found: " + instanceId });
            }

            var category = args["category"]?.ToString();
            var propertyName = args["propertyName"]?.ToString();
            // maxResults defaults to 200; CollectProperties applies both filters as
            // case-insensitive substrings, treats a null or empty filter as off, and stops once
            // the count is reached.
            var maxResults = args["maxResults"]?.Value<int>() ?? 200;

            var properties = ModelItemLookup.CollectProperties(item, category, propertyName, maxResults);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                instanceId,
                displayName = item.DisplayName,
                className = item.ClassName,
                propertyCount = properties.Count,
                properties,
            });
        }

        // visibility.hide
        public static string HideItems(JObject args)
        {
            var doc = DocumentAccess.Active();
            var items = ModelItemLookup.ResolveItemIds(doc, args["instanceIds"]);
            if (items.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "No matching items found." });
            }

            // hidden defaults to true, so omitting it hides the items and passing false unhides
            // them.
            var hidden = args["hidden"]?.Value<bool>() ?? true;
            doc.Models.SetHidden(items, hidden);
            return JsonConvert.SerializeObject(new { success = true, itemCount = items.Count, hidden });
        }

        // visibility.isolate
        public static string IsolateItems(JObject args)
        {
            var doc = DocumentAccess.Active();
            var keep = ModelItemLookup.ResolveItemIds(doc, args["instanceIds"]);
            if (keep.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "No matching items found." });
            }

            // Hide everything, then show only the requested items.
            doc.Models.ResetAllHidden();
            doc.Models.SetHidden(doc.Models.RootItemDescendantsAndSelf, true);
            // Each kept item's ancestors are unhidden along with it, so its whole parent chain up
            // to the model root is shown again.
            var visible = new ModelItemCollection();
            foreach (ModelItem item in keep)
            {
                visible.AddRange(item.AncestorsAndSelf);
            }
            doc.Models.SetHidden(visible, false);

            // Also select them so the isolation is visually obvious.
            doc.CurrentSelection.CopyFrom(keep);

            return JsonConvert.SerializeObject(new { success = true, isolatedCount = keep.Count });
        }

        // visibility.showAll
        public static string ShowAllItems()
        {
            // Clears every hidden override, including those set by HideItems and IsolateItems; the
            // current selection is left unchanged.
            DocumentAccess.Active().Models.ResetAllHidden();
            return JsonConvert.SerializeObject(new { success = true, error = "All items shown." });
        }

        // viewpoint.zoomToSelection
        public static string FocusSelection()
        {
            var doc = DocumentAccess.Active();
            var selection = doc.CurrentSelection.SelectedItems;
            // An empty selection is refused before any bounding box is taken.
            if (selection.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Nothing selected." });
            }

            // Zoom a copy of the current viewpoint to the selection's bounds, then
            // copy it back so the change takes effect.
            var viewpoint = doc.CurrentViewpoint.CreateCopy();
            // The bounding box spans all selected items together, so the view frames them as one
            // group.
            viewpoint.ZoomBox(selection.BoundingBox());
            doc.CurrentViewpoint.CopyFrom(viewpoint);

            return JsonConvert.SerializeObject(new { success = true, zoomedItemCount = selection.Count });
        }

        // item.search
        public static string SearchItems(JObject args)
        {
            // Delegates to SelectionSetHandlers.FindModelItems, which takes either a conditions
            // array or a plain text argument.
            return SelectionSetHandlers.FindModelItems(args);
        }

        // color.apply — produces persistent PermanentColorMaterial overrides
        public static string OverrideItemColor(JObject args)
        {
            var doc = DocumentAccess.Active();
            var items = ModelItemLookup.ResolveItemIds(doc, args["instanceIds"]);
            if (items.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, error = "No matching items found." });
            }

            var hex = args["color"]?.ToString();
            if (string.IsNullOrWhiteSpace(hex))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "color is required (hex, e.g. '#FF0000')." });
            }

            System.Drawing.Color drawingColor;
            try
            {
                // FromHtml accepts hex forms such as '#FF0000' as well as HTML color names; any
                // exception it throws becomes an error response.
                drawingColor = System.Drawing.ColorTranslator.FromHtml(hex);
            }
            catch
            {
                return JsonConvert.SerializeObject(new { success = false, error = "Could not parse color '" + hex + "'." });
            }

            // Color components are 0-1 doubles.
            var navisColor = new Color(drawingColor.R / 255.0, drawingColor.G / 255.0, drawingColor.B / 255.0);
            // Example: '#FF8000' gives R=255, G=128, B=0, which become 1.0, about 0.502 and 0.0;
            // the alpha channel is not used.
            doc.Models.OverridePermanentColor(items, navisColor);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                itemCount = items.Count,
                color = hex,
            });
        }

        // color.reset
        public static string ResetItemColors()
        {
            // Resets the color/appearance overrides on the objects in the document.
            DocumentAccess.Active().Models.ResetAllPermanentMaterials();
            return JsonConvert.SerializeObject(new { success = true, error = "All color/appearance overrides reset." });
        }

        // model.save
        public static string SaveCoordinationModel(JObject args)
        {
            var doc = DocumentAccess.Active();
            var filePath = args["path"]?.ToString();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return JsonConvert.SerializeObject(new { success = false, error = "path is required (e.g. 'C:\\Coordination\\clash-review.nwd')." });
            }

            // Refuse to save while preview offsets are still applied, unless explicitly allowed.
            var allowPreviewTransforms = args["allowPreviewTransforms"]?.Value<bool>() ?? false;
            // With previews present and allowPreviewTransforms absent or false, nothing is written
            // and the previewed offsets are returned so the caller can see what is displaced.
            if (TransformOverrides.PreviewCount > 0 && !allowPreviewTransforms)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    saved = false,
                    path = filePath,
                    displacedItems = TransformOverrides.GetPreviewedOffsets(),
                    error = $"{TransformOverrides.PreviewCount} item(s) are still displaced by navisworks.clearance.preview_move. " +
                            "Publishing now would save that temporary override into the NWD as though it were the real design. " +
                            "Call navisworks.clearance.reset_transform with resetPreviewed:true first. " +
                            "Pass allowPreviewTransforms:true only if the moved model is deliberately what you want to issue.",
                });
            }

            // Reached when no previews exist or the caller opted in; previewTransformsIncluded in
            // the reply records which case applied.
            doc.SaveFile(filePath);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                saved = true,
                path = filePath,
                previewTransformsIncluded = TransformOverrides.PreviewCount > 0,
                displacedItems = TransformOverrides.GetPreviewedOffsets(),
                note = "Saved coordination model to '" + filePath + "'.",
            });
        }
    }
}
