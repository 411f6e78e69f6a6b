/*
 * Turns one JSON request string into one response string by reading its "domain" and "action"
 * fields and calling the matching static service method. Two nested switch expressions do the
 * routing: the outer one picks the domain and the inner one the action. Any unmatched pair yields
 * an error response rather than an exception. Exceptions raised while parsing or inside a service
 * are caught and returned in the same error shape, so a caller gets a string back instead of a
 * thrown exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeklaBridge
{
    /// <summary>
    /// Routes JSON requests to the appropriate domain service.
    /// </summary>
    internal static class RequestDispatcher
    {
        /// <summary>
        /// Routes a JSON request string to the correct service and returns a JSON response.
        /// </summary>
        /// <param name="jsonRequest">JSON request with "domain", "action" and the action's parameters.</param>
        /// <returns>JSON response from the service, or an error with "success", "action" and "error".</returns>
        public static string HandleRequest(string jsonRequest)
        {
            // These defaults are set before the try so the catch can still name the action;
            // malformed JSON is reported with action "unknown".
            string action = "unknown";
            string domain = "";
            try
            {
                var req = JObject.Parse(jsonRequest);
                // A missing action becomes "unknown" and a missing domain becomes empty, which
                // falls to the outer default arm.
                action = req["action"]?.ToString() ?? "unknown";
                domain = req["domain"]?.ToString() ?? "";

                // Action strings often differ from the method names they reach; for example,
                // "find_objects" calls ModelBridge.ListObjects and "export_building_geometry"
                // calls ListPartsByName, so follow a route through this table rather than by name.
                // The whole parsed request is passed to each method that takes arguments, and
                // every method reads its own fields from it. Only the phase and report listing
                // calls take no request.
                string result = domain switch
                {
                    "model" => action switch
                    {
                        "get_model_info"              => ModelBridge.GetModelInfo(),
                        "get_selected_objects"         => ModelBridge.GetSelectedObjects(),
                        "find_objects"                => ModelBridge.ListObjects(req),
                        "get_object_properties"       => ModelBridge.GetObjectDetails(req),
                        "set_uda"                     => ModelBridge.SetUda(req),
                        "set_object_property"         => ModelBridge.SetPartProperty(req),
                        "create_beam"                 => ModelBridge.CreateBeam(req),
                        "update_beam"                 => ModelBridge.UpdateBeam(req),
                        "find_by_rhino_guid"          => ModelBridge.GetBeamByGuid(req),
                        "sync_beam_from_rhino"        => ModelBridge.PushBeam(req),
                        "export_building_geometry"    => ModelBridge.ListPartsByName(req),
                        "sync_contour_plate_from_rhino" => ModelBridge.CreateContourPlate(req),
                        "delete_by_rhino_guid"        => ModelBridge.DeleteObject(req),
                        "validate_push"               => ModelBridge.ValidateGeometry(req),
                        _                             => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                    },
                    "assembly" => action switch
                    {
                        "list_assemblies"             => AssemblyService.ListAssemblies(req),
                        "get_assembly_parts"          => AssemblyService.GetAssembly(req),
                        _                             => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                    },
                    "phase" => action switch
                    {
                        "list_phases"                 => PhaseService.GetPhasesJson(),
                        "set_object_phase"            => PhaseService.SetObjectPhase(req),
                        _                             => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                    },
                    "drawing" => action switch
                    {
                        "list_drawings"               => DrawingService.ListDrawings(req),
                        "get_drawing_details"         => DrawingService.GetDrawing(req),
                        "create_single_part_drawing"  => DrawingService.CreateSinglePartDrawings(req),
                        _                             => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                    },
                    "report" => action switch
                    {
                        "list_templates"              => ReportService.ListReportTemplates(),
                        "create_report"               => ReportService.CreateReport(req),
                        _                             => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                    },
                    _ => WrapError(action, $"Unknown action '{action}' in domain '{domain}'")
                };
                // Service results are passed through unchanged, and only failures are reshaped in
                // this method.
                return result;
            }
            catch (Exception ex)
            {
                // Only the message is kept; for example, set_object_phase without 'identifiers'
                // returns {"success":false,"action":"set_object_phase","error":"'identifiers' is
                // required."}.
                return WrapError(action, ex.Message);
            }
        }

        /// <summary>
        /// This shared shape serves both unknown routes and caught exceptions, and the anonymous
        /// type's property names become the JSON keys success, action and error.
        /// </summary>
        private static string WrapError(string action, string message)
            => JsonConvert.SerializeObject(new { success = false, action, error = message });
    }

}
