/*
 * Adds one straight pipe to a named pipe network and reports the outcome as a JSON string. Run
 * parses both endpoints with ParsePoint and resolves the network, part family and part size
 * through PipeNetworkHelper inside the caller's transaction. It then upgrades the network to write
 * and creates the pipe. Failures, whether thrown or detected, come back as a JSON object with
 * success false and an error text rather than as an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class AddPipeCommand
    {
        public static string Run(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, PipeNetworkRequest request)
        {
            try {
                // Points are parsed before any lookup, so a coordinate that cannot convert to
                // double throws here and surfaces through the catch as the error message.
                var startPoint = ParsePoint(request.StartPoint);
                var endPoint = ParsePoint(request.EndPoint);
                var civilDoc = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                var network = PipeNetworkHelper.FindNetwork(tr, civilDoc, request.NetworkName);
                if (network == null)
                    return JsonConvert.SerializeObject(new { success = false, error = $"Network '{request.NetworkName}' not found." });
                var familyId = PipeNetworkHelper.FindPartFamily(tr, civilDoc, request.PipeFamily, Autodesk.Civil.DatabaseServices.DomainType.Pipe);
                var sizeId = PipeNetworkHelper.FindPartSize(tr, familyId, request.PipeSize);
                if (!familyId.IsValid || !sizeId.IsValid)
                    return JsonConvert.SerializeObject(new { success = false, error = $"Part family '{request.PipeFamily}' or size '{request.PipeSize}' not found." });
                var line = new Autodesk.AutoCAD.Geometry.LineSegment3d(startPoint, endPoint);
                // The network was obtained for read and must be opened for write before
                // AddLinePipe can change it.
                network.UpgradeOpen();
                var pipeId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                network.AddLinePipe(familyId, sizeId, line, ref pipeId, true);
                // AddLinePipe reports the new part through the ref id, so an id that is still Null
                // means no pipe was made.
                if (!pipeId.IsValid)
                    return JsonConvert.SerializeObject(new { success = false, error = "AddLinePipe failed." });
                var pipe = tr.GetObject(pipeId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Pipe;
                // The id is returned as the handle (hex), which stays the same across sessions,
                // unlike the ObjectId.
                return JsonConvert.SerializeObject(new { success = true, pipe_id = pipeId.Handle.ToString(), pipe_name = pipe?.Name });
            } catch (System.Exception ex) {
                return JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
        }

        private static Autodesk.AutoCAD.Geometry.Point3d ParsePoint(JToken token)
        {
            // Missing axes, or a token that is not a JSON object, default to 0, so {"x":5} becomes
            // (5, 0, 0).
            double x = 0, y = 0, z = 0;
            var obj = token as JObject;
            if (obj != null) {
                if (obj["x"] != null) x = (double)obj["x"];
                if (obj["y"] != null) y = (double)obj["y"];
                if (obj["z"] != null) z = (double)obj["z"];
            }
            return new Autodesk.AutoCAD.Geometry.Point3d(x, y, z);
        }
    }
}
