using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Shared helpers for building `ObjectAttributes` from a JObject
    /// and parsing GUIDs into geometry.
    /// </summary>
    internal static class RhinoObjectUtilities
    {
        /// <summary>
        /// Build ObjectAttributes from layer/color/name keys in a JObject.
        /// </summary>
        public static ObjectAttributes CreateAttributes(JObject body, RhinoDoc doc)
        {
            // Every key is optional; a missing or empty one leaves the default attribute, so an
            // empty body gives plain default attributes.
            var attrs = new ObjectAttributes();
            var layer = ResultFactory.GetString(body, "layer");
            var name = ResultFactory.GetString(body, "name");
            var color = ResultFactory.GetString(body, "color");

            // A layer path that does not exist yet is created here, so building attributes can add
            // layers to the document.
            if (!string.IsNullOrEmpty(layer))
                attrs.LayerIndex = LayerService.EnsureLayerPath(doc, layer);
            if (!string.IsNullOrEmpty(name))
                attrs.Name = name;
            if (!string.IsNullOrEmpty(color))
            {
                // Without switching the colour source to the object, the object colour set below
                // would be ignored in favour of the layer colour.
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                // An unparsable colour string makes FromHtml throw, which propagates to the caller
                // rather than being skipped.
                attrs.ObjectColor = ColorTranslator.FromHtml(color);
            }
            return attrs;
        }

        /// <summary>
        /// Find a single Curve by GUID string, or null.
        /// </summary>
        public static Curve FindCurve(RhinoDoc doc, string idStr)
        {
            // Empty, malformed or unknown IDs all yield null, so callers cannot tell these cases
            // apart.
            if (string.IsNullOrEmpty(idStr)) return null;
            if (!Guid.TryParse(idStr, out var id)) return null;
            var obj = doc.Objects.FindId(id);
            return obj?.Geometry as Curve;
        }

        /// <summary>
        /// Find multiple Curves by GUID strings. Skips unresolvable GUIDs.
        /// </summary>
        public static List<Curve> FindCurves(RhinoDoc doc, IEnumerable<string> ids)
        {
            var result = new List<Curve>();
            foreach (var s in ids)
            {
                var c = FindCurve(doc, s);
                if (c != null) result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Find a single Brep by GUID string, or null.
        /// </summary>
        public static Brep FindBrep(RhinoDoc doc, string idStr)
        {
            if (string.IsNullOrEmpty(idStr)) return null;
            if (!Guid.TryParse(idStr, out var id)) return null;
            var obj = doc.Objects.FindId(id);
            if (obj?.Geometry is Brep b) return b;
            // Extrusions and surfaces are converted, so the returned Brep is a new copy and edits
            // to it do not reach the document object.
            if (obj?.Geometry is Extrusion ex) return ex.ToBrep();
            if (obj?.Geometry is Surface s) return s.ToBrep();
            return null;
        }

        /// <summary>
        /// Find multiple Breps by GUID strings. Skips unresolvable GUIDs.
        /// </summary>
        public static List<Brep> FindBreps(RhinoDoc doc, IEnumerable<string> ids)
        {
            var result = new List<Brep>();
            foreach (var s in ids)
            {
                // Unresolvable IDs are dropped silently, so the result can be shorter than the
                // input and positions do not line up with it.
                var b = FindBrep(doc, s);
                if (b != null) result.Add(b);
            }
            return result;
        }

        /// <summary>
        /// Add multiple Breps to the Rhino document, return their GUIDs.
        /// </summary>
        public static List<Guid> AddBreps(RhinoDoc doc, IEnumerable<Brep> breps, ObjectAttributes attrs)
        {
            var ids = new List<Guid>();
            foreach (var b in breps)
            {
                var id = doc.Objects.AddBrep(b, attrs);
                // A failed add is skipped, so the returned list may have fewer IDs than Breps
                // passed in.
                if (id != Guid.Empty) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Delete objects by GUID strings from the Rhino document.
        /// </summary>
        public static void DeleteObjects(RhinoDoc doc, IEnumerable<string> ids)
        {
            foreach (var s in ids)
            {
                // Malformed IDs are skipped without error; there is no report of how many objects
                // were removed.
                if (Guid.TryParse(s, out var id))
                    doc.Objects.Delete(id, true);
            }
        }
    }
}
