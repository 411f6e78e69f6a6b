/*
 * Handles document-level bridge requests for the active Rhino document: a health check, a summary,
 * export, import, save and save-as. DispatchAction matches the action name case-insensitively and
 * passes the raw request to a private handler, each returning a ResultFactory string. Export and
 * import run Rhino command scripts with the file path embedded in quotes, so paths are screened by
 * IsUnsafeScriptPath first; export also drives the document's selection, clearing it before and
 * after. Saving calls WriteFile directly, and save falls back to save-as when the document has no
 * path yet.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace RhinoBridge
{
    internal sealed class DocumentService
    {
        public string DispatchAction(JObject request, string action)
        {
            // Invariant-culture lowercasing makes matching independent of case and locale; unknown
            // names return a failure naming this service and the action.
            switch (action.ToLowerInvariant())
            {
                case "ping":
                    return Ping();

                case "doc_info":
                    return DocInfo();

                case "export":
                    return ExportGeometry(request);

                case "import":
                    return ImportGeometry(request);

                case "save":
                    return SaveDocument(request);

                case "save_as":
                    return SaveDocumentAs(request);

                default:
                    return ResultFactory.Fail(
                        "DocumentService: unknown action '" + action + "'.");
            }
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static RhinoDoc ActiveDoc
        {
            // Read fresh on each access so every request uses whichever document is active at that
            // moment.
            get { return RhinoDoc.ActiveDoc; }
        }

        private static bool IsUnsafeScriptPath(string path)
        {
            // The path is spliced between double quotes in a command script, so a quote would end
            // the argument early and a carriage return or line feed would end the command line,
            // turning the rest into further input. A path such as C:\a"b.obj is therefore
            // rejected.
            return path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0;
        }

        // -----------------------------------------------------------------
        // ping — health check with Rhino version and document summary
        // -----------------------------------------------------------------
        private static string Ping()
        {
            // Unlike the other handlers, ping succeeds with no document open: the name falls back
            // to "(none)" and path and units come back null, so liveness and the Rhino version are
            // always reported.
            var doc = ActiveDoc;
            return ResultFactory.Ok(new
            {
                alive      = true,
                message    = "JalraRel Rhino MCP is alive.",
                rhino      = RhinoApp.Version.ToString(),
                docName    = doc?.Name ?? "(none)",
                docPath    = doc?.Path,
                docUnits   = doc != null ? doc.ModelUnitSystem.ToString() : null
            });
        }

        // -----------------------------------------------------------------
        // doc_info — detailed information about the active document
        // -----------------------------------------------------------------
        private static string DocInfo()
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            // modified is the document's unsaved-changes flag, so a caller can use it to decide
            // whether to send save.
            return ResultFactory.Ok(new
            {
                success           = true,
                name              = doc.Name,
                path              = doc.Path,
                units             = doc.ModelUnitSystem.ToString(),
                absoluteTolerance = doc.ModelAbsoluteTolerance,
                objectCount       = doc.Objects.Count,
                layerCount        = doc.Layers.Count,
                namedViewCount    = doc.NamedViews.Count,
                modified          = doc.Modified
            });
        }

        // -----------------------------------------------------------------
        // export — export selected objects (or whole doc) to a file path
        // Params: path (required), objectIds (optional array)
        // -----------------------------------------------------------------
        private static string ExportGeometry(JObject request)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            string path       = ResultFactory.GetString(request, "path");
            // The Length check below relies on an absent objectIds yielding an empty array rather
            // than null; an empty array means the whole document is exported.
            string[] idStrings = ResultFactory.GetStringArray(request, "objectIds");

            if (string.IsNullOrEmpty(path))
                return ResultFactory.Fail("'path' is required.");

            if (IsUnsafeScriptPath(path))
                return ResultFactory.Fail("'path' must not contain quotes or line breaks.");

            // selected counts objects actually selected, and ran stays false whenever nothing was
            // selected because the && short-circuits before RunScript.
            int selected = 0;
            bool ran;
            // Clearing the selection first matters because -Export writes whatever is selected;
            // without it, objects the user already had selected would be exported too.
            if (idStrings.Length > 0)
            {
                // Select objects by ID for export
                doc.Objects.UnselectAll();
                // Malformed strings and IDs that Select rejects are skipped silently; for example
                // three IDs where one is malformed and one is unknown give selected = 1, and the
                // export goes ahead with that one object.
                foreach (var idStr in idStrings)
                {
                    Guid id;
                    if (Guid.TryParse(idStr, out id) && doc.Objects.Select(id))
                        selected++;
                }
                // The dash form runs Export without a dialog and _Enter accepts the default
                // options; the selection is cleared afterwards so the user is not left with a
                // changed selection.
                ran = selected > 0 && RhinoApp.RunScript("-Export \"" + path + "\" _Enter", false);
                doc.Objects.UnselectAll();
            }
            else
            {
                // Select every object so the whole document is exported
                doc.Objects.UnselectAll();
                foreach (var obj in doc.Objects)
                {
                    // A zero return from Select means the object did not become selected, so it is
                    // not counted; if that holds for every object, selected stays 0 and no export
                    // is attempted.
                    if (obj.Select(true) != 0)
                        selected++;
                }
                ran = selected > 0 && RhinoApp.RunScript("-Export \"" + path + "\" _Enter", false);
                doc.Objects.UnselectAll();
            }

            // Checked before ran so an empty selection reports "No objects to export." rather than
            // a generic export failure.
            if (selected == 0)
                return ResultFactory.Fail("No objects to export.");

            if (!ran)
                return ResultFactory.Fail("Export to '" + path + "' failed.");

            return ResultFactory.Ok(new
            {
                success = true,
                path    = path,
                message = "Exported to '" + path + "'."
            });
        }

        // -----------------------------------------------------------------
        // import — import a file into the active document
        // Params: path (required, must point to an existing readable file)
        // -----------------------------------------------------------------
        private static string ImportGeometry(JObject request)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            string path = ResultFactory.GetString(request, "path");
            if (string.IsNullOrEmpty(path))
                return ResultFactory.Fail("'path' is required.");

            // Existence and the quoting check must both pass before any script runs.
            if (!System.IO.File.Exists(path))
                return ResultFactory.Fail("File not found: '" + path + "'.");

            if (IsUnsafeScriptPath(path))
                return ResultFactory.Fail("'path' must not contain quotes or line breaks.");

            // Objects added are measured as the change in the object count around the import, so
            // the figure is net: 120 before and 135 after gives objectsAdded = 15.
            int before = doc.Objects.Count;
            // RunScript's return value is not read; the outcome shows only through the count
            // difference below, so an import that adds nothing reports 0 objects added.
            RhinoApp.RunScript("-Import \"" + path + "\" _Enter", false);
            int after  = doc.Objects.Count;
            int added  = after - before;

            doc.Views.Redraw();

            return ResultFactory.Ok(new
            {
                success   = true,
                path      = path,
                objectsAdded = added,
                message   = string.Format("Imported '{0}' — {1} object(s) added.", path, added)
            });
        }

        // -----------------------------------------------------------------
        // save — save to current path; falls back to save_as if no path set
        // Params: path (optional — used as fallback when doc has no path)
        // -----------------------------------------------------------------
        private static string SaveDocument(JObject request)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            // With no stored path, the request's own 'path' is used through save-as, so a missing
            // 'path' yields save_as's "required" error.
            if (string.IsNullOrEmpty(doc.Path))
            {
                // No saved location — delegate to save_as
                return SaveDocumentAs(request);
            }

            // WriteFile takes the path directly rather than through a command script, so no
            // quoting check is needed; default FileWriteOptions are used.
            bool ok = doc.WriteFile(doc.Path, new FileWriteOptions());
            if (!ok)
                return ResultFactory.Fail("Failed to save document to '" + doc.Path + "'.");

            return ResultFactory.Ok(new
            {
                success = true,
                path    = doc.Path,
                message = "Saved '" + doc.Path + "'."
            });
        }

        // -----------------------------------------------------------------
        // save_as — save document to a specified path
        // Params: path (required)
        // -----------------------------------------------------------------
        private static string SaveDocumentAs(JObject request)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            string path = ResultFactory.GetString(request, "path");
            if (string.IsNullOrEmpty(path))
                return ResultFactory.Fail("'path' is required for save_as.");

            // The path is written exactly as given; the failure message and the success reply both
            // name the requested path.
            bool ok = doc.WriteFile(path, new FileWriteOptions());
            if (!ok)
                return ResultFactory.Fail("Failed to save document to '" + path + "'.");

            return ResultFactory.Ok(new
            {
                success = true,
                path    = path,
                message = "Saved as '" + path + "'."
            });
        }
    }
}
