/*
 * Dispatches the two grading actions to one CutFillService and returns their results as JSON.
 * Command failures become error replies, and an unmatched action throws UnknownActionException,
 * which passes through the general catch to ActionRouter.
 */
#nullable enable
using System;
using Newtonsoft.Json.Linq;

namespace Automation.Bridge {
    public sealed class GradingDispatcher {
        private readonly CutFillService cutFillService = new CutFillService();
        public string Execute(string request) {
            string result;
            try {
                JObject jobject = JObject.Parse(request);
                string action = JsonArgs.GetString(jobject, "action");
                if (string.IsNullOrWhiteSpace(action)) {
                    result = JsonArgs.Error("Missing 'action' field", null);
                } else {
                    // Matching is exact and case-sensitive; both actions pass the full parsed
                    // request to the service.
                    switch (action) {
                        case "analyze_cut_fill": {
                            result = JsonArgs.Serialize(cutFillService.BuildCutFillReport(jobject));
                            break;
                        }
                        case "optimize_grading": {
                            result = JsonArgs.Serialize(cutFillService.OptimizeGrading(jobject));
                            break;
                        }
                        default: {
                            // Carries the domain name "grading", so the exception identifies which
                            // dispatcher declined the action.
                            throw new UnknownActionException(action, "grading");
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
