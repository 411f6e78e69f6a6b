/*
 * Turns one JSON request string into a call on one of nineteen service objects and returns that
 * service's string result unchanged. The "domain" field picks the service through case-insensitive
 * alias sets, and the "action" field is passed through as-is for the service to interpret. The
 * router keeps one instance of each service for its whole lifetime, so every request routed
 * through the same router reaches the same service objects. Every failure, whether an unknown
 * domain or an exception thrown while parsing or inside a service, comes back as a
 * ResultFactory.Err string rather than an exception.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RhinoBridge
{
    /// <summary>
    /// Parses a JSON request and dispatches its "action" to the service
    /// that handles the request's "domain".
    /// </summary>
    internal sealed class RequestRouter
    {
        /// <summary>
        /// Returns the first matching service's result, or an error string. The caller never has to
        /// catch anything because every exception is turned into an error string below.
        /// </summary>
        public string Route(string json)
        {
            try
            {
                // Throws for malformed JSON or for a top-level value that is not an object, such
                // as an array; the catch block turns either case into a "Router error" result.
                JObject payload = JObject.Parse(json);
                // A missing "action" or "domain" key becomes an empty string rather than null, so
                // the HashSet lookups below and the services' action switches never receive null.
                string action = payload["action"]?.ToString() ?? string.Empty;
                string domain = payload["domain"]?.ToString() ?? string.Empty;

                // No alias appears in two of the sets, so at most one test can succeed and the
                // order of these checks does not change which service is chosen. Matching ignores
                // case, so "XForm" and "xform" both reach the transform service.
                if (CommandDomains.Contains(domain))    return commandService.Execute(payload, action);
                if (CPlaneDomains.Contains(domain))     return cplaneService.Execute(payload, action);
                if (VisibilityDomains.Contains(domain)) return visibilityService.Execute(payload, action);
                if (MeasureDomains.Contains(domain))    return measureService.Execute(payload, action);
                if (SelectionDomains.Contains(domain))  return selectionService.Dispatch(payload, action);
                if (AttributeDomains.Contains(domain))  return userTextService.Execute(payload, action);
                if (GroupDomains.Contains(domain))      return groupService.Dispatch(payload, action);
                if (BlockDomains.Contains(domain))      return blockService.Execute(payload, action);
                if (MaterialDomains.Contains(domain))   return materialService.Dispatch(payload, action);
                if (AnnotationDomains.Contains(domain)) return annotationService.Execute(payload, action);
                if (MeshDomains.Contains(domain))       return meshService.Execute(payload, action);
                if (DisplayDomains.Contains(domain))    return displayService.HandleAction(payload, action);
                if (TransformDomains.Contains(domain))  return transformService.Route(payload, action);
                if (GeometryDomains.Contains(domain))   return geometryService.RunAction(payload, action);
                if (CurveDomains.Contains(domain))      return curveService.Execute(payload, action);
                if (ObjectDomains.Contains(domain))     return objectService.Execute(payload, action);
                if (LayerDomains.Contains(domain))      return layerService.Dispatch(payload, action);
                if (ViewDomains.Contains(domain))       return viewService.Execute(payload, action);
                // DocumentDomains contains the empty string, so a request with no "domain" key, or
                // with an empty one, falls through to the document service instead of the
                // unknown-domain error.
                if (DocumentDomains.Contains(domain))   return documentService.DispatchAction(payload, action);

                // The message lists only one name per domain; the alias sets below accept more,
                // such as "cmd", "geo" or "usertext".
                return ResultFactory.Err($"Unknown domain '{domain}'. Supported: document, objects, transform, geometry, curve, layers, views, command, cplane, visibility, measure, selection, attributes, groups, blocks, materials, annotation, mesh, display.");
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the type and stack trace are dropped.
                return ResultFactory.Err("Router error: " + ex.Message);
            }
        }

        // ── services ──────────────────────────────────────────────────────────

        private readonly DocumentService   documentService   = new DocumentService();
        /// <summary>
        /// Each service is created once together with the router and reused for every request. Any
        /// state a service keeps therefore persists between calls that go through the same router.
        /// </summary>
        private readonly ObjectService     objectService     = new ObjectService();
        private readonly TransformService  transformService  = new TransformService();
        private readonly GeometryService   geometryService   = new GeometryService();
        private readonly CurveService      curveService      = new CurveService();
        private readonly LayerService      layerService      = new LayerService();
        private readonly ViewService       viewService       = new ViewService();
        private readonly CommandService    commandService    = new CommandService();
        private readonly CPlaneService     cplaneService     = new CPlaneService();
        private readonly VisibilityService visibilityService = new VisibilityService();
        private readonly MeasureService    measureService    = new MeasureService();
        private readonly SelectionService  selectionService  = new SelectionService();
        private readonly UserTextService   userTextService   = new UserTextService();
        private readonly GroupService      groupService      = new GroupService();
        private readonly BlockService      blockService      = new BlockService();
        private readonly MaterialService   materialService   = new MaterialService();
        private readonly AnnotationService annotationService = new AnnotationService();
        private readonly MeshService       meshService       = new MeshService();
        private readonly DisplayService    displayService    = new DisplayService();

        // ── domain aliases ────────────────────────────────────────────────────

        private static readonly HashSet<string> DocumentDomains   = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "document", "doc", "" };
        /// <summary>
        /// Each alias set is static and compares with OrdinalIgnoreCase, so lookups ignore case
        /// without culture rules. To add an alias, put it in exactly one set; putting it in two
        /// sets would make the earlier check in Route win.
        /// </summary>
        private static readonly HashSet<string> ObjectDomains     = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "objects", "object" };
        private static readonly HashSet<string> TransformDomains  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "transform", "xform" };
        private static readonly HashSet<string> GeometryDomains   = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "geometry", "geo" };
        private static readonly HashSet<string> CurveDomains      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "curve", "curves" };
        private static readonly HashSet<string> LayerDomains      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "layers", "layer" };
        private static readonly HashSet<string> ViewDomains       = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "views", "view" };
        private static readonly HashSet<string> CommandDomains    = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "command", "cmd" };
        private static readonly HashSet<string> CPlaneDomains     = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "cplane", "constructionplane" };
        private static readonly HashSet<string> VisibilityDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "visibility", "vis" };
        private static readonly HashSet<string> MeasureDomains    = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "measure", "measurement" };
        private static readonly HashSet<string> SelectionDomains  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "selection", "select" };
        private static readonly HashSet<string> AttributeDomains  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "attributes", "usertext" };
        private static readonly HashSet<string> GroupDomains      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "groups", "group" };
        private static readonly HashSet<string> BlockDomains      = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "blocks", "block" };
        private static readonly HashSet<string> MaterialDomains   = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "materials", "material" };
        private static readonly HashSet<string> AnnotationDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "annotation", "annotations" };
        /// <summary>
        /// "mesh" is the only alias here, so "meshes" is rejected as an unknown domain.
        /// </summary>
        private static readonly HashSet<string> MeshDomains       = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "mesh" };
        /// <summary>
        /// "viewport" goes to the display service, while "view" and "views" go to the view service.
        /// </summary>
        private static readonly HashSet<string> DisplayDomains    = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "display", "viewport" };
    }
}
