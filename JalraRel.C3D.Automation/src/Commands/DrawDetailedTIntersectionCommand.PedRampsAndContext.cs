/*
 * Draws the parts of a T intersection between a major and a minor alignment inside the caller's
 * transaction, and reports each step as a JSON string. ExecuteAll resolves the junction once and
 * writes its point, stations and orientation flags back into the raw parameter object under
 * underscore keys. It then runs six drawing steps in a fixed order, collects every step's
 * entities, and stops at the first result whose success flag is false. ResolveContext reuses the
 * stored junction values when all are present and otherwise solves the junction from the
 * alignments. The remaining helpers derive cross-section offsets, band definitions, clamped
 * station ranges around the junction and the fillet tangent stations used by the curb returns.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Produces the ramp step's JSON. It gates on the request keys, resolves the alignments,
        /// junction context and crossings, and then places one ramp per resolved anchor. The step
        /// name it reports is "draw_curb_ramps", even though ExecuteAll times it under
        /// "draw_ped_ramps".
        /// </summary>
        private static string DrawPedRamps(Transaction tr, Database db, JObject raw, Dictionary<string, string> layers)
        {
            var ramp = LoadPedRampDetail(raw, layers);
            // Decline curb/ped-ramp geometry unless the caller asked via pedRamps, curbRamps,
            // rampDetail, sidewalkRamps or drawPedRamps:true.
            bool pedRampRequestedExplicit = raw["pedRamps"] != null || raw["curbRamps"] != null
                || raw["rampDetail"] != null || raw["sidewalkRamps"] != null
                || (raw["drawPedRamps"]?.Value<bool>() ?? false);
            // A missing request is not an error. It returns success with an empty entity list, so
            // ExecuteAll carries on to its end.
            if (!pedRampRequestedExplicit)
            {
                return OkStep("draw_curb_ramps",
                    new[] { "draw_curb_returns", "layerMap" },
                    Array.Empty<string>(),
                    new
                    {
                        entities = new List<object>(),
                        index = true,
                        message = "Curb/ped ramps skipped (pass pedRamps.enabled:true, curbRamps, or drawPedRamps:true).",
                        nextTool = "verify_layout"
                    });
            }

            // Reached only when one of the request keys is present. This means a pedRamps object
            // with enabled=false lands here rather than in the check above.
            if (!ramp.Enabled)
            {
                return OkStep("draw_curb_ramps",
                    new[] { "draw_curb_returns", "layerMap" },
                    Array.Empty<string>(),
                    new
                    {
                        entities = new List<object>(),
                        index = true,
                        message = "Curb/ped ramps disabled via pedRamps.enabled=false.",
                        nextTool = "verify_layout"
                    });
            }

            Alignment major, minor;
            string err;
            string majName, minName;
            // Failure returns before any layer is created or any prior geometry is erased.
            if (!TryGetAlignments(tr, db, raw, out major, out minor, out majName, out minName, out err))
                return Fail(err);

            JxCtx ctx;
            if (!ResolveContext(raw, major, minor, out ctx, out err)) return Fail(err);
            double laneWidth = raw["laneWidthM"]?.Value<double>() ?? 3.5;
            int lanes = raw["lanesEachSide"]?.Value<int>() ?? 1;
            // Half road width from the centerline to the edge of pavement. With the defaults 3.5 m
            // × 1 lane it is 3.5 m, and with two lanes it is 7.0 m. This method does not read
            // epOffsetM.
            double halfRoad = laneWidth * lanes;
            double peakR = raw["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approach = raw["approachLengthM"]?.Value<double>() ?? 30.0;

            // Every layer a ramp may use is created before drawing. Outline, landing and flare
            // layers take color 3, and the detectable-warning layer takes its configured color.
            EnsureMappedLayers(tr, db, layers);
            EnsureLayerName(tr, db, ramp.LayerOutline, 3);
            EnsureLayerName(tr, db, ramp.LayerLanding, 3);
            EnsureLayerName(tr, db, ramp.LayerFlares, 3);
            EnsureLayerName(tr, db, ramp.LayerDw, ramp.DwColorIndex);

            var mark = LoadMarkingDetail(raw);
            // The crossing list comes back as the return value. The landing width, landing depth
            // and stop setback come back as out values, which anchor resolution needs for every
            // placement.
            var resolved = ResolveCrossings(raw, major, minor, ctx, mark, ramp, halfRoad, peakR, approach,
                out double ladWidthM, out double ladDepthM, out double stopSetbackM);
            // Lookup is case-insensitive. Two crossings whose Ids differ only by case make
            // ToDictionary throw, so their Ids must be unique ignoring case.
            var crossingById = resolved.ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);

            double nearSideSign = ResolveNearSideSign(major, minor, ctx, halfRoad);
            // Ramp pads sit outward from the curb face. For example, halfRoad 3.5 plus an offset
            // of 0.5 puts them 4.0 m from the major centerline.
            double padOffset = halfRoad + ramp.OffsetFromCurbFaceM;
            // The skew runs opposite to the near side, so flipping which side counts as near also
            // flips the skew.
            double skewSign = -nearSideSign;

            var entities = new List<object>();
            // The counts of erased and restored items are reported in the result as
            // erasedPriorGeometry and restoredPriorCurbSplits.
            int erased = ErasePriorPedRampHandles(tr, db, raw);
            int restoredSplits = TryRestorePriorCurbSplits(tr, db, raw);
            string curbFaceLayer = ResolveCurbFaceLayer(layers);

            string[] curbLayersMajn = BuildCurbSearchLayers(layers);

            // Explicit placements take precedence. A null or empty array falls back to the corners
            // list below.
            if (ramp.Placements != null && ramp.Placements.Length > 0)
            {
                foreach (var placement in ramp.Placements)
                {
                    // When an anchor cannot be resolved, only this placement is skipped and
                    // nothing is reported. The entity list can therefore hold fewer ramps than
                    // there are placements.
                    if (!TryResolveCoupledRampAnchor(
                            major, minor, ctx, ladWidthM, ladDepthM, stopSetbackM, nearSideSign, skewSign,
                            padOffset, placement, ramp, crossingById,
                            out var a27Major, out var a27Sta, out var a27Side,
                            out var p27, out var a27Inward, out var resolvedCrossId,
                            out var crossingDef))
                        continue;

                    PlacePedRamp(tr, db, a27Major, a27Sta, a27Side, p27, a27Inward, ramp, placement,
                        resolvedCrossId, entities, curbLayersMajn, curbFaceLayer, crossingDef);
                }
            }
            else
            {
                // Legacy single neg/pos corner path (pedRamps.corners array).
                foreach (var corner in ramp.Corners)
                {
                    // Classifies the corner by its name. "neg" anywhere or a trailing "_0" means
                    // negative. A name with neither "neg" nor "pos" also counts as negative. For
                    // example, "ne" and "pos_0" are negative, while "corner_pos" is positive.
                    bool isNeg = corner.IndexOf("neg", StringComparison.OrdinalIgnoreCase) >= 0
                        || corner.EndsWith("_0", StringComparison.OrdinalIgnoreCase);
                    if (!isNeg && corner.IndexOf("pos", StringComparison.OrdinalIgnoreCase) < 0)
                        isNeg = true;
                    // Builds a placement on the near side of the major face that serves the major
                    // crosswalk of the same sign. The Id is fixed per sign, so two negative
                    // corners share one Id.
                    var placement = new PedRampPlacement
                    {
                        Id = isNeg ? "legacy_near_neg" : "legacy_near_pos",
                        Corner = corner,
                        Face = "major",
                        Side = "near",
                        ServeCrosswalk = isNeg ? "crosswalk_major_neg" : "crosswalk_major_pos",
                        Orientation = ramp.Orientation,
                        IntoRoad = "toward_major_cl",
                        AnchorMode = ramp.AnchorMode,
                        RampAtCurb = ramp.RampAtCurb,
                    };
                    if (!TryResolveCoupledRampAnchor(
                            major, minor, ctx, ladWidthM, ladDepthM, stopSetbackM, nearSideSign, skewSign,
                            padOffset, placement, ramp, crossingById,
                            out var a27Major, out var a27Sta, out var a27Side,
                            out var p27, out var a27Inward, out var resolvedCrossId,
                            out var crossingDef))
                        continue;

                    PlacePedRamp(tr, db, a27Major, a27Sta, a27Side, p27, a27Inward, ramp, placement,
                        resolvedCrossId, entities, curbLayersMajn, curbFaceLayer, crossingDef);
                }
            }

            // rampCount counts explicit placements only, so it reads 0 on the corners path even
            // when ramps were drawn.
            return OkStep("draw_curb_ramps",
                new[] { "draw_curb_returns", "layerMap", "pedRamps", "curbRamps", "crossings" },
                RoleNames(entities),
                new
                {
                    entities,
                    pedRamps = ramp.ToPublic(),
                    method = ramp.Method,
                    rampType = ramp.RampType,
                    crossings = resolved.Select(c => (object)c.ToPublic()).ToArray(),
                    platform27Only = true,
                    geometryMode = ramp.GeometryMode,
                    curbEdgeMode = ramp.CurbEdgeMode,
                    erasedPriorGeometry = erased,
                    restoredPriorCurbSplits = restoredSplits,
                    rampCount = ramp.Placements?.Length ?? 0,
                    resolvedCounts = new { ladWidthM, ladDepthM, stopSetbackM },
                    references = "FHWA SIIG Ch.3 §3.5.2–3.5.3 / PROWAG R304",
                    nextTool = "verify_layout (viewport capture + Claude checklist)"
                });
        }

        /// <summary>
        /// Runs the whole layout in one call on the same transaction. The raw object is changed in
        /// place, so the caller sees the added underscore keys afterwards.
        /// </summary>
        private static string ExecuteAll(Transaction tr, Database db, JObject raw,
            Dictionary<string, string> layers)
        {
            var swAll = System.Diagnostics.Stopwatch.StartNew();

            // Always resolve the junction fresh first
            var junctionJson = ResolveJunction(tr, db, raw);
            // The junction result is parsed as JSON. A result whose success flag is missing or
            // false is returned unchanged, and nothing is drawn.
            var jObj = JObject.Parse(junctionJson);
            if (!(jObj["success"]?.Value<bool>() ?? false)) return junctionJson;

            // These keys let ResolveContext in every later step take its fast path instead of
            // solving the junction again.
            raw["junctionPoint"] = jObj["junction"];
            raw["_majSta"] = jObj["majorStation"];
            raw["_minSta"] = jObj["minorStation"];
            raw["_minorTowardStart"] = jObj["minorTowardStart"];
            raw["_minorOnLeft"] = jObj["minorOnLeftOfMajor"];

            var allEntities = new List<object>();
            var stepTimings = new Dictionary<string, long>();
            // The order is fixed. Approach bands run first, so their entities are already on raw
            // under _approachEntities before any later step receives raw.
            foreach (var step in new[] { "draw_approach_bands", "draw_curb_returns", "draw_closures", "draw_stop_bar", "draw_crosswalks", "draw_ped_ramps" })
            {
                var swStep = System.Diagnostics.Stopwatch.StartNew();
                string sub;
                switch (step)
                {
                    case "draw_approach_bands":
                        sub = DrawApproachBands(tr, db, raw, layers);
                        var baObj = JObject.Parse(sub);
                        // The entities are stored only when the step succeeded and its top-level
                        // entities value is an array.
                        if ((baObj["success"]?.Value<bool>() ?? false) && baObj["entities"] is JArray baArr)
                            raw["_approachEntities"] = baArr;
                        break;
                    case "draw_curb_returns":
                        sub = DrawCurbReturns(tr, db, raw, layers); break;
                    case "draw_closures":
                        sub = DrawClosures(tr, db, raw, layers); break;
                    case "draw_stop_bar":
                        sub = DrawStopBar(tr, db, raw, layers); break;
                    case "draw_crosswalks":
                        sub = DrawCrosswalks(tr, db, raw, layers); break;
                    // The remaining step name, "draw_ped_ramps", falls through to the default
                    // branch.
                    default:
                        sub = DrawPedRamps(tr, db, raw, layers); break;
                }
                swStep.Stop();
                // The timing is recorded before the success check. On a failure it is dropped,
                // because only that step's JSON is returned.
                stepTimings[step] = swStep.ElapsedMilliseconds;
                var o = JObject.Parse(sub);
                // A failing step's JSON is returned alone. The entities and timings gathered from
                // earlier steps are not part of it.
                if (!(o["success"]?.Value<bool>() ?? false)) return sub; // stop at first failure
                // A step whose top-level JSON has no entities array adds nothing, but the loop
                // still continues.
                if (o["entities"] is not JArray arr) continue;
                foreach (var item in arr) allEntities.Add(item);
            }

            swAll.Stop();
            // inspectedEntities holds the string form of each collected entity, with null and
            // empty strings dropped. createdOrModifiedEntities keeps the raw tokens.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                command = "execute_all",
                usedParameters = new[] { "layerMap", "confirmed_params", "alignmentMajor", "alignmentMinor" },
                inspectedEntities = allEntities.Select(r => r?.ToString()).Where(r => !string.IsNullOrEmpty(r)).ToArray(),
                createdOrModifiedEntities = allEntities,
                junction = jObj["junction"],
                majorStation = jObj["majorStation"],
                minorStation = jObj["minorStation"],
                entityCount = allEntities.Count,
                timings = new { totalMs = swAll.ElapsedMilliseconds, steps = stepTimings },
                message = "All layout components drawn with proper offsets; near-side throat opened; returns trimmed to tangents.",
                nextTool = "c3d.intersection.verify_layout",
            }, Formatting.Indented);
        }

        // Derives the section boundary offsets from the major centerline — EP (edge of
        // pavement), CB (curb back) and SW (sidewalk outer edge) — preferring caller-supplied
        // offsets over the lane/curb/sidewalk widths.
        private static SectionPlan ResolveSectionPlan(JObject raw)
        {
            double laneWidth = raw["laneWidthM"]?.Value<double>() ?? 3.5;
            int lanes = raw["lanesEachSide"]?.Value<int>() ?? 1;
            double curbW = raw["curbFaceWidthM"]?.Value<double>() ?? DefaultCurbFaceWidthM;
            double swW = raw["sidewalkWidthM"]?.Value<double>() ?? DefaultSidewalkWidthM;
            double radius = raw["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approach = raw["approachLengthM"]?.Value<double>() ?? 30.0;

            bool drawCurbFace = raw["drawCurbFace"]?.Value<bool>() ?? true;
            // drawCurbBack defaults to false (thin curb); the curb back is only offset from
            // the edge of pavement when it is drawn.
            bool drawCurbBack = raw["drawCurbBack"]?.Value<bool>() ?? false;
            bool drawSidewalk = raw["drawSidewalk"]?.Value<bool>() ?? true;

            // These flags record which offsets came from the caller, and they are carried in the
            // plan. An explicit offset bypasses the width arithmetic below.
            bool epFromParams = raw["epOffsetM"] != null;
            bool cbFromParams = raw["curbBackOffsetM"] != null;
            bool swFromParams = raw["sidewalkOuterOffsetM"] != null;

            // Example: 3.5 m lanes × 2 gives an EP offset of 7.0 m.
            double epOff = epFromParams
                ? raw["epOffsetM"].Value<double>()
                : (laneWidth * lanes); // lane width × lanes each side

            // CB = ep + curbFaceW when the curb back is drawn, else ep;
            // SW = CB + sidewalkWidthM, or ep + sidewalkWidthM without a curb back.
            double curbBackOff = cbFromParams
                ? raw["curbBackOffsetM"].Value<double>()
                : (drawCurbBack ? epOff + curbW : epOff);
            // With curbFaceWidthM 0.15 and sidewalkWidthM 2.0 on a 7.0 m EP, drawCurbBack true
            // gives CB 7.15 and SW 9.15. With drawCurbBack false, CB is 7.0 and SW is 9.0. If
            // curbBackOffsetM is given while drawCurbBack is false, SW is still measured from the
            // EP.
            double swOuter = swFromParams
                ? raw["sidewalkOuterOffsetM"].Value<double>()
                : (drawCurbBack ? curbBackOff + swW : epOff + swW);

            // Fillet radii shrink with each band's distance from the edge of pavement so the
            // returns stay concentric with the EP return.
            double rBack = Math.Max(0.5, radius - Math.Abs(curbBackOff - epOff));
            // Example with radius 6: CB 0.15 m from the EP gives rBack 5.85, and SW 2.15 m from
            // the EP gives rSw 3.85. A sidewalk 8 m out would give −2, which is floored to 0.5.
            double rSw = Math.Max(0.5, radius - Math.Abs(swOuter - epOff));

            // A caller value is kept as given. The fallback text only describes which defaults
            // shaped the plan.
            string defaultsFrom = raw["defaultsFrom"]?.ToString();
            if (string.IsNullOrWhiteSpace(defaultsFrom))
            {
                defaultsFrom = drawCurbBack
                    ? "schema hydrate: face+back+one swOuter (drawCurbBack:true); curbFaceWidthM default 0.15 m reveal"
                    : "schema hydrate: face+one swOuter (drawCurbBack default false — thin curb; SW = ep+sidewalkWidthM)";
            }

            return new SectionPlan
            {
                EpOff = epOff,
                CurbBackOff = curbBackOff,
                SwOuter = swOuter,
                CurbFaceW = curbW,
                SidewalkW = swW,
                Radius = radius,
                ApproachLen = approach,
                RBack = rBack,
                RSw = rSw,
                DrawCurbFace = drawCurbFace,
                DrawCurbBack = drawCurbBack,
                DrawSidewalk = drawSidewalk,
                DefaultsFrom = defaultsFrom,
                EpOffsetFromParams = epFromParams,
                CurbBackOffsetFromParams = cbFromParams,
                SwOuterOffsetFromParams = swFromParams,
            };
        }

        // Bands for one side: edge of pavement, then the optional curb face and curb back.
        private static BandDef[] BuildRoadBandDefs(double sign, double epOff, double curbBackOff,
            Dictionary<string, string> layers, SectionPlan sec, string sideTag)
        {
            // The sign picks the side of the centerline, −1 or +1. The EP band is always present
            // and reads the "ep" layer key.
            var list = new List<BandDef>
            {
                new($"ep_{sideTag}", sign * epOff, layers["ep"]),
            };
            // The curb face shares the EP offset, not a separate one, and it requires a "curbFace"
            // entry in the layer map.
            if (sec.DrawCurbFace)
                list.Add(new BandDef($"curb_face_{sideTag}", sign * epOff, layers["curbFace"]));
            // The curb back is added only when it is drawn, its layer is mapped to a non-blank
            // name, and it lies more than 0.02 m from the EP. This keeps a near-duplicate line
            // from being drawn on top of the EP.
            if (sec.DrawCurbBack
                && layers.TryGetValue("curbBack", out var cbLayer)
                && !string.IsNullOrWhiteSpace(cbLayer)
                && Math.Abs(curbBackOff - epOff) > 0.02)
            {
                list.Add(new BandDef($"curb_back_{sideTag}", sign * curbBackOff, cbLayer));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same rules as the single-side version, but it emits both sides of the minor road at
        /// once, with left at the negative offset and right at the positive offset.
        /// </summary>
        private static BandDef[] BuildMinorRoadBandDefs(double epOff, double curbBackOff,
            Dictionary<string, string> layers, SectionPlan sec)
        {
            var list = new List<BandDef>
            {
                new("ep_left", -epOff, layers["ep"]),
                new("ep_right", epOff, layers["ep"]),
            };
            if (sec.DrawCurbFace)
            {
                list.Add(new BandDef("curb_face_left", -epOff, layers["curbFace"]));
                list.Add(new BandDef("curb_face_right", epOff, layers["curbFace"]));
            }
            if (sec.DrawCurbBack
                && layers.TryGetValue("curbBack", out var cbLayer)
                && !string.IsNullOrWhiteSpace(cbLayer)
                && Math.Abs(curbBackOff - epOff) > 0.02)
            {
                list.Add(new BandDef("curb_back_left", -curbBackOff, cbLayer));
                list.Add(new BandDef("curb_back_right", curbBackOff, cbLayer));
            }
            return list.ToArray();
        }

        // ──────────────────────── helpers ────────────────────────
        private static bool ResolveContext(JObject raw, Alignment major, Alignment minor,
            out JxCtx ctx, out string err)
        {
            // The out values get defaults first, so every return path leaves them assigned.
            ctx = default; err = null;
            var jxFromRaw = ReadPoint(raw["junctionPoint"]);
            // The fast path needs both stored stations and a readable junction point. A missing
            // side or orientation flag then defaults to false.
            if (raw["_majSta"] != null && raw["_minSta"] != null && jxFromRaw.HasValue)
            {
                ctx = new JxCtx
                {
                    Junction = jxFromRaw.Value,
                    MajSta = raw["_majSta"].Value<double>(),
                    MinSta = raw["_minSta"].Value<double>(),
                    MinorTowardStart = raw["_minorTowardStart"]?.Value<bool>() ?? false,
                    MinorOnLeft = raw["_minorOnLeft"]?.Value<bool>() ?? false,
                };
                return true;
            }
            // Otherwise the junction is solved from the alignments, with any raw junction point,
            // possibly null, passed along.
            if (!TryResolveTJunction(major, minor, jxFromRaw, out var majSta, out var minSta,
                out var jx, out var minorTowardStart, out var minorOnLeft, out var jxErr))
            { err = jxErr; return false; }
            ctx = new JxCtx { Junction = jx, MajSta = majSta, MinSta = minSta,
                MinorTowardStart = minorTowardStart, MinorOnLeft = minorOnLeft };
            return true;
        }

        /// <summary>
        /// Builds the station windows for each approach, clamped to each alignment's station range.
        /// Example on a major running 0–500, with MajSta 100, setback 10 and approach 30: negative
        /// 70–90 and positive 110–130. At MajSta 5, the negative window clamps to 0–0 and becomes
        /// empty.
        /// </summary>
        private static Ranges BuildRanges(Alignment major, Alignment minor,
            JxCtx ctx, double setback, double approachLen)
        {
            double majNeg0 = Clamp(ctx.MajSta - approachLen, major.StartingStation, major.EndingStation);
            double majNeg1 = Clamp(ctx.MajSta - setback, major.StartingStation, major.EndingStation);
            double majPos0 = Clamp(ctx.MajSta + setback, major.StartingStation, major.EndingStation);
            double majPos1 = Clamp(ctx.MajSta + approachLen, major.StartingStation, major.EndingStation);
            double min0, min1, minTip;
            // When MinorTowardStart is true, the minor window runs from MinSta+setback up to
            // MinSta+approach. Otherwise it runs from MinSta−approach up to MinSta−setback. In
            // both cases minTip is the end nearest the junction.
            if (ctx.MinorTowardStart)
            {
                minTip = Clamp(ctx.MinSta + setback, minor.StartingStation, minor.EndingStation);
                min0 = minTip;
                min1 = Clamp(ctx.MinSta + approachLen, minor.StartingStation, minor.EndingStation);
            }
            else
            {
                min0 = Clamp(ctx.MinSta - approachLen, minor.StartingStation, minor.EndingStation);
                minTip = Clamp(ctx.MinSta - setback, minor.StartingStation, minor.EndingStation);
                min1 = minTip;
            }
            return new Ranges { majNeg0 = majNeg0, majNeg1 = majNeg1,
                majPos0 = majPos0, majPos1 = majPos1, min0 = min0, min1 = min1, minTip = minTip };
        }

        /// <summary>
        /// Flattens the context and section offsets into an anonymous object for JSON responses.
        /// </summary>
        private static object CtxObj(JxCtx ctx, double setback, double ep, double cb, double sw, double r)
        {
            return new
            {
                junction = new { x = ctx.Junction.X, y = ctx.Junction.Y },
                majorStation = ctx.MajSta,
                minorStation = ctx.MinSta,
                minorTowardStart = ctx.MinorTowardStart,
                minorOnLeftOfMajor = ctx.MinorOnLeft,
                stopBarSetbackM = setback,
                epOffsetM = ep,
                curbBackOffsetM = cb,
                sidewalkOuterOffsetM = sw,
                curbReturnRadiusM = r,
            };
        }

        /// <summary>
        /// Minor-road offsets for the two fillet corners: each corner takes the minor side
        /// whose offset point lies nearer to it. When both corners prefer the same side, the
        /// corner nearer the negative minor side takes it and the other gets the positive side.
        /// </summary>
        private static void ResolveCornerMinorOffsets(
            Alignment major, Alignment minor,
            double majStaNeg, double majStaPos, double minSta,
            double majNearOff, double minorAbsOff,
            out double minOffForNeg, out double minOffForPos)
        {
            // Only the magnitude is used, and the sign of the input is dropped.
            minorAbsOff = Math.Abs(minorAbsOff);
            // A near-zero offset skips the distance tests, since both sides coincide.
            if (minorAbsOff < 1e-6)
            {
                minOffForNeg = -minorAbsOff;
                minOffForPos = minorAbsOff;
                return;
            }

            // Each corner point sits on the major at its own station and at the near offset. It is
            // compared with the two minor-side points at the same minor station.
            var jxNeg = AlignmentPointHelper.GetPoint(major, majStaNeg, majNearOff);
            var jxPos = AlignmentPointHelper.GetPoint(major, majStaPos, majNearOff);
            var patchNeg = JalraRel.C3D.Automation.Geometry.AlignmentPointHelper.GetPoint(minor, minSta, -minorAbsOff);
            var patchPos = JalraRel.C3D.Automation.Geometry.AlignmentPointHelper.GetPoint(minor, minSta, minorAbsOff);
            bool negPrefersNegMinor = jxNeg.DistanceTo(patchNeg) <= jxNeg.DistanceTo(patchPos);
            bool posPrefersNegMinor = jxPos.DistanceTo(patchNeg) <= jxPos.DistanceTo(patchPos);

            // The corners disagree, so each corner keeps the side it prefers.
            if (negPrefersNegMinor != posPrefersNegMinor)
            {
                minOffForNeg = negPrefersNegMinor ? -minorAbsOff : minorAbsOff;
                minOffForPos = posPrefersNegMinor ? -minorAbsOff : minorAbsOff;
                return;
            }

            // Both corners prefer the same side: the one nearer the negative side wins it.
            double negToNegMinor = jxNeg.DistanceTo(patchNeg);
            double posToNegMinor = jxPos.DistanceTo(patchNeg);
            // Example: both corners prefer the negative side. If the negative corner is 4 m from
            // it and the positive corner is 6 m away, the negative corner takes it. At 7 m versus
            // 3 m, the assignment swaps.
            if (negToNegMinor <= posToNegMinor)
            {
                minOffForNeg = -minorAbsOff;
                minOffForPos = minorAbsOff;
                return;
            }

            minOffForNeg = minorAbsOff;
            minOffForPos = -minorAbsOff;
        }

        // Fillet tangent stations for both corners; a tip is kept only when it lies at least
        // minGap from the junction and within the approach range, otherwise the range end is used.
        private static bool TryFilletTipStations(Alignment major, Alignment minor, JxCtx ctx, Ranges ranges,
            double majOffNear, double minOffNeg, double minOffPos, double radius,
            out double tipMajNeg, out double tipMajPos, out double tipMin, out string note)
        {
            // The out values start at the range ends, so a false return still leaves usable
            // stations.
            tipMajNeg = ranges.majNeg1;
            tipMajPos = ranges.majPos0;
            tipMin = ranges.minTip;
            note = "";

            bool negOk = TryOneFilletTip(major, minor, ctx.Junction, ranges.majNeg1, majOffNear,
                ranges.minTip, minOffNeg, radius, out double negMajSta, out double negMinSta);
            bool posOk = TryOneFilletTip(major, minor, ctx.Junction, ranges.majPos0, majOffNear,
                ranges.minTip, minOffPos, radius, out double posMajSta, out double posMinSta);
            // Fails only when both corners fail. One good corner is enough to go on.
            if (!negOk && !posOk)
            {
                note = "both corner fillets failed";
                return false;
            }

            // Minimum distance of a tip from the junction. Radius 6 gives max(4.2, 8) = 8, and
            // radius 15 gives 10.5.
            double minGap = Math.Max(radius * 0.7, 8.0);
            // The negative tip is kept only if it is at least minGap before the junction and no
            // more than 1 m beyond majNeg1. With MajSta 100, majNeg1 90 and minGap 8, tips from 89
            // to 92 are kept, and 95 falls back to 90.
            if (negOk && negMajSta <= ctx.MajSta - minGap && negMajSta >= ranges.majNeg1 - 1.0)
                tipMajNeg = negMajSta;
            else
                tipMajNeg = ranges.majNeg1;

            // Mirror test on the positive side. With majPos0 110, tips from 108 to 111 are kept.
            if (posOk && posMajSta >= ctx.MajSta + minGap && posMajSta <= ranges.majPos0 + 1.0)
                tipMajPos = posMajSta;
            else
                tipMajPos = ranges.majPos0;

            // Two successful corners share one minor tip at the midpoint of their minor stations.
            if (negOk && posOk)
                tipMin = (negMinSta + posMinSta) * 0.5;
            else if (negOk)
                tipMin = negMinSta;
            else if (posOk)
                tipMin = posMinSta;

            // Pushes the minor tip at least minGap into the minor leg. Example: MinSta 50,
            // MinorTowardStart false and minGap 8 cap the tip at 42.
            if (ctx.MinorTowardStart)
                tipMin = Math.Max(tipMin, ctx.MinSta + minGap);
            else
                tipMin = Math.Min(tipMin, ctx.MinSta - minGap);

            // The final clamp keeps all three tips on their alignments, which may pull a tip back
            // inside minGap near an alignment end.
            tipMajNeg = Clamp(tipMajNeg, major.StartingStation, major.EndingStation);
            tipMajPos = Clamp(tipMajPos, major.StartingStation, major.EndingStation);
            tipMin = Clamp(tipMin, minor.StartingStation, minor.EndingStation);
            note = $"tips majNeg={tipMajNeg:F2} majPos={tipMajPos:F2} min={tipMin:F2} minGap={minGap:F1}";
            return true;
        }

        /// <summary>
        /// Returns the stations where one offset fillet touches the major and the minor. On failure
        /// the out values keep the input stations.
        /// </summary>
        private static bool TryOneFilletTip(Alignment major, Alignment minor, Point3d jx,
            double majSta, double majOff, double minSta, double minOff, double radius,
            out double tipMajSta, out double tipMinSta)
        {
            tipMajSta = majSta;
            tipMinSta = minSta;
            try
            {
                if (!TryBuildOffsetFillet(major, minor, jx, majSta, majOff, minSta, minOff, radius,
                        out Arc arc, out Point2d tipOnMajor, out Point2d tipOnMinor))
                    return false;
                // The arc is disposed right away. Only its tangent points are used.
                arc.Dispose();

                // A tangent point that cannot be projected keeps the input station, and the call
                // still counts as success.
                if (!TryStationOffset(major, new Point3d(tipOnMajor.X, tipOnMajor.Y, 0.0), out tipMajSta, out _))
                    tipMajSta = majSta;
                if (!TryStationOffset(minor, new Point3d(tipOnMinor.X, tipOnMinor.Y, 0.0), out tipMinSta, out _))
                    tipMinSta = minSta;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
