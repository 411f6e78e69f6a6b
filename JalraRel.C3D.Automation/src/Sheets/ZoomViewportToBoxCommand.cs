/*
 * Fits a paper viewport to a box entity found by handle and returns the result as JSON. A
 * model-side read resolves the box. When VpBoxReader.TryRead returns info, it supplies the extents
 * and fills any alignment name or stations the request left empty or zero. Otherwise the entity's
 * geometric extents are used. The viewport's layout size is then converted to mm, a view height is
 * chosen and a target is derived. A second layout pass applies the plan view and reads it back.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// Aligns a paper viewport to a box-style object (a profile view frame, or
    /// any entity readable by VpBoxReader; otherwise the entity's geometric
    /// extents). Missing alignment name and station values are filled from the
    /// box; the view target comes from the alignment when one is known.
    /// </summary>
    internal static class ZoomViewportToBoxCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            var sheetName = VpCadCtx.Sanitize(req.SheetName ?? throw new ArgumentException("sheetName required"));
            var vpHandle  = req.ViewportHandle ?? throw new ArgumentException("viewportHandle required");
            var boxHandle = req.BoxHandle ?? throw new ArgumentException("boxHandle required");

            // Scale is optional here. Without one the denominator parses to 0 and
            // TrySetAnnotationScale returns false, so the annotation scale is left as it was while
            // the custom scale is still set.
            var scaleText = req.Scale;
            var scaleDen  = VpSpatial.ParseDenom(scaleText);
            double twistDeg = req.TwistDegrees ?? 0;
            var anchor = req.ViewAnchor ?? "center";

            double stStart = req.StationStart ?? 0, stEnd = req.StationEnd ?? 0;
            var alignName = req.AlignmentName;

            Extents3d boxExt = default;
            VpCadCtx.InModel(doc, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // A handle that resolves to something other than an Entity fails this cast
                    // with InvalidCastException.
                    var o = (Entity)tr.GetObject(VpCadCtx.HandleToId(db, tr, boxHandle), OpenMode.ForRead);
                    var info = VpBoxReader.TryRead(o);
                    if (info != null)
                    {
                        if (string.IsNullOrEmpty(alignName)) alignName = info.AlignmentName;
                        // Zero counts as not given, so a requested station of exactly 0 is
                        // replaced by the box's station.
                        if (stStart == 0) stStart = info.StartStation;
                        if (stEnd == 0) stEnd = info.EndStation;
                        boxExt = info.Extents;
                    }
                    else
                    {
                        // plain-entity fallback: use bounding box directly
                        boxExt = o.GeometricExtents;
                    }
                    tr.Commit();
                }
            });

            var (paperW, paperH) = VpCadCtx.ReadPaperSize(db, sheetName);
            var paperUnits = PaperH.DetectUnits(paperW, paperH);

            double vpW = 0, vpH = 0;
            VpCadCtx.InLayout(doc, db, sheetName, tr =>
            {
                var vp  = (Viewport)tr.GetObject(VpCadCtx.HandleToId(db, tr, vpHandle), OpenMode.ForRead);
                vpW = vp.Width; vpH = vp.Height;
            });

            var vpWmm = VpSpatial.PaperMm(vpW, paperW, paperUnits);
            var vpHmm = VpSpatial.PaperMm(vpH, paperH, paperUnits);
            // The rule is the same as in the plan command: a positive ViewHeightModel wins.
            // Otherwise the box extents are fitted to the viewport aspect with an 8% margin, using
            // the larger of the box height and the box width divided by the aspect.
            var viewHeight = req.ViewHeightModel is double h && h > 0
                ? h
                : VpSpatial.FitViewHeight(boxExt, vpWmm, vpHmm);

            // View target from the alignment when known, else the box centre.
            var viewTarget = string.IsNullOrEmpty(alignName)
                ? new Point3d((boxExt.MinPoint.X + boxExt.MaxPoint.X) / 2.0,
                              (boxExt.MinPoint.Y + boxExt.MaxPoint.Y) / 2.0, 0)
                : VpCadCtx.ComputeTarget(doc, db, alignName,
                      stStart, stEnd, viewHeight, vpW, vpH,
                      twistDeg * Math.PI / 180.0, anchor)
                    ?? new Point3d(
                          (boxExt.MinPoint.X + boxExt.MaxPoint.X) / 2.0,
                          (boxExt.MinPoint.Y + boxExt.MaxPoint.Y) / 2.0, 0);

            object readback = null;
            VpCadCtx.InLayout(doc, db, sheetName, tr =>
            {
                var vp  = (Viewport)tr.GetObject(VpCadCtx.HandleToId(db, tr, vpHandle), OpenMode.ForWrite);
                vp.On = true;
                VpSpatial.ApplyPlanView(vp, viewTarget, viewHeight,
                    twistDeg * Math.PI / 180.0, scaleDen, scaleText, paperW, paperH, paperUnits);
                readback = VpSpatial.Describe(vp, vpHandle);
            });

            // The reply echoes the box handle so the caller can match the response to its request.
            return JsonConvert.SerializeObject(new
            {
                ok = true, action = "zoom_viewport_to_box", box = boxHandle, viewport = readback,
            });
        }
    }
}
