/*
 * Writes one field of one named property set on one entity, then reads it back. It walks the
 * entity's attached sets and matches the definition name case-insensitively. It resolves the field
 * index by name through reflection, upgrades the set to write, and stores the value as a string.
 * It then reads the field back with GetAt so the response shows what the set now holds; committing
 * is left to the caller, and doc is not used.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.Geometry;
using Autodesk.AutoCAD.Runtime;
using AlignmentExport;

namespace ProfileTools
{
    internal static class SetPropertySetValue
    {
        public static string WriteValue(Transaction tr, Database db, PipeRequest req, Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            var id   = HandleConverter.GetObjectId(db, req.Handle);
            var obj  = tr.GetObject(id, OpenMode.ForRead) as Entity
                       ?? throw new System.ArgumentException($"Entity not found: {req.Handle}");

            var sets = PropertyDataServices.GetPropertySets(obj);

            foreach (ObjectId setId in sets)
            {
                var ps     = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(setId, OpenMode.ForRead);
                var defId  = HandleConverter.GetSetDefinition(tr, ps);
                // Sets whose definition id is null are skipped because their name cannot be
                // checked.
                if (defId.IsNull) continue;

                var setDef = tr.GetObject(defId, OpenMode.ForRead);
                var name   = setDef.GetType().GetProperty("Name")?.GetValue(setDef)?.ToString() ?? "";
                // The first set with a matching name is the only one used; the method returns from
                // inside the loop.
                if (!string.Equals(name, req.SetName, StringComparison.OrdinalIgnoreCase)) continue;

                // Look up the property id by name via reflection
                var m = ps.GetType().GetMethod("PropertyNameToId", new System.Type[] { typeof(string) });
                int fieldId = m != null ? (int)m.Invoke(ps, new object[] { req.ParamName }) : -1;
                // A missing field returns error JSON and nothing is written.
                if (fieldId < 0)
                    return HandleConverter.Error($"Property '{req.ParamName}' not found in set '{req.SetName}'.");

                ((DBObject)ps).UpgradeOpen();
                // The value is sent as text, and a null request value is written as null.
                ps.SetAt(fieldId, req.Value?.ToString());

                object committedVal = null;
                // If reading back fails, verifiedValue is null and the write is still reported as
                // successful.
                try { committedVal = ps.GetAt(fieldId); } catch {}

                return HandleConverter.Ok(new 
                { 
                    success = true,
                    action = "set_property_set_value",
                    handle = req.Handle,
                    setName = req.SetName,
                    paramName = req.ParamName,
                    valueSent = req.Value?.ToString(),
                    verifiedValue = committedVal != null ? committedVal.ToString() : null,
                    fieldId = fieldId,
                    note = "Transaction committed by caller — verify pallet shows updated value"
                });
            }

            // Reached when no attached set matches the name, including when the entity has no sets
            // at all.
            return HandleConverter.Error($"Property set '{req.SetName}' not attached to this object.");
        }
    }
}
