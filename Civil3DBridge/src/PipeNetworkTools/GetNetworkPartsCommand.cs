/*
 * Finds one pipe network by name, ignoring case, and returns its parts and type flags as a JSON
 * string. Run checks the drawing's gravity networks first and then its pressure networks. It
 * passes the first match to SerializeGravityNetwork or SerializePressureNetwork, so a gravity
 * network hides a pressure network of the same name. Run owns the pipes and structures lists and
 * hands them to the gravity serializer, which fills them in place. If an exception escapes, Run's
 * catch returns whatever had been gathered up to that point.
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
    /// <summary>
    /// Holds no state. Every object is read through the caller's transaction, which must still be
    /// open while this code runs.
    /// </summary>
    public static class GetNetworkPartsCommand
    {
        /// <summary>
        /// Enumerate the pipes and structures of a named pipe network. Gravity networks are searched first,
        /// then pressure networks. Returns JSON:
        ///   { success, name, network_type, network_handle, pipes, structures, is_storm_network,
        ///     is_storm_lateral_network, is_storm_main_network, is_gravity_network, is_sewer_network, error }
        /// Uses GetPipeIds()/GetStructureIds() only.
        /// </summary>
        public static string Run(Transaction actrans, Database db, PipeNetworkRequest request)
        {
            // These are declared outside the try so the catch can still serialize any parts
            // gathered before a failure.
            var pipes = new List<object>();
            var structures = new List<object>();
            try
            {
                CivilDocument civildoc = CivilDocument.GetCivilDocument(db);

                ObjectIdCollection networkIds = civildoc.GetPipeNetworkIds();
                if (networkIds != null)
                {
                    foreach (ObjectId netId in networkIds)
                    {
                        // The as cast gives null for an id that opens to some other type, and the
                        // next line skips it.
                        Network net = actrans.GetObject(netId, OpenMode.ForRead) as Network;
                        // The first case-insensitive match wins. For example, a request for
                        // "storm-a" finds a network named "Storm-A", and any later network with
                        // that name is never reached.
                        if (net == null || !string.Equals(net.Name, request.NetworkName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Returning here means pressure networks are never searched once a gravity
                        // network matches.
                        return SerializeGravityNetwork(actrans, net, netId, pipes, structures);
                    }
                }

                ObjectIdCollection pressureNetIds = null;
                // Any failure to fetch pressure ids is swallowed and leaves null. The search then
                // ends at the not-found reply, not at the catch below.
                try { pressureNetIds = CivilDocumentPressurePipesExtension.GetPressurePipeNetworkIds(civildoc); }
                catch { }
                if (pressureNetIds != null)
                {
                    foreach (ObjectId pressureId in pressureNetIds)
                    {
                        PressurePipeNetwork pressureNet = actrans.GetObject(pressureId, OpenMode.ForRead) as PressurePipeNetwork;
                        if (pressureNet == null || !string.Equals(pressureNet.Name, request.NetworkName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        return SerializePressureNetwork(pressureNet, pressureId);
                    }
                }

                // The not-found reply has no pipes or structures fields, unlike the exception
                // reply below.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = "Pipe network '" + request.NetworkName + "' not found."
                });
            }
            catch (System.Exception ex)
            {
                // The lists are included so the caller sees parts read before the exception. For
                // example, if GetNetworkFlags throws after every pipe and structure was added, all
                // of them are still returned.
                return JsonConvert.SerializeObject(new { success = false, pipes = pipes, structures = structures, error = ex.Message });
            }
        }

        /// <summary>
        /// Fills the caller's lists rather than new ones. This is what lets Run report partial
        /// results when something throws later.
        /// </summary>
        private static string SerializeGravityNetwork(Transaction actrans, Network net, ObjectId netId,
            List<object> pipes, List<object> structures)
        {
            ObjectIdCollection pipeIds = net.GetPipeIds();
            if (pipeIds != null)
            {
                foreach (ObjectId pipeId in pipeIds)
                {
                    // Each pipe has its own try, so a pipe that throws is simply left out of the
                    // list.
                    try
                    {
                        Pipe pipe = actrans.GetObject(pipeId, OpenMode.ForRead) as Pipe;
                        if (pipe == null)
                            continue;

                        string pipeFamily = null, pipeSize = null;
                        // Family and size are read in separate try blocks so a failure on one does
                        // not lose the other. A failed read is serialized as null.
                        try { pipeFamily = pipe.PartFamilyName; } catch { }
                        try { pipeSize = pipe.PartSizeName; } catch { }

                        // Handles are written as hex, the form the handle parser reads. An end that
                        // is not connected to a structure gives a null handle rather than an error.
                        pipes.Add(new
                        {
                            handle = pipe.Handle.ToString(),
                            name = pipe.Name,
                            part_family = pipeFamily,
                            part_size = pipeSize,
                            start_structure_handle = pipe.StartStructureId.IsValid ? pipe.StartStructureId.Handle.ToString() : null,
                            end_structure_handle = pipe.EndStructureId.IsValid ? pipe.EndStructureId.Handle.ToString() : null
                        });
                    }
                    catch { /* skip one bad part; keep enumerating the rest */ }
                }
            }

            // Structures are gathered after all pipes. The pipe end handles above refer to these
            // structures by the same hex handle form.
            ObjectIdCollection structIds = net.GetStructureIds();
            if (structIds != null)
            {
                foreach (ObjectId structId in structIds)
                {
                    try
                    {
                        Structure structure = actrans.GetObject(structId, OpenMode.ForRead) as Structure;
                        if (structure == null)
                            continue;

                        string structFamily = null, structSize = null;
                        // Same rule as for pipes: each name is read on its own and becomes null if
                        // the read fails.
                        try { structFamily = structure.PartFamilyName; } catch { }
                        try { structSize = structure.PartSizeName; } catch { }

                        structures.Add(new
                        {
                            handle = structure.Handle.ToString(),
                            name = structure.Name,
                            part_family = structFamily,
                            part_size = structSize
                        });
                    }
                    catch { /* skip one bad part */ }
                }
            }

            // Classification comes from the shared helper, so ListPipeNetworksCommand reports the
            // same flag values for this network.
            ParamsHelper.NetworkStateFlags direction = ParamsHelper.GetNetworkFlags(net);
            // Sewer is the negation of storm but stays nullable. IsStormNetwork true gives false,
            // false gives true, and null stays null.
            bool? isSewerNetwork = (direction.IsStormNetwork == null) ? (bool?)null : !direction.IsStormNetwork.Value;
            return JsonConvert.SerializeObject(new
            {
                success = true,
                name = net.Name,
                network_type = "gravity",
                network_handle = ParamsHelper.HandleStr(netId),
                pipes = pipes,
                structures = structures,
                is_storm_network = direction.IsStormNetwork,
                is_storm_lateral_network = direction.IsStormLateralNetwork,
                is_storm_main_network = direction.IsStormMainNetwork,
                is_gravity_network = direction.IsGravityNetwork,
                is_sewer_network = isSewerNetwork
            });
        }

        /// <summary>
        /// Takes no transaction because it reads only the name and flags of the network object it
        /// is given.
        /// </summary>
        private static string SerializePressureNetwork(PressurePipeNetwork net, ObjectId netId)
        {
            // Network type classification only; the parts of a pressure network are not read here.
            ParamsHelper.NetworkStateFlags direction = ParamsHelper.GetNetworkFlags(net);
            // Same nullable negation as the gravity path. An unknown storm flag leaves sewer
            // unknown.
            bool? isSewerNetwork = (direction.IsStormNetwork == null) ? (bool?)null : !direction.IsStormNetwork.Value;
            // The reply has the same fields as the gravity reply, with empty part lists and an
            // extra message field.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                name = net.Name,
                network_type = "pressure",
                network_handle = ParamsHelper.HandleStr(netId),
                pipes = new List<object>(),
                structures = new List<object>(),
                is_storm_network = direction.IsStormNetwork,
                is_storm_lateral_network = direction.IsStormLateralNetwork,
                is_storm_main_network = direction.IsStormMainNetwork,
                is_gravity_network = direction.IsGravityNetwork,
                is_sewer_network = isSewerNetwork,
                message = "Pressure network part enumeration (PressurePipeNetwork.GetPipeIds/GetFittingIds/GetAppurtenanceIds) is intentionally not performed here — that API reproducibly crashed Civil 3D in an earlier session (see SelectAtPoint.cs / PressurePartsAddToProfileView.cs class headers). Use c3d.params.select_at_point to inspect individual pressure parts safely (point-pick hit test, no network walk)."
            });
        }
    }
}
