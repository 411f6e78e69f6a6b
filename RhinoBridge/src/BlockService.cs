/*
 * Manages block (instance) definitions in the active Rhino document. Execute lowercases the action
 * and routes it to one of three tasks: creating a definition from existing objects, inserting an
 * instance of a definition by name, or listing the definitions that are not deleted. Creation
 * copies the geometry and attributes of the resolved objects into a new definition and can then
 * delete the source objects. Insertion finds the definition by name and places it with a
 * scale-then-translate transform. Each path reads RhinoDoc.ActiveDoc afresh and reports its result
 * or error as a JSON string from ResultFactory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>Block (instance definition) create + insert + list. Routes by
    /// "action".</summary>
    internal sealed class BlockService
    {
        public string Execute(JObject p, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "create_definition": return CreateDefinition(p);
                case "insert":            return InsertInstance(p);
                case "list_definitions":  return ListDefinitions();
                default:
                    return ResultFactory.Err("BlockService: unknown action '" + action + "'.");
            }
        }

        /// <summary>
        /// Evaluated on every access; each method copies it into a local once and returns an error
        /// when it is null.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>Create a reusable block definition from existing objects.</summary>
        private static string CreateDefinition(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var name = ResultFactory.GetString(p, "name");
            var ids = ResultFactory.GetStringArray(p, "objectIds");
            if (string.IsNullOrEmpty(name)) return ResultFactory.Err("'name' is required.");
            if (ids.Length == 0) return ResultFactory.Err("'objectIds' needs at least 1 object.");

            var basePoint = ResultFactory.GetPoint3d(p, "basePoint");

            var geometries = new List<Rhino.Geometry.GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            var usedIds = new List<string>();
            // The three lists grow together, so index i in geometries, attributes and usedIds
            // refers to the same source object. Ids that fail to parse or resolve to no object or
            // geometry are dropped from all three.
            foreach (var s in ids)
            {
                if (Guid.TryParse(s, out var g))
                {
                    var ro = doc.Objects.FindId(g);
                    if (ro?.Geometry != null)
                    {
                        geometries.Add(ro.Geometry);
                        attributes.Add(ro.Attributes);
                        usedIds.Add(s);
                    }
                }
            }
            if (geometries.Count == 0)
                return ResultFactory.Err("Could not resolve any objects from 'objectIds'.");

            // The base point becomes the definition's insertion origin. A negative index signals
            // failure, and the message names a duplicate definition name as a possible cause.
            var idx = doc.InstanceDefinitions.Add(name, "Block '" + name + "'", basePoint, geometries, attributes);
            if (idx < 0)
                return ResultFactory.Err("Failed to create block definition '" + name + "' — a definition with that name may already exist.");

            // Deletion runs only after the definition exists, so a failed create leaves the
            // originals in place. It defaults to true and removes only the ids that actually
            // resolved.
            var deleteOriginals = ResultFactory.GetBool(p, "deleteOriginals", true);
            if (deleteOriginals)
                RhinoObjectUtilities.DeleteObjects(doc, usedIds);

            doc.Views.Redraw();
            return ResultFactory.ToJson(new
            {
                ok = true,
                definitionName = name,
                definitionIndex = idx,
                objectCount = geometries.Count,
                message = string.Format("Block definition '{0}' created from {1} object(s).", name, geometries.Count),
            });
        }

        /// <summary>Insert an instance of a block definition into the document.</summary>
        private static string InsertInstance(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var name = ResultFactory.GetString(p, "name");
            if (string.IsNullOrEmpty(name)) return ResultFactory.Err("'name' is required.");

            InstanceDefinition def = null;
            // Name matching ignores case and skips deleted definitions; the first live match is
            // used.
            foreach (var idef in doc.InstanceDefinitions)
            {
                if (!idef.IsDeleted && string.Equals(idef.Name, name, StringComparison.OrdinalIgnoreCase))
                { def = idef; break; }
            }
            if (def == null) return ResultFactory.Err("Block definition '" + name + "' not found.");

            var position = ResultFactory.GetPoint3d(p, "position");
            var scale = ResultFactory.GetDouble(p, "scale") ?? 1.0;

            // Transform products apply right to left, so geometry is scaled about the world origin
            // first and then moved. With scale 2 and position (10,0,0), a definition point at
            // (1,0,0) lands at (12,0,0). A scale within 1e-9 of 1 skips the scale step.
            var xform = Transform.Translation(new Vector3d(position.X, position.Y, position.Z));
            if (Math.Abs(scale - 1.0) > 1e-9)
            {
                xform = xform * Transform.Scale(Point3d.Origin, scale);
            }

            // The attributes are built here rather than through
            // RhinoObjectUtilities.CreateAttributes, and any field not set keeps its
            // ObjectAttributes default.
            var useColor = new ObjectAttributes();
            var layerName = ResultFactory.GetString(p, "layer");
            var instanceName = ResultFactory.GetString(p, "instanceName");
            var colorHex = ResultFactory.GetString(p, "color");
            if (!string.IsNullOrEmpty(layerName))
            {
                int li = LayerService.EnsureLayerPath(doc, layerName);
                useColor.LayerIndex = li;
            }
            if (!string.IsNullOrEmpty(instanceName)) useColor.Name = instanceName;
            if (!string.IsNullOrEmpty(colorHex))
            {
                // ObjectColor is applied only when the color source is the object itself, so the
                // source is switched first; FromHtml parses strings such as "#FF0000".
                useColor.ColorSource = ObjectColorSource.ColorFromObject;
                useColor.ObjectColor = System.Drawing.ColorTranslator.FromHtml(colorHex);
            }

            var id = doc.Objects.AddInstanceObject(def.Index, xform, useColor);
            if (id == Guid.Empty)
                return ResultFactory.Err("Failed to insert block instance.");

            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created = new[] { id.ToString() }, message = "Inserted instance of '" + name + "'." });
        }

        /// <summary>List all block definitions in the document.</summary>
        private static string ListDefinitions()
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var list = new List<object>();
            foreach (var def in doc.InstanceDefinitions)
            {
                // Deleted definitions remain in the table, so they are filtered out here and count
                // reflects only the live ones.
                if (def.IsDeleted) continue;
                list.Add(new { index = def.Index, name = def.Name, objectCount = def.ObjectCount });
            }
            return ResultFactory.ToJson(new { ok = true, count = list.Count, definitions = list });
        }
    }
}
