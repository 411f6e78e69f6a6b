/*
 * Turns one JSON request string into one call on a road-design or drafting service and always
 * returns a JSON string. Handle parses the text and reads the action name. It then times the
 * dispatch, passes any call slower than 2000 ms to HangLogger, and turns every exception into a
 * failure result. DispatchAction is a single switch on the action name. Cases that need a field
 * fail fast, naming the action, when the field is absent; optional fields get inline defaults, and
 * each service result is wrapped with JsonHelpers.Ok. The service objects are fields built once
 * with the router and reused by every request, while a few cases use static helpers or reflection
 * instead.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using JalraRel.ORD.Automation.Services;

namespace JalraRel.ORD.Automation
{
    /// <summary>
    /// Routes one JSON request to one service call and always answers with a JSON string. Each
    /// service is created once with the router, so whatever state a service keeps lasts across
    /// every request this router handles.
    /// </summary>
    public sealed class AutomationRequestRouter
    {
        /// <summary>
        /// Field initializers run in declaration order when the router is constructed, so an
        /// exception thrown while creating any of these services makes constructing the router
        /// fail. This field serves list_alignments and the alignment lookup in debug_profile_type.
        /// </summary>
        private readonly AlignmentQuery            _alignments     = new AlignmentQuery();
        /// <summary>
        /// Only create_alignment_from_polyline uses this creator, and only after every point has
        /// been checked.
        /// </summary>
        private readonly AlignmentCreator          _alignmentCreator = new AlignmentCreator();
        /// <summary>
        /// Backs get_alignment_info, get_alignment_geometry, check_alignment_tangency,
        /// rename_alignment and set_stationing.
        /// </summary>
        private readonly AlignmentInfoQuery        _alignmentInfo  = new AlignmentInfoQuery();
        /// <summary>
        /// Used only by list_terrains.
        /// </summary>
        private readonly TerrainQuery              _terrains       = new TerrainQuery();
        /// <summary>
        /// Used only by get_terrain_elevation, which takes the terrain name first and the
        /// coordinates after.
        /// </summary>
        private readonly TerrainElevationQuery     _terrainElev    = new TerrainElevationQuery();
        /// <summary>
        /// Holds the profile actions that create, edit, delete, sample or list profiles, plus
        /// debug_profile_elements. VPI, grade and cut/fill reads go to _profileQuery instead.
        /// </summary>
        private readonly ProfileEditor             _profiles       = new ProfileEditor();
        /// <summary>
        /// Serves get_profile_vpis, get_profile_grades, get_cut_fill_depth and get_cut_fill_ranges,
        /// each of which falls back to the "FG" profile name.
        /// </summary>
        private readonly ProfileQuery              _profileQuery   = new ProfileQuery();
        /// <summary>
        /// Covers most corridor actions: listing, info, targets, templates, regions, creation,
        /// rebuild, baseline, point controls, references and target audits.
        /// </summary>
        private readonly CorridorModeling          _corridors      = new CorridorModeling();
        /// <summary>
        /// Serves the four drainage listing actions and the two placement actions for nodes and
        /// conduits.
        /// </summary>
        private readonly DrainageModeling          _drainage       = new DrainageModeling();
        /// <summary>
        /// Serves surfaces, edge cut/fill, volumes, cross-section queries and stations, and
        /// end-condition exceptions. It also supplies FindCorridorPublic for debug_corridor_type.
        /// </summary>
        private readonly ProductionModeling        _production     = new ProductionModeling();
        /// <summary>
        /// Serves list_superelevation, compute_superelevation_at_station and list_cant.
        /// </summary>
        private readonly SuperelevationModeling    _superelevation = new SuperelevationModeling();
        /// <summary>
        /// Serves the annotation definition and group listings and get_drawing_production_guidance.
        /// </summary>
        private readonly AnnotationModeling        _annotations    = new AnnotationModeling();
        /// <summary>
        /// Used only by list_geometric_models.
        /// </summary>
        private readonly ReferenceModelQuery       _references     = new ReferenceModelQuery();
        /// <summary>
        /// Used only by get_session.
        /// </summary>
        private readonly SessionInfoQuery          _sessionInfo    = new SessionInfoQuery();
        /// <summary>
        /// Serves list_levels, set_active_level and create_level.
        /// </summary>
        private readonly DraftLevelModeling        _draftLevels    = new DraftLevelModeling();
        /// <summary>
        /// Serves scan_elements, read_scene, select_elements and get_element_info; the first three
        /// differ in their maxResults defaults.
        /// </summary>
        private readonly DraftElementQuery         _draftQuery     = new DraftElementQuery();
        /// <summary>
        /// Serves draw_line, draw_polyline, draw_circle and add_text.
        /// </summary>
        private readonly DraftDrawModeling         _draftDraw      = new DraftDrawModeling();
        /// <summary>
        /// Serves set_element_level, set_elements_level, erase_elements and move_elements.
        /// </summary>
        private readonly DraftModifyModeling       _draftModify    = new DraftModifyModeling();
        /// <summary>
        /// Serves scan_alignment_section, infer_template_match, draw_alignment_offsets and
        /// draw_typical_section.
        /// </summary>
        private readonly RoadLayoutModeling        _roadLayout     = new RoadLayoutModeling();
        /// <summary>
        /// Serves check_alignment_offset_vs_survey, list_reference_levels and scan_survey_features.
        /// </summary>
        private readonly SurveyProximityQuery      _surveyProximity = new SurveyProximityQuery();
        /// <summary>
        /// Used only by analyze_corridor_network.
        /// </summary>
        private readonly CorridorNetworkAnalysis   _corridorNetwork = new CorridorNetworkAnalysis();

        /// <summary>
        /// Entry point for one request. It never throws: bad JSON, a missing action and any
        /// exception raised while dispatching all come back as a Fail result carrying the exception
        /// message.
        /// </summary>
        public string Handle(string requestJson)
        {
            // The outer try covers parsing, the action check, the dispatch and the timing block,
            // so nothing thrown inside any of them reaches the caller.
            try
            {
                // JObject.Parse throws on malformed JSON and also when the top-level value is not
                // an object, for example an array. Both cases end up in the catch below as a
                // failure result.
                var req = JObject.Parse(requestJson);
                // A null or whitespace result is treated as missing just below, so an action of "
                // " is rejected in the same way as an absent field.
                var action = JsonHelpers.GetString(req, "action");
                // This check runs before the stopwatch starts, so a request without an action is
                // never timed or logged.
                if (string.IsNullOrWhiteSpace(action))
                    return JsonHelpers.Fail("Missing 'action' field");

                // Timing starts only after parsing and the action check, so the elapsed value
                // covers the dispatch alone and not the JSON parse.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The timing sits in a finally block so that a slow request is logged even when
                // the service throws. The exception then continues to the outer catch and becomes
                // the failure result.
                try
                {
                    // The return value is computed before the finally block runs, so the measured
                    // time includes all of the service work for this action.
                    return DispatchAction(action, req, requestJson);
                }
                finally
                {
                    // Stopping first keeps the logging call out of the measured time, and the
                    // elapsed value read twice below is the same fixed number.
                    sw.Stop();
                    // The limit is strict: a call taking exactly 2000 ms is not logged, and one
                    // taking 2001 ms is.
                    if (sw.ElapsedMilliseconds > 2000)
                    {
                        // GetTotalMemory(false) reads the managed heap size without forcing a
                        // collection, so logging a slow call does not itself start a garbage
                        // collection. For example, an action that takes 2500 ms is logged with its
                        // name and 2500. An exception thrown here would replace the dispatch
                        // result and reach the outer catch as a failure.
                        JalraRel.ORD.Automation.Services.HangLogger.LogHang(
                            action, sw.ElapsedMilliseconds,
                            System.GC.GetTotalMemory(false), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is returned, not the stack trace, and the action name is not
                // attached to this failure.
                return JsonHelpers.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Maps each action name to its parameter checks and one service call. Required parameters
        /// are checked here and fail fast with the action name attached. Optional ones fall back to
        /// the defaults written inline. Any exception a service throws goes up to Handle.
        /// </summary>
        private string DispatchAction(string action, JObject req, string requestJson)
        {
            // A C# string switch compares ordinally and case-sensitively, so "Get_Version", or a
            // name with a trailing space, falls through to default.
            switch (action)
            {
                // Reads no request fields and calls no service, so it can be used to check that
                // the router answers at all.
                case "get_version":
                    // This is a fixed string, so the reported version changes only when this line
                    // is edited.
                    return JsonHelpers.Ok(new { version = "2026-06-26-010", schema = "sample_terrain_profile, create_best_fit_profile (Douglas-Peucker symmetric)" });

                // Calls a static helper rather than one of the router's service fields and reads
                // no request fields.
                case "debug_model_units":
                    return JsonHelpers.Ok(ModelUnits.DebugModelInfo());

                // Unlike the VPI and grade queries, this case has no "FG" default: both names must
                // be present and non-blank.
                case "debug_profile_elements":
                {
                    var alName = JsonHelpers.GetString(req, "alignmentName");
                    var pfName = JsonHelpers.GetString(req, "profileName");
                    if (string.IsNullOrWhiteSpace(alName) || string.IsNullOrWhiteSpace(pfName))
                        return JsonHelpers.Fail("alignmentName and profileName required", action);
                    return JsonHelpers.Ok(_profiles.DebugProfileElements(alName, pfName));
                }

                // Lists the public instance constructors of ProfileParabola by reflection, giving
                // each signature as "Type name" pairs. It reads no model data.
                case "debug_parabola_ctors":
                {
                    // Type.Name leaves out the namespace, so parameter types appear as short
                    // names, and a generic type keeps its arity suffix, for example List`1. The
                    // constructors are listed in the order reflection returns them, since this
                    // list is not sorted.
                    var ctors = typeof(
                        Bentley.CifNET.LinearGeometry.ProfileParabola)
                        .GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                        .Select(c => new
                        {
                            sig = string.Join(", ", c.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))
                        })
                        .ToList();
                    // The payload carries its own ok = true flag next to the constructor list, in
                    // the same form as the other debug actions.
                    return JsonHelpers.Ok(new { ok = true, ctors });
                }

                // Lists public instance methods of the corridor object returned by
                // FindCorridorPublic, by reflection. The first list keeps names containing update,
                // process, rebuild, refresh or compute, matched case-insensitively anywhere in the
                // name. The second list has every method. Both are sorted by ordinal string order.
                case "debug_corridor_type":
                {
                    var corName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // The corridor is found through the production service, not _corridors, and
                    // its runtime type is inspected, so both lists describe the concrete class
                    // that FindCorridorPublic returns.
                    var corObj = _production.FindCorridorPublic(corName);
                    var type = corObj.GetType();
                    var methodNames = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.Name.IndexOf("process", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.Name.IndexOf("rebuild", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.Name.IndexOf("refresh", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.Name.IndexOf("compute", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(m => m.ReturnType.Name + " " + m.Name + "(" +
                                     string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
                        .OrderBy(s => s)
                        .ToList();
                    // GetMethods also returns inherited members such as ToString and GetHashCode
                    // and the get_ and set_ accessors of properties. Each overload is a separate
                    // entry, so one name can appear several times with different parameter lists.
                    var allMethods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Select(m => m.ReturnType.Name + " " + m.Name + "(" +
                                     string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
                        .OrderBy(s => s)
                        .ToList();
                    return JsonHelpers.Ok(new { ok = true, methods = methodNames, all_methods = allMethods });
                }

                // Reflects over the first profile of the named alignment. No profile name is read,
                // so the caller cannot choose which profile is inspected.
                case "debug_profile_type":
                {
                    var alName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The alignment is looked up through the query service, and its Profiles
                    // collection is read directly afterwards.
                    var al = _alignments.FindByName(alName);
                    Bentley.CifNET.GeometryModel.SDK.Profile pf = null;
                    // Only the first profile in enumeration order is inspected. The loop breaks at
                    // once, and pf stays null only when the collection is empty.
                    foreach (var p in al.Profiles) { pf = p; break; }
                    // This failure does not carry the action name, unlike the required-field
                    // failures elsewhere in this switch.
                    if (pf == null) return JsonHelpers.Fail("No profiles found");
                    var methods = pf.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Select(m => m.ReturnType.Name + " " + m.Name + "(" +
                                     string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
                        .OrderBy(s => s)
                        .ToList();
                    // Each property is marked RW when it has a public or non-public setter, since
                    // CanWrite reports any setter, and RO otherwise.
                    var props = pf.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Select(p => (p.CanWrite ? "RW" : "RO") + " " + p.PropertyType.Name + " " + p.Name)
                        .OrderBy(s => s)
                        .ToList();
                    // Methods and properties come back as two separate lists, each sorted by
                    // ordinal string order.
                    return JsonHelpers.Ok(new { ok = true, methods, properties = props });
                }

                case "get_session":
                    // includeDetails is off unless the request sets it to true.
                    return JsonHelpers.Ok(_sessionInfo.GetSession(
                        JsonHelpers.GetBool(req, "includeDetails", false)));

                case "get_alignment_info":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Only the alignment name is needed; the service builds the whole payload.
                    return JsonHelpers.Ok(_alignmentInfo.GetAlignmentInfo(alignmentName));
                }

                case "get_alignment_geometry":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Same required-field rule as get_alignment_info, but the geometry call is
                    // made instead.
                    return JsonHelpers.Ok(_alignmentInfo.GetAlignmentGeometry(alignmentName));
                }

                case "check_alignment_tangency":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The tolerance is in degrees; 0.01 is used when the field is absent.
                    var angleTolDeg = JsonHelpers.GetDouble(req, "angleTolDeg") ?? 0.01;
                    return JsonHelpers.Ok(_alignmentInfo.CheckAlignmentTangency(alignmentName, angleTolDeg));
                }

                // Both the current and the new name must be non-blank. This case does not compare
                // newName with alignmentName or with any existing name.
                case "rename_alignment":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    var newName = JsonHelpers.GetString(req, "newName");
                    if (string.IsNullOrWhiteSpace(alignmentName) || string.IsNullOrWhiteSpace(newName))
                        return JsonHelpers.Fail("alignmentName and newName required", action);
                    return JsonHelpers.Ok(_alignmentInfo.RenameAlignment(alignmentName, newName));
                }

                case "set_stationing":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    var startStation = JsonHelpers.GetDouble(req, "startStation");
                    // Stations are compared with null rather than tested for zero, so 0 is a valid
                    // start station.
                    if (string.IsNullOrWhiteSpace(alignmentName) || startStation == null)
                        return JsonHelpers.Fail("alignmentName and startStation required", action);
                    // Value cannot throw here, because the null case has already returned above.
                    return JsonHelpers.Ok(_alignmentInfo.SetStationing(alignmentName, startStation.Value));
                }

                case "get_profile_vpis":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // "FG" replaces the profile name only when GetString yields null.
                    var profileName = JsonHelpers.GetString(req, "profileName") ?? "FG";
                    return JsonHelpers.Ok(_profileQuery.GetProfileVpis(alignmentName, profileName));
                }

                case "get_profile_grades":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The same "FG" fallback as get_profile_vpis applies; only the service method
                    // differs.
                    var profileName = JsonHelpers.GetString(req, "profileName") ?? "FG";
                    return JsonHelpers.Ok(_profileQuery.GetProfileGrades(alignmentName, profileName));
                }

                case "get_cut_fill_depth":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    var station = JsonHelpers.GetDouble(req, "station");
                    // A station of 0 is accepted; only a missing station is rejected.
                    if (string.IsNullOrWhiteSpace(alignmentName) || station == null)
                        return JsonHelpers.Fail("alignmentName and station required", action);
                    var profileName = JsonHelpers.GetString(req, "profileName") ?? "FG";
                    // The terrain name is optional here and is passed through as given, possibly
                    // null.
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    // The service takes the station before terrainName, so the argument order
                    // differs from get_cut_fill_ranges, where terrainName comes before the
                    // interval.
                    return JsonHelpers.Ok(_profileQuery.GetCutFillDepth(alignmentName, profileName, station.Value, terrainName));
                }

                case "get_cut_fill_ranges":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    var profileName = JsonHelpers.GetString(req, "profileName") ?? "FG";
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    // The sampling step defaults to 5 when absent.
                    var interval = JsonHelpers.GetDouble(req, "sampleIntervalM") ?? 5.0;
                    // No station is read here. The optional terrain name and the interval default
                    // of 5.0 are the only extra inputs.
                    return JsonHelpers.Ok(_profileQuery.GetCutFillRanges(alignmentName, profileName, terrainName, interval));
                }

                case "get_terrain_elevation":
                {
                    var x = JsonHelpers.GetDouble(req, "x");
                    var y = JsonHelpers.GetDouble(req, "y");
                    // Both coordinates are compared with null, so x = 0 and y = 0 are valid.
                    if (x == null || y == null)
                        return JsonHelpers.Fail("x and y coordinates required", action);
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    // terrainName is optional and may reach the service as null. The service takes
                    // the terrain name first and then the coordinates.
                    return JsonHelpers.Ok(_terrainElev.GetElevationAtPoint(terrainName, x.Value, y.Value));
                }

                case "list_corridors":
                    // Takes no request fields.
                    return JsonHelpers.Ok(_corridors.ListCorridors());

                case "analyze_corridor_network":
                    // The plan tolerance defaults to 2.0 and the elevation tolerance to 0.05. Both
                    // are passed in that order.
                    return JsonHelpers.Ok(_corridorNetwork.Analyze(
                        JsonHelpers.GetDouble(req, "planToleranceM") ?? 2.0,
                        JsonHelpers.GetDouble(req, "elevToleranceM") ?? 0.05));

                case "get_corridor_info":
                {
                    // Only the corridor name is required; the three switches below each read their
                    // own default when absent.
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Targets are included by default; clipping references and the deep read must
                    // be asked for.
                    return JsonHelpers.Ok(_corridors.GetCorridorInfo(
                        corridorName,
                        JsonHelpers.GetBool(req, "includeClippingReferences", false),
                        JsonHelpers.GetBool(req, "includeTargets", true),
                        JsonHelpers.GetBool(req, "deepRead", false)));
                }

                case "get_corridor_targets":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // deepRead defaults to false here as well, matching get_corridor_info.
                    return JsonHelpers.Ok(_corridors.GetCorridorTargets(corridorName, JsonHelpers.GetBool(req, "deepRead", false)));
                }

                case "list_template_libraries":
                    // includeReferenced defaults to true, so referenced libraries are included
                    // unless the request turns them off.
                    return JsonHelpers.Ok(_corridors.ListTemplateLibraries(JsonHelpers.GetBool(req, "includeReferenced", true)));

                case "list_templates":
                    // All four arguments are optional. The default is applied before the cast to
                    // int, so an absent maxResults becomes 200, 150.9 becomes 150, and a negative
                    // value is passed through as given.
                    return JsonHelpers.Ok(_corridors.ListTemplates(
                        JsonHelpers.GetString(req, "libraryPath"),
                        (int)(JsonHelpers.GetDouble(req, "maxResults") ?? 200),
                        JsonHelpers.GetBool(req, "includeReferencedLibraries", true),
                        JsonHelpers.GetBool(req, "searchAllLibraries", false)));

                case "list_corridor_feature_definitions":
                    // Takes no request fields.
                    return JsonHelpers.Ok(_corridors.ListCorridorFeatureDefinitions());

                // Two action names share one handler, and both create a template drop through
                // AddTemplateDrop.
                case "add_template_drop":
                case "add_corridor_region":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var templateName = JsonHelpers.GetString(req, "templateName");
                    if (string.IsNullOrWhiteSpace(corridorName) || string.IsNullOrWhiteSpace(templateName))
                        return JsonHelpers.Fail("corridorName and templateName required", action);
                    var libraryPath = JsonHelpers.GetString(req, "libraryPath");
                    // startStation and endStation stay nullable, so an absent bound is passed as
                    // null rather than 0. interval defaults to 5.0 and both transition lengths to
                    // 0; libraryPath and description stay null when absent.
                    return JsonHelpers.Ok(_corridors.AddTemplateDrop(
                        corridorName,
                        templateName,
                        libraryPath,
                        JsonHelpers.GetDouble(req, "startStation"),
                        JsonHelpers.GetDouble(req, "endStation"),
                        JsonHelpers.GetDouble(req, "interval") ?? 5.0,
                        JsonHelpers.GetDouble(req, "minStartTransition") ?? 0,
                        JsonHelpers.GetDouble(req, "minStopTransition") ?? 0,
                        JsonHelpers.GetString(req, "description")));
                }

                // Both names go to SetCorridorEndConditionTarget. Only the corridor and target
                // names are required. The target type defaults to "terrain", the priority to 1 and
                // the vertical offset to 0.
                case "set_corridor_targets":
                case "set_corridor_end_condition_target":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var targetName   = JsonHelpers.GetString(req, "targetName");
                    if (string.IsNullOrWhiteSpace(corridorName) || string.IsNullOrWhiteSpace(targetName))
                        return JsonHelpers.Fail("corridorName and targetName required", action);

                    // priority is cast to int after its default is applied, so 2.7 becomes 2. The
                    // template, library and datum point names are optional and reach the service
                    // as null when absent.
                    return JsonHelpers.Ok(_corridors.SetCorridorEndConditionTarget(
                        corridorName,
                        JsonHelpers.GetString(req, "templateName"),
                        JsonHelpers.GetString(req, "libraryPath"),
                        JsonHelpers.GetString(req, "datumPointName"),
                        targetName,
                        JsonHelpers.GetString(req, "targetType") ?? "terrain",
                        (int)(JsonHelpers.GetDouble(req, "priority") ?? 1),
                        JsonHelpers.GetDouble(req, "verticalOffset") ?? 0));
                }

                case "list_template_components":
                {
                    var templateName = JsonHelpers.GetString(req, "templateName");
                    if (string.IsNullOrWhiteSpace(templateName))
                        return JsonHelpers.Fail("templateName required", action);
                    // libraryPath is optional and passed as null when absent.
                    return JsonHelpers.Ok(_corridors.ListTemplateComponents(
                        templateName,
                        JsonHelpers.GetString(req, "libraryPath")));
                }

                case "add_corridor_point_control":
                {
                    var corridorName  = JsonHelpers.GetString(req, "corridorName");
                    var pointName     = JsonHelpers.GetString(req, "pointName");
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(corridorName) ||
                        string.IsNullOrWhiteSpace(pointName) ||
                        string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("corridorName, pointName, alignmentName required", action);

                    // Three names are required. profileName, both stations and mode are optional
                    // and reach the service as null when absent.
                    return JsonHelpers.Ok(_corridors.AddCorridorPointControl(
                        corridorName,
                        pointName,
                        alignmentName,
                        JsonHelpers.GetString(req, "profileName"),
                        JsonHelpers.GetDouble(req, "startStation"),
                        JsonHelpers.GetDouble(req, "endStation"),
                        JsonHelpers.GetString(req, "mode")));
                }

                case "set_corridor_baseline":
                {
                    var corridorName  = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Only the corridor name is checked, so alignmentName and profileName may both
                    // be absent and reach SetCorridorBaseline as null.
                    return JsonHelpers.Ok(_corridors.SetCorridorBaseline(
                        corridorName,
                        JsonHelpers.GetString(req, "alignmentName"),
                        JsonHelpers.GetString(req, "profileName")));
                }

                case "add_corridor_reference":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var elementName  = JsonHelpers.GetString(req, "elementName");
                    if (string.IsNullOrWhiteSpace(corridorName) || string.IsNullOrWhiteSpace(elementName))
                        return JsonHelpers.Fail("corridorName and elementName required", action);
                    // Both the corridor and the element to reference must be named.
                    return JsonHelpers.Ok(_corridors.AddCorridorReference(corridorName, elementName));
                }

                case "create_corridor":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The alignment is the only required field. corridorName, profileName and
                    // featureDefinition are optional and passed on as given, possibly null.
                    return JsonHelpers.Ok(_corridors.CreateCorridor(
                        alignmentName,
                        JsonHelpers.GetString(req, "corridorName"),
                        JsonHelpers.GetString(req, "profileName"),
                        JsonHelpers.GetString(req, "featureDefinition")));
                }

                case "get_corridor_prerequisites":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Takes only the alignment name.
                    return JsonHelpers.Ok(_corridors.GetCorridorPrerequisites(alignmentName));
                }

                case "rebuild_corridor":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Only the corridor name is needed for a rebuild.
                    return JsonHelpers.Ok(_corridors.RebuildCorridor(corridorName));
                }

                case "list_corridor_regions":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Same required-field rule as the other corridor queries.
                    return JsonHelpers.Ok(_corridors.ListCorridorRegions(corridorName));
                }

                case "remove_corridor_region":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var regionIndex  = JsonHelpers.GetDouble(req, "regionIndex");
                    // regionIndex is read as a double so that its absence can be tested against
                    // null, which makes 0 a valid index.
                    if (string.IsNullOrWhiteSpace(corridorName) || regionIndex == null)
                        return JsonHelpers.Fail("corridorName and regionIndex required", action);
                    // The region index is truncated toward zero before use, so 2.9 selects index
                    // 2.
                    return JsonHelpers.Ok(_corridors.RemoveCorridorRegion(corridorName, (int)regionIndex.Value));
                }

                case "set_corridor_region_frequency":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var regionIndex  = JsonHelpers.GetDouble(req, "regionIndex");
                    // The interval is read before the required-field check and is optional. A
                    // missing intervalM becomes 5.0 in the call below.
                    var interval     = JsonHelpers.GetDouble(req, "intervalM");
                    if (string.IsNullOrWhiteSpace(corridorName) || regionIndex == null)
                        return JsonHelpers.Fail("corridorName and regionIndex required", action);
                    // The cast truncates the index in the same way as remove_corridor_region, so
                    // 1.9 addresses region 1 with a default frequency of 5.0.
                    return JsonHelpers.Ok(_corridors.SetCorridorRegionFrequency(
                        corridorName, (int)regionIndex.Value, interval ?? 5.0));
                }

                case "audit_corridor_targets":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // sampleStationInterval has no default here and reaches the service as null
                    // when absent.
                    return JsonHelpers.Ok(_corridors.AuditCorridorTargets(
                        corridorName,
                        JsonHelpers.GetDouble(req, "sampleStationInterval")));
                }

                case "scan_alignment_section":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // fromStation and toStation both default to 0, so a request with neither
                    // passes 0 and 0. intervalM defaults to 20.0, and levelPattern is optional.
                    return JsonHelpers.Ok(_roadLayout.ScanAlignmentSection(
                        alignmentName,
                        JsonHelpers.GetDouble(req, "fromStation") ?? 0,
                        JsonHelpers.GetDouble(req, "toStation")   ?? 0,
                        JsonHelpers.GetDouble(req, "intervalM")   ?? 20.0,
                        JsonHelpers.GetString(req, "levelPattern")));
                }

                // Unlike its neighbours, this action has no required-field check, so a missing
                // alignmentName is passed on as null.
                case "infer_template_match":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    // The raw token is read directly rather than through JsonHelpers so that its
                    // JSON type can be checked below.
                    var sectionsToken = req["sections"];
                    object[] sections = null;
                    // Sections are taken only when the field is a JSON array. Any other type, or a
                    // missing field, leaves sections null instead of failing.
                    if (sectionsToken != null && sectionsToken.Type == JTokenType.Array)
                        sections = sectionsToken.Select(s => (object)new
                        {
                            // Each section becomes an object holding only its hits. A section
                            // without a hits array gets an empty one, and a hit whose offsetM is
                            // absent or JSON null gets 0, because the nullable cast yields null
                            // there. A hit without side gets an empty string. For example,
                            // {"hits":[{"side":"L"}]} yields one hit with offsetM 0 and side "L".
                            hits = (s["hits"] as JArray ?? new JArray())
                                .Select(h => new { offsetM = (double?)h["offsetM"] ?? 0, side = (string)h["side"] ?? "" }).ToArray()
                        }).ToArray();
                    // maxCandidates defaults to 5 and is truncated to an int; libraryPath is
                    // optional.
                    return JsonHelpers.Ok(_roadLayout.InferTemplateMatch(
                        alignmentName,
                        sections,
                        JsonHelpers.GetString(req, "libraryPath"),
                        (int)(JsonHelpers.GetDouble(req, "maxCandidates") ?? 5)));
                }

                case "list_drainage_nodes":
                    // This action and the next two drainage listings take no request fields.
                    return JsonHelpers.Ok(_drainage.ListDrainageNodes());

                case "list_drainage_conduits":
                    return JsonHelpers.Ok(_drainage.ListDrainageConduits());

                case "list_drainage_reaches":
                    return JsonHelpers.Ok(_drainage.ListDrainageReaches());

                case "list_drainage_feature_definitions":
                    // categoryHint is optional and passed as null when absent.
                    return JsonHelpers.Ok(_drainage.ListDrainageFeatureDefinitions(
                        JsonHelpers.GetString(req, "categoryHint")));

                case "place_drainage_node":
                {
                    var featureDefinition = JsonHelpers.GetString(req, "featureDefinition");
                    var x = JsonHelpers.GetDouble(req, "x");
                    var y = JsonHelpers.GetDouble(req, "y");
                    // x and y are required, while z stays nullable so that a missing z differs
                    // from z = 0.
                    if (string.IsNullOrWhiteSpace(featureDefinition) || x == null || y == null)
                        return JsonHelpers.Fail("featureDefinition, x, y required", action);
                    // z and namePrefix are both optional and reach the service as null when
                    // absent.
                    return JsonHelpers.Ok(_drainage.PlaceDrainageNode(
                        featureDefinition, x.Value, y.Value,
                        JsonHelpers.GetDouble(req, "z"),
                        JsonHelpers.GetString(req, "namePrefix")));
                }

                case "place_drainage_conduit":
                {
                    var featureDefinition = JsonHelpers.GetString(req, "featureDefinition");
                    var startNodeName     = JsonHelpers.GetString(req, "startNodeName");
                    var endNodeName       = JsonHelpers.GetString(req, "endNodeName");
                    if (string.IsNullOrWhiteSpace(featureDefinition) ||
                        string.IsNullOrWhiteSpace(startNodeName) ||
                        string.IsNullOrWhiteSpace(endNodeName))
                        return JsonHelpers.Fail("featureDefinition, startNodeName, endNodeName required", action);
                    // All three names must be non-blank, while description and namePrefix are
                    // optional.
                    return JsonHelpers.Ok(_drainage.PlaceDrainageConduit(
                        featureDefinition, startNodeName, endNodeName,
                        JsonHelpers.GetString(req, "description"),
                        JsonHelpers.GetString(req, "namePrefix")));
                }

                case "get_production_capabilities":
                    // Takes no request fields.
                    return JsonHelpers.Ok(_production.GetProductionCapabilities());

                case "list_corridor_surfaces":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Only the corridor name is required.
                    return JsonHelpers.Ok(_production.ListCorridorSurfaces(corridorName));
                }

                case "get_corridor_edge_cut_fill":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // The two widths default to 30 each, independently, so a request giving only
                    // leftWidth keeps rightWidth at 30. terrainName is optional.
                    return JsonHelpers.Ok(_production.GetCorridorEdgeCutFill(
                        corridorName,
                        JsonHelpers.GetStringArray(req, "pointCodes"),
                        JsonHelpers.GetString(req, "terrainName"),
                        JsonHelpers.GetDouble(req, "leftWidth")  ?? 30,
                        JsonHelpers.GetDouble(req, "rightWidth") ?? 30));
                }

                case "analyze_xs_connectivity":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var station      = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(corridorName) || station == null)
                        return JsonHelpers.Fail("corridorName and station required", action);
                    // Here both widths default to 40.0, unlike the 30 of
                    // get_corridor_edge_cut_fill and the 50.0 of the two section queries below.
                    return JsonHelpers.Ok(_production.AnalyzeXsConnectivity(
                        corridorName,
                        station.Value,
                        JsonHelpers.GetString(req, "terrainName"),
                        JsonHelpers.GetDouble(req, "leftWidth")  ?? 40.0,
                        JsonHelpers.GetDouble(req, "rightWidth") ?? 40.0));
                }

                case "get_corridor_volumes":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // surfaceName is optional and passed as null when absent.
                    return JsonHelpers.Ok(_production.GetCorridorVolumes(
                        corridorName,
                        JsonHelpers.GetString(req, "surfaceName")));
                }

                case "query_section_corridors":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var station      = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(corridorName) || station == null)
                        return JsonHelpers.Fail("corridorName and station required", action);
                    // A station of 0 is accepted, because only null is rejected; both widths
                    // default to 50.0.
                    return JsonHelpers.Ok(_production.QuerySectionCorridors(
                        corridorName,
                        station.Value,
                        JsonHelpers.GetDouble(req, "leftWidth")  ?? 50.0,
                        JsonHelpers.GetDouble(req, "rightWidth") ?? 50.0));
                }

                case "get_cross_section_cut_points":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var station      = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(corridorName) || station == null)
                        return JsonHelpers.Fail("corridorName and station required", action);
                    // leftOffset defaults to 0 and whichFeatures to "all". pointNames comes from
                    // GetStringArray and is passed on as given.
                    return JsonHelpers.Ok(_production.GetCrossSectionCutPoints(
                        corridorName,
                        station.Value,
                        JsonHelpers.GetDouble(req, "leftWidth")  ?? 50.0,
                        JsonHelpers.GetDouble(req, "rightWidth") ?? 50.0,
                        JsonHelpers.GetDouble(req, "leftOffset") ?? 0,
                        JsonHelpers.GetString(req, "whichFeatures") ?? "all",
                        JsonHelpers.GetStringArray(req, "pointNames")));
                }

                case "list_cross_section_stations":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Only the corridor name is needed to list the stations.
                    return JsonHelpers.Ok(_production.ListCrossSectionStations(corridorName));
                }

                case "set_cross_section_station":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var index        = JsonHelpers.GetDouble(req, "index");
                    var station      = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(corridorName) || index == null || station == null)
                        return JsonHelpers.Fail("corridorName, index, station required", action);
                    // index is truncated to an int, so 1.5 addresses index 1, while station keeps
                    // its full value.
                    return JsonHelpers.Ok(_production.SetCrossSectionStation(
                        corridorName, (int)index.Value, station.Value));
                }

                case "add_cross_section_key_station":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var station      = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(corridorName) || station == null)
                        return JsonHelpers.Fail("corridorName and station required", action);
                    // A station of 0 is accepted, and the description is optional.
                    return JsonHelpers.Ok(_production.AddCrossSectionKeyStation(
                        corridorName,
                        station.Value,
                        JsonHelpers.GetString(req, "description")));
                }

                case "list_end_condition_exceptions":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    if (string.IsNullOrWhiteSpace(corridorName))
                        return JsonHelpers.Fail("corridorName required", action);
                    // Only the corridor name is required.
                    return JsonHelpers.Ok(_production.ListEndConditionExceptions(corridorName));
                }

                case "add_end_condition_exception":
                {
                    var corridorName = JsonHelpers.GetString(req, "corridorName");
                    var startStation = JsonHelpers.GetDouble(req, "startStation");
                    var endStation   = JsonHelpers.GetDouble(req, "endStation");
                    // Both stations are required. Their order is not checked here, so start
                    // greater than end is passed through.
                    if (string.IsNullOrWhiteSpace(corridorName) || startStation == null || endStation == null)
                        return JsonHelpers.Fail("corridorName, startStation, endStation required", action);
                    // description and mode are optional and reach the service as null when absent.
                    return JsonHelpers.Ok(_production.AddEndConditionException(
                        corridorName, startStation.Value, endStation.Value,
                        JsonHelpers.GetString(req, "description"),
                        JsonHelpers.GetString(req, "mode")));
                }

                case "list_superelevation":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // sectionName is optional and passed as null when absent.
                    return JsonHelpers.Ok(_superelevation.ListSuperelevation(
                        alignmentName,
                        JsonHelpers.GetString(req, "sectionName")));
                }

                case "compute_superelevation_at_station":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    var station       = JsonHelpers.GetDouble(req, "station");
                    if (string.IsNullOrWhiteSpace(alignmentName) || station == null)
                        return JsonHelpers.Fail("alignmentName and station required", action);
                    // superElevationName is optional, and the service takes it between the
                    // alignment name and the station.
                    return JsonHelpers.Ok(_superelevation.ComputeSuperelevationAtStation(
                        alignmentName,
                        JsonHelpers.GetString(req, "superElevationName"),
                        station.Value));
                }

                case "list_cant":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Only the alignment name is needed.
                    return JsonHelpers.Ok(_superelevation.ListCant(alignmentName));
                }

                case "list_annotation_definitions":
                    // nameFilter is optional here and in list_annotation_groups.
                    return JsonHelpers.Ok(_annotations.ListAnnotationDefinitions(
                        JsonHelpers.GetString(req, "nameFilter")));

                case "list_annotation_groups":
                    return JsonHelpers.Ok(_annotations.ListAnnotationGroups(
                        JsonHelpers.GetString(req, "nameFilter")));

                case "get_drawing_production_guidance":
                    // topic is optional and passed as null when absent.
                    return JsonHelpers.Ok(_annotations.GetDrawingProductionGuidance(
                        JsonHelpers.GetString(req, "topic")));

                case "list_alignments":
                    // includeReferences defaults to true for alignments, terrains and geometric
                    // models alike.
                    return JsonHelpers.Ok(_alignments.ListAlignmentsResponse(
                        JsonHelpers.GetBool(req, "includeReferences", true)));

                case "list_terrains":
                    return JsonHelpers.Ok(_terrains.ListTerrainsResponse(
                        JsonHelpers.GetBool(req, "includeReferences", true)));

                case "list_geometric_models":
                    return JsonHelpers.Ok(_references.ListGeometricModels(
                        JsonHelpers.GetBool(req, "includeReferences", true)));

                case "list_profiles":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The response is built here rather than by the service, so ok and
                    // alignmentName sit next to the profile list.
                    return JsonHelpers.Ok(new { ok = true, alignmentName = alignmentName,
                              profiles = _profiles.ListProfiles(alignmentName) });
                }

                // All points are checked before the creator is called. The first bad point rejects
                // the whole request, so nothing is created from a partly valid list.
                case "create_alignment_from_polyline":
                {
                    // A blank name fails before the points are examined.
                    var name = JsonHelpers.GetString(req, "name");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("name required", action);
                    // A missing field, or any JSON type other than an array, fails before any
                    // point is read.
                    var pointsArray = req["points"];
                    if (pointsArray == null || pointsArray.Type != JTokenType.Array)
                        return JsonHelpers.Fail("points (array of [x,y] or [x,y,z]) required", action);
                    // Points are collected here only after each one passes its checks, and the
                    // list reaches the creator only when the whole loop completes.
                    var pointsList = new System.Collections.Generic.List<double[]>();
                    foreach (var token in (JArray)pointsArray)
                    {
                        // Each point must itself be an array, so a flat list such as [1, 2, 3, 4]
                        // fails on its first element.
                        if (token.Type != JTokenType.Array)
                            return JsonHelpers.Fail("Each point must be an array [x, y] or [x, y, z]", action);
                        // ToObject<double[]> throws when an element is not a number, which Handle
                        // reports as a failure. Coordinates beyond the third are kept, not
                        // rejected.
                        var coords = token.ToObject<double[]>();
                        // At least two values are needed per point. A single [x] is refused, while
                        // [x, y] and [x, y, z] are accepted.
                        if (coords == null || coords.Length < 2)
                            return JsonHelpers.Fail("Each point must have at least [x, y]", action);
                        // Points are kept in request order. For example, [[0,0],[10,0,5]] yields
                        // arrays of length 2 and 3, and both are accepted. An empty points array
                        // passes every check and hands an empty list to the creator.
                        pointsList.Add(coords);
                    }
                    // featureDefinition is optional and passed as null when absent.
                    var featureDefinition = JsonHelpers.GetString(req, "featureDefinition");
                    return JsonHelpers.Ok(_alignmentCreator.CreateFromPolyline(name, pointsList, featureDefinition));
                }

                case "delete_profile":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    var profileName   = JsonHelpers.GetString(req, "profileName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Only the alignment is required. A missing profile name is passed on as an
                    // empty string.
                    return JsonHelpers.Ok(_profiles.DeleteProfile(alignmentName, profileName ?? ""));
                }

                case "delete_unnamed_profiles":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // skipFirst defaults to 0 and is truncated to an int.
                    var skipFirst = (int)(JsonHelpers.GetDouble(req, "skipFirst") ?? 0);
                    // For example, "skipFirst": 2.8 passes 2, and an absent field passes 0.
                    return JsonHelpers.Ok(_profiles.DeleteUnnamedProfiles(alignmentName, skipFirst));
                }

                case "create_profile_from_existing":
                {
                    var alignmentName     = JsonHelpers.GetString(req, "alignmentName");
                    var sourceProfileName = JsonHelpers.GetString(req, "sourceProfileName");
                    var newProfileName    = JsonHelpers.GetString(req, "newProfileName");
                    if (string.IsNullOrWhiteSpace(alignmentName) ||
                        string.IsNullOrWhiteSpace(sourceProfileName) ||
                        string.IsNullOrWhiteSpace(newProfileName))
                        return JsonHelpers.Fail("alignmentName, sourceProfileName, newProfileName required", action);
                    // All three names are required; verticalOffsetM defaults to 0.0.
                    return JsonHelpers.Ok(_profiles.CreateProfileFromExisting(
                        alignmentName, sourceProfileName, newProfileName,
                        JsonHelpers.GetDouble(req, "verticalOffsetM") ?? 0.0));
                }

                case "sample_terrain_profile":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // Unlike the cut/fill queries, terrainName is required here and in the two
                    // profile builders below.
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    if (string.IsNullOrWhiteSpace(terrainName))
                        return JsonHelpers.Fail("terrainName required", action);
                    // The sampling interval defaults to 10.0 here, twice the 5.0 used by
                    // get_cut_fill_ranges.
                    return JsonHelpers.Ok(_profiles.SampleTerrainProfile(
                        alignmentName, terrainName,
                        JsonHelpers.GetDouble(req, "sampleIntervalM") ?? 10.0));
                }

                case "create_best_fit_profile":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    if (string.IsNullOrWhiteSpace(terrainName))
                        return JsonHelpers.Fail("terrainName required", action);
                    // The defaults are a tolerance of 0.5, a design speed of 100.0 and a maximum
                    // grade of 8.0, and the result is named "FG_BestFit" unless newProfileName is
                    // given. The grade field here is maxGradePct, not the maxGradePercent read by
                    // create_proposed_profile.
                    return JsonHelpers.Ok(_profiles.CreateBestFitProfile(
                        alignmentName, terrainName,
                        JsonHelpers.GetDouble(req, "toleranceM") ?? 0.5,
                        JsonHelpers.GetDouble(req, "designSpeedKph") ?? 100.0,
                        JsonHelpers.GetDouble(req, "maxGradePct") ?? 8.0,
                        JsonHelpers.GetString(req, "newProfileName") ?? "FG_BestFit"));
                }

                case "create_min_fill_profile":
                {
                    var alignmentName = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    var terrainName = JsonHelpers.GetString(req, "terrainName");
                    if (string.IsNullOrWhiteSpace(terrainName))
                        return JsonHelpers.Fail("terrainName required", action);
                    // The defaults are a minimum fill of 0.5 and a design speed of 100.0, and the
                    // result is named "FG_MinFill" unless newProfileName is given.
                    return JsonHelpers.Ok(_profiles.CreateMinFillProfile(
                        alignmentName, terrainName,
                        JsonHelpers.GetDouble(req, "minFillM") ?? 0.5,
                        JsonHelpers.GetDouble(req, "designSpeedKph") ?? 100.0,
                        JsonHelpers.GetString(req, "newProfileName") ?? "FG_MinFill"));
                }

                case "create_proposed_profile":
                {
                    // Several alignments may be given. An empty array fails before any profile
                    // work starts.
                    var alignmentNames = JsonHelpers.GetStringArray(req, "alignmentNames");
                    if (alignmentNames.Length == 0)
                        return JsonHelpers.Fail("alignmentNames required", action);
                    // terrainName takes priority over surfaceName. The fallback applies only when
                    // terrainName is null, so a terrainName present but blank fails the check
                    // below even when surfaceName is set.
                    var surfaceName = JsonHelpers.GetString(req, "terrainName") ??
                                     JsonHelpers.GetString(req, "surfaceName");
                    if (string.IsNullOrWhiteSpace(surfaceName))
                        return JsonHelpers.Fail("terrainName required", action);
                    // The defaults are an offset of 0.3, tieAtEnd true, profile name "FG",
                    // maxGradePercent 8.0, minGradePercent 0.5 and minCurveLength 20.0. A request
                    // that sends maxGradePct, the spelling used by create_best_fit_profile, gets
                    // the default here instead.
                    return JsonHelpers.Ok(_profiles.CreateProposedProfile(
                        alignmentNames,
                        surfaceName,
                        JsonHelpers.GetDouble(req, "offsetM") ?? 0.3,
                        JsonHelpers.GetBool(req, "tieAtEnd", true),
                        JsonHelpers.GetString(req, "proposedProfileName") ?? "FG",
                        JsonHelpers.GetDouble(req, "maxGradePercent") ?? 8.0,
                        JsonHelpers.GetDouble(req, "minGradePercent") ?? 0.5,
                        JsonHelpers.GetDouble(req, "minCurveLength") ?? 20.0));
                }

                case "edit_profile":
                {
                    var alignmentNames = JsonHelpers.GetStringArray(req, "alignmentNames");
                    // When alignmentNames has entries, only the first is edited and alignmentName
                    // is ignored. The single name is used only when the array is empty.
                    var alignmentName  = alignmentNames.Length > 0 ? alignmentNames[0]
                                      : JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(alignmentName))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // editAction is not compared with any list here, so any non-blank value is
                    // passed on to EditProfile.
                    var editAction = JsonHelpers.GetString(req, "editAction");
                    if (string.IsNullOrWhiteSpace(editAction))
                        return JsonHelpers.Fail("editAction required", action);
                    // Every numeric edit parameter stays nullable, so the chosen editAction
                    // decides which of them matter. The terrain falls back from terrainName to
                    // surfaceName only when terrainName is null.
                    return JsonHelpers.Ok(_profiles.EditProfile(
                        alignmentName,
                        JsonHelpers.GetString(req, "proposedProfileName") ?? "FG",
                        editAction,
                        JsonHelpers.GetDouble(req, "stationStart"),
                        JsonHelpers.GetDouble(req, "stationEnd"),
                        JsonHelpers.GetString(req, "terrainName") ?? JsonHelpers.GetString(req, "surfaceName"),
                        JsonHelpers.GetDouble(req, "minOffsetM"),
                        JsonHelpers.GetDouble(req, "stationAt"),
                        JsonHelpers.GetDouble(req, "elevationAt"),
                        JsonHelpers.GetDouble(req, "deltaElevation"),
                        JsonHelpers.GetDouble(req, "targetGradePercent"),
                        JsonHelpers.GetDouble(req, "minGradePercent")));
                }

                case "list_levels":
                    // usedOnly defaults to false.
                    return JsonHelpers.Ok(_draftLevels.ListLevels(
                        JsonHelpers.GetBool(req, "usedOnly", false)));

                case "set_active_level":
                {
                    var name = JsonHelpers.GetString(req, "levelName");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("levelName required", action);
                    // Only the level name is checked before the service is called.
                    return JsonHelpers.Ok(_draftLevels.SetActiveLevel(name));
                }

                case "create_level":
                {
                    var name = JsonHelpers.GetString(req, "levelName");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("levelName required", action);
                    // The pattern matches only when colorIndex is present. The value is then
                    // truncated to an int; otherwise null is passed so the service can tell "no
                    // colour" from colour 0.
                    return JsonHelpers.Ok(_draftLevels.CreateLevel(name, JsonHelpers.GetDouble(req, "colorIndex") is double ci ? (int)ci : (int?)null));
                }

                case "scan_elements":
                    // maxResults defaults to 200 here, 2000 for read_scene and 100 for
                    // select_elements.
                    return JsonHelpers.Ok(_draftQuery.ScanElements(
                        levelName:       JsonHelpers.GetString(req, "levelName"),
                        elementType:     JsonHelpers.GetString(req, "elementType"),
                        maxResults:      (int)(JsonHelpers.GetDouble(req, "maxResults") ?? 200)));

                case "read_scene":
                    // Each bound of the box stays nullable, so any of them can be left open.
                    return JsonHelpers.Ok(_draftQuery.ReadScene(
                        minX:      JsonHelpers.GetDouble(req, "minX"),
                        minY:      JsonHelpers.GetDouble(req, "minY"),
                        maxX:      JsonHelpers.GetDouble(req, "maxX"),
                        maxY:      JsonHelpers.GetDouble(req, "maxY"),
                        levelPattern: JsonHelpers.GetString(req, "levelPattern"),
                        maxResults: (int)(JsonHelpers.GetDouble(req, "maxResults") ?? 2000)));

                case "viewport_capture":
                    // The whole request object is handed over, so ViewportCapture reads its own
                    // fields.
                    return JsonHelpers.Ok(ViewportCapture.Capture(req));

                case "select_elements":
                    // Both filters are optional and reach the service as null when absent.
                    return JsonHelpers.Ok(_draftQuery.SelectElements(
                        levelName:   JsonHelpers.GetString(req, "levelName"),
                        elementType: JsonHelpers.GetString(req, "elementType"),
                        maxResults:  (int)(JsonHelpers.GetDouble(req, "maxResults") ?? 100)));

                case "get_element_info":
                {
                    var id = JsonHelpers.GetString(req, "elementId");
                    if (string.IsNullOrWhiteSpace(id))
                        return JsonHelpers.Fail("elementId required", action);
                    // The element id is passed as the string given, with no parsing here.
                    return JsonHelpers.Ok(_draftQuery.GetElementInfo(id));
                }

                case "draw_alignment_offsets":
                {
                    var name = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // A missing field, or one that is not an array, yields no offsets instead of a
                    // failure. Each element is converted by OffsetSpec.
                    var offsets = (req["offsets"] as JArray ?? new JArray()).Select(o => new OffsetSpec(o)).ToArray();
                    // sampleIntervalM defaults to 5.0 and both station bounds to 0.
                    return JsonHelpers.Ok(_roadLayout.DrawAlignmentOffsets(
                        name, offsets,
                        JsonHelpers.GetDouble(req, "sampleIntervalM") ?? 5.0,
                        JsonHelpers.GetDouble(req, "fromStation")  ?? 0,
                        JsonHelpers.GetDouble(req, "toStation")    ?? 0));
                }

                case "draw_typical_section":
                {
                    var name = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // The same rule as for offsets applies: a missing or non-array "sections"
                    // gives an empty list.
                    var sections = (req["sections"] as JArray ?? new JArray()).Select(o => new OffsetSpec(o)).ToArray();
                    // The defaults match draw_alignment_offsets: an interval of 5.0 and both
                    // station bounds 0.
                    return JsonHelpers.Ok(_roadLayout.DrawTypicalSection(
                        name, sections,
                        JsonHelpers.GetDouble(req, "sampleIntervalM") ?? 5.0,
                        JsonHelpers.GetDouble(req, "fromStation")  ?? 0,
                        JsonHelpers.GetDouble(req, "toStation")    ?? 0));
                }

                case "check_alignment_offset_vs_survey":
                {
                    var name = JsonHelpers.GetString(req, "alignmentName");
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonHelpers.Fail("alignmentName required", action);
                    // side defaults to "both" and surveyLevelName to an empty string rather than
                    // null. toleranceM defaults to 1.0, sampleIntervalM to 5.0 and both stations
                    // to 0.
                    return JsonHelpers.Ok(_surveyProximity.CheckAlignmentOffsetVsSurvey(
                        name,
                        JsonHelpers.GetDouble(req, "offsetM") ?? 0,
                        JsonHelpers.GetString(req, "side") ?? "both",
                        JsonHelpers.GetString(req, "surveyLevelName") ?? "",
                        JsonHelpers.GetDouble(req, "toleranceM") ?? 1.0,
                        JsonHelpers.GetDouble(req, "sampleIntervalM") ?? 5.0,
                        JsonHelpers.GetDouble(req, "fromStation") ?? 0,
                        JsonHelpers.GetDouble(req, "toStation")   ?? 0));
                }

                case "list_reference_levels":
                    // Takes no request fields.
                    return JsonHelpers.Ok(_surveyProximity.ListReferenceLevels());

                case "scan_survey_features":
                {
                    var lvl      = JsonHelpers.GetString(req, "levelName");
                    // The element cap defaults to 500 and is truncated to an int. The level name
                    // is optional.
                    var maxElems = (int)(JsonHelpers.GetDouble(req, "maxElements") ?? 500);
                    // A missing level name reaches ScanSurveyFeatures as null.
                    return JsonHelpers.Ok(_surveyProximity.ScanSurveyFeatures(lvl, maxElems));
                }

                case "draw_line":
                {
                    // The null-conditional operator makes a missing field null, while a value that
                    // is present but not an array makes ToObject throw, which Handle reports as a
                    // failure.
                    var start = req["start"]?.ToObject<double[]>();
                    // end follows the same rules as start.
                    var end   = req["end"]?.ToObject<double[]>();
                    // Only null is rejected, so arrays of any length pass, including an empty one.
                    if (start == null || end == null)
                        return JsonHelpers.Fail("start and end [x,y] arrays required", action);
                    return JsonHelpers.Ok(_draftDraw.DrawLine(
                        start, end,
                        JsonHelpers.GetString(req, "levelName")));
                }

                case "draw_polyline":
                {
                    // A field that is present but not an array is treated like a missing one and
                    // fails here.
                    var pts = req["points"] as JArray;
                    if (pts == null) return JsonHelpers.Fail("points array required", action);
                    // The points are passed on as the raw JArray, so checking their shape is left
                    // to DrawPolyline. closed defaults to false, and colorIndex and weight are
                    // truncated to int when present and stay null otherwise.
                    return JsonHelpers.Ok(_draftDraw.DrawPolyline(
                        pts,
                        JsonHelpers.GetString(req, "levelName"),
                        JsonHelpers.GetBool(req, "closed", false),
                        JsonHelpers.GetDouble(req, "colorIndex") is double ci ? (int?)ci : null,
                        JsonHelpers.GetDouble(req, "weight")     is double w  ? (int?)w  : null));
                }

                case "draw_circle":
                {
                    // The null-conditional read works as in draw_line: a missing center gives null
                    // and fails below, while a non-array value throws.
                    var center = req["center"]?.ToObject<double[]>();
                    // A radius of 0 or below is not rejected here; only a missing radius is.
                    var radius = JsonHelpers.GetDouble(req, "radius");
                    if (center == null || radius == null)
                        return JsonHelpers.Fail("center [x,y] and radius required", action);
                    // levelName is optional and passed as null when absent.
                    return JsonHelpers.Ok(_draftDraw.DrawCircle(
                        center, radius.Value,
                        JsonHelpers.GetString(req, "levelName")));
                }

                case "add_text":
                {
                    var text     = JsonHelpers.GetString(req, "text");
                    var location = req["location"]?.ToObject<double[]>();
                    // The text must be non-blank, but location is only tested against null, so an
                    // array of any length is accepted.
                    if (string.IsNullOrWhiteSpace(text) || location == null)
                        return JsonHelpers.Fail("text and location [x,y] required", action);
                    // textStyleName and height stay null when absent, and colorIndex is truncated
                    // to int only when present.
                    return JsonHelpers.Ok(_draftDraw.AddText(
                        text, location,
                        JsonHelpers.GetString(req, "levelName"),
                        JsonHelpers.GetString(req, "textStyleName"),
                        JsonHelpers.GetDouble(req, "height"),
                        JsonHelpers.GetDouble(req, "colorIndex") is double ci ? (int?)ci : null));
                }

                case "set_element_level":
                {
                    var elementId = JsonHelpers.GetString(req, "elementId");
                    var levelName = JsonHelpers.GetString(req, "levelName");
                    if (string.IsNullOrWhiteSpace(elementId) || string.IsNullOrWhiteSpace(levelName))
                        return JsonHelpers.Fail("elementId and levelName required", action);
                    // Both the element id and the target level must be non-blank.
                    return JsonHelpers.Ok(_draftModify.SetElementLevel(elementId, levelName));
                }

                case "set_elements_level":
                {
                    var ids       = JsonHelpers.GetStringArray(req, "elementIds");
                    var levelName = JsonHelpers.GetString(req, "levelName");
                    // An empty id list fails in the same way as a missing level name.
                    if (string.IsNullOrWhiteSpace(levelName) || ids.Length == 0)
                        return JsonHelpers.Fail("elementIds and levelName required", action);
                    return JsonHelpers.Ok(_draftModify.SetElementsLevel(ids, levelName));
                }

                case "erase_elements":
                {
                    var ids = JsonHelpers.GetStringArray(req, "elementIds");
                    // An empty list fails before any element is erased.
                    if (ids.Length == 0)
                        return JsonHelpers.Fail("elementIds required", action);
                    return JsonHelpers.Ok(_draftModify.EraseElements(ids));
                }

                case "move_elements":
                {
                    var ids = JsonHelpers.GetStringArray(req, "elementIds");
                    if (ids.Length == 0)
                        return JsonHelpers.Fail("elementIds required", action);
                    // Each delta defaults to 0 on its own, so a request giving only deltaX moves
                    // the elements along X alone.
                    return JsonHelpers.Ok(_draftModify.MoveElements(
                        ids,
                        JsonHelpers.GetDouble(req, "deltaX") ?? 0,
                        JsonHelpers.GetDouble(req, "deltaY") ?? 0,
                        JsonHelpers.GetDouble(req, "deltaZ") ?? 0));
                }

                case "diagnose_performance":
                    // Calls a static diagnostics service and reads no request fields.
                    return JsonHelpers.Ok(JalraRel.ORD.Automation.Services.DiagnosticsService.RunDiagnostics());

                default:
                    // The unknown name is echoed back in the message and as the action field.
                    return JsonHelpers.Fail("Unknown action: " + action, action);
            }
        }
    }
}
