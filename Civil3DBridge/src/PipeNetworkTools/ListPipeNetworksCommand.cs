/*
 * Lists every named pipe network in the drawing as JSON. Gravity networks come first, then
 * pressure networks. It returns a flat list of names plus a networks list giving each network's
 * handle, type and classification flags. Each network is read in its own try block, so one
 * unreadable network is skipped without losing the others. A failure to fetch pressure network ids
 * still leaves the gravity results in the reply. Unlike GetNetworkPartsCommand, it reads no parts
 * and reports no sewer flag.
 */
using System;
using System.Collections.Generic;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

using JalraRel.C3D.Automation.Commands.Params;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class ListPipeNetworksCommand
    {
        /// <summary>
        /// List every pipe network (gravity + pressure) in the drawing with its NETWORK-level handle
        /// (Network.Handle / PressurePipeNetwork.Handle) and type flags. Uses CivilDocument ids
        /// (GetPipeNetworkIds / CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds) only.
        /// Returns JSON: { success, names, networks, error }
        /// </summary>
        public static string Run(Transaction actrans, Database db)
        {
            // These are declared outside the try so the catch can return what was listed before a
            // failure.
            var names = new List<string>();
            var networks = new List<object>();
            try
            {
                CivilDocument civildoc = CivilDocument.GetCivilDocument(db);

                ObjectIdCollection networkIds = civildoc.GetPipeNetworkIds();
                if (networkIds != null)
                {
                    foreach (ObjectId netId in networkIds)
                    {
                        try
                        {
                            // The as cast gives null for an id of another type, and that id is
                            // skipped.
                            Network net = actrans.GetObject(netId, OpenMode.ForRead) as Network;
                            // Networks with a null or empty name are left out of both lists.
                            if (net == null || string.IsNullOrEmpty(net.Name))
                                continue;
                            // Names are not de-duplicated. A gravity network and a pressure
                            // network with the same name both appear.
                            names.Add(net.Name);
                            ParamsHelper.NetworkStateFlags flags = ParamsHelper.GetNetworkFlags(net);
                            // Entries are added in the order the drawing returns the ids.
                            networks.Add(new
                            {
                                name = net.Name,
                                network_handle = ParamsHelper.HandleStr(netId),
                                network_type = "gravity",
                                is_storm_network = flags.IsStormNetwork,
                                is_storm_lateral_network = flags.IsStormLateralNetwork,
                                is_storm_main_network = flags.IsStormMainNetwork,
                                is_gravity_network = flags.IsGravityNetwork
                            });
                        }
                        catch { /* skip one bad network, keep listing the rest */ }
                    }
                }

                ObjectIdCollection pressureNetIds = null;
                try { pressureNetIds = CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds(civildoc); }
                catch { /* pressure pipes may be unavailable — gravity networks still listed */ }
                if (pressureNetIds != null)
                {
                    foreach (ObjectId pressureId in pressureNetIds)
                    {
                        try
                        {
                            PressurePipeNetwork pressureNet = actrans.GetObject(pressureId, OpenMode.ForRead) as PressurePipeNetwork;
                            // Same rule as for gravity: unreadable, mistyped or unnamed pressure
                            // networks are skipped.
                            if (pressureNet == null || string.IsNullOrEmpty(pressureNet.Name))
                                continue;
                            names.Add(pressureNet.Name);
                            // The same helper classifies pressure networks, so the flag fields
                            // match those of gravity entries.
                            ParamsHelper.NetworkStateFlags flags = ParamsHelper.GetNetworkFlags(pressureNet);
                            networks.Add(new
                            {
                                name = pressureNet.Name,
                                network_handle = ParamsHelper.HandleStr(pressureId),
                                network_type = "pressure",
                                is_storm_network = flags.IsStormNetwork,
                                is_storm_lateral_network = flags.IsStormLateralNetwork,
                                is_storm_main_network = flags.IsStormMainNetwork,
                                is_gravity_network = flags.IsGravityNetwork
                            });
                        }
                        catch { /* skip */ }
                    }
                }

                // Reports success even when the drawing has no networks. Both lists are then
                // empty.
                return JsonConvert.SerializeObject(new { success = true, names = names, networks = networks });
            }
            catch (System.Exception ex)
            {
                // This path is reached only by a failure outside the per-network try blocks, such
                // as getting the civil document or the gravity id list.
                return JsonConvert.SerializeObject(new { success = false, names = names, networks = networks, error = ex.Message });
            }
        }
    }
}
