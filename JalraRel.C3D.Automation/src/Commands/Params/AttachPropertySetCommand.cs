/*
 * Attaches a named property set definition to each entity in the request's handle list and reports
 * the outcome for each handle. Both inputs are checked first. The definition is then looked up by
 * name in the drawing's definition dictionary, so an unknown name fails the whole request before
 * any entity is touched. Each handle runs inside its own try, so one bad handle goes to the errors
 * list and the rest still run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class AttachPropertySetCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SetName))
                return ParamsHelper.Fail("'setName' is required.");

            if (req.Handles == null || req.Handles.Length == 0)
                return ParamsHelper.Fail("'handles' array is required.");

            // Locate definition by name
            var defDict = new DictionaryPropertySetDefinitions(db);
            if (!defDict.Has(req.SetName, tr))
                return ParamsHelper.Fail($"Property set definition '{req.SetName}' not found. Use create_property_set_definition first.");

            // The id found here is compared against each attached set's definition below; that is
            // how an existing instance of the same set is recognised.
            var defId = defDict.GetAt(req.SetName);

            var attached = new List<string>();
            var alreadyHas = new List<string>();
            var errors = new List<string>();

            foreach (var handle in req.Handles)
            {
                try
                {
                    var objId = ParamsHelper.ParseHandle(db, handle);
                    // Opened for read only. The write upgrade further down happens only when a set
                    // will really be added, so entities that already carry it stay read-only.
                    var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (entity == null) { errors.Add($"{handle}:not an entity"); continue; }

                    // Check if already has this set
                    bool already = false;
                    var existing = PropertyDataServices.GetPropertySets(entity);
                    foreach (ObjectId psId in existing)
                    {
                        try
                        {
                            var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForRead);
                            if (ps.PropertySetDefinition == defId) { already = true; break; }
                        }
                        catch { }
                    }

                    // An entity that already has the set is not an error. It is listed in
                    // alreadyHas and left unchanged.
                    if (already) { alreadyHas.Add(handle); continue; }

                    entity.UpgradeOpen();
                    PropertyDataServices.AddPropertySet(entity, defId);
                    attached.Add(handle);
                }
                catch (Exception ex)
                {
                    errors.Add($"{handle}:{ex.Message}");
                }
            }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "attach_property_set",
                setName = req.SetName,
                attached = attached,
                alreadyHas = alreadyHas,
                errors = errors
            });
        }
    }
}
