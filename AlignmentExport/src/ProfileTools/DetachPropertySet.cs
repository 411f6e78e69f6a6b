/*
 * Removes a named property set from each listed entity in the caller's transaction. After the same
 * request checks as attaching, it looks up the definition id once. For each entity it confirms
 * that a set built from that definition is present, then removes it. Handles without the set go to
 * notFound rather than errors, and an exception on one handle is recorded while the loop
 * continues.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using AlignmentExport;

namespace ProfileTools
{
    internal static class DetachPropertySet
    {
        public static string DetachFromEntities(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SetName))
                return HandleConverter.Error("'setName' is required.");
            if (req.Handles == null || req.Handles.Length == 0)
                return HandleConverter.Error("'handles' array is required.");

            var setDefsDict = new DictionaryPropertySetDefinitions(db);
            if (!setDefsDict.Has(req.SetName, tr))
                return HandleConverter.Error($"Property set definition '{req.SetName}' not found in this drawing.");

            var setDefId = setDefsDict.GetAt(req.SetName);

            var detached = new List<string>();
            var notFound = new List<string>();
            var errors   = new List<string>();

            foreach (var handle in req.Handles)
            {
                try
                {
                    var id  = HandleConverter.GetObjectId(db, handle);
                    // The entity is opened for write before the check, so entities without the set
                    // are write-opened too.
                    var obj = tr.GetObject(id, OpenMode.ForWrite) as Entity
                              ?? throw new System.Exception("not an entity");

                    bool found = false;
                    foreach (ObjectId psId in PropertyDataServices.GetPropertySets(obj))
                    {
                        try
                        {
                            // Sets that cannot be opened or cast are skipped and count as not
                            // matching.
                            var ps = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                            if (ps.PropertySetDefinition == setDefId) { found = true; break; }
                        }
                        catch { }
                    }

                    if (!found)
                    {
                        notFound.Add(handle);
                        continue;
                    }

                    // Removal is by definition id, the same id matched above.
                    PropertyDataServices.RemovePropertySet(obj, setDefId);
                    detached.Add(handle);
                }
                catch (System.Exception ex)
                {
                    errors.Add($"{handle}:{ex.Message}");
                }
            }

            // success is true regardless of how many handles were detached.
            return HandleConverter.Ok(new
            {
                success  = true,
                action   = "detach_property_set",
                setName  = req.SetName,
                detached,
                notFound,
                errors
            });
        }
    }
}
