/*
 * Routes one JSON request string to a handler and always returns a JSON reply string, turning any
 * exception into an error reply. Two reserved actions are answered in place. Requests without a
 * domain, and every ping, go to AutomationLoader.DispatchRequest. The rest go to the dispatcher
 * picked by the case-insensitive domain field. When no dispatcher takes the action, the automation
 * loader gets a second try, and the router builds its own error naming the action and domain only
 * if that reply also reports an unknown action.
 */
#nullable enable
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Automation.Bridge {
    public sealed class ActionRouter {
        /// <summary>
        /// The four dispatchers are built once with the router and reused for every request,
        /// because ResolveDomain hands back their bound Execute methods.
        /// </summary>
        private readonly DraftingDispatcher draftingDispatcher = new DraftingDispatcher();
        private readonly VehicleDispatcher vehicleDispatcher = new VehicleDispatcher();
        private readonly GradingDispatcher gradingDispatcher = new GradingDispatcher();
        private readonly SiteDispatcher siteDispatcher = new SiteDispatcher();
        public string Route(string request) {
            string result;
            try {
                // Invalid JSON throws here and becomes an error reply through the outer catch.
                JObject jobject = JObject.Parse(request);
                // A non-string action value is turned into text by ToString, so a number 5 becomes
                // "5".
                string? action = jobject["action"]?.ToString();
                if (string.IsNullOrWhiteSpace(action)) {
                    result = JsonArgs.Error("Missing 'action' field", null);
                } else {
                    if (action == "__shell_diag__") {
                        // Reports where the assembly holding AutoCadPlugin was loaded from;
                        // ShellDir falls back to an empty string when the path has no directory
                        // part.
                        string location = typeof(AutoCadPlugin).Assembly.Location;
                        result = JsonArgs.Serialize(new {
                            Ok = true,
                            ShellDllPath = location,
                            ShellDir = Path.GetDirectoryName(location) ?? "",
                            ShellAssembly = typeof(AutoCadPlugin).Assembly.GetName().Name,
                        });
                    } else if (action == "__shutdown__") {
                        // Shutdown runs on a pool thread after a 150 ms pause, so Route can return
                        // the acknowledgement before ShutdownQuiet starts.
                        ThreadPool.QueueUserWorkItem(delegate(object? _) {
                            Thread.Sleep(150);
                            AutoCadPlugin.ShutdownQuiet();
                        });
                        result = JsonArgs.Serialize(new {
                            Ok = true,
                            Action = "__shutdown__"
                        });
                    } else {
                        // The active document may be null here; it is passed on unchanged to the
                        // automation loader.
                        Autodesk.AutoCAD.ApplicationServices.Document? mdiActiveDocument = CadApp.DocumentManager?.MdiActiveDocument;
                        string? domain = jobject["domain"]?.ToString();
                        // A ping goes to the loader even when it names a domain, so the domain
                        // dispatchers never get pings from this router.
                        if (string.IsNullOrWhiteSpace(domain) || action == "ping") {
                            result = AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                        } else {
                            // Domain is non-blank here, because the test above sends blank domains
                            // to the loader.
                            Func<string, string>? handler = ResolveDomain(domain!);
                            if (handler == null) {
                                // An unrecognised domain still gets a loader attempt. Its reply is
                                // returned unless it reports an unknown action, in which case the
                                // error says the domain has no shell router.
                                string fallback = AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                                result = (IsUnknownAction(fallback) ? BuildUnknownAction(action!, domain!, default(bool)) : fallback);
                            } else {
                                try {
                                    result = handler(request);
                                } catch (UnknownActionException) {
                                    // A dispatcher reports an action outside its switch by
                                    // throwing UnknownActionException. The loader then gets the
                                    // same request, and if it also fails, the error is built with
                                    // hadShellRouter true.
                                    string fallback = AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                                    result = (IsUnknownAction(fallback) ? BuildUnknownAction(action!, domain!, true) : fallback);
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Covers parse failures and any exception from a handler or the loader, except
                // UnknownActionException, which the inner catch handles.
                result = JsonArgs.Error(ex.Message, null);
            }
            return result;
        }
        private Func<string, string>? ResolveDomain(string domain) {
            // Lower-casing makes the lookup case-insensitive, so "Grading" and "GRADING" both pick
            // the grading dispatcher.
            string key = domain.ToLowerInvariant();
            if (key == null) {
                return null;
            }
            if (!(key == "drafting")) {
                if (!(key == "vehicle")) {
                    if (!(key == "grading")) {
                        if (key == "site") {
                            return siteDispatcher.Execute;
                        }
                    } else {
                        return gradingDispatcher.Execute;
                    }
                } else {
                    return vehicleDispatcher.Execute;
                }
            } else {
                return draftingDispatcher.Execute;
            }
            // Any other domain yields null, which Route treats as having no shell router.
            return default(Func<string, string>);
        }
        private static bool IsUnknownAction(string response) {
            // Detects the loader's not-found reply by a case-insensitive substring search over the
            // whole response text; a null response does not count as unknown.
            return response != null && response.IndexOf("Unknown automation action", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static string BuildUnknownAction(string action, string domain, bool hadShellRouter) {
            // For action "foo", domain "site" and hadShellRouter true, the message reads "Unknown
            // action 'foo' for domain 'site': no handler found in the shell 'site' domain router
            // and the automation DLL." followed by the closing hint.
            string str = (hadShellRouter ? ("the shell '" + domain + "' domain router and the automation DLL") : ("the automation DLL (domain '" + domain + "' has no shell router)"));
            return JsonArgs.Error("Unknown action '" + action + "' for domain '" + domain + "': no handler found in " + str + ". Either the MCP tool declares the wrong domain, or no handler is deployed for it.", action);
        }
    }
}
