/*
 * Builds a Civil 3D alignment from survey points or polyline vertices, using tangent and curve
 * index ranges supplied with the request. The points are read, ordered, and copied into an index
 * list that every later step uses through segment start and end indices. If the request has no
 * segments, the method returns the ordered points and fitting parameters instead. Otherwise it
 * moves and splits segment boundaries toward tangent points of a reference alignment, then
 * reconciles the shared tangent point of each neighbouring pair in two passes. Last, it erases any
 * alignment with the same name, creates a new one, and adds entities through methods found by
 * reflection; every step appends its messages to one diagnostics list that goes back in the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;
namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        // Builds an alignment from server best-fit segments over polyline vertices or survey points.
        // Tangent points between segments are snapped and reconciled before the entities are added.
        public static string CreateAlignmentBestFit(Transaction tr, Database db, PipeRequest req)
        {
            // A missing alignmentName throws before anything else is read. The other options fall
            // back to defaults: layer "C-ROAD-CNTR", 5 points per segment and a 20000 maximum
            // radius.
            string alignmentName = req.Data?["alignmentName"]?.Value<string>()
                ?? throw new Exception("alignmentName required.");
            string? referenceAlignment = req.Data?["referenceAlignment"]?.Value<string>();
            string? layer = req.Data?["layer"]?.Value<string>() ?? "C-ROAD-CNTR";
            int minPointsPerSegment = req.Data?["minPointsPerSegment"]?.Value<int>() ?? 5;
            // Left null when absent; the early "awaiting" response then reports forceMinimal as
            // true.
            double? azimuthTolerance = req.Data?["azimuthTolerance"]?.Value<double?>();
            double maxCurveRadius = req.Data?["maxCurveRadius"]?.Value<double>() ?? 20000.0;
            // Handles are matched to points by position and are read only when points are sorted
            // along a reference alignment.
            var cogoHandlesJToken = req.Data?["cogoPointHandles"] as JArray;
            // ── Polyline source (optional) ─────────────────────────────────────────────────
            // Accept a 2D/3D polyline directly: its vertices are used as presorted points.
            // When present it takes precedence over generic 'points'.
            string? polylineHandle = req.Data?["polylineHandle"]?.Value<string>();
            // Set when the point order is already meaningful (polyline vertices or forceMinimal),
            // so no sorting is done.
            bool presortedFromGeometry = false;
            List<(double x, double y, double z)> rawPts;
            if (!string.IsNullOrEmpty(polylineHandle))
            {
                // The polyline path needs at least three vertices and throws otherwise; it ignores
                // any 'points' array in the request.
                rawPts = ExtractPolylineVerts(tr, db, polylineHandle!);
                presortedFromGeometry = true;
                if (rawPts.Count < 3)
                    throw new Exception($"Polyline {polylineHandle} has too few vertices ({rawPts.Count}).");
            }
            else
            {
                var pointsJArray = req.Data?["points"] as JArray
                    ?? throw new Exception("'points' or 'polylineHandle' required.");
                rawPts = new List<(double x, double y, double z)>();
                foreach (var p in pointsJArray)
                {
                    // Each point may give x or easting and y or northing, and a missing coordinate
                    // throws. Elevation is optional and defaults to 0.
                    double x = (double)(p["x"] ?? p["easting"] ?? throw new Exception("x/easting required per point"))!;
                    double y = (double)(p["y"] ?? p["northing"] ?? throw new Exception("y/northing required per point"))!;
                    double z = (double)(p["z"] ?? p["elevation"] ?? 0.0);
                    rawPts.Add((x, y, z));
                }
                // Fewer than three explicit points throws here, before the forceMinimal check
                // below.
                if (rawPts.Count < 3) throw new Exception("Need ≥ 3 points.");
            }

            var extraDiag = new List<string>();
            // forceMinimal keeps only the first and last points, so the fit becomes one chord; for
            // example, 12 points reduce to point 0 and point 11. Marking them presorted stops the
            // two survivors from being re-sorted.
            if (req.Data?["forceMinimal"]?.Value<bool>() == true && rawPts.Count >= 2)
            {
                extraDiag.Add($"forceMinimal: treating {rawPts.Count} point(s) as single tangent (start→end).");
                rawPts = new List<(double x, double y, double z)> { rawPts[0], rawPts[rawPts.Count - 1] };
                presortedFromGeometry = true;
            }

            // Stays null unless handles survive sorting with a count equal to the sorted points.
            List<string?>? sortedPointHandles = null; // handles reordered in lockstep with sortedPts

            // Polyline vertices keep their order. Otherwise points are sorted by station along the
            // reference alignment, or by principal direction when no reference is given.
            var sortedPts = new List<(double x, double y, double z)>();
            List<string?>? sortedHandles = null;
            // Presorted input keeps its order and never collects handles, so sortedHandles stays
            // null here.
            if (presortedFromGeometry)
            {
                sortedPts = rawPts;
                extraDiag.Add($"Loaded {sortedPts.Count} vertices from polyline {polylineHandle} (presorted — no station sort needed).");
            }
            else if (!string.IsNullOrWhiteSpace(referenceAlignment))
            {
                // Sorting by station needs the reference alignment to resolve; an unknown name
                // throws.
                var refAl = ResolveAlignment(tr, db, referenceAlignment)
                    ?? throw new Exception($"Reference '{referenceAlignment}' not found.");
                var keyed = new List<(double stn, double x, double y, double z, string? handle)>();
                var handCL = cogoHandlesJToken?.Select(j => j.Value<string>()).ToList();
                for (int i = 0; i < rawPts.Count; i++)
                {
                    var p = rawPts[i];
                    double stn = 0, off = 0;
                    // A point the alignment cannot station gets double.MaxValue. That sends it to
                    // the end of the sort and lets the RemoveAll below drop it, together with its
                    // handle.
                    try { refAl.StationOffset(p.x, p.y, ref stn, ref off); }
                    catch { stn = double.MaxValue; }
                    // The i-th handle goes with the i-th raw point; points beyond the end of the
                    // handle list get null.
                    keyed.Add((stn, p.x, p.y, p.z, handCL != null && i < handCL.Count ? handCL[i] : null));
                }
                keyed.Sort((a, b) => a.stn.CompareTo(b.stn));
                // Removing after sorting means the surviving points are in ascending station
                // order, and sortedPts can be shorter than rawPts.
                keyed.RemoveAll(t => t.stn >= double.MaxValue);
                sortedPts = keyed.Select(t => (t.x, t.y, t.z)).ToList();
                // Handles are projected from the same keyed list, so they stay aligned with
                // sortedPts after the sort and removal.
                if (handCL != null) sortedHandles = keyed.Select(t => t.handle).ToList();
                extraDiag.Add($"Sorted {sortedPts.Count} pts by station along {referenceAlignment}.");
            }
            else
            {
                // With neither a polyline nor a reference alignment, the order comes from
                // SortByPrincipalDirection and no handles are kept.
                sortedPts = SortByPrincipalDirection(rawPts);
                extraDiag.Add($"Sorted {sortedPts.Count} pts by principal direction.");
            }
            // Reorder handles in lockstep with sortedPts (null when handles are absent).
            sortedPointHandles = (sortedHandles != null && sortedHandles.Count == sortedPts.Count)
                ? sortedHandles : null;
            // From here each entry's n holds the point's x and e holds its y. Segment startIdx and
            // endIdx index into this list, so its order must not change after this point.
            var northings = sortedPts.Select(p => (n: p.x, e: p.y)).ToList(); // X=Easting, Y=Northing

            // Step 1: segments come from the server; without them, return the inputs for that call
            var chosenServerSegments = ReadServerBestFitSegments(req);
            if (chosenServerSegments == null)
            {
                // Points go out with northing taken from e (y) and easting from n (x). The tangent
                // spacing is fixed at 40 and is not read from the request.
                return Ok(new
                {
                    updated = true, action = "create_alignment_best_fit",
                    status = "awaiting_server_best_fit",
                    details = "Best-fit segmentation runs on the server. Call geometry op 'alignment.best_fit_segments' (or let MCP orchestrate), then re-run with serverSegments.",
                    forceMinimal = !azimuthTolerance.HasValue,
                    azimuthTolerance, points = northings.Select(p => new { northing = p.e, easting = p.n }).ToList(),
                    minPointsPerSegment, maxCurveRadius, tangentSpacing = 40.0,
                    referenceAlignment, diagnostics = extraDiag,
                });
            }
            // segments is a mutable list of (isCurve, startIdx, endIdx, r). The two reference
            // passes below replace entries and insert new ones in place.
            var segments = chosenServerSegments;
            // Logs each segment's type, index range and radius as returned, before any adjustment.
            extraDiag.Add($"Server azimuth profile → {segments.Count} segment(s): " +
                string.Join(" | ", segments.Select((s2, i) =>
                    $"[{i+1}:{(s2.isCurve ? "Curve" : "Tangent")} pts {s2.startIdx}→{s2.endIdx} R={s2.r:F0}m]")));

            // Reference TP snap: for each internal boundary, find the reference alignment TP closest to
            // the rough boundary vertex; if within 200m, slide the boundary to the nearest survey point.
            if (!string.IsNullOrWhiteSpace(referenceAlignment) && segments.Count > 1)
            {
                // An exception anywhere in the snap is logged and stops the remaining boundaries.
                // Boundaries already moved keep their new indices.
                try
                {
                    var refAl = ResolveAlignment(tr, db, referenceAlignment!);
                    if (refAl != null)
                    {
                        // The same reference alignment is resolved and its tangent points
                        // extracted again in the insertion pass below.
                        var allTPs = ExtractAlignmentTPs(tr, refAl, extraDiag);
                        extraDiag.Add($"Reference alignment TPs found: {allTPs.Count}");
                        // Only internal boundaries are visited: with n segments there are n-1
                        // boundaries, each taken at the end index of segment k.
                        for (int k = 0; k < segments.Count - 1; k++)
                        {
                            int boundaryIdx = segments[k].endIdx;
                            double bx = northings[boundaryIdx].n, by2 = northings[boundaryIdx].e;
                            // A linear scan over every reference tangent point keeps the one with
                            // the smallest plan distance to the boundary vertex.
                            double minTPDist = double.MaxValue;
                            (double x, double y) bestTP = (bx, by2);
                            foreach (var tp in allTPs)
                            {
                                double d = Math.Sqrt((tp.x - bx) * (tp.x - bx) + (tp.y - by2) * (tp.y - by2));
                                if (d < minTPDist) { minTPDist = d; bestTP = tp; }
                            }
                            // A boundary farther than 200 m from every reference tangent point
                            // stays where it is.
                            if (minTPDist > 200.0) {
                                extraDiag.Add($"TP snap [{k}→{k+1}]: no ref TP within 200m of rough pt{boundaryIdx}, keeping.");
                                continue;
                            }
                            // Find survey point closest to the matched TP (within the two segments)
                            int segStart = segments[k].startIdx;
                            // The search window covers both segments that meet at this boundary,
                            // from the start of k to the end of k+1.
                            int segEnd = segments[k + 1].endIdx;
                            int snapIdx = boundaryIdx;
                            double minSurveyDist = double.MaxValue;
                            for (int i = segStart; i <= segEnd; i++)
                            {
                                double d = Math.Sqrt((northings[i].n - bestTP.x) * (northings[i].n - bestTP.x)
                                                   + (northings[i].e - bestTP.y) * (northings[i].e - bestTP.y));
                                if (d < minSurveyDist) { minSurveyDist = d; snapIdx = i; }
                            }
                            extraDiag.Add($"TP snap [{k}→{k+1}]: rough=pt{boundaryIdx}({bx:F1},{by2:F1})" +
                                $" → refTP=({bestTP.x:F1},{bestTP.y:F1}) dist={minTPDist:F1}m" +
                                $" → survey pt{snapIdx}({northings[snapIdx].n:F1},{northings[snapIdx].e:F1}) Δ={minSurveyDist:F2}m");
                            // The boundary moves only if both segments still span at least
                            // minPointsPerSegment index steps. With a minimum of 5, k = 10→30 and
                            // k+1 = 30→50: snapping to 33 gives 23 and 17 and is accepted, while
                            // 47 leaves only 3 and is rejected.
                            if (snapIdx != boundaryIdx && snapIdx - segments[k].startIdx >= minPointsPerSegment
                                && segments[k + 1].endIdx - snapIdx >= minPointsPerSegment)
                            {
                                var seg0 = segments[k]; var seg1 = segments[k + 1];
                                // Segment type and radius stay unchanged; only the shared index
                                // moves.
                                segments[k] = (seg0.isCurve, seg0.startIdx, snapIdx, seg0.r);
                                segments[k + 1] = (seg1.isCurve, snapIdx, seg1.endIdx, seg1.r);
                                extraDiag.Add($"  → Boundary moved: pt{boundaryIdx} → pt{snapIdx} (+{snapIdx - boundaryIdx} pts)");
                            }
                        }
                    }
                }
                catch (Exception ex2) { extraDiag.Add($"TP snap failed: {ex2.Message}"); }
            }

            // TP insert — split segments where a reference alignment TP sits near an interior
            // survey point (at least minPointsPerSegment away from the segment ends).
            if (!string.IsNullOrWhiteSpace(referenceAlignment) && segments.Count >= 1)
            {
                // This pass runs even for a single segment, since a split can turn one segment
                // into two.
                try
                {
                    var refAl = ResolveAlignment(tr, db, referenceAlignment!);
                    if (refAl != null)
                    {
                        var allTPs = ExtractAlignmentTPs(tr, refAl, extraDiag);
                        // Each pass splits at most one segment and then restarts from the first
                        // segment, because the inner loop stops once tpInserted is set. Capping
                        // the passes at 10 limits the work to ten splits.
                        bool tpInserted = true;
                        int insertPasses = 0;
                        while (tpInserted && insertPasses++ < 10)
                        {
                            tpInserted = false;
                            for (int si = 0; si < segments.Count && !tpInserted; si++)
                            {
                                var seg = segments[si];
                                // A segment needs at least twice the minimum span, so both halves
                                // can keep minPointsPerSegment steps; with 5, a span of 10 or more
                                // is required.
                                if (seg.endIdx - seg.startIdx < minPointsPerSegment * 2) continue;
                                // Find ref TP closest to any interior survey point
                                int bestInsertIdx = -1;
                                // Works as a running best: only a point closer than 30 m to some
                                // tangent point is chosen, and each closer hit replaces the
                                // previous one.
                                double bestInsertDist = 30.0; // only split if TP is within 30m of survey point
                                foreach (var tp in allTPs)
                                {
                                    // Candidate indices stay at least minPointsPerSegment away
                                    // from both segment ends.
                                    for (int i = seg.startIdx + minPointsPerSegment; i <= seg.endIdx - minPointsPerSegment; i++)
                                    {
                                        // Skip boundary points — only insert at true interior positions
                                        bool isBoundary = false;
                                        // An index that starts or ends any segment is skipped, so
                                        // a split never lands on an existing boundary.
                                        foreach (var other in segments) { if (other.startIdx == i || other.endIdx == i) { isBoundary = true; break; } }
                                        if (isBoundary) continue;
                                        double d = Math.Sqrt((northings[i].n - tp.x) * (northings[i].n - tp.x)
                                                           + (northings[i].e - tp.y) * (northings[i].e - tp.y));
                                        if (d < bestInsertDist) { bestInsertDist = d; bestInsertIdx = i; }
                                    }
                                }
                                // The split makes both halves share bestInsertIdx and copies the
                                // curve flag and radius to each half.
                                if (bestInsertIdx >= 0)
                                {
                                    // Split segment at this interior point — same radius both sides
                                    var seg0 = segments[si];
                                    var seg1 = (seg0.isCurve, bestInsertIdx, seg0.endIdx, seg0.r);
                                    segments[si] = (seg0.isCurve, seg0.startIdx, bestInsertIdx, seg0.r);
                                    segments.Insert(si + 1, seg1);
                                    extraDiag.Add($"TP insertion: split seg[{si}] pts{seg0.startIdx}-{seg0.endIdx}" +
                                        $" at pt{bestInsertIdx}({northings[bestInsertIdx].n:F1},{northings[bestInsertIdx].e:F1})" +
                                        $" Δ={bestInsertDist:F2}m → [{si}]pts{seg0.startIdx}-{bestInsertIdx}" +
                                        $" + [{si+1}]pts{bestInsertIdx}-{seg1.endIdx}");
                                    tpInserted = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex3) { extraDiag.Add($"TP insertion failed: {ex3.Message}"); }
            }

            // Segment geometry in (Easting=X, Northing=Y)
            var segmentGeos = new List<(bool isArc, double arcStartE, double arcStartN, double arcEndE, double arcEndN, double radius, bool isCCW, (double centerE, double centerN, double tanDirE, double tanDirN, string info, List<ObjectId> ids) c)>();
            // Produces one geometry entry per segment in the same order. Later code relies on this
            // to read segments[idx] alongside segmentGeos[idx].
            foreach (var seg in segments)
            {
                // GetRange includes both ends, so neighbouring segments share their boundary
                // point.
                var subpts = northings.GetRange(seg.startIdx, seg.endIdx - seg.startIdx + 1);
                // seE and sn are the first point's x and y; eE and nn are the last point's x and
                // y.
                double seE = subpts.First().n, sn = subpts.First().e;
                double eE = subpts.Last().n,   nn  = subpts.Last().e;

                // Collect upstream COGO point handles for this segment
                var segmentHandles = new List<ObjectId>();
                // Hex handle strings are turned into ObjectIds, and any that fail to parse or
                // resolve are dropped without a message. Only the count is reported, as
                // upstreamRefs.
                if (sortedPointHandles != null) {
                    for (int j = seg.startIdx; j <= seg.endIdx && j < sortedPointHandles.Count; j++) {
                        if (sortedPointHandles[j] != null) {
                            try {
                                // Parses the handle string as base 16.
                                long tHandle = Convert.ToInt64(sortedPointHandles[j]!, 16);
                                segmentHandles.Add(db.GetObjectId(false, new Handle(tHandle), 0));
                            } catch {}
                        }
                    }
                }
                if (seg.isCurve)
                {
                    // A radius of 1e9 or more falls back to 1000.
                    double buffR = seg.r < 1e9 ? seg.r : 1000.0;
                    // The point at the middle index of the segment is used only to decide which
                    // side of the chord the arc bulges toward.
                    var midP  = subpts[subpts.Count / 2];
                    // Orientation test in (E=X, N=Y) space: true when the middle point lies left
                    // of the chord, i.e. the arc turns clockwise, which is how every use below
                    // (the CW label, the centre side, AddFixedCurve's clockwise flag) reads it.
                    bool isCCW = (eE - seE) * (midP.e - sn) - (nn - sn) * (midP.n - seE) > 0;
                    // If no centre is returned, the chord midpoint stands in for it.
                    var def = PredictFixedArcCenter(seE, sn, eE, nn, buffR, isCCW);
                    double centerE = def != null ? def[0] : (seE + eE) / 2.0;
                    double centerN = def != null ? def[1] : (sn + nn) / 2.0;
                    var info = $"Curve: R={buffR:F1}m CW={isCCW} centre=({centerE:F1},{centerN:F1}) azimuthR={seg.r:F0}m";
                    extraDiag.Add($"Seg {seg.startIdx}-{seg.endIdx}: {info}");
                    // Curve entries store a zero tangent direction; only tangents fill those
                    // fields.
                    segmentGeos.Add((true, seE, sn, eE, nn, buffR, isCCW, (centerE, centerN, 0, 0, info, segmentHandles)));
                }
                else
                {
                    // Tangents store a unit chord direction. For example, start (0,0) and end
                    // (30,40) give a length of 50 and a direction of (0.6,0.8), and a chord of
                    // near-zero length falls back to (1,0).
                    double len = Math.Sqrt((eE - seE) * (eE - seE) + (nn - sn) * (nn - sn));
                    double tanDirE = len > 1e-9 ? (eE - seE) / len : 1.0;
                    double tanDirN = len > 1e-9 ? (nn - sn) / len : 0.0;
                    var info = $"Tangent: L={len:F1}m dir=({tanDirE:F4},{tanDirN:F4})";
                    extraDiag.Add($"Seg {seg.startIdx}-{seg.endIdx}: {info}");
                    segmentGeos.Add((false, seE, sn, eE, nn, 0, false, (0, 0, tanDirE, tanDirN, info, segmentHandles)));
                }
            }

            // ── Pass 1: TP snap ────────────────────────────────────────────────────────
            //   T→C：TP = C2 圓心在切線上的正投影落足點；切線方向不變，只調整 C2 的圓心
            //   C→T：TP = C1 圓心在切線上的正投影落足點；圓心鎖定，半徑改為圓心至切線的距離
            //   C→C：TP 位於大圓上、兩圓心連線方向
            //   T→T：延長兩條切線相交 → TP
            {
                // Tangent points computed in this pass are clamped to a box 50 m beyond the survey
                // extent.
                double surveyMinE = northings.Min(p => p.n) - 50.0;
                double surveyMaxE = northings.Max(p => p.n) + 50.0;
                double surveyMinN = northings.Min(p => p.e) - 50.0;
                double surveyMaxN = northings.Max(p => p.e) + 50.0;

                // Clamp helper: keep TP within extended survey bounds
                double ClampE(double v) => Math.Max(surveyMinE, Math.Min(surveyMaxE, v));
                double ClampN(double v) => Math.Max(surveyMinN, Math.Min(surveyMaxN, v));

                // Pairs are handled in order, and each pair writes back into segmentGeos. Segment
                // k+1, updated here, is therefore read in its new form as sA for the next pair.
                for (int k = 0; k < segmentGeos.Count - 1; k++)
                {
                    var sA = segmentGeos[k];
                    var sB = segmentGeos[k + 1];

                    double tpE, tpN;

                    // T→C: along is the dot product of the start-to-centre vector with the unit
                    // tangent, which gives the foot of the perpendicular. The centre is then set
                    // one radius from the foot. For example, a tangent from (0,0) along (1,0) and
                    // a centre at (100,480) with R=500 give a foot of (100,0) and a new centre of
                    // (100,500).
                    if (!sA.isArc && sB.isArc)
                    {
                        // T→C：TP = C2 圓心在切線上的落足點，C2 圓心移至距 TP 半徑處 ───────────
                        double along = (sB.c.centerE - sA.arcStartE) * sA.c.tanDirE
                                     + (sB.c.centerN - sA.arcStartN) * sA.c.tanDirN;
                        tpE = sA.arcStartE + along * sA.c.tanDirE;
                        tpN = sA.arcStartN + along * sA.c.tanDirN;
                        double dE  = sB.c.centerE - tpE, dN = sB.c.centerN - tpN;
                        double distToCenter = Math.Sqrt(dE * dE + dN * dN);
                        double newCenterE = tpE + (distToCenter > 1e-6 ? sB.radius * dE / distToCenter : 0.0);
                        double newCenterN = tpN + (distToCenter > 1e-6 ? sB.radius * dN / distToCenter : 0.0);

                        // Re-project C2's end point onto the moved circle
                        double endE = sB.arcEndE, endN = sB.arcEndN;
                        double endDE = endE - newCenterE, endDN = endN - newCenterN;
                        double endDist = Math.Sqrt(endDE * endDE + endDN * endDN);
                        if (endDist > 1e-6)
                        {
                            endE = newCenterE + sB.radius * endDE / endDist;
                            endN = newCenterN + sB.radius * endDN / endDist;
                        }
                        extraDiag.Add($"TP[{k}→{k+1}] T→C: foot=({tpE:F2},{tpN:F2}) C_adj=({newCenterE:F1},{newCenterN:F1})");

                        // Clamping happens after logging, so the diagnostic shows the unclamped
                        // foot.
                        tpE = ClampE(tpE); tpN = ClampN(tpN);
                        endE = ClampE(endE); endN = ClampN(endN);

                        // The tangent keeps its direction and now ends at the tangent point; the
                        // curve starts there and carries the moved centre.
                        segmentGeos[k] = (sA.isArc, sA.arcStartE, sA.arcStartN, tpE, tpN,
                            sA.radius, sA.isCCW, sA.c);
                        segmentGeos[k + 1] = (sB.isArc, tpE, tpN, endE, endN, sB.radius, sB.isCCW,
                            (newCenterE, newCenterN, sB.c.tanDirE, sB.c.tanDirN, sB.c.info, sB.c.ids));
                        continue; // TP already applied
                    }
                    else if (sA.isArc && !sB.isArc)
                    {
                        // C→T：圓心鎖定，TP = C1 圓心在切線上的落足點 ─────────────────
                        double tanLen = Math.Sqrt(sB.c.tanDirE * sB.c.tanDirE + sB.c.tanDirN * sB.c.tanDirN);
                        double uE = sB.c.tanDirE / tanLen, uN = sB.c.tanDirN / tanLen;
                        // C→T: the arc centre is projected onto the line that passes through the
                        // tangent's start along its direction.
                        double along = (sA.c.centerE - sB.arcStartE) * uE + (sA.c.centerN - sB.arcStartN) * uN;
                        tpE = sB.arcStartE + along * uE;
                        tpN = sB.arcStartN + along * uN;
                        double lineDist = Math.Sqrt((tpE - sA.c.centerE) * (tpE - sA.c.centerE)
                                                  + (tpN - sA.c.centerN) * (tpN - sA.c.centerN));

                        // A centre within 1 m of the line leaves no usable radius, so this pair
                        // drops to the shared midpoint-free default, which uses the existing
                        // boundary.
                        if (lineDist < 1.0) {
                            extraDiag.Add($"TP[{k}→{k+1}] C→T fallback: centre on tangent line, skipping.");
                            // Fall through to the shared boundary TP below
                        } else {
                            // The arc radius becomes the centre-to-line distance, so the arc
                            // touches the line at the foot. For example, a centre 505 m from the
                            // line with R=500 gives rAdj=505 and lineShift=-5.
                            double rAdj = lineDist;
                            double tangDirE = uE, tangDirN = uN;
                            if (tangDirE * sB.c.tanDirE + tangDirN * sB.c.tanDirN < 0) {
                                tangDirE = -tangDirE; tangDirN = -tangDirN;
                            }
                            // rKasa and lineShift only feed the diagnostic message.
                            double rKasa = sA.radius;
                            double lineShift = rKasa - rAdj;
                            extraDiag.Add(
                                string.Format("TP[{0}→{1}] C→T (PCA-anchored): ({2:F2},{3:F2}) ", k, k+1, tpE, tpN) +
                                string.Format("rKasa={0:F1}m rAdj={1:F1}m lineShift={2:F3}m ", rKasa, rAdj, lineShift) +
                                string.Format("tangDir=({0:F4},{1:F4})", tangDirE, tangDirN));

                            // Clamp TP to survey bounds
                            tpE = ClampE(tpE);
                            tpN = ClampN(tpN);

                            // The arc keeps its centre but takes the adjusted radius. The tangent
                            // now starts at the tangent point, keeps its old end, and stores the
                            // normalised direction.
                            var sAnew = (sA.isArc, sA.arcStartE, sA.arcStartN, tpE, tpN, rAdj, sA.isCCW, sA.c);
                            var sBnew = (sB.isArc, tpE, tpN, sB.arcEndE, sB.arcEndN, sB.radius, sB.isCCW,
                                           (sB.c.centerE, sB.c.centerN, tangDirE, tangDirN, sB.c.info, sB.c.ids));
                            segmentGeos[k]     = sAnew;
                            segmentGeos[k + 1] = sBnew;
                            continue;
                        }
                    }
                    else if (!sA.isArc && !sB.isArc)
                    {
                        // T→T：兩條切線相交 → TP ──────────────────────────────────────
                        var denom = sA.c.tanDirE * -sB.c.tanDirN - sA.c.tanDirN * -sB.c.tanDirE;
                        if (Math.Abs(denom) > 1e-10)
                        {
                            var t = ((-sB.c.tanDirN * (sB.arcStartE - sA.arcStartE)) - (-sB.c.tanDirE * (sB.arcStartN - sA.arcStartN))) / denom;
                            tpE = sA.arcStartE + t * sA.c.tanDirE;
                            tpN = sA.arcStartN + t * sA.c.tanDirN;
                        }
                        else
                        {
                            // Parallel tangents have no intersection, so the midpoint between A's
                            // end and B's start is used.
                            tpE = (sA.arcEndE + sB.arcStartE) / 2;
                            tpN = (sA.arcEndN + sB.arcStartN) / 2;
                        }
                        extraDiag.Add($"TP[{k}→{k+1}] T→T: ({tpE:F2},{tpN:F2})");
                    }
                    else
                    {
                        // C→C：TP 位於大圓上、朝另一圓心方向 ───────────────────────────
                        // tpOnBig = bigCenter + bigR * unitVector(otherCenter - bigCenter)
                        double cEA = sA.c.centerE, cNA = sA.c.centerN, rA = sA.radius;
                        double cEB = sB.c.centerE, cNB = sB.c.centerN, rB = sB.radius;
                        double dci = Math.Sqrt((cEB - cEA) * (cEB - cEA) + (cNB - cNA) * (cNB - cNA));

                        if (dci > 1e-6)
                        {
                            // The larger radius wins, and on equal radii the first arc is treated
                            // as the larger one.
                            bool aIsBig = rA >= rB;
                            double bigCE = aIsBig ? cEA : cEB, bigCN = aIsBig ? cNA : cNB;
                            double osCE  = aIsBig ? cEB : cEA, osCN  = aIsBig ? cNB : cNA;
                            double bigR  = aIsBig ? rA : rB;

                            // The tangent point lies on the larger circle, toward the other
                            // centre. For example, a big centre at (0,0) with R=500 and another
                            // centre at (100,0) give (500,0).
                            double ux = (osCE - bigCE) / dci, uy = (osCN - bigCN) / dci;
                            double geomTpE = bigCE + bigR * ux, geomTpN = bigCN + bigR * uy;

                            // This acceptance box reaches 200 m beyond the survey, wider than the
                            // 50 m clamp applied afterwards.
                            double sMinEE = northings.Min(p => p.n), sMaxEE = northings.Max(p => p.n);
                            double sMinNN = northings.Min(p => p.e), sMaxNN = northings.Max(p => p.e);

                            if (geomTpE >= sMinEE - 200 && geomTpE <= sMaxEE + 200 &&
                                geomTpN >= sMinNN - 200 && geomTpN <= sMaxNN + 200)
                            {
                                tpE = geomTpE; tpN = geomTpN;
                                // Re-project C2's end point onto C2's circle
                                double endE = sB.arcEndE, endN = sB.arcEndN;
                                double dxB = endE - cEB;
                                double dyB = endN - cNB;
                                double beLen = Math.Sqrt(dxB*dxB + dyB*dyB);
                                if (beLen > 1e-6)
                                {
                                    endE = cEB + rB * dxB / beLen;
                                    endN = cNB + rB * dyB / beLen;
                                }
                                extraDiag.Add($"TP[{k}→{k+1}] C→C geometric: ({tpE:F2},{tpN:F2})" +
                                    $" | C2_tang=({cEB:F1},{cNB:F1})" +
                                    $" | end→({endE:F2},{endN:F2})");

                                // Clamp TP to extended survey bounds
                                tpE = ClampE(tpE);
                                tpN = ClampN(tpN);
                                var sAnew = (sA.isArc, sA.arcStartE, sA.arcStartN, tpE, tpN, sA.radius, sA.isCCW, sA.c);
                                var sBnew = (sB.isArc, tpE, tpN, endE, endN, sB.radius, sB.isCCW, sB.c);
                                segmentGeos[k]     = sAnew;
                                segmentGeos[k + 1] = sBnew;
                                continue;
                            }
                            else
                            {
                                // A geometric tangent point outside the 200 m box is replaced by
                                // the midpoint of the current boundary.
                                tpE = (sA.arcEndE + sB.arcStartE) / 2;
                                tpN = (sA.arcEndN + sB.arcStartN) / 2;
                                extraDiag.Add($"TP[{k}→{k+1}] C→C boundary (geom TP outside survey): ({tpE:F2},{tpN:F2})");
                            }
                        }
                        else
                        {
                            // Coincident centres give no direction, so the boundary midpoint is
                            // used.
                            tpE = (sA.arcEndE + sB.arcStartE) / 2;
                            tpN = (sA.arcEndN + sB.arcStartN) / 2;
                        }
                    }

                    // Default: shared boundary TP (C→T fallback, C→C boundary, T→T)
                    {
                        // Clamp TP to extended survey bounds
                        tpE = ClampE(tpE);
                        tpN = ClampN(tpN);

                        segmentGeos[k] = (sA.isArc, sA.arcStartE, sA.arcStartN, tpE, tpN,
                            sA.radius, sA.isCCW, sA.c);

                        segmentGeos[k + 1] = (sB.isArc, tpE, tpN, sB.arcEndE, sB.arcEndN,
                            sB.radius, sB.isCCW, sB.c);
                    }
                }
            }

            // Compute alignment bounds (X=Easting, Y=Northing)
            double startEasting = northings.Min(p => p.n) - 100;
            double endEasting   = northings.Max(p => p.n) + 100;
            double startNorthing = northings.Min(p => p.e) - 100;
            double endNorthing   = northings.Max(p => p.e) + 100;

            // Reflection-compatible entity id: "EntityId" when present, otherwise "Id".
            int GetEntityId(object? ent) {
                // Reads the entity id through reflection, trying EntityId before Id; a null entity
                // or a missing property yields -1.
                var prop = ent?.GetType().GetProperty("EntityId") ?? ent?.GetType().GetProperty("Id");
                return prop != null ? Convert.ToInt32(prop.GetValue(ent)) : -1;
            }

            // ── Pass 2: TP fix for consecutive curves ─────────────────────────────────
            // Refit both centres; move the shared TP onto the larger circle along the centre line.
            for (int iter = 0; iter < 6; iter++)
            {
                // Up to six sweeps; the loop stops early after a sweep in which no pair moved.
                bool changed = false;
                for (int k = 0; k < segmentGeos.Count - 1; k++)
                {
                    var s1 = segmentGeos[k];
                    var s2 = segmentGeos[k + 1];
                    // Only pairs of two arcs are adjusted here; the other pairings were settled in
                    // the first pass.
                    if (!s1.isArc || !s2.isArc) continue;

                    // Both centres are recomputed from the current endpoints, radius and direction
                    // flag, and the pair is skipped if either comes back null.
                    var c1 = PredictFixedArcCenter(s1.arcStartE, s1.arcStartN, s1.arcEndE, s1.arcEndN, s1.radius, s1.isCCW);
                    var c2 = PredictFixedArcCenter(s2.arcStartE, s2.arcStartN, s2.arcEndE, s2.arcEndN, s2.radius, s2.isCCW);
                    if (c1 == null || c2 == null) continue;

                    double centreDist = Math.Sqrt((c2[0] - c1[0]) * (c2[0] - c1[0]) + (c2[1] - c1[1]) * (c2[1] - c1[1]));
                    // Centres less than 1 m apart give no reliable direction.
                    if (centreDist < 1.0) continue;
                    double radiusDiff = Math.Abs(s1.radius - s2.radius);
                    // Only pairs near internal tangency are adjusted, where the centre distance is
                    // close to the radius difference. For example, radii 800 and 500 with centres
                    // 320 m apart give |320-300|=20, which is within 100 and so proceeds.
                    if (Math.Abs(centreDist - radiusDiff) > 100.0) continue;

                    bool firstIsBig = s1.radius >= s2.radius;
                    var bigC   = firstIsBig ? c1 : c2;
                    var otherC = firstIsBig ? c2 : c1;
                    double bigR = firstIsBig ? s1.radius : s2.radius;
                    double ux = (otherC[0] - bigC[0]) / centreDist;
                    double uy = (otherC[1] - bigC[1]) / centreDist;
                    double tpE = bigC[0] + bigR * ux;
                    double tpN = bigC[1] + bigR * uy;
                    // A tangent point outside the 100 m bounds box leaves the pair as it is.
                    if (tpE < startEasting || tpE > endEasting || tpN < startNorthing || tpN > endNorthing) continue;

                    double oldE = s1.arcEndE, oldN = s1.arcEndN;
                    double shift = Math.Sqrt((tpE - oldE) * (tpE - oldE) + (tpN - oldN) * (tpN - oldN));
                    // Moves under 1 mm are not counted as changes, which lets the sweeps settle.
                    if (shift < 0.001) continue;

                    // Both curves store their recomputed centres along with the shared tangent
                    // point.
                    segmentGeos[k] = (s1.isArc, s1.arcStartE, s1.arcStartN, tpE, tpN, s1.radius, s1.isCCW,
                        (c1[0], c1[1], s1.c.tanDirE, s1.c.tanDirN, s1.c.info, s1.c.ids));
                    segmentGeos[k + 1] = (s2.isArc, tpE, tpN, s2.arcEndE, s2.arcEndN, s2.radius, s2.isCCW,
                        (c2[0], c2[1], s2.c.tanDirE, s2.c.tanDirN, s2.c.info, s2.c.ids));
                    extraDiag.Add($"TP-fix iter{iter + 1} [{k}→{k + 1}]: " +
                        $"({oldE:F2},{oldN:F2})→({tpE:F2},{tpN:F2}) Δ={shift:F3}m");
                    changed = true;
                }
                if (!changed) break;
            }

            // Build CivilDocument
            var doc = CivilDocument.GetCivilDocument(db);
            // The target layer is made to exist before the alignment is created on it.
            EnsureLayer(db, tr, layer!);

            ObjectId alStyleId = ObjectId.Null;
            // Takes the first alignment style and the first label set when any exist; lookup
            // failures leave ObjectId.Null.
            try { if (doc.Styles.AlignmentStyles.Count > 0) alStyleId = doc.Styles.AlignmentStyles[0]; } catch { }
            ObjectId alLabelId = ObjectId.Null;
            try { var ls = doc.Styles.LabelSetStyles.AlignmentLabelSetStyles; if (ls.Count > 0) alLabelId = ls[0]; } catch { }

            // Delete existing alignment with same name — rebuild from scratch.
            try {
                // Any existing alignment with the same name is erased inside this transaction
                // first. A failure is logged and creation is still attempted.
                var existingAl = ResolveAlignment(tr, db, alignmentName);
                if (existingAl != null) { tr.GetObject(existingAl.ObjectId, OpenMode.ForWrite).Erase(); extraDiag.Add($"Deleted existing alignment '{alignmentName}' before rebuild."); }
            } catch (Exception delEx) { extraDiag.Add($"Could not delete existing alignment: {delEx.Message}"); }

            var earlyDiag = new List<string>();
            // Creation messages go to a separate list that is merged in next. A null id returns
            // updated=false with all diagnostics collected so far.
            var alId = TryCreateAlignment(db, doc, alignmentName!, layer!, alStyleId, alLabelId, earlyDiag);
            extraDiag.AddRange(earlyDiag); // preserve creation diagnostics in response
            if (alId.IsNull) {
                return Ok(new { updated = false, action = "create_alignment_best_fit", details = "Alignment.Create failed", diagnostics = extraDiag });
            }

            var align = (Alignment)tr.GetObject(alId, OpenMode.ForWrite);
            var ents = align.Entities;

            // Reflection-discover available constructors
            var entsType = ents.GetType();
            // Overloads are matched by name, parameter count and parameter type names at run time.
            // addFixedTan holds the three-point AddFixedCurve and addFixedCurve the
            // radius-and-direction one.
            System.Reflection.MethodInfo? addFixedTan = null, addFixedCurve = null, addFloatCurve = null, addFloatLine = null;
            foreach (var m in entsType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
                var ps = m.GetParameters();
                if (m.Name == "AddFixedCurve") {
                    // Three Point3d parameters: start, a point on the arc, and end.
                    if (ps.Length == 3 && ps[0].ParameterType.Name == "Point3d" && ps[1].ParameterType.Name == "Point3d" && ps[2].ParameterType.Name == "Point3d") addFixedTan = m;
                    // (Point3d, Point3d, double, bool): start, end, radius and a direction flag.
                    if (ps.Length == 4 && ps[0].ParameterType.Name == "Point3d" && ps[1].ParameterType.Name == "Point3d" && (ps[2].ParameterType.Name == "Double" || ps[2].ParameterType.Name == "double") && (ps[3].ParameterType.Name == "Boolean" || ps[3].ParameterType.Name == "bool")) addFixedCurve = m;
                }
                if (m.Name.StartsWith("AddFloat")) {
                    // The floating overloads take a previous entity id and an end point; both must
                    // be found for floating mode to turn on.
                    if (m.Name == "AddFloatingCurve" && ps.Length == 2 && (ps[0].ParameterType.Name == "Int32" || ps[0].ParameterType.Name == "int") && ps[1].ParameterType.Name == "Point3d") addFloatCurve = m;
                    if (m.Name == "AddFloatingLine" && ps.Length == 2 && (ps[0].ParameterType.Name == "Int32" || ps[0].ParameterType.Name == "int") && ps[1].ParameterType.Name == "Point3d") addFloatLine = m;
                }
            }

            extraDiag.Add($"Methods: Fixed3pt={addFixedTan != null} FixedRad={addFixedCurve != null} " +
                          $"FloatCurve={addFloatCurve != null} FloatLine={addFloatLine != null}");

            // First element Fixed; following tangents are added as floating lines when available.
            bool useFloating = addFloatCurve != null && addFloatLine != null;
            // Floating mode adds later tangents attached to the previous entity; curves after the
            // first element are still added as fixed.
            extraDiag.Add(useFloating
                ? "Using Fixed(first) + Float(rest) → tangency constraint-enforced."
                : "AddFloat* not found — using all-Fixed.");

            // A failure whose fallback succeeds is counted and then uncounted, so failedEntities
            // reports only elements that were lost.
            int addedEntities = 0, failedEntities = 0;
            var diagEntities = new List<object>();
            // lastEnt and lastId track the most recent entity that was added, and floating lines
            // attach to it.
            object? lastEnt = null;
            int lastId = -1;

            // idx indexes both segmentGeos and segments, which hold one entry each for the same
            // segments in the same order.
            for (int idx = 0; idx < segmentGeos.Count; idx++)
            {
                var seg = segmentGeos[idx];
                var p1 = new Point3d(seg.arcStartE, seg.arcStartN, 0);
                var p2 = new Point3d(seg.arcEndE,   seg.arcEndN,   0);

                double chordLen = p1.DistanceTo(p2);
                // Chords under 1 cm are skipped. lastEnt is left unchanged, so the next floating
                // line attaches to the entity before the skipped one.
                if (chordLen < 0.01) {
                    extraDiag.Add($"Skipped degenerate element (len={chordLen:F3}m)");
                    continue;
                }

                bool success = false;
                string entLabel = "";
                object? thisEnt = null;

                // The fixed path is used for the first element, when floating mode is off, when
                // nothing has been added yet, or when the previous id lookup gave -1.
                if (idx == 0 || !useFloating || lastEnt == null || lastId < 0) {
                  try {
                    if (seg.isArc && addFixedTan != null) {
                        // 3-point arc through the survey point in the middle of the segment.
                        var rdpSeg = segments[idx];
                        // The three-point arc passes through the survey point at the middle index
                        // of the segment. For example, a segment 10→30 uses point 20, and the
                        // clamp keeps it off the first index.
                        int midIdx = (rdpSeg.startIdx + rdpSeg.endIdx) / 2;
                        // Clamp to valid survey range
                        midIdx = Math.Max(rdpSeg.startIdx + 1, Math.Min(rdpSeg.endIdx - 1, midIdx));
                        var p3pt = new Point3d(northings[midIdx].n, northings[midIdx].e, 0);
                        // Reflection wraps thrown exceptions in TargetInvocationException, which
                        // is why the catch handlers report InnerException's message first.
                        var ent = addFixedTan.Invoke(ents, new object[] { p1, p3pt, p2 });
                        entLabel = $"AddFixedCurve3pt(mid=pt{midIdx})";
                        thisEnt = ent; success = true;
                    }
                    else if (seg.isArc && addFixedCurve != null) {
                        // The direction flag is passed unchanged as the method's boolean argument.
                        var ent = addFixedCurve.Invoke(ents, new object[] { p1, p2, seg.radius, seg.isCCW });
                        entLabel = $"AddFixedCurveRad(R={seg.radius:F1}m)";
                        thisEnt = ent; success = true;
                    } else {
                        // Tangent, or no curve API: use AddFixedLine
                        var ent = ents.AddFixedLine(p1, p2);
                        entLabel = seg.isArc ? "AddFixedLine(no-curve-method!)" : "AddFixedLine";
                        thisEnt = ent; success = true;
                    }
                  } catch (System.Exception fe) { failedEntities++; extraDiag.Add($"Fixed element[{idx}] failed: {fe.InnerException?.Message ?? fe.Message}"); continue; }
                } else if (!seg.isArc) {
                    // Floating tangent attached to the previous entity
                    try {
                        // A floating line takes only the previous entity's id and an end point, so
                        // p1 is not passed.
                        var ent = addFloatLine!.Invoke(ents, new object[] { lastId, p2 });
                        entLabel = $"AddFloatingLine(end=({p2.X:F1},{p2.Y:F1}))";
                        thisEnt = ent; success = true;
                    } catch (System.Exception fe) {
                        failedEntities++;
                        extraDiag.Add($"Float tangent[{idx}] failed: {fe.InnerException?.Message ?? fe.Message} — trying Fixed fallback.");
                        try {
                            // If the floating line fails, a fixed line between the same endpoints
                            // replaces it.
                            var ent = ents.AddFixedLine(p1, p2);
                            entLabel = "AddFixedLine(fallback)";
                            thisEnt = ent; success = true;
                            failedEntities--;
                        } catch (System.Exception fe2) {
                            extraDiag.Add($"Fixed tangent fallback failed: {fe2.InnerException?.Message ?? fe2.Message}");
                            continue;
                        }
                    }
                } else {
                    // Curve after the first element: fixed by radius, or 3-point through the arc midpoint
                    try {
                        // After the first element, curves prefer the radius overload and fall back
                        // to three points, then to a straight line.
                        if (addFixedCurve != null) {
                            var ent = addFixedCurve.Invoke(ents, new object[] { p1, p2, seg.radius, seg.isCCW });
                            entLabel = $"AddFixedCurveRad(R={seg.radius:F1}m)";
                            thisEnt = ent;
                        } else if (addFixedTan != null) {
                            // endAng is shifted by one turn so the sweep goes the way isCCW
                            // indicates. For example, isCCW=false with start 0 and end -π/2
                            // becomes end 3π/2 with mid 3π/4, and isCCW=true with start 0 and end
                            // π/2 becomes end -3π/2 with mid -3π/4.
                            double startAng = Math.Atan2(seg.arcStartN - seg.c.centerN, seg.arcStartE - seg.c.centerE);
                            double endAng = Math.Atan2(seg.arcEndN - seg.c.centerN, seg.arcEndE - seg.c.centerE);
                            if (seg.isCCW && endAng >= startAng) endAng -= 2 * Math.PI;
                            if (!seg.isCCW && endAng <= startAng) endAng += 2 * Math.PI;
                            double midAng = (startAng + endAng) / 2.0;
                            // The midpoint is placed on the stored circle at the mid angle and
                            // becomes the three-point curve's interior point.
                            var pMid = new Point3d(seg.c.centerE + seg.radius * Math.Cos(midAng),
                                                   seg.c.centerN + seg.radius * Math.Sin(midAng), 0);
                            var ent = addFixedTan.Invoke(ents, new object[] { p1, pMid, p2 });
                            entLabel = $"AddFixedCurve3pt(R={seg.radius:F1}m)";
                            thisEnt = ent;
                        } else {
                            var ent = ents.AddFixedLine(p1, p2);
                            entLabel = "AddFixedLine(no-curve-api)";
                            thisEnt = ent;
                        }
                        success = true;
                    } catch (System.Exception fe) {
                        failedEntities++;
                        extraDiag.Add($"Fixed curve[{idx}] failed: {fe.InnerException?.Message ?? fe.Message} — trying Fixed line fallback.");
                        try {
                            // A failed curve is replaced by a straight fixed line between its
                            // endpoints.
                            var ent = ents.AddFixedLine(p1, p2);
                            entLabel = "AddFixedLine(curve-fallback)";
                            thisEnt = ent; success = true;
                            failedEntities--;
                        } catch (System.Exception fe2) {
                            extraDiag.Add($"Fixed line fallback also failed: {fe2.InnerException?.Message ?? fe2.Message}");
                            continue;
                        }
                    }
                }
                // Each path either sets success or leaves the loop with continue, so this line
                // only guards the bookkeeping below.
                if (!success) continue;

                lastEnt = thisEnt;
                // An id of -1 sends the next element down the fixed path.
                lastId = GetEntityId(thisEnt);
                addedEntities++;

                // One record per added entity. p1 and p2 put x in n and y in e, the same naming as
                // northings.
                diagEntities.Add(new
                {
                    element = addedEntities,
                    type = seg.isArc ? "Curve" : "Tangent",
                    method = entLabel,
                    p1 = new { n = Math.Round(seg.arcStartE, 3), e = Math.Round(seg.arcStartN, 3) },
                    p2 = new { n = Math.Round(seg.arcEndE, 3),   e = Math.Round(seg.arcEndN, 3) },
                    radius = seg.isArc ? (double?)Math.Round(seg.radius, 1) : null,
                    ccw    = seg.isArc ? (bool?)seg.isCCW : null,
                    upstreamRefs = seg.c.ids.Count,
                    diagInfo = seg.c.info
                });
            }

            // Re-open alignment to read entity count and length
            var finalizedAlign = (Alignment)tr.GetObject(alId, OpenMode.ForRead);
            // The alignment is reopened for read, so the returned length and stations are the
            // values Civil 3D computed from the added entities.
            return Ok(new
            {
                updated = true,
                action = "create_alignment_best_fit",
                alignmentName = finalizedAlign.Name,
                alignmentHandle = finalizedAlign.Handle.ToString(),
                length = Math.Round(finalizedAlign.Length, 3),
                startingStation = finalizedAlign.StartingStation,
                endingStation = finalizedAlign.EndingStation,
                geometryEntities = addedEntities,
                failedEntities = failedEntities,
                segmentationMethod = "AzimuthProfile_RDP",
                chainMethod = useFloating ? "Fixed+Float" : "AllFixed",
                segmentBoundaries = diagEntities,
                diagnostics = extraDiag
            });
        }
    }
}
