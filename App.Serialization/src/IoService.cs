/*
 * Runs three file actions against the active Grasshopper canvas: saving its document to a .gh or
 * .ghx archive, loading an archive into a new document that replaces the current one, and
 * replacing the current document with an empty one. Execute routes the action name to a static
 * handler. Each handler returns a JSON string built through JsonArgs, holding either a failure
 * message or a success object. The handlers share no fields; each reads
 * Grasshopper.Instances.ActiveCanvas when it is called.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using GH_IO.Serialization;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Handles file-based input/output operations:
    ///   save_definition  – save the active definition to .gh / .ghx
    ///   open_definition  – open a .gh / .ghx file and activate it
    ///   new_canvas       – clear the canvas and start fresh
    /// </summary>
    internal sealed class IoService
    {
        public string Execute(JObject request, string action)
        {
            // The action is lower-cased before matching, so "Save_Definition" is routed the same
            // as "save_definition".
            switch (action.ToLowerInvariant())
            {
                case "save_definition": return SaveDefinition(request);
                case "open_definition": return OpenDefinition(request);
                case "new_canvas":      return NewCanvas();
                default:
                    return JsonArgs.Failure($"IoService: unknown action '{action}'.", null);
            }
        }

        /// <summary>
        /// Returns null when no canvas is active, so callers check for null before using the
        /// document.
        /// </summary>
        private static GH_Document GetDoc() => Grasshopper.Instances.ActiveCanvas?.Document;

        // ── save_definition ───────────────────────────────────────────────────────

        private static string SaveDefinition(JObject req)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string path   = JsonArgs.GetString(req, "path");
            string format = JsonArgs.GetString(req, "format")?.ToLowerInvariant();

            if (string.IsNullOrEmpty(path))
            {
                // Default to the currently loaded file path
                path = doc.FilePath;
                if (string.IsNullOrEmpty(path))
                    return JsonArgs.Failure("No file path specified and the definition has not been saved yet. Provide 'path'.", null);
            }

            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            // An extension already in the path wins over 'format'. The format only matters when
            // the path has no extension: for example, "out" with format "ghx" becomes "out.ghx",
            // and any other format gives "out.gh".
            if (string.IsNullOrEmpty(ext))
            {
                ext = format == "ghx" ? "ghx" : "gh";
                path = Path.ChangeExtension(path, ext);
            }

            // Missing folders are created. A bare file name has an empty directory part and skips
            // this step.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var archive = new GH_Archive();
            // The whole document is stored under the "Definition" key, which is the same key
            // OpenDefinition extracts.
            archive.AppendObject(doc, "Definition");
            bool written;
            // Only the extension ghx takes the first branch. The extension gh, and any other
            // extension such as txt, takes the second branch.
            if (string.Equals(ext, "ghx", StringComparison.OrdinalIgnoreCase))
                written = archive.WriteToFile(path, false, false);
            else
                written = archive.WriteToFile(path, true,  false);

            if (!written)
                return JsonArgs.Failure($"GH_Archive.WriteToFile failed for path: '{path}'.", null);

            // FilePath changes only after a successful write, so a later save with no 'path'
            // reuses this location.
            doc.FilePath = path;

            return JsonArgs.Serialize(new { success = true, path = path, message = $"Definition saved to '{path}'." });
        }

        // ── open_definition ───────────────────────────────────────────────────────

        private static string OpenDefinition(JObject req)
        {
            string path = JsonArgs.GetString(req, "path");
            if (string.IsNullOrEmpty(path))
                return JsonArgs.Failure("'path' is required.", null);

            if (!File.Exists(path))
                return JsonArgs.Failure($"File not found: '{path}'.", null);

            // The file is read and extracted before the canvas is touched, so an unreadable file
            // leaves the current document in place.
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(path))
                return JsonArgs.Failure($"Failed to read Grasshopper definition from '{path}'.", null);

            var newDoc = new GH_Document();
            if (!archive.ExtractObject(newDoc, "Definition"))
                return JsonArgs.Failure("Archive does not contain a valid Grasshopper definition.", null);

            newDoc.FilePath = path;

            // Swap into the running canvas
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas == null)
                return JsonArgs.Failure("No active Grasshopper canvas.", null);

            // The old document is disposed before the new one is assigned. The new document is
            // then enabled and a solution is started on it.
            canvas.Document?.Dispose();
            canvas.Document = newDoc;
            canvas.Document.Enabled = true;
            canvas.Document.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success    = true,
                path       = path,
                objectCount = newDoc.ObjectCount,
                message    = $"Opened '{Path.GetFileName(path)}' with {newDoc.ObjectCount} object(s)."
            });
        }

        // ── new_canvas ────────────────────────────────────────────────────────────

        private static string NewCanvas()
        {
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas == null)
                return JsonArgs.Failure("No active Grasshopper canvas.", null);

            // Unlike OpenDefinition, this swallows any exception from disposing the old document,
            // so the blank document is still installed.
            try { canvas.Document?.Dispose(); } catch { }

            var newDoc = new GH_Document();
            canvas.Document = newDoc;
            canvas.Document.Enabled = true;
            canvas.Document.NewSolution(false);

            return JsonArgs.Serialize(new { success = true, message = "New blank Grasshopper canvas created." });
        }
    }
}
