/*
 * Attaches one named property set definition to a list of drawing entities inside the caller's
 * transaction, and reports the result for each handle as JSON. It checks the request, then looks
 * up the definition id once in the drawing's definition dictionary. For each handle it opens the
 * entity read-only and scans its existing property sets for one built from that definition. It
 * upgrades the entity to write and adds the set only when no such set is found. A failure on one
 * handle is recorded and the remaining handles are still processed; nothing here commits the
 * transaction.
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
    internal static class AttachPropertySet
    {
        /// <summary>
        /// Attach a custom property set (by set definition name) to elements.
        /// </summary>
        public static string AttachToEntities(Transaction tr, Database db, PipeRequest req)
        {
            // Both request checks return error JSON before any database object is opened.
            if (string.IsNullOrWhiteSpace(req.SetName))
                return HandleConverter.Error("'setName' is required.");

            if (req.Handles == null || req.Handles.Length == 0)
                return HandleConverter.Error("'handles' array is required.");

            var setDefDict = new DictionaryPropertySetDefinitions(db);
            // Checking Has with the transaction before GetAt lets an unknown name produce a
            // readable error rather than a failed lookup.
            if (!setDefDict.Has(req.SetName, tr))
                return HandleConverter.Error($"Property set definition '{req.SetName}' not found. Use create_property_set_definition first.");

            var setDefId = setDefDict.GetAt(req.SetName);

            var attached = new List<string>();
            var alreadyAttached = new List<string>();
            var errors = new List<string>();

            // Each handle in the request ends up in exactly one of attached, alreadyAttached or
            // errors.
            foreach (var handle in req.Handles)
            {
                try
                {
                    var id = HandleConverter.GetObjectId(db, handle);
                    var obj = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (obj == null) { errors.Add($"{handle}:not an entity"); continue; }

                    bool already = false;
                    // The duplicate test compares definition ids, not names. A property set that
                    // cannot be opened or cast is silently treated as not matching.
                    foreach (ObjectId psId in PropertyDataServices.GetPropertySets(obj))
                    {
                        try
                        {
                            var ps = (Autodesk.Aec.PropertyData.DatabaseServices.PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                            if (ps.PropertySetDefinition == setDefId) { already = true; break; }
                        }
                        catch { }
                    }

                    if (already)
                    {
                        alreadyAttached.Add(handle);
                        continue;
                    }

                    // The entity stays read-only until a change is certain, so entities that
                    // already carry the set are never opened for write.
                    obj.UpgradeOpen();
                    PropertyDataServices.AddPropertySet(obj, setDefId);
                    attached.Add(handle);
                }
                catch (System.Exception ex)
                {
                    errors.Add($"{handle}:{ex.Message}");
                }
            }

            // success is true even when every handle failed, so callers must inspect the three
            // lists to know what happened.
            return HandleConverter.Ok(new
            {
                success = true,
                action = "attach_property_set",
                setName = req.SetName,
                attached,
                alreadyAttached,
                errors
            });
        }
    }
}
