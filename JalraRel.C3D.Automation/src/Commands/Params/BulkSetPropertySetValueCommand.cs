/*
 * Writes string values into named fields of property sets that are already attached to entities,
 * as a batch. The request is first flattened into a list of update specs, taken from an 'updates'
 * array or from top-level fields. Each spec is then applied on its own: the entity's attached sets
 * are scanned for one whose definition name matches, the field id is looked up by name, and the
 * value is written. A spec's failure is caught and recorded with its handle while the others
 * continue, and the response carries counts plus the handles that succeeded and the failure
 * details.
 */
using System;
using System.Collections.Generic;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class BulkSetPropertySetValueCommand
    {
        /// <summary>
        /// One flattened update. Value may be null when neither the item nor the request supplies
        /// one.
        /// </summary>
        private class UpdateSpec
        {
            public string Handle;
            public string SetName;
            public string ParamName;
            public string Value;
        }

        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var updates = BuildUpdateList(req);
            if (updates.Count == 0)
                return ParamsHelper.Fail("No updates specified. Provide 'handles'+'setName'+'paramName'+'value' or 'updates' array.");

            var updated = new List<string>();
            var errors = new List<object>();

            foreach (var u in updates)
            {
                try
                {
                    var objId = ParamsHelper.ParseHandle(db, u.Handle);
                    var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity
                        ?? throw new Exception("not an entity");

                    var psIds = PropertyDataServices.GetPropertySets(entity);
                    bool found = false;
                    foreach (ObjectId psId in psIds)
                    {
                        var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                        var def = ParamsHelper.ResolveDefinitionIdPublic(tr, ps);
                        if (def.IsNull) continue;
                        var defDbo = tr.GetObject(def, OpenMode.ForRead);
                        // Reads the definition's name through reflection on a "Name" property. A
                        // type without that property gives an empty name, which matches no
                        // non-empty set name. The comparison below ignores case, so "Pipes" and
                        // "pipes" count as the same set.
                        var defName = defDbo.GetType().GetProperty("Name")?.GetValue(defDbo)?.ToString() ?? "";
                        if (!string.Equals(defName, u.SetName, StringComparison.OrdinalIgnoreCase)) continue;

                        var m = ps.GetType().GetMethod("PropertyNameToId", new Type[] { typeof(string) });
                        // Looks up PropertyNameToId(string) by reflection. If the method is absent
                        // or does not return an int, id becomes -1 and the spec fails with a
                        // field-not-found message.
                        int id = m?.Invoke(ps, new object[] { u.ParamName }) is int idVal ? idVal : -1;
                        // Throwing here ends the scan for this spec, so a later attached set with
                        // the same name is not tried.
                        if (id < 0) throw new Exception($"field '{u.ParamName}' not found in '{u.SetName}'");

                        if (!ps.IsWriteEnabled)
                            ps.UpgradeOpen();
                        ps.SetAt(id, u.Value);
                        found = true;
                        break;
                    }
                    if (!found) throw new Exception($"property set '{u.SetName}' not attached to this object");
                    updated.Add(u.Handle);
                }
                catch (Exception ex)
                {
                    errors.Add(new
                    {
                        handle = u.Handle,
                        error = ex.Message
                    });
                }
            }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "bulk_set_property_set_value",
                count = updates.Count,
                updated = updated.Count,
                errors = errors.Count,
                updatedHandles = updated,
                failures = errors
            });
        }

        /// <summary>
        /// An 'updates' array in Data takes priority, and top-level fields then act only as
        /// fallbacks for each item. Without that array, Handles plus SetName and ParamName give one
        /// spec per handle; failing that, a single Handle gives one spec. Example: item
        /// {"handle":"2A3"} with top-level setName "S", paramName "P" and value 5 gives Handle
        /// "2A3", SetName "S", ParamName "P", Value "5". Array items are not checked for missing
        /// fields here.
        /// </summary>
        private static List<UpdateSpec> BuildUpdateList(PipeRequest req)
        {
            var list = new List<UpdateSpec>();

            // Check for "updates" array in Data
            var updatesArr = req.Data?["updates"] as JArray;
            if (updatesArr != null)
            {
                foreach (var item in updatesArr)
                {
                    list.Add(new UpdateSpec
                    {
                        Handle = (string)item["handle"] ?? req.Handle,
                        SetName = (string)item["setName"] ?? req.SetName,
                        ParamName = (string)item["paramName"] ?? req.ParamName,
                        Value = (string)item["value"] ?? req.Value?.ToString()
                    });
                }
                return list;
            }

            // Single update from top-level fields
            if (req.Handles != null && req.Handles.Length > 0 && !string.IsNullOrWhiteSpace(req.SetName) && !string.IsNullOrWhiteSpace(req.ParamName))
            {
                foreach (var h in req.Handles)
                    list.Add(new UpdateSpec { Handle = h, SetName = req.SetName, ParamName = req.ParamName, Value = req.Value?.ToString() });
                return list;
            }

            if (!string.IsNullOrWhiteSpace(req.Handle) && !string.IsNullOrWhiteSpace(req.SetName) && !string.IsNullOrWhiteSpace(req.ParamName))
                list.Add(new UpdateSpec { Handle = req.Handle, SetName = req.SetName, ParamName = req.ParamName, Value = req.Value?.ToString() });

            return list;
        }
    }
}
