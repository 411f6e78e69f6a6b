/*
 * Points a paperspace viewport at a boundary entity given by handle, optionally anchoring it on an
 * alignment. The box entity is read in model space. When ViewBoxReader yields alignment info, that
 * info fills in the alignment name and stations the request leaves out and supplies the extents;
 * otherwise the entity's geometric extents are used. As in the alignment command, the viewport
 * size is read on the layout first and the view is written in a second visit. Unlike that command,
 * twist comes only from the request and no scale is defaulted.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace AlignmentExport
{
    internal static class ViewportBoxCommands
    {
        public static string ZoomViewportToBox(Document doc, Database db, PipeRequest request)
        {
            string sheetName = CadHelpers.SanitizeFileName(request.SheetName ?? throw new ArgumentException("sheetName required"));
            string viewportHandle = request.ViewportHandle
                                    ?? throw new ArgumentException("viewportHandle required");
            string boxHandle = request.BoxHandle
                               ?? throw new ArgumentException("boxHandle required");
            // Scale has no default here; a null scale parses to 0 and leaves the annotation scale
            // untouched.
            string scaleName = request.Scale;
            double scale = ViewportScaling.ParseScaleFactor(scaleName);
            double twistDegrees = request.TwistDegrees ?? 0;
            string referencePoint = request.ViewAnchor ?? "center";
            // Zero or missing stations count as unset and are filled from the box when it carries
            // them.
            double startStation = request.StationStart ?? 0;
            double endStation = request.StationEnd ?? 0;
            // A name that is blank both here and in the box means no alignment anchor is computed.
            string alignmentName = request.AlignmentName;

            Extents3d boundaryExtents = default(Extents3d);
            CadHelpers.RunInModelSpace(doc, () =>
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    ObjectId boxId = CadHelpers.GetObjectIdFromHandle(db, trans, boxHandle);
                    // A handle that resolves to a non-entity object makes this cast throw.
                    Entity boxEnt = (Entity)trans.GetObject(boxId, OpenMode.ForRead);
                    AlignmentInfo sheetBox = ViewBoxReader.ReadViewBox(boxEnt);

                    if (sheetBox != null)
                    {
                        if (string.IsNullOrEmpty(alignmentName))
                            alignmentName = sheetBox.Name;
                        if (startStation == 0)
                            startStation = sheetBox.StartStation;
                        if (endStation == 0)
                            endStation = sheetBox.EndStation;
                        // Box info supplies the extents even when the request named the alignment
                        // and stations.
                        boundaryExtents = sheetBox.Extents;
                    }
                    else
                    {
                        // Without box info, the fit uses the entity's geometric extents and the
                        // center defaults to their middle.
                        boundaryExtents = boxEnt.GeometricExtents;
                    }

                    trans.Commit();
                }
            });

            (double width, double height) paperSize = CadHelpers.GetLayoutPaperSize(db, sheetName);
            double paperWidth = paperSize.width;
            double paperHeight = paperSize.height;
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

            // Only the ratio of these sizes feeds the fit, and a positive ViewHeightModel
            // overrides the fit entirely.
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
                    boundaryExtents,
                    viewportWidthMm,
                    viewportHeightMm);
            }

            // The box center is the fallback both for a missing alignment name and for a null
            // anchor result.
            Point3d boxCenter = new Point3d(
                (boundaryExtents.MinPoint.X + boundaryExtents.MaxPoint.X) / 2.0,
                (boundaryExtents.MinPoint.Y + boundaryExtents.MaxPoint.Y) / 2.0,
                0);

            double twistRadians = twistDegrees * Math.PI / 180.0;

            Point3d navigationCenter;
            if (string.IsNullOrEmpty(alignmentName))
            {
                navigationCenter = boxCenter;
            }
            else
            {
                // Viewport width and height go in as the scale pair, so the anchor offsets use the
                // view's model width.
                Point3d? targetOnAlignment = CadHelpers.ComputeViewportCenter(
                    doc, db, alignmentName, startStation, endStation, viewHeight,
                    viewportWidth, viewportHeight, twistRadians, referencePoint);
                navigationCenter = targetOnAlignment ?? boxCenter;
            }

            object state = null;
            CadHelpers.RunInLayout(doc, db, sheetName, trans =>
            {
                Viewport viewport = (Viewport)trans.GetObject(
                    CadHelpers.GetObjectIdFromHandle(db, trans, viewportHandle),
                    OpenMode.ForWrite);
                // The viewport is switched on before the view is applied, and
                // ApplyViewportSettings then locks it.
                viewport.On = true;

                ViewportScaling.ApplyViewportSettings(
                    viewport,
                    navigationCenter,
                    viewHeight,
                    twistRadians,
                    scale,
                    scaleName,
                    paperWidth,
                    paperHeight,
                    units);

                state = ViewportScaling.CaptureViewportState(viewport, viewportHandle);
            });

            // The reply echoes the box handle; the state's sheet field carries the viewport
            // handle.
            return JsonConvert.SerializeObject(
                new
                {
                    success = true,
                    action = "zoom_viewport_to_box",
                    boxHandle = boxHandle,
                    viewState = state
                });
        }
    }
}
