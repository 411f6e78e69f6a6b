/*
 * Serves level requests given as JSON. Dispatch matches the command name case-insensitively and
 * routes it either to creating one level or to listing all levels; any other name gets an error
 * reply. Both routes first resolve the target document through DocumentResolver and return an
 * error when there is none. Creation makes its one edit inside a Revit transaction that uses the
 * shared failure handling, and the listing returns levels in order of rising elevation.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace App.SheetManagement
{
    /// <summary>The model's datum: levels, which the placing commands of the other handlers take by id.</summary>
    internal sealed class ModelRequestHandler
    {
        public string Dispatch(JObject data, string command, UIApplication uiapp)
        {
            switch (command.ToLowerInvariant())
            {
                case "createlevel": return CreateLevel(data, uiapp);
                case "listlevels": return ListLevels(uiapp);
                default: return JsonHelper.SerializeResult("Unknown model command: " + command + StringTable.GetString286());
            }
        }

        private static string CreateLevel(JObject data, UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // A missing elevation key and a JSON null both leave the value empty, so both fail the
            // check below. The number is passed to Level.Create unchanged, so it is in Revit's
            // internal length units.
            double? elevation = data["elevation"]?.ToObject<double?>();
            if (!elevation.HasValue) return JsonHelper.SerializeResult("elevation is required.");
            string name = data[StringTable.GetString290()]?.ToString();

            Level level;
            using (var transaction = new Transaction(doc, "Create level"))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    level = Level.Create(doc, elevation.Value);
                    // A name already used by another level throws and rolls the level back.
                    if (!string.IsNullOrWhiteSpace(name)) level.Name = name;
                }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult("Failed to create the level: " + ex.Message); }
                // Commit is reached only when the creation and the optional rename both succeeded.
                transaction.Commit();
            }
            // The name is read back after the commit, so when no name was sent the reply shows the
            // name Revit assigned to the level.
            return JsonHelper.SerializeObject(new { success = true, levelId = level.Id.Value, name = level.Name, elevation = level.Elevation });
        }

        private static string ListLevels(UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // OrderBy is stable, so levels at the same elevation keep the collector's order. An
            // empty model gives count 0, and success is still true.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new { id = l.Id.Value, name = l.Name, elevation = l.Elevation })
                .ToList();
            return JsonHelper.SerializeObject(new { success = true, count = levels.Count, levels });
        }
    }
}
