/*
 * Fills fields of an attached property set on many entities with values read from those entities,
 * following a rules map from field name to object path. After the input is checked, the
 * definition's fields are indexed by name once. Each handle is then processed: its attached
 * instance of the set is found, each rule's path is resolved through the shared PropertyResolver,
 * and resolved values are written as strings. Rules that name an unknown field or fail to resolve
 * are listed as skipped for that handle, while a missing entity or missing set moves the whole
 * handle into failures.
 */
using System;
using System.Collections.Generic;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class PopulatePropertySetsCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            if (req.Handles == null || req.Handles.Length == 0)
                return ParamsHelper.Fail("'handles' array is required.");
            if (string.IsNullOrWhiteSpace(req.SetName))
                return ParamsHelper.Fail("'setName' is required.");

            var rules = ParseRules(req.Data);
            if (rules.Count == 0)
                return ParamsHelper.Fail("'rules' object is required. e.g. { \"Northing\": \"Structure.Northing\" }");

            // Resolve the property set definition and its field names
            var defDict = new DictionaryPropertySetDefinitions(db);
            if (!defDict.Has(req.SetName, tr))
                return ParamsHelper.Fail($"Property set definition '{req.SetName}' not found. Call create_property_set_definition first.");

            var defId = defDict.GetAt(req.SetName);
            var def = (PropertySetDefinition)tr.GetObject(defId, OpenMode.ForRead);

            // Build field name → id map
            var fieldIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < def.Definitions.Count; i++)
            {
                var pd = def.Definitions[i];
                fieldIds[pd.Name] = pd.Id;
            }

            var updated = new List<object>();
            var errors = new List<object>();

            foreach (var handle in req.Handles)
            {
                try
                {
                    var objId = ParamsHelper.ParseHandle(db, handle);
                    var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity
                        ?? throw new Exception("not an entity");

                    // Find the attached property set instance
                    PropertySet psInstance = null;
                    var psIds = PropertyDataServices.GetPropertySets(entity);
                    foreach (ObjectId psId in psIds)
                    {
                        // Opening a set here has no try of its own, so a set that fails to open
                        // makes the whole handle fail.
                        var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                        if (ps.PropertySetDefinition == defId)
                        {
                            psInstance = ps;
                            break;
                        }
                    }

                    if (psInstance == null)
                        throw new Exception($"Property set '{req.SetName}' not attached. Call attach_property_set first.");

                    var fieldUpdates = new Dictionary<string, string>();
                    var skipped = new List<string>();

                    foreach (var kv in rules)
                    {
                        var fieldName = kv.Key;
                        var objPath = kv.Value;

                        if (!fieldIds.TryGetValue(fieldName, out int fieldId))
                        {
                            skipped.Add($"{fieldName}:field not in definition");
                            continue;
                        }

                        // Resolve value from the object path
                        string val = _resolver.ResolveAsString(entity, objPath, tr, "F3");
                        if (val == null)
                        {
                            skipped.Add($"{fieldName}:could not resolve '{objPath}'");
                            continue;
                        }

                        // The set is upgraded only on its first write, so a handle whose rules are
                        // all skipped leaves the set read-only.
                        if (!psInstance.IsWriteEnabled)
                            psInstance.UpgradeOpen();
                        psInstance.SetAt(fieldId, val);
                        fieldUpdates[fieldName] = val;
                    }

                    // A handle is counted as updated even when every rule was skipped. Its skipped
                    // list shows when that happened.
                    updated.Add(new { handle, fields = fieldUpdates, skipped });
                }
                catch (Exception ex)
                {
                    errors.Add(new { handle, error = ex.Message });
                }
            }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "populate_property_sets",
                setName = req.SetName,
                ruleCount = rules.Count,
                count = req.Handles.Length,
                updated = updated.Count,
                errors = errors.Count,
                updatedHandles = updated,
                failures = errors
            });
        }

        private static readonly PropertyResolver _resolver = new PropertyResolver();

        /// <summary>
        /// Reads Data.rules into a map that ignores case. Keys differing only in case collapse into
        /// one, with the later key winning: "Depth" followed by "depth" leaves a single rule with
        /// the second path. A missing or non-object rules value gives an empty map, which Run
        /// rejects.
        /// </summary>
        private static Dictionary<string, string> ParseRules(JObject data)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (data == null) return dict;
            var rulesObj = data["rules"] as JObject;
            if (rulesObj != null)
            {
                foreach (var prop in rulesObj.Properties())
                    dict[prop.Name] = (string)prop.Value;
            }
            return dict;
        }
    }
}
