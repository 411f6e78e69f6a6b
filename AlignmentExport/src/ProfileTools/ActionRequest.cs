/*
 * Turns one JSON text command into a flat request object and exposes predicates that say which
 * action it names and whether that action's required fields are present. FromJson reads each known
 * camelCase key into a matching property and leaves absent keys null. The Is... properties then
 * compare Action against fixed strings and check the required fields, so a caller can test them in
 * turn to choose a handler. Point-like values stay as raw JSON tokens, and their shape is not
 * checked here.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProfileTools
{
    public class ActionRequest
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

        public string SurfaceName { get; set; }

        public string ProfileViewName { get; set; }

        public string AlignmentName { get; set; }

        public string FromStructureId { get; set; }

        public string ToStructureId { get; set; }

        public double? Easting { get; set; }

        public double? Northing { get; set; }

        public double? Elevation { get; set; }

        public double? Rotation { get; set; }

        /// <summary>
        /// Filled from the JSON key "name", not "reference", so callers must send "name" to set it.
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// Kept as an unparsed token whose layout is left to the handler. Only its presence is
        /// checked, by IsAddStructure, IsGetPipeAtLocation and IsGetCorridorAtLocation.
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

        public JArray Options { get; set; }

        public int? ChosenIndex { get; set; }

        public JArray Handles { get; set; }

        public static ActionRequest FromJson(string text)
        {
            var request = new ActionRequest();
            // Malformed text, or a root that is not a JSON object, makes Parse throw, and the
            // exception reaches the caller with no partial request.
            var json = JObject.Parse(text);
            // The null-conditional yields null for a missing key, so unknown or omitted keys never
            // throw here.
            request.Action = json["action"]?.Value<string>();
            request.NetworkName = json["networkName"]?.Value<string>();
            request.NetworkType = json["networkType"]?.Value<string>();
            request.Description = json["description"]?.Value<string>();
            request.ObjectName = json["objectName"]?.Value<string>();
            request.StructureFamily = json["structureFamily"]?.Value<string>();
            request.StructureSize = json["structureSize"]?.Value<string>();
            request.PipeFamily = json["pipeFamily"]?.Value<string>();
            request.PipeSize = json["pipeSize"]?.Value<string>();
            request.PartType = json["partType"]?.Value<string>();
            request.SurfaceName = json["surfaceName"]?.Value<string>();
            request.ProfileViewName = json["profileViewName"]?.Value<string>();
            request.AlignmentName = json["alignmentName"]?.Value<string>();
            request.FromStructureId = json["fromStructureId"]?.Value<string>();
            request.ToStructureId = json["toStructureId"]?.Value<string>();
            request.Reference = json["name"]?.Value<string>();
            request.Location = json["location"];
            request.StartPoint = json["startPoint"];
            request.EndPoint = json["endPoint"];
            // Numeric keys are read only when present. A value that cannot convert to a number
            // throws and aborts the whole parse, unlike the array keys below.
            if (json["rotation"] != null) request.Rotation = json["rotation"].Value<double?>();
            if (json["searchRadiusM"] != null) request.SearchRadiusM = json["searchRadiusM"].Value<double?>();
            request.PipeName = json["pipeName"]?.Value<string>();
            request.Axis = json["axis"]?.Value<string>();
            if (json["offsetM"] != null) request.OffsetM = json["offsetM"].Value<double?>();
            request.Direction = json["direction"]?.Value<string>();
            request.ClashId = json["clashId"]?.Value<string>();
            request.Note = json["note"]?.Value<string>();
            request.CorridorName = json["corridorName"]?.Value<string>();
            request.BaselineName = json["baselineName"]?.Value<string>();
            if (json["maxLateralOffset"] != null) request.MaxLateralOffset = json["maxLateralOffset"].Value<double?>();
            request.ElementTypes = json["elementTypes"]?.Value<string>();
            // An "as" cast gives null both when the key is missing and when it holds a non-array
            // such as an object or string, so those cases cannot be told apart later.
            request.Options = json["options"] as JArray;
            if (json["chosenIndex"] != null) request.ChosenIndex = json["chosenIndex"].Value<int?>();
            request.Handles = json["handles"] as JArray;
            return request;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "List_Networks" or a null Action makes every
        /// predicate false.
        /// </summary>
        public bool IsListNetworks => Action == "list_networks";

        public bool IsListParts => Action == "list_parts";

        /// <summary>
        /// IsNullOrEmpty treats "" as missing, but a whitespace-only name such as " " passes.
        /// </summary>
        public bool IsGetNetworkParts => Action == "get_network_parts" && !string.IsNullOrEmpty(NetworkName);

        public bool IsCreateNetwork => Action == "create_network" && !string.IsNullOrEmpty(NetworkName);

        public bool IsCreateNetworkFromObject => Action == "create_network_from_object" && !string.IsNullOrEmpty(ObjectName) && !string.IsNullOrEmpty(NetworkName);

        public bool IsAddStructure => Action == "add_structure" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(StructureFamily) && !string.IsNullOrEmpty(StructureSize) && Location != null;

        /// <summary>
        /// For example,
        /// {"action":"add_pipe","networkName":"N","pipeFamily":"F","pipeSize":"S","startPoint":[0,0]}
        /// has no endPoint, so EndPoint is null and this returns false.
        /// </summary>
        public bool IsAddPipe => Action == "add_pipe" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(PipeFamily) && !string.IsNullOrEmpty(PipeSize) && StartPoint != null && EndPoint != null;

        public bool IsAddPipeBetweenStructures => Action == "add_pipe_between_structures" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(PipeFamily) && !string.IsNullOrEmpty(PipeSize) && !string.IsNullOrEmpty(FromStructureId) && !string.IsNullOrEmpty(ToStructureId);

        public bool IsSetNetworkSurface => Action == "set_network_surface" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(SurfaceName);

        /// <summary>
        /// Two action names, "project_pipes_in_profile" and "draw_in_profile", select the same
        /// predicate, and both need the same two names.
        /// </summary>
        public bool IsProjectPipesInProfile => (Action == "project_pipes_in_profile" || Action == "draw_in_profile") && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(ProfileViewName);

        public bool IsNoOp => false;

        public bool IsCreateProfileFromNetwork => Action == "create_profile_from_network" && !string.IsNullOrEmpty(NetworkName) && !string.IsNullOrEmpty(AlignmentName);

        public bool IsGetPipeAtLocation => Action == "get_pipe_at_location" && Location != null;

        /// <summary>
        /// No fields are required, so any request with this action passes, even one with no pipe
        /// name or clash id.
        /// </summary>
        public bool IsFlagHorizontalDetour => Action == "flag_horizontal_detour";

        public bool IsFlagClashEscalation => Action == "flag_clash_escalation";

        public bool IsGetCorridorAtLocation => Action == "get_corridor_at_location" && Location != null;

        public bool IsFlagCorridorDetour => Action == "flag_corridor_detour";

        public bool IsGetDrawingCoordinateInfo => Action == "get_drawing_coordinate_info";

        public bool IsShowMitigationOptions => Action == "show_mitigation_options";

        /// <summary>
        /// Handles is non-null only when "handles" was a JSON array, and an empty array still
        /// passes. A chosenIndex of 0 counts as set because only null is rejected.
        /// </summary>
        public bool IsClearMitigationOptions => Action == "clear_mitigation_options" && ChosenIndex != null && Handles != null;
    }
}
