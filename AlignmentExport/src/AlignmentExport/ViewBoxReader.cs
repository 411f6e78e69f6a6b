/*
 * Reads a viewbox binding from an entity's TT_VIEWBOX XData into an AlignmentInfo, and separately
 * rewrites the view of one paper-space viewport found by hex handle. SetViewportDirect cleans and
 * checks the sheet name, then runs its edit inside TransactPaperSpace. That helper locks the
 * document, makes the sheet the current layout, and restores the previous layout afterwards. The
 * edit is stored in a captured variable and returned inside an anonymous response object.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AlignmentExport
{
    /// <summary>
    /// Reads the TT_VIEWBOX binding stored in an entity's XData.
    /// </summary>
    internal static class ViewBoxReader
    {
        private const string ViewboxApp = "TT_VIEWBOX";

        public static AlignmentInfo? ReadViewBox(Entity pick)
        {
            // Entities without XData under this application name yield null rather than an
            // exception.
            ResultBuffer? rb = pick.GetXDataForApplication(ViewboxApp);
            if (rb == null)
              return null;
            List<TypedValue> values = new();
            foreach (TypedValue tv in rb)
              values.Add(tv);
            // Indices 1, 4 and 5 are read below, so a buffer of five values returns null instead
            // of going out of range.
            if (values.Count < 6)
              return null;
            string guidStr = values[1].Value?.ToString() ?? "";
            // Invariant culture makes a string such as "1.5" parse with a dot on any locale;
            // non-numeric text throws.
            double scX = Convert.ToDouble(values[4].Value, System.Globalization.CultureInfo.InvariantCulture);
            double scY = Convert.ToDouble(values[5].Value, System.Globalization.CultureInfo.InvariantCulture);
            AlignmentInfo vb = new();
            vb.Name(guidStr);
            vb.Name(scX);
            vb.StartStation(scY);
            vb.Name(pick.GeometricExtents);
            return vb;
        }
    }

    /// <summary>
    /// set_viewport_direct: changes On / ViewCenter / ViewHeight / TwistAngle / Locked and, optionally, the annotation scale.
    /// Width, Height, ScaleViewportContents, Zoom and CenterPoint are left unchanged.
    /// </summary>
    internal static class SheetViewportSetter
    {
        public static object SetViewportDirect(
            Document doc,
            Database targetDatabase,
            PipeRequest request)
        {
            string sheetName = ResolveSheetId(request.SheetName);
            RequireSheetExists(targetDatabase, sheetName);
            string viewportHandle = request.ViewportHandle.Trim();
            // These three request values must be present, because .Value on an empty nullable
            // throws InvalidOperationException.
            double centerX = request.ViewCenterX!.Value;
            double centerY = request.ViewCenterY!.Value;
            double viewHeight = request.ViewHeightModel!.Value;
            // Degrees become radians, so 90 gives about 1.5708; a missing value gives 0.
            double twistAngleRadians = (request.TwistDegrees ?? 0) * System.Math.PI / 180.0;
            // A missing DisplayLocked locks the viewport.
            bool locked = request.DisplayLocked ?? true;
            string? annotationScaleName = request.AnnotationScale;
            object? result = null;

            TransactPaperSpace(doc, targetDatabase, sheetName, () =>
            {
                using Transaction tr = targetDatabase.TransactionManager.StartTransaction();
                // The handle is parsed as hexadecimal, so "1A3" becomes 419; text that is not hex
                // throws FormatException.
                Handle h = new(Convert.ToInt64(viewportHandle, 16));
                ObjectId vpId;
                if (!targetDatabase.TryGetObjectId(h, out vpId) || vpId.IsNull)
                    throw new InvalidOperationException($"Viewport handle {viewportHandle} not found in {sheetName}.");
                var vp = tr.GetObject(vpId, OpenMode.ForWrite) as Viewport;
                if (vp == null)
                    throw new InvalidOperationException($"Object {viewportHandle} is not a Viewport.");

                vp.On = true;
                // HARD: do NOT touch Width, Height, ScaleViewportContents, Zoom, CenterPoint.
                vp.ViewCenter = new Point2d(centerX, centerY);
                vp.ViewHeight = viewHeight;
                vp.TwistAngle = twistAngleRadians;
                // A failure to set Locked is ignored, so result.locked reports the viewport's
                // actual state.
                try { vp.Locked = locked; } catch { }

                if (!string.IsNullOrWhiteSpace(annotationScaleName))
                    SetAnnotationScale(vp, targetDatabase, annotationScaleName, tr);

                // Width, height and center_point are read back from the viewport, while
                // view_center and view_height echo the request.
                result = new {
                    handle = viewportHandle,
                    on = vp.On,
                    center_point = new { x = vp.CenterPoint.X, y = vp.CenterPoint.Y },
                    width = vp.Width,
                    height = vp.Height,
                    view_center = new { x = centerX, y = centerY },
                    view_height = viewHeight,
                    twist_deg = request.TwistDegrees ?? 0,
                    custom_scale = vp.CustomScale,
                    locked = vp.Locked,
                    annotation_scale = vp.AnnotationScale?.Name
                };
                // Without Commit, disposing the transaction aborts every change above.
                tr.Commit();
            });


            // The top-level locked echoes the requested flag, which can differ from result.locked.
            return new {
                success = true, action = "set_viewport_direct",
                sheet_id = sheetName, handle = viewportHandle,
                view_center_x = centerX, view_center_y = centerY,
                view_height = viewHeight, twist_deg = request.TwistDegrees ?? 0,
                locked,
                annotation_scale = annotationScaleName,
                result
            };
        }

        // ---------- helpers ----------

        private static void SetAnnotationScale(Viewport vp, Database db, string scaleName, Transaction tr)
        {
            // Any failure here leaves the viewport's annotation scale as it was, with no error
            // reported.
            try
            {
                var scaleList = db.ObjectContextManager;
                if (scaleList == null) return;
                var ctxCol = scaleList.GetContextCollection("ACDB_ANNOTATIONSCALES");
                if (ctxCol == null) return;
                // Names match case-insensitively and the first match wins; if no scale matches,
                // nothing changes.
                foreach (ObjectContext ctx in ctxCol)
                    if (string.Equals(ctx.Name, scaleName, StringComparison.OrdinalIgnoreCase))
                    { vp.AnnotationScale = ctx as AnnotationScale; return; }
            }
            catch { }
        }

        /// <summary>
        /// layout 切换，执行后恢复原 layout。
        /// </summary>
        private static void TransactPaperSpace(
            Document doc,
            Database db,
            string sheetId,
            Action work)
        {
            // The finally block restores the original layout even when work throws; an error while
            // restoring is ignored.
            using (doc.LockDocument())
            {
                LayoutManager lm = LayoutManager.Current;
                string original = lm.CurrentLayout;
                try
                {
                    lm.CurrentLayout = sheetId;
                    work();
                }
                finally
                {
                    try { lm.CurrentLayout = original; } catch { }
                }
            }
        }

        /// <summary>
        /// Blank input falls back to "Sheet1"; otherwise " A/B " becomes "A_B", and names longer
        /// than 255 characters are cut to 255.
        /// </summary>
        private static string ResolveSheetId(string? sheetId)
        {
            if (string.IsNullOrWhiteSpace(sheetId))
                return "Sheet1";
            sheetId = sheetId.Trim();
            foreach (char invalid in new[] { '<', '>', '/', '\\', '"', '?', '*', '|', ':', ';' })
                sheetId = sheetId.Replace(invalid, '_');
            if (sheetId.Length <= 255)
                return sheetId;
            return sheetId.Substring(0, 255);
        }

        private static void RequireSheetExists(Database db, string sheetId)
        {
            // The sheet is looked up through the current LayoutManager; a null id means no such
            // layout and raises the error.
            if (LayoutManager.Current.GetLayoutId(sheetId).IsNull)
                throw new InvalidOperationException(
                    $"Sheet '{sheetId}' not found. Call create_sheet first.");
        }
    }
}
