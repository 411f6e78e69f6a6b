/*
 * Builds an intersection layout inside one AutoCAD transaction from a JSON parameter object.
 * ExecuteAllLayout resolves the T-junction once and writes its stations back into that object
 * under underscore-prefixed keys. It then runs six drawing steps in a fixed order, each returning
 * a JSON string, and stops at the first step whose success flag is missing or false.
 * DrawCurbRampLayout is the last step, and ReadJunctionContext lets it reuse the stored junction
 * instead of resolving it again. The other helpers derive curb offsets and station bands, keep
 * fillet tips a minimum gap from the junction, and append offset polylines recorded as role-tagged
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        /// <summary>
        /// Draws curb ramps at each configured corner and returns a step JSON that lists the
        /// created entities, the options record, the crossing rows and the three crossing stations.
        /// Early exits still report success with an empty entity list, so a caller chaining steps
        /// keeps going when ramps are off.
        /// </summary>
        private static string DrawCurbRampLayout(Transaction tr, Database db, JObject p, Dictionary<string, string> layerMap)
        {
            // Options are parsed before the enable checks because UseCurbLine, the second gate,
            // comes from them.
            RampOptions options = BuildRampParameters(p, layerMap);

            // Respect the overall enable / skip flags.
            bool wantsPed = p["pedRamps"] != null || p["curbRamps"] != null || p["rampDetail"] != null || p["sidewalkRamps"] != null;
            // Ramps are skipped only when none of the four ramp keys is present and drawPedRamps
            // is absent or false. Any one of those keys is enough to go on, even if its value is
            // empty.
            if (!wantsPed && (p["drawPedRamps"] == null || !p["drawPedRamps"]!.Value<bool>()))
            {
                return BuildStepJson("draw_curb_ramps", new[] { "draw_curb_returns", "layerMap" }, Array.Empty<string>(),
                    new RampResult<List<object>, bool, string, string>(
                        new List<object>(),
                        true,
                        "Curb/ped ramps skipped (pass pedRamps.enabled:true, curbRamps, or drawPedRamps:true).",
                        "verify_layout"));
            }

            // This second gate runs only once the caller has asked for ramps, so an explicit
            // disable inside the options still wins.
            if (!options.UseCurbLine)
            {
                return BuildStepJson("draw_curb_ramps", new[] { "draw_curb_returns", "layerMap" }, Array.Empty<string>(),
                    new RampResult<List<object>, bool, string, string>(
                        new List<object>(),
                        true,
                        "Curb/ped ramps disabled via pedRamps.enabled=false.",
                        "verify_layout"));
            }

            // Resolve alignments + station frame
            if (!ResolveAlignments(tr, db, p, out Alignment majorAl, out Alignment minorAl, out string majorInfo, out string minorInfo, out string err))
                return SerializeDetailedStep(err);

            // Takes the junction stored by ExecuteAllLayout when present; otherwise resolves it
            // from the two alignments.
            if (!ReadJunctionContext(p, majorAl, minorAl, out ApproachContext junction, out err))
                return SerializeDetailedStep(err);

            // These defaults match the ones in ReadCurbSettings, so both paths agree when the keys
            // are absent. For example, 3.5 m lanes with 1 lane each side give a 3.5 m half-width.
            double laneWidth      = p["laneWidthM"]?.Value<double>()        ?? 3.5;
            int    lanesEachSide  = p["lanesEachSide"]?.Value<int>()        ?? 1;
            double majorRoadHalf  = laneWidth * lanesEachSide;  // centerline -> per side road edge
            double curbR          = p["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approachLength = p["approachLengthM"]?.Value<double>()   ?? 30;

            // ---- Layers ----
            WriteLayers(tr, db, layerMap);
            // Every option layer gets color 3 except the Mode layer, which takes its color from
            // options.Priority. The layers are created before any entity is drawn on them.
            WriteLayer(tr, db, options.Role, 3);
            WriteLayer(tr, db, options.Family, 3);
            WriteLayer(tr, db, options.Tag, 3);
            WriteLayer(tr, db, options.Mode, options.Priority);

            CrosswalkSettings crosswalk = ParseCrosswalkSettings(p);
            // Besides the crossing rows, this produces three crossing stations (crossA/B/C). They
            // are passed to every placement call and echoed in the result as a StationTriple.
            List<CrossingSpec> crossings = BuildCrosswalkEntries(p, majorAl, minorAl, junction, crosswalk, options,
                                                                 majorRoadHalf, curbR, approachLength,
                                                                 out double crossA, out double crossB, out double crossC);
            // Corners look up their linked crossing by name, ignoring case. Two rows whose names
            // differ only in case make ToDictionary throw.
            Dictionary<string, CrossingSpec> crossingsByName = crossings.ToDictionary(
                RampSelectors.RowNameSelector, RampSelectors.RowIdentity, StringComparer.OrdinalIgnoreCase);

            // oppositeSign is the plain negation, so placement can address the far side of the
            // major road.
            double sideSign     = GetSideSign(majorAl, minorAl, junction, majorRoadHalf);
            // Ramps sit at the road half-width plus options.LaneCount from the major centerline;
            // with the defaults and LaneCount 2 that is 3.5 + 2 = 5.5.
            double rampOffset   = majorRoadHalf + options.LaneCount;
            double oppositeSign = -sideSign;

            var entities = new List<object>();
            // Erasing runs after the layers are ensured and before drawing, so re-running the step
            // replaces earlier output. Both counts are reported in the result.
            int erasedByHandle = EraseEntitiesByHandle(tr, db, p);
            int erasedByRole   = EraseCurbEntitiesByRole(tr, db, p);
            string curbFaceLayer = GetCurbFaceLayer(layerMap);
            string[] curbLayers  = GetCurbLayerNames(layerMap);

            // Explicit corner specs take priority; the role list is used only when Corners is null
            // or empty.
            if (options.Corners != null && options.Corners.Length > 0)
            {
                foreach (CornerSpec corner in options.Corners)
                {
                    // A corner whose placement cannot be computed is skipped silently, and the
                    // remaining corners still draw.
                    if (ComputeRampPlacementWithLinks(majorAl, minorAl, junction, crossA, crossB, crossC,
                                                      sideSign, oppositeSign, rampOffset, corner, options, crossingsByName,
                                                      out Alignment rampAl, out double rampSta, out double rampOff,
                                                      out Point3d rampPoint, out Vector3d rampDir, out string rampLabel,
                                                      out CrossingSpec linked))
                    {
                        DrawRampCurbs(tr, db, rampAl, rampSta, rampOff, rampPoint, rampDir, options, corner, rampLabel,
                                      entities, curbLayers, curbFaceLayer, linked);
                    }
                }
            }
            else
            {
                // Legacy role list: one near-side corner per role.
                foreach (string role in options.Roles)
                {
                    // A role counts as negative-side if it contains "neg" or ends in "_0". A role
                    // with neither "neg" nor "pos" also falls to the negative side, so "corner_1"
                    // becomes legacy_near_neg and "near_pos" becomes legacy_near_pos. A role
                    // containing both is negative.
                    bool isNeg = role.IndexOf("neg", StringComparison.OrdinalIgnoreCase) >= 0
                                 || role.EndsWith("_0", StringComparison.OrdinalIgnoreCase);
                    if (!isNeg && role.IndexOf("pos", StringComparison.OrdinalIgnoreCase) < 0)
                        isNeg = true;

                    // Each legacy role becomes a near-side major-face corner serving the crosswalk
                    // on its side, with orientation, anchor and at-curb flags copied from the
                    // global options.
                    var corner = new CornerSpec
                    {
                        Id             = isNeg ? "legacy_near_neg" : "legacy_near_pos",
                        Corner         = role,
                        Face           = "major",
                        Side           = "near",
                        ServeCrosswalk = isNeg ? "crosswalk_major_neg" : "crosswalk_major_pos",
                        Orientation    = options.Caption,
                        IntoRoad       = "toward_major_cl",
                        AnchorMode     = options.Anchor,
                        RampAtCurb     = options.Mirror,
                    };

                    // Placement and drawing are the same as for explicit corners, so both branches
                    // append to the same entity list.
                    if (ComputeRampPlacementWithLinks(majorAl, minorAl, junction, crossA, crossB, crossC,
                                                      sideSign, oppositeSign, rampOffset, corner, options, crossingsByName,
                                                      out Alignment rampAl, out double rampSta, out double rampOff,
                                                      out Point3d rampPoint, out Vector3d rampDir, out string rampLabel,
                                                      out CrossingSpec linked))
                    {
                        DrawRampCurbs(tr, db, rampAl, rampSta, rampOff, rampPoint, rampDir, options, corner, rampLabel,
                                      entities, curbLayers, curbFaceLayer, linked);
                    }
                }
            }

            // The role list in the result is extracted from the collected entries. The corner
            // count is 0 when only legacy roles were used.
            return BuildStepJson("draw_curb_ramps",
                new[] { "draw_curb_returns", "layerMap", "pedRamps", "curbRamps", "crossings" },
                ExtractRoles(entities),
                new RampResultPayload<List<object>, object, string, string, object[], bool, string, string, int, int, int, StationTriple<double, double, double>, string, string>(
                    entities,
                    options.ToRecord(),
                    options.Name,
                    options.Kind,
                    crossings.Select(RampSelectors.RowToObject).ToArray(),
                    true,
                    options.Origin,
                    options.Surface,
                    erasedByHandle,
                    erasedByRole,
                    options.Corners?.Length ?? 0,
                    new StationTriple<double, double, double>(crossA, crossB, crossC),
                    "FHWA SIIG Ch.3 §3.5.2–3.5.3 / PROWAG R304",
                    "verify_layout (viewport capture + Claude checklist)"));
        }

        /// <summary>
        /// Runs the whole layout in one transaction and merges every step's entities into one
        /// indented JSON result with per-step and total timings. If junction resolution fails, or
        /// any step reports failure, that step's JSON is returned as is. Entities drawn by earlier
        /// steps are then left in the transaction.
        /// </summary>
        private static string ExecuteAllLayout(Transaction tr, Database db, JObject p, Dictionary<string, string> layerMap)
        {
            Stopwatch total = Stopwatch.StartNew();
            string junctionJson = ResolveJunction(tr, db, p);
            JObject junction = JObject.Parse(junctionJson);
            if (junction["success"] == null || !junction["success"]!.Value<bool>())
                return junctionJson;

            // Later steps receive the same p, so storing the junction point and stations here lets
            // ReadJunctionContext skip resolving the junction again.
            p["junctionPoint"]     = junction["junction"];
            p["_majSta"]           = junction["majorStation"];
            p["_minSta"]           = junction["minorStation"];
            p["_minorTowardStart"] = junction["minorTowardStart"];
            p["_minorOnLeft"]      = junction["minorOnLeftOfMajor"];

            var entities = new List<object>();
            var timings = new Dictionary<string, long>();
            // The order matters: approach bands must come first because their entities are placed
            // into p for the steps that follow. "draw_ped_ramps" has no case label and reaches
            // DrawCurbRampLayout through default.
            foreach (string step in new[] { "draw_approach_bands", "draw_curb_returns", "draw_closures", "draw_stop_bar", "draw_crosswalks", "draw_ped_ramps" })
            {
                Stopwatch watch = Stopwatch.StartNew();
                string stepJson;
                switch (step)
                {
                    case "draw_approach_bands":
                        stepJson = DrawApproachBands(tr, db, p, layerMap);
                        JObject bands = JObject.Parse(stepJson);
                        // The approach entities are stored only when the bands step succeeded and
                        // returned an entities array; otherwise later steps see no
                        // _approachEntities key from this run.
                        if (bands["success"] != null && bands["success"]!.Value<bool>() && bands["entities"] is JArray approachEntities)
                            p["_approachEntities"] = approachEntities;
                        break;
                    case "draw_curb_returns":
                        stepJson = BuildCurbReturns(tr, db, p, layerMap);
                        break;
                    case "draw_closures":
                        stepJson = SkipClosures(tr, db, p, layerMap);
                        break;
                    case "draw_stop_bar":
                        stepJson = DrawStopBar(tr, db, p, layerMap);
                        break;
                    case "draw_crosswalks":
                        stepJson = DrawCrosswalks(tr, db, p, layerMap);
                        break;
                    default:
                        stepJson = DrawCurbRampLayout(tr, db, p, layerMap);
                        break;
                }
                watch.Stop();
                // The time is recorded before the success check, so a failing step's time is
                // measured but is not returned, because the method exits with that step's JSON.
                timings[step] = watch.ElapsedMilliseconds;

                JObject stepResult = JObject.Parse(stepJson);
                if (stepResult["success"] == null || !stepResult["success"]!.Value<bool>())
                    return stepJson;

                // A step without an entities array adds nothing but does not stop the run.
                if (stepResult["entities"] is JArray stepEntities)
                {
                    foreach (JToken entity in stepEntities)
                        entities.Add(entity);
                }
            }
            total.Stop();

            return JsonConvert.SerializeObject(
                new ExecuteAllResult<bool, string, string[], string[], List<object>, JToken, JToken, JToken, int, TimingReport<long, Dictionary<string, long>>, string, string>(
                    true,
                    "execute_all",
                    new[] { "layerMap", "confirmed_params", "alignmentMajor", "alignmentMinor" },
                    entities.Select(RampSelectors.RoleSelector).Where(RampSelectors.NonEmptyFilter).ToArray(),
                    entities,
                    junction["junction"],
                    junction["majorStation"],
                    junction["minorStation"],
                    entities.Count,
                    new TimingReport<long, Dictionary<string, long>>(total.ElapsedMilliseconds, timings),
                    "All layout components drawn with proper offsets; near-side throat opened; returns trimmed to tangents.",
                    "c3d.intersection.verify_layout"),
                Formatting.Indented);
        }

        /// <summary>
        /// Reads curb and sidewalk geometry from p, filling every absent key with a default.
        /// Explicit offsets always win; otherwise each offset is stacked outward from the edge of
        /// pavement.
        /// </summary>
        private static CurbParams ReadCurbSettings(JObject p)
        {
            double laneWidth      = p["laneWidthM"]?.Value<double>()        ?? 3.5;
            int    lanesEachSide  = p["lanesEachSide"]?.Value<int>()        ?? 1;
            double curbFaceWidth  = p["curbFaceWidthM"]?.Value<double>()    ?? 0.15;
            double sidewalkWidth  = p["sidewalkWidthM"]?.Value<double>()    ?? 1.8;
            double curbR          = p["curbReturnRadiusM"]?.Value<double>() ?? 6.0;
            double approachLength = p["approachLengthM"]?.Value<double>()   ?? 30;
            bool drawCurbFace     = p["drawCurbFace"]?.Value<bool>()        ?? true;
            bool drawCurbBack     = p["drawCurbBack"]?.Value<bool>()        ?? false;
            bool drawSidewalk     = p["drawSidewalk"]?.Value<bool>()        ?? true;

            bool hasEpOffset       = p["epOffsetM"] != null;
            bool hasCurbBackOffset = p["curbBackOffsetM"] != null;
            bool hasSwOuterOffset  = p["sidewalkOuterOffsetM"] != null;

            // With the defaults (3.5 m × 1 lane, no curb back), epOffset = 3.5, curbBackOffset =
            // 3.5 and swOuterOffset = 3.5 + 1.8 = 5.3. With drawCurbBack true they become 3.5,
            // 3.65 and 3.65 + 1.8 = 5.45.
            double epOffset = hasEpOffset ? p["epOffsetM"]!.Value<double>() : laneWidth * lanesEachSide;
            double curbBackOffset = hasCurbBackOffset
                ? p["curbBackOffsetM"]!.Value<double>()
                : drawCurbBack ? epOffset + curbFaceWidth : epOffset;
            double swOuterOffset = hasSwOuterOffset
                ? p["sidewalkOuterOffsetM"]!.Value<double>()
                : drawCurbBack ? curbBackOffset + sidewalkWidth : epOffset + sidewalkWidth;

            // Each outer radius grows by its distance from the edge of pavement, whichever side it
            // lies on, with a 0.5 m floor. The defaults give a back radius of 6.0 and a sidewalk
            // radius of 6 + 1.8 = 7.8; with a curb back they are 6.15 and 7.45.
            double backRadius     = Math.Max(0.5, curbR + Math.Abs(curbBackOffset - epOffset));
            double sidewalkRadius = Math.Max(0.5, curbR + Math.Abs(swOuterOffset - epOffset));

            // An explicit defaultsFrom label is kept as given; only a null or blank value is
            // replaced by a description of which default stack was used.
            string defaultsFrom = p["defaultsFrom"]?.ToString();
            if (string.IsNullOrWhiteSpace(defaultsFrom))
            {
                defaultsFrom = drawCurbBack
                    ? "schema hydrate: face+back+one swOuter (drawCurbBack:true); curbFaceWidthM default 0.15 m reveal"
                    : "schema hydrate: face+one swOuter (drawCurbBack default false — thin curb; SW = ep+sidewalkWidthM)";
            }

            return new CurbParams
            {
                EpOffset           = epOffset,
                LaneWidth          = curbBackOffset,
                CurbFaceOffset     = swOuterOffset,
                CurbBackOffset     = curbFaceWidth,
                SidewalkOffset     = sidewalkWidth,
                CurbFaceSize       = curbR,
                CurbBackSize       = approachLength,
                SidewalkWidth      = backRadius,
                SidewalkOuterWidth = sidewalkRadius,
                HasCurbFace        = drawCurbFace,
                HasCurbBack        = drawCurbBack,
                HasSidewalkOuter   = drawSidewalk,
                Label              = defaultsFrom,
                UseEpOffset        = hasEpOffset,
                HasCurbBackOffset  = hasCurbBackOffset,
                UseSwOuterOffset   = hasSwOuterOffset,
            };
        }

        /// <summary>
        /// Lists the offset lines for one side of a ramp: edge of pavement always, curb face when
        /// enabled, and curb back when enabled. Offsets are signed by sign, so −1 places them on
        /// the negative side. layerMap must hold "ep", and "curbFace" when the face is drawn, or
        /// the indexer throws.
        /// </summary>
        private static NamedValue[] CreateRampSegments(double sign, double edgeOffset, double backOffset,
                                                       Dictionary<string, string> layerMap, CurbParams curb, string suffix)
        {
            var segments = new List<NamedValue> { new NamedValue("ep_" + suffix, sign * edgeOffset, layerMap["ep"]) };
            if (curb.HasCurbFace)
                segments.Add(new NamedValue("curb_face_" + suffix, sign * edgeOffset, layerMap["curbFace"]));
            // The curb back is dropped when its layer is missing or blank, or when it lies within
            // 0.02 m of the edge offset, so no duplicate line is drawn on top of the face.
            if (curb.HasCurbBack && layerMap.TryGetValue("curbBack", out string backLayer)
                && !string.IsNullOrWhiteSpace(backLayer) && Math.Abs(backOffset - edgeOffset) > 0.02)
            {
                segments.Add(new NamedValue("curb_back_" + suffix, sign * backOffset, backLayer));
            }
            return segments.ToArray();
        }

        /// <summary>
        /// Does the same as CreateRampSegments for both sides at once, giving each line a _left
        /// copy at the negative offset and a _right copy at the positive offset, with the same
        /// curb-back rules.
        /// </summary>
        private static NamedValue[] CreateMirroredRampSegments(double edgeOffset, double backOffset,
                                                               Dictionary<string, string> layerMap, CurbParams curb)
        {
            var segments = new List<NamedValue>
            {
                new NamedValue("ep_left", -edgeOffset, layerMap["ep"]),
                new NamedValue("ep_right", edgeOffset, layerMap["ep"]),
            };
            if (curb.HasCurbFace)
            {
                segments.Add(new NamedValue("curb_face_left", -edgeOffset, layerMap["curbFace"]));
                segments.Add(new NamedValue("curb_face_right", edgeOffset, layerMap["curbFace"]));
            }
            if (curb.HasCurbBack && layerMap.TryGetValue("curbBack", out string backLayer)
                && !string.IsNullOrWhiteSpace(backLayer) && Math.Abs(backOffset - edgeOffset) > 0.02)
            {
                segments.Add(new NamedValue("curb_back_left", -backOffset, backLayer));
                segments.Add(new NamedValue("curb_back_right", backOffset, backLayer));
            }
            return segments.ToArray();
        }

        /// <summary>
        /// Fills the junction context either from values stored earlier in p or by resolving the
        /// T-junction from the alignments. It returns false with the resolver's reason only in the
        /// second case.
        /// </summary>
        private static bool ReadJunctionContext(JObject p, Alignment majorAl, Alignment minorAl,
                                                out ApproachContext junction, out string error)
        {
            // The outputs are set first so every return path leaves them defined.
            junction = default(ApproachContext);
            error = null;
            Point3d? point = ParsePoint(p["junctionPoint"]);

            // Reuse the junction already resolved by an earlier step.
            if (p["_majSta"] != null && p["_minSta"] != null && point.HasValue)
            {
                // The shortcut needs both stations and a parseable junction point. A missing
                // direction or side flag defaults to false rather than forcing a new resolve.
                junction = new ApproachContext
                {
                    Origin    = point.Value,
                    Start     = p["_majSta"]!.Value<double>(),
                    End       = p["_minSta"]!.Value<double>(),
                    IsFlipped = p["_minorTowardStart"]?.Value<bool>() ?? false,
                    IsCurved  = p["_minorOnLeft"]?.Value<bool>() ?? false,
                };
                return true;
            }

            // The parsed point, which may be null, goes to the resolver. The stored stations are
            // ignored here because one of the three shortcut inputs was missing.
            if (!ResolveTJunction(majorAl, minorAl, point, out double majorSta, out double minorSta, out Point3d corner,
                                  out bool towardStart, out bool onLeft, out string reason))
            {
                error = reason;
                return false;
            }

            junction = new ApproachContext
            {
                Origin    = corner,
                Start     = majorSta,
                End       = minorSta,
                IsFlipped = towardStart,
                IsCurved  = onLeft,
            };
            return true;
        }

        /// <summary>
        /// Builds the station window around the junction. The major road gets four stations at
        /// ±inner and ±outer from junction.Start. The minor road gets a range on the side it leaves
        /// the junction toward. Every station is clamped to its alignment's range.
        /// </summary>
        private static ApproachBand ComputeStationBounds(Alignment majorAl, Alignment minorAl, ApproachContext junction,
                                                         double inner, double outer)
        {
            double majorOuterNeg = ClampValue(junction.Start - outer, majorAl.StartingStation, majorAl.EndingStation);
            double majorInnerNeg = ClampValue(junction.Start - inner, majorAl.StartingStation, majorAl.EndingStation);
            double majorInnerPos = ClampValue(junction.Start + inner, majorAl.StartingStation, majorAl.EndingStation);
            double majorOuterPos = ClampValue(junction.Start + outer, majorAl.StartingStation, majorAl.EndingStation);

            // Depth always holds the inner minor station next to the junction. With End = 100,
            // inner 10 and outer 40, the unflipped case gives Width 60, Height 90 and Depth 90;
            // the flipped case gives Width 110, Height 140 and Depth 110.
            double minorFrom, minorTo, minorInner;
            if (junction.IsFlipped)
            {
                minorInner = ClampValue(junction.End + inner, minorAl.StartingStation, minorAl.EndingStation);
                minorFrom  = minorInner;
                minorTo    = ClampValue(junction.End + outer, minorAl.StartingStation, minorAl.EndingStation);
            }
            else
            {
                minorFrom  = ClampValue(junction.End - outer, minorAl.StartingStation, minorAl.EndingStation);
                minorInner = ClampValue(junction.End - inner, minorAl.StartingStation, minorAl.EndingStation);
                minorTo    = minorInner;
            }

            return new ApproachBand
            {
                Left   = majorOuterNeg,
                Top    = majorInnerNeg,
                Right  = majorInnerPos,
                Bottom = majorOuterPos,
                Width  = minorFrom,
                Height = minorTo,
                Depth  = minorInner,
            };
        }

        /// <summary>
        /// Packs the junction origin's X and Y, its two stations and its two flags, followed by the
        /// five extra values in order, into one object for JSON output.
        /// </summary>
        private static object BuildJunctionTuple(ApproachContext junction, double a, double b, double c, double d, double e)
        {
            return new JunctionTuple<PairValue<double, double>, double, double, bool, bool, double, double, double, double, double>(
                new PairValue<double, double>(junction.Origin.X, junction.Origin.Y),
                junction.Start, junction.End, junction.IsFlipped, junction.IsCurved,
                a, b, c, d, e);
        }

        /// <summary>
        /// Picks which sign of the minor offset each major-side point should use, so each fillet
        /// meets the minor edge on its own side. For example, with A nearer the negative edge and B
        /// nearer the positive edge, A gets −offset and B gets +offset.
        /// </summary>
        private static void ComputeFilletOffsets(Alignment majorAl, Alignment minorAl,
                                                 double majorStaA, double majorStaB, double minorSta,
                                                 double majorOffset, double minorOffset,
                                                 out double offsetA, out double offsetB)
        {
            minorOffset = Math.Abs(minorOffset);
            // A near-zero offset needs no side test; both outputs are then essentially zero.
            if (minorOffset < 1e-06)
            {
                offsetA = -minorOffset;
                offsetB = minorOffset;
                return;
            }

            Point3d pointA   = AlignmentPointLocator.LocatePoint(majorAl, majorStaA, majorOffset);
            Point3d pointB   = AlignmentPointLocator.LocatePoint(majorAl, majorStaB, majorOffset);
            Point3d minorNeg = AlignmentPointLocator.LocatePoint(minorAl, minorSta, -minorOffset);
            Point3d minorPos = AlignmentPointLocator.LocatePoint(minorAl, minorSta, minorOffset);

            bool aNearNeg = pointA.DistanceTo(minorNeg) <= pointA.DistanceTo(minorPos);
            bool bNearNeg = pointB.DistanceTo(minorNeg) <= pointB.DistanceTo(minorPos);
            // When A and B are nearest to different minor edges, each simply takes its own side.
            if (aNearNeg != bNearNeg)
            {
                offsetA = aNearNeg ? -minorOffset : minorOffset;
                offsetB = bNearNeg ? -minorOffset : minorOffset;
                return;
            }

            // When both are nearest the same edge, whichever is closer to the negative edge takes
            // it and the other gets the positive edge; a tie gives A the negative edge.
            if (pointA.DistanceTo(minorNeg) <= pointB.DistanceTo(minorNeg))
            {
                offsetA = -minorOffset;
                offsetB = minorOffset;
                return;
            }
            offsetA = minorOffset;
            offsetB = -minorOffset;
        }

        /// <summary>
        /// Finds the major and minor stations where the two corner fillets meet the road edges. It
        /// fails only if both fillets fail; otherwise any unusable tip falls back to the band's
        /// inner station.
        /// </summary>
        private static bool ResolveFilletTips(Alignment majorAl, Alignment minorAl, ApproachContext junction, ApproachBand band,
                                              double majorOffset, double minorOffsetNeg, double minorOffsetPos, double radius,
                                              out double majorNeg, out double majorPos, out double minorTip, out string report)
        {
            majorNeg = band.Top;
            majorPos = band.Right;
            minorTip = band.Depth;
            report = "";

            bool negOk = TryFilletTip(majorAl, minorAl, junction.Origin, band.Top, majorOffset, band.Depth, minorOffsetNeg, radius,
                                      out double negMajor, out double negMinor);
            bool posOk = TryFilletTip(majorAl, minorAl, junction.Origin, band.Right, majorOffset, band.Depth, minorOffsetPos, radius,
                                      out double posMajor, out double posMinor);
            if (!negOk && !posOk)
            {
                report = "both corner fillets failed";
                return false;
            }

            // The minimum gap is 70% of the radius but at least 8 m: a 6 m radius gives 8.0 and a
            // 20 m radius gives 14.0.
            double minGap = Math.Max(radius * 0.7, 8.0);
            // A fillet's major tip is kept only if it is at least minGap from the junction and no
            // more than 1 m beyond the band's inner station on its side. Otherwise the inner
            // station is used.
            majorNeg = negOk && negMajor <= junction.Start - minGap && negMajor >= band.Top - 1.0 ? negMajor : band.Top;
            majorPos = posOk && posMajor >= junction.Start + minGap && posMajor <= band.Right + 1.0 ? posMajor : band.Right;

            // With both fillets the minor tip is their midpoint. With one fillet it is that
            // fillet's tip, and the band's inner station is never the final value.
            if (negOk && posOk)
                minorTip = (negMinor + posMinor) * 0.5;
            else if (negOk)
                minorTip = negMinor;
            else if (posOk)
                minorTip = posMinor;

            // The minor tip is pushed at least minGap away from the junction, on the side where
            // the minor band lies.
            if (junction.IsFlipped)
                minorTip = Math.Max(minorTip, junction.End + minGap);
            else
                minorTip = Math.Min(minorTip, junction.End - minGap);

            majorNeg = ClampValue(majorNeg, majorAl.StartingStation, majorAl.EndingStation);
            majorPos = ClampValue(majorPos, majorAl.StartingStation, majorAl.EndingStation);
            minorTip = ClampValue(minorTip, minorAl.StartingStation, minorAl.EndingStation);
            report = $"tips majNeg={majorNeg:F2} majPos={majorPos:F2} min={minorTip:F2} minGap={minGap:F1}";
            return true;
        }

        /// <summary>
        /// Runs one fillet fit and converts its two tangent points back to stations. If either
        /// point cannot be mapped, that output stays at the station passed in. Any exception counts
        /// as failure, with both outputs holding the inputs.
        /// </summary>
        private static bool TryFilletTip(Alignment majorAl, Alignment minorAl, Point3d corner,
                                         double majorSta, double majorOffset, double minorSta, double minorOffset, double radius,
                                         out double majorTip, out double minorTip)
        {
            majorTip = majorSta;
            minorTip = minorSta;
            try
            {
                if (!TryFindFillet(majorAl, minorAl, corner, majorSta, majorOffset, minorSta, minorOffset, radius,
                                   out Arc arc, out Point2d majorPoint, out Point2d minorPoint))
                    return false;

                // Only the tangent points are used, so the fitted arc is disposed straight away
                // and never added to the drawing.
                arc.Dispose();
                if (!TryGetStationOffset(majorAl, new Point3d(majorPoint.X, majorPoint.Y, 0.0), out majorTip, out double offset))
                    majorTip = majorSta;
                if (!TryGetStationOffset(minorAl, new Point3d(minorPoint.X, minorPoint.Y, 0.0), out minorTip, out offset))
                    minorTip = minorSta;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Draws the alignment centerline between two stations as a polyline on the given layer and
        /// records it with a zero offset. The entry's last field is the role's text before the
        /// first ':'. Spans shorter than 0.5 are skipped, and any exception is swallowed with
        /// nothing recorded.
        /// </summary>
        private static void AppendStationPolyline(Transaction tr, BlockTableRecord space, Alignment al,
                                                  double staA, double staB, string layer, string role, List<object> entities)
        {
            if (Math.Abs(staB - staA) < 0.5)
                return;

            double from = Math.Min(staA, staB);
            double to   = Math.Max(staA, staB);
            try
            {
                Polyline pl = AlignmentPolylineBuilder.CreateCenterlinePolyline(al, from, to, 0.5);
                pl.Layer = layer;
                ObjectId id = space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                entities.Add(new LayerEntry<string, string, string, double, string>(
                    role, id.Handle.ToString(), layer, 0.0, role.Split(':')[0]));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws one offset curve per segment along an existing curve, covering the part of it
        /// between two alignment stations. Each result is recorded as "role:segmentName" with its
        /// layer (segment.Unit) and offset.
        /// </summary>
        private static void AppendCurveLabels(Transaction tr, BlockTableRecord space, Alignment al, Curve curve,
                                              double staA, double staB, NamedValue[] segments, string role, List<object> entities)
        {
            if (curve == null || Math.Abs(staB - staA) < 0.5)
                return;

            double distA, distB;
            try
            {
                // The stations are mapped to distances along the curve because the offset helper
                // works in curve length. If the mapping throws, nothing is drawn.
                distA = CurveOffsetHelper.GetDistanceAtStation(curve, al, Math.Min(staA, staB));
                distB = CurveOffsetHelper.GetDistanceAtStation(curve, al, Math.Max(staA, staB));
            }
            catch
            {
                return;
            }
            if (Math.Abs(distB - distA) < 0.5)
                return;

            double from = Math.Min(distA, distB);
            double to   = Math.Max(distA, distB);
            foreach (NamedValue segment in segments)
            {
                // A null handle means the helper made nothing for this segment, and it is left out
                // of the entity list.
                string handle = CurveOffsetHelper.CreateOffsetCurve(tr, space, curve, from, to, segment.Value, segment.Unit);
                if (handle != null)
                {
                    entities.Add(new LayerEntry<string, string, string, double, string>(
                        role + ":" + segment.Name, handle, segment.Unit, segment.Value, role));
                }
            }
        }

        /// <summary>
        /// Works like AppendCurveLabels, but first builds a temporary centerline between the
        /// stations and offsets along its whole length. The temporary polyline is never appended to
        /// the drawing and is disposed by the using block.
        /// </summary>
        private static void AppendOffsetPolylineLabels(Transaction tr, BlockTableRecord space, Alignment al,
                                                       double staA, double staB, NamedValue[] segments, string role, List<object> entities)
        {
            if (Math.Abs(staB - staA) < 0.5)
                return;

            double from = Math.Min(staA, staB);
            double to   = Math.Max(staA, staB);
            Polyline centerline;
            try
            {
                centerline = AlignmentPolylineBuilder.CreateCenterlinePolyline(al, from, to, 0.5);
            }
            catch
            {
                return;
            }

            using (centerline)
            {
                double length = CurveOffsetHelper.GetCurveLength(centerline);
                if (length < 0.5)
                    return;

                foreach (NamedValue segment in segments)
                {
                    string handle = CurveOffsetHelper.CreateOffsetCurve(tr, space, centerline, 0.0, length, segment.Value, segment.Unit);
                    if (handle != null)
                    {
                        entities.Add(new LayerEntry<string, string, string, double, string>(
                            role + ":" + segment.Name, handle, segment.Unit, segment.Value, role));
                    }
                }
            }
        }

        /// <summary>
        /// Tightens fillet stations before drawing. This uses a larger gap than ResolveFilletTips,
        /// 85% of the radius but at least 8 m; for example a 12 m radius gives 10.2.
        /// </summary>
        private static void ClampFilletStations(ApproachContext junction, ApproachBand band, double radius,
                                                ref double majorNeg, ref double majorPos, ref double minorTip)
        {
            double minGap = Math.Max(radius * 0.85, 8.0);
            majorNeg = Math.Min(majorNeg, junction.Start - minGap);
            majorPos = Math.Max(majorPos, junction.Start + minGap);
            // After the gap is enforced, each major tip is clamped into its band: the negative one
            // between Left + 0.5 and Top + 0.01. With Start 100, radius 6, Left 70 and Top 90, an
            // input of 95 becomes 92 and then 90.01.
            majorNeg = ClampValue(majorNeg, band.Left + 0.5, band.Top + 0.01);
            majorPos = ClampValue(majorPos, band.Right - 0.01, band.Bottom - 0.5);
            // If clamping has pulled a tip back within 1 m of the junction, it falls back to the
            // band's inner station.
            if (majorNeg >= junction.Start - 1.0)
                majorNeg = band.Top;
            if (majorPos <= junction.Start + 1.0)
                majorPos = band.Right;

            if (junction.IsFlipped)
                minorTip = Math.Max(minorTip, junction.End + minGap);
            else
                minorTip = Math.Min(minorTip, junction.End - minGap);
            // Min and Max let the clamp work for both minor band directions, since Width and
            // Height swap order when the band is flipped.
            minorTip = ClampValue(minorTip, Math.Min(band.Width, band.Height), Math.Max(band.Width, band.Height));
        }
    }
}
