/*
 * Turns action requests into JSON reply strings for working with the paper-space layouts and
 * viewports of an AutoCAD/Civil 3D drawing database. HandleRequest tests the request's action
 * predicates in a fixed order and passes it to one private handler. Each handler that touches the
 * database reads the layout dictionary through the caller's open transaction and never commits it,
 * so committing or aborting stays with the caller. Every reply has an ok flag: successes serialize
 * an anonymous object with ok=true, and failures go through Fail, including exceptions caught
 * inside each handler. The create_sheet_set action also builds an XML sheet list and writes it to
 * disk.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace AlignmentExport
{
    /// <summary>
    /// Handles Civil 3D Sheet Set / Layout actions exposed by the Civil 3D Sheet MCP.
    ///
    /// All actions operate on a live AutoCAD/Civil 3D Database inside an existing
    /// active transaction.
    /// </summary>
    public static class SheetCommands
    {
        // ── Entry point ────────────────────────────────────────────────────────

        /// <summary>
        /// Dispatches the given request to the appropriate action and returns a
        /// JSON response string identical in shape to other JalraRel handlers.
        /// </summary>
        public static string HandleRequest(ActionRequest request, Transaction tr, Database db)
        {
            // A null request is reported as an ordinary failure reply rather than throwing, so the
            // caller always gets JSON back.
            if (request == null)
            {
                return Fail("Null request.");
            }

            // The predicates are checked top to bottom and the first match wins, so if a request
            // satisfied two of them, the earlier branch would handle it.
            if (request.IsPing())
            {
                return JsonConvert.SerializeObject(new { ok = true, message = "pong" });
            }

            if (request.IsListLayoutsOrSheets())
            {
                return ListLayouts(tr, db);
            }

            if (request.IsCreateSheet())
            {
                return CreateSheet(request, tr, db);
            }

            if (request.IsDeleteSheet())
            {
                return DeleteSheet(request.LayoutName, tr, db);
            }

            if (request.IsCreateSheetSet())
            {
                return CreateSheetSet(request, tr, db);
            }

            if (request.IsListViewports())
            {
                return ListViewports(request.LayoutName, tr, db);
            }

            if (request.IsAddViewport())
            {
                return AddViewport(request, tr, db);
            }

            // The raw Action text is echoed so the caller can see what was not recognised.
            return Fail("Unknown action '" + request.Action + "'.");
        }

        // ── list_layouts ───────────────────────────────────────────────────────

        private static string ListLayouts(Transaction tr, Database db)
        {
            // Lists every entry of the layout dictionary except the model-space one, giving each
            // layout's name, tab position and paper-units enum name.
            var layouts = new List<object>();
            try
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dict)
                {
                    // The model layout is skipped by key with a case-insensitive match, so "MODEL"
                    // or "model" are excluded too.
                    if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var layout = tr.GetObject(entry.Value, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                    // Entries that are not Layout objects are skipped silently rather than failing
                    // the whole listing.
                    if (layout == null)
                    {
                        continue;
                    }
                    layouts.Add(new
                    {
                        name = layout.LayoutName,
                        tabOrder = layout.TabOrder,
                        plotPaperUnits = layout.PlotPaperUnits.ToString()
                    });
                }
                return JsonConvert.SerializeObject(new { ok = true, layouts });
            }
            catch (Exception ex)
            {
                // Any exception during the dictionary walk becomes a failure reply prefixed with
                // the action name.
                return Fail("list_layouts: " + ex.Message);
            }
        }

        // ── create_sheet ───────────────────────────────────────────────────────

        private static string CreateSheet(ActionRequest req, Transaction tr, Database db)
        {
            // The name falls back from LayoutName to Title to "Sheet-" plus the sheet number, e.g.
            // LayoutName and Title both null with SheetNumber "A3" gives "Sheet-A3", and all three
            // null gives "Sheet-1".
            string name = req.LayoutName
                          ?? req.Title
                          ?? ("Sheet-" + (req.SheetNumber ?? "1"));

            // The ?? chain only skips nulls, so an empty or blank LayoutName is kept as the name
            // and is rejected here instead of falling through to Title.
            if (string.IsNullOrWhiteSpace(name))
            {
                return Fail("layoutName (or name) is required for create_sheet.");
            }

            try
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // An existing name is rejected before CreateLayout is called, so an existing name
                // produces a readable failure reply.
                if (dict.Contains(name))
                {
                    return Fail($"Layout '{name}' already exists.");
                }

                // Creation goes through the current layout manager rather than through db
                // directly; the returned id is then opened in the caller's transaction.
                var mgr = LayoutManager.Current;
                ObjectId layoutId = mgr.CreateLayout(name);

                var layout = tr.GetObject(layoutId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Layout;
                if (layout == null)
                {
                    return Fail("Failed to open newly created layout for write.");
                }

                // The reply carries a small script text alongside the echoed request fields, which
                // the caller can run to switch to the new layout.
                string commands = BuildSheetMetadataCommands(name, req);
                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    layoutName = name,
                    sheetNumber = req.SheetNumber,
                    title = req.Title,
                    paperSize = req.PaperSize,
                    orientation = req.Orientation,
                    scale = req.Scale,
                    message = $"Layout '{name}' created successfully.",
                    lispCommands = commands
                });
            }
            catch (Exception ex)
            {
                return Fail($"create_sheet '{name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds script text of semicolon comment lines around one command that sets the named
        /// layout current, e.g. name "C-101" and scale 50 give a line that runs ._LAYOUT with S and
        /// C-101, then "; Scale: 1" = 50'".
        /// </summary>
        private static string BuildSheetMetadataCommands(string layoutName, ActionRequest req)
        {
            return $"; Layout '{layoutName}' created by JalraRel C3D Sheet MCP\n" +
                   $"(command \"._LAYOUT\" \"S\" \"{layoutName}\")\n" +
                   $"; Sheet number: {req.SheetNumber ?? "N/A"}\n" +
                   $"; Scale: 1\" = {req.Scale}'\n";
        }

        // ── delete_sheet ───────────────────────────────────────────────────────

        private static string DeleteSheet(string layoutName, Transaction tr, Database db)
        {
            // A blank or null name is rejected before any database access.
            if (string.IsNullOrWhiteSpace(layoutName))
            {
                return Fail("layoutName is required for delete_sheet.");
            }
            try
            {
                var mgr = LayoutManager.Current;
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // Checking the dictionary first turns a missing layout into a "not found" reply
                // instead of whatever DeleteLayout would raise.
                if (!dict.Contains(layoutName))
                {
                    return Fail($"Layout '{layoutName}' not found.");
                }
                mgr.DeleteLayout(layoutName);
                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    message = $"Layout '{layoutName}' deleted."
                });
            }
            catch (Exception ex)
            {
                return Fail($"delete_sheet '{layoutName}': {ex.Message}");
            }
        }

        // ── create_sheet_set ───────────────────────────────────────────────────

        private static string CreateSheetSet(ActionRequest req, Transaction tr, Database db)
        {
            // Without a set name the output file and XML use "Untitled Sheet Set".
            string setName = req.SetName ?? "Untitled Sheet Set";

            try
            {
                // Collect all paper-space layouts
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // Unlike ListLayouts, the dictionary keys are taken directly without opening each
                // entry, so every non-model key is counted as a sheet, in dictionary order.
                var sheetNames = new List<string>();
                foreach (DBDictionaryEntry entry in dict)
                {
                    if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                        continue;
                    sheetNames.Add(entry.Key);
                }

                // The XML is built in memory first so the same text can be written to the file and
                // partly echoed in the reply.
                string xml = BuildSheetSetXml(setName, req, sheetNames, db);

                // Write the XML to the requested path, or to the Desktop if none was given.
                string outPath = req.OutputPath
                    ?? System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        SanitizeFileName(setName) + ".dst.xml");

                // WriteAllText replaces any existing file at outPath, and a failure here, such as
                // a missing folder, surfaces as a create_sheet_set failure reply.
                System.IO.File.WriteAllText(outPath, xml, System.Text.Encoding.UTF8);

                // The preview holds at most the first 800 characters plus "...", so large sheet
                // lists do not bloat the reply.
                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    setName,
                    outputPath = outPath,
                    sheetsIncluded = sheetNames.Count,
                    includedSheets = sheetNames,
                    message = $"Sheet set XML written to '{outPath}'. " +
                              "Open Sheet Set Manager in Civil 3D and import this file to create the DST.",
                    preview = xml.Length > 800 ? xml.Substring(0, 800) + "..." : xml
                });
            }
            catch (Exception ex)
            {
                return Fail("create_sheet_set: " + ex.Message);
            }
        }

        /// <summary>
        /// Produces a simple SheetSet document: header fields, then one Sheet element per layout
        /// name numbered from 1 in list order, each pointing at the same drawing file.
        /// </summary>
        private static string BuildSheetSetXml(string setName, ActionRequest req, List<string> sheetNames, Database db)
        {
            // An unsaved or unnamed database falls back to "unknown.dwg" so the Drawing element is
            // never missing.
            string drawing = db.Filename ?? "unknown.dwg";
            // Project name defaults to the set name, while number and client default to empty
            // strings and so become empty elements.
            string projectName = req.ProjectName ?? setName;
            string projectNumber = req.ProjectNumber ?? "";
            string clientName = req.ClientName ?? "";
            // The date uses the local clock in year-month-day form.
            string createdDate = DateTime.Now.ToString("yyyy-MM-dd");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<!-- JalraRel C3D Sheet Set (import into Sheet Set Manager as DST) -->");
            sb.AppendLine("<SheetSet>");
            sb.AppendLine($"  <Name>{XmlEsc(setName)}</Name>");
            sb.AppendLine($"  <ProjectName>{XmlEsc(projectName)}</ProjectName>");
            sb.AppendLine($"  <ProjectNumber>{XmlEsc(projectNumber)}</ProjectNumber>");
            sb.AppendLine($"  <ClientName>{XmlEsc(clientName)}</ClientName>");
            sb.AppendLine($"  <CreatedDate>{createdDate}</CreatedDate>");
            sb.AppendLine("  <Sheets>");

            // Sheet numbers come from this counter, not from any layout property, so with layouts
            // "A" and "B" the output is number="1" for A and number="2" for B.
            int number = 1;
            foreach (string sheet in sheetNames)
            {
                sb.AppendLine($"    <Sheet number=\"{number++}\">");
                sb.AppendLine($"      <Title>{XmlEsc(sheet)}</Title>");
                sb.AppendLine($"      <Drawing>{XmlEsc(drawing)}</Drawing>");
                sb.AppendLine($"      <Layout>{XmlEsc(sheet)}</Layout>");
                sb.AppendLine("    </Sheet>");
            }

            sb.AppendLine("  </Sheets>");
            sb.AppendLine("</SheetSet>");
            return sb.ToString();
        }

        // ── list_viewports ─────────────────────────────────────────────────────

        private static string ListViewports(string layoutName, Transaction tr, Database db)
        {
            // Lists the viewports on one named layout, reporting paper-space geometry, scale, lock
            // state, layer and model-space view values.
            if (string.IsNullOrWhiteSpace(layoutName))
            {
                return Fail("layoutName is required for list_viewports.");
            }
            try
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                if (!dict.Contains(layoutName))
                {
                    return Fail($"Layout '{layoutName}' not found.");
                }
                // GetAt is only reached after Contains succeeded, so the lookup itself is not
                // expected to miss.
                var layout = tr.GetObject(dict.GetAt(layoutName), OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                if (layout == null)
                {
                    return Fail($"Could not open layout '{layoutName}'.");
                }
                var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                var vpList = new List<object>();
                // The layout's block table record is walked entity by entity, and anything that is
                // not a Viewport is skipped by the as-cast.
                foreach (ObjectId id in btr)
                {
                    var vp = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                    if (vp == null || vp.Number == 1) continue; // skip the layout's own paper-space viewport #1
                    // Coordinates and sizes are rounded to 4 decimals and the scale to 6, e.g. a
                    // custom scale of 0.0333333333 is reported as 0.033333.
                    vpList.Add(new
                    {
                        handle = vp.Handle.ToString(),
                        number = vp.Number,
                        centerX = System.Math.Round(vp.CenterPoint.X, 4),
                        centerY = System.Math.Round(vp.CenterPoint.Y, 4),
                        width = System.Math.Round(vp.Width, 4),
                        height = System.Math.Round(vp.Height, 4),
                        customScale = System.Math.Round(vp.CustomScale, 6),
                        locked = vp.Locked,
                        layerName = vp.Layer,
                        viewCenterX = System.Math.Round(vp.ViewCenter.X, 4),
                        viewCenterY = System.Math.Round(vp.ViewCenter.Y, 4),
                        viewHeight = System.Math.Round(vp.ViewHeight, 4),
                        viewTarget = new { x = System.Math.Round(vp.ViewTarget.X, 4), y = System.Math.Round(vp.ViewTarget.Y, 4) }
                    });
                }
                return JsonConvert.SerializeObject(new { ok = true, layoutName, viewports = vpList });
            }
            catch (Exception ex)
            {
                return Fail($"list_viewports '{layoutName}': {ex.Message}");
            }
        }

        // ── add_viewport ───────────────────────────────────────────────────────

        private static string AddViewport(ActionRequest req, Transaction tr, Database db)
        {
            // Adds one locked viewport to an existing layout, centred at the requested paper-space
            // point and looking at the requested model-space point.
            string layoutName = req.LayoutName;
            if (string.IsNullOrWhiteSpace(layoutName))
            {
                return Fail("layoutName is required for add_viewport.");
            }
            try
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                if (!dict.Contains(layoutName))
                {
                    return Fail($"Layout '{layoutName}' not found.");
                }
                var layout = tr.GetObject(dict.GetAt(layoutName), OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                if (layout == null)
                {
                    return Fail($"Could not open layout '{layoutName}'.");
                }

                // The requested scale is treated as a ratio denominator, e.g. 50 gives a custom
                // scale of 1/50 = 0.02; zero or a negative value falls back to the same 0.02.
                double scaleFactor = req.ViewportScale > 0 ? 1.0 / req.ViewportScale : 0.02;

                var vp = new Viewport();
                vp.CenterPoint = new Point3d(req.CenterX, req.CenterY, 0);
                vp.Width = req.Width;
                vp.Height = req.Height;
                vp.CustomScale = scaleFactor;
                // The viewport is locked so later zooming inside it does not change its scale.
                vp.Locked = true;
                vp.ViewCenter = new Point2d(req.ModelX, req.ModelY);

                // The layout's record is opened for write only here, after all lookups have
                // passed, so the failure paths before it never open it for write.
                var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                btr.AppendEntity(vp);
                tr.AddNewlyCreatedDBObject(vp, true);
                // On is set only after the viewport has been appended and registered with the
                // transaction, so the viewport already belongs to the database when it is switched
                // on.
                vp.On = true;

                // The reply reports the requested scale value, not the computed factor, plus the
                // number the viewport received.
                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    layoutName,
                    viewportNumber = vp.Number,
                    centerX = req.CenterX,
                    centerY = req.CenterY,
                    width = req.Width,
                    height = req.Height,
                    customScale = req.ViewportScale,
                    message = $"Viewport added to layout '{layoutName}'."
                });
            }
            catch (Exception ex)
            {
                return Fail($"add_viewport '{layoutName}': {ex.Message}");
            }
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private static string Ok(string message)
        {
            return JsonConvert.SerializeObject(new { ok = true, message });
        }

        /// <summary>
        /// All failure replies share this shape, with ok=false and a message, matching the ok flag
        /// in every success reply.
        /// </summary>
        private static string Fail(string message)
        {
            return JsonConvert.SerializeObject(new { ok = false, message });
        }

        /// <summary>
        /// Null becomes an empty string, then SecurityElement.Escape replaces the five XML special
        /// characters with entities, e.g. "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        private static string XmlEsc(string? s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }

        /// <summary>
        /// Each character the platform forbids in file names is replaced with an underscore, e.g. a
        /// set named "Set/1" gives "Set_1", so the Desktop path built from it stays a single file
        /// name.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
