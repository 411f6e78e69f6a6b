/*
 * Looks up one entity by handle and returns its property sets, filtered by req.SetName through
 * HandleConverter.ReadAllSets, together with the entity's runtime type name. A handle that is not
 * an entity throws ArgumentException to the caller instead of returning error JSON.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AlignmentExport;

namespace ProfileTools
{
    internal static class ListPropertySets
    {
        public static string Query(Transaction tr, Database db, PipeRequest req)
        {
            var id  = HandleConverter.GetObjectId(db, req.Handle);
            var obj = tr.GetObject(id, OpenMode.ForRead) as Entity
                      ?? throw new System.ArgumentException($"Entity not found: {req.Handle}");

            var sets = HandleConverter.ReadAllSets(tr, obj, req.SetName);

            return HandleConverter.Ok(new 
            { 
                success = true, 
                action = "get_property_sets",
                handle = req.Handle,
                entityType = obj.GetType().Name,
                propertySets = sets
            });
        }
    }
}
