/*
 * Writes one value into a named field of a property set attached to one entity, then reads the
 * stored value back. Attached sets are scanned in order, and the first whose definition name
 * matches, ignoring case, is used. The field id comes from a PropertyNameToId call made through
 * reflection.
 */
using System;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class SetPropertySetValueCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req, Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            var objId = ParamsHelper.ParseHandle(db, req.Handle);
            var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity
                ?? throw new ArgumentException($"Entity not found: {req.Handle}");

            var psIds = PropertyDataServices.GetPropertySets(entity);
            foreach (ObjectId psId in psIds)
            {
                var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                var def = ParamsHelper.ResolveDefinitionIdPublic(tr, ps);
                if (def.IsNull) continue;
                var defDbo = tr.GetObject(def, OpenMode.ForRead);
                // A definition type without a Name property gives an empty name, and the
                // comparison below then skips it.
                var defName = defDbo.GetType().GetProperty("Name")?.GetValue(defDbo)?.ToString() ?? "";
                if (!string.Equals(defName, req.SetName, StringComparison.OrdinalIgnoreCase)) continue;

                var m = ps.GetType().GetMethod("PropertyNameToId", new Type[] { typeof(string) });
                int id = m?.Invoke(ps, new object[] { req.ParamName }) is int idVal ? idVal : -1;
                // An unknown field returns a failure at once, without trying any later set of the
                // same name.
                if (id < 0)
                    return ParamsHelper.Fail($"Property '{req.ParamName}' not found in set '{req.SetName}'.");

                // Open the PropertySet directly for write (it's attached to the entity)
                // No need to upgrade entity -- we write directly to the property set object
                ps.UpgradeOpen();
                // The value is written in its string form, or as null when the request carries no
                // value.
                ps.SetAt(id, req.Value?.ToString());

                try { db.SaveComplete -= null; } catch { }
                object readBack = null;
                // Reads the field back from the same open set after the write. If the read throws,
                // readBack is reported as null.
                try { readBack = ps.GetAt(id); } catch { }

                return ParamsHelper.Ok(new
                {
                    success = true,
                    action = "set_property_set_value",
                    handle = req.Handle,
                    setName = req.SetName,
                    paramName = req.ParamName,
                    value = req.Value?.ToString(),
                    readBack = readBack != null ? readBack.ToString() : null,
                    paramId = id,
                    note = "Transaction committed by caller — verify pallet shows updated value"
                });
            }

            // Reached when no attached set matches the name, including when the entity has no sets
            // at all.
            return ParamsHelper.Fail($"Property set '{req.SetName}' not attached to this object.");
        }
    }
}
