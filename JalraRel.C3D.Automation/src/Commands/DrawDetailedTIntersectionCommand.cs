/*
 * Four steps of a detailed T-intersection drawing sequence: curb returns, closures, the minor-road
 * stop bar and crosswalks. Each step that draws reads the major and minor alignments and the
 * junction context from the JSON request in raw, makes sure the mapped layers exist, and adds
 * geometry inside the caller's transaction. Every step returns its result through OkStep, giving
 * its own name, a list of step names such as draw_approach_bands, the roles it produced and a
 * nextStep name that chains the sequence. DrawCurbReturns also writes the approach band list back
 * into raw under _approachEntities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Builds one band spec per offset family, then for each band tries both major sides (neg
        /// and pos). Each try fillets the matching major and minor approach entities, keeps the arc
        /// only if it lies on the near-side mouth, and otherwise falls back to DrawCornerTrim
        /// unless the request disables it.
        /// </summary>
        private static string DrawCurbReturns(
            Transaction tr,
            Database db,
            JObject raw,
            Dictionary<string, string> layers)
        {
            // Both lookups must succeed before any layer or entity is touched; on failure the Fail
            // string is returned at once and nothing is drawn.
            if (!TryGetAlignments(tr, db, raw, out var major, out var minor, out _, out _, out var err))
                return Fail(err);
            if (!ResolveContext(raw, major, minor, out var jx, out err))
                return Fail(err);

            var plan = ResolveSectionPlan(raw);
            var ep = plan.EpOff;
            var curbBack = plan.CurbBackOff;
            var swOuter = plan.SwOuter;
            var r = plan.Radius;
            var L = plan.ApproachLen;
            // The cut length grows with the radius but never drops below 10: r=6 gives max(8,
            // 10)=10, while r=12 gives 14.
            var cutLen = Math.Max(r + 2.0, 10.0);
            var ranges = BuildRanges(major, minor, jx, cutLen, L);
            EnsureMappedLayers(tr, db, layers);

            var results = new List<object>();
            var diags = new List<string>();

            // The sign puts every positive band offset (ep, curb back, sidewalk outer) on the side
            // of the major alignment where the minor leg sits, so the offsets below are all
            // nearSideSign times a plan offset.
            var nearSideSign = ResolveNearSideSign(major, minor, jx, ep);
            var rBack = plan.RBack;
            var rSw = plan.RSw;
            diags.Add($"nearSideSign={nearSideSign:+0;-0} (MinorOnLeft={jx.MinorOnLeft}, verified vs stem mid)");
            // Handles supplied in the request win; the scene is searched only when the request
            // lists none.
            var approaches = LoadApproachHandles(raw);
            if (approaches.Count == 0)
                approaches = LoadApproachHandlesFromScene(raw, major, minor, jx);

            // The ep corner offsets on the minor leg are computed once and shared by the ep and
            // curbFace bands, because both sit at nearSideSign * ep.
            ResolveCornerMinorOffsets(
                major,
                minor,
                ranges.majNeg1,
                ranges.majPos0,
                ranges.minTip,
                nearSideSign * ep,
                ep,
                out var minorOffNegEp,
                out var minorOffPosEp);

            // Both flags default when absent: fallback allowed, geometry not forced. When
            // forceGeometricReturns is true the fillet path is skipped and every try goes to
            // DrawCornerTrim even if the fallback flag is false.
            var allowFallback = raw["allowGeometricReturnFallback"]?.Value<bool>() ?? true;
            var forceGeom = raw["forceGeometricReturns"]?.Value<bool>() ?? false;
            diags.Add(
                $"sectionPlan face={plan.DrawCurbFace} back={plan.DrawCurbBack} sw={plan.DrawSidewalk} " +
                $"ep={ep:F3} cb={curbBack:F3} swOuter={swOuter:F3} ({plan.DefaultsFrom})");
            diags.Add($"approachHandles={approaches.Count}; mode={(forceGeom ? "geometric-forced" : "fillet-first")}");
            diags.Add(
                $"returnRadii face={r:F3} back={rBack:F3} swOuter={rSw:F3} " +
                "(from params offsets, not magic)");
            diags.Add(HasExplicitLayerOverride(layers, "curbReturn")
                ? $"curbReturn override={layers["curbReturn"]} (explicit)"
                : "return layers inherit source band (ep/curbFace/curbBack/sidewalk) — no curbReturn override");

            // One fillet per offset family: the return belongs on its own source band
            // (DETAILED_TINTXN §3a / half_angle_fillet_contract). Never draw a second
            // lookalike at ep when sidewalk=2.8 — that duplicates the curb-face inboard return.
            var bandSpecs =
                new List<(string family, string returnRole, double offSigned, double minorOffNeg, double minorOffPos, double R, string layer)>();
            // These flags record which band families the approach entities carry, so a band is
            // drawn when the plan asks for it or an approach already has it.
            var hasEpBand = approaches.Exists(IsEpBandRole);
            var hasFace = approaches.Exists(e => RoleContains(e.role, "curb_face"));
            var hasBack = approaches.Exists(e => RoleContains(e.role, "curb_back"));
            var hasSw = approaches.Exists(e => RoleContains(e.role, "sidewalk"));

            // With no approach entities at all, the ep band is still added so the geometric
            // fallback has at least one family to draw.
            if (hasEpBand || approaches.Count == 0)
                bandSpecs.Add(("ep", "ep_return", nearSideSign * ep, minorOffNegEp, minorOffPosEp, r,
                    ResolveReturnLayerForFamily(layers, "ep", null)));
            if (plan.DrawCurbFace || hasFace)
                bandSpecs.Add(("curbFace", "curb_return_face", nearSideSign * ep, minorOffNegEp, minorOffPosEp, r,
                    ResolveReturnLayerForFamily(layers, "curbFace", null)));
            // The back band is skipped when the curb back lies within 0.02 of the ep line, since
            // it would repeat the face return; with ep=3.5 and curbBack=3.65 the gap is 0.15 and a
            // back band is added with its own minor offsets.
            if ((plan.DrawCurbBack || hasBack) && Math.Abs(curbBack - ep) > 0.02)
            {
                ResolveCornerMinorOffsets(major, minor,
                    ranges.majNeg1, ranges.majPos0, ranges.minTip,
                    nearSideSign * curbBack, curbBack,
                    out var cb, out var cw);
                bandSpecs.Add(("back", "curb_return_back", nearSideSign * curbBack, cb, cw, rBack,
                    ResolveReturnLayerForFamily(layers, "back", null)));
            }
            // The sidewalk band needs its own minor offsets because swOuter differs from ep, so
            // the corner offsets are solved again at that distance.
            if (plan.DrawSidewalk || hasSw)
            {
                ResolveCornerMinorOffsets(major, minor,
                    ranges.majNeg1, ranges.majPos0, ranges.minTip,
                    nearSideSign * swOuter, swOuter,
                    out var sw, out var ss);
                bandSpecs.Add(("swOuter", "sidewalk_return", nearSideSign * swOuter, sw, ss, rSw,
                    ResolveReturnLayerForFamily(layers, "swOuter", null)));
            }

            diags.Add("returnBandSet=" + string.Join("+", bandSpecs.ConvertAll(b => b.family)));
            diags.Add($"nearSign={nearSideSign:F0} minorOnLeft={jx.MinorOnLeft} — fillet NEAR mouth only; never major_far");

            // Each band gives two tries, and each try ends in exactly one counter, so filleted +
            // geometric + skipped equals twice the band count.
            int filleted = 0, geometric = 0, skipped = 0;
            foreach (var band in bandSpecs)
            {
                string[] majorTags = { "major_neg", "major_pos" };
                foreach (var mt in majorTags)
                {
                    var side = mt == "major_neg" ? "neg" : "pos";
                    var minorOff = mt == "major_neg" ? band.minorOffNeg : band.minorOffPos;
                    var role = band.returnRole + "_" + side;
                    // The negative major side uses station majNeg1 and the positive side majPos0,
                    // matching the station passed to DrawCornerTrim below.
                    var cornerMaj = mt == "major_neg" ? ranges.majNeg1 : ranges.majPos0;

                    // Entities are picked by leg tag, band family and signed offset; the minor
                    // pick uses the per-side minor offset, not the major one.
                    var majEnt = PickApproachBand(approaches, mt, band.family, band.offSigned);
                    var minEnt = PickApproachBand(approaches, "minor", band.family, minorOff);

                    // The junction is the default corner; it is replaced only by a hint that both
                    // solves and lies on the near side of the major alignment.
                    var expectedCorner = jx.Junction;
                    var nearCorner =
                        TryExpectedNearCornerVertex(major, minor, jx.Junction, cornerMaj, band.offSigned, ranges.minTip, minorOff, out var cornerHint) &&
                        IsNearSideOfMajor(major, cornerHint, nearSideSign, band.offSigned);
                    if (nearCorner)
                        expectedCorner = cornerHint;
                    else
                        diags.Add("No validated near-corner hint for " + role + " — will rely on geometric fallback if fillet lands far");

                    bool drawn = false;
                    // A fillet is tried only when geometry is not forced, both entities were found
                    // and the major entity is not a far-side band.
                    if (!forceGeom && majEnt != null && minEnt != null && !IsFarSideBand(majEnt))
                    {
                        // The outward hint is derived from the validated corner when there is one,
                        // else from the junction itself.
                        var outwardIp = CurbReturnCornerSolver.OutsideCornerHint(
                            nearCorner ? expectedCorner : jx.Junction,
                            jx.Junction);
                        var returnLayer = ResolveReturnLayerForFamily(layers, band.family, majEnt);
                        // The fillet runs in the current transaction with the band radius, the
                        // expected corner, the layer resolved from the major entity, the junction
                        // and the outward hint.
                        var d = FilletEntitiesCommand.TryFilletInTransaction(
                            tr, db,
                            majEnt.handle, minEnt.handle,
                            band.R,
                            expectedCorner,
                            true,
                            returnLayer,
                            false,
                            jx.Junction,
                            outwardIp);
                        if (d.Success)
                        {
                            var centerGap = d.Center.DistanceTo(jx.Junction);
                            var vertexGap = d.Vertex.DistanceTo(jx.Junction);
                            // The arc centre must be at least as far from the junction as the
                            // corner vertex, less 0.05: vertex at 8.00 and centre at 7.96 passes
                            // (8.01 ≥ 8.00), centre at 7.90 fails. The centre and vertex must also
                            // sit on the near side.
                            var nearMouthOk = centerGap + 0.05 >= vertexGap &&
                                              IsReturnCenterOnNearSide(major, minor, jx, d.Center, nearSideSign) &&
                                              IsNearSideOfMajor(major, d.Vertex, nearSideSign, band.offSigned);
                            if (nearCorner)
                            {
                                // A vertex too far from the hint is treated as a wrong-corner
                                // fillet: the limit is max(3R, 12), so R=6 allows 18 and R=3
                                // allows 12.
                                if (d.Vertex.DistanceTo(cornerHint) > Math.Max(band.R * 3.0, 12.0))
                                    nearMouthOk = false;
                            }
                            if (!nearMouthOk)
                            {
                                // The rejected arc is erased in the same transaction and drawn
                                // stays false, so the same try continues into the fallback below.
                                TryEraseHandle(tr, db, d.ArcHandle);
                                diags.Add(
                                    $"Rejected far-side/orphan/reverse return {role} " +
                                    $"({majEnt.handle}×{minEnt.handle}): vertex/center not on near-side outer mouth (or center toward IP).");
                            }
                            else
                            {
                                // The record keeps both source handles, the signed offsets used on
                                // each leg and the tangent points and centre, so later steps can
                                // trace the return back to its approach bands.
                                results.Add(new
                                {
                                    role,
                                    handle = d.ArcHandle,
                                    layer = d.Layer,
                                    radiusM = d.RadiusM,
                                    source = "approach_handles",
                                    majorHandle = majEnt.handle,
                                    minorHandle = minEnt.handle,
                                    family = band.family,
                                    majorOffsetTag = side,
                                    familyMatched = true,
                                    offsetMajor = $"{mt}:{band.family}:off={band.offSigned:F3}",
                                    offsetMinor = $"minor:{band.family}:off={minorOff:F3}",
                                    tangentA = new { x = d.TangentA.X, y = d.TangentA.Y },
                                    tangentB = new { x = d.TangentB.X, y = d.TangentB.Y },
                                    center = new { x = d.Center.X, y = d.Center.Y },
                                });
                                // Only the edge-of-pavement and curb-face families pass their
                                // tangent points to TrimCoincidentEpTips: TangentA with the major
                                // tag and offset, TangentB with the minor tag and offset.
                                if (band.family == "ep" || band.family == "curbFace" || band.family == "face")
                                {
                                    TrimCoincidentEpTips(tr, db, approaches, mt, band.offSigned, d.TangentA, jx.Junction, majEnt.handle);
                                    TrimCoincidentEpTips(tr, db, approaches, "minor", minorOff, d.TangentB, jx.Junction, minEnt.handle);
                                }
                                diags.Add($"Filleted {role}: {majEnt.handle}×{minEnt.handle} R={band.R:F3} ({band.family}) " +
                                          $"layer={d.Layer} src={band.offSigned:F3} dst={minorOff:F3} near-side OK");
                                filleted++;
                                drawn = true;
                            }
                        }
                        else
                        {
                            diags.Add($"Fillet failed {role} ({majEnt.handle}×{minEnt.handle}): {d.Message}");
                        }
                    }
                    else if (!forceGeom)
                    {
                        // A far-side major band is reported separately from a missing pair so the
                        // diagnostics tell the two causes apart.
                        if (majEnt != null && IsFarSideBand(majEnt))
                            diags.Add($"Skipped far-side major band for {role}: {majEnt.handle} ({majEnt.role})");
                        else
                            diags.Add($"No approach pair for {role} family={band.family} majTag={mt} " +
                                      $"(maj={majEnt?.handle ?? "null"}, min={minEnt?.handle ?? "null"})");
                    }

                    if (!drawn)
                    {
                        // The continue skips the fallback and counts the try as skipped, keeping
                        // the counter total at two per band.
                        if (!allowFallback && !forceGeom)
                        {
                            diags.Add($"Skipped geometric fallback for {role} (allowGeometricReturnFallback=false)");
                            skipped++;
                            continue;
                        }
                        diags.Add($"Geometric fallback for {role} — approach fillet unavailable; prefer fixing approach handles rather than relying on this path.");
                        // DrawCornerTrim reports success only by adding to results, so a grown
                        // count is what marks a geometric return.
                        var preTotal = results.Count;
                        // The fallback uses band.layer, resolved without a source entity, while
                        // the fillet path resolves the layer from the picked major entity.
                        DrawCornerTrim(tr, db, major, minor,
                            mt == "major_neg" ? ranges.majNeg1 : ranges.majPos0,
                            band.offSigned, ranges.minTip, minorOff,
                            band.R, band.layer, role, jx.Junction,
                            mt, "minor", results, diags, approaches);
                        if (results.Count > preTotal)
                            geometric++;
                        else
                            skipped++;
                    }
                }
            }

            // The approach list, including any found from the scene, is stored in raw so later
            // readers of this request object get the same handles.
            raw["_approachEntities"] = JArray.FromObject(approaches);

            var detail = plan.ToPublic();
            // In appliedLayers, Find returns a default tuple with a null layer for any family
            // absent from bandSpecs, so a missing band shows as null.
            return OkStep(
                "draw_curb_returns",
                new[] { "draw_approach_bands", "layerMap" },
                RoleNames(results),
                new
                {
                    returnEntities = results,
                    approachBands = approaches,
                    detail,
                    returnMode = forceGeom ? "geometric_forced" : "fillet_approach_handles",
                    stats = new { filleted, geometric, skippedNoPair = skipped },
                    diagnostics = diags,
                    appliedLayers = new
                    {
                        ep = bandSpecs.Find(b => b.family == "ep").layer,
                        curbFace = bandSpecs.Find(b => b.family == "curbFace" || b.family == "face").layer,
                        curbBack = bandSpecs.Find(b => b.family == "back").layer,
                        swOuter = bandSpecs.Find(b => b.family == "swOuter").layer,
                        curbReturnExplicitOverride = HasExplicitLayerOverride(layers, "curbReturn")
                            ? layers["curbReturn"]
                            : null,
                        curbReturnBackExplicitOverride = HasExplicitLayerOverride(layers, "curbReturnBack")
                            ? layers["curbReturnBack"]
                            : null,
                    },
                    nextStep = "draw_closures",
                    note = filleted > 0
                        ? $"Filleted {filleted} return(s) on approach handles (layers inherit source band unless curbReturn* override); geometric fallback {geometric}."
                        : geometric > 0
                            ? $"No approach fillets succeeded — used geometric fallback for {geometric} return(s)."
                            : "No curb returns drawn — provide approach band handles from draw_approach_bands.",
                });
        }

        /// <summary>
        /// Draws nothing and returns a skipped step with an empty entity list that points on to
        /// draw_stop_bar.
        /// </summary>
        private static string DrawClosures(
            Transaction tr, Database db, JObject raw, Dictionary<string, string> layers)
        {
            // Far-side approach bands are already continuous arcs/quarter-circle returns.
            // Inserting straight near-centreline chords here would duplicate the return
            // mouth. The step stays as a no-op that adds no geometry.
            return OkStep(
                "draw_closures",
                new[] { "draw_approach_bands", "resolve_junction", "layerMap" },
                new string[] { },
                new
                {
                    entities = new List<object>(),
                    skipped = true,
                    note = "Far-side bands already continuous; no closure chords.",
                    nextStep = "draw_stop_bar",
                });
        }

        /// <summary>
        /// Draws one stop bar across the minor leg at a setback from its tip station, or returns a
        /// skipped step when stop lines are disabled.
        /// </summary>
        private static string DrawStopBar(Transaction tr, Database db, JObject raw, Dictionary<string, string> layers)
        {
            if (!TryGetAlignments(tr, db, raw, out var major, out var minor, out _, out _, out var err))
                return Fail(err);
            if (!ResolveContext(raw, major, minor, out var jx, out err))
                return Fail(err);
            var d = LoadMarkingDetail(raw);
            // A disabled stop line still returns success, so the sequence can continue to
            // draw_crosswalks.
            if (!d.StopEnabled)
            {
                return OkStep("draw_stop_bar", new[] { "draw_curb_returns", "layerMap" },
                    new string[] { }, new
                    {
                        entities = new List<object>(),
                        skipped = true,
                        note = "Stop bar disabled via markings.stopLine.enabled",
                        nextStep = "draw_crosswalks",
                    });
            }

            // Defaults apply when the request omits a value: lane width 3.5, one lane each side,
            // return radius 6, approach length 30.
            var laneW = raw["laneWidthM"]?.Value<double>() ?? 3.5;
            var lanesEach = raw["lanesEachSide"]?.Value<int>() ?? 1;
            var fullW = laneW * lanesEach;
            var r = raw["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            var L = raw["approachLengthM"]?.Value<double>() ?? 30.0;
            // With the defaults the cut length is 6 + 3.5 * 1 + 1 = 10.5, adding the radius, the
            // full carriageway half-width and 1 more.
            var cutLen = r + fullW + 1.0;
            var ranges = BuildRanges(major, minor, jx, cutLen, L);
            EnsureMappedLayers(tr, db, layers);

            var stopLayer = ResolveMarkLayer(layers, d.StopLayerKey, "stopBar");
            // The setback is added when MinorTowardStart is true and subtracted otherwise: with
            // minTip=100 and a setback of 1.2 the bar sits at 101.2 or 98.8.
            var stopSta = jx.MinorTowardStart
                ? ranges.minTip + d.StopSetbackFromTpM
                : ranges.minTip - d.StopSetbackFromTpM;
            // Clamping keeps the station within the minor alignment's range, so a large setback on
            // a short leg stops at its start or end station.
            stopSta = Clamp(stopSta, minor.StartingStation, minor.EndingStation);

            var results = new List<object>();
            // The bar spans offsets -fullW to +fullW across the minor leg; with two 3.5 lanes each
            // side that is -7 to +7, at the stop width.
            var stopHandle = AppendWideBar(
                tr, db,
                minor, stopSta,
                -fullW, fullW,
                d.StopWidthM,
                stopLayer);
            results.Add(new { role = "stop_bar_minor", leg = "stop_bar_minor", handle = stopHandle, layer = stopLayer, sta = stopSta, widthM = d.StopWidthM });
            return OkStep(
                "draw_stop_bar",
                new[] { "draw_curb_returns", "layerMap", "markings" },
                new[] { "stop_bar_minor" },
                new
                {
                    stopEntities = results,
                    markings = d.ToPublic(),
                    nextStep = "draw_crosswalks",
                });
        }

        /// <summary>
        /// Resolves the crossing list from markings, ped ramp detail and geometry, then draws each
        /// enabled crossing on its leg, or returns a skipped step when crosswalks are disabled.
        /// </summary>
        private static string DrawCrosswalks(Transaction tr, Database db, JObject raw, Dictionary<string, string> layers)
        {
            if (!TryGetAlignments(tr, db, raw, out var major, out var minor, out _, out _, out var err))
                return Fail(err);
            if (!ResolveContext(raw, major, minor, out var jx, out err))
                return Fail(err);
            var d = LoadMarkingDetail(raw);
            var ped = LoadPedRampDetail(raw, layers);
            // As with the stop bar, a disabled crosswalk returns success and points on to
            // draw_ped_ramps.
            if (!d.CrosswalkEnabled)
            {
                return OkStep("draw_crosswalks", new[] { "draw_stop_bar", "layerMap" },
                    new string[] { }, new
                    {
                        entities = new List<object>(),
                        skipped = true,
                        note = "Crosswalks disabled via markings.crosswalk.enabled",
                        nextStep = "draw_ped_ramps",
                    });
            }

            // The same defaults as the stop bar are read here; r and L feed crossing placement in
            // ResolveCrossings and are not used to build ranges.
            var laneW = raw["laneWidthM"]?.Value<double>() ?? 3.5;
            var lanesEach = raw["lanesEachSide"]?.Value<int>() ?? 1;
            var fullW = laneW * lanesEach;
            var r = raw["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            var L = raw["approachLengthM"]?.Value<double>() ?? 30.0;
            EnsureMappedLayers(tr, db, layers);

            var xwLayer = ResolveMarkLayer(layers, d.CrosswalkLayerKey, "crosswalk");
            var results = new List<object>();
            // The default major edge inset, minor edge inset and setback come back as out values
            // and are reported under crossingDefaults.
            var crossings = ResolveCrossings(raw, major, minor, jx, d, ped, fullW, r, L,
                out var defMajEdge, out var defMinorEdge, out var defStop);

            foreach (var c in crossings)
            {
                // Disabled crossings are skipped but still appear in resolvedCrossings in the
                // result.
                if (!c.Enabled) continue;
                // Only a leg of "minor", in any case, selects the minor alignment; any other
                // value, including null, draws on the major alignment.
                var leg = string.Equals(c.Leg, "minor", StringComparison.OrdinalIgnoreCase) ? minor : major;
                // Each crossing's own width is set on dd before drawing, so DrawCw draws that
                // crossing at its own width.
                var dd = d;
                dd.CrossingWidthM = c.CrossingWidthM;
                // DrawCw adds its entities to results, which become crosswalkEntities and supply
                // the role names for the step.
                DrawCw(tr, db, leg, c.ZebraCentreSta, dd, fullW, xwLayer, c.Id, results);
            }

            return OkStep(
                "draw_crosswalks",
                new[] { "draw_stop_bar", "layerMap", "markings", "crossings" },
                RoleNames(results),
                new
                {
                    crosswalkEntities = results,
                    markings = d.ToPublic(),
                    resolvedCrossings = crossings.Select(c => c.ToPublic()).ToArray(),
                    crossingsResolved = true,
                    crossingDefaults = new
                    {
                        majorEdgeInsetM = defMajEdge,
                        minorEdgeInsetM = defMinorEdge,
                        setbackM = defStop,
                    },
                    nextStep = "draw_ped_ramps",
                });
        }
    }
}
