/*
 * Returns the property sets on one entity, optionally narrowed by set name, together with the
 * entity's runtime type name.
 */
using System;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class GetPropertySetsCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var objId = ParamsHelper.ParseHandle(db, req.Handle);
            var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity
                ?? throw new ArgumentException($"Entity not found: {req.Handle}");

            var sets = ParamsHelper.ReadPropertySets(tr, entity, req.SetName);

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "get_property_sets",
                handle = req.Handle,
                entityType = entity.GetType().Name,
                propertySets = sets
            });
        }
    }
}
