/*
 * Points an existing paperspace viewport at an alignment. The alignment is read in model space,
 * and the viewport's size is read on the named layout. Target, height, twist and scale are written
 * back on that layout in a second visit, because the center depends on the viewport's shape. Twist
 * defaults to the angle that lays the station range's chord horizontal, and the height fits the
 * sampled extents unless the request gives one.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace AlignmentExport
{
    /// <summary>
    /// Centers and scales a paperspace viewport on an alignment at a ratio scale (e.g. 1:500).
    /// </summary>
    internal static class AlignmentViewportCommands
    {
        public static string SetViewportView(Document doc, Database db, PipeRequest request)
        {
            // The sheet name is sanitized before it is used as a layout name, so "A/B" looks up
            // layout "A_B".
            string sheetName = CadHelpers.SanitizeFileName(request.SheetName ?? throw new ArgumentException("sheetName required"));
            string viewportHandle = request.ViewportHandle
                                    ?? throw new ArgumentException("viewportHandle required");
            string alignmentName = request.AlignmentName
                                   ?? throw new ArgumentException("alignmentName required");
            // A missing scale becomes "1:500", which ParseScaleFactor reads as 500.
            string scaleName = request.Scale ?? "1:500";

            double scale = ViewportScaling.ParseScaleFactor(scaleName);
            string referencePoint = request.ViewAnchor ?? "center";

            double startStation = request.StationStart ?? 0;
            double endStation = request.StationEnd ?? 0;
            double twistDegrees = request.TwistDegrees ?? 0;

            Extents3d alignExtents = default(Extents3d);
            CadHelpers.RunInModelSpace(doc, () =>
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    Alignment alignment = CadHelpers.FindAlignment(trans, db, alignmentName);

                    // Explicit zeros for both ends also select the whole alignment, which the
                    // HasValue checks below would not do.
                    if (startStation == 0 && endStation == 0)
                    {
                        startStation = alignment.StartingStation;
                        endStation = alignment.EndingStation;
                    }

                    // An end left out of the request is taken from the alignment itself.
                    if (!request.StationStart.HasValue)
                        startStation = alignment.StartingStation;
                    // Example: StationStart 250 on its own gives the range 250 to the alignment's
                    // ending station.
                    if (!request.StationEnd.HasValue)
                        endStation = alignment.EndingStation;

                    // AlignHorizontal defaults to true, so a requested TwistDegrees is kept only
                    // when AlignHorizontal is explicitly false; a range that clamps to empty
                    // throws here.
                    if (request.AlignHorizontal ?? true)
                        twistDegrees = CadHelpers.ComputeTwistAngle(
                            alignment, startStation, endStation);

                    // The extents come from 40 centreline samples over the clamped range and drive
                    // both the fitted view height and the fallback center.
                    alignExtents = CadHelpers.SampleAlignmentExtents(alignment, startStation, endStation, 40);
                    trans.Commit();
                }
            });

            (double width, double height) paperSize = CadHelpers.GetLayoutPaperSize(db, sheetName);
            double paperWidth = paperSize.width;
            double paperHeight = paperSize.height;
            // Paper size also decides units: a side over 100 means millimetres, otherwise inches.
            string units = DrawingUnits.GetDrawingUnits(paperWidth, paperHeight);

            double viewportWidth = 0;
            double viewportHeight = 0;
            CadHelpers.RunInLayout(doc, db, sheetName, trans =>
            {
                Viewport viewport = (Viewport)trans.GetObject(
                    CadHelpers.GetObjectIdFromHandle(db, trans, viewportHandle),
                    OpenMode.ForRead);
                viewportWidth = viewport.Width;
                viewportHeight = viewport.Height;
            });

            // Only the ratio of these two converted sizes matters to ComputeViewHeight, which uses
            // them as the viewport's aspect.
            double viewportWidthMm = ViewportScaling.ToMillimeters(viewportWidth, paperWidth, units);
            double viewportHeightMm = ViewportScaling.ToMillimeters(viewportHeight, paperHeight, units);

            double viewHeight;
            if (request.ViewHeightModel.HasValue && request.ViewHeightModel.Value > 0)
            {
                viewHeight = request.ViewHeightModel.Value;
            }
            else
            {
                viewHeight = ViewportScaling.ComputeViewHeight(
                    alignExtents, viewportWidthMm, viewportHeightMm);
            }

            double twistRadians = twistDegrees * Math.PI / 180.0;

            // Width and height are passed as the scale pair, so the anchor offsets use a model
            // view width of viewHeight times width over height.
            Point3d? targetOnAlignment = CadHelpers.ComputeViewportCenter(
                doc, db, alignmentName, startStation, endStation, viewHeight,
                viewportWidth, viewportHeight, twistRadians, referencePoint);

            // A null result, from a blank alignment name or a non-positive height, falls back to
            // the middle of the sampled extents.
            Point3d center = targetOnAlignment ?? new Point3d(
                (alignExtents.MinPoint.X + alignExtents.MaxPoint.X) / 2.0,
                (alignExtents.MinPoint.Y + alignExtents.MaxPoint.Y) / 2.0,
                0);

            object state = null;
            CadHelpers.RunInLayout(doc, db, sheetName, trans =>
            {
                Viewport viewport = (Viewport)trans.GetObject(
                    CadHelpers.GetObjectIdFromHandle(db, trans, viewportHandle),
                    OpenMode.ForWrite);
                viewport.On = true;

                ViewportScaling.ApplyViewportSettings(
                    viewport,
                    center,
                    viewHeight,
                    twistRadians,
                    scale,
                    scaleName,
                    paperWidth,
                    paperHeight,
                    units);

                // The returned state's sheet field carries the viewport handle.
                state = ViewportScaling.CaptureViewportState(viewport, viewportHandle);
            });

            // The twist reported is the one applied, whether computed from the chord or taken from
            // the request.
            return JsonConvert.SerializeObject(
                new { success = true, action = "set_viewport_view", twistDegrees, viewState = state });
        }
    }
}
