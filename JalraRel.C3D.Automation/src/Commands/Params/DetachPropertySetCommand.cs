/*
 * Removes a named property set from each listed entity and sorts the handles into detached,
 * not-attached and error lists. The inputs and the definition's existence are checked first, so an
 * unknown set name fails the whole request. Each handle runs inside its own try, so a failure on
 * one does not stop the others.
 */
using System;
using System.Collections.Generic;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class DetachPropertySetCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SetName))
                return ParamsHelper.Fail("'setName' is required.");

            if (req.Handles == null || req.Handles.Length == 0)
                return ParamsHelper.Fail("'handles' array is required.");

            var defDict = new DictionaryPropertySetDefinitions(db);
            if (!defDict.Has(req.SetName, tr))
                return ParamsHelper.Fail($"Property set definition '{req.SetName}' not found in this drawing.");

            var defId = defDict.GetAt(req.SetName);

            var detached = new List<string>();
            var notAttached = new List<string>();
            var errors = new List<string>();

            foreach (var handle in req.Handles)
            {
                try
                {
                    var objId = ParamsHelper.ParseHandle(db, handle);
                    // Opened for write up front, even when the entity turns out not to carry the
                    // set, because the removal below works on this opened entity.
                    var entity = tr.GetObject(objId, OpenMode.ForWrite) as Entity
                        ?? throw new Exception("not an entity");

                    bool found = false;
                    var existing = PropertyDataServices.GetPropertySets(entity);
                    foreach (ObjectId psId in existing)
                    {
                        try
                        {
                            var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                            if (ps.PropertySetDefinition == defId) { found = true; break; }
                        }
                        catch { }
                    }

                    // An entity without the set is not an error. It is reported separately in
                    // notAttached.
                    if (!found) { notAttached.Add(handle); continue; }

                    PropertyDataServices.RemovePropertySet(entity, defId);
                    detached.Add(handle);
                }
                catch (Exception ex)
                {
                    errors.Add($"{handle}:{ex.Message}");
                }
            }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "detach_property_set",
                setName = req.SetName,
                detached = detached,
                notAttached = notAttached,
                errors = errors
            });
        }
    }
}
