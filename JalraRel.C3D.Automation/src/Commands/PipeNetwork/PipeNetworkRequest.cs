/*
 * Carries the arguments of one pipe-network automation request and decides which action it asks
 * for. Parse reads a JSON object with camelCase keys into typed properties. Point data and list
 * data are kept as raw JSON tokens for the handlers to interpret. The Is… properties act as a
 * dispatch table: each compares Action exactly and case-sensitively to one action name and checks
 * that the fields that action needs are present. The action names are distinct, so at most one of
 * these properties is true for a request, and none is true when a required field is missing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public class PipeNetworkRequest
    {
        // action mode selection
        public string Action { get; set; }

        // network identification
        public string NetworkName { get; set; }
        public string NetworkType { get; set; }
        public string Description { get; set; }
        public string ObjectName { get; set; }

        // part parameters
        public string StructureFamily { get; set; }
        public string StructureSize { get; set; }
        public string PipeFamily { get; set; }
        public string PipeSize { get; set; }
        /// <summary>
        /// Read by ListPipePartsCommand as a filter: it is trimmed and matched case-insensitively
        /// to Pipe or Structure, and null or blank means both.
        /// </summary>
        public string PartType { get; set; }
        public string PartsListName { get; set; }
        public string SurfaceName { get; set; }

        // profile references
        public string ProfileViewName { get; set; }
        public string AlignmentName { get; set; }

        // structure identification
        public string FromStructureId { get; set; }
        public string ToStructureId { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        public double? Rotation { get; set; }
        /// <summary>
        /// Filled from the JSON key name, not structureName.
        /// </summary>
        public string StructureName { get; set; }

        // point tokens
        public JToken Location { get; set; }
        public JToken StartPoint { get; set; }
        public JToken EndPoint { get; set; }

        // search parameters
        public double? SearchRadiusM { get; set; }
        public string PipeName { get; set; }
        public string Axis { get; set; }
        public double? OffsetM { get; set; }

        // detour flag parameters
        public string Direction { get; set; }
        public string ClashId { get; set; }
        public string Note { get; set; }

        // corridor references
        public string CorridorName { get; set; }
        public string BaselineName { get; set; }
        public double? MaxLateralOffset { get; set; }
        public string ElementTypes { get; set; }
        /// <summary>
        /// Options and Handles are null when the key is missing or its value is not a JSON array,
        /// because Parse reads them with as rather than a cast.
        /// </summary>
        public JArray Options { get; set; }
        public int? ChosenIndex { get; set; }
        public JArray Handles { get; set; }
        public string[] PipeHandles { get; set; }
        public double? DeltaZ { get; set; }
        public double? MaxBendDeg { get; set; }
        /// <summary>
        /// Filled from the JSON key checkSurface.
        /// </summary>
        public string CheckSurfaceName { get; set; }
        public bool? DryRun { get; set; }
        public string PipeHandle { get; set; }
        public double? StartInvertElevation { get; set; }
        public double? EndInvertElevation { get; set; }
        public double? Slope { get; set; }
        public string AnchorEnd { get; set; }
        public double? MinSlopePercent { get; set; }
        public double? MaxSlopePercent { get; set; }

        /// <summary>
        /// JObject.Parse throws on malformed JSON or on a root that isn't an object, so the caller
        /// gets no partial request.
        /// </summary>
        public static PipeNetworkRequest Parse(string json)
        {
            var req = new PipeNetworkRequest();
            var obj = JObject.Parse(json);

            // Text fields use ?. so that a missing key leaves the property null.
            req.Action = obj["action"]?.Value<string>();
            req.NetworkName = obj["networkName"]?.Value<string>();
            req.NetworkType = obj["networkType"]?.Value<string>();
            req.Description = obj["description"]?.Value<string>();
            req.ObjectName = obj["objectName"]?.Value<string>();
            req.StructureFamily = obj["structureFamily"]?.Value<string>();
            req.StructureSize = obj["structureSize"]?.Value<string>();
            req.PipeFamily = obj["pipeFamily"]?.Value<string>();
            req.PipeSize = obj["pipeSize"]?.Value<string>();
            req.PartType = obj["partType"]?.Value<string>();
            req.PartsListName = obj["partsListName"]?.Value<string>();
            req.SurfaceName = obj["surfaceName"]?.Value<string>();
            req.ProfileViewName = obj["profileViewName"]?.Value<string>();
            req.AlignmentName = obj["alignmentName"]?.Value<string>();
            req.FromStructureId = obj["fromStructureId"]?.Value<string>();
            req.ToStructureId = obj["toStructureId"]?.Value<string>();
            req.StructureName = obj["name"]?.Value<string>();
            req.Location = obj["location"];
            req.StartPoint = obj["startPoint"];
            req.EndPoint = obj["endPoint"];
            // Numeric and flag fields are set only when the key exists. A JSON null value converts
            // to null, and text that can't be converted to the number type throws out of Parse.
            if (obj["rotation"] != null) req.Rotation = obj["rotation"].Value<double?>();

            if (obj["searchRadiusM"] != null) req.SearchRadiusM = obj["searchRadiusM"].Value<double?>();
            req.PipeName = obj["pipeName"]?.Value<string>();
            req.Axis = obj["axis"]?.Value<string>();
            if (obj["offsetM"] != null) req.OffsetM = obj["offsetM"].Value<double?>();

            req.Direction = obj["direction"]?.Value<string>();
            req.ClashId = obj["clashId"]?.Value<string>();
            req.Note = obj["note"]?.Value<string>();

            req.CorridorName = obj["corridorName"]?.Value<string>();
            req.BaselineName = obj["baselineName"]?.Value<string>();
            if (obj["maxLateralOffset"] != null) req.MaxLateralOffset = obj["maxLateralOffset"].Value<double?>();
            req.ElementTypes = obj["elementTypes"]?.Value<string>();
            req.Options = obj["options"] as JArray;
            if (obj["chosenIndex"] != null) req.ChosenIndex = obj["chosenIndex"].Value<int?>();
            req.Handles = obj["handles"] as JArray;
            // ToObject converts each array element to a string; a value that isn't an array skips
            // conversion and leaves PipeHandles null.
            req.PipeHandles = (obj["pipeHandles"] as JArray)?.ToObject<string[]>();
            if (obj["deltaZ"] != null) req.DeltaZ = obj["deltaZ"].Value<double?>();
            if (obj["maxBendDeg"] != null) req.MaxBendDeg = obj["maxBendDeg"].Value<double?>();
            req.CheckSurfaceName = obj["checkSurface"]?.Value<string>();
            if (obj["dryRun"] != null) req.DryRun = obj["dryRun"].Value<bool?>();
            req.PipeHandle = obj["pipeHandle"]?.Value<string>();
            if (obj["startInvertElevation"] != null) req.StartInvertElevation = obj["startInvertElevation"].Value<double?>();
            if (obj["endInvertElevation"] != null) req.EndInvertElevation = obj["endInvertElevation"].Value<double?>();
            if (obj["slope"] != null) req.Slope = obj["slope"].Value<double?>();
            req.AnchorEnd = obj["anchorEnd"]?.Value<string>();
            if (obj["minSlopePercent"] != null) req.MinSlopePercent = obj["minSlopePercent"].Value<double?>();
            if (obj["maxSlopePercent"] != null) req.MaxSlopePercent = obj["maxSlopePercent"].Value<double?>();

            return req;
        }

        /// <summary>
        /// Actions that take no arguments match on the name alone.
        /// </summary>
        public bool IsListNetworks => Action == "list_networks";
        public bool IsListParts => Action == "list_parts";
        public bool IsGetPartsListCatalog => Action == "get_parts_list_catalog";
        /// <summary>
        /// IsNullOrEmpty lets whitespace-only text through, so a NetworkName of spaces still
        /// selects the action.
        /// </summary>
        public bool IsGetNetworkParts => Action == "get_network_parts" && !string.IsNullOrEmpty(NetworkName);
        public bool IsCreateNetwork => Action == "create_network" && !string.IsNullOrEmpty(NetworkName);
        public bool IsCreateNetworkFromObject => Action == "create_network_from_object"
            && !string.IsNullOrEmpty(ObjectName)
            && !string.IsNullOrEmpty(NetworkName);
        /// <summary>
        /// Location must be present, but its contents are not checked here.
        /// </summary>
        public bool IsAddStructure => Action == "add_structure"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(StructureFamily)
            && !string.IsNullOrEmpty(StructureSize)
            && Location != null;
        public bool IsAddPipe => Action == "add_pipe"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(PipeFamily)
            && !string.IsNullOrEmpty(PipeSize)
            && StartPoint != null
            && EndPoint != null;
        /// <summary>
        /// Both structure ids are checked only for presence; they stay strings and are not parsed
        /// here.
        /// </summary>
        public bool IsAddPipeBetweenStructures => Action == "add_pipe_between_structures"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(PipeFamily)
            && !string.IsNullOrEmpty(PipeSize)
            && !string.IsNullOrEmpty(FromStructureId)
            && !string.IsNullOrEmpty(ToStructureId);
        public bool IsSetNetworkSurface => Action == "set_network_surface"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(SurfaceName);
        /// <summary>
        /// Accepts two action names. Because IsDrawInProfile is fixed to false, a draw_in_profile
        /// request is routed here instead.
        /// </summary>
        public bool IsProjectPipesInProfile => (Action == "project_pipes_in_profile" || Action == "draw_in_profile")
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(ProfileViewName);
        public bool IsDrawInProfile => false;
        public bool IsCreateProfileFromNetwork => Action == "create_profile_from_network"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(AlignmentName);

        /// <summary>
        /// Only Location is required; SearchRadiusM and the other search fields may be null.
        /// </summary>
        public bool IsGetPipeAtLocation => Action == "get_pipe_at_location" && Location != null;
        /// <summary>
        /// The flag actions check no fields, so their handlers must cope with any field being null.
        /// </summary>
        public bool IsFlagHorizontalDetour => Action == "flag_horizontal_detour";
        public bool IsFlagClashEscalation => Action == "flag_clash_escalation";
        public bool IsGetCorridorAtLocation => Action == "get_corridor_at_location" && Location != null;
        public bool IsFlagCorridorDetour => Action == "flag_corridor_detour";
        public bool IsGetDrawingCoordinateInfo => Action == "get_drawing_coordinate_info";
        public bool IsShowMitigationOptions => Action == "show_mitigation_options";
        /// <summary>
        /// Needs both ChosenIndex and Handles. A handles value that wasn't a JSON array was already
        /// turned into null by Parse, so it fails this check.
        /// </summary>
        public bool IsClearMitigationOptions => Action == "clear_mitigation_options"
            && ChosenIndex != null && Handles != null;
        /// <summary>
        /// Requires a non-empty handle array and a DeltaZ. A DeltaZ of 0 still passes, since only
        /// null is rejected.
        /// </summary>
        public bool IsShiftPipeRun => Action == "shift_pipe_run"
            && !string.IsNullOrEmpty(NetworkName)
            && PipeHandles != null
            && PipeHandles.Length > 0
            && DeltaZ != null;
        /// <summary>
        /// Same handle-array rule as the shift actions, plus a profile view name.
        /// </summary>
        public bool IsAddPressurePartsToProfileView => Action == "add_pressure_parts_to_profile_view"
            && !string.IsNullOrEmpty(NetworkName)
            && PipeHandles != null
            && PipeHandles.Length > 0
            && !string.IsNullOrEmpty(ProfileViewName);

        /// <summary>
        /// None of StartInvertElevation, EndInvertElevation, Slope, AnchorEnd or the slope limits
        /// is required here, so any of them may be null.
        /// </summary>
        public bool IsSetInvertElevations => Action == "set_invert_elevations"
            && !string.IsNullOrEmpty(NetworkName)
            && !string.IsNullOrEmpty(PipeHandle);

        /// <summary>
        /// Same requirements as IsShiftPipeRun, under its own action name.
        /// </summary>
        public bool IsShiftGravityRun => Action == "shift_gravity_run"
            && !string.IsNullOrEmpty(NetworkName)
            && PipeHandles != null
            && PipeHandles.Length > 0
            && DeltaZ != null;
    }
}
