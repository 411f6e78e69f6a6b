/*
 * Parses a raw JSON command, reads its domain and action fields, and forwards the parsed object to
 * one of six services chosen by the domain, returning that service's JSON reply. Each domain set
 * holds several aliases matched without regard to case. The services are created once per Router
 * and reused on every call. An exception raised while parsing or inside a service is caught and
 * turned into a failure reply instead of propagating to the caller.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Routes incoming MCP commands to the appropriate domain service.
    /// Domains and their services:
    ///   canvas.*   – CanvasService
    ///   params.*   – ParamsService
    ///   geometry.* – GeometryService
    ///   script.*   – ScriptService
    ///   io.*       – IoService
    ///   tree.*     – TreeService
    /// </summary>
    internal sealed class Router
    {
        /// <summary>
        /// Services live as long as the Router, so any state a service holds carries over from one
        /// command to the next.
        /// </summary>
        private readonly CanvasService             _canvas      = new CanvasService();
        private readonly ParamsService             _parameters  = new ParamsService();
        private readonly GeometryService           _geometry    = new GeometryService();
        private readonly ScriptService             _scripts     = new ScriptService();
        private readonly IoService                 _io          = new IoService();
        private readonly TreeService               _trees       = new TreeService();

        /// <summary>
        /// The empty string is a member, so a command with no domain field is handled by the canvas
        /// service.
        /// </summary>
        private static readonly HashSet<string> CanvasDomains     = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "canvas", "document", "component", "" };
        private static readonly HashSet<string> ParamDomains      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "params", "parameter", "slider", "panel" };
        private static readonly HashSet<string> GeometryDomains   = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "geometry", "geo", "bake", "rhino" };
        private static readonly HashSet<string> ScriptDomains     = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "script", "code", "python", "csharp" };
        private static readonly HashSet<string> IoDomains         = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "io", "file", "definition" };
        private static readonly HashSet<string> TreeDomains       = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "tree", "datatree", "structure" };

        public string Route(string rawJson)
        {
            try
            {
                // A body that is not a JSON object throws here and is reported through the catch
                // below.
                var req    = JObject.Parse(rawJson);
                string domain = req["domain"]?.ToString() ?? string.Empty;
                string action = req["action"]?.ToString() ?? string.Empty;

                // No alias appears in two sets, so the order of these checks does not change which
                // service answers.
                if (TreeDomains.Contains(domain))
                    return _trees.Execute(req, action);
                if (CanvasDomains.Contains(domain))
                    return _canvas.ExecuteAction(req, action);
                if (ParamDomains.Contains(domain))
                    return _parameters.Execute(req, action);
                if (GeometryDomains.Contains(domain))
                    return _geometry.Execute(req, action);
                if (ScriptDomains.Contains(domain))
                    return _scripts.Execute(req, action);
                if (IoDomains.Contains(domain))
                    return _io.Execute(req, action);

                return JsonArgs.Failure($"Unknown domain '{domain}'. Supported: canvas, params, geometry, script, io, tree.", null);
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, and the stack trace is dropped.
                return JsonArgs.Failure($"Router error: {ex.Message}", null);
            }
        }
    }
}
