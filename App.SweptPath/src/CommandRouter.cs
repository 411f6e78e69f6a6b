using System;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.SweptPath
{
    /// <summary>
    /// Routes pipe requests to the domain routers of the unified plugin.
    /// </summary>
    public sealed class CommandRouter
    {
        /// <summary>
        /// Router dispatch entry. Accepts a JSON request envelope and returns a JSON
        /// response envelope.
        ///
        /// Requests without a domain (and pings) go to the automation loader. A declared
        /// domain ("drafting", "vehicle", "grading", "site") maps to its router. An unknown
        /// domain, or an unknown action within a known domain, is passed to the automation
        /// loader; if that also reports the action as unknown, the request fails fast with
        /// an explicit error instead of silently serving a fallback.
        /// </summary>
        public string Route(string request)
        {
            try
            {
                JObject payload = JObject.Parse(request);
                // The action is read with ToString here, unlike the domain routers, so a
                // non-string value still counts as present.
                string action = payload["action"]?.ToString();
                if (string.IsNullOrWhiteSpace(action))
                {
                    return JsonArgs.Error("Missing 'action' field", null);
                }
                // Shell diagnostic — reports which file the host's dispatcher is actually
                // running, so a stale DLL is identifiable in one round-trip.
                if (action == "__shell_diag__")
                {
                    string shellPath = typeof(AutomationPlugin).Assembly.Location;
                    string shellDir = Path.GetDirectoryName(shellPath) ?? "";
                    return JsonArgs.Ok(new
                    {
                        success = true,
                        shellAssemblyPath = shellPath,
                        shellAssemblyDir = shellDir,
                        shellAssemblyName = typeof(AutomationPlugin).Assembly.GetName().Name
                    });
                }
                // Soft unload on a worker thread, shortly after the reply has been sent.
                if (action == "__shutdown__")
                {
                    // The 150 ms delay lets the reply be written before the pipes are stopped.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        Thread.Sleep(150);
                        AutomationPlugin.StopPipesSilently();
                    });
                    return JsonArgs.Ok(new
                    {
                        success = true,
                        action = "__shutdown__"
                    });
                }
                // The document may be null; it is passed to the automation loader as is.
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                string domain = payload["domain"]?.ToString();
                // Pings always go to the automation loader, even when a domain is declared.
                if (string.IsNullOrWhiteSpace(domain) || action == "ping")
                {
                    return AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                }
                Func<string, string> router = GetDomainHandler(domain);
                if (router == null)
                {
                    // Unknown domain — delegate to the automation loader; fail fast if it
                    // does not handle this action either.
                    string outcome = AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                    // Unknown-action detection is a substring match on the loader's reply text.
                    return IsUnknownAction(outcome) ? BuildUnknownActionError(action, domain, routedViaShell: false) : outcome;
                }
                try
                {
                    return router(request);
                }
                catch (UnknownActionException)
                {
                    // Unknown action within the declared domain. Try the automation loader;
                    // if it doesn't handle the action either, fail fast.
                    string outcome = AutomationLoader.DispatchRequest(mdiActiveDocument, request);
                    return IsUnknownAction(outcome) ? BuildUnknownActionError(action, domain, routedViaShell: true) : outcome;
                }
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }
        }

        /// <summary>Maps a declared tool domain to its handler; null for unrecognised domains.</summary>
        private Func<string, string> GetDomainHandler(string domain)
        {
            // Domain matching is case-insensitive, unlike action matching in the routers.
            switch (domain.ToLowerInvariant())
            {
                case "drafting":
                    return drafting.Execute;
                case "vehicle":
                    return vehicle.Execute;
                case "grading":
                    return grading.Execute;
                case "site":
                    return site.Execute;
                default:
                    return null;
            }
        }

        /// <summary>True when a delegate's reply reports the action as unknown.</summary>
        private static bool IsUnknownAction(string reply)
        {
            // Case-insensitive substring test; any reply containing this phrase, even inside a
            // successful payload, counts as unknown.
            return reply != null && reply.IndexOf("Unknown automation action", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Fail-fast envelope for an unknown action inside a declared domain.
        /// </summary>
        private static string BuildUnknownActionError(string action, string domain, bool routedViaShell)
        {
            string routed = (routedViaShell ? ("the shell '" + domain + "' domain router and the automation DLL") : ("the automation DLL (domain '" + domain + "' has no shell router)"));
            string message = $"Unknown action '{action}' for domain '{domain}': no handler found in {routed}. " + "Either the MCP tool declares the wrong domain, or no handler is deployed for it.";
            return JsonArgs.Error(message, action);
        }

        private readonly DraftingRouter drafting = new DraftingRouter();

        private readonly VehicleRouter vehicle = new VehicleRouter();

        private readonly GradingRouter grading = new GradingRouter();

        private readonly SiteRouter site = new SiteRouter();
    }
}
