/*
 * Places matching station labels on a layout's plan and profile viewports. Run opens the layout
 * and its viewports by handle, picks the alignment, and for a profile viewport takes the first
 * model space profile view of that alignment. It then steps through stations at a fixed interval
 * and turns each one into a model point: the alignment's centreline in plan, or the profile view
 * at its lowest elevation. ToPaper maps that point onto the sheet, and Label adds MText only when
 * the point lands inside the viewport. All reads and writes share one transaction under a document
 * lock, committed once after the loop, and Run returns a JSON summary of the labels placed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands;
using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Roads;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// annotate_pp_sheet: station labels on a plan/profile sheet (cross-projection). Every stationInterval
    /// (default 100 drawing units) along the alignment, the station is projected through the plan viewport
    /// onto the sheet and, when profileViewportHandle is given, through the profile viewport from the
    /// alignment's profile view at its lowest elevation, so both windows carry the same label at the same
    /// station. A label that falls outside its viewport's window is left out. The alignment is alignmentName,
    /// or the one nearest the plan viewport's view centre. Labels are paper space MText on PELVOVEL-ANNO.
    /// </summary>
    internal static class PpSheetAnnotationCommand
    {
        private const string Layer = "PELVOVEL-ANNO";

        public static string Run(Document doc, Database db, PipeRequest req)
        {
            var sheetName = req.SheetName.Trim();
            // A missing, zero or negative interval falls back to 100.
            double interval = req.StationInterval is double si && si > 0 ? si : 100.0;
            bool imperial = DrawingUnitsHelper.IsImperial(DrawingUnitsHelper.GetUnitType(db));

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                if (!layoutDict.Contains(sheetName))
                    throw new InvalidOperationException($"Layout '{sheetName}' not found.");
                var layout = (Layout)tr.GetObject(layoutDict.GetAt(sheetName), OpenMode.ForRead);
                var plan = OpenViewport(tr, db, req.PlanViewportHandle, layout, sheetName);
                var profileVp = string.IsNullOrWhiteSpace(req.ProfileViewportHandle) ? null : OpenViewport(tr, db, req.ProfileViewportHandle, layout, sheetName);

                // With no name given, the alignment is chosen geometrically from the plan
                // viewport's view centre.
                var al = string.IsNullOrWhiteSpace(req.AlignmentName)
                    ? NearestAlignment(tr, plan)
                    : VpCadCtx.GetAlignment(tr, db, req.AlignmentName);
                ProfileView pv = null;
                if (profileVp != null)
                {
                    // Every model space entity is opened until one matches, and the first matching
                    // profile view wins.
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                        if (tr.GetObject(id, OpenMode.ForRead) is ProfileView v && v.AlignmentId == al.ObjectId) { pv = v; break; }
                    if (pv == null)
                        throw new InvalidOperationException($"Alignment '{al.Name}' has no profile view for the profile viewport.");
                }

                // The layer must exist before the MText below is assigned to it.
                RoadGeomHelper.EnsureLayer(tr, db, Layer, 7);
                var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                var labels = new List<object>();
                // First labelled station is the first multiple of interval at or after the start;
                // the 1e-9 stops a start already on a multiple from rounding up. Example: start
                // 37.5 and interval 100 give ceil(0.375) = 1, so 100, and start 200 stays at 200.
                double first = Math.Ceiling(al.StartingStation / interval - 1e-9) * interval;
                // The 1e-9 lets an ending station that lies on a multiple still be labelled
                // despite floating-point drift.
                for (double st = first; st <= al.EndingStation + 1e-9; st += interval)
                {
                    string text = StationText(st, imperial);
                    double x = 0, y = 0;
                    al.PointLocation(st, 0.0, ref x, ref y);
                    var planLabel = Label(tr, paper, plan, new Point3d(x, y, 0), text);
                    object profileLabel = null;
                    // x and y are reused as outputs here; when the call returns false, the profile
                    // side gets no label.
                    if (pv != null && pv.FindXYAtStationAndElevation(st, pv.ElevationMin, ref x, ref y))
                        profileLabel = Label(tr, paper, profileVp, new Point3d(x, y, 0), text);
                    // A station visible in neither viewport is left out of the result entirely.
                    if (planLabel != null || profileLabel != null)
                        labels.Add(new { station = Math.Round(st, 3), text, plan = planLabel, profile = profileLabel });
                }
                tr.Commit();

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    action = "annotate_pp_sheet",
                    sheetName,
                    alignmentName = al.Name,
                    stationInterval = interval,
                    count = labels.Count,
                    labels,
                });
            }
        }

        private static Viewport OpenViewport(Transaction tr, Database db, string handle, Layout layout, string sheetName)
        {
            var vp = tr.GetObject(VpCadCtx.HandleToId(db, tr, handle), OpenMode.ForRead) as Viewport;
            // The owner check rejects viewports belonging to other layouts or to model space.
            if (vp == null || vp.OwnerId != layout.BlockTableRecordId)
                throw new InvalidOperationException($"Handle '{handle}' is not a viewport on layout '{sheetName}'.");
            // ViewHeight is the divisor of ToPaper's scale, so zero would make every label
            // position infinite.
            if (vp.ViewHeight <= 0) throw new InvalidOperationException($"Viewport '{handle}' has no view height.");
            return vp;
        }

        /// <summary>Model point to sheet point: into the view (about the target, turned by the twist), less the
        /// view centre, scaled by paper height over view height, about the viewport's centre.</summary>
        private static Point3d ToPaper(Viewport vp, Point3d p)
        {
            // Example: a viewport 6 units tall showing 600 model units gives k = 0.01.
            double c = Math.Cos(vp.TwistAngle), s = Math.Sin(vp.TwistAngle), k = vp.Height / vp.ViewHeight;
            double x = p.X - vp.ViewTarget.X, y = p.Y - vp.ViewTarget.Y;
            return new Point3d(vp.CenterPoint.X + (x * c - y * s - vp.ViewCenter.X) * k,
                               vp.CenterPoint.Y + (x * s + y * c - vp.ViewCenter.Y) * k, 0);
        }

        private static object Label(Transaction tr, BlockTableRecord paper, Viewport vp, Point3d model, string text)
        {
            var q = ToPaper(vp, model);
            // Only points within half the width and half the height of the viewport's centre are
            // kept, and the tolerance keeps points lying exactly on the edge.
            if (Math.Abs(q.X - vp.CenterPoint.X) > vp.Width / 2 + 1e-9 || Math.Abs(q.Y - vp.CenterPoint.Y) > vp.Height / 2 + 1e-9)
                return null;
            // Text height is 3% of the viewport's paper height, so 0.18 for a 6-unit viewport;
            // bottom-centre attachment puts the text above the station point.
            var mt = new MText
            {
                Contents = text,
                Location = q,
                TextHeight = vp.Height * 0.03,
                Attachment = AttachmentPoint.BottomCenter,
                Layer = Layer,
            };
            var id = paper.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
            // The returned object goes into Run's JSON, while a null return means the label was
            // skipped.
            return new { x = Math.Round(q.X, 4), y = Math.Round(q.Y, 4), handle = id.Handle.ToString() };
        }

        /// <summary>The alignment with the smallest offset from the model point at the plan viewport's centre.</summary>
        private static Alignment NearestAlignment(Transaction tr, Viewport plan)
        {
            double c = Math.Cos(plan.TwistAngle), s = Math.Sin(plan.TwistAngle);
            // This is ToPaper's rotation reversed: the view centre is turned back by the twist and
            // added to the target, giving the model point under the viewport's centre.
            double cx = plan.ViewTarget.X + plan.ViewCenter.X * c + plan.ViewCenter.Y * s;
            double cy = plan.ViewTarget.Y - plan.ViewCenter.X * s + plan.ViewCenter.Y * c;
            Alignment best = null;
            double bestOffset = double.MaxValue;
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                var al = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                double station = 0, offset = 0;
                // Alignments whose StationOffset throws for this point are skipped.
                try { al.StationOffset(cx, cy, ref station, ref offset); }
                catch { continue; }
                // The comparison is strict, so on equal offsets the alignment listed first is
                // kept.
                if (Math.Abs(offset) < bestOffset) { bestOffset = Math.Abs(offset); best = al; }
            }
            return best ?? throw new InvalidOperationException("No alignment found for the plan viewport; give alignmentName.");
        }

        /// <summary>Station as 1+234.5 (metric: thousands) or 12+34.5 (imperial: hundreds).</summary>
        private static string StationText(double station, bool imperial)
        {
            double unit = imperial ? 100 : 1000;
            // Example: 1234.5 metric gives whole 1 and rest 234.5, so "1+234.5"; imperial gives 12
            // and 34.5, so "12+34.5". The 1e-9 makes exactly 2000 read "2+000" rather than
            // "1+1000".
            double whole = Math.Floor(station / unit + 1e-9);
            // The floor's 1e-9 can leave a tiny negative remainder, which is clamped to zero.
            double rest = Math.Max(0, station - whole * unit);
            return whole.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "+"
                + rest.ToString(imperial ? "00.##" : "000.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
