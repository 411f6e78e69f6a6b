using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// create_network: a new, empty pipe network named networkName. networkType "gravity" (the
    /// default) makes a network that add_structure and add_pipe fill; "pressure" makes a pressure
    /// network. description is stored on the network.
    /// </summary>
    internal static class CreatePipeNetworkCommand
    {
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                if (!TryNetworkType(req.NetworkType, out var networkType))
                    return Fail("networkType must be 'gravity' or 'pressure' (got '" + req.NetworkType + "').");
                var id = Create(db, req.NetworkName, networkType);
                var network = (Autodesk.Civil.DatabaseServices.Entity)tr.GetObject(id, OpenMode.ForWrite);
                if (!string.IsNullOrEmpty(req.Description)) network.Description = req.Description;
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    network_id = ParamsHelper.HandleStr(id),
                    network_name = network.Name,
                    network_type = networkType,
                });
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        /// <summary>Missing or blank means gravity; otherwise "gravity" or "pressure", any case.</summary>
        internal static bool TryNetworkType(string text, out string networkType)
        {
            networkType = string.IsNullOrWhiteSpace(text) ? "gravity" : text.Trim().ToLowerInvariant();
            return networkType == "gravity" || networkType == "pressure";
        }

        /// <summary>The host refuses a name another network already has; its message is the reply.</summary>
        internal static ObjectId Create(Database db, string name, string networkType) =>
            networkType == "pressure" ? PressurePipeNetwork.Create(db, name) : Network.Create(db, name);

        internal static string Fail(string message) => JsonConvert.SerializeObject(new { success = false, error = message });
    }
}
