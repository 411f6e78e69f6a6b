using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NavisworksBridge;

namespace JalraRel.Navisworks.Handler
{
    /// <summary>
    /// Single entry class for the JalraRel C# bridge. Hands the request JSON to the request
    /// router and returns its result JSON.
    /// </summary>
    public static class HandlerEntry
    {
        /// <summary>
        /// Request parsing, dispatch and error shaping all happen in the router; this entry only
        /// forwards the JSON.
        /// </summary>
        public static string Handle(string requestJson) =>
            NavisworksRequestRouter.HandleRequest(requestJson);
    }
}
