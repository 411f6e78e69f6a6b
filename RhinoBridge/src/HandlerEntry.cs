using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RhinoBridge;

namespace JalraRel.RhinoMcp.Handler
{
    /// <summary>Entry point that hands a raw request string to the router.</summary>
    public static class HandlerEntry
    {
        public static string Handle(string request)
        {
            // Grasshopper's domains that the Rhino router does not claim go to the Grasshopper router;
            // every other request, a malformed one included, goes to the Rhino router.
            if (GrasshopperDomains.Contains(DomainOf(request))) return GrasshopperRouter.Route(request);
            return Router.Route(request);
        }

        private static readonly RequestRouter Router = new RequestRouter();

        private static readonly App.Serialization.Router GrasshopperRouter = new App.Serialization.Router();

        private static readonly HashSet<string> GrasshopperDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "canvas", "component", "params", "parameter", "slider", "panel", "script", "code", "python", "csharp",
            "io", "file", "definition", "tree", "datatree", "structure", "bake", "rhino",
        };

        private static string DomainOf(string request)
        {
            try { return JObject.Parse(request)["domain"]?.ToString() ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }
    }
}
