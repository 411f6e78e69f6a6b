/*
 * Applies explicit model-space view settings to one existing viewport on a named sheet and returns
 * the requested values alongside a read-back of the viewport's state. The sheet name is cleaned
 * and checked before anything else. The edit then runs through RunInLayoutContext, which locks the
 * document, makes that layout current for the duration and then switches back. Inside, a single
 * transaction resolves the viewport from its hex handle, sets center, height, twist, lock and an
 * optional annotation scale, captures the read-back and commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Pipes;
using System;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// Command-as-primitive: set_viewport_direct — set an existing viewport directly
    /// from explicit model-space coordinates and paper height. Does NOT infer anything
    /// from an alignment:
    ///   d.On=true; d.ViewCenter=new Point2d(cx,cy); d.ViewHeight=viewH;
    ///   d.TwistAngle=twistRad; try { d.Locked=locked; } catch {}
    ///   TrySetAnnotationScale(...);
    /// Runs inside its own doc.LockDocument via RunInLayoutContext.
    /// No user commands, no PlanView run, no InModel/PointLocation.
    /// </summary>
    internal static class ViewportDirectCommand
    {
        public static object Run(Document doc, Database db, PipeRequest req)
        {
            // Cleaning here keeps the existence check and the later layout switch on the same
            // name, e.g. "A/B:1" becomes "A_B_1".
            string layoutName = SanitizeLayoutName(req.SheetName);
            // A missing sheet fails fast here, before the document is locked or the current layout
            // changes.
            EnsureLayoutExists(db, layoutName);

            string vpHandle = req.ViewportHandle.Trim();

            // All four required fields are expected to be non-null here.
            double cx   = req.ViewCenterX.Value;
            // These Value reads throw InvalidOperationException if the request left a coordinate
            // or height unset.
            double cy   = req.ViewCenterY.Value;
            double viewH = req.ViewHeightModel.Value;

            double twistDeg  = req.TwistDegrees ?? 0.0;
            // AutoCAD stores twist in radians; for example 90 degrees becomes about 1.5708.
            double twistRad  = twistDeg * Math.PI / 180.0;
            // An unset lock flag means the viewport ends up display-locked.
            bool   locked    = req.DisplayLocked ?? true;
            string annScaleName = req.AnnotationScale;

            object vpReadback = null;

            RunInLayoutContext(doc, db, layoutName, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Convert.ToInt64 with base 16 throws FormatException for a handle that is not
                    // valid hex, such as "2G".
                    var h = new Handle(Convert.ToInt64(vpHandle, 16));
                    if (!db.TryGetObjectId(h, out var id) || id.IsNull)
                        throw new InvalidOperationException(
                            $"Viewport handle {vpHandle} not found in {layoutName}.");
                    // The as-cast yields null for any object that is not a Viewport, so the check
                    // below reports a wrong object type separately from a missing handle.
                    var vp = tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                    if (vp == null)
                        throw new InvalidOperationException(
                            $"Object {vpHandle} is not a Viewport.");

                    vp.On = true;
                    vp.ViewCenter = new Point2d(cx, cy);
                    vp.ViewHeight = viewH;
                    vp.TwistAngle = twistRad;
                    // A failure to set the lock is ignored; the read-back's locked field then
                    // shows the state the viewport actually holds.
                    try { vp.Locked = locked; } catch { }

                    if (!string.IsNullOrWhiteSpace(annScaleName))
                        TrySetAnnotationScale(vp, db, annScaleName, tr);

                    // Read back actual viewport state so caller can verify
                    vpReadback = new
                    {
                        viewportHandle   = vpHandle,
                        isOn             = vp.On,
                        centerPoint      = new { x = vp.CenterPoint.X, y = vp.CenterPoint.Y },
                        widthPaper       = vp.Width,
                        heightPaper      = vp.Height,
                        viewCenter       = new { x = cx, y = cy },
                        viewHeightModel  = viewH,
                        twistDegrees     = twistDeg,
                        customScalePerU  = vp.CustomScale,
                        locked           = vp.Locked,
                        annotationScale  = (vp.AnnotationScale as Autodesk.AutoCAD.DatabaseServices.AnnotationScale)?.Name,
                    };

                    // The read-back is taken before commit, so it reflects the values written in
                    // this transaction.
                    tr.Commit();
                }
            });

            // The top-level fields echo the request, while viewportReadback holds what the
            // viewport reports after the edit.
            return new
            {
                ok             = true,
                mode           = "set_viewport_direct",
                layoutName,
                viewportHandle = vpHandle,
                viewCenterX    = cx,
                viewCenterY    = cy,
                viewHeight     = viewH,
                twistDegrees   = twistDeg,
                displayLocked  = locked,
                annotationScale = annScaleName,
                viewportReadback = vpReadback,
            };
        }

        // ─── annotation scale ──────────────────────────────────────────────────

        private static void TrySetAnnotationScale(Viewport vp, Database db, string scaleName, Transaction tr)
        {
            try
            {
                // Any exception in this lookup is swallowed, so an unknown or unusable scale name
                // leaves the viewport's annotation scale unchanged.
                var manager = db.ObjectContextManager;
                if (manager == null) return;
                const string ctxCollectionName = "ACDB_ANNOTATIONSCALES";
                ObjectContextCollection acoll = manager.GetContextCollection(ctxCollectionName);
                if (acoll == null) return;
                foreach (ObjectContext obj in acoll)
                {
                    // Names are compared case-insensitively and the first match wins, so "1:50"
                    // also matches a scale stored as "1:50" in any letter case.
                    if (string.Equals(obj.Name, scaleName, StringComparison.OrdinalIgnoreCase))
                    {
                        vp.AnnotationScale = obj as AnnotationScale;
                        return;
                    }
                }
            }
            catch { }
        }

        // ─── context helpers ───────────────────────────────────────────────────

        private static void RunInLayoutContext(Document doc, Database db, string layoutName, Action work)
        {
            // The lock is taken before the layout switch so that the switch and the work both run
            // under it.
            using (doc.LockDocument())
            {
                var mgr = LayoutManager.Current;
                string originalLayout = mgr.CurrentLayout;

                try
                {
                    mgr.CurrentLayout = layoutName;
                    work();
                }
                finally
                {
                    // Restoring in finally puts the original layout back even when work throws;
                    // that exception still propagates, but a failed restore is ignored.
                    try { mgr.CurrentLayout = originalLayout; } catch { }
                }
            }
        }

        private static string SanitizeLayoutName(string name)
        {
            // A blank or whitespace-only name falls back to "Sheet1".
            if (string.IsNullOrWhiteSpace(name)) return "Sheet1";
            name = name.Trim();
            foreach (var c in new[] { '<', '>', '/', '\\', '"', '?', '*', '|', ':', ';' })
                name = name.Replace(c, '_');
            // Names over 255 characters are cut to their first 255.
            return name.Length > 255 ? name.Substring(0, 255) : name;
        }

        private static void EnsureLayoutExists(Database db, string layoutName)
        {
            var mgr = LayoutManager.Current;
            var id  = mgr.GetLayoutId(layoutName);
            // GetLayoutId returns a null id for an unknown name, which is turned into an error
            // telling the caller to create the sheet first.
            if (id.IsNull)
                throw new InvalidOperationException(
                    $"Sheet '{layoutName}' not found. Call create_sheet first.");
        }
    }
}
