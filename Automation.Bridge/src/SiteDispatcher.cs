/*
 * Dispatches the three site actions to one SiteCommands object and returns their results as JSON.
 * Command failures become error replies. An unmatched action throws UnknownActionException, which
 * the first catch rethrows past the general one, so ActionRouter can try the automation loader.
 */
#nullable enable
using System;
using Newtonsoft.Json.Linq;

namespace Automation.Bridge {
    public sealed class SiteDispatcher {
        private readonly SiteCommands siteCommands = new SiteCommands();
        public string Execute(string request) {
            string result;
            try {
                JObject jobject = JObject.Parse(request);
                // A null or blank action gives an error reply, not the unknown-action exception,
                // so no fallback happens for it.
                string action = JsonArgs.GetString(jobject, "action");
                if (string.IsNullOrWhiteSpace(action)) {
                    result = JsonArgs.Error("Missing 'action' field", null);
                } else {
                    switch (action) {
                        case "analyze_site_boundary": {
                            result = JsonArgs.Serialize(siteCommands.AnalyzeSiteBoundary(jobject));
                            break;
                        }
                        case "create_grid_subdivision": {
                            result = JsonArgs.Serialize(siteCommands.CreateGridSubdivision(jobject));
                            break;
                        }
                        case "create_alignments_from_streets": {
                            result = JsonArgs.Serialize(siteCommands.CreateAlignmentsFromStreets(jobject));
                            break;
                        }
                        default: {
                            // Matching above is exact and case-sensitive, so any other spelling
                            // ends here with the domain name "site".
                            throw new UnknownActionException(action, "site");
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
