using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PipeNetworkTools
{
    /// <summary>
    /// Holds one command that arrives as JSON, with its action name and the union of parameters
    /// that any action may use. FromJson fills the properties, and each Is* property reports
    /// whether the action matches and its required fields are present. Properties that the JSON
    /// omits stay null.
    /// </summary>
    public class NetworkRequest
    {
        public string Action { get; set; }
        public string NetworkName { get; set; }
        public string NetworkType { get; set; }
        public string Description { get; set; }
        public string ObjectName { get; set; }
        public string StructureFamily { get; set; }
        public string StructureSize { get; set; }
        public string PipeFamily { get; set; }
        public string PipeSize { get; set; }
        public string PartType { get; set; }
        public string PartsListName { get; set; }
        public string SurfaceName { get; set; }
        public string ProfileViewName { get; set; }
        public string AlignmentName { get; set; }
        public string FromStructureId { get; set; }
        public string ToStructureId { get; set; }
        public double? Length { get; set; }
        public double? Offset { get; set; }
        public double? Elevation { get; set; }
        public double? Rotation { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Kept as the raw token without any check of its shape, so a point may be an object, an
        /// array or a scalar. Consumers must interpret it themselves.
        /// </summary>
        public JToken Location { get; set; }
        public JToken StartPoint { get; set; }
        public JToken EndPoint { get; set; }
        public double? SearchRadiusM { get; set; }
        public string PipeName { get; set; }
        public string Axis { get; set; }
        public double? OffsetM { get; set; }
        public string Direction { get; set; }
        public string ClashId { get; set; }
        public string Note { get; set; }
        public string CorridorName { get; set; }
        public string BaselineName { get; set; }
        public double? MaxLateralOffset { get; set; }
        public string ElementTypes { get; set; }
        /// <summary>
        /// Null when the JSON value is missing or is not an array, because FromJson uses an "as"
        /// cast.
        /// </summary>
        public JArray Options { get; set; }
        public int? ChosenIndex { get; set; }
        /// <summary>
        /// Null under the same rule as Options. An empty array is kept as a non-null, zero-length
        /// array.
        /// </summary>
        public JArray Handles { get; set; }
        /// <summary>
        /// Unlike Handles, this is converted to plain strings. FromJson leaves it null unless
        /// "pipeHandles" is a JSON array.
        /// </summary>
        public string[] PipeHandles { get; set; }
        public double? DeltaZ { get; set; }
        public double? MaxBendDeg { get; set; }
        public string CheckSurface { get; set; }
        public bool? DryRun { get; set; }
        public string PipeHandle { get; set; }
        public double? StartInvertElevation { get; set; }
        public double? EndInvertElevation { get; set; }
        public double? Slope { get; set; }
        public string AnchorEnd { get; set; }
        public double? MinSlopePercent { get; set; }
        public double? MaxSlopePercent { get; set; }

        /// <summary>
        /// Reads every field from camelCase keys, such as "networkName" for NetworkName.
        /// JObject.Parse throws when the text is not valid JSON or its root is not an object, so
        /// the caller gets an exception rather than an empty request. Lookups are case-sensitive,
        /// so "NetworkName" in the JSON would leave the property null.
        /// </summary>
        public static NetworkRequest FromJson(string json)
        {
            var def = new NetworkRequest();
            var obj = JObject.Parse(json);
            // A string cast of a missing key yields null, so absent text fields simply stay null.
            // A numeric JSON value here is converted to its text form.
            def.Action = (string)obj["action"];
            def.NetworkName = (string)obj["networkName"];
            def.NetworkType = (string)obj["networkType"];
            def.Description = (string)obj["description"];
            def.ObjectName = (string)obj["objectName"];
            def.StructureFamily = (string)obj["structureFamily"];
            def.StructureSize = (string)obj["structureSize"];
            def.PipeFamily = (string)obj["pipeFamily"];
            def.PipeSize = (string)obj["pipeSize"];
            def.PartType = (string)obj["partType"];
            def.PartsListName = (string)obj["partsListName"];
            def.SurfaceName = (string)obj["surfaceName"];
            def.ProfileViewName = (string)obj["profileViewName"];
            def.AlignmentName = (string)obj["alignmentName"];
            def.FromStructureId = (string)obj["fromStructureId"];
            def.ToStructureId = (string)obj["toStructureId"];
            def.Name = (string)obj["name"];
            // Point tokens are taken by reference from the parsed object, not converted, so any
            // JSON shape is accepted at this stage.
            def.Location = obj["location"];
            def.StartPoint = obj["startPoint"];
            def.EndPoint = obj["endPoint"];
            // The numeric and boolean fields are read only when the key exists. A value that
            // cannot convert to the target type, such as "abc" for rotation, throws out of
            // FromJson.
            if (obj["rotation"] != null) def.Rotation = (double?)obj["rotation"];
            if (obj["searchRadiusM"] != null) def.SearchRadiusM = (double?)obj["searchRadiusM"];
            def.PipeName = (string)obj["pipeName"];
            def.Axis = (string)obj["axis"];
            if (obj["offsetM"] != null) def.OffsetM = (double?)obj["offsetM"];
            def.Direction = (string)obj["direction"];
            def.ClashId = (string)obj["clashId"];
            def.Note = (string)obj["note"];
            def.CorridorName = (string)obj["corridorName"];
            def.BaselineName = (string)obj["baselineName"];
            if (obj["maxLateralOffset"] != null) def.MaxLateralOffset = (double?)obj["maxLateralOffset"];
            def.ElementTypes = (string)obj["elementTypes"];
            def.Options = (obj["options"]) as JArray;
            // A fractional value such as 1.7 is converted by Newtonsoft's integer conversion
            // rather than rejected.
            if (obj["chosenIndex"] != null) def.ChosenIndex = (int?)obj["chosenIndex"];
            def.Handles = (obj["handles"]) as JArray;
            // ToObject converts each element to a string, so [1,2] becomes the strings "1" and
            // "2".
            def.PipeHandles = (obj["pipeHandles"] as JArray)?.ToObject<string[]>();
            if (obj["deltaZ"] != null) def.DeltaZ = (double?)obj["deltaZ"];
            if (obj["maxBendDeg"] != null) def.MaxBendDeg = (double?)obj["maxBendDeg"];
            def.CheckSurface = (string)obj["checkSurface"];
            if (obj["dryRun"] != null) def.DryRun = (bool?)obj["dryRun"];
            def.PipeHandle = (string)obj["pipeHandle"];
            if (obj["startInvertElevation"] != null) def.StartInvertElevation = (double?)obj["startInvertElevation"];
            if (obj["endInvertElevation"] != null) def.EndInvertElevation = (double?)obj["endInvertElevation"];
            if (obj["slope"] != null) def.Slope = (double?)obj["slope"];
            def.AnchorEnd = (string)obj["anchorEnd"];
            if (obj["minSlopePercent"] != null) def.MinSlopePercent = (double?)obj["minSlopePercent"];
            if (obj["maxSlopePercent"] != null) def.MaxSlopePercent = (double?)obj["maxSlopePercent"];
            // Length, Offset and Elevation are not read here, so after FromJson they are always
            // null.
            return def;
        }

        /// <summary>
        /// Action comparisons are exact and case-sensitive, so "List_Networks" matches none of
        /// these properties. Several properties can never be true together because each tests a
        /// different action string.
        /// </summary>
        public bool IsListNetworksRequest => Action == "list_networks";
        public bool IsListPartsRequest => Action == "list_parts";
        public bool IsGetPartsListCatalogRequest => Action == "get_parts_list_catalog";
        /// <summary>
        /// IsNullOrEmpty treats "" the same as a missing key. For example,
        /// {"action":"get_network_parts","networkName":""} gives false.
        /// </summary>
        public bool IsGetNetworkPartsRequest => Action == "get_network_parts" && !string.IsNullOrEmpty(NetworkName);
        public bool IsCreateNetworkRequest => Action == "create_network" && !string.IsNullOrEmpty(NetworkName);
        public bool IsCreateNetworkFromObjectRequest => Action == "create_network_from_object" && !string.IsNullOrEmpty(ObjectName) && !string.IsNullOrEmpty(NetworkName);
        /// <summary>
        /// All four fields are required. The same request without "location" gives false even
        /// though the action matches.
        /// </summary>
        public bool IsAddStructureRequest => Action == "add_structure" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(StructureFamily) && !string.IsNullOrEmpty(StructureSize) && Location != null;
        public bool IsAddPipeRequest => Action == "add_pipe" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(PipeFamily) && !string.IsNullOrEmpty(PipeSize) && StartPoint != null && EndPoint != null;
        public bool IsAddPipeBetweenStructuresRequest => Action == "add_pipe_between_structures" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(PipeFamily) && !string.IsNullOrEmpty(PipeSize) && !string.IsNullOrEmpty(FromStructureId) && !string.IsNullOrEmpty(ToStructureId);
        public bool IsSetNetworkSurfaceRequest => Action == "set_network_surface" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(SurfaceName);
        /// <summary>
        /// Two action names map to the same request kind, so callers need not tell
        /// "draw_in_profile" apart from "project_pipes_in_profile".
        /// </summary>
        public bool IsProjectPipesInProfileRequest => (Action == "project_pipes_in_profile" || Action == "draw_in_profile") && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(ProfileViewName);
        public bool IsDisabledRequest => false;
        public bool IsCreateProfileFromNetworkRequest => Action == "create_profile_from_network" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(AlignmentName);
        /// <summary>
        /// Only a location is required. The search radius stays optional and is null when omitted.
        /// </summary>
        public bool IsGetPipeAtLocationRequest => Action == "get_pipe_at_location" && Location != null;
        /// <summary>
        /// These flag and info actions require no fields, so any request with the matching action
        /// qualifies.
        /// </summary>
        public bool IsFlagHorizontalDetourRequest => Action == "flag_horizontal_detour";
        public bool IsFlagClashEscalationRequest => Action == "flag_clash_escalation";
        public bool IsGetCorridorAtLocationRequest => Action == "get_corridor_at_location" && Location != null;
        public bool IsFlagCorridorDetourRequest => Action == "flag_corridor_detour";
        public bool IsGetDrawingCoordinateInfoRequest => Action == "get_drawing_coordinate_info";
        public bool IsShowMitigationOptionsRequest => Action == "show_mitigation_options";
        /// <summary>
        /// Both the index and the handles array must be present, but an empty handles array still
        /// passes. The index is not checked against the handle count.
        /// </summary>
        public bool IsClearMitigationOptionsRequest => Action == "clear_mitigation_options" && ChosenIndex.HasValue && Handles != null;
        /// <summary>
        /// DeltaZ of 0 still passes because only HasValue is tested. The handles array must hold at
        /// least one entry.
        /// </summary>
        public bool IsShiftPipeRunRequest => Action == "shift_pipe_run" && !string.IsNullOrEmpty(NetworkName) && PipeHandles != null && PipeHandles.Length > 0 && DeltaZ.HasValue;
        public bool IsAddPressurePartsToProfileViewRequest => Action == "add_pressure_parts_to_profile_view" && !string.IsNullOrEmpty(NetworkName) && PipeHandles != null && PipeHandles.Length > 0 && !string.IsNullOrEmpty(ProfileViewName);
        /// <summary>
        /// Only the pipe handle is required. Elevations, slope and anchor end may all be null, so
        /// the handler must cope with any subset.
        /// </summary>
        public bool IsSetInvertElevationsRequest => Action == "set_invert_elevations" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(PipeHandle);
        /// <summary>
        /// The required fields match IsShiftPipeRunRequest exactly, so the two differ only by
        /// action name.
        /// </summary>
        public bool IsShiftGravityRunRequest => Action == "shift_gravity_run" && !string.IsNullOrEmpty(NetworkName) && PipeHandles != null && PipeHandles.Length > 0 && DeltaZ.HasValue;
    }
}
