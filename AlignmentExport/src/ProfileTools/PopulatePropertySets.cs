/*
 * Writes resolved values into a property set that is already attached to each listed entity. The
 * request is checked first, then the "rules" object becomes a field-name-to-path map and the set
 * definition's field names become a lookup to field ids. Each handle is then opened, its matching
 * set is found, every rule is resolved through the shared resolver, and the values are written.
 * All writes happen inside the caller's transaction. The JSON result keeps whole-entity failures
 * apart from per-field errors.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.Geometry;
using Autodesk.AutoCAD.Runtime;
using AlignmentExport;

namespace ProfileTools
{
    /// <summary>
    /// Fills fields of an attached set from values resolved on each entity by path rules.
    /// </summary>
    internal static class PopulatePropertySets
    {
        /// <summary>
        /// Checks run in order: handles, then set name, then rules, then the definition's
        /// existence. Any failure returns an error before an entity is opened.
        /// </summary>
        public static string PopulateValues(Transaction tr, Database db, PipeRequest req)
        {
            if (req.Handles == null || req.Handles.Length == 0)
                return HandleConverter.Error("'handles' array is required.");
            if (string.IsNullOrWhiteSpace(req.SetName))
                return HandleConverter.Error("'setName' is required.");

            // A missing body, or a "rules" value that is not a JSON object, gives an empty map,
            // which is rejected just below.
            var rules = ParseRules(req.Data);
            if (rules.Count == 0)
                return HandleConverter.Error("'rules' object is required. e.g. { \"Northing\": \"Structure.Northing\" }");

            var setDefsDict = new DictionaryPropertySetDefinitions(db);
            if (!setDefsDict.Has(req.SetName, tr))
                return HandleConverter.Error($"Property set definition '{req.SetName}' not found. Call create_property_set_definition first.");

            var setDefId = setDefsDict.GetAt(req.SetName);
            var setDef   = (PropertySetDefinition)tr.GetObject(setDefId, OpenMode.ForRead);
            // Field names map to their definition ids case-insensitively, matching the
            // case-insensitive rule keys.
            var fieldIndex = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < setDef.Definitions.Count; i++)
            {
                var fd = setDef.Definitions[i];
                fieldIndex[fd.Name] = fd.Id;
            }

            var updated     = new List<object>();
            var failed      = new List<object>();

            // Each handle runs in its own try. A bad handle, a non-entity, or a missing set moves
            // that handle to failed, and the loop goes on; values written for earlier handles stay
            // in the transaction.
            foreach (var handle in req.Handles)
            {
                try
                {
                    var id  = HandleConverter.GetObjectId(db, handle);
                    var obj = tr.GetObject(id, OpenMode.ForRead) as Entity
                              ?? throw new System.Exception("not an entity");

                    Autodesk.Aec.PropertyData.DatabaseServices.PropertySet foundSet = null;
                    // Attached sets are matched by definition id, not by name, and the first match
                    // is used.
                    foreach (ObjectId psId in PropertyDataServices.GetPropertySets(obj))
                    {
                        var ps = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                        if (ps.PropertySetDefinition == setDefId) { foundSet = ps; break; }
                    }
                    // The set must already be attached; the entity is never given one here.
                    if (foundSet == null)
                        throw new System.Exception($"Property set '{req.SetName}' not attached. Call attach_property_set first.");

                    var resolved = new Dictionary<string, string>();
                    var errors   = new List<string>();
                    foreach (var kv in rules)
                    {
                        var fieldName = kv.Key;
                        var path      = kv.Value;
                        // Rule failures are collected per field, so one entity can be reported as
                        // updated with some fields in error.
                        if (!fieldIndex.TryGetValue(fieldName, out int idx)) { errors.Add($"{fieldName}:field not in definition"); continue; }
                        // Values resolve with the "F3" format before being written as strings.
                        string v = Resolver.Resolve(obj, path, tr, "F3");
                        if (v == null) { errors.Add($"{fieldName}:could not resolve '{path}'"); continue; }
                        // The set is upgraded to write only when the first value resolves, so an
                        // entity whose rules all fail is never opened for write.
                        if (!foundSet.IsWriteEnabled) ((DBObject)foundSet).UpgradeOpen();
                        foundSet.SetAt(idx, v);
                        resolved[fieldName] = v;
                    }
                    // An entity counts as updated even when every field failed. For example, two
                    // unresolvable rules give an empty fieldsUpdated and two errors.
                    updated.Add(new { handle, fieldsUpdated = resolved, errors });
                }
                catch (System.Exception ex)
                {
                    failed.Add(new { handle, error = ex.Message });
                }
            }

            // success is always true here. Whole-entity failures go under "errors", while
            // per-field problems sit inside each updatedItems entry.
            return HandleConverter.Ok(new 
            { 
                success = true, 
                action = "populate_property_sets",
                setName = req.SetName, 
                rulesCount = rules.Count,
                requested = req.Handles.Length,
                updated = updated.Count,
                failed = failed.Count,
                updatedItems = updated,
                errors = failed
            });
        }

        /// <summary>
        /// Later keys overwrite earlier ones that differ only by case; a null rule value is kept as
        /// null.
        /// </summary>
        private static Dictionary<string, string> ParseRules(JObject body)
        {
            // An empty map comes back when the body is null or has no "rules" object.
            var rules = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (body == null) return rules;
            if (body["rules"] is JObject ro)
            {
                foreach (var prop in ro.Properties())
                    rules[prop.Name] = (string)prop.Value;
            }
            return rules;
        }

        /// <summary>
        /// A single static resolver instance is shared by every call.
        /// </summary>
        private static readonly RuleResolver Resolver = new RuleResolver();
    }
}
