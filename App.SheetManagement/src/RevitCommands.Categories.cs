/*
 * Builds a JSON list of the document's categories, optionally keeping only those whose name
 * contains the given text (ignoring case), each with its element count. Non-type elements are
 * grouped by category id once, and each category then looks up its count in that map, getting 0
 * when absent.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.SheetManagement
{
    internal sealed partial class RevitCommands
    {
        /// <summary>
        /// Lists the document's categories, optionally those whose name contains the category text,
        /// with the number of elements each holds.
        /// </summary>
        private static string HandleListCategories(JObject node, UIApplication uiapp)
        {
            Document doc = GetActiveProjectDocument(uiapp);
            // A missing document ends the call with an error result before any collection runs.
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // A null, empty or whitespace filter keeps every category.
            string nameFilter = node[StringTable.dek()]?.ToString();
            // Elements without a category are dropped first, because the grouping key reads
            // Category.Id.
            Dictionary<long, int> counts = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(el => el.Category != null)
                .GroupBy(el => el.Category.Id.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            List<object> categories = doc.Settings.Categories.Cast<Category>()
                .Where(c => string.IsNullOrWhiteSpace(nameFilter) || c.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Name)
                .Select(c => (object)new
                {
                    id = c.Id.Value,
                    name = c.Name,
                    categoryType = c.CategoryType.ToString(),
                    elementCount = counts.TryGetValue(c.Id.Value, out int n) ? n : 0
                })
                .ToList();

            return JsonHelper.SerializeObject(new { success = true, count = categories.Count, categories });
        }
    }
}
