/*
 * Loads a family file into the target document, either every type in it or one named type. The
 * kind, the document, the file path and, for a single type, the type name are all checked before
 * any transaction starts. A load that reports nothing loaded or that throws is rolled back and
 * returned as a JSON message; on success the reply lists the family's types.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace App.SheetManagement
{
    /// <summary>Loads families into the project from family files: a whole family, or one of its types.</summary>
    internal sealed class FamilyLoader
    {
        /// <summary>The kind is the command: "family" loads every type of the file, "symbol" only the named type.</summary>
        public string LoadByKind(JObject data, string kind, UIApplication uiapp)
        {
            string key = kind.ToLowerInvariant();
            // The kind is checked first, so an unknown kind fails before the document or the file
            // is examined.
            if (key != "family" && key != "symbol")
                return JsonHelper.SerializeResult("Unknown family load kind: " + kind + StringTable.GetString286());
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            string path = data["path"]?.ToString();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return JsonHelper.SerializeResult("Family file not found: " + path);
            string typeName = data["typeName"]?.ToString();
            // typeName is required only for "symbol"; a "family" load ignores it.
            if (key == "symbol" && string.IsNullOrWhiteSpace(typeName)) return JsonHelper.SerializeResult("typeName is required to load one type.");

            Family family;
            using (var transaction = new Transaction(doc, "Load family"))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    bool loaded;
                    if (key == "family")
                        loaded = doc.LoadFamily(path, out family);
                    else
                    {
                        loaded = doc.LoadFamilySymbol(path, typeName, out FamilySymbol symbol);
                        // A failed symbol load can leave symbol null, which makes family null and
                        // sends it to the rollback below.
                        family = symbol?.Family;
                    }
                    // False means the family is already in the project, or the file lacks the type.
                    if (!loaded || family == null)
                    {
                        transaction.RollBack();
                        return JsonHelper.SerializeResult("Nothing was loaded from " + Path.GetFileName(path) + ": the family is already loaded or the type is not in the file.");
                    }
                }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult("Failed to load the family: " + ex.Message); }
                transaction.Commit();
            }
            // The listed types are all the types the family now has in the project, which for a
            // symbol load can include types loaded earlier; ids that resolve to nothing are
            // skipped, and the rest are sorted by ascending id.
            var types = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).Where(e => e != null)
                .Select(e => new { id = e.Id.Value, name = e.Name }).OrderBy(t => t.id).ToList();
            return JsonHelper.SerializeObject(new { success = true, familyId = family.Id.Value, name = family.Name, category = family.FamilyCategory?.Name, count = types.Count, types });
        }
    }
}
