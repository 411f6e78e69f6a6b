/*
 * Holds one request read from the pipe as a single line of JSON. Parse loads the line into a
 * JObject and copies each parameter it knows into a typed property, applying fallback keys and
 * defaults on the way, and keeps the untouched line in RawJson for handlers that need other keys.
 * The Is... properties then test Action, often together with the parameters that action needs, so
 * a caller can route the request by checking them. The flags read only the parsed properties, so
 * they mean something only after Parse has filled the object. Parameters for many different
 * actions share this one flat type, so for any single request most of them stay null or default.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Pipes
{
    /// <summary>A single request received over the pipe.</summary>
    public class PipeRequest
    {
        /// <summary>
        /// Every Is... flag compares Action with == or tests it for null first, so matching is
        /// exact and case-sensitive, and a missing or null "action" makes every flag false.
        /// </summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>
        /// Optional. When present (true/false), overrides the listener's
        /// default regen policy after the command.
        /// </summary>
        [JsonProperty("regen")]
        public bool? Regen { get; set; }

        // ---------- profile-specific params ----------
        [JsonProperty("alignmentNames")]
        public string[] AlignmentNames { get; set; }

        /// <summary>
        /// Parse sets this only when surfaceNames is a JSON array. IsAddSurfacesToProfileView needs
        /// it non-empty together with AlignmentNames.
        /// </summary>
        [JsonProperty("surfaceNames")]
        public string[] SurfaceNames { get; set; }

        /// <summary>
        /// Non-nullable, so Parse cannot tell an absent key from false. Only a JSON true makes it
        /// true.
        /// </summary>
        [JsonProperty("replaceExisting")]
        public bool ReplaceExisting { get; set; }

        // ---------- layout-specific (Stage 1) ----------
        [JsonProperty("layoutName")]
        public string LayoutName { get; set; }

        /// <summary>
        /// IsCloneLayout needs both LayoutName and this name to be non-blank. Parse does not check
        /// that the two differ.
        /// </summary>
        [JsonProperty("cloneToLayoutName")]
        public string CloneToLayoutName { get; set; }

        /// <summary>
        /// Parse fills this from layoutName when sheetName is absent or null. Every flag that needs
        /// SheetName therefore also accepts a request that gives only layoutName.
        /// </summary>
        [JsonProperty("sheetName")]
        public string SheetName { get; set; }   // fallback = layoutName

        // ---------- surface-to-alignment match (Stage B) ----------
        /// <summary>Free-form: {"Surface1": "Align1", ...}. Optional.</summary>
        [JsonProperty("surfaceRelation")]
        public JObject SurfaceRelation { get; set; }

        /// <summary>When true, surfaces are matched to profiles at their
        /// geometric intersections.</summary>
        [JsonProperty("matchAtIntersections")]
        public bool MatchAtIntersections { get; set; }

        // ---------- profile design constraints (Stage C) ----------
        /// <summary>Maximum allowable grade %.</summary>
        [JsonProperty("maxGradePercent")]
        public double? MaxGradePercent { get; set; }

        /// <summary>Minimum allowable grade %.</summary>
        [JsonProperty("minGradePercent")]
        public double? MinGradePercent { get; set; }

        /// <summary>Minimum curve length (m).</summary>
        [JsonProperty("minCurveLength")]
        public double? MinCurveLength { get; set; }

        /// <summary>Target proposed profile name. Defaults to "FG".</summary>
        [JsonProperty("proposedProfileName")]
        public string ProposedProfileName { get; set; }

        // ---------- vertical curves (Stage D) ----------
        [JsonProperty("kCrest")]
        public double? KCrest { get; set; }

        /// <summary>
        /// KCrest and KSag are copied as given, with no range check, and are null when absent. The
        /// vertical-curve flag does not require them.
        /// </summary>
        [JsonProperty("kSag")]
        public double? KSag { get; set; }

        /// <summary>Minimum curve length (m) — same semantics as
        /// minCurveLength above; both keys accepted.</summary>
        [JsonProperty("minCurveLengthM")]
        public double? MinCurveLengthM { get; set; }

        /// <summary>Tangent-break detection threshold (% grade).</summary>
        [JsonProperty("minGradeChangePercent")]
        public double? MinGradeChangePercent { get; set; }

        // ---------- profile edit (Stage E) ----------
        /// <summary>edit: insert_pvi / delete_pvi / change_pvi_elevation / change_pvi_grades</summary>
        [JsonProperty("editAction")]
        public string EditAction { get; set; }

        /// <summary>
        /// Parse fills this from stationAt, or from station when stationAt is absent or null.
        /// Profile edits and corridor lookups read the same value.
        /// </summary>
        [JsonProperty("stationAt")]
        public double? StationAt { get; set; }

        [JsonProperty("elevationAt")]
        public double? ElevationAt { get; set; }

        [JsonProperty("deltaElevation")]
        public double? DeltaElevation { get; set; }

        // ---------- with-profile-view (Stage F) ----------
        [JsonProperty("stationStart")]
        public double? StationStart { get; set; }

        /// <summary>
        /// IsSetProfileViewStationLimits needs both StationStart and StationEnd to have values.
        /// Nothing here checks that the start lies before the end.
        /// </summary>
        [JsonProperty("stationEnd")]
        public double? StationEnd { get; set; }

        /// <summary>
        /// IsDesignProfile needs this to be non-blank. Unlike ProposedProfileName, it has no
        /// default.
        /// </summary>
        [JsonProperty("surfaceName")]
        public string SurfaceName { get; set; }

        // ---------- create_proposed_profile_with_profile_view (Stage G) ----------
        [JsonProperty("minOffsetM")]
        public double? MinOffsetM { get; set; }

        /// <summary>
        /// Parse copies this as given, and nothing here compares it with MinOffsetM. A request may
        /// therefore carry a maximum below the minimum.
        /// </summary>
        [JsonProperty("maxOffsetM")]
        public double? MaxOffsetM { get; set; }

        [JsonProperty("checkIntervalM")]
        public double? CheckIntervalM { get; set; }

        [JsonProperty("targetGradePercent")]
        public double? TargetGradePercent { get; set; }

        [JsonProperty("gradeSegment")]
        public string GradeSegment { get; set; }

        // ---------- set_profile_style ----------
        [JsonProperty("profileName")]
        public string ProfileName { get; set; }

        /// <summary>
        /// The set_profile_view_style, apply_profile_view_band_set, set_profile_style and
        /// set_profile_label_set_style flags all require this to be non-blank.
        /// </summary>
        [JsonProperty("styleName")]
        public string StyleName { get; set; }
        // ---------- set_profile_view_grid ----------
        [JsonProperty("verticalMajorSpacingM")]
        public double? VerticalMajorSpacingM { get; set; }

        [JsonProperty("verticalMinorSpacingM")]
        public double? VerticalMinorSpacingM { get; set; }

        [JsonProperty("horizontalMajorSpacingM")]
        public double? HorizontalMajorSpacingM { get; set; }

        [JsonProperty("horizontalMinorSpacingM")]
        public double? HorizontalMinorSpacingM { get; set; }

        /// <summary>
        /// Kept nullable, and Parse copies it without comparing to true. This lets a handler tell
        /// "not sent" (null) from an explicit false, unlike ReplaceExisting or Overwrite.
        /// </summary>
        [JsonProperty("roundElevationToGrid")]
        public bool? RoundElevationToGrid { get; set; }

        /// <summary>
        /// When true, the profile view style is cloned before the grid
        /// options are applied to it.
        /// </summary>
        [JsonProperty("cloneProfileViewStyle")]
        public bool? CloneProfileViewStyle { get; set; }

        // ---------- assemblies / subassemblies (Stage 4) ----------
        [JsonProperty("assemblyNames")]
        public string[] AssemblyNames { get; set; }

        /// <summary>One of: "list", "rename", "search_replace".</summary>
        [JsonProperty("subassemblyAction")]
        public string SubassemblyAction { get; set; }

        [JsonProperty("searchText")]
        public string SearchText { get; set; }

        [JsonProperty("replaceText")]
        public string ReplaceText { get; set; }

        /// <summary>
        /// Nullable for the same reason as the grid options: Parse keeps null when the key is
        /// absent.
        /// </summary>
        [JsonProperty("renameSubassemblyNames")]
        public bool? RenameSubassemblyNames { get; set; }

        [JsonProperty("renameCodes")]
        public bool? RenameCodes { get; set; }

        // ---------- parameter_updates (bulk) ----------
        [JsonProperty("subassemblyMatch")]
        public string SubassemblyMatch { get; set; }   // substring filter

        /// <summary>
        /// Held as the raw JArray taken from the parsed request. Parse does not check that the
        /// elements have the shape given in the trailing note.
        /// </summary>
        [JsonProperty("parameterUpdates")]
        public JArray ParameterUpdates { get; set; }    // [{code, parameters: {}}]

        // ---------- corridor wizard/stubs (Stage 5) ----------
        [JsonProperty("corridorAction")]
        public string CorridorAction { get; set; }     // "open" or "close_stub"

        [JsonProperty("alignmentName")]
        public string AlignmentName { get; set; }

        /// <summary>
        /// Kept as a raw JArray with no check on its elements. A value that is not an array leaves
        /// this null.
        /// </summary>
        [JsonProperty("targetRules")]
        public JArray TargetRules { get; set; }         // [{type, surface?, ...}]

        /// <summary>
        /// Null unless layerNames is a JSON array. A single string under that key is ignored rather
        /// than treated as one name.
        /// </summary>
        [JsonProperty("layerNames")]
        public string[] LayerNames { get; set; }         // for close_stub filter

        // stationAt already exists for station/offset lookup; reuse for close_stub
        // (defined in profile section above as `StationAt`).

        [JsonProperty("corridorName")]
        public string CorridorName { get; set; }

        [JsonProperty("baselineName")]
        public string BaselineName { get; set; }

        // ---------- multi-region close_stub (Stage 5) ----------
        /// <summary>Corridor region name.</summary>
        [JsonProperty("regionName")]
        public string RegionName { get; set; }

        /// <summary>LINKS-only: multiple region names combined into one Link 3D.</summary>
        [JsonProperty("regionNames")]
        public string[] RegionNames { get; set; }

        /// <summary>0-based region index.</summary>
        [JsonProperty("regionIndex")]
        public int? RegionIndex { get; set; }

        /// <summary>The raw JSON line this request was parsed from.</summary>
        public string RawJson { get; set; }

        // ---------- fieldbook params (Stage 6) ----------
        /// <summary>Point description field used by export_fieldbook.</summary>
        [JsonProperty("groupByField")]
        public string GroupByField { get; set; }

        /// <summary>Groups to export in generate_fieldbook fieldbook mode.</summary>
        [JsonProperty("pointGroupNames")]
        public string[] PointGroupNames { get; set; }

        /// <summary>Point numbers to export in generate_fieldbook fieldbook mode.</summary>
        [JsonProperty("pointNumbers")]
        public int[] PointNumbers { get; set; }

        /// <summary>Alignment used for CL stationing (rotate_point_labels).</summary>
        [JsonProperty("alignmentNameForRotation")]
        public string AlignmentNameForRotation { get; set; }

        /// <summary>Offset tolerance for fieldbook CL detection (m).</summary>
        [JsonProperty("offsetTolerance")]
        public double OffsetTolerance { get; set; }

        // ---------- profile-manage-ops params ----------
        [JsonProperty("newProfileName")]
        public string NewProfileName { get; set; }

        /// <summary>
        /// Like ReplaceExisting, this is true only for a JSON true. An absent key, null or false
        /// all give false.
        /// </summary>
        [JsonProperty("overwrite")]
        public bool Overwrite { get; set; }

        // ---------- ProfileView origin (draw_intersection) ----------
        /// <summary>Optional explicit ProfileView origin X.</summary>
        [JsonProperty("originX")]
        public double? OriginX { get; set; }

        /// <summary>Optional explicit ProfileView origin Y.</summary>
        [JsonProperty("originY")]
        public double? OriginY { get; set; }

        /// <summary>Name of an existing ProfileView to edit/delete PVIs in.</summary>
        [JsonProperty("profileViewName")]
        public string ProfileViewName { get; set; }

        /// <summary>Move a PVI: {pviIndex, newStation, newElevation}.</summary>
        [JsonProperty("movePVI")]
        public JObject MovePvi { get; set; }

        /// <summary>Add a PVI: {station, elevation}.</summary>
        [JsonProperty("addPVI")]
        public JObject AddPvi { get; set; }

        /// <summary>Delete a PVI: {pviIndex}.</summary>
        [JsonProperty("deletePVI")]
        public JObject DeletePvi { get; set; }

        // ---------- Stage 2 profile-label-params ----------
        /// <summary>FitCurve smoothing tolerance in metres (1-50 recommended).</summary>
        [JsonProperty("smoothingTolerance")]
        public double? SmoothingTolerance { get; set; }

        // ---------- Stage 7c: prune disconnected profile lines ----------
        /// <summary>Optional ordered list of [{station,elevation}] points that
        /// DEFINE the actual surveyed terrain section in the view.</summary>
        [JsonProperty("controlPoints")]
        public Newtonsoft.Json.Linq.JArray ControlPoints { get; set; }

        // ---------- Viewport editor (set_viewport_direct) ----------
        [JsonProperty("viewportHandle")]
        public string ViewportHandle { get; set; }

        [JsonProperty("viewType")]
        public string ViewType { get; set; }

        /// <summary>
        /// Kept as text, and Parse does not convert it to a number. Whatever form it takes is left
        /// to the handler.
        /// </summary>
        [JsonProperty("scale")]
        public string Scale { get; set; }

        [JsonProperty("alignHorizontal")]
        public bool? AlignHorizontal { get; set; }

        [JsonProperty("twistDegrees")]
        public double? TwistDegrees { get; set; }

        [JsonProperty("viewHeightModel")]
        public double? ViewHeightModel { get; set; }

        [JsonProperty("viewAnchor")]
        public string ViewAnchor { get; set; }

        /// <summary>
        /// Parse fills this from boxHandle, or from viewBoxHandle when boxHandle is absent or null.
        /// IsZoomViewportToBox needs the result to be non-blank.
        /// </summary>
        [JsonProperty("boxHandle")]
        public string BoxHandle { get; set; }

        [JsonProperty("viewCenterX")]
        public double? ViewCenterX { get; set; }

        [JsonProperty("viewCenterY")]
        public double? ViewCenterY { get; set; }

        [JsonProperty("displayLocked")]
        public bool? DisplayLocked { get; set; }

        [JsonProperty("annotationScale")]
        public string AnnotationScale { get; set; }

        // ---------- Block-attribute editor (Phase 3) ----------
        [JsonProperty("blockHandle")]
        public string BlockHandle { get; set; }

        /// <summary>Source block handle in clone_layout.</summary>
        [JsonProperty("sourceBlockHandle")]
        public string SourceBlockHandle { get; set; }

        [JsonProperty("blockName")]
        public string BlockName { get; set; }

        /// <summary>
        /// Set only when "attributes" is a JSON object. Any other value leaves this null.
        /// </summary>
        [JsonProperty("attributes")]
        public JObject Attributes { get; set; }

        [JsonProperty("rotation")]
        public double? Rotation { get; set; }

        // ---------- Cross-projection ----------
        [JsonProperty("planViewportHandle")]
        public string PlanViewportHandle { get; set; }

        [JsonProperty("profileViewportHandle")]
        public string ProfileViewportHandle { get; set; }

        [JsonProperty("stationInterval")]
        public double? StationInterval { get; set; }

        // ---------- Layout builder (Phase 2) ----------
        [JsonProperty("viewFrameHandle")]
        public string ViewFrameHandle { get; set; }

        [JsonProperty("horizontalScale")]
        public string HorizontalScale { get; set; }

        [JsonProperty("verticalScale")]
        public string VerticalScale { get; set; }

        [JsonProperty("paperWidth")]
        public double? PaperWidth { get; set; }

        [JsonProperty("paperHeight")]
        public double? PaperHeight { get; set; }

        // ---------- Stage H: sheet_manager_v2 ----------
        [JsonProperty("handle")]
        public string Handle { get; set; }

        /// <summary>
        /// Every property-set flag needs this non-blank, except get_property_sets and
        /// bulk_set_property_set_value.
        /// </summary>
        [JsonProperty("setName")]
        public string SetName { get; set; }

        [JsonProperty("paramName")]
        public string ParamName { get; set; }

        /// <summary>
        /// Holds the raw token of any JSON type, and is C# null only when the key is missing. An
        /// explicit "value": null arrives as a null-type token, so a null check alone does not
        /// catch it.
        /// </summary>
        [JsonProperty("value")]
        public Newtonsoft.Json.Linq.JToken Value { get; set; }

        [JsonProperty("surfaceDescription")]
        public string SurfaceDescription { get; set; }

        /// <summary>
        /// MinX, MinY, MaxX and MaxY are each read on their own, so any subset may be null. Nothing
        /// checks that the minimum lies below the maximum.
        /// </summary>
        [JsonProperty("minX")]
        public double? MinX { get; set; }

        [JsonProperty("minY")]
        public double? MinY { get; set; }

        [JsonProperty("maxX")]
        public double? MaxX { get; set; }

        [JsonProperty("maxY")]
        public double? MaxY { get; set; }

        [JsonProperty("layerPattern")]
        public string LayerPattern { get; set; }

        // ---------- Stage H: query_objects ----------
        [JsonProperty("objectType")]
        public string ObjectType { get; set; }

        [JsonProperty("objectName")]
        public string ObjectName { get; set; }

        /// <summary>
        /// Parse fills this from layerFilter, or from layer when layerFilter is absent or null.
        /// </summary>
        [JsonProperty("layerFilter")]
        public string LayerFilter { get; set; }

        /// <summary>
        /// Null when absent. Parse applies no default or upper bound here.
        /// </summary>
        [JsonProperty("maxResults")]
        public int? MaxResults { get; set; }

        // ---------- Stage H: infodrawer entity data ----------
        /// <summary>generic entity payload for set_entity_data (JObject with type, data)</summary>
        [JsonProperty("data")]
        public JObject Data { get; set; }

        /// <summary>string[] of field names for get_entity_data (empty = all schema fields)</summary>
        [JsonProperty("keys")]
        public string[] Keys { get; set; }

        // ---------- Stage H: export_params_report ----------
        [JsonProperty("outputPath")]
        public string OutputPath { get; set; }

        /// <summary>optional string[] of handles to restrict the query</summary>
        [JsonProperty("handles")]
        public string[] Handles { get; set; }

        // ---------- fix_xref_paths / dgn_import (005's XrefPathCommands, DgnImporter) ----------
        [JsonProperty("xrefMappings")]
        public JArray XrefMappings { get; set; }

        /// <summary>
        /// Nullable, so an absent key stays null rather than false.
        /// </summary>
        [JsonProperty("reload")]
        public bool? Reload { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        /// <summary>
        /// Null when absent. Parse supplies no default timeout.
        /// </summary>
        [JsonProperty("timeoutMs")]
        public int? TimeoutMs { get; set; }

        /// <summary>dgn_import's answers to -DGNIMPORT: the DGN model, the mapping setup and the units (the
        /// keys its reply echoes them under).</summary>
        [JsonProperty("model")]
        public string SourceName { get; set; }

        /// <summary>
        /// Parse reads this from the "mapping" key, and TextValue below from "units", matching
        /// their attributes rather than their property names.
        /// </summary>
        [JsonProperty("mapping")]
        public string TargetName { get; set; }

        [JsonProperty("units")]
        public string TextValue { get; set; }

        /// <summary>true for find_objects</summary>
        public bool IsFindObjects => Action == "find_objects";

        /// <summary>true when the action reads parameters of a known object</summary>
        public bool IsGetObjectParameters =>
            Action == "get_object_parameters" && !string.IsNullOrWhiteSpace(Handle);

        /// <summary>true when the action sets one named parameter</summary>
        public bool IsSetObjectParameter =>
            Action == "set_object_parameter" && !string.IsNullOrWhiteSpace(Handle) && !string.IsNullOrWhiteSpace(ParamName);

        // ---------- get_c3d_active_selection: live document query ----------
        public bool IsGetActiveSelection =>
            Action == "get_c3d_active_selection";

        // ---------- Stage 3: PropertySetDefinition tools ----------
        public bool IsGetPropertySets =>
            Action == "get_property_sets" && !string.IsNullOrWhiteSpace(Handle);

        /// <summary>
        /// All three of Handle, SetName and ParamName must be non-blank. If any one is missing, the
        /// flag is false.
        /// </summary>
        public bool IsSetPropertySetValue =>
            Action == "set_property_set_value" && !string.IsNullOrWhiteSpace(Handle) && !string.IsNullOrWhiteSpace(SetName) && !string.IsNullOrWhiteSpace(ParamName);

        public bool IsCreatePropertySetDefinition =>
            Action == "create_property_set_definition" && !string.IsNullOrWhiteSpace(SetName);

        /// <summary>
        /// Handles holds only the plain values Parse kept from the array. For example, ["1A2",
        /// {"option":1}] gives ["1A2"], while a list of objects alone gives an empty array, and
        /// then this flag is false.
        /// </summary>
        public bool IsAttachPropertySet =>
            Action == "attach_property_set" && !string.IsNullOrWhiteSpace(SetName) && Handles != null && Handles.Length > 0;

        /// <summary>
        /// Needs the same inputs as attach_property_set: a set name and at least one plain handle.
        /// </summary>
        public bool IsDetachPropertySet =>
            Action == "detach_property_set" && !string.IsNullOrWhiteSpace(SetName) && Handles != null && Handles.Length > 0;

        // ---------- Stage 3 v2: populate_property_sets + bulk_set ----------
        public bool IsBulkSetPropertySetValue =>
            Action == "bulk_set_property_set_value";

        /// <summary>
        /// populate_property_sets needs the same set name and non-empty Handles as attach and
        /// detach.
        /// </summary>
        public bool IsPopulatePropertySets =>
            Action == "populate_property_sets" && !string.IsNullOrWhiteSpace(SetName) && Handles != null && Handles.Length > 0;

        public bool IsGetEntityData =>
            Action == "get_entity_data" && !string.IsNullOrWhiteSpace(Handle);

        /// <summary>
        /// After Parse, Data is never null, because it falls back to the whole request object when
        /// "data" is not a JSON object. For a parsed request this flag therefore depends only on
        /// Action and Handle.
        /// </summary>
        public bool IsSetEntityData =>
            Action == "set_entity_data" && !string.IsNullOrWhiteSpace(Handle) && Data != null;

        public bool IsExportParamsReport =>
            Action == "export_params_report";

        /// <summary>
        /// Checks only the action name. A read_scene request carries no required parameters.
        /// </summary>
        public bool IsReadScene =>
            Action == "read_scene";

        // ---------- parse ----------
        /// <summary>
        /// Parse the JSON line into a PipeRequest.
        /// </summary>
        public static PipeRequest Parse(string json)
        {
            // RawJson is set before anything else, so it holds the exact input line, including
            // keys Parse never copies.
            var req = new PipeRequest { RawJson = json };
            // Throws on malformed JSON or when the top-level value is not an object. The exception
            // reaches the caller, and no request is returned.
            JObject jo = JObject.Parse(json);
            // A missing key or a JSON null gives a null Action, which makes every flag false.
            req.Action = (string)jo["action"];

            // generic extra lists
            var al = jo["alignmentNames"] as JArray;
            // The `as JArray` test leaves AlignmentNames null for anything that is not an array.
            // For example, "alignmentNames": "A1" is not read as one name.
            if (al != null) req.AlignmentNames = al.ToObject<string[]>();

            var sn = jo["surfaceNames"] as JArray;
            // Same rule as alignmentNames. Elements are converted to strings by ToObject.
            if (sn != null) req.SurfaceNames = sn.ToObject<string[]>();

            // (bool?) of a missing key is null, and null == true is false. So only an explicit
            // JSON true sets the flag.
            req.ReplaceExisting = (bool?)(jo["replaceExisting"]) == true;

            // layout fields (lowercase per protocol)
            req.LayoutName        = (string)jo["layoutName"];
            req.CloneToLayoutName = (string)jo["cloneToLayoutName"];
            // The ?? replaces only null. {"layoutName":"C-101"} gives SheetName "C-101", but
            // "sheetName":"" stays empty and then fails every IsNullOrWhiteSpace check.
            req.SheetName         = (string)jo["sheetName"] ?? req.LayoutName;   // fallback
            // A value that is not a JSON object, such as an array, leaves SurfaceRelation null
            // without an error.
            req.SurfaceRelation   = jo["surfaceRelation"] as JObject;
            req.MatchAtIntersections = (bool?)(jo["matchAtIntersections"]) == true;

            // ---------- profile design constraints ----------
            req.MaxGradePercent    = (double?)(jo["maxGradePercent"]);
            // Nullable numeric casts give null for a missing key or JSON null. A numeric string
            // such as "3.5" converts, but a non-numeric string throws and aborts Parse.
            req.MinGradePercent    = (double?)(jo["minGradePercent"]);
            req.MinCurveLength     = (double?)(jo["minCurveLength"]);
            // The default applies only when the key is absent or null. An explicit empty string is
            // kept, and it then fails IsDesignProfile.
            req.ProposedProfileName = (string)(jo["proposedProfileName"]) ?? "FG";
            // ---------- vertical curves ----------
            req.KCrest          = (double?)(jo["kCrest"]);
            req.KSag            = (double?)(jo["kSag"]);
            // Kept apart from MinCurveLength. Parse does not merge the two, so a handler that
            // accepts both keys must check each.
            req.MinCurveLengthM = (double?)(jo["minCurveLengthM"]);
            req.MinGradeChangePercent = (double?)(jo["minGradeChangePercent"]);
            req.EditAction      = (string)(jo["editAction"]);
            req.StationAt       = (double?)(jo["stationAt"]);
            req.ElevationAt     = (double?)(jo["elevationAt"]);
            req.DeltaElevation  = (double?)(jo["deltaElevation"]);
            req.StationStart    = (double?)(jo["stationStart"]);
            req.StationEnd      = (double?)(jo["stationEnd"]);
            req.SurfaceName     = (string)(jo["surfaceName"]);
            // Falls back to the minClearance key. {"minClearance":0.6} gives 0.6, and when both
            // keys are present, minOffsetM wins.
            req.MinOffsetM      = (double?)(jo["minOffsetM"]) ?? (double?)(jo["minClearance"]);
            req.MaxOffsetM      = (double?)(jo["maxOffsetM"]);
            req.CheckIntervalM  = (double?)(jo["checkIntervalM"]);
            req.TargetGradePercent = (double?)(jo["targetGradePercent"]);
            req.GradeSegment    = (string)(jo["gradeSegment"]);
            req.ProfileName     = (string)(jo["profileName"]);
            req.StyleName       = (string)(jo["styleName"]);
            req.VerticalMajorSpacingM   = (double?)(jo["verticalMajorSpacingM"]);
            req.VerticalMinorSpacingM   = (double?)(jo["verticalMinorSpacingM"]);
            req.HorizontalMajorSpacingM = (double?)(jo["horizontalMajorSpacingM"]);
            req.HorizontalMinorSpacingM = (double?)(jo["horizontalMinorSpacingM"]);
            // These nullable bools are copied without comparing to true, so an absent key stays
            // null.
            req.RoundElevationToGrid    = (bool?)(jo["roundElevationToGrid"]);
            req.CloneProfileViewStyle   = (bool?)(jo["cloneProfileViewStyle"]);

            // ---------- assemblies / subassemblies (stage 4) ----------
            var an = jo["assemblyNames"] as JArray;
            // Set only when assemblyNames is an array. Otherwise AssemblyNames stays null.
            if (an != null) req.AssemblyNames = an.ToObject<string[]>();

            req.SubassemblyAction    = (string)(jo["subassemblyAction"]);
            req.SearchText           = (string)(jo["searchText"]);
            req.ReplaceText          = (string)(jo["replaceText"]);
            req.RenameSubassemblyNames = (bool?)(jo["renameSubassemblyNames"]);
            req.RenameCodes          = (bool?)(jo["renameCodes"]);
            req.SubassemblyMatch     = (string)(jo["subassemblyMatch"]);
            // Takes the array token from the parsed object itself, not a copy.
            req.ParameterUpdates = jo["parameterUpdates"] as JArray;

            // ---------- corridor wizard/stubs ----------
            req.CorridorAction    = (string)(jo["corridorAction"]);
            req.AlignmentName     = (string)(jo["alignmentName"]);
            req.TargetRules       = jo["targetRules"] as JArray;
            // The ?. gives null when layerNames is missing or not an array, instead of throwing.
            req.LayerNames        = (jo["layerNames"] as JArray)?.ToObject<string[]>();
            // Runs after the earlier StationAt assignment, so it sets the final value. This is
            // stationAt, or station when stationAt is absent or null.
            req.StationAt         = (double?)(jo["stationAt"]) ?? (double?)(jo["station"]);
            req.CorridorName      = (string)(jo["corridorName"]);
            req.BaselineName      = (string)(jo["baselineName"]);
            req.RegionName        = (string)(jo["regionName"]);
            var rn = jo["regionNames"] as JArray;
            if (rn != null) req.RegionNames = rn.ToObject<string[]>();
            // Null when absent. Nothing checks the index against the corridor's region count.
            req.RegionIndex       = (int?)(jo["regionIndex"]);

            // ---------- fieldbook params ----------
            req.GroupByField      = (string)(jo["groupByField"]) ?? "rawDescription";
            // Null when pointGroupNames is missing or not an array, and the same holds for
            // pointNumbers below.
            req.PointGroupNames   = (jo["pointGroupNames"] as JArray)?.ToObject<string[]>();
            req.PointNumbers      = (jo["pointNumbers"]    as JArray)?.ToObject<int[]>();
            // Reads the "alignmentName" key, the same one AlignmentName reads, so the two
            // properties always hold the same value after Parse. The key named in this property's
            // attribute is not read here.
            req.AlignmentNameForRotation = (string)(jo["alignmentName"]);
            // Like GroupByField just above, which defaults to rawDescription, this default of 50.0
            // replaces only a missing or null value. An explicit 0 is kept.
            req.OffsetTolerance   = (double?)(jo["offsetTolerance"]) ?? 50.0;
            // ---------- profile-manage-ops params ----------
            req.NewProfileName  = (string)(jo["newProfileName"]);
            // An absent key gives false, as for ReplaceExisting.
            req.Overwrite       = (bool?)(jo["overwrite"]) == true;

            // ---------- draw_intersection ProfileView origin ----------
            req.OriginX = (double?)(jo["originX"]);
            req.OriginY = (double?)(jo["originY"]);

            // ---------- edit_profile PVI params ----------
            req.ProfileViewName = (string)(jo["profileViewName"]);
            // Each PVI object is null unless its key holds a JSON object. IsEditProfile accepts
            // any one of the three in place of an editAction string, and takes either
            // alignmentName or alignmentNames.
            req.MovePvi = jo["movePVI"] as JObject;
            req.AddPvi = jo["addPVI"] as JObject;
            req.DeletePvi = jo["deletePVI"] as JObject;

            // ---------- Block-attribute editor ----------
            req.BlockHandle = (string)(jo["blockHandle"]);
            req.BlockName = (string)(jo["blockName"]);
            // Any value that is not a JSON object leaves Attributes null.
            req.Attributes = jo["attributes"] as JObject;
            req.Rotation = (double?)(jo["rotation"]);
            req.SourceBlockHandle = (string)(jo["sourceBlockHandle"]);

            // ---------- Stage 2 profile-label-params smoothingTolerance ----------
            req.SmoothingTolerance = (double?)(jo["smoothingTolerance"]);
            // ---------- Stage 7c: controlPoints ----------
            req.ControlPoints = jo["controlPoints"] as JArray;

            // ---------- Viewport editor ----------
            req.ViewportHandle      = (string)(jo["viewportHandle"]);
            req.ViewType            = (string)(jo["viewType"]);
            req.Scale               = (string)(jo["scale"]);
            req.AlignHorizontal     = (bool?)(jo["alignHorizontal"]);
            req.TwistDegrees        = (double?)(jo["twistDegrees"]);
            // Falls back to viewHeight. IsSetViewportDirect needs this value together with both
            // centre coordinates.
            req.ViewHeightModel     = (double?)(jo["viewHeightModel"]) ?? (double?)(jo["viewHeight"]);
            req.ViewAnchor          = (string)(jo["viewAnchor"]);
            // Falls back to viewBoxHandle. An explicit empty boxHandle is kept, because ??
            // replaces only null.
            req.BoxHandle           = (string)(jo["boxHandle"]) ?? (string)(jo["viewBoxHandle"]);
            req.ViewCenterX         = (double?)(jo["viewCenterX"]);
            req.ViewCenterY         = (double?)(jo["viewCenterY"]);
            req.DisplayLocked       = (bool?)(jo["displayLocked"]);
            req.AnnotationScale     = (string)(jo["annotationScale"]);

            // ---------- Cross-projection ----------
            req.PlanViewportHandle    = (string)(jo["planViewportHandle"]);
            req.ProfileViewportHandle = (string)(jo["profileViewportHandle"]);
            req.StationInterval       = (double?)(jo["stationInterval"]);

            // ---------- Layout builder (Phase 2) ----------
            req.ViewFrameHandle = (string)(jo["viewFrameHandle"]);
            req.HorizontalScale = (string)(jo["horizontalScale"]);
            req.VerticalScale   = (string)(jo["verticalScale"]);
            req.PaperWidth      = (double?)(jo["paperWidth"]);
            req.PaperHeight     = (double?)(jo["paperHeight"]);

            // ---------- Stage H ----------
            req.Handle    = (string)(jo["handle"]);
            req.SetName   = (string)(jo["setName"]);
            req.ParamName = (string)(jo["paramName"]);
            // Keeps the token as is, so a number, string, object or array all reach the handler
            // unchanged.
            req.Value     = jo["value"];

            // ---------- Stage H: query_objects ----------
            req.ObjectType   = (string)(jo["objectType"]);
            req.ObjectName   = (string)(jo["objectName"]);
            // Falls back to the shorter "layer" key when layerFilter is absent or null.
            req.LayerFilter  = (string)(jo["layerFilter"]) ?? (string)(jo["layer"]);
            req.MaxResults   = (int?)(jo["maxResults"]);

            // ---------- Stage H: entity data ----------
            req.Data     = jo["data"] as JObject ?? jo;
            // Null when keys is missing or not an array. Parse does not turn that into an empty
            // array.
            req.Keys     = (jo["keys"] as JArray)?.ToObject<string[]>();

            // ---------- Stage H: export_params_report ----------
            req.OutputPath = (string)(jo["outputPath"]);
            // clear_mitigation_options sends option objects under this key (its own parser reads
            // them); only plain values are handles here.
            req.Handles    = (jo["handles"] as JArray)?.OfType<JValue>().Select(v => (string)v).ToArray();

            // ---------- Stage H: sheet_manager_v2 ----------
            req.SurfaceDescription = (string)(jo["surfaceDescription"]);
            // The bounds below are read with nullable casts, so each one is null when its key is
            // absent.
            req.MinX = (double?)(jo["minX"]);
            req.MinY = (double?)(jo["minY"]);
            req.MaxX = (double?)(jo["maxX"]);
            req.MaxY = (double?)(jo["maxY"]);
            req.LayerPattern = (string)(jo["layerPattern"]);

            req.XrefMappings = jo["xrefMappings"] as JArray;
            // Nullable, so an absent reload stays null for the handler to treat as it chooses.
            req.Reload = (bool?)jo["reload"];
            req.FilePath = (string)jo["filePath"];
            req.TimeoutMs = (int?)jo["timeoutMs"];
            // SourceName, TargetName and TextValue come from the model, mapping and units keys.
            req.SourceName = (string)jo["model"];
            req.TargetName = (string)jo["mapping"];
            req.TextValue = (string)jo["units"];
            // Null when absent, which leaves the listener's default regen policy in force.
            req.Regen = (bool?)jo["regen"];

            // Keys not read above are never copied; they are still available through RawJson.
            return req;
        }

        /// <summary>True for a no-op heartbeat.</summary>
        public bool IsPing => Action == "ping";

        /// <summary>True when the action enumerates alignments in the active document.</summary>
        public bool IsListAlignments => Action == "list_alignments";

        /// <summary>True when the action creates Profile objects on one or more alignments.</summary>
        public bool IsCreateProfiles =>
            Action == "create_profiles" && AlignmentNames != null && AlignmentNames.Length > 0;

        /// <summary>True for the surface listing read-only action.</summary>
        public bool IsListSurfaces => Action == "list_surfaces";

        /// <summary>True for the surface→profile add action.</summary>
        public bool IsAddSurfacesToProfileView =>
            Action == "add_surfaces_to_profile_view"
            && AlignmentNames != null && AlignmentNames.Length > 0
            && SurfaceNames != null && SurfaceNames.Length > 0;

        /// <summary>
        /// Accepts only the alignmentNames array. A request that gives just alignmentName makes
        /// this false, unlike edit, delete and create_profile_view.
        /// </summary>
        public bool IsCreateProposedProfile =>
            Action == "create_proposed_profile" && AlignmentNames != null && AlignmentNames.Length > 0;

        /// <summary>
        /// No parameter is required. Only the action name is checked.
        /// </summary>
        public bool IsFixProfileViewElevationRange =>
            Action == "fix_profile_view_elevation_range";

        public bool IsListProfileStyles    => Action == "list_profile_styles";

        // set_profile_view_style — binds a style onto the alignment's ProfileView.
        public bool IsSetProfileViewStyle =>
            Action == "set_profile_view_style"
            && AlignmentNames != null && AlignmentNames.Length > 0
            && !string.IsNullOrWhiteSpace(StyleName);

        /// <summary>
        /// Needs the same inputs as set_profile_view_style: at least one alignment name and a
        /// non-blank StyleName.
        /// </summary>
        public bool IsApplyProfileViewBandSet =>
            Action == "apply_profile_view_band_set"
            && AlignmentNames != null && AlignmentNames.Length > 0
            && !string.IsNullOrWhiteSpace(StyleName);

        /// <summary>
        /// Both limits must be present. Values of 0 count, since only HasValue is tested.
        /// </summary>
        public bool IsSetProfileViewStationLimits =>
            Action == "set_profile_view_station_limits"
            && AlignmentNames != null && AlignmentNames.Length > 0
            && StationStart.HasValue && StationEnd.HasValue;

        /// <summary>
        /// Only alignments are required. Every spacing and grid option may be null here.
        /// </summary>
        public bool IsSetProfileViewGrid =>
            Action == "set_profile_view_grid"
            && AlignmentNames != null && AlignmentNames.Length > 0;

        /// <summary>
        /// Only alignments are required. K values and the minimum length may all be null at this
        /// point.
        /// </summary>
        public bool IsAddVerticalCurves =>
            Action == "add_vertical_curves"
            && AlignmentNames != null && AlignmentNames.Length > 0;

        // ---------- Stage E/F/G routing flags ----------
        public bool IsEditProfile =>
            Action == "edit_profile" &&
            (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0)) &&
            (!string.IsNullOrEmpty(EditAction) ||
             MovePvi != null || AddPvi != null || DeletePvi != null);

        /// <summary>
        /// Needs the alignmentNames array, plus a non-blank ProfileName and StyleName.
        /// </summary>
        public bool IsSetProfileStyle =>
            Action == "set_profile_style" &&
            AlignmentNames != null && AlignmentNames.Length > 0 &&
            !string.IsNullOrWhiteSpace(ProfileName) &&
            !string.IsNullOrWhiteSpace(StyleName);

        /// <summary>
        /// Needs the same inputs as set_profile_style: alignments, profile name and style name.
        /// </summary>
        public bool IsSetProfileLabelSetStyle =>
            Action == "set_profile_label_set_style" &&
            AlignmentNames != null && AlignmentNames.Length > 0 &&
            !string.IsNullOrWhiteSpace(ProfileName) &&
            !string.IsNullOrWhiteSpace(StyleName);

        public bool IsConsolidateProfiles =>
            Action == "consolidate_profiles" &&
            AlignmentNames != null && AlignmentNames.Length > 0;

        /// <summary>
        /// Any non-blank SubassemblyAction passes. The value is not compared with list, rename or
        /// search_replace here.
        /// </summary>
        public bool IsManageSubassemblies =>
            Action == "manage_subassemblies" &&
            !string.IsNullOrWhiteSpace(SubassemblyAction);

        /// <summary>
        /// Any non-blank CorridorAction passes, including values other than open or close_stub.
        /// </summary>
        public bool IsCorridorWizard =>
            Action == "corridor_wizard" &&
            !string.IsNullOrWhiteSpace(CorridorAction);

        public bool IsListProfiles =>
            Action == "list_profiles";

        public bool IsCheckProfileTieIns =>
            Action == "check_profile_tieins";

        public bool IsCreatePointGroups =>
            Action == "create_point_groups";

        public bool IsRotatePointLabels =>
            Action == "rotate_point_labels";

        /// <summary>
        /// Takes either the single alignmentName or a non-empty alignmentNames, plus a profile
        /// name.
        /// </summary>
        public bool IsDeleteProfile =>
            Action == "delete_profile" &&
            (!string.IsNullOrWhiteSpace(AlignmentName) ||
             (AlignmentNames != null && AlignmentNames.Length > 0)) &&
            !string.IsNullOrWhiteSpace(ProfileName);

        /// <summary>
        /// Both the source and new profile names must be non-blank. NewProfileName has no default.
        /// </summary>
        public bool IsCopyProfile =>
            Action == "copy_profile" &&
            AlignmentNames != null && AlignmentNames.Length > 0 &&
            !string.IsNullOrWhiteSpace(ProfileName) &&
            !string.IsNullOrWhiteSpace(NewProfileName);

        /// <summary>
        /// Because Parse defaults ProposedProfileName to "FG", this usually turns only on
        /// alignmentNames and surfaceName. An explicit blank proposedProfileName makes it false.
        /// </summary>
        public bool IsDesignProfile =>
            Action == "design_profile" &&
            AlignmentNames != null && AlignmentNames.Length > 0 &&
            !string.IsNullOrWhiteSpace(ProposedProfileName) &&
            !string.IsNullOrWhiteSpace(SurfaceName);

        // ---------- Phase 2/3 routing ----------
        public bool IsCloneLayout =>
            Action == "clone_layout" &&
            !string.IsNullOrWhiteSpace(LayoutName) &&
            !string.IsNullOrWhiteSpace(CloneToLayoutName);

        /// <summary>
        /// SheetName may come from layoutName. Either a block handle or a block name is enough.
        /// </summary>
        public bool IsUpdateBlockAttributes =>
            Action == "update_block_attributes" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            (!string.IsNullOrWhiteSpace(BlockHandle) || !string.IsNullOrWhiteSpace(BlockName));

        /// <summary>
        /// Needs the single AlignmentName. A request with only alignmentNames does not match.
        /// </summary>
        public bool IsSetViewportView =>
            Action == "set_viewport_view" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            !string.IsNullOrWhiteSpace(ViewportHandle) &&
            !string.IsNullOrWhiteSpace(AlignmentName);

        /// <summary>
        /// BoxHandle may have come from the viewBoxHandle key.
        /// </summary>
        public bool IsZoomViewportToBox =>
            Action == "zoom_viewport_to_box" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            !string.IsNullOrWhiteSpace(ViewportHandle) &&
            !string.IsNullOrWhiteSpace(BoxHandle);

        // 4/5: Direct viewport setter — no alignment needed, just CenterPoint + Height.
        public bool IsSetViewportDirect =>
            Action == "set_viewport_direct" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            !string.IsNullOrWhiteSpace(ViewportHandle) &&
            ViewCenterX.HasValue && ViewCenterY.HasValue && ViewHeightModel.HasValue;

        /// <summary>
        /// Only the sheet and plan viewport are required. ProfileViewportHandle and StationInterval
        /// may be null.
        /// </summary>
        public bool IsAnnotatePpSheet =>
            Action == "annotate_pp_sheet" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            !string.IsNullOrWhiteSpace(PlanViewportHandle);

        public bool IsReadViewFrames =>
            Action == "read_view_frames";

        /// <summary>
        /// Needs a sheet name, which may come from layoutName, and a view frame handle.
        /// </summary>
        public bool IsCreatePPLayout =>
            Action == "create_pp_layout" &&
            !string.IsNullOrWhiteSpace(SheetName) &&
            !string.IsNullOrWhiteSpace(ViewFrameHandle);

        /// <summary>True for the debug analyze_drawing action.</summary>
        public bool IsAnalyzeDrawing =>
            Action == "analyze_drawing";

        /// <summary>
        /// Either the single alignment name or a non-empty list is enough.
        /// </summary>
        public bool IsCreateProfileView =>
            Action == "create_profile_view" &&
            (!string.IsNullOrWhiteSpace(AlignmentName) ||
             (AlignmentNames != null && AlignmentNames.Length > 0));

        /// <summary>
        /// Accepts either alignment form, like create_profile_view, but also needs ProfileName.
        /// </summary>
        public bool IsFixProfileElevationRange =>
            Action == "fix_profile_elevation_range" &&
            (!string.IsNullOrWhiteSpace(AlignmentName) || (AlignmentNames != null && AlignmentNames.Length > 0)) &&
            !string.IsNullOrWhiteSpace(ProfileName);

        public bool IsDrawRoadLayout => Action == "draw_road_layout";

        public bool IsDrawIntersection => Action == "draw_intersection";

        public bool IsDrawDetailedTIntersection => Action == "draw_detailed_t_intersection";

        /// <summary>
        /// Two action names lead to the same flag.
        /// </summary>
        public bool IsDrawCurbRamps => Action == "draw_curb_ramps" || Action == "draw_ped_ramps";

        /// <summary>
        /// Four action names, from scene building to resolution, share one flag.
        /// </summary>
        public bool IsJunctionScene =>
            Action == "junction_scene" || Action == "junction_mutate"
            || Action == "junction_resolve" || Action == "get_junction_scene";

        /// <summary>
        /// No parameter is checked. The grouped flags below also check only Action: they test it
        /// for null first, and IsSurfaceAction matches any name that starts with get_surface,
        /// get_surfaces included.
        /// </summary>
        public bool IsDrawDriveway => Action == "draw_driveway";

        // ---------- TIN Surface / Alignment actions ----------
        /// <summary>True when action creates/modifies TIN surfaces.</summary>
        public bool IsSurfaceAction =>
            Action != null && (
                Action.StartsWith("get_surface") ||
                Action == "create_tin_surface" ||
                Action == "add_surface_breaklines" ||
                Action == "compute_volume_between_surfaces");

        /// <summary>True when action creates/queries alignments.</summary>
        public bool IsAlignmentAction =>
            Action != null && (
                Action == "create_alignment_from_polyline" ||
                Action == "get_station_offset" ||
                Action == "get_point_at_station");

        /// <summary>True when action involves COGO points (create/list/project).</summary>
        public bool IsCogoAction =>
            Action != null && (
                Action == "create_cogo_point" ||
                Action == "list_cogo_points" ||
                Action == "project_cogo_to_profile" ||
                Action == "create_point_group" ||
                Action == "get_point_group" ||
                Action == "list_point_groups");

        /// <summary>True when action involves feature lines.</summary>
        public bool IsFeatureLineAction =>
            Action != null && (
                Action == "list_feature_lines" ||
                Action == "create_feature_line" ||
                Action == "create_feature_line_from_polyline" ||
                Action == "set_feature_line_elevations");
    }
}
