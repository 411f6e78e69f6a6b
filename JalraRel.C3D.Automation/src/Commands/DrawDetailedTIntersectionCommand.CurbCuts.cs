/*
 * Draws the kerb-side detail of a pedestrian cut and undoes earlier runs' output, recording each
 * created or re-layered entity as an anonymous row in a shared `entities` list.
 * `PlacePedCutCurbDrawBack` resolves the cut width and ramp run, then anchors the cut on the zebra
 * centre or the kerb-face station. It finds the kerb curve by widening probes, splits it into a
 * left/front/right trio and draws the back line, landing, flares and warning strip from samples of
 * the front piece. `ErasePriorPedRampHandles` and `TryRestorePriorCurbSplits` read those rows back
 * from a JSON payload. The first erases earlier ramp entities; the second rejoins each recorded
 * kerb trio into one polyline via `TryJoinCurbTrio` and `TryGetCurveByHandle`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using JalraRel.C3D.Automation.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Splits the existing kerb under a pedestrian cut into left / front /
        /// right pieces on their own layers, then draws the cut back line and
        /// the optional landing, flares and directional warning strip.
        /// </summary>
        private static void PlacePedCutCurbDrawBack(
            Transaction tr, Database db, Alignment faceAl, double faceSta,
            double faceOffSigned, Point3d bottom, Vector3d intoRoad,
            PedRampDetail ramp, PedRampPlacement place, string role,
            List<object> entities, string[] curbSearchLayers,
            string faceCurbLayer, CrossingDef cx)
        {
            try
            {
                // A zero-length into-road vector gives no direction to offset along, so the method
                // quits without drawing anything and without adding a skip row.
                if (intoRoad.Length < 1e-9) return;
                intoRoad = intoRoad.GetNormal();

                // Effective cut width — prefer explicit cutWidthM, else crossingWidthM,
                // else rampWidthM.
                double cutW = ResolveCutWidthM(ramp, cx);
                // `ResolveCutWidthM` can still return an explicit or crossing width between 0.05
                // and 0.2, so this floor keeps the cut at least 0.2 m or the ramp width.
                if (cutW < 0.2) cutW = Math.Max(ramp.RampWidthM, 0.2);
                double halfCut = cutW * 0.5;
                double run     = ramp.RampLengthM;
                // With no explicit ramp length, the run is derived from the kerb rise over the
                // running slope, e.g. 0.15 m rise at slope 0.05 gives run = 3.0 m; the preferred
                // slope wins over the maximum slope when set.
                if (run <= 0 && ramp.CurbRiseM > 0)
                {
                    double slope = ramp.PreferredRunningSlope > 1e-6
                        ? ramp.PreferredRunningSlope
                        : ramp.MaxRunningSlope;
                    if (slope > 1e-6) run = ramp.CurbRiseM / slope;
                }
                // If neither a length nor a usable slope exists, the landing depth stands in for
                // the run; the run may still be zero here, which collapses the shoulder onto the
                // kerb samples.
                if (run <= 0) run = ramp.LandingDepthM;

                // streetFront is `bottom` moved back against the into-road direction by kerb-line
                // offset plus crosswalk offset; it is the fallback anchor for every probe below.
                double depth       = ramp.CurbLineOffsetM + ramp.OffsetFromCrosswalkM;
                Point3d streetFront = bottom - intoRoad * depth;

                // Cut span follows the zebra mark when the crossing is enabled,
                // otherwise the kerb face anchored at the crossing's kerb-face
                // station (near-side placements only).
                bool cutUsesNearEdge =
                    !(place.Face + "|" + place.Side + "|" + place.Corner + "|" + place.Id)
                        .ToLowerInvariant().Contains("far");
                // A null CutSpanMode counts as "crossing"; the zebra span is only used when the
                // crossing is enabled and wider than 0.05 m.
                bool hasCrossingSpan =
                    string.Equals(ramp.CutSpanMode ?? "crossing",
                                  "crossing", StringComparison.OrdinalIgnoreCase)
                    && cx.Enabled && cx.CrossingWidthM > 0.05;

                // --- Resolve face anchor + split station window ---
                Point3d faceAnchor = streetFront;
                // spanInner/spanOuter stay null unless the zebra span resolves; a null pair later
                // makes the split window centre on the kerb point nearest the anchor.
                Nullable<Point3d> spanInner = default(Nullable<Point3d>);
                Nullable<Point3d> spanOuter = default(Nullable<Point3d>);
                if (hasCrossingSpan)
                {
                    try
                    {
                        // The outer zebra edge is the near edge mirrored about the zebra centre,
                        // e.g. centre 105.0 and near edge 103.0 give outerSta = 107.0.
                        double outerSta = 2.0 * cx.ZebraCentreSta - cx.ZebraNearEdgeSta;
                        spanInner = AlignmentPointHelper.GetPoint(
                            faceAl, cx.ZebraNearEdgeSta, faceOffSigned);
                        spanOuter = AlignmentPointHelper.GetPoint(
                            faceAl, outerSta, faceOffSigned);
                        faceAnchor = AlignmentPointHelper.GetPoint(
                            faceAl, cx.ZebraCentreSta, faceOffSigned);
                    }
                    catch
                    {
                        // Any alignment lookup failure drops the whole span and falls back to
                        // streetFront, so a partly resolved span is never used.
                        spanInner = null; spanOuter = null;
                        faceAnchor = streetFront;
                    }
                }
                else if (cutUsesNearEdge && cx.Enabled && cx.CurbFaceTpSta > 0)
                {
                    try
                    {
                        faceAnchor = AlignmentPointHelper.GetPoint(
                            faceAl, cx.CurbFaceTpSta, faceOffSigned);
                    }
                    catch { faceAnchor = streetFront; }
                }

                // The near-side probe flag is only passed when the anchor came from the kerb-face
                // station rather than from the zebra span.
                bool nearSideProbe = cutUsesNearEdge && !hasCrossingSpan;

                // Probe radius is the cut width plus 0.35 m; it also serves below as the length
                // threshold deciding whether the window is re-centred and shifted or only clamped.
                double cutProbeR = cutW + 0.35;

                // --- Locate the existing kerb the cut splits ---
                // Probes widen step by step; the split window is then clamped
                // to the length of the kerb curve that was found.
                Curve curbCurve = null;
                string curbHandle = null;
                Point3d curbMid = faceAnchor;
                // First looks for a kerb front already on the outline layer; when one is found the
                // split is skipped and the existing piece is reported as reused.
                if (!TryFindExistingCurbFront(tr, db, faceAnchor, ramp.LayerOutline,
                        cutW, out curbCurve, out curbHandle, out curbMid))
                {
                    Curve cachedCurb = null;
                    ObjectId cachedCurbId = ObjectId.Null;
                    // Four probes run in order until one succeeds: anchor at the junction
                    // tolerance, anchor at 6.0 m, streetFront at 3.0 m, then anchor at the
                    // junction tolerance with a zero probe radius and the last flag false.
                    if (!TryFindCurbCurveNear(tr, db, faceAnchor, curbSearchLayers,
                            JunctionTolM, out cachedCurb, out cachedCurbId, nearSideProbe, cutProbeR, true)
                        && !TryFindCurbCurveNear(tr, db, faceAnchor, curbSearchLayers,
                            6.0, out cachedCurb, out cachedCurbId, nearSideProbe, cutProbeR, true)
                        && !TryFindCurbCurveNear(tr, db, streetFront, curbSearchLayers,
                            3.0, out cachedCurb, out cachedCurbId, nearSideProbe, cutProbeR, true)
                        && !TryFindCurbCurveNear(tr, db, faceAnchor, curbSearchLayers,
                            JunctionTolM, out cachedCurb, out cachedCurbId, nearSideProbe, 0, false))
                    {
                        // When every probe fails, a skip row with a reason code is recorded
                        // instead of throwing, so callers can see why no cut was drawn.
                        entities.Add(new
                        {
                            role = role + "_skipped",
                            reasonCode = "no_curb_curve_near_anchor",
                            rowCode = "cut_curb_draw_back",
                            crossingId = cx.Id,
                            cutWidthM = cutW
                        });
                        return;
                    }
                    // curbMid becomes the kerb point nearest the anchor, and `mid` its distance
                    // along the curve; both drive the centred window and the landing position.
                    try { curbMid = cachedCurb.GetClosestPointTo(faceAnchor, false); }
                    catch { return; }
                    double mid;
                    try { mid = cachedCurb.GetDistAtPoint(curbMid); }
                    catch { return; }
                    double curveLen = PolylineOffsetHelper.CurveLength(cachedCurb);
                    // Curves shorter than the default kerb-face width are abandoned silently, with
                    // no skip row.
                    if (curveLen < DefaultCurbFaceWidthM) return;
                    // Window: the zebra span projected onto the kerb, else a
                    // cut centred on the anchor.
                    double start, end;
                    if (spanInner.HasValue && spanOuter.HasValue)
                    {
                        try
                        {
                            Point3d fp = cachedCurb.GetClosestPointTo(
                                spanInner.Value, false);
                            Point3d op = cachedCurb.GetClosestPointTo(
                                spanOuter.Value, false);
                            start = cachedCurb.GetDistAtPoint(fp);
                            end   = cachedCurb.GetDistAtPoint(op);
                            // Projected distances depend on the curve's drawing direction, so they
                            // are swapped to keep start ≤ end.
                            if (start > end) { double t = start; start = end; end = t; }
                            // A projected window narrower than the cut falls
                            // back to a centred cut.
                            if ((end - start) < cutW * 0.85)
                            {
                                start = mid - halfCut;
                                end   = mid + halfCut;
                            }
                        }
                        catch
                        {
                            start = mid - halfCut;
                            end   = mid + halfCut;
                        }
                    }
                    else
                    {
                        start = mid - halfCut;
                        end   = mid + halfCut;
                    }
                    // Only curves at least as long as the probe radius get the width check and the
                    // shifting clamp below; shorter curves are just clamped to their ends.
                    if (curveLen >= cutProbeR)
                    {
                        double got = end - start;
                        // Windows outside 85%–120% of the cut width (2.55–3.6 m for a 3.0 m cut)
                        // are re-centred on `mid` with exactly the cut width.
                        if (got < cutW * 0.85 || got > cutW * 1.2)
                        {
                            start = mid - halfCut;
                            end = mid + halfCut;
                        }
                        // An underrun start shifts the whole window forward to keep its width,
                        // e.g. curveLen 5, start -0.5, end 1.5 become start 0.02, end 2.02; both
                        // ends keep a 0.02 m margin so the side pieces are not zero length.
                        if (start < 0.02) { end = Math.Min(curveLen - 0.02, end + (0.02 - start)); start = 0.02; }
                        if (end > curveLen - 0.02)
                        {
                            // Symmetric to the start case: overhang past the end shifts the window
                            // back by the same amount, capped at the 0.02 m start margin.
                            start = Math.Max(0.02, start - (end - (curveLen - 0.02)));
                            end = curveLen - 0.02;
                        }
                    }
                    else
                    {
                        start = Math.Max(0.02, start);
                        end = Math.Min(curveLen - 0.02, end);
                    }
                    // If clamping left a window narrower than the default face width, a 0.2 m
                    // window around `mid` is tried instead.
                    if (end - start < DefaultCurbFaceWidthM)
                    {
                        start = Math.Max(0.02, mid - 0.10);
                        end = Math.Min(curveLen - 0.02, mid + 0.10);
                    }
                    // Windows of 0.05 m or less are abandoned without a skip row.
                    if (end <= start + 0.05) return;
                    Point3d wStart = cachedCurb.GetPointAtDist(start);
                    Point3d wEnd = cachedCurb.GetPointAtDist(end);
                    double wW = end - start;

                    // The kerb becomes three handles (_curb_left / _curb_front /
                    // _curb_right); the middle piece is the street-front face.
                    string leftH, midH, rightH, faceLayer;
                    // On success curbCurve receives the middle piece, which is the curve sampled
                    // for the cut shape further down; the side pieces keep the face layer it
                    // reports.
                    if (!TrySplitCurbRelayerMiddle(tr, db, cachedCurb, cachedCurbId,
                            wStart, wEnd, faceCurbLayer, ramp.LayerOutline,
                            out leftH, out midH, out rightH, out curbCurve, out faceLayer))
                    {
                        entities.Add(new
                        {
                            role = role + "_skipped",
                            reasonCode = "curb_split_failed",
                            rowCode = "cut_curb_draw_back",
                            crossingId = cx.Id,
                            cutWidthM = cutW
                        });
                        return;
                    }
                    curbHandle = midH;
                    // Falls back to the window length when no middle curve came back.
                    double curbLen = (curbCurve != null) ? PolylineOffsetHelper.CurveLength(curbCurve) : wW;
                    // The three rows share the role prefix and end in _curb_left, _curb_front and
                    // _curb_right; `TryRestorePriorCurbSplits` depends on exactly these suffixes
                    // to rejoin the trio later.
                    entities.Add(new
                    {
                        role         = role + "_curb_left",
                        handle       = leftH,
                        layer        = faceLayer,
                        rowCode      = "cut_curb_draw_back"
                    });
                    entities.Add(new
                    {
                        role         = role + "_curb_front",
                        handle       = midH,
                        layer        = ramp.LayerOutline,
                        rowCode      = "cut_curb_draw_back",
                        reason       = "existing curb segment re-layered — street front",
                        cutWidthM    = cutW,
                        cutLengthM   = Math.Round(curbLen, 3),
                        crossingId   = cx.Id,
                        cutStaStart  = faceSta,
                        face         = place.Face,
                        side         = place.Side
                    });
                    entities.Add(new
                    {
                        role         = role + "_curb_right",
                        handle       = rightH,
                        layer        = faceLayer,
                        rowCode      = "cut_curb_draw_back"
                    });
                }
                else
                {
                    // On the reuse path nothing is split; the previously re-layered front is
                    // recorded again under its existing handle.
                    double curbLen = (curbCurve != null) ? PolylineOffsetHelper.CurveLength(curbCurve) : 0;
                    entities.Add(new
                    {
                        role         = role + "_curb_front",
                        handle       = curbHandle,
                        layer        = ramp.LayerOutline,
                        rowCode      = "cut_curb_draw_back",
                        reason       = "reused prior curb-front mid — street front",
                        cutWidthM    = cutW,
                        cutLengthM   = Math.Round(curbLen, 3),
                        crossingId   = cx.Id,
                        cutStaStart  = faceSta,
                        face         = place.Face,
                        side         = place.Side
                    });
                }

                // --- Sample the actual kerb polyline vertices for cut shape ---
                int sampleCount = Math.Max(4, ramp.CurbEdgeSampleCount);
                // At least four samples are taken so the back line, flares and warning rows have
                // distinct start and end points.
                Point3d[] cutPts = SampleCurvePoints(curbCurve, sampleCount);
                // The sampled curve is disposed right after sampling; only the point array is used
                // from here on.
                curbCurve.Dispose();
                if (cutPts.Length < 2) return;

                // Project each sampled kerb point along -into-road by `run` to
                // build a matching shoulder line.
                Point3d[] shoulderPts = cutPts.Select(p => p - intoRoad * run).ToArray();
                Point3d cutProjectStart = cutPts[0];
                Point3d cutProjectEnd = cutPts[cutPts.Length - 1];
                Point3d shoulderProjectStart = shoulderPts[0];
                Point3d shoulderProjectEnd = shoulderPts[shoulderPts.Length - 1];
                // alongCut runs from the first to the last sample; for a degenerate cut it falls
                // back to the into-road vector rotated 90° counter-clockwise in the XY plane.
                Vector3d alongCut = cutProjectEnd - cutProjectStart;
                if (alongCut.Length > 1e-9) alongCut = alongCut.GetNormal();
                else alongCut = new Vector3d(-intoRoad.Y, intoRoad.X, 0).GetNormal();

                // --- Back cut polyline ---
                if (ramp.DrawOutline)
                {
                    // The back line is open and runs cut start → shoulder start → shoulder end →
                    // cut end, so the kerb front itself is not redrawn.
                    string backH = AppendOpenPoly(tr, db, new[]
                    {
                        cutProjectStart, shoulderProjectStart, shoulderProjectEnd, cutProjectEnd
                    }, ramp.LayerOutline);
                    entities.Add(new
                    {
                        role         = role + "_back",
                        handle       = backH,
                        layer        = ramp.LayerOutline,
                        rowCode      = "cut_curb_draw_back",
                        crossingId   = cx.Id,
                        cutStaStart  = faceSta
                    });
                }

                // --- Optional landing pad (shoulder side) ---
                if (ramp.DrawLanding && ramp.LandingDepthM > 0 && ramp.LandingWidthM > 0)
                {
                    // The landing is centred on curbMid pushed back by the run, spans the landing
                    // width along the cut and extends a further landing depth away from the road.
                    double halfW = ramp.LandingWidthM * 0.5;
                    Point3d landingAnchor = curbMid - intoRoad * run;
                    Point3d p0 = landingAnchor - alongCut * halfW;
                    Point3d p1 = landingAnchor + alongCut * halfW;
                    Point3d p2 = p0 - intoRoad * ramp.LandingDepthM;
                    Point3d p3 = p1 - intoRoad * ramp.LandingDepthM;
                    // Vertex order p0, p1, p3, p2 walks the rectangle's perimeter so the closed
                    // outline does not cross itself.
                    string landH = AppendClosedPoly(tr, db, new[] { p0, p1, p3, p2 }, ramp.LayerLanding);
                    entities.Add(new
                    {
                        role    = role + "_landing",
                        handle  = landH,
                        layer   = ramp.LayerLanding
                    });
                }

                // --- Optional flare triangles at each end of the cut ---
                if (ramp.DrawFlares && ramp.FlareWidthM > 0)
                {
                    // Each flare is a triangle from a cut end, a point flare-width beyond it along
                    // the cut, and the matching shoulder end, so the left flare extends backward
                    // and the right one forward.
                    string fl1 = AppendClosedPoly(tr, db, new[]
                    {
                        cutProjectStart, cutProjectStart - alongCut * ramp.FlareWidthM, shoulderProjectStart
                    }, ramp.LayerFlares);
                    entities.Add(new
                    {
                        role      = role + "_flare_l",
                        handle    = fl1,
                        layer     = ramp.LayerFlares,
                        rowCode   = "cut_curb_draw_back",
                        reason    = "triangle flare L"
                    });
                    string fl2 = AppendClosedPoly(tr, db, new[]
                    {
                        cutProjectEnd, cutProjectEnd + alongCut * ramp.FlareWidthM, shoulderProjectEnd
                    }, ramp.LayerFlares);
                    entities.Add(new
                    {
                        role      = role + "_flare_r",
                        handle    = fl2,
                        layer     = ramp.LayerFlares,
                        rowCode   = "cut_curb_draw_back",
                        reason    = "triangle flare R"
                    });
                }

                // --- Optional directional warning (tactile) hatch inside cut ---
                if (ramp.DwEnabled && !string.Equals(ramp.DwPattern, "none", StringComparison.OrdinalIgnoreCase))
                {
                    // The warning strip lies between the kerb samples and a copy pushed back by
                    // DwDepthM; its boundary is open, leaving the kerb edge undrawn.
                    double dwD = ramp.DwDepthM;
                    Point3d[] dwOuter = cutPts;
                    Point3d[] dwInner = cutPts.Select(p => p - intoRoad * dwD).ToArray();
                    string dwBoundH = AppendOpenPoly(tr, db, new[]
                    {
                        dwOuter[0], dwInner[0], dwInner[dwInner.Length - 1], dwOuter[dwOuter.Length - 1]
                    }, ramp.LayerDw);
                    entities.Add(new
                    {
                        role    = role + "_dw_bound",
                        handle  = dwBoundH,
                        layer   = ramp.LayerDw,
                        rowCode = "cut_curb_draw_back"
                    });
                    if (string.Equals(ramp.DwPattern, "truncated_domes", StringComparison.OrdinalIgnoreCase)
                        && ramp.DwDomeSpacingM > 1e-3)
                    {
                        // Row count is depth over dome spacing, at least 1, e.g. 0.6 m depth at
                        // 0.05 m spacing gives 12 rows at t = 1/12 … 12/12.
                        int dwSteps = Math.Max(1, (int)Math.Floor(dwD / ramp.DwDomeSpacingM));
                        for (int dStep = 0; dStep <= dwSteps; dStep++)
                        {
                            double t = (dwSteps == 0) ? 0.0 : (double)dStep / dwSteps;
                            // Row 0 lies on the kerb samples themselves, which the boundary's
                            // outer side already covers.
                            if (dStep == 0) continue; // skip outer row (bound handles it)
                            for (int i = 0; i < cutPts.Length - 1; i++)
                            {
                                // Each row segment interpolates between the outer and inner sample
                                // at fraction t, so rows follow the kerb's curvature rather than a
                                // straight chord.
                                Point3d a0 = dwOuter[i] + (dwInner[i] - dwOuter[i]) * t;
                                Point3d a1 = dwOuter[i + 1] + (dwInner[i + 1] - dwOuter[i + 1]) * t;
                                string rowH = AppendLine(tr, db, a0, a1, ramp.LayerDw);
                                entities.Add(new
                                {
                                    role    = role + "_dw_row_" + dStep + "_" + i,
                                    handle  = rowH,
                                    layer   = ramp.LayerDw
                                });
                            }
                        }
                        // One column per sample point joins the outer and inner edge, completing
                        // the grid.
                        for (int i = 0; i < cutPts.Length; i++)
                        {
                            string colH = AppendLine(tr, db, dwOuter[i], dwInner[i], ramp.LayerDw);
                            entities.Add(new
                            {
                                role    = role + "_dw_col_" + i,
                                handle  = colH,
                                layer   = ramp.LayerDw
                            });
                        }
                    }
                }
            }
            catch { /* best-effort decorator; never fail the run */ }
        }


        /// <summary>
        /// Width precedence: an explicit cut width above 0.05 m; otherwise ramp width (floor 0.2 m)
        /// for modes "ramp"/"ramp_width"; otherwise the crossing width if above 0.05 m; otherwise
        /// ramp width with the same floor.
        /// </summary>
        private static double ResolveCutWidthM(PedRampDetail ramp, CrossingDef cx)
        {
            if (ramp.CutWidthM.HasValue && ramp.CutWidthM.Value > 0.05)
                return ramp.CutWidthM.Value;
            string mode = (ramp.CutSpanMode ?? "crossing").Trim().ToLowerInvariant();
            if (mode == "ramp" || mode == "ramp_width")
                return Math.Max(ramp.RampWidthM, 0.2);
            if (cx.CrossingWidthM > 0.05)
                return cx.CrossingWidthM;
            return Math.Max(ramp.RampWidthM, 0.2);
        }

        /// <summary>
        /// Uses the "curbFace" layer mapping when present and not blank, else the fixed default
        /// layer name.
        /// </summary>
        private static string ResolveCurbFaceLayer(Dictionary<string, string> layers)
        {
            string v;
            if (layers != null && layers.TryGetValue("curbFace", out v)
                && !string.IsNullOrWhiteSpace(v))
                return v;
            return "C-ROAD-CURB-FACE";
        }

        /// <summary>
        /// Builds the ordered kerb search layers from five mapping keys, skipping blanks and
        /// case-insensitive duplicates; only when none resolve are the two fixed defaults used, in
        /// that order.
        /// </summary>
        private static string[] BuildCurbSearchLayers(Dictionary<string, string> layers)
        {
            var ordered = new List<string>();
            Action<string> add = key =>
            {
                string v;
                if (layers != null && layers.TryGetValue(key, out v)
                    && !string.IsNullOrWhiteSpace(v)
                    && !ordered.Contains(v, StringComparer.OrdinalIgnoreCase))
                    ordered.Add(v);
            };
            add("curbReturn");
            add("curbFace");
            add("curbReturnBack");
            add("curbBack");
            add("ep");
            if (ordered.Count == 0)
            {
                ordered.Add("C-ROAD-CURB-FACE-N");
                ordered.Add("C-ROAD-CURB-FACE");
            }
            return ordered.ToArray();
        }

        /// <summary>
        /// Gathers handles from four payload arrays into a case-insensitive set, so a handle listed
        /// more than once is erased at most once, and returns how many erasures succeeded.
        /// </summary>
        private static int ErasePriorPedRampHandles(Transaction tr, Database db, JObject raw)
        {
            int erased = 0;
            var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Object rows whose role contains "curb_" are skipped so the kerb trio survives for
            // rejoining; rows with a "ped_ramp" role or an empty role are erased; bare string
            // entries count only when stringsAreDetail is true.
            Action<JToken, bool> takeDetail = (tok, stringsAreDetail) =>
            {
                if (tok == null) return;
                JArray arr = tok as JArray;
                if (arr == null) return;
                foreach (var t in arr)
                {
                    JObject jo = t as JObject;
                    if (jo != null)
                    {
                        string role = jo["role"]?.ToString() ?? "";
                        string h = jo["handle"]?.ToString();
                        if (string.IsNullOrWhiteSpace(h)) continue;
                        // Ped-ramp erase: explicit ped_ramp roles, OR legacy rows with no role (handle-only).
                        if (role.IndexOf("curb_", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue; // curb trio is restored separately
                        if (role.IndexOf("ped_ramp", StringComparison.OrdinalIgnoreCase) >= 0
                            || string.IsNullOrEmpty(role))
                            handles.Add(h);
                    }
                    else if (stringsAreDetail && t.Type == JTokenType.String)
                        handles.Add(t.ToString());
                }
            };
            // The two handle arrays may hold bare strings; the two entity arrays only contribute
            // object rows.
            takeDetail(raw["eraseHandles"], true);
            takeDetail(raw["priorPedRampHandles"], true);
            takeDetail(raw["priorPedRampEntities"], false);
            takeDetail(raw["priorEntities"], false);
            foreach (var h in handles)
            {
                if (TryEraseHandle(tr, db, h))
                    erased++;
            }
            return erased;
        }

        /// <summary>
        /// Groups prior kerb pieces by the role text before the last "_curb_", e.g.
        /// "x_ne_curb_left" goes to group "x_ne" under key "curb_left", then tries to rejoin each
        /// group and returns how many joins succeeded.
        /// </summary>
        private static int TryRestorePriorCurbSplits(Transaction tr, Database db, JObject raw)
        {
            int restored = 0;
            var ents = new List<JObject>();
            Action<JToken> take = tok =>
            {
                JArray arr = tok as JArray;
                if (arr == null) return;
                foreach (var t in arr.OfType<JObject>()) ents.Add(t);
            };
            take(raw["priorPedRampEntities"]);
            take(raw["priorEntities"]);
            if (ents.Count == 0)
                return 0;
            var groups = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ents)
            {
                string role = e["role"]?.ToString() ?? "";
                string h = e["handle"]?.ToString();
                // Rows missing a handle or role cannot be grouped and are ignored.
                if (string.IsNullOrWhiteSpace(h) || string.IsNullOrWhiteSpace(role)) continue;
                int idx = role.LastIndexOf("_curb_", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                string baseRole = role.Substring(0, idx);
                string suffix = role.Substring(idx + 1);
                Dictionary<string, string> m;
                if (!groups.TryGetValue(baseRole, out m))
                {
                    m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    groups[baseRole] = m;
                }
                // A repeated suffix within one group keeps the handle seen last.
                m[suffix] = h;
            }
            foreach (var kv in groups)
            {
                string left, mid, right;
                // Missing pieces stay null and are skipped by `TryJoinCurbTrio`, which still joins
                // any two surviving pieces.
                kv.Value.TryGetValue("curb_left", out left);
                kv.Value.TryGetValue("curb_front", out mid);
                kv.Value.TryGetValue("curb_right", out right);
                if (TryJoinCurbTrio(tr, db, left, mid, right))
                    restored++;
            }
            return restored;
        }

        /// <summary>
        /// Rejoins up to three kerb pieces into one open polyline in model space and erases the
        /// originals; returns false when fewer than two live curves are found or any step throws.
        /// </summary>
        private static bool TryJoinCurbTrio(Transaction tr, Database db,
            string leftH, string midH, string rightH)
        {
            try
            {
                var segs = new List<Curve>();
                var ids = new List<ObjectId>();
                string layer = null;
                foreach (var h in new[] { leftH, midH, rightH })
                {
                    if (string.IsNullOrWhiteSpace(h)) continue;
                    Curve c; ObjectId cid;
                    if (!TryGetCurveByHandle(tr, db, h, out c, out cid) || c.IsErased)
                        continue;
                    // The result takes the layer of the last side piece found, or the middle
                    // piece's layer when no side piece precedes it, so the rejoined kerb goes back
                    // on the face layer rather than the outline layer.
                    if (layer == null || !string.Equals(h, midH, StringComparison.OrdinalIgnoreCase))
                        layer = ((Entity)c).Layer;
                    segs.Add(c);
                    ids.Add(cid);
                }
                if (segs.Count < 2) return false;
                // Greedy chaining from the first piece: each pass takes the unused piece whose
                // start or end lies nearest the current chain end.
                var ordered = new List<Curve> { segs[0] };
                bool[] used = new bool[segs.Count];
                used[0] = true;
                for (int pass = 1; pass < segs.Count; pass++)
                {
                    Point3d cur = ordered[ordered.Count - 1].EndPoint;
                    int best = -1;
                    double bestD = double.MaxValue;
                    bool reverse = false;
                    for (int i = 0; i < segs.Count; i++)
                    {
                        if (used[i]) continue;
                        double dS = segs[i].StartPoint.DistanceTo(cur);
                        double dE = segs[i].EndPoint.DistanceTo(cur);
                        if (dS < bestD) { bestD = dS; best = i; reverse = false; }
                        if (dE < bestD) { bestD = dE; best = i; reverse = true; }
                    }
                    // Pieces more than 0.35 m from the chain end are not joined, and chaining
                    // stops there.
                    if (best < 0 || bestD > 0.35) break;
                    used[best] = true;
                    if (reverse)
                        ordered.Add(segs[best]);
                    else
                        ordered.Add(segs[best]);
                }
                if (ordered.Count < 2) return false;
                var pts = new List<Point3d>();
                // Sampling density is about one point per 0.4 m with at least 6, e.g. a 10 m piece
                // gives 25 samples.
                Action<Curve, bool> appendCurve = (cbNC, reverse) =>
                {
                    Point3d[] samp = SampleCurvePoints(cbNC,
                        Math.Max(6, (int)(PolylineOffsetHelper.CurveLength(cbNC) / 0.4)));
                    if (reverse) Array.Reverse(samp);
                    for (int k = 0; k < samp.Length; k++)
                    {
                        // Points within 0.02 m of the previous one are dropped so shared endpoints
                        // between pieces do not leave duplicate vertices.
                        if (pts.Count > 0
                            && pts[pts.Count - 1].DistanceTo(samp[k]) < 0.02)
                            continue;
                        pts.Add(samp[k]);
                    }
                };
                appendCurve(ordered[0], false);
                for (int i = 1; i < ordered.Count; i++)
                {
                    // Each piece is reversed when its end point is closer than its start point to
                    // the last point appended, keeping the polyline continuous.
                    bool rev = ordered[i].StartPoint.DistanceTo(pts[pts.Count - 1])
                               > ordered[i].EndPoint.DistanceTo(pts[pts.Count - 1]);
                    appendCurve(ordered[i], rev);
                }
                if (pts.Count < 2) return false;
                // Vertices take only X and Y, so the rejoined kerb is flat.
                var pl = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                    pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                pl.Closed = false;
                ((Entity)pl).Layer = layer ?? ((Entity)segs[0]).Layer;
                ((Entity)pl).ColorIndex = 256;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // Originals are erased only after the new polyline is in the database; a failed
                // erase of one piece does not stop the others.
                foreach (var cid in ids)
                {
                    try
                    {
                        DBObject o = tr.GetObject(cid, OpenMode.ForWrite);
                        if (o != null && !o.IsErased) o.Erase();
                    }
                    catch { /* best-effort */ }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves a hexadecimal handle string to a live curve opened for read; returns false for
        /// an unparsable handle, an unknown id, a non-curve object or an erased one.
        /// </summary>
        private static bool TryGetCurveByHandle(Transaction tr, Database db,
            string handle, out Curve curve, out ObjectId id)
        {
            curve = null;
            id = ObjectId.Null;
            try
            {
                // Handles are stored as hex text, so they are parsed base 16 into the long the
                // Handle constructor takes.
                long hv = System.Convert.ToInt64(handle, 16);
                var h = new Autodesk.AutoCAD.DatabaseServices.Handle(hv);
                if (!db.TryGetObjectId(h, out id) || id.IsNull)
                    return false;
                curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                return curve != null && !curve.IsErased;
            }
            catch { return false; }
        }
    }
}
