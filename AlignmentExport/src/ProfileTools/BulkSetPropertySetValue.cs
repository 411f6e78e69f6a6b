/*
 * Writes property set values on many entities within one transaction. CollectItems turns the
 * request into a flat list of handle, set, field and value items. ApplyUpdates then handles each
 * item on its own: it finds the attached set whose definition name matches case-insensitively,
 * resolves the field index by name through reflection, and writes the value as a string. An item
 * that throws is recorded in the failure list and the loop moves on, and the JSON summary gives
 * counts plus per-handle errors.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using AlignmentExport;

namespace ProfileTools
{
    internal static class BulkSetPropertySetValue
    {
        /// <summary>
        /// Set property values on multiple entities in one transaction.
        /// Request JSON uses "updates" array:
        /// {"updates":[{"handle":"A","setName":"X","paramName":"Y","value":42},...]}
        /// or top-level "handles"/"setName"/"paramName"/"value" if all entities share the same property.
        /// </summary>
        public static string ApplyUpdates(Transaction tr, Database db, PipeRequest req)
        {
            // An empty list happens, for example, when handles are given but paramName is blank
            // and there is no updates array.
            var items = CollectItems(req);
            if (items.Count == 0)
                return HandleConverter.Error("No updates specified. Provide 'handles'+'setName'+'paramName'+'value' or 'updates' array.");

            var updated = new List<string>();
            var failed  = new List<object>();

            foreach (var item in items)
            {
                try
                {
                    var id  = HandleConverter.GetObjectId(db, item.Handle);
                    // A handle that is not an entity is turned into an exception so the catch
                    // below records it like any other failure.
                    var obj = tr.GetObject(id, OpenMode.ForRead) as Entity
                              ?? throw new System.Exception("not an entity");
                    var sets = PropertyDataServices.GetPropertySets(obj);
                    bool applied = false;
                    foreach (ObjectId psId in sets)
                    {
                        var ps  = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                        var def = HandleConverter.GetSetDefinition(tr, ps);
                        // Sets whose definition id comes back null cannot be matched by name and
                        // are skipped.
                        if (def.IsNull) continue;
                        var def2 = tr.GetObject(def, OpenMode.ForRead);
                        // The definition name is read through reflection. If there is no Name
                        // property the result is "", which never matches a requested set name.
                        var name = def2.GetType().GetProperty("Name")?.GetValue(def2)?.ToString() ?? "";
                        if (!string.Equals(name, item.SetName, StringComparison.OrdinalIgnoreCase)) continue;

                        // If PropertyNameToId cannot be found by reflection, idx becomes -1 and
                        // the item fails as "field not found". The throw leaves the loop, so no
                        // other attached set is tried.
                        var m   = ps.GetType().GetMethod("PropertyNameToId", new System.Type[] { typeof(string) });
                        int idx = m != null ? (int)m.Invoke(ps, new object[] { item.ParamName }) : -1;
                        if (idx < 0) throw new System.Exception($"field '{item.ParamName}' not found in '{item.SetName}'");

                        // UpgradeOpen is called only when the set is not already write-enabled.
                        if (!((DBObject)ps).IsWriteEnabled) ((DBObject)ps).UpgradeOpen();
                        // The value is always written as a string, or null, whatever the field's
                        // data type.
                        ps.SetAt(idx, item.Value);
                        applied = true;
                        // Only the first attached set with a matching name is written.
                        break;
                    }
                    if (!applied) throw new System.Exception($"property set '{item.SetName}' not attached to this object");
                    updated.Add(item.Handle);
                }
                catch (System.Exception ex)
                {
                    failed.Add(new { handle = item.Handle, error = ex.Message });
                }
            }

            // updated plus failed always equals requested. For example, 3 items where one entity
            // lacks the set give requested 3, updated 2 and failed 1; success is still true.
            return HandleConverter.Ok(new
            {
                success   = true,
                action    = "bulk_set_property_set_value",
                requested = items.Count,
                updated   = updated.Count,
                failed    = failed.Count,
                updatedHandles = updated,
                errors    = failed
            });
        }

        /// <summary>
        /// The sources are checked in a fixed order: the updates array wins, then handles plus
        /// setName plus paramName, then a single handle. Inside the updates array, a missing key
        /// falls back to the top-level value. For example, updates [{"handle":"A"}] with setName X,
        /// paramName Y and value 5 gives one item A/X/Y/"5".
        /// </summary>
        private static List<BulkUpdateItem> CollectItems(PipeRequest req)
        {
            var list = new List<BulkUpdateItem>();
            // If "updates" is missing or is not an array, the cast yields null and the top-level
            // forms are tried.
            var arr = req.Data?["updates"] as JArray;
            if (arr != null)
            {
                foreach (var u in arr)
                {
                    list.Add(new BulkUpdateItem
                    {
                        Handle = (string)u["handle"] ?? req.Handle,
                        SetName = (string)u["setName"] ?? req.SetName,
                        ParamName = (string)u["paramName"] ?? req.ParamName,
                        Value = (string)u["value"] ?? req.Value?.ToString()
                    });
                }
                // An updates array that is present but empty returns an empty list, so top-level
                // handles are then ignored and ApplyUpdates reports an error.
                return list;
            }
            // In this form and the single-handle form, value is not required and a missing value
            // is written as null.
            if (req.Handles != null && req.Handles.Length > 0
                && !string.IsNullOrWhiteSpace(req.SetName)
                && !string.IsNullOrWhiteSpace(req.ParamName))
            {
                foreach (var h in req.Handles)
                    list.Add(new BulkUpdateItem { Handle = h, SetName = req.SetName, ParamName = req.ParamName, Value = req.Value?.ToString() });
                return list;
            }
            if (!string.IsNullOrWhiteSpace(req.Handle)
                && !string.IsNullOrWhiteSpace(req.SetName)
                && !string.IsNullOrWhiteSpace(req.ParamName))
            {
                list.Add(new BulkUpdateItem { Handle = req.Handle, SetName = req.SetName, ParamName = req.ParamName, Value = req.Value?.ToString() });
            }
            return list;
        }

        /// <summary>
        /// One write target; Value is held as text because ApplyUpdates passes it straight to
        /// SetAt.
        /// </summary>
        private class BulkUpdateItem
        {
            public string Handle;
            public string SetName;
            public string ParamName;
            public string Value;
        }
    }
}
