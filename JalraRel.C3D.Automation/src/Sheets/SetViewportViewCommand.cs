/*
 * Sets a paper viewport to a top-down plan of an alignment station range and returns the result as
 * JSON. The first pass runs in model space and resolves the stations and twist from the alignment,
 * collecting sampled plan extents as it goes. The viewport's layout size is then converted to mm
 * against the sheet's paper size. The view height is the requested value or a fit of those
 * extents. A second layout pass writes the view through ApplyPlanView and reads it back.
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
    /// Configures a paper viewport to a top-down plan view on an alignment
    /// with one uniform scale applied — the set_viewport_view action.
    ///
    /// ViewHeight comes from the request if given, else from a best-fit of the
    /// sampled alignment extents to the viewport aspect.
    /// </summary>
    internal static class SetViewportViewCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            var sheetName   = VpCadCtx.Sanitize(req.SheetName ?? throw new ArgumentException("sheetName required"));
            var vpHandle    = req.ViewportHandle ?? throw new ArgumentException("viewportHandle required");
            var alignmentName = req.AlignmentName ?? throw new ArgumentException("alignmentName required");
            var scaleText   = req.Scale ?? "1:500";
            var scaleDen    = VpSpatial.ParseDenom(scaleText);
            var anchor      = req.ViewAnchor ?? "center";
            double stStart  = req.StationStart ?? 0, stEnd = req.StationEnd ?? 0;
            double twistDeg = req.TwistDegrees ?? 0;
            Extents3d planExt = default;

            VpCadCtx.InModel(doc, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var al = VpCadCtx.GetAlignment(tr, db, alignmentName);
                    // Both stations at zero, whether sent that way or left out, means the whole
                    // alignment.
                    if (stStart == 0 && stEnd == 0)
                    {
                        stStart = al.StartingStation;
                        stEnd   = al.EndingStation;
                    }
                    // A single end left out of the request is taken from the alignment itself.
                    if (!req.StationStart.HasValue) stStart = al.StartingStation;
                    if (!req.StationEnd.HasValue) stEnd = al.EndingStation;
                    // Unless AlignHorizontal is explicitly false, the twist computed from the
                    // alignment replaces any TwistDegrees in the request.
                    if (req.AlignHorizontal ?? true)
                        twistDeg = VpCadCtx.AlignmentTwistDeg(al, stStart, stEnd);
                    planExt = VpCadCtx.SampleAlignmentExtents(al, stStart, stEnd, 40);
                    tr.Commit();
                }
            });

            var (paperW, paperH) = VpCadCtx.ReadPaperSize(db, sheetName);
            var paperUnits = PaperH.DetectUnits(paperW, paperH);

            double vpW = 0, vpH = 0;
            VpCadCtx.InLayout(doc, db, sheetName, tr =>
            {
                var vp = (Viewport)tr.GetObject(VpCadCtx.HandleToId(db, tr, vpHandle), OpenMode.ForRead);
                vpW = vp.Width; vpH = vp.Height;
            });

            // Example: an 841 x 594 sheet is detected as mm. A viewport 0.4 wide on it is below
            // 841/20, so it is taken as metres and becomes 400 mm.
            var vpWmm = VpSpatial.PaperMm(vpW, paperW, paperUnits);
            var vpHmm = VpSpatial.PaperMm(vpH, paperH, paperUnits);
            // Only a positive ViewHeightModel is used; null, zero or negative falls back to the
            // fit. For example, extents of 400 x 100 in a 200 x 100 mm viewport give max(100,
            // 400/2) x 1.08 = 216.
            var viewHeight = req.ViewHeightModel is double h && h > 0
                ? h
                : VpSpatial.FitViewHeight(planExt, vpWmm, vpHmm);

            // Twist is passed to ComputeTarget and ApplyPlanView in radians. A null target falls
            // back to the centre of the sampled extents at Z 0.
            var viewTarget = VpCadCtx.ComputeTarget(doc, db, alignmentName,
                stStart, stEnd, viewHeight, vpW, vpH,
                twistDeg * Math.PI / 180.0, anchor)
                ?? new Point3d(
                    (planExt.MinPoint.X + planExt.MaxPoint.X) / 2.0,
                    (planExt.MinPoint.Y + planExt.MaxPoint.Y) / 2.0, 0);

            object readback = null;
            VpCadCtx.InLayout(doc, db, sheetName, tr =>
            {
                var vp = (Viewport)tr.GetObject(VpCadCtx.HandleToId(db, tr, vpHandle), OpenMode.ForWrite);
                vp.On = true;
                VpSpatial.ApplyPlanView(vp, viewTarget, viewHeight,
                    twistDeg * Math.PI / 180.0, scaleDen, scaleText, paperW, paperH, paperUnits);
                // Read back after ApplyPlanView has set the custom scale to viewport height over
                // view height and locked the viewport, so the reply shows the values actually
                // stored.
                readback = VpSpatial.Describe(vp, vpHandle);
            });

            return JsonConvert.SerializeObject(new
            {
                ok = true, action = "set_viewport_view",
                twistDegrees = twistDeg, viewport = readback,
            });
        }
    }
}
