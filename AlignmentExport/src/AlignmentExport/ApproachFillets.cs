/*
 * Draws intersection corner geometry and pavement markings for a major/minor alignment junction,
 * as a chain of step handlers that each return a JSON step result naming the step it depends on
 * and the next task: curb returns, then closures, then stop bar, then crosswalks, then ped ramps.
 * Every drawing handler first resolves the two alignments and the junction context from the same
 * args object and returns a serialized error if either fails. Curb returns are tried as fillets
 * between existing approach band entities, and an arc is kept only when it lands on the near-side
 * mouth. Otherwise a geometric tangent fillet is drawn, unless the args turn that path off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json.Linq;
using ProfileTools;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        // ── Task-backed handlers: curb returns / stop bar / crosswalks ──
        private static string DrawCurbReturns(Transaction tr, Database db, Newtonsoft.Json.Linq.JObject args, Dictionary<string, string> layerMap)
        {
            // Both alignments and the junction must resolve before any layer is written or entity
            // drawn, so a failed lookup leaves the drawing untouched.
            Alignment major, minor;
            string error;
            if (!ResolveAlignments(tr, db, args, out major, out minor, out _, out _, out error))
                return SerializeDetailedStep(error);

            if (!ReadJunctionContext(args, major, minor, out ApproachContext junction, out error)) return SerializeDetailedStep(error);

            CurbParams curb = ReadCurbSettings(args);
            // Each return family gets its own offset from the alignment (face/ep, back, sidewalk
            // outer) and its own minimum radius, all taken from the curb params.
            double epOffset = curb.EpOffset, curbBackOffset = curb.LaneWidth, sidewalkOffset = curb.CurbFaceOffset, faceRadius = curb.CurbFaceSize, bandLength = curb.CurbBackSize;

            // The clearance used for the station band grows with the face radius but never drops
            // below 10, e.g. faceRadius 6 gives 10 and faceRadius 12 gives 14.
            double clearance = Math.Max(faceRadius + 2.0, 10.0);
            ApproachBand band = ComputeStationBounds(major, minor, junction, clearance, bandLength);

            WriteLayers(tr, db, layerMap);

            List<object> drawn = new List<object>();
            List<string> warnings = new List<string>();
            // nearSign is the sign that every major-side offset below is multiplied by, so all
            // returns are built on the side where the minor branch leaves the major.
            double nearSign = GetSideSign(major, minor, junction, epOffset);
            double backRadius = curb.SidewalkWidth;
            double sidewalkRadius = curb.SidewalkOuterWidth;

            warnings.Add($"nearSideSign={nearSign:+0;-0} (MinorOnLeft={junction.IsCurved}, verified vs stem mid)");
            // Approach entities passed in args are used first, and they are built from the
            // alignments only when none were supplied.
            List<ApproachEntity> entities = ParseApproachEntities(args);
            if (entities.Count == 0)
                entities = BuildApproachEntities(args, major, minor, junction);

            // Gives the minor-side offsets that pair with the signed ep offset on the major, one
            // for the neg corner (band.Top) and one for the pos corner (band.Right).
            ComputeFilletOffsets(major, minor, band.Top, band.Right, band.Depth, nearSign * epOffset, epOffset, out double epNeg, out double epPos);

            // Defaults: the geometric fallback is allowed and fillets are tried first, unless the
            // args say otherwise.
            bool allowFallback = args["allowGeometricReturnFallback"]?.Value<bool>() ?? true;
            bool forceGeometric = args["forceGeometricReturns"]?.Value<bool>() ?? false;
            warnings.Add($"sectionPlan face={curb.HasCurbFace} back={curb.HasCurbBack} sw={curb.HasSidewalkOuter} " +
                   $"ep={epOffset:F3} cb={curbBackOffset:F3} swOuter={sidewalkOffset:F3} ({curb.Label})");
            warnings.Add("approachHandles=" + entities.Count + "; mode=" + (forceGeometric ? "geometric-forced" : "fillet-first"));
            warnings.Add($"returnRadii face={faceRadius:F3} back={backRadius:F3} swOuter={sidewalkRadius:F3} (from params offsets, not magic)");
            warnings.Add(HasLayer(layerMap, "curbReturn")
                ? "curbReturn override=" + layerMap["curbReturn"] + " (explicit)"
                : "return layers inherit source band (ep/curbFace/curbBack/sidewalk) — no curbReturn override");

            // One entry per return band: family, result tag, signed offset on the major, minor
            // offsets for the neg and pos corners, fillet radius, and the layer used by the
            // geometric fallback.
            List<(string fam, string tag, double src, double ex, double ey, double minR, string reqLayer)> returnBands =
                new List<(string, string, double, double, double, double, string)>();
            bool hasEdge = entities.Any(IsEdgePoint);
            bool hasFace = entities.Any(entity => string.Equals(entity.Role, "ep_return", StringComparison.OrdinalIgnoreCase));
            bool hasBack = entities.Any(entity => string.Equals(entity.Role, "curb_return_face", StringComparison.OrdinalIgnoreCase));
            bool hasSidewalk = entities.Any(entity => string.Equals(entity.Role, "sidewalk_return", StringComparison.OrdinalIgnoreCase));
            // The ep band is added when any edge-point entity exists, or when there are no
            // entities at all, so an empty set still gets an ep fallback return.
            if (hasEdge || entities.Count == 0)
                returnBands.Add(("ep", "ep_return", nearSign * epOffset, epNeg, epPos, faceRadius, ResolveLabel(layerMap, "ep", (ApproachEntity)null)));
            if (curb.HasCurbFace || hasFace)
                returnBands.Add(("curbFace", "curb_return_face", nearSign * epOffset, epNeg, epPos, faceRadius, ResolveLabel(layerMap, "curbFace", (ApproachEntity)null)));
            // The back band is skipped when its offset lies within 0.02 of the ep offset, since it
            // would duplicate the ep return; when kept, it gets its own offset pair from
            // ComputeFilletOffsets.
            if ((curb.HasCurbBack || hasBack) && Math.Abs(curbBackOffset - epOffset) > 0.02)
            {
                ComputeFilletOffsets(major, minor, band.Top, band.Right, band.Depth, nearSign * curbBackOffset, curbBackOffset, out double backNeg, out double backPos);
                returnBands.Add(("back", "curb_return_back", nearSign * curbBackOffset, backNeg, backPos, backRadius, ResolveLabel(layerMap, "back", (ApproachEntity)null)));
            }
            // Sidewalk-outer returns use their own offset and the SidewalkOuterWidth radius, so
            // they are concentric with but wider than the face return.
            if (curb.HasSidewalkOuter || hasSidewalk)
            {
                ComputeFilletOffsets(major, minor, band.Top, band.Right, band.Depth, nearSign * sidewalkOffset, sidewalkOffset, out double sidewalkNeg, out double sidewalkPos);
                returnBands.Add(("swOuter", "sidewalk_return", nearSign * sidewalkOffset, sidewalkNeg, sidewalkPos, sidewalkRadius, ResolveLabel(layerMap, "swOuter", (ApproachEntity)null)));
            }
            warnings.Add("returnBandSet=" + string.Join("+", returnBands.Select(rb => rb.tag)));
            warnings.Add($"nearSign={nearSign:F0} minorOnLeft={junction.IsCurved} — fillet NEAR mouth only; never major_far");
            int filleted = 0;
            int fallbackDrawn = 0;
            int skipped = 0;
            // Each band is tried at two corners, neg and pos, so up to four bands give up to eight
            // returns, and every attempt ends as filleted, fallback or skipped.
            foreach (var ret in returnBands)
            {
                (string side, string majTag, double dst)[] sides = new (string, string, double)[]
                {
                    ("neg", "major_neg", ret.ex),
                    ("pos", "major_pos", ret.ey)
                };
                foreach (var (side, majTag, dst) in sides)
                {
                    string name = ret.tag + "_" + side;
                    // The neg corner is placed at band.Top and the pos corner at band.Right, which
                    // matches the epNeg/epPos pairing above.
                    double sideStation = side == "neg" ? band.Top : band.Right;
                    // The major entity is looked up by side tag, family and signed offset, and the
                    // minor one by family and the corner-specific minor offset.
                    ApproachEntity majorEntity = FindNearestApproach(entities, majTag, ret.fam, ret.src);
                    ApproachEntity minorEntity = FindNearestApproach(entities, "minor", ret.fam, dst);
                    Point3d hint = junction.Origin;
                    // A tangent-line intersection is used as the fillet pick hint only if it also
                    // lies on the approach side for this offset. If not, the junction origin is
                    // used and the result is checked more loosely below.
                    bool hasHint = TryIntersectTangents(major, minor, junction.Origin, sideStation, ret.src, band.Depth, dst, out Point3d tangentPoint) &&
                              IsOnApproachSide(major, tangentPoint, nearSign, ret.src);
                    if (hasHint)
                        hint = tangentPoint;
                    else
                        warnings.Add($"No validated near-corner hint for {name} — will rely on geometric fallback if fillet lands far");
                    bool done = false;

                    // A fillet is tried only when fillets are not forced off, both entities were
                    // found, and the major entity is not a far-side band.
                    if (!forceGeometric && majorEntity != null && minorEntity != null && !IsFarEntity(majorEntity))
                    {
                        Point3d mouth = CurbReturns.Reflect(hasHint ? tangentPoint : junction.Origin, junction.Origin);
                        string label = ResolveLabel(layerMap, ret.fam, majorEntity);
                        // Radius is the band's minimum radius, and the arc goes to the family's
                        // resolved layer, so returns inherit the source band's layer unless the
                        // layer map overrides it.
                        FilletCommands.FilletResult fillet = FilletCommands.ComputeFillet(tr, db, majorEntity.Handle, minorEntity.Handle, ret.minR, hint, true, label, false,
                            junction.Origin, mouth);

                        if (fillet.Succeeded)
                        {
                            // The arc centre must be at least as far from the junction origin as
                            // the corner vertex, within a 0.05 tolerance, e.g. centre at 9.97 and
                            // corner at 10.0 still passes. This keeps the arc bowing out toward
                            // the mouth and not toward the intersection point.
                            bool centerOutside = fillet.ArcCenter.DistanceTo(junction.Origin) + 0.05 >= fillet.CornerPoint.DistanceTo(junction.Origin);
                            bool nearSide = centerOutside && IsOnBranchSide(major, minor, junction, fillet.ArcCenter, nearSign) && IsOnApproachSide(major, fillet.CornerPoint, nearSign, ret.src);
                            // Even a near-side arc is rejected when its corner lies farther from
                            // the validated hint than max(3·radius, 12), e.g. radius 3 allows 12
                            // and radius 6 allows 18.
                            if (!nearSide || (hasHint && fillet.CornerPoint.DistanceTo(tangentPoint) > Math.Max(ret.minR * 3.0, 12.0)))
                            {
                                // The rejected arc is erased within the same transaction, so only
                                // accepted returns remain, and the corner then falls through to
                                // the geometric fallback.
                                TryEraseByHandle(tr, db, fillet.ArcHandle);
                                warnings.Add($"Rejected far-side/orphan/reverse return {name} ({majorEntity.Handle}×{minorEntity.Handle}): vertex/center not on near-side outer mouth (or center toward IP).");
                            }
                            else
                            {
                                drawn.Add(new
                                {
                                    name,
                                    handle = fillet.ArcHandle,
                                    layer = fillet.ArcLayer,
                                    radius = fillet.Radius,
                                    source = "approach_handles",
                                    majorHandle = majorEntity.Handle,
                                    minorHandle = minorEntity.Handle,
                                    family = ret.fam,
                                    side,
                                    filleted = true,
                                    majorRef = $"{majTag}:{ret.fam}:off={ret.src:F3}",
                                    minorRef = $"minor:{ret.fam}:off={dst:F3}",
                                    tangentA = new { x = fillet.TangentA.X, y = fillet.TangentA.Y },
                                    tangentB = new { x = fillet.TangentB.X, y = fillet.TangentB.Y },
                                    center = new { x = fillet.ArcCenter.X, y = fillet.ArcCenter.Y }
                                });

                                // Only ep and curb-face fillets trim the straight edge pieces past
                                // their tangent points, while back and sidewalk returns leave
                                // their source entities in place.
                                if (ret.fam == "ep" || ret.fam == "curbFace" || ret.fam == "face")
                                {
                                    EraseEdgeEntities(tr, db, entities, majTag, ret.src, fillet.TangentA, junction.Origin, majorEntity.Handle);
                                    EraseEdgeEntities(tr, db, entities, "minor", dst, fillet.TangentB, junction.Origin, minorEntity.Handle);
                                }
                                warnings.Add($"Filleted {name}: {majorEntity.Handle}×{minorEntity.Handle} R={ret.minR:F3} ({ret.fam}) " +
                                        $"layer={fillet.ArcLayer} src={ret.src:F3} dst={dst:F3} near-side OK");
                                filleted++;
                                done = true;
                            }
                        }
                        else
                        {
                            warnings.Add($"Fillet failed {name} ({majorEntity.Handle}×{minorEntity.Handle}): {fillet.Error}");
                        }
                    }
                    else if (!forceGeometric && majorEntity != null && IsFarEntity(majorEntity))
                    {
                        // Far-side major bands are never filleted, but done stays false, so the
                        // corner can still get a geometric return below.
                        warnings.Add($"Skipped far-side major band for {name}: {majorEntity.Handle} ({majorEntity.Role})");
                    }
                    else if (!forceGeometric)
                    {
                        warnings.Add($"No approach pair for {name} family={ret.fam} majTag={majTag} " +
                                $"(maj={majorEntity?.Handle ?? "null"}, min={minorEntity?.Handle ?? "null"})");
                    }

                    if (!done)
                    {
                        // allowFallback only applies to the fillet-first mode, and when geometric
                        // returns are forced the fallback always runs.
                        if (!forceGeometric && !allowFallback)
                        {
                            warnings.Add("Skipped geometric fallback for " + name + " (allowGeometricReturnFallback=false)");
                            skipped++;
                            continue;
                        }
                        warnings.Add("Geometric fallback for " + name + " — approach fillet unavailable; prefer fixing approach handles rather than relying on this path.");
                        int countBefore = drawn.Count;
                        DrawTangentFillet(tr, db, major, minor,
                            side == "neg" ? band.Top : band.Right,
                            ret.src, band.Depth, dst, ret.minR,
                            ret.reqLayer, name, junction.Origin, majTag, "minor",
                            drawn, warnings, entities);
                        // DrawTangentFillet reports success only by appending to drawn, so the
                        // change in count decides whether the corner counts as fallback or
                        // skipped.
                        if (drawn.Count > countBefore)
                            fallbackDrawn++;
                        else
                            skipped++;
                    }
                }
            }

            // Writes the entity list back into args as it stands after any edge trimming, so the
            // same args object carries it onward.
            args["_approachEntities"] = Newtonsoft.Json.Linq.JArray.FromObject(entities);

            // The summary picks the first case that applies: any fillet succeeded, else any
            // fallback drawn, else nothing drawn.
            string summary = filleted > 0
                ? $"Filleted {filleted} return(s) on approach handles (layers inherit source band unless curbReturn* override); geometric fallback {fallbackDrawn}."
                : fallbackDrawn > 0
                    ? $"No approach fillets succeeded — used geometric fallback for {fallbackDrawn} return(s)."
                    : "No curb returns drawn — provide approach band handles from draw_approach_bands.";

            // For a band that was never added, FirstOrDefault returns the default tuple, so that
            // band's layer field comes out null.
            return BuildStepJson(
                "draw_curb_returns",
                new[] { "draw_approach_bands", "layerMap" },
                ExtractRoles(drawn),
                new
                {
                    drawn,
                    approachEntities = entities,
                    sectionPlan = curb.BuildResult(),
                    method = forceGeometric ? "geometric_forced" : "fillet_approach_handles",
                    returnCounts = new { filleted, geometricFallback = fallbackDrawn, skipped },
                    warnings,
                    returnBand = new
                    {
                        ep = returnBands.FirstOrDefault(rb => rb.tag == "ep_return").reqLayer,
                        curbFace = returnBands.FirstOrDefault(rb => rb.tag == "curb_return_face").reqLayer,
                        back = returnBands.FirstOrDefault(rb => rb.tag == "curb_return_back").reqLayer,
                        swOuter = returnBands.FirstOrDefault(rb => rb.tag == "sidewalk_return").reqLayer,
                        explicitCurbReturn = HasLayer(layerMap, "curbReturn") ? layerMap["curbReturn"] : null,
                        explicitCurbReturnBack = HasLayer(layerMap, "curbReturnBack") ? layerMap["curbReturnBack"] : null
                    },
                    nextTask = "draw_closures",
                    summary
                });
        }

        // No far-side closure chords; far-side bands are already continuous.
        private static string DrawClosures(Transaction tr, Database db, Newtonsoft.Json.Linq.JObject args, Dictionary<string, string> layerMap) =>
            BuildStepJson(
                "draw_closures",
                new[] { "draw_approach_bands", "resolve_junction", "layerMap" },
                Array.Empty<string>(),
                new
                {
                    drawn = new List<object>(),
                    skipped = true,
                    reason = "Far-side bands already continuous; no closure chords.",
                    nextTask = "draw_stop_bar"
                });

        /// <summary>
        /// Draws one stop line across the minor alignment at a fixed distance back from the
        /// junction depth station.
        /// </summary>
        private static string DrawStopBar(Transaction tr, Database db, Newtonsoft.Json.Linq.JObject args, Dictionary<string, string> layerMap)
        {
            Alignment major, minor;
            string error;
            if (!ResolveAlignments(tr, db, args, out major, out minor, out _, out _, out error))
                return SerializeDetailedStep(error);

            if (!ReadJunctionContext(args, major, minor, out ApproachContext junction, out error)) return SerializeDetailedStep(error);

            CrosswalkSettings markings = ParseCrosswalkSettings(args);
            // A disabled stop line still returns a valid step result that points to
            // draw_crosswalks, so the chain goes on.
            if (!markings.HasPrimary)
                return BuildStepJson(
                    "draw_stop_bar",
                    new[] { "draw_curb_returns", "layerMap" },
                    Array.Empty<string>(),
                    new
                    {
                        drawn = new List<object>(),
                        skipped = true,
                        reason = "Stop bar disabled via markings.stopLine.enabled",
                        nextTask = "draw_crosswalks"
                    });

            // Defaults are 3.5 m lanes, one lane each side, a 6 m return radius and a 30 m
            // approach, taken from args independently of the curb settings used for returns.
            double laneWidth = args["laneWidthM"]?.Value<double>() ?? 3.5;
            int lanes = args["lanesEachSide"]?.Value<int>() ?? 1;
            double roadWidth = laneWidth * lanes;
            double returnRadius = args["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approachLength = args["approachLengthM"]?.Value<double>() ?? 30.0;
            // With the defaults the clearance is 6 + 3.5·1 + 1 = 10.5.
            double clearance = returnRadius + roadWidth + 1.0;
            ApproachBand band = ComputeStationBounds(major, minor, junction, clearance, approachLength);

            WriteLayers(tr, db, layerMap);
            string layer = LookupOrDefault(layerMap, markings.Tag, "stopBar");
            // The setback is measured from the depth station against the minor's direction, e.g.
            // Depth 100 and Start 2 gives 98, or 102 when the junction is flipped. The result is
            // then clamped into the minor's station range.
            double station = junction.IsFlipped ? band.Depth + markings.Start : band.Depth - markings.Start;
            station = ClampValue(station, minor.StartingStation, minor.EndingStation);

            List<object> drawn = new List<object>();
            // The segment spans the road width on both sides of the minor centreline (−roadWidth
            // to +roadWidth), and markings.End is passed as the line width.
            string handle = DrawAlignmentSegment(tr, db, minor, station, -roadWidth, roadWidth, markings.End, layer);
            drawn.Add(new
            {
                role = "stop_bar_minor",
                handle,
                layer,
                station,
                width = markings.End
            });

            return BuildStepJson(
                "draw_stop_bar",
                new[] { "draw_curb_returns", "layerMap", "markings" },
                new[] { "stop_bar_minor" },
                new
                {
                    drawn,
                    stopLine = markings.ToPayload(),
                    nextTask = "draw_crosswalks"
                });
        }

        /// <summary>
        /// Builds crossing specs from the junction and markings and draws each valid one on either
        /// the minor or the major alignment.
        /// </summary>
        private static string DrawCrosswalks(Transaction tr, Database db, Newtonsoft.Json.Linq.JObject args, Dictionary<string, string> layerMap)
        {
            Alignment major, minor;
            string error;
            if (!ResolveAlignments(tr, db, args, out major, out minor, out _, out _, out error))
                return SerializeDetailedStep(error);

            if (!ReadJunctionContext(args, major, minor, out ApproachContext junction, out error)) return SerializeDetailedStep(error);

            CrosswalkSettings markings = ParseCrosswalkSettings(args);
            // Ramp options are built before the enabled check, but they are only used when
            // crosswalks are enabled.
            RampOptions ramps = BuildRampParameters(args, layerMap);

            // Disabled crosswalks return a skipped result that still points to draw_ped_ramps.
            if (!markings.HasSecondary)
                return BuildStepJson(
                    "draw_crosswalks",
                    new[] { "draw_stop_bar", "layerMap" },
                    Array.Empty<string>(),
                    new
                    {
                        drawn = new List<object>(),
                        skipped = true,
                        reason = "Crosswalks disabled via markings.crosswalk.enabled",
                        nextTask = "draw_ped_ramps"
                    });

            // The same width and length defaults as the stop bar are read here, and they are
            // passed to BuildCrosswalkEntries instead of forming a clearance.
            double laneWidth = args["laneWidthM"]?.Value<double>() ?? 3.5;
            int lanes = args["lanesEachSide"]?.Value<int>() ?? 1;
            double roadWidth = laneWidth * lanes;
            double returnRadius = args["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approachLength = args["approachLengthM"]?.Value<double>() ?? 30.0;
            WriteLayers(tr, db, layerMap);
            string crosswalkLayer = LookupOrDefault(layerMap, markings.Mode, "crosswalk");

            List<object> drawn = new List<object>();
            // Besides the crossings list, this also outputs the approach centre point and station,
            // which are reported in the result.
            List<CrossingSpec> crossings = BuildCrosswalkEntries(
                    args, major, minor, junction, markings, ramps, roadWidth, returnRadius, approachLength,
                    out double centerX,
                    out double centerY,
                    out double centerStation);

            foreach (CrossingSpec crossing in crossings)
            {
                // Invalid crossings are skipped silently and are still listed in the returned
                // crossings array.
                if (!crossing.IsValid) continue;
                // Only a label equal to "minor" (any case) selects the minor alignment, and any
                // other label, including null, draws on the major.
                Alignment target = string.Equals(
                    crossing.Label, "minor", StringComparison.OrdinalIgnoreCase) ? minor : major;
                CrosswalkSettings legSettings = markings;
                // Each leg uses the shared markings with its length replaced by the crossing's Max
                // value.
                legSettings.Length = crossing.Max;
                AddRampLayers(tr, db, target, crossing.Scale, legSettings, roadWidth, crosswalkLayer, crossing.Name, drawn);
            }

            // The roles listed in the result come from whatever AddRampLayers appended to drawn.
            return BuildStepJson(
                "draw_crosswalks",
                new[] { "draw_stop_bar", "layerMap", "markings", "crossings" },
                ExtractRoles(drawn),
                new
                {
                    drawn,
                    stopLine = markings.ToPayload(),
                    crossings = crossings.Select(row => (object)row).ToArray(),
                    peds = true,
                    approachCenter = new { x = centerX, y = centerY, station = centerStation },
                    nextTask = "draw_ped_ramps"
                });
        }
    }
}
