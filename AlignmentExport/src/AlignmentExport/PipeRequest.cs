/*
 * Turns one JSON request message into a typed object whose properties hold the arguments for every
 * supported command, and answers which command the message asks for. FromJson parses the text once
 * into a JObject and copies each known key into its property. Along the way it fills in defaults
 * and accepts alternate key names. The Is… predicates then test the Action string, and for most
 * commands also test that the properties that command needs are present, so a caller can pick a
 * handler by checking them in turn. The original text is kept alongside the parsed values for
 * handlers that reparse it.
 */
using System;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace AlignmentExport
{
    public class PipeRequest
    {
        /// <summary>
        /// Holds the exact text passed to FromJson, or whatever SetRawJson stored; it is null for
        /// an instance built any other way until SetRawJson is called.
        /// </summary>
        private string rawJson;

        /// <summary>
        /// The command name that every predicate below compares against; the comparisons use ==, so
        /// they are case-sensitive and a null Action matches none of them.
        /// </summary>
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("regen")] public bool? Regen { get; set; }
        [JsonProperty("alignmentNames")] public string[] AlignmentNames { get; set; }
        [JsonProperty("surfaceNames")] public string[] SurfaceNames { get; set; }
        /// <summary>
        /// Non-nullable, so an absent or null "replaceExisting" reads as false both from FromJson's
        /// ?? false and from the bool default.
        /// </summary>
        [JsonProperty("replaceExisting")] public bool ReplaceExisting { get; set; }
        [JsonProperty("layoutName")] public string LayoutName { get; set; }
        [JsonProperty("cloneToLayoutName")] public string CloneToLayoutName { get; set; }
        /// <summary>
        /// After FromJson this is never null when layoutName was given, because a missing
        /// "sheetName" falls back to LayoutName.
        /// </summary>
        [JsonProperty("sheetName")] public string SheetName { get; set; }
        [JsonProperty("surfaceRelation")] public JObject SurfaceRelation { get; set; }
        [JsonProperty("matchAtIntersections")] public bool MatchAtIntersections { get; set; }
        [JsonProperty("maxGradePercent")] public double? MaxGradePercent { get; set; }
        [JsonProperty("minGradePercent")] public double? MinGradePercent { get; set; }
        [JsonProperty("minCurveLength")] public double? MinCurveLength { get; set; }
        /// <summary>
        /// FromJson substitutes "FG" when the key is absent, so IsDesignProfile's
        /// ProposedProfileName check only fails on an explicit empty or whitespace value.
        /// </summary>
        [JsonProperty("proposedProfileName")] public string ProposedProfileName { get; set; }
        [JsonProperty("kCrest")] public double? KCrest { get; set; }
        [JsonProperty("kSag")] public double? KSag { get; set; }
        [JsonProperty("minCurveLengthM")] public double? MinCurveLengthM { get; set; }
        [JsonProperty("minGradeChangePercent")] public double? MinGradeChangePercent { get; set; }
        [JsonProperty("editAction")] public string EditAction { get; set; }
        /// <summary>
        /// Filled from "stationAt", or from "station" when "stationAt" is missing or null.
        /// </summary>
        [JsonProperty("stationAt")] public double? StationAt { get; set; }
        [JsonProperty("elevationAt")] public double? ElevationAt { get; set; }
        [JsonProperty("deltaElevation")] public double? DeltaElevation { get; set; }
        [JsonProperty("stationStart")] public double? StationStart { get; set; }
        [JsonProperty("stationEnd")] public double? StationEnd { get; set; }
        [JsonProperty("surfaceName")] public string SurfaceName { get; set; }
        /// <summary>
        /// Accepts the key "minOffsetM" or, failing that, "minClearance".
        /// </summary>
        [JsonProperty("minOffsetM")] public double? MinOffsetM { get; set; }
        [JsonProperty("maxOffsetM")] public double? MaxOffsetM { get; set; }
        [JsonProperty("checkIntervalM")] public double? CheckIntervalM { get; set; }
        [JsonProperty("targetGradePercent")] public double? TargetGradePercent { get; set; }
        [JsonProperty("gradeSegment")] public string GradeSegment { get; set; }
        [JsonProperty("profileName")] public string ProfileName { get; set; }
        [JsonProperty("styleName")] public string StyleName { get; set; }
        [JsonProperty("verticalMajorSpacingM")] public double? VerticalMajorSpacingM { get; set; }
        [JsonProperty("verticalMinorSpacingM")] public double? VerticalMinorSpacingM { get; set; }
        [JsonProperty("horizontalMajorSpacingM")] public double? HorizontalMajorSpacingM { get; set; }
        [JsonProperty("horizontalMinorSpacingM")] public double? HorizontalMinorSpacingM { get; set; }
        [JsonProperty("roundElevationToGrid")] public bool? RoundElevationToGrid { get; set; }
        [JsonProperty("cloneProfileViewStyle")] public bool? CloneProfileViewStyle { get; set; }
        [JsonProperty("assemblyNames")] public string[] AssemblyNames { get; set; }
        [JsonProperty("subassemblyAction")] public string SubassemblyAction { get; set; }
        [JsonProperty("searchText")] public string SearchText { get; set; }
        [JsonProperty("replaceText")] public string ReplaceText { get; set; }
        [JsonProperty("renameSubassemblyNames")] public bool? RenameSubassemblyNames { get; set; }
        [JsonProperty("renameCodes")] public bool? RenameCodes { get; set; }
        [JsonProperty("subassemblyMatch")] public string SubassemblyMatch { get; set; }
        /// <summary>
        /// Left as raw JSON tokens; the entries are not validated or typed here, so the handler
        /// that consumes them interprets their shape.
        /// </summary>
        [JsonProperty("parameterUpdates")] public JArray ParameterUpdates { get; set; }
        [JsonProperty("corridorAction")] public string CorridorAction { get; set; }
        [JsonProperty("alignmentName")] public string AlignmentName { get; set; }
        [JsonProperty("targetRules")] public JArray TargetRules { get; set; }
        [JsonProperty("layerNames")] public string[] LayerNames { get; set; }
        [JsonProperty("corridorName")] public string CorridorName { get; set; }
        [JsonProperty("baselineName")] public string BaselineName { get; set; }
        [JsonProperty("regionName")] public string RegionName { get; set; }
        [JsonProperty("regionNames")] public string[] RegionNames { get; set; }
        [JsonProperty("regionIndex")] public int? RegionIndex { get; set; }
        [JsonProperty("groupByField")] public string GroupByField { get; set; }
        [JsonProperty("pointGroupNames")] public string[] PointGroupNames { get; set; }
        [JsonProperty("pointNumbers")] public int[] PointNumbers { get; set; }
        /// <summary>
        /// Read from the same "alignmentName" key as AlignmentName, so the two always hold the same
        /// value after FromJson.
        /// </summary>
        [JsonProperty("alignmentNameForRotation")] public string AlignmentNameForRotation { get; set; }
        /// <summary>
        /// Non-nullable with a FromJson default of 50.0; an instance not built by FromJson starts
        /// at 0 instead.
        /// </summary>
        [JsonProperty("offsetTolerance")] public double OffsetTolerance { get; set; }
        [JsonProperty("newProfileName")] public string NewProfileName { get; set; }
        [JsonProperty("overwrite")] public bool Overwrite { get; set; }
        [JsonProperty("originX")] public double? OriginX { get; set; }
        [JsonProperty("originY")] public double? OriginY { get; set; }
        [JsonProperty("profileViewName")] public string ProfileViewName { get; set; }
        [JsonProperty("movePVI")] public JObject MovePVI { get; set; }
        [JsonProperty("addPVI")] public JObject AddPVI { get; set; }
        [JsonProperty("deletePVI")] public JObject DeletePVI { get; set; }
        [JsonProperty("smoothingTolerance")] public double? SmoothingTolerance { get; set; }
        [JsonProperty("controlPoints")] public JArray ControlPoints { get; set; }
        [JsonProperty("viewportHandle")] public string ViewportHandle { get; set; }
        [JsonProperty("viewType")] public string ViewType { get; set; }
        [JsonProperty("scale")] public string Scale { get; set; }
        [JsonProperty("alignHorizontal")] public bool? AlignHorizontal { get; set; }
        [JsonProperty("twistDegrees")] public double? TwistDegrees { get; set; }
        /// <summary>
        /// Accepts "viewHeightModel" or, failing that, "viewHeight".
        /// </summary>
        [JsonProperty("viewHeightModel")] public double? ViewHeightModel { get; set; }
        [JsonProperty("viewAnchor")] public string ViewAnchor { get; set; }
        /// <summary>
        /// Accepts "boxHandle" or, failing that, "viewBoxHandle".
        /// </summary>
        [JsonProperty("boxHandle")] public string BoxHandle { get; set; }
        [JsonProperty("viewCenterX")] public double? ViewCenterX { get; set; }
        [JsonProperty("viewCenterY")] public double? ViewCenterY { get; set; }
        [JsonProperty("displayLocked")] public bool? DisplayLocked { get; set; }
        [JsonProperty("annotationScale")] public string AnnotationScale { get; set; }
        [JsonProperty("blockHandle")] public string BlockHandle { get; set; }
        [JsonProperty("sourceBlockHandle")] public string SourceBlockHandle { get; set; }
        [JsonProperty("blockName")] public string BlockName { get; set; }
        [JsonProperty("attributes")] public JObject Attributes { get; set; }
        [JsonProperty("rotation")] public double? Rotation { get; set; }
        [JsonProperty("planViewportHandle")] public string PlanViewportHandle { get; set; }
        [JsonProperty("profileViewportHandle")] public string ProfileViewportHandle { get; set; }
        [JsonProperty("stationInterval")] public double? StationInterval { get; set; }
        [JsonProperty("viewFrameHandle")] public string ViewFrameHandle { get; set; }
        [JsonProperty("horizontalScale")] public string HorizontalScale { get; set; }
        [JsonProperty("verticalScale")] public string VerticalScale { get; set; }
        [JsonProperty("paperWidth")] public double? PaperWidth { get; set; }
        [JsonProperty("paperHeight")] public double? PaperHeight { get; set; }
        [JsonProperty("surfaceDescription")] public string SurfaceDescription { get; set; }
        [JsonProperty("handle")] public string Handle { get; set; }
        [JsonProperty("setName")] public string SetName { get; set; }
        [JsonProperty("paramName")] public string ParamName { get; set; }
        /// <summary>
        /// Kept as an untyped token so a parameter value can be a string, number, bool, array or
        /// object; the handler decides how to convert it.
        /// </summary>
        [JsonProperty("value")] public JToken Value { get; set; }
        [JsonProperty("objectType")] public string ObjectType { get; set; }
        [JsonProperty("objectName")] public string ObjectName { get; set; }
        /// <summary>
        /// Accepts "layerFilter" or, failing that, "layer".
        /// </summary>
        [JsonProperty("layerFilter")] public string LayerFilter { get; set; }
        [JsonProperty("maxResults")] public int? MaxResults { get; set; }
        /// <summary>
        /// When the message has no "data" object, FromJson points this at the whole parsed message
        /// instead, so it is non-null for every FromJson-built request.
        /// </summary>
        [JsonProperty("data")] public JObject Data { get; set; }
        [JsonProperty("keys")] public string[] Keys { get; set; }
        [JsonProperty("outputPath")] public string OutputPath { get; set; }
        [JsonProperty("handles")] public string[] Handles { get; set; }
        [JsonProperty("minX")] public double? MinX { get; set; }
        [JsonProperty("minY")] public double? MinY { get; set; }
        [JsonProperty("maxX")] public double? MaxX { get; set; }
        [JsonProperty("maxY")] public double? MaxY { get; set; }
        [JsonProperty("layerPattern")] public string LayerPattern { get; set; }

        // Raw JSON string — preserved for handlers that need the original text.
        public string GetRawJson() => rawJson;

        /// <summary>
        /// Lets code that builds a request without FromJson attach the source text so GetRawJson
        /// returns it.
        /// </summary>
        public void SetRawJson(string value) { rawJson = value; }

        /// <summary>
        /// Tolerant deserializer for PipeRequest.
        ///
        /// Manual parse keeps the wire format self-describing while
        /// staying readable. Unknown fields are ignored.
        /// </summary>
        public static PipeRequest FromJson(string json)
        {
            // The raw text is recorded before parsing, but the instance is only returned if
            // parsing and every conversion below succeed.
            var r = new PipeRequest { rawJson = json };
            // Throws if the text is not valid JSON or its root is not an object; an empty string
            // or a top-level array fails here, so FromJson never returns a partial request.
            var j = JObject.Parse(json);
            // Explicit JToken casts return null for a missing key or a JSON null, but a value that
            // cannot convert (for example an object cast to double?) throws and aborts the whole
            // parse.
            r.Action = (string)j["action"];
            // The pattern match leaves the property null when the key is absent or holds something
            // other than an array, rather than throwing; an empty array yields a zero-length
            // array, which the predicates still reject through their Length > 0 tests.
            if (j["alignmentNames"] is JArray aa) r.AlignmentNames = aa.ToObject<string[]>();
            if (j["surfaceNames"] is JArray ba) r.SurfaceNames = ba.ToObject<string[]>();
            // ?? replaces only null, so an explicit false stays false and a missing key becomes
            // false.
            r.ReplaceExisting = (bool?)j["replaceExisting"] ?? false;
            r.LayoutName = (string)j["layoutName"];
            r.CloneToLayoutName = (string)j["cloneToLayoutName"];
            // Must run after LayoutName is assigned; e.g. {"layoutName":"C-101"} with no
            // "sheetName" gives SheetName "C-101", while an explicit "sheetName" always wins.
            r.SheetName = (string)j["sheetName"] ?? r.LayoutName;
            r.SurfaceRelation = j["surfaceRelation"] as JObject;
            r.MatchAtIntersections = (bool?)j["matchAtIntersections"] ?? false;
            r.MaxGradePercent = (double?)j["maxGradePercent"];
            r.MinGradePercent = (double?)j["minGradePercent"];
            r.MinCurveLength = (double?)j["minCurveLength"];
            // Default proposed profile name when the key is missing or null; an empty string is
            // kept as given.
            r.ProposedProfileName = (string)j["proposedProfileName"] ?? "FG";

            // Additional fields for per-action commands (edit_profile,
            // add_vertical_curves, style binding, fix_elevation_range).
            r.KCrest = (double?)j["kCrest"];
            r.KSag = (double?)j["kSag"];
            r.MinCurveLengthM = (double?)j["minCurveLengthM"];
            r.MinGradeChangePercent = (double?)j["minGradeChangePercent"];
            r.EditAction = (string)j["editAction"];
            r.StationAt = (double?)j["stationAt"];
            r.ElevationAt = (double?)j["elevationAt"];
            r.DeltaElevation = (double?)j["deltaElevation"];
            r.StationStart = (double?)j["stationStart"];
            r.StationEnd = (double?)j["stationEnd"];
            r.SurfaceName = (string)j["surfaceName"];
            // Example: {"minClearance":0.5} gives MinOffsetM 0.5; if both keys exist, "minOffsetM"
            // is used.
            r.MinOffsetM = (double?)j["minOffsetM"] ?? (double?)j["minClearance"];
            r.MaxOffsetM = (double?)j["maxOffsetM"];
            r.CheckIntervalM = (double?)j["checkIntervalM"];
            r.TargetGradePercent = (double?)j["targetGradePercent"];
            r.GradeSegment = (string)j["gradeSegment"];
            r.ProfileName = (string)j["profileName"];
            r.StyleName = (string)j["styleName"];
            r.VerticalMajorSpacingM = (double?)j["verticalMajorSpacingM"];
            r.VerticalMinorSpacingM = (double?)j["verticalMinorSpacingM"];
            r.HorizontalMajorSpacingM = (double?)j["horizontalMajorSpacingM"];
            r.HorizontalMinorSpacingM = (double?)j["horizontalMinorSpacingM"];
            r.RoundElevationToGrid = (bool?)j["roundElevationToGrid"];
            r.CloneProfileViewStyle = (bool?)j["cloneProfileViewStyle"];

            // Subassembly manager + corridor wizard fields
            if (j["assemblyNames"] is JArray jaa) r.AssemblyNames = jaa.ToObject<string[]>();
            r.SubassemblyAction = (string)j["subassemblyAction"];
            r.SearchText = (string)j["searchText"];
            r.ReplaceText = (string)j["replaceText"];
            r.RenameSubassemblyNames = (bool?)j["renameSubassemblyNames"];
            r.RenameCodes = (bool?)j["renameCodes"];
            r.SubassemblyMatch = (string)j["subassemblyMatch"];
            // Kept as a JArray reference into the parsed tree; a non-array value gives null
            // instead of an error.
            r.ParameterUpdates = j["parameterUpdates"] as JArray;
            r.CorridorAction = (string)j["corridorAction"];
            r.AlignmentName = (string)j["alignmentName"];
            r.TargetRules = j["targetRules"] as JArray;
            if (j["layerNames"] is JArray jlla) r.LayerNames = jlla.ToObject<string[]>();
            // Overwrites the value set earlier from "stationAt": that key still wins when present,
            // otherwise "station" is used, so {"station":120} gives StationAt 120.
            r.StationAt = (double?)j["stationAt"] ?? (double?)j["station"];
            r.CorridorName = (string)j["corridorName"];
            r.BaselineName = (string)j["baselineName"];
            r.RegionName = (string)j["regionName"];

            if (j["regionNames"] is JArray jrna) r.RegionNames = jrna.ToObject<string[]>();
            r.RegionIndex = (int?)j["regionIndex"];
            // Default grouping field for point groups when the key is missing or null.
            r.GroupByField = (string)j["groupByField"] ?? "rawDescription";
            if (j["pointGroupNames"] is JArray pga) r.PointGroupNames = pga.ToObject<string[]>();
            if (j["pointNumbers"] is JArray pna) r.PointNumbers = pna.ToObject<int[]>();
            // Same key as AlignmentName above, so setting either property separately requires
            // assigning it after FromJson returns.
            r.AlignmentNameForRotation = (string)j["alignmentName"];
            // An explicit 0 is kept because ?? substitutes only for null; {"offsetTolerance":0}
            // gives 0, while omitting the key gives 50.0.
            r.OffsetTolerance = (double?)j["offsetTolerance"] ?? 50.0;
            r.NewProfileName = (string)j["newProfileName"];
            if (j["controlPoints"] is JArray cpa) r.ControlPoints = cpa;
            r.SmoothingTolerance = (double?)j["smoothingTolerance"];
            r.Overwrite = (bool?)j["overwrite"] ?? false;
            r.OriginX = (double?)j["originX"];
            r.OriginY = (double?)j["originY"];
            r.ProfileViewName = (string)j["profileViewName"];
            r.MovePVI = j["movePVI"] as JObject;
            r.AddPVI = j["addPVI"] as JObject;
            r.DeletePVI = j["deletePVI"] as JObject;
            r.BlockHandle = (string)j["blockHandle"];
            r.BlockName = (string)j["blockName"];
            r.Attributes = j["attributes"] as JObject;
            r.Rotation = (double?)j["rotation"];
            r.SourceBlockHandle = (string)j["sourceBlockHandle"];
            r.ViewportHandle = (string)j["viewportHandle"];
            r.ViewType = (string)j["viewType"];
            r.Scale = (string)j["scale"];
            r.AlignHorizontal = (bool?)j["alignHorizontal"];
            r.TwistDegrees = (double?)j["twistDegrees"];
            // Example: {"viewHeight":300} gives ViewHeightModel 300, which alone satisfies the
            // height part of IsSetViewportDirect.
            r.ViewHeightModel = (double?)j["viewHeightModel"] ?? (double?)j["viewHeight"];
            r.ViewAnchor = (string)j["viewAnchor"];
            // Either spelling of the box handle satisfies IsZoomViewportToBox.
            r.BoxHandle = (string)j["boxHandle"] ?? (string)j["viewBoxHandle"];
            r.ViewCenterX = (double?)j["viewCenterX"];
            r.ViewCenterY = (double?)j["viewCenterY"];
            r.DisplayLocked = (bool?)j["displayLocked"];
            r.AnnotationScale = (string)j["annotationScale"];
            r.PlanViewportHandle = (string)j["planViewportHandle"];
            r.ProfileViewportHandle = (string)j["profileViewportHandle"];
            r.StationInterval = (double?)j["stationInterval"];
            r.ViewFrameHandle = (string)j["viewFrameHandle"];
            r.HorizontalScale = (string)j["horizontalScale"];
            r.VerticalScale = (string)j["verticalScale"];
            r.PaperWidth = (double?)j["paperWidth"];
            r.PaperHeight = (double?)j["paperHeight"];
            r.Handle = (string)j["handle"];
            r.SetName = (string)j["setName"];
            r.ParamName = (string)j["paramName"];
            r.Value = j["value"];
            r.ObjectType = (string)j["objectType"];
            r.ObjectName = (string)j["objectName"];
            // Either "layerFilter" or "layer" can supply the filter for find_objects.
            r.LayerFilter = (string)j["layerFilter"] ?? (string)j["layer"];
            r.MaxResults = (int?)j["maxResults"];
            // Example: {"action":"set_entity_data","handle":"2A","foo":1} has no "data" object, so
            // Data becomes the whole message including "action" and "handle"; a "data" value that
            // is not an object also falls back this way.
            r.Data = j["data"] as JObject ?? j;
            // The null-conditional leaves Keys null when "keys" is absent or not an array,
            // matching the pattern-match style used for the other arrays.
            r.Keys = (j["keys"] as JArray)?.ToObject<string[]>();
            r.OutputPath = (string)j["outputPath"];
            r.Handles = (j["handles"] as JArray)?.ToObject<string[]>();
            r.SurfaceDescription = (string)j["surfaceDescription"];
            r.MinX = (double?)j["minX"];
            r.MinY = (double?)j["minY"];
            r.MaxX = (double?)j["maxX"];
            r.MaxY = (double?)j["maxY"];
            r.LayerPattern = (string)j["layerPattern"];

            return r;
        }

        /// <summary>
        /// Compares Action only; the listing and analysis predicates here take no arguments and
        /// leave argument checks to their handlers.
        /// </summary>
        public bool IsPing() => Action == "ping";
        public bool IsListAlignments() => Action == "list_alignments";
        /// <summary>
        /// AlignmentNames?.Length &gt; 0 is a lifted comparison: a null array gives null &gt; 0,
        /// which is false, so a missing list rejects the command without a null check.
        /// </summary>
        public bool IsCreateProfiles() => Action == "create_profiles" && AlignmentNames?.Length > 0;
        public bool IsListSurfaces() => Action == "list_surfaces";
        /// <summary>
        /// Needs both a non-empty alignment list and a non-empty surface list; either missing makes
        /// the request unrecognised.
        /// </summary>
        public bool IsAddSurfacesToProfileView() => Action == "add_surfaces_to_profile_view" && AlignmentNames?.Length > 0 && SurfaceNames?.Length > 0;
        public bool IsCreateProposedProfile() => Action == "create_proposed_profile" && AlignmentNames?.Length > 0;
        public bool IsFixProfileViewElevationRange() => Action == "fix_profile_view_elevation_range";
        public bool IsListProfileStyles() => Action == "list_profile_styles";
        public bool IsSetProfileViewStyle() => Action == "set_profile_view_style" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(StyleName);
        public bool IsApplyProfileViewBandSet() => Action == "apply_profile_view_band_set" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(StyleName);
        /// <summary>
        /// Both station bounds must be present; a value of 0 counts as present because only
        /// HasValue is tested.
        /// </summary>
        public bool IsSetProfileViewStationLimits() => Action == "set_profile_view_station_limits" && AlignmentNames?.Length > 0 && StationStart.HasValue && StationEnd.HasValue;
        public bool IsSetProfileViewGrid() => Action == "set_profile_view_grid" && AlignmentNames?.Length > 0;
        public bool IsAddVerticalCurves() => Action == "add_vertical_curves" && AlignmentNames?.Length > 0;
        /// <summary>
        /// Accepts an alignment as a single name or a non-empty list, and an edit given either as
        /// an editAction string or as one of the movePVI, addPVI or deletePVI objects; e.g.
        /// {"action":"edit_profile","alignmentName":"A","addPVI":{}} passes.
        /// </summary>
        public bool IsEditProfile() => Action == "edit_profile" && (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0)) && (!string.IsNullOrEmpty(EditAction) || MovePVI != null || AddPVI != null || DeletePVI != null);
        public bool IsSetProfileStyle() => Action == "set_profile_style" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(ProfileName) && !string.IsNullOrWhiteSpace(StyleName);
        public bool IsSetProfileLabelSetStyle() => Action == "set_profile_label_set_style" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(ProfileName) && !string.IsNullOrWhiteSpace(StyleName);
        public bool IsConsolidateProfiles() => Action == "consolidate_profiles" && AlignmentNames?.Length > 0;
        public bool IsManageSubassemblies() => Action == "manage_subassemblies" && !string.IsNullOrWhiteSpace(SubassemblyAction);
        public bool IsCorridorWizard() => Action == "corridor_wizard" && !string.IsNullOrWhiteSpace(CorridorAction);
        public bool IsListProfiles() => Action == "list_profiles";
        public bool IsCheckProfileTieins() => Action == "check_profile_tieins";
        public bool IsCreatePointGroups() => Action == "create_point_groups";
        public bool IsRotatePointLabels() => Action == "rotate_point_labels";
        /// <summary>
        /// Same alignment rule as edit_profile, plus a non-blank profile name.
        /// </summary>
        public bool IsDeleteProfile() => Action == "delete_profile" && (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0)) && !string.IsNullOrWhiteSpace(ProfileName);
        public bool IsCopyProfile() => Action == "copy_profile" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(ProfileName) && !string.IsNullOrWhiteSpace(NewProfileName);
        public bool IsDesignProfile() => Action == "design_profile" && AlignmentNames?.Length > 0 && !string.IsNullOrWhiteSpace(ProposedProfileName) && !string.IsNullOrWhiteSpace(SurfaceName);
        public bool IsCloneLayout() => Action == "clone_layout" && !string.IsNullOrWhiteSpace(LayoutName) && !string.IsNullOrWhiteSpace(CloneToLayoutName);
        /// <summary>
        /// SheetName may come from layoutName through the FromJson fallback, and the block may be
        /// identified by handle or by name.
        /// </summary>
        public bool IsUpdateBlockAttributes() => Action == "update_block_attributes" && !string.IsNullOrWhiteSpace(SheetName) && (!string.IsNullOrWhiteSpace(BlockHandle) || !string.IsNullOrWhiteSpace(BlockName));
        public bool IsSetViewportView() => Action == "set_viewport_view" && !string.IsNullOrWhiteSpace(SheetName) && !string.IsNullOrWhiteSpace(ViewportHandle) && !string.IsNullOrWhiteSpace(AlignmentName);
        public bool IsZoomViewportToBox() => Action == "zoom_viewport_to_box" && !string.IsNullOrWhiteSpace(SheetName) && !string.IsNullOrWhiteSpace(ViewportHandle) && !string.IsNullOrWhiteSpace(BoxHandle);
        /// <summary>
        /// All three view numbers must be present; ViewHeightModel may have come from "viewHeight".
        /// </summary>
        public bool IsSetViewportDirect() => Action == "set_viewport_direct" && !string.IsNullOrWhiteSpace(SheetName) && !string.IsNullOrWhiteSpace(ViewportHandle) && ViewCenterX.HasValue && ViewCenterY.HasValue && ViewHeightModel.HasValue;
        public bool IsAnnotatePpSheet() => Action == "annotate_pp_sheet" && !string.IsNullOrWhiteSpace(SheetName) && !string.IsNullOrWhiteSpace(PlanViewportHandle);
        public bool IsReadViewFrames() => Action == "read_view_frames";
        public bool IsCreatePpLayout() => Action == "create_pp_layout" && !string.IsNullOrWhiteSpace(SheetName) && !string.IsNullOrWhiteSpace(ViewFrameHandle);
        public bool IsAnalyzeDrawing() => Action == "analyze_drawing";
        public bool IsCreateProfileView() => Action == "create_profile_view" && (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0));
        public bool IsFixProfileElevationRange() => Action == "fix_profile_elevation_range" && (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0)) && !string.IsNullOrWhiteSpace(ProfileName);

        // Draw Road Layout
        public bool IsDrawRoadLayout() => Action == "draw_road_layout";

        // Draw Intersection (4-way fillet / detailed)
        public bool IsDrawIntersection() => Action == "draw_intersection";

        // Draw Detailed T-Intersection
        public bool IsDrawDetailedTIntersection() => Action == "draw_detailed_t_intersection";

        // Draw Curb Ramps / Ped Ramps
        public bool IsDrawCurbRamps() => Action == "draw_curb_ramps" || Action == "draw_ped_ramps";

        // Junction scene commands — snapshot, mutate, resolve
        public bool IsJunctionScene() => Action == "junction_scene" || Action == "junction_mutate" || Action == "junction_resolve" || Action == "get_junction_scene";

        // Driveway — horizontal only
        public bool IsDrawDriveway() => Action == "draw_driveway";

        // Surface Operations — TIN surface commands
        public bool IsSurfaceAction() => Action != null && (Action.StartsWith("get_surface") || Action == "create_tin_surface" || Action == "add_surface_breaklines" || Action == "compute_volume_between_surfaces");

        // Alignment operations — geometry authoring
        public bool IsAlignmentAction() => Action != null && (Action == "create_alignment_from_polyline" || Action == "get_station_offset" || Action == "get_point_at_station");

        // COGO points, point groups, feature lines
        public bool IsCogoPointAction() => Action != null && (Action == "create_cogo_point" || Action == "list_cogo_points" || Action == "project_cogo_to_profile" || Action == "create_point_group" || Action == "get_point_group" || Action == "list_point_groups");
        /// <summary>
        /// Matches by exact name only; unlike the surface check there is no prefix form.
        /// </summary>
        public bool IsFeatureLineAction() => Action != null && (Action == "list_feature_lines" || Action == "create_feature_line" || Action == "create_feature_line_from_polyline" || Action == "set_feature_line_elevations");

        // Property Sets & Selection Query
        public bool IsFindObjects() => Action == "find_objects";
        public bool IsGetObjectParameters() => Action == "get_object_parameters" && !string.IsNullOrWhiteSpace(Handle);
        public bool IsSetObjectParameter() => Action == "set_object_parameter" && !string.IsNullOrWhiteSpace(Handle) && !string.IsNullOrWhiteSpace(ParamName);
        public bool IsGetC3dActiveSelection() => Action == "get_c3d_active_selection";
        public bool IsGetPropertySets() => Action == "get_property_sets" && !string.IsNullOrWhiteSpace(Handle);
        public bool IsSetPropertySetValue() => Action == "set_property_set_value" && !string.IsNullOrWhiteSpace(Handle) && !string.IsNullOrWhiteSpace(SetName) && !string.IsNullOrWhiteSpace(ParamName);
        public bool IsCreatePropertySetDefinition() => Action == "create_property_set_definition" && !string.IsNullOrWhiteSpace(SetName);
        /// <summary>
        /// Needs a set name and at least one handle; the explicit null test precedes Length so a
        /// missing "handles" array yields false instead of throwing.
        /// </summary>
        public bool IsAttachPropertySet() => Action == "attach_property_set" && !string.IsNullOrWhiteSpace(SetName) && (Handles != null && Handles.Length > 0);
        public bool IsDetachPropertySet() => Action == "detach_property_set" && !string.IsNullOrWhiteSpace(SetName) && (Handles != null && Handles.Length > 0);
        public bool IsBulkSetPropertySetValue() => Action == "bulk_set_property_set_value";
        public bool IsPopulatePropertySets() => Action == "populate_property_sets" && !string.IsNullOrWhiteSpace(SetName) && (Handles != null && Handles.Length > 0);
        public bool IsGetEntityData() => Action == "get_entity_data" && !string.IsNullOrWhiteSpace(Handle);
        /// <summary>
        /// For FromJson-built requests Data is never null, so this reduces to the action name and a
        /// non-blank handle.
        /// </summary>
        public bool IsSetEntityData() => Action == "set_entity_data" && !string.IsNullOrWhiteSpace(Handle) && Data != null;
        public bool IsExportParamsReport() => Action == "export_params_report";
        public bool IsReadScene() => Action == "read_scene";
    }
}
