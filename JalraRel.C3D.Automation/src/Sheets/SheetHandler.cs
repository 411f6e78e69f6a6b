/*
 * Translates sheet-related requests into operations on an AutoCAD drawing database and reports
 * each outcome as a JSON string with a success flag. Execute picks one operation from the
 * request's flags, and each operation reads the layout dictionary through the caller's
 * transaction. Every operation catches its own exceptions and turns them into an error JSON rather
 * than throwing. Creating and deleting layouts go through the active layout manager. A sheet set
 * is exported as an XML file built from the current layout names. Viewport changes persist only if
 * the caller later commits the transaction.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Newtonsoft.Json;
namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// Handles sheet set and layout management operations:
    ///   create_sheet, delete_sheet, create_sheet_set,
    ///   list_layouts, list_viewports, add_viewport
    /// </summary>
    public static class SheetHandler
    {
        /// <summary>
        /// Flags are tested in a fixed order and the first true one wins, so a request with several
        /// flags set runs only the earliest matching operation. Ping is answered before any
        /// database access.
        /// </summary>
        public static string Execute(
            SheetRequest req,
            Transaction tr,
            Database db)
        {
            if (req == null) return Error("Null request.");

            if (req.IsPing)
                return JsonConvert.SerializeObject(new { success = true, message = "pong" });

            if (req.IsListLayouts)
                return ListLayouts(tr, db);

            if (req.IsCreateSheet)
                return CreateSheet(req, tr, db);

            if (req.IsDeleteSheet)
                return DeleteSheet(req.LayoutName, tr, db);

            if (req.IsCreateSheetSet)
                return CreateSheetSet(req, tr, db);

            if (req.IsListViewports)
                return ListViewports(req.LayoutName, tr, db);

            if (req.IsAddViewport)
                return AddViewport(req, tr, db);

            // Reached when no flag is set; the raw Action text is echoed so the caller can see
            // what was not recognised.
            return Error($"Unknown action '{req.Action}'.");
        }

        // ---------------------------------------------------------------
        // SHEET OPERATIONS
        // ---------------------------------------------------------------

        private static string ListLayouts(Transaction tr, Database db)
        {
            var result = new List<object>();
            try
            {
                // Every dictionary entry is visited, so the output follows the dictionary's own
                // iteration order rather than being sorted by tab order.
                var lm = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);

                foreach (DBDictionaryEntry entry in lm)
                {
                    // The model space entry is excluded by a case-insensitive comparison, so only
                    // paper space layouts are reported.
                    if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Entries that do not open as a Layout are skipped silently instead of failing
                    // the whole listing.
                    var layout = tr.GetObject(entry.Value, OpenMode.ForRead) as Layout;
                    if (layout == null) continue;

                    // Units is the enum name of the plot paper units, not a number.
                    result.Add(new
                    {
                        name     = layout.LayoutName,
                        tabOrder = layout.TabOrder,
                        units    = layout.PlotPaperUnits.ToString()
                    });
                }

                return JsonConvert.SerializeObject(new { success = true, layouts = result });
            }
            catch (Exception ex)
            {
                return Error($"list_layouts: {ex.Message}");
            }
        }

        private static string CreateSheet(
            SheetRequest req, Transaction tr, Database db)
        {
            // The `??` chain only falls through on null, so an explicitly empty LayoutName is
            // kept. With no name or title and SheetNumber "C-101", the name becomes "Sheet-C-101".
            // With all three null, it becomes "Sheet-1".
            string name = req.LayoutName ?? req.SheetTitle ?? $"Sheet-{req.SheetNumber ?? "1"}";
            // This catches an empty or whitespace name given explicitly, since the fallback chain
            // never yields one on its own.
            if (string.IsNullOrWhiteSpace(name))
                return Error("layoutName (or name) is required for create_sheet.");

            try
            {
                // The duplicate check runs before CreateLayout so a clash returns a readable error
                // instead of an exception from the layout manager.
                var lm = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;

                // Check for duplicate
                if (lm.Contains(name))
                    return Error($"Layout '{name}' already exists.");

                // Use AutoCAD layout manager to create the layout
                ObjectId newLayoutId = LayoutManager.Current.CreateLayout(name);

                // A null here means the new id did not resolve to a Layout; the error is returned
                // without deleting the layout that was just created.
                var layout = tr.GetObject(newLayoutId, OpenMode.ForWrite) as Layout;
                if (layout == null)
                    return Error("Failed to open newly created layout for write.");

                // The script text is only returned in the response; nothing in this method runs
                // it.
                string lisp = BuildCreateSheetLisp(name, req);

                // Request fields are echoed back unchanged, including null ones, so the caller
                // sees what was asked for alongside the name actually used.
                return JsonConvert.SerializeObject(new
                {
                    success     = true,
                    layoutName  = name,
                    sheetNumber = req.SheetNumber,
                    title       = req.SheetTitle,
                    paperSize   = req.PaperSize,
                    orientation = req.Orientation,
                    scale       = req.Scale,
                    message     = $"Layout '{name}' created successfully.",
                    lisp        = lisp
                });
            }
            catch (Exception ex)
            {
                return Error($"create_sheet '{name}': {ex.Message}");
            }
        }

        private static string BuildCreateSheetLisp(string layoutName, SheetRequest req)
        {
            // For layout "C-101" with Scale 40, the script sets that layout current and adds a
            // comment line reading `; Scale: 1" = 40'`. The layout name is inserted unescaped
            // between quotes.
            return
                $"; Layout '{layoutName}' created by JalraRel C3D Sheet MCP\n" +
                $"(command \"._LAYOUT\" \"S\" \"{layoutName}\")\n" +
                $"; Sheet number: {req.SheetNumber ?? "N/A"}\n" +
                $"; Scale: 1\" = {req.Scale}'\n";
        }

        private static string DeleteSheet(string layoutName, Transaction tr, Database db)
        {
            if (string.IsNullOrWhiteSpace(layoutName))
                return Error("layoutName is required for delete_sheet.");

            try
            {
                LayoutManager layoutManager = LayoutManager.Current;
                var layoutDict = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                // The existence check gives a clear "not found" error before DeleteLayout is
                // called.
                if (!layoutDict.Contains(layoutName))
                    return Error($"Layout '{layoutName}' not found.");

                layoutManager.DeleteLayout(layoutName);

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    message = $"Layout '{layoutName}' deleted."
                });
            }
            catch (Exception ex)
            {
                return Error($"delete_sheet '{layoutName}': {ex.Message}");
            }
        }

        private static string CreateSheetSet(
            SheetRequest req, Transaction tr, Database db)
        {
            // The default name also becomes the file name when no OutputPath is given.
            string setName = req.SetName ?? "Untitled Sheet Set";

            try
            {
                // Gather existing layouts
                var lm   = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                var layouts = new List<string>();

                // Layout names are collected in dictionary order, and this order fixes the sheet
                // numbers later assigned in the XML.
                foreach (DBDictionaryEntry entry in lm)
                {
                    if (!string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                        layouts.Add(entry.Key);
                }

                // Build XML content for the Sheet Set DST file
                string dstXml = BuildSheetSetXml(setName, req, layouts, db);

                // Write the DST file to desktop or specified path
                string outputPath = req.OutputPath
                    ?? Path.Combine(
                           Environment.GetFolderPath(
                               Environment.SpecialFolder.Desktop),
                           SanitizeFileName(setName) + ".dst.xml");

                // OutputPath is used exactly as given. Otherwise the file goes to the desktop as
                // "<set name>.dst.xml", and any existing file at that path is overwritten.
                File.WriteAllText(outputPath, dstXml, Encoding.UTF8);

                // The preview is capped at the first 800 characters with "..." appended, so large
                // sets do not bloat the response; the full text is only in the file.
                return JsonConvert.SerializeObject(new
                {
                    success      = true,
                    setName      = setName,
                    dstPath      = outputPath,
                    sheetCount   = layouts.Count,
                    layouts      = layouts,
                    message      = $"Sheet set XML written to '{outputPath}'. "
                                   + $"Open Sheet Set Manager in Civil 3D and import this file to create the DST.",
                    xmlPreview   = dstXml.Length > 800
                                   ? dstXml.Substring(0, 800) + "..."
                                   : dstXml
                });
            }
            catch (Exception ex)
            {
                return Error($"create_sheet_set: {ex.Message}");
            }
        }

        private static string BuildSheetSetXml(
            string setName, SheetRequest req, List<string> layouts, Database db)
        {
            // Every sheet points at this same drawing, because all layouts come from the one
            // database.
            string drawingPath = db.Filename ?? "unknown.dwg";
            string projectName = req.ProjectName ?? setName;
            string projectNum  = req.ProjectNumber ?? "";
            string clientName  = req.ClientName ?? "";
            // Uses local time in year-month-day form; this is the only value written into the XML
            // without escaping, since its format holds no markup characters.
            string created     = DateTime.Now.ToString("yyyy-MM-dd");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<!-- JalraRel C3D Sheet Set (import into Sheet Set Manager as DST) -->");
            sb.AppendLine("<SheetSet>");
            sb.AppendLine($"  <Name>{Xml(setName)}</Name>");
            sb.AppendLine($"  <ProjectName>{Xml(projectName)}</ProjectName>");
            sb.AppendLine($"  <ProjectNumber>{Xml(projectNum)}</ProjectNumber>");
            sb.AppendLine($"  <ClientName>{Xml(clientName)}</ClientName>");
            sb.AppendLine($"  <CreatedDate>{created}</CreatedDate>");
            sb.AppendLine("  <Sheets>");

            // Sheets are numbered from 1 in list order. For example, with layouts "A" and "B", A
            // gets number 1 and B gets number 2.
            int sheetIdx = 1;
            foreach (var layoutName in layouts)
            {
                // The post-increment writes the current number and then advances it for the next
                // sheet.
                sb.AppendLine($"    <Sheet number=\"{sheetIdx++}\">");
                sb.AppendLine($"      <Title>{Xml(layoutName)}</Title>");
                sb.AppendLine($"      <Drawing>{Xml(drawingPath)}</Drawing>");
                sb.AppendLine($"      <Layout>{Xml(layoutName)}</Layout>");
                sb.AppendLine("    </Sheet>");
            }

            sb.AppendLine("  </Sheets>");
            sb.AppendLine("</SheetSet>");
            return sb.ToString();
        }

        private static string ListViewports(string layoutName, Transaction tr, Database db)
        {
            if (string.IsNullOrWhiteSpace(layoutName))
                return Error("layoutName is required for list_viewports.");

            try
            {
                var lm = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (!lm.Contains(layoutName))
                    return Error($"Layout '{layoutName}' not found.");

                // GetAt follows the Contains check, so a missing name never reaches the lookup.
                ObjectId layoutId = lm.GetAt(layoutName);
                var layout = tr.GetObject(layoutId, OpenMode.ForRead) as Layout;
                if (layout == null) return Error("Could not open layout '" + layoutName + "'.");

                var paperBlock = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)
                    as BlockTableRecord;

                var result = new List<object>();

                // Every entity in the layout's paper space block is visited, and only those that
                // open as a Viewport are kept.
                foreach (ObjectId entId in paperBlock)
                {
                    var viewport = tr.GetObject(entId, OpenMode.ForRead) as Viewport;
                    if (viewport == null) continue;
                    if (viewport.Number == 1) continue; // viewport 1 = paper space overview

                    // Positions and sizes are rounded to 4 decimals and the scale to 6, keeping
                    // the JSON compact while small scales such as 0.02 stay exact.
                    result.Add(new
                    {
                        handle   = viewport.Handle.ToString(),
                        number   = viewport.Number,
                        centerX  = Math.Round(viewport.CenterPoint.X, 4),
                        centerY  = Math.Round(viewport.CenterPoint.Y, 4),
                        width    = Math.Round(viewport.Width, 4),
                        height   = Math.Round(viewport.Height, 4),
                        customScale = Math.Round(viewport.CustomScale, 6),
                        locked   = viewport.Locked,
                        layer    = viewport.Layer,
                        viewCenterX = Math.Round(viewport.ViewCenter.X, 4),
                        viewCenterY = Math.Round(viewport.ViewCenter.Y, 4),
                        viewHeight  = Math.Round(viewport.ViewHeight, 4),
                        viewTarget  = new { x = Math.Round(viewport.ViewTarget.X, 4),
                                            y = Math.Round(viewport.ViewTarget.Y, 4) }
                    });
                }

                return JsonConvert.SerializeObject(new
                {
                    success   = true,
                    layout    = layoutName,
                    count     = result.Count,
                    viewports = result
                });
            }
            catch (Exception ex)
            {
                return Error($"list_viewports '{layoutName}': {ex.Message}");
            }
        }

        private static string AddViewport(SheetRequest req, Transaction tr, Database db)
        {
            string layoutName = req.LayoutName;
            if (string.IsNullOrWhiteSpace(layoutName))
                return Error("layoutName is required for add_viewport.");

            try
            {
                var lm = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (!lm.Contains(layoutName))
                    return Error($"Layout '{layoutName}' not found.");

                ObjectId layoutId = lm.GetAt(layoutName);
                var layout = tr.GetObject(layoutId, OpenMode.ForRead) as Layout;
                if (layout == null) return Error("Could not open layout '" + layoutName + "'.");

                // ViewportScale is treated as the denominator of a 1:N scale, so 50 gives 1/50 =
                // 0.02. A zero or negative value falls back to 0.02, the same as 1:50.
                double customScale = req.ViewportScale > 0 ? 1.0 / req.ViewportScale : 0.02;

                // The viewport is created locked. ViewCenter takes the model coordinates to centre
                // on, while CenterPoint places the viewport on the sheet.
                var newViewport = new Viewport
                {
                    CenterPoint = new Point3d(req.CenterX, req.CenterY, 0),
                    Width       = req.Width,
                    Height      = req.Height,
                    CustomScale = customScale,
                    Locked      = true,
                    ViewCenter  = new Point2d(req.ModelX, req.ModelY)
                };

                // The paper space block is opened for write only after all validation passes.
                var paperBlock = tr.GetObject(
                    layout.BlockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;

                // The viewport is appended to the block and registered with the transaction before
                // it is switched on.
                paperBlock.AppendEntity(newViewport);
                tr.AddNewlyCreatedDBObject(newViewport, true);
                // On is set only after appending, because AutoCAD turns on only viewports that are
                // already in a database.
                newViewport.On = true;

                // The reported scale is the requested denominator, not the computed CustomScale.
                return JsonConvert.SerializeObject(new
                {
                    success      = true,
                    layoutName   = layoutName,
                    viewportNumber = newViewport.Number,
                    center       = new { x = req.CenterX, y = req.CenterY },
                    size         = new { w = req.Width, h = req.Height },
                    scale        = req.ViewportScale,
                    message      = $"Viewport added to layout '{layoutName}'."
                });
            }
            catch (Exception ex)
            {
                return Error($"add_viewport '{layoutName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Success and error responses share the same shape and differ only in the success flag, so
        /// callers can check one field.
        /// </summary>
        private static string Ok(string message) =>
            JsonConvert.SerializeObject(new { success = true, message });

        private static string Error(string message) =>
            JsonConvert.SerializeObject(new { success = false, message });

        /// <summary>
        /// Null becomes an empty element, and the characters &lt;, &gt;, &amp;, quote and
        /// apostrophe are replaced with XML entities so names cannot break the document.
        /// </summary>
        private static string Xml(string s) =>
            System.Security.SecurityElement.Escape(s ?? "");

        /// <summary>
        /// Each character the platform forbids in file names is replaced with an underscore, so
        /// "Plan/Set" becomes "Plan_Set"; nothing is removed and the length stays the same.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
