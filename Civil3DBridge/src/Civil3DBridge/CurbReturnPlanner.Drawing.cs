/*
 * Draws the intersection steps that follow the approach bands: near-side curb returns, a closure
 * step that draws nothing, a minor-road stop bar and crosswalks. Each step resolves the major and
 * minor alignments and the minor-side orientation from the request object. It then reads band
 * offsets or marking options, ensures the layers exist, and returns a Success payload. That
 * payload carries the step key, the prerequisite keys, the created item names and a `next` key
 * that chains the steps: curb returns, closures, stop bar, crosswalks, then ped ramps. The stop
 * bar and crosswalk steps call PlanCrosswalks with the same band inputs, so the bar is anchored to
 * the same minor crosswalk that is drawn later.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;

namespace Civil3DBridge
{
    public static partial class CurbReturnPlanner
    {
        /// <summary>
        /// Attempts a return for each selected band family (at most ep, curbFace, back and swOuter)
        /// on both major sides, neg and pos, which gives up to eight attempts. Each attempt first
        /// fillets a major approach handle against a minor one and keeps the arc only if it passes
        /// the near-side checks. Otherwise it may use the geometric fallback, depending on the
        /// request flags. The result reports filleted, geometric and skipped counts.
        /// </summary>
        private static string DrawCurbReturns(Transaction tr, Database db, JObject j, System.Collections.Generic.Dictionary<string, string> layers)
        {
            if (!ResolveTrio(tr, db, j, out var majorAl, out var minorAl, out string mainHandle, out string xHandle, out string err))
                return Fail(err);

            if (!TryGetMinorFlip(j, majorAl, minorAl, out var f, out err))
                return Fail(err);

            var bands = ReadBandOffsets(j);
            double R = bands.Clearance;
            double cb = bands.CurbBack, sw = bands.SidewalkOuter;
            double radFace = bands.FaceRadius;
            double range = bands.RangeExtent;
            // The search window is the face radius plus 2, with a floor of 10: radFace 25 gives
            // 27, and radFace 5 gives 10.
            double window = Math.Max(radFace + 2.0, 10.0);
            var rg = ResolveXWalkRange(majorAl, minorAl, f, window, range);
            EnsureLayers(tr, db, layers);

            var items = new List<object>();
            var warnings = new List<string>();
            // The sign that moves offsets to the near side; every band offset below is multiplied
            // by it, so flip * R is the signed clearance offset.
            double flip = NearSign(majorAl, minorAl, f, R);
            double radBack = bands.BackRadius;
            double radSw = bands.SidewalkRadius;
            warnings.Add($"nearSideSign={flip:+0;-0} (MinorOnLeft={f.MinorOnLeft}, verified vs stem mid)");

            var handles = ReadApproachHandles(j);
            // When the request lists no approach handles, they are derived from the junction data
            // instead.
            if (handles.Count == 0)
                handles = HandlesFromJunction(j, majorAl, minorAl, f);

            // The resulting epNeg and epPos are the minor-side offsets for the neg and pos
            // corners; the ep and curbFace picks share them.
            ComputeNearOffsets(majorAl, minorAl, rg.Lo, rg.Hi, rg.XSta, flip * R, R, out double epNeg, out double epPos);
            bool allowFallback = j["allowGeometricReturnFallback"]?.Value<bool>() ?? false;
            bool forceGeometric = j["forceGeometricReturns"]?.Value<bool>() ?? false;
            warnings.Add($"sectionPlan face={bands.HasFace} back={bands.HasBack} sw={bands.HasSw} " +
                $"ep={R:F3} cb={cb:F3} swOuter={sw:F3} ({bands.Source})");
            warnings.Add($"approachHandles={handles.Count}; mode={(forceGeometric ? "geometric-forced" : "fillet-first")}");
            warnings.Add($"returnRadii face={radFace:F3} back={radBack:F3} swOuter={radSw:F3} (from params offsets, not magic)");
            warnings.Add(HasLayerKey(layers, "curbReturn") ? "curbReturn override=" + layers["curbReturn"] + " (explicit)" :
                "return layers inherit source band (ep/curbFace/curbBack/sidewalk) — no curbReturn override");

            var layerPicks = new List<(string Family, string Name, double Offset, double NearNeg, double NearPos, double Radius, string LayerName)>();
            bool hasEpHandlePair = handles.Any(IsEpHandle);
            bool hasFaceHandlePair = handles.Any(h => h.Family == "curbFace");
            bool hasBackHandlePair = handles.Any(h => h.Family == "back");
            bool hasSwHandlePair = handles.Any(h => h.Family == "swOuter");
            // The ep return is planned when an ep handle exists, or when there are no handles at
            // all. It uses the same offset and face radius as the curbFace pick.
            if (hasEpHandlePair || handles.Count == 0)
                layerPicks.Add(("ep", "ep_return", flip * R, epNeg, epPos, radFace, ReturnLayerName(layers, "ep", null)));
            if (bands.HasFace || hasFaceHandlePair)
                layerPicks.Add(("curbFace", "curb_return_face", flip * R, epNeg, epPos, radFace, ReturnLayerName(layers, "curbFace", null)));
            // The back band is dropped when the curb back lies within 0.02 of the clearance,
            // because it would sit on the same offset as the face return. When kept, its
            // minor-side offsets are recomputed at cb.
            if ((bands.HasBack || hasBackHandlePair) && Math.Abs(cb - R) > 0.02)
            {
                ComputeNearOffsets(majorAl, minorAl, rg.Lo, rg.Hi, rg.XSta, flip * cb, cb, out double backNeg, out double backPos);
                layerPicks.Add(("back", "curb_return_back", flip * cb, backNeg, backPos, radBack, ReturnLayerName(layers, "back", null)));
            }
            if (bands.HasSw || hasSwHandlePair)
            {
                ComputeNearOffsets(majorAl, minorAl, rg.Lo, rg.Hi, rg.XSta, flip * sw, sw, out double swNeg, out double swPos);
                layerPicks.Add(("swOuter", "sidewalk_return", flip * sw, swNeg, swPos, radSw, ReturnLayerName(layers, "swOuter", null)));
            }
            warnings.Add("returnBandSet=" + string.Join("+", layerPicks.Select(p => p.Family)));

            warnings.Add($"nearSign={flip:F0} minorOnLeft={f.MinorOnLeft} — fillet NEAR mouth only; never major_far");
            int okCount = 0, backupCount = 0;
            int skippedCount = 0;
            foreach (var pick in layerPicks)
            {
                // Each target carries a side tag, the major-band tag used to look up handles, and
                // that side's minor-side near offset.
                foreach (var target in new[] { ("neg", "major_neg", pick.NearNeg), ("pos", "major_pos", pick.NearPos) })
                {
                    string timeScope = pick.Name + "_" + target.Item1;
                    // The neg side works at the low end of the crossing range and the pos side at
                    // the high end.
                    double nearMajCoord = target.Item1 == "neg" ? rg.Lo : rg.Hi;
                    var majPair = FindApproachPair(handles, target.Item2, pick.Family, pick.Offset);
                    var minPair = FindApproachPair(handles, "minor", pick.Family, target.Item3);
                    Point3d blendHint = f.MinorAnchor;
                    bool validatedHint;
                    // The hint is used only if it can be computed and its station checks out on
                    // the near side. Otherwise blendHint stays at the minor anchor.
                    validatedHint = TryNearSideFilletHint(majorAl, minorAl,
                        f.MinorAnchor, nearMajCoord, pick.Offset, rg.XSta, target.Item3, out var vh)
                        && ValidateNearSideStation(majorAl, vh, flip, pick.Offset);
                    if (validatedHint) blendHint = vh;
                    if (!validatedHint)
                        warnings.Add($"No validated near-corner hint for {timeScope} — will rely on geometric fallback if fillet lands far");
                    bool handledByFillet = false;

                    // A fillet is attempted only when geometry is not forced, both handles were
                    // found, and the major handle is not itself a geometric-fallback entity.
                    if (!forceGeometric && majPair != null && minPair != null && !IsGeometricFallback(majPair))
                    {
                        var majorPreferred = CommandDispatch.PointHelpers.VertexNearestMajorAlignment(validatedHint ? blendHint : f.MinorAnchor, f.MinorAnchor);
                        string filletLayer = ReturnLayerName(layers, pick.Family, majPair);
                        var cfx = FilletBuilder.Fillet(tr, db, majPair.Handle, minPair.Handle,
                            pick.Radius, blendHint, true, filletLayer, false,
                            f.MinorAnchor, majorPreferred);
                        if (cfx.Success)
                        {
                            // The center must be at least as far from the minor anchor as the arc
                            // midpoint, with a 0.05 tolerance. For example, center 20.00 and
                            // midpoint 20.03 passes because 20.05 ≥ 20.03, while a center pulled
                            // toward the anchor fails and marks a reversed arc.
                            bool onMajor = cfx.Center.DistanceTo(f.MinorAnchor) + 0.05 >= cfx.Midpoint.DistanceTo(f.MinorAnchor);
                            // All checks must pass. The distance-to-hint bound is max(3·radius,
                            // 12): radius 3 gives 12 and radius 10 gives 30. That bound is ignored
                            // when no validated hint exists.
                            bool nearSideOk = onMajor
                                && ValidateCenterSide(majorAl, minorAl, f, cfx.Center, flip)
                                && ValidateNearSideStation(majorAl, cfx.Midpoint, flip, pick.Offset)
                                && (!validatedHint || cfx.Midpoint.DistanceTo(blendHint)
                                    <= Math.Max(pick.Radius * 3.0, 12.0));
                            if (!nearSideOk)
                            {
                                // The rejected arc is erased so it does not stay in the drawing.
                                // handledByFillet stays false, so the fallback rules below decide
                                // this target.
                                Erase(tr, db, cfx.Handle);
                                warnings.Add($"Rejected far-side/orphan/reverse return {timeScope} ({majPair.Handle}×{minPair.Handle}): vertex/center not on near-side outer mouth (or center toward IP).");
                            }
                            else
                            {
                                items.Add(new
                                {
                                    id = timeScope, handle = cfx.Handle, layerName = cfx.LayerName,
                                    radius = cfx.Radius, source = "approach_handles",
                                    majorHandle = majPair.Handle, minorHandle = minPair.Handle,
                                    family = pick.Family, majRole = target.Item1, flipped = true,
                                    detail = $"{target.Item2}:{pick.Family}:off={pick.Offset:F3}",
                                    minorDetail = $"minor:{pick.Family}:off={target.Item3:F3}",
                                    p1 = new { x = cfx.Point1.X, y = cfx.Point1.Y },
                                    p2 = new { x = cfx.Point2.X, y = cfx.Point2.Y },
                                    center = new { x = cfx.Center.X, y = cfx.Center.Y }
                                });
                                // Only the ep and face families feed their tangent points back as
                                // approach points, one on the major tag and one on minor, each
                                // tied to its source handle.
                                if (pick.Family == "ep" || pick.Family == "curbFace" || pick.Family == "face")
                                {
                                    AddApproachPoint(tr, db, handles, target.Item2, pick.Offset, cfx.Point1, f.MinorAnchor, majPair.Handle);
                                    AddApproachPoint(tr, db, handles, "minor", target.Item3, cfx.Point2, f.MinorAnchor, minPair.Handle);
                                }
                                warnings.Add($"Filleted {timeScope}: {majPair.Handle}×{minPair.Handle} R={pick.Radius:F3} ({pick.Family}) " +
                                    $"layer={cfx.LayerName} src={pick.Offset:F3} dst={target.Item3:F3} near-side OK");
                                okCount++;
                                handledByFillet = true;
                            }
                        }
                        else
                            warnings.Add($"Fillet failed {timeScope} ({majPair.Handle}×{minPair.Handle}): {cfx.Error}");
                    }
                    else if (!forceGeometric)
                    {
                        // Neither counter changes on this branch; the outcome is decided by the
                        // fallback rules below.
                        if (majPair != null && IsGeometricFallback(majPair))
                            warnings.Add($"Skipped far-side major band for {timeScope}: {majPair.Handle} ({majPair.Source})");
                        else
                            warnings.Add($"No approach pair for {timeScope} family={pick.Family} majTag={target.Item2} " +
                                $"(maj={majPair?.Handle ?? "null"}, min={minPair?.Handle ?? "null"})");
                    }

                    if (handledByFillet)
                        continue;

                    // Without the fallback opt-in, an unfilleted target counts as skipped. In
                    // forced-geometric mode this check never stops the loop, so every target goes
                    // to the fallback.
                    if (!allowFallback && !forceGeometric)
                    {
                        warnings.Add($"Skipped geometric fallback for {timeScope} (allowGeometricReturnFallback=false)");
                        skippedCount++;
                        continue;
                    }

                    warnings.Add($"Geometric fallback for {timeScope} — approach fillet unavailable; prefer fixing approach handles rather than relying on this path.");
                    // Fallback success is judged only by whether AddCurbReturn appended an item;
                    // otherwise the target counts as skipped.
                    int itemsBefore = items.Count;
                    AddCurbReturn(tr, db, majorAl, minorAl,
                        target.Item1 == "neg" ? rg.Lo : rg.Hi, pick.Offset, rg.XSta, target.Item3,
                        pick.Radius, pick.LayerName, timeScope, f.MinorAnchor,
                        target.Item2, "minor", items, warnings, handles);
                    if (items.Count > itemsBefore)
                        backupCount++;
                    else
                        skippedCount++;
                }
            }

            // The handles list, which AddApproachPoint and AddCurbReturn also received, is written
            // back into the request under _approachEntities.
            j["_approachEntities"] = JArray.FromObject(handles);
            string xwKey = "draw_curb_returns";
            string[] prereqs = { "draw_approach_bands", "layerMap" };
            string[] created = GetCratedFamilyNames(items);
            string mode = forceGeometric ? "geometric_forced" : "fillet_approach_handles";
            // FirstOrDefault on this value-tuple list returns a default tuple for a family that
            // was not planned, so that layer name is null rather than an error.
            var returnLayers = new
            {
                ep = layerPicks.FirstOrDefault(p => p.Family == "ep").LayerName,
                curbFace = layerPicks.FirstOrDefault(p => p.Family == "curbFace").LayerName,
                back = layerPicks.FirstOrDefault(p => p.Family == "back").LayerName,
                swOuter = layerPicks.FirstOrDefault(p => p.Family == "swOuter").LayerName,
                curbReturn = HasLayerKey(layers, "curbReturn") ? layers["curbReturn"] : null,
                curbReturnBack = HasLayerKey(layers, "curbReturnBack") ? layers["curbReturnBack"] : null
            };

            string detail;
            // The summary is chosen from the counters: any fillet success wins, then any geometric
            // fallback, otherwise nothing was drawn.
            if (okCount <= 0)
            {
                if (backupCount <= 0)
                    detail = "No curb returns drawn — provide approach band handles from draw_approach_bands.";
                else
                    detail = $"No approach fillets succeeded — used geometric fallback for {backupCount} return(s).";
            }
            else
                detail = $"Filleted {okCount} return(s) on approach handles (layers inherit source band unless curbReturn* override); geometric fallback {backupCount}.";

            return Success(xwKey, prereqs, created, new
            {
                items,
                approachEntities = handles,
                parameters = bands.Describe(),
                mode,
                counts = new { filleted = okCount, geometric = backupCount, skipped = skippedCount },
                warnings,
                returnLayers,
                next = "draw_closures",
                detail
            });
        }

        /// <summary>
        /// Draws nothing and returns a skipped payload with an empty created list. It still names
        /// its prerequisites and points on to the stop bar.
        /// </summary>
        private static string DrawClosures(Transaction tr, Database db, JObject j, System.Collections.Generic.Dictionary<string, string> layers)
        {
            return Success(
                "draw_closures",
                new[] { "draw_approach_bands", "resolve_junction", "layerMap" },
                Array.Empty<string>(),
                new { items = new List<object>(), skipped = true, reason = "Far-side bands already continuous; no closure chords.", next = "draw_stop_bar" });
        }

        private static string DrawStopBar(Transaction tr, Database db, JObject j, System.Collections.Generic.Dictionary<string, string> layers)
        {
            if (!ResolveTrio(tr, db, j, out var majorAl, out var minorAl, out string mainHandle, out string xHandle, out string err))
                return Fail(err);
            if (!TryGetMinorFlip(j, majorAl, minorAl, out var f, out err))
                return Fail(err);

            var cfg = ReadMarkingOptions(j);
            // A disabled stop bar returns before any layers are ensured or geometry is planned.
            if (!cfg.StopBarEnabled)
                return Success(
                    "draw_stop_bar",
                    new[] { "draw_curb_returns", "layerMap" },
                    Array.Empty<string>(),
                    new { items = new List<object>(), skipped = true, reason = "Stop bar disabled via markings.stopLine.enabled", next = "draw_crosswalks" });

            var bands = ReadBandOffsets(j);
            double R = bands.Clearance;
            double radFace = bands.FaceRadius;
            double range = bands.RangeExtent;
            // This window differs from the curb-return one: radFace 25 with R 6 gives 25 + 6 + 1 =
            // 32.
            double window = radFace + R + 1.0;
            var rg = ResolveXWalkRange(majorAl, minorAl, f, window, range);

            EnsureLayers(tr, db, layers);
            string layerName = Layer(layers, cfg.StopBarLayerKey, "stopBar");
            var crosswalkSettings = ReadCrosswalkSettings(j, layers);

            // Uses the same planner as DrawCrosswalks and takes the first candidate whose role is
            // minor, compared case-insensitively. The extents are not used here.
            var minorCrosswalk = PlanCrosswalks(j, majorAl, minorAl, f, cfg, crosswalkSettings, R, radFace, range,
                    out double extentMajor, out double extentMinor, out double extentOffset)
                .FirstOrDefault(c => string.Equals(c.AlignmentRole, "minor", StringComparison.OrdinalIgnoreCase));

            double stopStation;
            string anchorRef;
            if (minorCrosswalk.Geometry != null)
            {
                double sign = RoleSign("minor", f);
                // The bar sits half a crosswalk width plus the gap beyond the crosswalk, in the
                // minor role's direction. For example, station 100, width 10, gap 4 and sign +1
                // give 100 + (5 + 4) = 109.
                stopStation = minorCrosswalk.Station + sign * (minorCrosswalk.Width * 0.5 + cfg.StopBarGap);
                anchorRef = "crosswalk_minor";
            }
            else
            {
                // Without a crosswalk, the setback is measured from the crossing station toward
                // the approach. With XSta 500 and setback 20, this gives 520 when approaching from
                // ahead and 480 otherwise.
                stopStation = f.ApproachFromAhead ? rg.XSta + cfg.StopBarSetback : rg.XSta - cfg.StopBarSetback;
                anchorRef = "curb_return_tangent_point (no minor crosswalk to anchor to)";
            }
            // Keeps the station within the minor alignment's start and end stations, whichever
            // anchor produced it.
            stopStation = Clamp(stopStation, minorAl.StartingStation, minorAl.EndingStation);

            var items = new List<object>();
            // "both" spans the full clearance from -R to R. Any other side runs from the
            // centerline (0) to R on the side chosen by StopBarSideSign.
            bool both = string.Equals(cfg.Side, "both", StringComparison.OrdinalIgnoreCase);
            double fromOffset = both ? -R : 0.0;
            double toOffset = both ? R : StopBarSideSign(f, cfg.Side) * R;
            string handle = DrawStopBarLine(tr, db, minorAl, stopStation, fromOffset, toOffset, cfg.StopBarWidth, layerName);
            items.Add(new
            {
                id = "stop_bar_minor",
                handle,
                layerName,
                station = stopStation,
                width = cfg.StopBarWidth,
                side = both ? "both" : cfg.Side,
                offsets = new { from = fromOffset, to = toOffset },
                anchor = anchorRef
            });

            string sbKey = "draw_stop_bar";
            string[] sbPrereqs = { "draw_curb_returns", "layerMap", "markings" };
            string[] sbCreated = new[] { "stop_bar_minor" };
            return Success(sbKey, sbPrereqs, sbCreated, new
            {
                items,
                markings = cfg.Describe(),
                anchor = anchorRef,
                note = both
                    ? "markings.stopLine.side=\"both\" — full-width bar (opt-in, not the MUTCD 3B.16 default)."
                    : "MUTCD 3B.16: bar spans approach lanes only (side=" + cfg.Side + ").",
                next = "draw_crosswalks"
            });
        }

        /// <summary>
        /// Returns -1 when approaching from ahead and +1 otherwise, and flips that only for "left".
        /// Any other text, including "right", keeps the base sign: approaching from ahead gives -1
        /// for right and +1 for left.
        /// </summary>
        private static double StopBarSideSign(ApproachSetup setup, string side)
        {
            double sign = setup.ApproachFromAhead ? -1.0 : 1.0;
            if (!string.Equals(side, "left", StringComparison.OrdinalIgnoreCase))
                return sign;
            return -sign;
        }

        private static string DrawCrosswalks(Transaction tr, Database db, JObject j, System.Collections.Generic.Dictionary<string, string> layers)
        {
            if (!ResolveTrio(tr, db, j, out var majorAl, out var minorAl, out string mainHandle, out string xHandle, out string err))
                return Fail(err);
            if (!TryGetMinorFlip(j, majorAl, minorAl, out var f, out err))
                return Fail(err);

            var cfg = ReadMarkingOptions(j);
            var crosswalkSettings = ReadCrosswalkSettings(j, layers);
            // Crosswalk settings are read before this check, but a disabled crosswalk step returns
            // with nothing drawn and no layers ensured.
            if (!cfg.CrosswalkEnabled)
                return Success(
                    "draw_crosswalks",
                    new[] { "draw_stop_bar", "layerMap" },
                    Array.Empty<string>(),
                    new { items = new List<object>(), skipped = true, reason = "Crosswalks disabled via markings.crosswalk.enabled", next = "draw_ped_ramps" });

            var bands = ReadBandOffsets(j);
            double R = bands.Clearance;
            double radFace = bands.FaceRadius;
            double range = bands.RangeExtent;
            EnsureLayers(tr, db, layers);
            string layerName = Layer(layers, cfg.CrosswalkLayerKey, "crosswalk");

            var items = new List<object>();
            // All candidates are planned, but only enabled ones are drawn below. The extents are
            // reported in the payload.
            var candidates = PlanCrosswalks(j, majorAl, minorAl, f, cfg, crosswalkSettings, R, radFace, range,
                out double extentMajor, out double extentMinor, out double extentOffset);
            foreach (var candidate in candidates)
            {
                if (candidate.Enabled)
                {
                    // The minor role selects the minor alignment; every other role draws on the
                    // major alignment.
                    Alignment target = string.Equals(candidate.AlignmentRole, "minor", StringComparison.OrdinalIgnoreCase) ? minorAl : majorAl;
                    var options = cfg;
                    // The candidate's own width replaces the configured crosswalk width before the
                    // crosswalk is drawn.
                    options.CrosswalkWidth = candidate.Width;
                    DrawCrosswalk(tr, db, target, candidate.Station, options, R, layerName, candidate.Geometry, items);
                }
            }

            // crossings reports every planned candidate, including disabled ones, while the
            // created names come only from the items actually drawn.
            return Success("draw_crosswalks", new[] { "draw_stop_bar", "layerMap", "markings", "crossings" }, GetCratedFamilyNames(items), new
            {
                items,
                markings = cfg.Describe(),
                crossings = candidates.Select(c => (object)c).ToArray(),
                ok = true,
                extents = new { major = extentMajor, minor = extentMinor, offset = extentOffset },
                next = "draw_ped_ramps"
            });
        }
    }
}
