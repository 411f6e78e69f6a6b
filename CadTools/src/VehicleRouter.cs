/*
 * Parses a JSON request, reads its "action" string and dispatches it to one of three operations on
 * a single SweptPathService, returning the result wrapped by JsonArgs.Ok. Parse failures and
 * operation errors come back as JsonArgs.Error strings, but an unrecognized action is thrown to
 * the caller.
 */
using System;

namespace CadTools
{
    public sealed class VehicleRouter
    {
        public string Execute(string requestJson)
        {
            Newtonsoft.Json.Linq.JObject payload;
            string action;
            try
            {
                payload = Newtonsoft.Json.Linq.JObject.Parse(requestJson);
                action = JsonArgs.TryGet(payload, "action");
                // A blank or whitespace-only action returns an error response here, so no
                // operation runs.
                if (string.IsNullOrWhiteSpace(action))
                    return JsonArgs.Error("Missing 'action' field", null);
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }

            // UnknownActionException is rethrown, so only failures inside an operation become
            // error responses.
            try
            {
                object result = action switch
                {
                    "list_design_vehicles" => _vehicleOps.ListDesignVehicles(payload),
                    "run_swept_path" => _vehicleOps.RunSweptPath(payload),
                    "check_intersection" => _vehicleOps.CheckIntersection(payload),
                    _ => throw new UnknownActionException(action, "vehicle")
                };
                return JsonArgs.Ok(result);
            }
            catch (UnknownActionException) { throw; }
            catch (Exception ex) { return JsonArgs.Error(ex.Message, null); }
        }

        /// <summary>
        /// Every Execute call on this router uses the same service instance.
        /// </summary>
        private readonly SweptPathService _vehicleOps = new SweptPathService();
    }
}
