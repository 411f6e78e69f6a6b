/*
 * Adds one structure to a named pipe network and reports the outcome as a JSON string. The
 * location comes from a loosely typed JSON object. The network, part family and part size are
 * resolved through PipeNetworkHelper, the network is upgraded for writing, and the structure is
 * inserted with the rotation converted to radians. Every failure path returns success false with
 * an error text instead of throwing. The caller supplies the transaction that scopes every read
 * and write.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class AddStructureCommand
    {
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                double x = 0, y = 0, z = 0;
                // If Location is not a JObject (null, array or plain value), all coordinates stay
                // 0, and any missing key also defaults to 0, so {"x":5} yields (5,0,0).
                var locObj = req.Location as JObject;
                if (locObj != null)
                {
                    if (locObj["x"] != null) x = (double)locObj["x"];
                    if (locObj["y"] != null) y = (double)locObj["y"];
                    if (locObj["z"] != null) z = (double)locObj["z"];
                }
                var loc = new Point3d(x, y, z);

                var civilDoc = CivilDocument.GetCivilDocument(db);
                var network = PipeNetworkHelper.FindNetwork(tr, civilDoc, req.NetworkName);
                if (network == null)
                    return JsonConvert.SerializeObject(new { success = false, error = "Network '" + req.NetworkName + "' not found." });

                var familyId = PipeNetworkHelper.FindPartFamily(tr, civilDoc, req.StructureFamily, DomainType.Structure);
                // The size is looked up before either result is checked, so a single message
                // covers both a missing family and a missing size.
                var partSizeId = PipeNetworkHelper.FindPartSize(tr, familyId, req.StructureSize);
                if (!familyId.IsValid || !partSizeId.IsValid)
                    return JsonConvert.SerializeObject(new { success = false, error = $"Part family '{req.StructureFamily}' or size '{req.StructureSize}' not found. Use list_parts to see available parts." });

                // Write access is requested only after every lookup has passed, since AddStructure
                // modifies the network.
                network.UpgradeOpen();

                // Rotation arrives in degrees and a null value means 0; for example, 90 becomes
                // π/2 ≈ 1.5708 rad.
                double rotRad = (req.Rotation ?? 0.0) * Math.PI / 180.0;
                ObjectId newId = ObjectId.Null;
                network.AddStructure(familyId, partSizeId, loc, rotRad, ref newId, true);

                // AddStructure reports its new object through the ref argument, and an id still
                // Null or invalid here is treated as failure.
                if (!newId.IsValid)
                    return JsonConvert.SerializeObject(new { success = false, error = "AddStructure failed." });

                // The as-cast tolerates a non-Structure result, in which case structure_name is
                // serialized as null.
                var structure = tr.GetObject(newId, OpenMode.ForRead) as Structure;
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    structure_id = newId.Handle.ToString(),
                    structure_name = structure != null ? structure.Name : null
                });
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of a non-numeric coordinate, is reduced
                // to its message.
                return JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
        }
    }
}
