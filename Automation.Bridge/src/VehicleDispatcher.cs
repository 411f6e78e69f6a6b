/*
 * Dispatches the three vehicle actions to one SweptPathTools object and returns their results as
 * JSON. Command failures become error replies. An unmatched action throws UnknownActionException,
 * which is rethrown past the general catch so ActionRouter can offer the request to the automation
 * loader.
 */
#nullable enable
using System;
using Newtonsoft.Json.Linq;

namespace Automation.Bridge {
    public sealed class VehicleDispatcher {
        private readonly SweptPathTools sweptPathTools = new SweptPathTools();
        public string Execute(string request) {
            string result;
            try {
                JObject jobject = JObject.Parse(request);
                string action = JsonArgs.GetString(jobject, "action");
                if (string.IsNullOrWhiteSpace(action)) {
                    result = JsonArgs.Error("Missing 'action' field", null);
                } else {
                    // Matching is exact and case-sensitive; each case passes the full parsed
                    // request to SweptPathTools.
                    switch (action) {
                        case "list_design_vehicles": {
                            result = JsonArgs.Serialize(sweptPathTools.ListDesignVehicles(jobject));
                            break;
                        }
                        case "run_swept_path": {
                            result = JsonArgs.Serialize(sweptPathTools.RunSweptPath(jobject));
                            break;
                        }
                        case "check_intersection": {
                            result = JsonArgs.Serialize(sweptPathTools.CheckIntersection(jobject));
                            break;
                        }
                        default: {
                            // Carries the domain name "vehicle", which ends up in the exception
                            // message.
                            throw new UnknownActionException(action, "vehicle");
                        }
                    }
                }
            } catch (UnknownActionException) {
                throw;
            } catch (Exception ex) {
                result = JsonArgs.Error(ex.Message, null);
            }
            return result;
        }
    }
}
