/*
 * Finds Navisworks model items by instance guid and describes them for JSON replies. Lookups walk
 * each model in Document.Models depth-first from its RootItem, so one resolution can search every
 * tree. FindOwningModel maps an item back to its model by climbing Parent links, falling back to a
 * guid search of each tree. GetItemPath and CollectProperties describe an item by its ancestry and
 * by filtered property values.
 */
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace NavisworksBridge
{
    /// <summary>
    /// Instance-guid resolution across Document.Models, plus item summaries and property listing.
    /// </summary>
    internal static class ModelItemLookup
    {
        /// <summary>
        /// Gives a compact item description keyed by instanceId, the name that requests use to
        /// point back at an item.
        /// </summary>
        public static object ToSummary(ModelItem item)
        {
            return new
            {
                instanceId = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                hasGeometry = item.HasGeometry,
                isHidden = item.IsHidden
            };
        }

        // Resolves an instanceGuid string across all models; returns null if unknown.
        public static ModelItem FindItemById(Document doc, string instanceGuid)
        {
            Guid parsed;
            // Guid.TryParse accepts the usual guid formats, with or without braces or hyphens. Any
            // other string returns null at once without walking a model.
            if (!Guid.TryParse(instanceGuid, out parsed)) return null;

            // Models are searched in document order, and the first match wins.
            foreach (Model m in doc.Models)
            {
                ModelItem hit = FindDescendantByGuid(m.RootItem, parsed);
                if (hit != null) return hit;
            }
            return null;
        }

        // Which model (file) owns this item — ascends to the top-level item and compares its
        // guid against each model.RootItem.InstanceGuid, with a descendant-scan fallback.
        public static Model FindOwningModel(Document doc, ModelItem item)
        {
            if (item == null) return null;

            // Fast path: ascend to the top-level ModelItem (no Parent) and match its RootItem guid.
            var top = item;
            while (top.Parent != null) top = top.Parent;
            var topGuid = top.InstanceGuid;
            foreach (Model m in doc.Models)
            {
                // A top item with an empty guid is matched with Equals instead, so that it cannot
                // match an unrelated root that also has an empty guid.
                if (m.RootItem != null && (topGuid != Guid.Empty ? m.RootItem.InstanceGuid == topGuid : m.RootItem.Equals(top)))
                    return m;
            }

            // Fallback: contains-descendant scan.
            var itemGuid = item.InstanceGuid;
            // Reached only when no RootItem matches the top item. It searches each model's whole
            // tree for the item's own guid.
            foreach (Model m in doc.Models)
            {
                if (SubtreeContains(m.RootItem, itemGuid)) return m;
            }
            return null;
        }

        // File name of the model that owns the item.
        public static string GetSourceFileName(Document doc, ModelItem item)
        {
            if (item == null) return null;
            string file = FindOwningModel(doc, item)?.FileName;
            // Returns null for a null item, when no model owns it, or when its FileName is empty;
            // otherwise it returns only the file-name part of the path.
            return string.IsNullOrEmpty(file) ? null : Path.GetFileName(file);
        }

        // Walks ancestors' DisplayName, root first.
        public static List<string> GetItemPath(ModelItem item)
        {
            var stack = new List<string>();
            ModelItem current = item;
            while (current != null)
            {
                // Inserting at the front while climbing puts the root first. An item Wall under
                // Level 1 under Site.nwc gives [Site.nwc, Level 1, Wall].
                stack.Insert(0, current.DisplayName);
                current = current.Parent;
            }
            return stack;
        }

        public static ModelItemCollection ResolveItemIds(Document doc, JToken idsToken)
        {
            var collection = new ModelItemCollection();
            // A missing or non-array token gives an empty collection. Blank entries and ids that
            // match no item are skipped, so the result can be shorter than the input.
            if (idsToken == null || idsToken.Type != JTokenType.Array) return collection;
            foreach (JToken idToken in idsToken)
            {
                string idStr = idToken?.ToString();
                if (string.IsNullOrWhiteSpace(idStr)) continue;
                ModelItem resolved = FindItemById(doc, idStr);
                if (resolved != null) collection.Add(resolved);
            }
            return collection;
        }

        public static List<object> CollectProperties(ModelItem item, string categoryFilter, string nameFilter, int maxProperties)
        {
            var result = new List<object>();
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                if (!string.IsNullOrEmpty(categoryFilter))
                {
                    // Both filters are case-insensitive substring matches, and a null or empty
                    // filter lets everything through.
                    if (category.DisplayName.IndexOf(categoryFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                }
                foreach (DataProperty prop in category.Properties)
                {
                    if (!string.IsNullOrEmpty(nameFilter))
                    {
                        if (prop.DisplayName.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                    }
                    result.Add(new
                    {
                        category = category.DisplayName,
                        name = prop.DisplayName,
                        value = prop.Value.IsDisplayString
                            ? prop.Value.ToDisplayString()
                            : prop.Value.ToString()
                    });
                    // The limit is checked after each add. The list stops at exactly maxProperties
                    // when enough properties match, and a limit of zero or less still returns the
                    // first matching property.
                    if (result.Count >= maxProperties) return result;
                }
            }
            return result;
        }

        // --- Private helpers ----------------------------------------------------------

        private static ModelItem FindDescendantByGuid(ModelItem item, Guid guid)
        {
            // Pre-order depth-first search: the node is tested before its children, and the first
            // hit ends the search.
            if (item.InstanceGuid == guid) return item;
            foreach (ModelItem child in item.Children)
            {
                ModelItem hit = FindDescendantByGuid(child, guid);
                if (hit != null) return hit;
            }
            return null;
        }

        private static bool SubtreeContains(ModelItem item, Guid guid)
        {
            // Walks the tree the same way as FindDescendantByGuid but only reports whether the
            // guid occurs.
            if (item.InstanceGuid == guid) return true;
            foreach (ModelItem child in item.Children)
            {
                if (SubtreeContains(child, guid)) return true;
            }
            return false;
        }
    }
}
