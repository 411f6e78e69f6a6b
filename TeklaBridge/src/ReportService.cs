/*
 * Finds report template names on disk and produces report files from the open Tekla Structures
 * model, returning JSON. Template listing scans up to four Reports folders, built from the common
 * application data path and the XS_SYSTEM, XS_FIRM and XS_PROJECT environment variables, and needs
 * no model connection. Report creation connects through GetModel and picks a default output path
 * under the model folder when none is given. It then reports either on the listed objects, after
 * selecting them in the UI, or on the whole model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;

namespace TeklaBridge
{
    /// <summary>
    /// Handles report operations.
    /// </summary>
    internal static class ReportService
    {
        private static Model GetModel()
        {
            var model = new Model();
            if (!model.GetConnectionStatus())
                throw new InvalidOperationException("Tekla Structures is not running or the model is not open.");
            return model;
        }

        public static string ListReportTemplates()
        {
            // Report templates are stored as .rpt files in the Reports directory
            var reportDirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tekla Structures", "Reports"),
                Path.Combine(Environment.GetEnvironmentVariable("XS_SYSTEM") ?? "", "Reports"),
                Path.Combine(Environment.GetEnvironmentVariable("XS_FIRM") ?? "", "Reports"),
                Path.Combine(Environment.GetEnvironmentVariable("XS_PROJECT") ?? "", "Reports"),
            };

            var templates = new List<string>();
            foreach (var dir in reportDirs)
            {
                if (!Directory.Exists(dir)) continue;
                // Only top-level .rpt files are taken, and names keep their on-disk casing.
                foreach (var file in Directory.GetFiles(dir, "*.rpt", SearchOption.TopDirectoryOnly))
                {
                    templates.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            // Sort and de-duplicate
            templates.Sort(StringComparer.OrdinalIgnoreCase);
            // After the case-insensitive sort, names differing only in case sit next to each
            // other, so comparing each name with the one before it keeps one per run; for example,
            // Column, beam, Beam becomes one beam entry followed by Column.
            var unique = new List<string>();
            for (int i = 0; i < templates.Count; i++)
                if (i == 0 || !string.Equals(templates[i], templates[i - 1], StringComparison.OrdinalIgnoreCase))
                    unique.Add(templates[i]);

            return JsonConvert.SerializeObject(new { success = true, templateCount = unique.Count, templates = unique });
        }

        public static string CreateReport(JObject args)
        {
            var model = GetModel();
            var templateName = args["templateName"]?.ToString() ?? throw new ArgumentException("'templateName' is required.");
            var outputPath = args["outputPath"]?.ToString();
            var identifiers = args["identifiers"]?.ToObject<List<string>>();
            // outputFormat only sets the extension of a generated path and is echoed back; it is
            // not passed to the report call.
            var outputFormat = args["outputFormat"]?.ToString() ?? "txt";

            if (string.IsNullOrEmpty(outputPath))
            {
                var info = model.GetInfo();
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The timestamp keeps repeated runs of the same template from reusing a name,
                // unless two runs fall within the same second.
                outputPath = Path.Combine(info.ModelPath, $"{templateName}_{ts}.{outputFormat}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

            bool created;
            if (identifiers != null && identifiers.Count > 0)
            {
                var objects = new System.Collections.ArrayList();
                foreach (var idStr in identifiers)
                {
                    // Identifiers that fail to parse or match no object are dropped without an
                    // error entry.
                    if (int.TryParse(idStr, out var id))
                    {
                        var obj = model.SelectModelObject(new Tekla.Structures.Identifier(id));
                        if (obj != null) objects.Add(obj);
                    }
                }
                // CreateReportFromSelected works on the current model selection, so the selection
                // is replaced with the resolved objects first.
                new Tekla.Structures.Model.UI.ModelObjectSelector().Select(objects);
                created = Operation.CreateReportFromSelected(templateName, outputPath, " ", " ", " ");
            }
            else
            {
                created = Operation.CreateReportFromAll(templateName, outputPath, " ", " ", " ");
            }

            // A false return becomes an exception, which the dispatcher's catch turns into an
            // error response carrying this message.
            if (!created)
                throw new InvalidOperationException($"Report creation failed for template '{templateName}'.");

            return JsonConvert.SerializeObject(new { success = true, templateName, outputPath, outputFormat });
        }
    }
}
