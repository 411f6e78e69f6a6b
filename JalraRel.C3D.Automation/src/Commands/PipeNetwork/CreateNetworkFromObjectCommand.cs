using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// create_network_from_object: a new network named networkName laid along a line or polyline,
    /// named by its handle in objectName. Each segment becomes a straight pipe between its two
    /// vertices (arc segments too), at the vertices' elevations. A gravity network also gets a
    /// structure at every vertex, which the pipes connect to; a pressure network (networkType
    /// "pressure") gets pressure pipes joined end to end. Pipe and structure family/size come from
    /// the request, else the first family of that kind in the parts lists and its first size.
    /// The object itself stays as it is.
    /// </summary>
    internal static class CreateNetworkFromObjectCommand
    {
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                if (!CreatePipeNetworkCommand.TryNetworkType(req.NetworkType, out var networkType))
                    return CreatePipeNetworkCommand.Fail("networkType must be 'gravity' or 'pressure' (got '" + req.NetworkType + "').");

                ObjectId objectId;
                try { objectId = ParamsHelper.ParseHandle(db, req.ObjectName); }
                catch (Exception ex) { return CreatePipeNetworkCommand.Fail("objectName must be the handle of a line or polyline: " + ex.Message); }
                var vertices = Vertices(tr.GetObject(objectId, OpenMode.ForRead));
                if (vertices == null)
                    return CreatePipeNetworkCommand.Fail("Object '" + req.ObjectName + "' is not a line or polyline.");

                var civilDoc = CivilDocument.GetCivilDocument(db);
                ObjectId pipeFamily = ObjectId.Null, pipeSize = ObjectId.Null, structFamily = ObjectId.Null, structSize = ObjectId.Null;
                if (networkType == "gravity")
                {
                    if (!TryPart(tr, civilDoc, req.PipeFamily, req.PipeSize, DomainType.Pipe, out pipeFamily, out pipeSize)
                        || !TryPart(tr, civilDoc, req.StructureFamily, req.StructureSize, DomainType.Structure, out structFamily, out structSize))
                        return CreatePipeNetworkCommand.Fail("Pipe or structure part family/size not found. Use get_parts_list_catalog to see available parts.");
                }

                var networkId = CreatePipeNetworkCommand.Create(db, req.NetworkName, networkType);
                var pipes = new List<string>();
                var structures = new List<string>();
                if (networkType == "pressure")
                {
                    var network = (PressurePipeNetwork)tr.GetObject(networkId, OpenMode.ForWrite);
                    for (int i = 0; i + 1 < vertices.Count; i++)
                        pipes.Add(ParamsHelper.HandleStr(network.AddLinePipe(new LineSegment3d(vertices[i], vertices[i + 1]))));
                }
                else
                {
                    var network = (Network)tr.GetObject(networkId, OpenMode.ForWrite);
                    // Structures first, so each pipe finds the structures at its ends.
                    foreach (var v in vertices)
                    {
                        var sid = ObjectId.Null;
                        network.AddStructure(structFamily, structSize, v, 0.0, ref sid, true);
                        structures.Add(ParamsHelper.HandleStr(sid));
                    }
                    for (int i = 0; i + 1 < vertices.Count; i++)
                    {
                        var pid = ObjectId.Null;
                        network.AddLinePipe(pipeFamily, pipeSize, new LineSegment3d(vertices[i], vertices[i + 1]), ref pid, true);
                        pipes.Add(ParamsHelper.HandleStr(pid));
                    }
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    network_id = ParamsHelper.HandleStr(networkId),
                    network_name = req.NetworkName,
                    network_type = networkType,
                    source_handle = ParamsHelper.HandleStr(objectId),
                    pipe_ids = pipes,
                    structure_ids = structures,
                });
            }
            catch (Exception ex)
            {
                return CreatePipeNetworkCommand.Fail(ex.Message);
            }
        }

        /// <summary>The vertices of a line or polyline (a closed polyline ends where it starts); null for anything else.</summary>
        private static List<Point3d> Vertices(DBObject obj)
        {
            var points = new List<Point3d>();
            if (obj is Line line)
            {
                points.Add(line.StartPoint);
                points.Add(line.EndPoint);
            }
            else if (obj is Polyline pl && pl.NumberOfVertices >= 2)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++) points.Add(pl.GetPoint3dAt(i));
                if (pl.Closed) points.Add(pl.GetPoint3dAt(0));
            }
            else return null;
            return points;
        }

        /// <summary>The named family and size, or the first family of the domain and its first size.</summary>
        private static bool TryPart(Transaction tr, CivilDocument civilDoc, string familyName, string sizeName, DomainType domain, out ObjectId familyId, out ObjectId sizeId)
        {
            familyId = ObjectId.Null;
            sizeId = ObjectId.Null;
            if (!string.IsNullOrEmpty(familyName))
                familyId = PipeNetworkHelper.FindPartFamily(tr, civilDoc, familyName, domain);
            else
                foreach (ObjectId listId in civilDoc.Styles.PartsListSet)
                {
                    if (!(tr.GetObject(listId, OpenMode.ForRead) is PartsList list)) continue;
                    for (int i = 0; i < list.Count && familyId.IsNull; i++)
                        if (tr.GetObject(list[i], OpenMode.ForRead) is PartFamily f && f.Domain == domain) familyId = list[i];
                    if (!familyId.IsNull) break;
                }
            if (familyId.IsNull) return false;
            if (!string.IsNullOrEmpty(sizeName)) sizeId = PipeNetworkHelper.FindPartSize(tr, familyId, sizeName);
            else if (tr.GetObject(familyId, OpenMode.ForRead) is PartFamily fam && fam.SizeCount > 0) sizeId = fam[0];
            return !sizeId.IsNull;
        }
    }
}
