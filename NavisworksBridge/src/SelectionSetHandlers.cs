/*
 * Serves the item-search and saved selection set commands: a property-condition search over the
 * whole document, plus listing, applying and saving selection sets. The set methods walk the
 * document's selection-set tree through two iterators, where EnumerateSelectionSets visits each
 * top-level entry and EnumerateSavedItems yields an entry and then, for folders, every nested
 * entry depth-first. Each public method reads the active document, acts on its search, current
 * selection or SelectionSets collection, and returns a JSON string with a success flag.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    internal static class SelectionSetHandlers
    {
        private static IEnumerable<SavedItem> EnumerateSelectionSets(Document doc)
        {
            foreach (SavedItem item in doc.SelectionSets.Value)
                foreach (SavedItem nested in EnumerateSavedItems(item))
                    yield return nested;
        }

        private static IEnumerable<SavedItem> EnumerateSavedItems(SavedItem item)
        {
            // The entry is yielded before its children, so a folder always appears ahead of its
            // contents.
            yield return item;
            GroupItem group = item as GroupItem;
            if (group != null)
                foreach (SavedItem child in group.Children)
                    foreach (SavedItem nested in EnumerateSavedItems(child))
                        yield return nested;
        }

        public static string FindModelItems(JObject p)
        {
            Document doc = DocumentAccess.Active();
            Search search = new Search();
            search.Selection.SelectAll();
            JArray conditions = p["conditions"] as JArray;
            // The text argument is used only when conditions is missing or not a JSON array.
            if (conditions != null)
            {
                foreach (JToken condition in conditions)
                {
                    // Each missing field gets a default, so an empty condition object becomes
                    // "Item > Name contains an empty string".
                    string category = condition["category"]?.ToString() ?? "Item";
                    string property = condition["property"]?.ToString() ?? "Name";
                    string value = condition["value"]?.ToString() ?? "";
                    string op = condition["operator"]?.ToString()?.ToLowerInvariant() ?? "contains";
                    SearchCondition baseCondition = SearchCondition.HasPropertyByDisplayName(category, property);
                    switch (op)
                    {
                        // Equals compares against a value built from the display string, and
                        // startswith appends a wildcard, so the value 'Wall' becomes the pattern
                        // 'Wall*'; any other operator, including a misspelled one, falls back to
                        // contains.
                        case "equals":
                            search.SearchConditions.Add(baseCondition.EqualValue(VariantData.FromDisplayString(value)));
                            break;
                        case "startswith":
                            search.SearchConditions.Add(baseCondition.DisplayStringWildcard(value + "*"));
                            break;
                        default:
                            search.SearchConditions.Add(baseCondition.DisplayStringContains(value));
                            break;
                    }
                }
            }
            else
            {
                string text = p["text"]?.ToString();
                if (!string.IsNullOrEmpty(text))
                    search.SearchConditions.Add(SearchCondition.HasPropertyByDisplayName("Item", "Name").DisplayStringContains(text));
            }

            // maxResults defaults to 100; because the check follows the add, a value of 0 or less
            // still yields one item whenever anything matched.
            int maxResults = p["maxResults"] != null ? p["maxResults"].Value<int>() : 100;
            ModelItemCollection matched = search.FindAll(doc, false);
            var items = new List<object>();
            foreach (ModelItem item in matched)
            {
                items.Add(ModelItemLookup.ToSummary(item));
                if (items.Count >= maxResults)
                    break;
            }

            return JsonConvert.SerializeObject(new { success = true, count = items.Count, items = items });
        }

        public static string ListSelectionSets()
        {
            Document doc = DocumentAccess.Active();
            var sets = new List<object>();
            foreach (SavedItem item in EnumerateSelectionSets(doc))
            {
                SelectionSet set = item as SelectionSet;
                if (set != null)
                {
                    // itemCount comes from resolving the set against the document with
                    // GetSelectedItems.
                    sets.Add(new { name = set.DisplayName, guid = set.Guid.ToString(), itemCount = set.GetSelectedItems(doc).Count });
                }
                else
                {
                    // Folders are listed with isFolder and childCount, and because the enumeration
                    // recurses, their nested sets also appear as separate entries after them.
                    GroupItem group = item as GroupItem;
                    if (group != null)
                        sets.Add(new { name = group.DisplayName, guid = group.Guid.ToString(), isFolder = true, childCount = group.Children.Count });
                }
            }

            return JsonConvert.SerializeObject(new { success = true, count = sets.Count, sets = sets });
        }

        public static string ApplySelectionSet(JObject p)
        {
            Document doc = DocumentAccess.Active();
            string name = p["name"]?.ToString();
            string guid = p["guid"]?.ToString();
            SelectionSet found = null;
            foreach (SavedItem item in EnumerateSelectionSets(doc))
            {
                SelectionSet set = item as SelectionSet;
                if (set == null)
                    continue;
                // For each set the guid is checked before the name, but the loop stops at the
                // first set matching either. With both given, an earlier set matching the name
                // wins over a later set matching the guid, and with duplicate names the first in
                // tree order is taken.
                if (!string.IsNullOrEmpty(guid) && set.Guid.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase))
                {
                    found = set;
                    break;
                }
                if (!string.IsNullOrEmpty(name) && set.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    found = set;
                    break;
                }
            }

            if (found == null)
                return JsonConvert.SerializeObject(new { success = false, error = "Selection set not found." });

            // The set's resolved items replace the current selection.
            ModelItemCollection items = found.GetSelectedItems(doc);
            doc.CurrentSelection.CopyFrom(items);
            return JsonConvert.SerializeObject(new { success = true, name = found.DisplayName, guid = found.Guid.ToString(), itemCount = items.Count });
        }

        public static string SaveSelectionSet(JObject p)
        {
            Document doc = DocumentAccess.Active();
            string name = p["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                return JsonConvert.SerializeObject(new { success = false, error = "name is required." });

            ModelItemCollection items;
            JToken instanceIds = p["instanceIds"];
            // An instanceIds key takes precedence over the current selection even when it is empty
            // or not an array; ResolveItemIds then returns an empty collection and the call fails.
            if (instanceIds != null)
            {
                items = ModelItemLookup.ResolveItemIds(doc, instanceIds);
                if (items.Count == 0)
                    return JsonConvert.SerializeObject(new { success = false, error = "No matching items found for instanceIds." });
            }
            else
            {
                items = new ModelItemCollection();
                foreach (ModelItem item in doc.CurrentSelection.SelectedItems)
                    items.Add(item);
                if (items.Count == 0)
                    return JsonConvert.SerializeObject(new { success = false, error = "Nothing selected and no instanceIds given." });
            }

            // DisplayName is set before the set is added, so the copy stored in the document
            // carries the requested name.
            SelectionSet set = new SelectionSet(items) { DisplayName = name };
            doc.SelectionSets.AddCopy(set);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                name = name,
                itemCount = items.Count,
                message = string.Format("Selection set '{0}' saved with {1} item(s).", name, items.Count)
            });
        }
    }
}
