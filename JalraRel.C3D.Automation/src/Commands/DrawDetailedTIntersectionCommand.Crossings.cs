/*
 * Builds the crosswalk definitions for a T-intersection as stations along each leg, and provides
 * small helpers that draw polylines into model space and resolve layers. ResolveCrossings first
 * finds a curb-tip station for each leg: minor, major_neg and major_pos. It then turns each
 * crossing from the JSON "crossings" array, or a default set when that array yields nothing, into
 * a near-edge station and a centre station. Each crossing is either offset out from its tip by a
 * curb setback (ramp-aligned) or positioned from the stop line through CentreFromStop.
 * NormalizeLeg keeps leg names consistent for TipForLeg, AwayFromJunctionSign, CentreFromStop and
 * ApplyCrossingTipOverride, and LoadMarkingDetail supplies the defaults that the crossings fall
 * back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Roads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Creates a closed, zero-width polyline from the points in array order, keeping only X and
        /// Y. It adds it to model space and returns the new entity's handle as a string.
        /// </summary>
        private static string AppendClosedPoly(
            Transaction tr,
            Database db,
            Point3d[] pts,
            string layer)
        {
            var pl = new Polyline();
            var i = 0;
            foreach (var p in pts)
            {
                pl.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
                i++;
            }

            pl.Closed = true;
            pl.Layer = layer;
            var ms = RoadGeomHelper.AppendToModelSpace(tr, db, pl);
            return ms.Handle.ToString();
        }

        /// <summary>
        /// Creates a two-vertex open polyline with the same start and end width, so it draws as a
        /// solid stripe widthM wide centred on the line from a to b. Returns the entity's handle.
        /// </summary>
        private static string AppendWideSegment(
            Transaction tr,
            Database db,
            Point3d a,
            Point3d b,
            double widthM,
            string layer)
        {
            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(a.X, a.Y), 0, widthM, widthM);
            pl.AddVertexAt(1, new Point2d(b.X, b.Y), 0, widthM, widthM);
            pl.Layer = layer;
            var ms = RoadGeomHelper.AppendToModelSpace(tr, db, pl);
            return ms.Handle.ToString();
        }

        /// <summary>
        /// Draws a bar across the alignment at one station, from offset off0 to offset off1, by
        /// turning both offsets into plan points and passing them to AppendWideSegment.
        /// </summary>
        private static string AppendWideBar(
            Transaction tr,
            Database db,
            Alignment al,
            double sta,
            double off0,
            double off1,
            double widthM,
            string layer)
        {
            var p0 = AlignmentPointHelper.GetPoint(al, sta, off0);
            var p1 = AlignmentPointHelper.GetPoint(al, sta, off1);
            return AppendWideSegment(tr, db, p0, p1, widthM, layer);
        }

        /// <summary>
        /// A blank or whitespace layer name is skipped, so no layer is created or recoloured for
        /// it.
        /// </summary>
        private static void EnsureLayerName(
            Transaction tr,
            Database db,
            string layer,
            short colorIndex)
        {
            if (string.IsNullOrWhiteSpace(layer))
            {
                return;
            }

            RoadGeomHelper.EnsureLayer(tr, db, layer, colorIndex);
        }

        /// <summary>
        /// Tries three things in order: the value mapped to key, if both key and value are
        /// non-blank; then the value mapped to fallbackKey, which may itself be blank; and finally
        /// fallbackKey used directly as the layer name. For example, with an empty map, key
        /// "stopBar" and fallback "crosswalk", the result is "crosswalk".
        /// </summary>
        private static string ResolveMarkLayer(Dictionary<string, string> layers, string key, string fallbackKey)
        {
            if (!string.IsNullOrWhiteSpace(key) &&
                layers.TryGetValue(key, out var mapped) &&
                !string.IsNullOrWhiteSpace(mapped))
            {
                return mapped;
            }

            if (layers.TryGetValue(fallbackKey, out var fb))
            {
                return fb;
            }

            return fallbackKey;
        }

        /// <summary>
        /// Returns the crossing list and sets three out values: the tip stations used for the major
        /// negative leg, the major positive leg and the minor leg.
        /// </summary>
        private static List<CrossingDef> ResolveCrossings(
            JObject raw,
            Alignment major,
            Alignment minor,
            JxCtx ctx,
            MarkingDetail mk,
            PedRampDetail ramp,
            double epOff,
            double radius,
            double approachLen,
            out double tipMajNeg,
            out double tipMajPos,
            out double tipMin)
        {
            // The sign picks which side of the major alignment the edge-of-pavement offset epOff
            // is measured on. It is applied to epOff in the range and fillet calls below.
            var nearSideSign = ResolveNearSideSign(major, minor, ctx, epOff);
            // Keeps the retreat at 10 or more. For example, radius 6 gives max(8, 10) = 10, and
            // radius 12 gives 14.
            var bulbRetreat = Math.Max(radius + 2.0, 10.0);
            var rr = BuildRanges(major, minor, ctx, bulbRetreat, approachLen);
            tipMajNeg = rr.majNeg1;
            tipMajPos = rr.majPos0;
            tipMin = rr.minTip;
            ResolveCornerMinorOffsets(
                major,
                minor,
                rr.majNeg1,
                rr.majPos0,
                rr.minTip,
                nearSideSign * epOff,
                epOff,
                out var cornerOffNeg,
                out var cornerOffPos);
            // When fillet tip stations can be found, they replace the range-based tips. Otherwise
            // the values from BuildRanges stay in place.
            if (TryFilletTipStations(
                    major,
                    minor,
                    ctx,
                    rr,
                    nearSideSign * epOff,
                    cornerOffNeg,
                    cornerOffPos,
                    radius,
                    out var fMajNeg,
                    out var fMajPos,
                    out var fMin,
                    out _))
            {
                tipMajNeg = fMajNeg;
                tipMajPos = fMajPos;
                tipMin = fMin;
            }

            // Ramp alignment is switched on by either setting, or by the mere presence of a
            // "crossings" array. An empty array still switches it on, which also affects the
            // fallback crossings built below.
            var alignRamp = mk.AlignToRamp || ramp.CrosswalkAlignToRamp || raw["crossings"] is JArray;
            var list = new List<CrossingDef>();
            if (raw["crossings"] is JArray crossings && crossings.Count > 0)
            {
                // Non-object entries are skipped. An entry is also skipped when its id is missing
                // or blank, or when no leg is given and none can be inferred from the id.
                foreach (var item in crossings.OfType<JObject>())
                {
                    var id = item["id"]?.ToString() ?? "";
                    var leg = item["leg"]?.ToString() ?? InferLegFromCrossingId(id);
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(leg))
                    {
                        continue;
                    }

                    var enabled = item["enabled"]?.Value<bool>() ?? true;
                    var width = item["crossingWidthM"]?.Value<double>() ?? mk.CrossingWidthM;
                    // "curbSetbackM" wins over "setbackM". If neither is present, the marking-wide
                    // curb setback is used.
                    var setback = item["curbSetbackM"]?.Value<double>()
                        ?? item["setbackM"]?.Value<double>()
                        ?? mk.CurbSetbackM;
                    var anchorMode = item["anchorMode"]?.ToString() ?? ramp.AnchorMode ?? "face_tip";
                    // The leg's computed tip can be overridden by a numeric "curbFaceTpSta", or
                    // failing that by a numeric "station". Tokens of any other JSON type, such as
                    // strings, are ignored.
                    var tip = TipForLeg(leg, tipMajNeg, tipMajPos, tipMin);
                    var faceTok = item["curbFaceTpSta"];
                    var staTok = item["station"];
                    if (faceTok != null &&
                        (faceTok.Type == JTokenType.Float || faceTok.Type == JTokenType.Integer))
                    {
                        tip = faceTok.Value<double>();
                    }
                    else if (staTok != null &&
                             (staTok.Type == JTokenType.Float || staTok.Type == JTokenType.Integer))
                    {
                        tip = staTok.Value<double>();
                    }

                    var away = AwayFromJunctionSign(leg, ctx);
                    // Worked case for major_pos, with tip 100, setback 0.5, width 4 and ramp
                    // alignment on: away is +1, the near edge is 100.5 and the centre is 102.5.
                    // Without ramp alignment, the centre comes from the stop line and the near
                    // edge is placed half a width back toward the tip side.
                    var nearEdge = tip + away * setback;
                    double centre;
                    if (alignRamp)
                    {
                        centre = nearEdge + away * (width * 0.5);
                    }
                    else
                    {
                        centre = CentreFromStop(leg, tip, mk, ctx, width);
                        nearEdge = centre - away * (width * 0.5);
                    }
                    // The leg is stored normalised. CurbFaceTpSta records the tip actually used,
                    // including any per-item override.
                    list.Add(
                        new CrossingDef
                        {
                            Id = id,
                            Leg = NormalizeLeg(leg),
                            Enabled = enabled,
                            AnchorMode = anchorMode,
                            CurbFaceTpSta = tip,
                            CurbSetbackM = setback,
                            CrossingWidthM = width,
                            ZebraNearEdgeSta = nearEdge,
                            ZebraCentreSta = centre,
                        });
                }

                // If every entry was skipped, the default crossings below are built instead.
                if (list.Count > 0)
                {
                    return list;
                }
            }

            // Fallback legs when crossings[] omitted
            if (mk.OnMinor)
            {
                // Same away sign that AwayFromJunctionSign gives for the minor leg.
                var awayMin = ctx.MinorTowardStart ? 1.0 : -1.0;
                var tip = tipMin;
                var nearEdge = tip + awayMin * mk.CurbSetbackM;
                double centre;
                if (alignRamp)
                {
                    centre = nearEdge + awayMin * (mk.CrossingWidthM * 0.5);
                }
                else
                {
                    centre = CentreFromStop("minor", tip, mk, ctx, mk.CrossingWidthM);
                    nearEdge = centre - awayMin * (mk.CrossingWidthM * 0.5);
                }
                list.Add(
                    new CrossingDef
                    {
                        Id = "crosswalk_minor",
                        Leg = "minor",
                        Enabled = true,
                        AnchorMode = "face_tip",
                        CurbFaceTpSta = tip,
                        CurbSetbackM = mk.CurbSetbackM,
                        CrossingWidthM = mk.CrossingWidthM,
                        ZebraNearEdgeSta = nearEdge,
                        ZebraCentreSta = centre,
                    });
            }

            // The negative approach moves away by decreasing station (-1) and the positive
            // approach by increasing station (+1). Both use the marking-wide width and setback.
            if (mk.OnMajorApproaches)
            {
                foreach (var legDef in new[]
                {
                    (leg: "major_neg", tip: tipMajNeg, away: -1.0, id: "crosswalk_major_neg"),
                    (leg: "major_pos", tip: tipMajPos, away: 1.0, id: "crosswalk_major_pos"),
                })
                {
                    var tip = legDef.tip;
                    var away = legDef.away;
                    var nearEdge = tip + away * mk.CurbSetbackM;
                    double centre;
                    if (alignRamp)
                    {
                        centre = nearEdge + away * (mk.CrossingWidthM * 0.5);
                    }
                    else
                    {
                        centre = CentreFromStop(legDef.leg, tip, mk, ctx, mk.CrossingWidthM);
                        nearEdge = centre - away * (mk.CrossingWidthM * 0.5);
                    }
                    list.Add(
                        new CrossingDef
                        {
                            Id = legDef.id,
                            Leg = legDef.leg,
                            Enabled = true,
                            AnchorMode = "face_tip",
                            CurbFaceTpSta = tip,
                            CurbSetbackM = mk.CurbSetbackM,
                            CrossingWidthM = mk.CrossingWidthM,
                            ZebraNearEdgeSta = nearEdge,
                            ZebraCentreSta = centre,
                        });
                }
            }

            return list;
        }

        /// <summary>
        /// Replaces one tip value with the curb-face station of the crosswalk that the ramp
        /// placement serves. Nothing changes when the placement names no crosswalk or the id is not
        /// found. The leg is matched as exactly "minor" first, then as containing "neg", then as
        /// containing "pos"; any other leg leaves all tips unchanged.
        /// </summary>
        private static void ApplyCrossingTipOverride(
            PedRampPlacement place,
            Dictionary<string, CrossingDef> byId,
            ref double tipMajNeg,
            ref double tipMajPos,
            ref double tipMin)
        {
            if (string.IsNullOrWhiteSpace(place.ServeCrosswalk))
            {
                return;
            }

            if (!byId.TryGetValue(place.ServeCrosswalk, out var cw))
            {
                return;
            }

            var tip = cw.CurbFaceTpSta;
            var leg = cw.Leg ?? "";
            if (leg.Equals("minor", StringComparison.OrdinalIgnoreCase))
            {
                tipMin = tip;
            }
            else if (leg.IndexOf("neg", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tipMajNeg = tip;
            }
            else if (leg.IndexOf("pos", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tipMajPos = tip;
            }
        }

        /// <summary>
        /// The checks run in order, so an id containing "minor" is always treated as minor before
        /// "neg" or "_0" is looked at. For example, "cw_major_0" becomes major_neg. An empty result
        /// makes ResolveCrossings skip the entry.
        /// </summary>
        private static string InferLegFromCrossingId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return "";
            }

            var lower = id.ToLowerInvariant();
            if (lower.Contains("minor"))
            {
                return "minor";
            }
            if (lower.Contains("neg") || lower.Contains("_0"))
            {
                return "major_neg";
            }
            if (lower.Contains("pos") || lower.Contains("_1"))
            {
                return "major_pos";
            }

            return "";
        }

        /// <summary>
        /// The input is trimmed and lower-cased first. "min" is accepted as minor, and a bare
        /// "major" maps to major_neg. Anything unmatched is returned lower-cased, and TipForLeg and
        /// AwayFromJunctionSign then treat it like major_neg.
        /// </summary>
        private static string NormalizeLeg(string leg)
        {
            var l = (leg ?? "").Trim().ToLowerInvariant();
            if (l == "minor" || l == "min")
            {
                return "minor";
            }
            if (l.Contains("neg") || l == "major_0" || l == "maj_neg")
            {
                return "major_neg";
            }
            if (l.Contains("pos") || l == "major_1" || l == "maj_pos")
            {
                return "major_pos";
            }
            if (l == "major")
            {
                return "major_neg";
            }

            return l;
        }

        /// <summary>
        /// Any leg that does not normalise to minor or major_pos gets the major negative tip.
        /// </summary>
        private static double TipForLeg(
            string leg,
            double tipMajNeg,
            double tipMajPos,
            double tipMin)
        {
            var l = NormalizeLeg(leg);
            if (l == "minor")
            {
                return tipMin;
            }
            if (l == "major_pos")
            {
                return tipMajPos;
            }

            return tipMajNeg;
        }

        /// <summary>
        /// Returns the direction of increasing distance from the junction along the leg's stations:
        /// -1 for major_neg and any unmatched leg, +1 for major_pos, and for minor +1 or -1
        /// depending on MinorTowardStart.
        /// </summary>
        private static double AwayFromJunctionSign(string leg, JxCtx ctx)
        {
            var l = NormalizeLeg(leg);
            if (l == "minor")
            {
                return ctx.MinorTowardStart ? 1.0 : -1.0;
            }
            if (l == "major_pos")
            {
                return 1.0;
            }

            return -1.0;
        }

        /// <summary>
        /// First moves from the tip to the stop line by StopSetbackFromTpM, away from the junction.
        /// It then moves the centre by SetbackFromStopLineM plus half the width, toward the
        /// junction when PlaceRelativeToStop is "toward_junction" (ignoring case) and away from it
        /// otherwise. For example, major_neg with tip 50, stop setback 1.5, setback 1.2 and width 4
        /// gives 48.5 + 3.2 = 51.7.
        /// </summary>
        private static double CentreFromStop(
            string leg,
            double tip,
            MarkingDetail mk,
            JxCtx ctx,
            double width)
        {
            var leg0 = NormalizeLeg(leg);
            if (leg0 == "minor")
            {
                // For the minor leg, the stop line sits on the side that AwayFromJunctionSign
                // calls away. The default direction is the opposite of that side.
                var stopSta = ctx.MinorTowardStart
                    ? tip + mk.StopSetbackFromTpM
                    : tip - mk.StopSetbackFromTpM;
                var dir = ctx.MinorTowardStart ? -1.0 : 1.0;
                if (!string.Equals(mk.PlaceRelativeToStop, "toward_junction", StringComparison.OrdinalIgnoreCase))
                {
                    dir = -dir;
                }

                return stopSta + dir * (mk.SetbackFromStopLineM + width * 0.5);
            }

            if (leg0 == "major_neg")
            {
                var stopSta = tip - mk.StopSetbackFromTpM;
                var dir = string.Equals(mk.PlaceRelativeToStop, "toward_junction", StringComparison.OrdinalIgnoreCase)
                    ? 1.0
                    : -1.0;
                return stopSta + dir * (mk.SetbackFromStopLineM + width * 0.5);
            }

            {
                // Every leg other than minor and major_neg takes this branch, with away taken as
                // increasing station.
                var stopSta = tip + mk.StopSetbackFromTpM;
                var dir = string.Equals(mk.PlaceRelativeToStop, "toward_junction", StringComparison.OrdinalIgnoreCase)
                    ? -1.0
                    : 1.0;
                return stopSta + dir * (mk.SetbackFromStopLineM + width * 0.5);
            }
        }

        /// <summary>
        /// Reads markings.stopLine and markings.crosswalk when they are JSON objects. Any field
        /// that is missing falls back to the default written beside it.
        /// </summary>
        private static MarkingDetail LoadMarkingDetail(JObject raw)
        {
            var mk = raw["markings"] as JObject;
            var stop = mk?["stopLine"] as JObject;
            var cw = mk?["crosswalk"] as JObject;
            // Precedence runs from the nested stopLine setting, to the top-level
            // "stopLineSetbackM", to the top-level "stopBarSetbackM", and finally to 1.5.
            var stopSetbackM = (double?)stop?["setbackFromTangentPointM"]
                ?? (double?)raw["stopLineSetbackM"]
                ?? (double?)raw["stopBarSetbackM"]
                ?? 1.5;
            // The nested crosswalk width wins over the top-level "crosswalkWidthM", with 4.0 used
            // when neither is set.
            var crossingWidthM = (double?)cw?["crossingWidthM"]
                ?? (double?)raw["crosswalkWidthM"]
                ?? 4.0;
            // The remaining fields are read only from the nested objects. A curb setback of 0
            // places a ramp-aligned crossing's near edge exactly at the tip station.
            return new MarkingDetail
            {
                StopEnabled = (bool?)stop?["enabled"] ?? true,
                CrosswalkEnabled = (bool?)cw?["enabled"] ?? true,
                StopSetbackFromTpM = stopSetbackM,
                StopWidthM = (double?)stop?["widthM"] ?? 0.45,
                CrossingWidthM = crossingWidthM,
                StripeWidthM = (double?)cw?["stripeWidthM"] ?? 0.5,
                StripeGapM = (double?)cw?["stripeGapM"] ?? 0.5,
                SetbackFromStopLineM = (double?)cw?["setbackFromStopLineM"] ?? 1.2,
                Pattern = cw?["pattern"]?.ToString() ?? "continental",
                PlaceRelativeToStop = cw?["placeRelativeToStop"]?.ToString() ?? "toward_junction",
                AlignToRamp = (bool?)cw?["alignToRamp"] ?? false,
                CurbSetbackM = (double?)cw?["curbSetbackM"] ?? 0.0,
                OnMinor = (bool?)cw?["onMinor"] ?? true,
                OnMajorApproaches = (bool?)cw?["onMajorApproaches"] ?? true,
                StopLayerKey = stop?["layerKey"]?.ToString() ?? "stopBar",
                CrosswalkLayerKey = cw?["layerKey"]?.ToString() ?? "crosswalk",
            };
        }
    }
}
