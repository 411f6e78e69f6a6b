/*
 * Searches the drawing for objects and returns a capped list of summaries, each with type name,
 * handle, layer and, for most kinds, construction flags. Run walks model space first, then passes
 * the same lowercased filters, result list and limit to FindCivilObjects. That method visits
 * alignments, surfaces and each pipe network's pipes and structures, the last two through
 * AppendCivilSubEntities. The shared results list is the only state: every loop checks its count
 * against the limit before opening the next object, so earlier sources fill the quota first. Each
 * filter is a case-insensitive substring match, and an object or source that throws is skipped
 * rather than failing the query.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class FindObjectsCommand
    {
        public static string Run(
            Transaction transaction,
            Database doc,
            PipeRequest? payload
        )
        {
            // Filters are lowercased once here and compared against lowercased values, so matching
            // is case-insensitive; a null filter disables that test.
            string name = payload!.ObjectType?.ToLowerInvariant();
            // Despite its name, ObjectName ("objectName") filters on the object handle, not on
            // the object's name.
            string propertyFilter = payload.ObjectName?.ToLowerInvariant();
            string layer = payload.LayerFilter?.ToLowerInvariant();
            // Defaults to 200 when maxResults is absent. A value of zero or less makes every loop
            // stop before adding anything, so the response is empty.
            int limit = payload.MaxResults ?? 200;

            var results = new List<object>();

            BlockTable bt =
                (BlockTable)
                    transaction.GetObject(doc.BlockTableId, OpenMode.ForRead);

            // Only model space is walked; entities in paper space layouts or inside block
            // definitions are not visited here.
            var ms =
                (BlockTableRecord)
                    transaction.GetObject(
                        bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForRead
                    );

            foreach (ObjectId id in ms)
            {
                // The limit is checked before the next object is opened, so at most limit entries
                // are ever added.
                if (results.Count >= limit)
                {
                    break;
                }

                try
                {
                    var dbObj = transaction.GetObject(id, OpenMode.ForRead);
                    // typeName is the runtime class name, for example Line or Alignment, and is
                    // what both the type filter and the reported entityType use.
                    string typeName = dbObj.GetType().Name;

                    // Pipes and structures are enumerated per pipe network below.
                    if (typeName == "Pipe" || typeName == "Structure")
                    {
                        continue;
                    }

                    string handle = ParamsHelper.HandleStr(dbObj.ObjectId);
                    // Non-entity objects have no layer and get an empty string, so any layer
                    // filter excludes them.
                    string entityLayer = (dbObj as Entity)?.Layer ?? "";

                    // Substring test: an objectType of "view" keeps ProfileView along with any
                    // other class whose name contains it.
                    if (name != null && !typeName.ToLowerInvariant().Contains(name))
                    {
                        continue;
                    }
                    if (propertyFilter != null && (handle == null || !handle.ToLowerInvariant().Contains(propertyFilter)))
                    {
                        continue;
                    }
                    if (layer != null && !entityLayer.ToLowerInvariant().Contains(layer))
                    {
                        continue;
                    }

                    // The alignment name is looked up only for types whose name contains
                    // ProfileView, in any case; every other entry reports null.
                    string alignmentName =
                        typeName.IndexOf("ProfileView", StringComparison.OrdinalIgnoreCase) >= 0
                            ? ParamsHelper.GetNamedPropertyValue(dbObj, "AlignmentName")
                            : null;
                    var construction = ParamsHelper.GetConstructionFlags(dbObj);

                    // Model-space and alignment entries carry the flags from
                    // ParamsHelper.GetConstructionFlags; the pipe and structure entries added
                    // later do not.
                    results.Add(
                        new
                        {
                            ObjectId = ParamsHelper.GetId(id),
                            entityType = typeName,
                            handle,
                            layer = entityLayer,
                            alignmentName,
                            autoDefined = construction.AutoDefined,
                            editable = construction.IsEditable,
                            geometryEditable = construction.IsGeometryEditable,
                            smartRegeneration = construction.AllowsSmartRegen,
                        }
                    );
                }
                catch
                {
                    // Skip entities that cannot be opened or inspected safely.
                }
            }

            // This runs even when model space already filled the limit, in which case
            // FindCivilObjects adds nothing because each of its loops checks the count first.
            try
            {
                // Also search the Civil alignments, surfaces and pipe networks.
                var civil = CivilApplication.ActiveDocument;

                FindCivilObjects(
                    transaction,
                    civil,
                    name,
                    propertyFilter,
                    layer,
                    results,
                    limit
                );
            }
            catch
            {
                // Never allow Civil search enumeration to break the base query.
            }

            // total is the number of entries returned after the cap, not the number of matching
            // objects in the drawing.
            return ParamsHelper.Ok(
                new
                {
                    success = true,
                    total = results.Count,
                    results,
                    action = "find_objects",
                }
            );
        }

        /// <summary>
        /// Appends into the caller's list and honours the same limit. Sources run in a fixed order
        /// (alignments, then surfaces, then pipe networks), so alignments take precedence when the
        /// cap is near.
        /// </summary>
        private static void FindCivilObjects(
            Transaction transaction,
            CivilDocument civil,
            string typeFilter,
            string handleFilter,
            string layerFilter,
            List<object> results,
            int limit
        )
        {
            // With no active Civil document there is nothing more to search, and the model-space
            // results stand alone.
            if (civil == null)
            {
                return;
            }

            try
            {
                foreach (ObjectId id in civil.GetAlignmentIds())
                {
                    if (results.Count >= limit)
                    {
                        break;
                    }

                    try
                    {
                        // Alignments pass through the same three filters as model-space entities
                        // but get no alignmentName field.
                        var alignment = transaction.GetObject(id, OpenMode.ForRead);
                        string typeName = alignment.GetType().Name;
                        string handle = ParamsHelper.HandleStr(alignment.ObjectId);
                        string entityLayer = (alignment as Entity)?.Layer ?? "";

                        if (typeFilter != null && !typeName.ToLowerInvariant().Contains(typeFilter))
                        {
                            continue;
                        }
                        if (handleFilter != null && (handle == null || !handle.ToLowerInvariant().Contains(handleFilter)))
                        {
                            continue;
                        }
                        if (layerFilter != null && !entityLayer.ToLowerInvariant().Contains(layerFilter))
                        {
                            continue;
                        }

                        var construction = ParamsHelper.GetConstructionFlags(alignment);

                        results.Add(
                            new
                            {
                                ObjectId = ParamsHelper.GetId(id),
                                entityType = typeName,
                                handle,
                                layer = entityLayer,
                                autoDefined = construction.AutoDefined,
                                editable = construction.IsEditable,
                                geometryEditable = construction.IsGeometryEditable,
                                smartRegeneration = construction.AllowsSmartRegen,
                            }
                        );
                    }
                    catch
                    {
                        // Skip alignments that cannot be opened or inspected.
                    }
                }
            }
            catch
            {
                // Never allow one root enumeration failure to break the query.
            }

            try
            {
                foreach (ObjectId id in civil.GetSurfaceIds())
                {
                    if (results.Count >= limit)
                    {
                        break;
                    }

                    try
                    {
                        var surface = transaction.GetObject(id, OpenMode.ForRead);
                        string typeName = surface.GetType().Name;
                        string handle = ParamsHelper.HandleStr(surface.ObjectId);

                        if (typeFilter != null && !typeName.ToLowerInvariant().Contains(typeFilter))
                        {
                            continue;
                        }
                        if (handleFilter != null && (handle == null || !handle.ToLowerInvariant().Contains(handleFilter)))
                        {
                            continue;
                        }
                        // Surfaces are given no layer in this result, so when any layer filter is
                        // set every surface is left out.
                        if (layerFilter != null)
                        {
                            continue;
                        }

                        var construction = ParamsHelper.GetConstructionFlags(surface);

                        // layer is reported as an empty string for every surface, whatever layer
                        // the object is on.
                        results.Add(
                            new
                            {
                                ObjectId = ParamsHelper.GetId(id),
                                entityType = typeName,
                                handle,
                                layer = "",
                                autoDefined = construction.AutoDefined,
                                editable = construction.IsEditable,
                                geometryEditable = construction.IsGeometryEditable,
                                smartRegeneration = construction.AllowsSmartRegen,
                            }
                        );
                    }
                    catch
                    {
                        // Skip surfaces that cannot be opened or inspected.
                    }
                }
            }
            catch
            {
                // Never allow one root enumeration failure to break the query.
            }

            try
            {
                // A null id collection ends the search, since pipe networks are the last source.
                var pipeNetworkIds = civil.GetPipeNetworkIds();
                if (pipeNetworkIds == null)
                {
                    return;
                }

                foreach (ObjectId networkId in pipeNetworkIds)
                {
                    if (results.Count >= limit)
                    {
                        break;
                    }

                    Autodesk.Civil.DatabaseServices.Network network;
                    try
                    {
                        // The as cast yields null for an object of another class, which the next
                        // check then skips.
                        network = transaction.GetObject(networkId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                    }
                    catch
                    {
                        continue; // tolerate an unopenable network; keep going with the rest
                    }

                    if (network == null)
                    {
                        continue;
                    }

                    // Pipe and structure ids come back as ObjectIdCollection; enumerate the
                    // collection straight away without allocating an intermediate array.
                    AppendCivilSubEntities(
                        transaction,
                        network,
                        network.GetPipeIds(),
                        "Pipe",
                        "pipe",
                        typeFilter,
                        handleFilter,
                        layerFilter,
                        results,
                        limit
                    );

                    // Structures are appended after all of this network's pipes, so a tight limit
                    // can be filled by pipes and leave the network's structures out.
                    AppendCivilSubEntities(
                        transaction,
                        network,
                        network.GetStructureIds(),
                        "Structure",
                        "structure",
                        typeFilter,
                        handleFilter,
                        layerFilter,
                        results,
                        limit
                    );
                }
            }
            catch
            {
                // Never allow one root enumeration failure to break the query.
            }
        }

        /// <summary>
        /// Adds one entry per id whose runtime class name is exactly typeName; the type, handle and
        /// layer filters then apply as elsewhere. Entries carry the network name and the entityKind
        /// label in place of construction flags.
        /// </summary>
        private static void AppendCivilSubEntities(
            Transaction transaction,
            Autodesk.Civil.DatabaseServices.Network network,
            ObjectIdCollection ids,
            string typeName,
            string entityKind,
            string typeFilter,
            string handleFilter,
            string layerFilter,
            List<object> results,
            int limit
        )
        {
            if (ids == null)
            {
                return;
            }

            foreach (ObjectId id in ids)
            {
                // Returning here ends only this call; the caller's network loop then stops at its
                // own limit check.
                if (results.Count >= limit)
                {
                    return;
                }

                try
                {
                    var subEntity = transaction.GetObject(id, OpenMode.ForRead);
                    string actual = subEntity.GetType().Name;

                    // This is an exact, case-sensitive class-name match, so an object whose class
                    // has a different name, such as a derived class, is not reported.
                    if (actual != typeName)
                    {
                        continue;
                    }

                    string handle = ParamsHelper.HandleStr(subEntity.ObjectId);
                    string entityLayer = (subEntity as Entity)?.Layer ?? "";

                    // Because actual already equals typeName, this only tests whether the filter
                    // is a substring of Pipe or Structure; for example, "pipe" keeps pipes and
                    // drops structures.
                    if (typeFilter != null && !actual.ToLowerInvariant().Contains(typeFilter))
                    {
                        continue;
                    }
                    if (handleFilter != null && (handle == null || !handle.ToLowerInvariant().Contains(handleFilter)))
                    {
                        continue;
                    }
                    if (layerFilter != null && !entityLayer.ToLowerInvariant().Contains(layerFilter))
                    {
                        continue;
                    }

                    // entityKind is the lowercase label passed in, so callers can tell pipes from
                    // structures without parsing entityType.
                    results.Add(
                        new
                        {
                            ObjectId = ParamsHelper.GetId(id),
                            entityType = actual,
                            handle,
                            layer = entityLayer,
                            networkName = network.Name,
                            entityKind,
                        }
                    );
                }
                catch
                {
                    // Skip pipes/structures that cannot be opened or inspected safely.
                }
            }
        }
    }
}
