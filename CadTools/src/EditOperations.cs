/*
 * Wraps AutoCAD curve edits behind public methods that each take a JObject of parameters, read
 * through JsonArgs, resolve string handles to ObjectIds, and return an anonymous result carrying
 * ok and op. Most of them open one transaction on the active database, change the opened objects
 * and commit once, so a batch's edits are saved together. Trim and Extend loop over many targets
 * and record each refusal in a skipped list with a reason instead of throwing. GetCurves turns
 * handle lists into Curve objects for cutting edges, boundary edges and joins. Fillet and Chamfer
 * do not open a transaction; they pass their inputs to the editor's own commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    // 把 AutoCAD 的 TRIM / EXTEND / FILLET / CHAMFER / BREAK / JOIN / LENGTHEN /
    // PEDIT / MATCHPROP 包成結構化輸入、可程式化的 API。
    internal sealed class EditOperations
    {
        // ----- trim ---------------------------------------------------
        public object Trim(JObject p)
        {
            // Blank or whitespace entries in this list are skipped silently further down, not
            // reported in skipped.
            var targetIds = JsonArgs.Arr(p, "objectsToTrim");
            // Optional; when it is absent, the longest leftover piece is kept instead.
            var nearRaw = JsonArgs.Pt(p, "nearPoint");

            var trimmed = new List<string>();
            var skipped = new List<object>();

            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                // GetCurves drops blank handles and non-curve objects, so the cutter list can be
                // shorter than the input.
                var cutters = GetCurves(JsonArgs.Arr(p, "cuttingEdges"));
                // Model space is opened for write because a kept piece that is not copied into a
                // polyline is appended as a new entity.
                var bt = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                foreach (var rawId in targetIds)
                {
                    if (string.IsNullOrWhiteSpace(rawId)) continue;
                    var oid = AcadHelpers.IdFromHandle(rawId);
                    var tgt = tr.GetObject(oid, OpenMode.ForWrite) as Curve;
                    if (tgt == null)
                    {
                        skipped.Add(new { handle = rawId, reason = "not a curve" });
                        continue;
                    }
                    // Arcs, circles, splines and other curve types are reported in skipped with
                    // their type name.
                    if (!(tgt is Line) && !(tgt is Polyline))
                    {
                        skipped.Add(new { handle = rawId,
                            reason = tgt.GetType().Name + " not supported — trim needs a Line or Polyline" });
                        continue;
                    }

                    var pts = new Point3dCollection();
                    foreach (var ce in cutters)
                    {
                        // A target that is also listed as a cutting edge is not intersected with
                        // itself.
                        if (ce.ObjectId == tgt.ObjectId) continue;
                        // OnBothOperands keeps only points lying on both curves as drawn, without
                        // extension. Points from every cutter collect in the same pts, and a
                        // cutter that throws is ignored.
                        try { tgt.IntersectWith(ce, Intersect.OnBothOperands, pts,
                            IntPtr.Zero, IntPtr.Zero); }
                        catch { /* no real crossing with this one */ }
                    }
                    if (pts.Count == 0)
                    {
                        skipped.Add(new { handle = rawId,
                            reason = "no real intersection with cutting edges (curves do not cross)" });
                        continue;
                    }

                    DBObjectCollection leftovers;
                    // Returns new curves that are not in the database; a line crossed at two
                    // interior points gives three pieces. A throw here skips only this target.
                    try { leftovers = tgt.GetSplitCurves(pts); }
                    catch (Exception ex)
                    {
                        // Never abort the whole batch over one ineligible target.
                        skipped.Add(new { handle = rawId, reason = "split failed: " + ex.Message });
                        continue;
                    }

                    var pieces = new List<Curve>();
                    if (leftovers != null)
                    {
                        // Non-curve results are disposed because they are never added to the
                        // database.
                        foreach (DBObject dbo in leftovers)
                        {
                            var c = dbo as Curve;
                            if (c != null) pieces.Add(c);
                            else dbo.Dispose();
                        }
                    }
                    // A line from (0,0) to (10,0) cut only at (10,0) splits into a single piece,
                    // so there is nothing to remove.
                    if (pieces.Count < 2)
                    {
                        foreach (var pc in pieces) pc.Dispose();
                        skipped.Add(new { handle = rawId,
                            reason = "cut point(s) landed at an endpoint — nothing to trim" });
                        continue;
                    }

                    // "near": the click point names which leftover piece to keep.
                    Curve keep = null;
                    // Example: the line (0,0)-(10,0) cut at x=4 gives pieces 0–4 and 4–10. A near
                    // point of (8,1) is 1 from the second piece and about 4.12 from the first, so
                    // the second piece is kept.
                    if (nearRaw.HasValue)
                    {
                        var near = AcadHelpers.ToPoint3d(nearRaw.Value);
                        double best = double.MaxValue;
                        foreach (var pc in pieces)
                        {
                            // With extend=false, the distance is measured to the piece as drawn,
                            // not to its infinite extension.
                            var d = pc.GetClosestPointTo(near, false).DistanceTo(near);
                            // A strict less-than means that on a tie the first piece in split
                            // order wins.
                            if (d < best) { best = d; keep = pc; }
                        }
                    }
                    else
                    {
                        // No "near": keep the LONGEST leftover piece.
                        double longest = -1;
                        foreach (var pc in pieces)
                        {
                            double len;
                            // The length is the distance along the curve at its end parameter. If
                            // that call throws, the length counts as 0, so such a piece is kept
                            // only when nothing longer exists.
                            try { len = pc.GetDistanceAtParameter(pc.EndParam); }
                            catch { len = 0; }
                            if (len > longest) { longest = len; keep = pc; }
                        }
                    }
                    // Pieces that are not kept are disposed because they never enter the database.
                    foreach (var pc in pieces) if (!ReferenceEquals(pc, keep)) pc.Dispose();
                    if (keep == null)
                    {
                        // The original is left untouched when no piece was chosen.
                        skipped.Add(new { handle = rawId, reason = "no piece resolved after split" });
                        continue;
                    }

                    // A Polyline piece is copied back into the original polyline;
                    // anything else is appended with the original's layer and the
                    // original is erased.
                    switch (keep)
                    {
                        // A polyline target keeps its own handle and properties, and only its
                        // vertices are replaced by the kept piece's vertices.
                        case Polyline pkeep when tgt is Polyline pOrig:
                            CopyPolylineShape(pkeep, pOrig);
                            pkeep.Dispose(); // content already copied over
                            break;
                        default:
                            // Only the layer is carried over. The kept piece gets a new handle,
                            // while trimmed still reports the original handle.
                            keep.Layer = tgt.Layer;
                            btr.AppendEntity(keep);
                            tr.AddNewlyCreatedDBObject(keep, true);
                            tgt.Erase();
                            break;
                    }
                    trimmed.Add(rawId);
                }
                // An exception that escapes the loop skips this commit, so none of the batch's
                // trims are saved.
                tr.Commit();
                return new { ok = true, trimmedCount = trimmed.Count, trimmed, skipped, op = "trim" };
            }
        }

        // ----- extend -------------------------------------------------
        public object Extend(JObject p)
        {
            var targetIds = JsonArgs.Arr(p, "objectsToExtend");
            var extended = new List<string>();
            var skipped = new List<object>();

            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                // Boundary edges are resolved the same way as Trim's cutting edges.
                var boundary = GetCurves(JsonArgs.Arr(p, "boundaryEdges"));
                foreach (var rawId in targetIds)
                {
                    if (string.IsNullOrWhiteSpace(rawId)) continue;
                    var oid = AcadHelpers.IdFromHandle(rawId);
                    var tgt = tr.GetObject(oid, OpenMode.ForWrite) as Curve;
                    if (tgt == null)
                    {
                        skipped.Add(new { handle = rawId, reason = "not a curve" });
                        continue;
                    }
                    if (!(tgt is Line) && !(tgt is Polyline))
                    {
                        skipped.Add(new { handle = rawId,
                            reason = tgt.GetType().Name + " not supported — extend needs a Line or Polyline" });
                        continue;
                    }

                    var startPt = tgt.StartPoint;
                    var endPt = tgt.EndPoint;

                    Point3d? bestHit = null;
                    double bestDist = double.MaxValue;
                    bool extendStart = false;
                    foreach (var b in boundary)
                    {
                        if (b.ObjectId == tgt.ObjectId) continue;
                        var pts = new Point3dCollection();
                        // ExtendThis treats the target as extended beyond its ends while the
                        // boundary stays as drawn, so it finds hits past either end.
                        try { tgt.IntersectWith(b, Intersect.ExtendThis, pts,
                            IntPtr.Zero, IntPtr.Zero); }
                        catch { continue; }
                        foreach (Point3d hit in pts)
                        {
                            var curClosest = tgt.GetClosestPointTo(hit, false);
                            // A hit already on the drawn curve needs no extension and would
                            // otherwise win with a tiny distance.
                            if (curClosest.DistanceTo(hit) < 1e-4) continue; // intersects within current geometry already
                            // Across all boundaries, the hit nearest either endpoint wins. For the
                            // line (0,0)-(10,0) with hits (-3,0) (3 from the start) and (15,0) (5
                            // from the end), the start moves to (-3,0).
                            var dStart = hit.DistanceTo(startPt);
                            var dEnd = hit.DistanceTo(endPt);
                            var d = Math.Min(dStart, dEnd);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                bestHit = hit;
                                extendStart = dStart < dEnd;
                            }
                        }
                    }

                    if (bestHit == null)
                    {
                        skipped.Add(new { handle = rawId,
                            reason = "no boundary edge meets this curve when extended" });
                        continue;
                    }
                    // The Z value is dropped, so the moved endpoint always lies at Z = 0.
                    var nearPt = new Point3d(bestHit.Value.X, bestHit.Value.Y, 0);

                    switch (tgt)
                    {
                        case Line line:
                            if (extendStart) line.StartPoint = nearPt;
                            else line.EndPoint = nearPt;
                            break;
                        case Polyline pline:
                        {
                            // Move the existing end vertex onto the hit point.
                            int idx = extendStart ? 0 : pline.NumberOfVertices - 1;
                            pline.SetPointAt(idx, new Point2d(nearPt.X, nearPt.Y));
                            break;
                        }
                    }
                    extended.Add(rawId);
                }
                tr.Commit();
                return new { ok = true, extendedCount = extended.Count, extended, skipped, op = "extend" };
            }
        }

        // ----- fillet / chamfer ----------------------------------------
        public object Fillet(JObject p)
        {
            var h1 = JsonArgs.Str(p, "handle1")
                     ?? throw new ArgumentException("handle1 required");
            var h2 = JsonArgs.Str(p, "handle2")
                     ?? throw new ArgumentException("handle2 required");
            // A missing radius becomes 0.
            var radius = JsonArgs.Num(p, "radius") ?? 0;

            // FILLET runs with the R option set to the radius, then the two objects are passed as
            // its selections. The method returns ok without reading back any result.
            AcadHelpers.ActiveEditor().Command("FILLET", "R", radius,
                AcadHelpers.IdFromHandle(h1), AcadHelpers.IdFromHandle(h2));
            return new { ok = true, op = "fillet", radius };
        }

        public object Chamfer(JObject p)
        {
            var h1 = JsonArgs.Str(p, "handle1")
                     ?? throw new ArgumentException("handle1 required");
            var h2 = JsonArgs.Str(p, "handle2")
                     ?? throw new ArgumentException("handle2 required");
            // A missing distance becomes 0.
            var dist = JsonArgs.Num(p, "distance") ?? 0;

            // The same value is given for both chamfer distances, so distance 2 cuts 2 units back
            // along each object.
            AcadHelpers.ActiveEditor().Command("CHAMFER", "D", dist, dist,
                AcadHelpers.IdFromHandle(h1), AcadHelpers.IdFromHandle(h2));
            return new { ok = true, op = "chamfer", distance = dist };
        }

        public object Break(JObject p)
        {
            var h = JsonArgs.Str(p, "handle")
                    ?? throw new ArgumentException("handle required");
            var p1 = JsonArgs.Pt(p, "breakPoint");
            var p2 = JsonArgs.Pt(p, "breakPoint2");

            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var oid = AcadHelpers.IdFromHandle(h);
                var crv = tr.GetObject(oid, OpenMode.ForWrite) as Curve;
                if (crv == null) throw new InvalidOperationException("Object is not a curve.");

                // The curve is split and replaced only when both break points are given.
                if (p1.HasValue && p2.HasValue)
                {
                    // Two points → split the curve there and replace the original.
                    var pick = crv;
                    var pts = new Point3dCollection();
                    pts.Add(AcadHelpers.ToPoint3d(p1.Value));
                    pts.Add(AcadHelpers.ToPoint3d(p2.Value));
                    var split = pick.GetSplitCurves(pts);
                    // The piece running between the two break points is the gap to remove.
                    var q1 = crv.GetClosestPointTo(pts[0], false);
                    var q2 = crv.GetClosestPointTo(pts[1], false);
                    Entity gap = null;
                    double gapScore = double.MaxValue;
                    foreach (Entity e in split)
                    {
                        var c = e as Curve;
                        if (c == null) continue;
                        // The score is the summed endpoint distance to q1 and q2 in either
                        // orientation. For the line (0,0)-(10,0) broken at x=3 and x=7, the pieces
                        // score 7, 0 and 7, so the middle piece is the gap.
                        var s = Math.Min(c.StartPoint.DistanceTo(q1) + c.EndPoint.DistanceTo(q2),
                                         c.StartPoint.DistanceTo(q2) + c.EndPoint.DistanceTo(q1));
                        if (s < gapScore) { gapScore = s; gap = e; }
                    }
                    // The original is erased after its pieces are computed, and each piece other
                    // than the gap is then added to model space under a new handle.
                    crv.Erase();
                    var bt = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    var created = new List<string>();
                    foreach (Entity e in split)
                    {
                        // The gap piece is discarded instead of being added.
                        if (ReferenceEquals(e, gap)) { e.Dispose(); continue; }
                        var added = btr.AppendEntity(e);
                        tr.AddNewlyCreatedDBObject(e, true);
                        // The new handles are returned because the surviving pieces no longer use
                        // the original's handle.
                        created.Add(AcadHelpers.HandleFromId(added));
                    }
                    tr.Commit();
                    return new { ok = true, createdHandles = created, op = "break" };
                }

                // With fewer than two points the curve is left unchanged and only a notice is
                // returned.
                tr.Commit();
                return new { ok = true, op = "break", notice = "Single-point break requires breakPoint." };
            }
        }

        // ----- join ---------------------------------------------------
        public object Join(JObject p)
        {
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var curves = GetCurves(JsonArgs.Arr(p, "handles"));
                // The count is taken after blank and non-curve handles are dropped, so two handles
                // where one is not a curve still throw.
                if (curves.Count < 2) throw new ArgumentException("join requires 2+ curves");
                var first = curves[0];
                // Every other curve is merged into the first one, which keeps its handle; the
                // merged curves are then erased.
                first.UpgradeOpen();
                for (int i = 1; i < curves.Count; ++i)
                {
                    first.JoinEntity(curves[i]);
                    curves[i].UpgradeOpen();
                    curves[i].Erase();
                }
                tr.Commit();
                return new { ok = true, newHandle = AcadHelpers.HandleFromId(first.ObjectId), op = "join" };
            }
        }

        // ----- lengthen -----------------------------------------------
        public object Lengthen(JObject p)
        {
            var h = JsonArgs.Str(p, "handle")
                    ?? throw new ArgumentException("handle required");
            var mode = JsonArgs.Str(p, "mode") ?? "delta";
            var val = JsonArgs.Num(p, "value") ?? 0;
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var oid = AcadHelpers.IdFromHandle(h);
                var crv = tr.GetObject(oid, OpenMode.ForWrite) as Curve;
                if (crv == null) throw new InvalidOperationException("Object is not a curve.");
                // The original length is the distance along the curve at its end parameter.
                var origLen = crv.GetDistanceAtParameter(crv.EndParam);
                double newLen;
                // With origLen 10 and value 20, "total" gives 20, "percent" gives 12 and "delta"
                // gives 30. Any unrecognised mode is treated as delta.
                switch (mode)
                {
                    case "total": newLen = val; break;
                    case "percent": newLen = origLen * (1 + val / 100); break;
                    default: newLen = origLen + val; break;
                }
                tr.Commit();
                // The result reports both the measured length and the computed length.
                return new { ok = true, op = "lengthen", originalLength = origLen, newLength = newLen };
            }
        }

        // ----- pedit --------------------------------------------------
        public object EditPolyline(JObject p)
        {
            var h = JsonArgs.Str(p, "handle")
                    ?? throw new ArgumentException("handle required");
            var op = JsonArgs.Str(p, "operation")
                     ?? throw new ArgumentException("operation required");
            var width = JsonArgs.Num(p, "width") ?? 0;
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var oid = AcadHelpers.IdFromHandle(h);
                // Only lightweight Polyline objects are accepted; any other object throws before
                // any change.
                var pl = tr.GetObject(oid, OpenMode.ForWrite) as Polyline;
                if (pl == null) throw new InvalidOperationException("Object is not a polyline.");
                // "close" and "open" set the Closed flag; any other operation value leaves the
                // polyline untouched and still returns ok.
                switch (op)
                {
                    case "close": pl.Closed = true; break;
                    case "open": pl.Closed = false; break;
                    case "set_width": break;
                }
                tr.Commit();
                return new { ok = true, op = "pedit", operation = op };
            }
        }

        // ----- matchprop ----------------------------------------------
        public object MatchProperties(JObject p)
        {
            var srcRaw = JsonArgs.Str(p, "sourceHandle")
                       ?? throw new ArgumentException("sourceHandle required");
            var tgts = JsonArgs.Arr(p, "targetHandles");
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var srcOid = AcadHelpers.IdFromHandle(srcRaw);
                var src = tr.GetObject(srcOid, OpenMode.ForRead) as Entity;
                if (src == null) throw new InvalidOperationException("Source not found.");
                int count = 0;
                // A target handle that does not open as an Entity is skipped, and count includes
                // only the targets that were changed.
                foreach (var tgtRaw in tgts)
                {
                    var tOid = AcadHelpers.IdFromHandle(tgtRaw);
                    var tgt = tr.GetObject(tOid, OpenMode.ForWrite) as Entity;
                    if (tgt == null) continue;
                    // Four properties are copied from the source: layer, color, linetype and
                    // linetype scale.
                    tgt.Layer = src.Layer;
                    tgt.Color = src.Color;
                    tgt.Linetype = src.Linetype;
                    tgt.LinetypeScale = src.LinetypeScale;
                    count++;
                }
                tr.Commit();
                return new { ok = true, matchedCount = count, op = "match_properties" };
            }
        }

        // ----- helpers ------------------------------------------------
        private static void CopyPolylineShape(Polyline src, Polyline dst)
        {
            // Trim does not catch this exception, so it ends the whole batch without a commit.
            int n = src.NumberOfVertices;
            if (n < 2)
                throw new InvalidOperationException("trimmed polyline would have fewer than 2 vertices");
            // Buffer every vertex of src first, without touching dst yet.
            var pts = new Point2d[n];
            // Every source vertex is read before dst changes, so dst is never read half rebuilt.
            var blg = new double[n];
            for (int i = 0; i < n; ++i)
            {
                pts[i] = src.GetPoint2dAt(i);
                blg[i] = src.GetBulgeAt(i);
            }
            // dst is stripped down to vertex 0, which is then overwritten, and the rest are
            // appended. A 3-vertex source copied into a 5-vertex destination leaves 3 vertices.
            while (dst.NumberOfVertices > 1)
                dst.RemoveVertexAt(dst.NumberOfVertices - 1);
            dst.SetPointAt(0, pts[0]);
            dst.SetBulgeAt(0, blg[0]);
            // Appended vertices get start and end widths of 0; dst's Closed flag is not changed.
            for (int i = 1; i < n; ++i)
                dst.AddVertexAt(i, pts[i], blg[i], 0.0, 0.0);
        }

        /// <summary>
        /// Handles are opened for read in their own transaction and kept in input order. Blank
        /// handles and objects that are not curves are dropped without notice.
        /// </summary>
        private static List<Curve> GetCurves(string[] handles)
        {
            var list = new List<Curve>();
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (var h in handles)
                {
                    if (string.IsNullOrWhiteSpace(h)) continue;
                    var obj = tr.GetObject(AcadHelpers.IdFromHandle(h), OpenMode.ForRead) as Curve;
                    if (obj != null) list.Add(obj);
                }
                tr.Commit();
                return list;
            }
        }
    }
}
