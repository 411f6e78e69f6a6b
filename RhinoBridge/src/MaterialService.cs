/*
 * Handles render material commands on the active Rhino document. Dispatch maps an action name to a
 * handler. Materials are created with optional diffuse, specular, transparency, shine and
 * reflectivity values, listed, assigned to objects, or edited in place. Assignment and editing
 * find a material by a case-insensitive name match against non-deleted entries. Because creation
 * never checks for an existing name, these lookups act on the first match in table order.
 */
using System;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace RhinoBridge
{
    /// <summary>
    /// Handles render material creation, assignment, and property updates.
    /// </summary>
    internal sealed class MaterialService
    {
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        public string Dispatch(JObject body, string action)
        {
            // The action is lowercased before matching, so it must be non-null.
            switch (action.ToLowerInvariant())
            {
                case "create":
                    return CreateMaterial(body);

                case "list":
                    return ListMaterials();

                case "assign":
                    return AssignMaterial(body);

                case "set_properties":
                    return SetMaterialProperties(body);

                default:
                    return ResultFactory.Err($"MaterialService: unknown action '{action}'.");
            }
        }

        private static string CreateMaterial(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Each property below is applied only when its key is present, so anything omitted
            // keeps the Material default.
            var mat = new Material { Name = name };

            // Diffuse / base color
            var color = ResultFactory.GetString(body, "color");
            if (!string.IsNullOrEmpty(color))
                mat.DiffuseColor = ColorTranslator.FromHtml(color);

            // Transparency (0 = opaque, 1 = fully transparent)
            var transparency = ResultFactory.GetDouble(body, "transparency");
            // Numeric values are passed through unchanged with no range clamping.
            if (transparency.HasValue)
                mat.Transparency = transparency.Value;

            // Shine / specular
            var shine = ResultFactory.GetDouble(body, "shine");
            if (shine.HasValue)
                mat.Shine = shine.Value;

            var specular = ResultFactory.GetString(body, "specularColor");
            if (!string.IsNullOrEmpty(specular))
                mat.SpecularColor = ColorTranslator.FromHtml(specular);

            // Reflectivity
            var reflection = ResultFactory.GetDouble(body, "reflection");
            if (reflection.HasValue)
                mat.Reflectivity = reflection.Value;

            // A negative index from Materials.Add means the table rejected the material, and it is
            // reported as an error.
            var matIndex = doc.Materials.Add(mat);
            if (matIndex < 0)
                return ResultFactory.Err($"Failed to create material '{name}'.");

            return ResultFactory.Ok(new { ok = true, index = matIndex, name,
                message = $"Material '{name}' created." });
        }

        private static string ListMaterials()
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            // Deleted entries are skipped, so the reported indexes can have gaps. Only the diffuse
            // color is reported, as an HTML color string.
            var mats = doc.Materials
                .Where(m => !m.IsDeleted)
                .Select(m => new
                {
                    index = m.Index,
                    name = m.Name,
                    color = ColorTranslator.ToHtml(m.DiffuseColor)
                })
                .ToList();

            return ResultFactory.Ok(new { ok = true, count = mats.Count, materials = mats });
        }

        private static string AssignMaterial(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var ids = ResultFactory.CollectStringArray(body, "objectIds");
            var matName = ResultFactory.GetString(body, "name");

            if (string.IsNullOrEmpty(matName))
                return ResultFactory.Err("'name' is required.");

            // The material is resolved before any object is touched, so an unknown name changes
            // nothing. With duplicate names, the first non-deleted match in table order wins.
            var mat = doc.Materials.FirstOrDefault(m => !m.IsDeleted && string.Equals(m.Name, matName, StringComparison.OrdinalIgnoreCase));
            if (mat == null)
                return ResultFactory.Err($"Material '{matName}' not found. Create it first with rhino.materials.create.");

            int assigned = 0;
            // An empty or missing objectIds list still succeeds, with assigned = 0. Bad or unknown
            // GUIDs are skipped and not reported back.
            foreach (var id in ids)
            {
                if (!Guid.TryParse(id, out var guid)) continue;
                var obj = doc.Objects.FindId(guid);
                if (obj == null) continue;
                obj.Attributes.MaterialIndex = mat.Index;
                // Without switching the source to the object, the object would keep taking its
                // material from elsewhere and the new MaterialIndex would have no visible effect.
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                // Attribute edits on the found object only reach the document once CommitChanges
                // is called.
                obj.CommitChanges();
                assigned++;
            }

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, assigned, name = matName,
                message = $"Assigned material '{matName}' to {assigned} object(s)." });
        }

        private static string SetMaterialProperties(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var name = ResultFactory.GetString(body, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Editing uses the same lookup as AssignMaterial, so a name shared by several
            // materials only ever updates the first one.
            var mat = doc.Materials.FirstOrDefault(m => !m.IsDeleted && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (mat == null)
                return ResultFactory.Err($"Material '{name}' not found.");

            var color = ResultFactory.GetString(body, "color");
            if (!string.IsNullOrEmpty(color))
                mat.DiffuseColor = ColorTranslator.FromHtml(color);

            var specular = ResultFactory.GetString(body, "specularColor");
            if (!string.IsNullOrEmpty(specular))
                mat.SpecularColor = ColorTranslator.FromHtml(specular);

            var transparency = ResultFactory.GetDouble(body, "transparency");
            if (transparency.HasValue)
                mat.Transparency = transparency.Value;

            var shine = ResultFactory.GetDouble(body, "shine");
            if (shine.HasValue)
                mat.Shine = shine.Value;

            var reflection = ResultFactory.GetDouble(body, "reflection");
            if (reflection.HasValue)
                mat.Reflectivity = reflection.Value;

            // The edited copy is written back to its own index. Objects already pointing at that
            // index pick up the change on the redraw that follows.
            doc.Materials.Modify(mat, mat.Index, true);
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, name, message = $"Updated material '{name}'." });
        }
    }
}
