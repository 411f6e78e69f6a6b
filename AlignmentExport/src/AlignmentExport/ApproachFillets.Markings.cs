/*
 * Turns junction JSON and crosswalk settings into crossing specs, and draws lines, closed outlines
 * and wide polylines on named layers in model space. ResolveLabel and LookupOrDefault pick layer
 * names from a role-keyed dictionary, falling back to built-in names. ParseCrosswalkSettings reads
 * the "markings" block into a CrosswalkSettings. BuildCrosswalkEntries uses those settings to work
 * out the fillet-tip stations, then the start and center of each crossing. ApplyMarkingPosition
 * later lets a corner take its station from the crossing it serves. Kind strings pass through
 * NormalizeMarkingKind, so SelectOffset, GetSideSign and ComputeMarkingOffset agree on the three
 * legs minor, major_neg and major_pos.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        /// <summary>
        /// Finds the layer name for an edge role, in order of precedence: the curbReturn layers for
        /// residential curbs, then a non-blank entity.Side, then the role's own dictionary entry,
        /// then a built-in default name. A null or unknown role takes the default branch, which
        /// ends at curbFace or C-ROAD-CURB-FACE.
        /// </summary>
        private static string ResolveLabel(
            System.Collections.Generic.Dictionary<string, string> layers,
            string role,
            ApproachEntity entity = null)
        {
            // Roles are matched after trimming and lowercasing, so "CurbFace" and " curbface "
            // both reach the curbface case.
            var edge = (role ?? "").Trim().ToLowerInvariant();
            var residentialCurb =
                (edge == "ep" || edge == "curbface" || edge == "face") &&
                HasLayer(layers, "curbReturn");

            if (residentialCurb)
                return layers["curbReturn"];
            if (edge == "back" && HasLayer(layers, "curbReturnBack"))
                return layers["curbReturnBack"];

            // A non-blank Side overrides every per-role lookup below, though not the curbReturn
            // overrides above.
            if (entity != null && !string.IsNullOrWhiteSpace(entity.Side))
                return entity.Side;

            switch (edge)
            {
                case "ep":
                    return layers != null && layers.TryGetValue("ep", out var epLayer) && !string.IsNullOrWhiteSpace(epLayer)
                        ? epLayer
                        : "C-ROAD-EP";
                case "curbface":
                case "face":
                    return layers != null && layers.TryGetValue("curbFace", out var faceLayer) && !string.IsNullOrWhiteSpace(faceLayer)
                        ? faceLayer
                        : "C-ROAD-CURB-FACE";
                // The back edge tries curbBack, then curbFace, and only then the built-in
                // back-of-curb name.
                case "back":
                    return layers != null && layers.TryGetValue("curbBack", out var backLayer) && !string.IsNullOrWhiteSpace(backLayer)
                        ? backLayer
                        : layers != null && layers.TryGetValue("curbFace", out var faceBackFallback) && !string.IsNullOrWhiteSpace(faceBackFallback)
                            ? faceBackFallback
                            : "C-ROAD-CURB-BACK";
                case "sw":
                case "sidewalk":
                case "swouter":
                    return layers != null && layers.TryGetValue("sidewalk", out var swLayer) && !string.IsNullOrWhiteSpace(swLayer)
                        ? swLayer
                        : "C-ROAD-SWLK";
                default:
                    if (entity != null && !string.IsNullOrWhiteSpace(entity.Side))
                        return entity.Side;
                    return layers != null && layers.TryGetValue("curbFace", out var defaultLayer) && !string.IsNullOrWhiteSpace(defaultLayer)
                        ? defaultLayer
                        : "C-ROAD-CURB-FACE";
            }
        }

        /// <summary>
        /// The "curbFace" role lowercases to "curbface", so isFace goes through the face rules and
        /// false goes through the back rules, with no entity override.
        /// </summary>
        private static string ResolveCurbFaceLabel(
            System.Collections.Generic.Dictionary<string, string> layers,
            bool isFace)
            => ResolveLabel(layers, isFace ? "curbFace" : "back", null);

        private static void WriteLayers(
            Transaction tr,
            Database db,
            Dictionary<string, string> layers)
        {
            // Colors are handed out 1, 2, 3… in the dictionary's enumeration order, so each layer
            // created here gets a different index; GetOrCreateLayer decides what happens to a
            // layer that already exists.
            short color = 1;
            foreach (var entry in layers)
            {
                PolylineHelpers.GetOrCreateLayer(tr, db, entry.Value, color++);
            }
        }

        /// <summary>
        /// Adds a line on the given layer inside the caller's transaction and returns its handle as
        /// a string, so callers can record what was drawn.
        /// </summary>
        private static string DrawLine(
            Transaction tr,
            Database db,
            Point3d start,
            Point3d end,
            string layer)
        {
            var line = new Line(start, end)
            {
                Layer = layer
            };
            return PolylineHelpers.AppendToModelSpace(tr, db, line).Handle.ToString();
        }

        /// <summary>
        /// Builds a closed outline from the points' X and Y only; Z is dropped, and bulge and
        /// widths are zero, so every side is straight.
        /// </summary>
        private static string DrawClosedPolyline(
            Transaction tr,
            Database db,
            Point3d[] points,
            string layer)
        {
            var polyline = new Polyline();
            for (int i = 0; i < points.Length; i++)
            {
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0.0, 0.0, 0.0);
            }

            polyline.Closed = true;
            polyline.Layer = layer;
            return PolylineHelpers.AppendToModelSpace(tr, db, polyline).Handle.ToString();
        }

        /// <summary>
        /// Draws one open two-vertex segment whose start and end widths are both width, so it plots
        /// as a solid bar of constant thickness.
        /// </summary>
        private static string DrawWidePolyline(
            Transaction tr,
            Database db,
            Point3d start,
            Point3d end,
            double width,
            string layer)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0.0, width, width);
            polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0.0, width, width);
            polyline.Layer = layer;
            return PolylineHelpers.AppendToModelSpace(tr, db, polyline).Handle.ToString();
        }

        /// <summary>
        /// Both ends are found at the same station but at different offsets, so the bar runs across
        /// the alignment, as a stop bar or stripe does.
        /// </summary>
        private static string DrawAlignmentSegment(
            Transaction tr,
            Database db,
            Alignment alignment,
            double station,
            double startOffset,
            double endOffset,
            double width,
            string layer)
        {
            var start = AlignmentPointLocator.LocatePoint(alignment, station, startOffset);
            var end = AlignmentPointLocator.LocatePoint(alignment, station, endOffset);
            return DrawWidePolyline(tr, db, start, end, width, layer);
        }

        private static void WriteLayer(
            Transaction tr,
            Database db,
            string name,
            short color)
        {
            // Blank names are skipped so no unnamed layer is requested.
            if (string.IsNullOrWhiteSpace(name))
                return;
            _ = PolylineHelpers.GetOrCreateLayer(tr, db, name, color);
        }

        /// <summary>
        /// Returns layers[key] when key and its value are non-blank. Otherwise fallback is tried as
        /// a key, and if that is missing too, the fallback text itself becomes the layer name.
        /// Example: key "stopBar" absent and fallback "crosswalk" absent gives "crosswalk".
        /// </summary>
        private static string LookupOrDefault(
            Dictionary<string, string> layers,
            string key,
            string fallback)
        {
            if (!string.IsNullOrWhiteSpace(key) &&
                layers.TryGetValue(key, out var layer) &&
                !string.IsNullOrWhiteSpace(layer))
                return layer;
            return layers.TryGetValue(fallback, out var fallbackLayer) ? fallbackLayer : fallback;
        }

        /// <summary>
        /// Works out the negative, positive and minor stations, exposes them through the out
        /// parameters, and builds crossing specs. Crossings listed in the JSON win. Only if none of
        /// them is usable are default crossings made, one on the minor leg when IsRight is set and
        /// two on the major legs when IsMirrored is set.
        /// </summary>
        private static List<CrossingSpec> BuildCrosswalkEntries(
            Newtonsoft.Json.Linq.JObject junction,
            Autodesk.Civil.DatabaseServices.Alignment major,
            Autodesk.Civil.DatabaseServices.Alignment minor,
            ApproachContext context,
            CrosswalkSettings settings,
            RampOptions options,
            double offset,
            double radius,
            double searchLength,
            out double negativeStation,
            out double positiveStation,
            out double minorStation)
        {
            var sideSign = GetSideSign(major, minor, context, offset);
            // The search reaches at least 10 units. For example, radius 6 gives max(8, 10) = 10,
            // and radius 12 gives 14.
            var searchRange = Math.Max(radius + 2d, 10d);
            var band = ComputeStationBounds(major, minor, context, searchRange, searchLength);
            // The station band is published first so callers get stations even when the fillet
            // tips can't be resolved.
            negativeStation = band.NegativeOffset;
            positiveStation = band.PositiveOffset;
            minorStation = band.Tangent;

            ComputeFilletOffsets(major, minor, band.NegativeOffset, band.PositiveOffset, band.Tangent, sideSign * offset, offset,
                out var filletStart, out var filletEnd);
            // When the fillet tips resolve, their stations replace the band values, so every
            // crossing below is measured from the curb-face tips.
            if (ResolveFilletTips(major, minor, context, band, sideSign * offset, filletStart, filletEnd, radius,
                    out var tipNegative, out var tipPositive, out var tipMinor, out _))
            {
                negativeStation = tipNegative;
                positiveStation = tipPositive;
                minorStation = tipMinor;
            }

            // Any "crossings" array, even an empty one, turns on ramp alignment. It then also
            // governs the default crossings made when the array gives no entries.
            var alignToRamp = settings.IsReversed || options.Simplified || junction["crossings"] is JArray;
            var entries = new List<CrossingSpec>();
            var crossings = junction["crossings"] as JArray;

            if (crossings != null && crossings.Count > 0)
            {
                foreach (var crossing in crossings.OfType<JObject>())
                {
                    var id = crossing["id"]?.ToString() ?? "";
                    // With no explicit leg, the leg is inferred from the id. Entries whose id or
                    // leg stays blank are skipped.
                    var leg = crossing["leg"]?.ToString() ?? ClassifyMarkingKind(id);
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(leg))
                        continue;

                    var enabled = crossing["enabled"]?.Value<bool>() ?? true;
                    var width = crossing["crossingWidthM"]?.Value<double>() ?? settings.CrosswalkWidth;
                    // Setback precedence is curbSetbackM, then setbackM, then the settings' curb
                    // setback.
                    var setback = crossing["curbSetbackM"]?.Value<double>()
                        ?? crossing["setbackM"]?.Value<double>()
                        ?? settings.Offset;
                    var anchorMode = crossing["anchorMode"]?.ToString() ?? options.Anchor ?? "face_tip";

                    // Station precedence is a numeric curbFaceTpSta, then a numeric station, then
                    // the tip station for the leg. Non-numeric tokens are ignored.
                    var station = SelectOffset(leg, negativeStation, positiveStation, minorStation);
                    var tipToken = crossing["curbFaceTpSta"];
                    var stationToken = crossing["station"];
                    if (tipToken != null && (tipToken.Type == JTokenType.Float || tipToken.Type == JTokenType.Integer))
                        station = tipToken.Value<double>();
                    else if (stationToken != null && (stationToken.Type == JTokenType.Float || stationToken.Type == JTokenType.Integer))
                        station = stationToken.Value<double>();

                    var sign = GetSideSign(leg, context);
                    // Ramp-aligned placement steps out from the station by setback, then by half
                    // the width. Example: station 100, sign +1, setback 0.5, width 4 gives start
                    // 100.5 and center 102.5; on a negative leg the same numbers give 99.5 and
                    // 97.5.
                    var start = station + sign * setback;
                    var center = start + sign * (width * 0.5);
                    // Otherwise the center is placed relative to the stop bar, and start is taken
                    // back from it so that start and center stay half a width apart.
                    if (!alignToRamp)
                    {
                        center = ComputeMarkingOffset(leg, station, settings, context, width);
                        start = center - sign * (width * 0.5);
                    }

                    entries.Add(new CrossingSpec
                    {
                        Layer = id,
                        Family = NormalizeMarkingKind(leg),
                        IsDrawable = enabled,
                        Unit = anchorMode,
                        Value = station,
                        Min = setback,
                        Width = width,
                        Precision = start,
                        Center = center
                    });
                }

                // Entries are returned only when at least one listed crossing was usable;
                // otherwise control falls through to the defaults.
                if (entries.Count > 0)
                    return entries;
            }

            if (settings.IsRight)
            {
                // The minor crossing steps toward increasing station when the major alignment runs
                // forward, the same rule GetSideSign applies to "minor".
                var sign = context.MajorIsForward ? 1d : -1d;
                var start = minorStation + sign * settings.Offset;
                var center = alignToRamp
                    ? start + sign * (settings.CrosswalkWidth * 0.5)
                    : ComputeMarkingOffset("minor", minorStation, settings, context, settings.CrosswalkWidth);
                if (!alignToRamp)
                    start = center - sign * (settings.CrosswalkWidth * 0.5);

                entries.Add(new CrossingSpec
                {
                    Layer = "crosswalk_minor",
                    Family = "minor",
                    IsDrawable = true,
                    Unit = "face_tip",
                    Value = minorStation,
                    Min = settings.Offset,
                    Width = settings.CrosswalkWidth,
                    Precision = start,
                    Center = center
                });
            }

            if (settings.IsMirrored)
            {
                // Each tuple holds the id, leg, tip station and direction; the negative leg steps
                // backward and the positive leg forward from its tip.
                var majorLegs = new[]
                {
                    ("crosswalk_major_neg", "major_neg", negativeStation, -1d),
                    ("crosswalk_major_pos", "major_pos", positiveStation, 1d)
                };
                foreach (var (id, leg, station, sign) in majorLegs)
                {
                    var start = station + sign * settings.Offset;
                    var center = alignToRamp
                        ? start + sign * (settings.CrosswalkWidth * 0.5)
                        : ComputeMarkingOffset(leg, station, settings, context, settings.CrosswalkWidth);
                    if (!alignToRamp)
                        start = center - sign * (settings.CrosswalkWidth * 0.5);

                    entries.Add(new CrossingSpec
                    {
                        Layer = id,
                        Family = leg,
                        IsDrawable = true,
                        Unit = "face_tip",
                        Value = station,
                        Min = settings.Offset,
                        Width = settings.CrosswalkWidth,
                        Precision = start,
                        Center = center
                    });
                }
            }

            return entries;
        }

        /// <summary>
        /// Points the corner's matching station at the station of the crossing it serves. A blank
        /// ServeCrosswalk, an unknown id or an unmatched family leaves all three stations
        /// unchanged.
        /// </summary>
        private static void ApplyMarkingPosition(
            CornerSpec corner,
            System.Collections.Generic.Dictionary<string, CrossingSpec> crossings,
            ref double negativeStation,
            ref double positiveStation,
            ref double minorStation)
        {
            if (string.IsNullOrWhiteSpace(corner.ServeCrosswalk))
                return;
            if (!crossings.TryGetValue(corner.ServeCrosswalk, out var crossing))
                return;
            var station = crossing.Value;
            var crossingType = crossing.Family ?? "";
            // "minor" must match exactly, ignoring case, while neg and pos match as substrings;
            // neg is tested first, so a family holding both counts as negative.
            if (crossingType.Equals("minor", StringComparison.OrdinalIgnoreCase))
            {
                minorStation = station;
                return;
            }
            if (crossingType.IndexOf("neg", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                negativeStation = station;
                return;
            }
            if (crossingType.IndexOf("pos", StringComparison.OrdinalIgnoreCase) >= 0)
                positiveStation = station;
        }

        /// <summary>
        /// Guesses a leg from a crossing id. "minor" is tested before neg/pos, so "xw_minor_0"
        /// gives "minor"; "_0" maps to the negative major leg and "_1" to the positive. Anything
        /// else gives "", which leads BuildCrosswalkEntries to skip the entry.
        /// </summary>
        private static string ClassifyMarkingKind(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "";
            var value = id.ToLowerInvariant();
            if (value.Contains("minor"))
                return "minor";
            if (value.Contains("neg") || value.Contains("_0"))
                return "major_neg";
            if (value.Contains("pos") || value.Contains("_1"))
                return "major_pos";
            return "";
        }

        /// <summary>
        /// Reduces leg spellings to minor, major_neg or major_pos. A bare "major" counts as the
        /// negative leg, and unrecognised text comes back trimmed and lowercased.
        /// </summary>
        private static string NormalizeMarkingKind(string kind)
        {
            var value = (kind ?? "").Trim().ToLowerInvariant();
            if (value == "minor" || value == "min")
                return "minor";
            if (value.Contains("neg") || value == "major_0" || value == "maj_neg")
                return "major_neg";
            if (value.Contains("pos") || value == "major_1" || value == "maj_pos")
                return "major_pos";
            if (value == "major")
                return "major_neg";
            return value;
        }

        /// <summary>
        /// Only "minor" and "major_pos" are singled out; every other kind, including unrecognised
        /// ones, takes the negative station.
        /// </summary>
        private static double SelectOffset(string kind, double negativeStation, double positiveStation, double minorStation)
        {
            var normalized = NormalizeMarkingKind(kind);
            if (normalized == "minor")
                return minorStation;
            return normalized == "major_pos" ? positiveStation : negativeStation;
        }

        /// <summary>
        /// The minor leg's direction follows the major alignment's direction. Major legs step
        /// outward: +1 on the positive side and −1 otherwise.
        /// </summary>
        private static double GetSideSign(string kind, ApproachContext context)
        {
            var normalized = NormalizeMarkingKind(kind);
            if (normalized == "minor")
                return context.MajorIsForward ? 1.0 : -1.0;
            return normalized == "major_pos" ? 1.0 : -1.0;
        }

        /// <summary>
        /// Finds the crossing center from the stop bar. It first moves StopBarOffset away from the
        /// station, then Sweep plus half the width toward or away from the junction, as Family
        /// says. Example: major_neg, station 50, StopBarOffset 1.5, Sweep 1.2, width 4,
        /// "toward_junction" gives 48.5 + 3.2 = 51.7.
        /// </summary>
        private static double ComputeMarkingOffset(
            string kind,
            double station,
            CrosswalkSettings settings,
            ApproachContext context,
            double width)
        {
            var normalized = NormalizeMarkingKind(kind);
            if (normalized == "minor")
            {
                var t0 = context.MajorIsForward ? station + settings.StopBarOffset : station - settings.StopBarOffset;
                double sign0 = context.MajorIsForward ? -1.0 : 1.0;
                // Any Family other than "toward_junction" flips the sweep direction, placing the
                // crossing on the far side of the stop bar.
                if (!string.Equals(settings.Family, "toward_junction", StringComparison.OrdinalIgnoreCase))
                    sign0 = -sign0;
                return t0 + sign0 * (settings.Sweep + width * 0.5);
            }
            if (normalized == "major_neg")
            {
                var t = station - settings.StopBarOffset;
                var sign = string.Equals(settings.Family, "toward_junction", StringComparison.OrdinalIgnoreCase) ? 1.0 : -1.0;
                return t + sign * (settings.Sweep + width * 0.5);
            }
            // Every remaining kind is handled as major_pos. Example: station 80 with the same
            // values gives 81.5 − 3.2 = 78.3.
            var t2 = station + settings.StopBarOffset;
            var sign2 = string.Equals(settings.Family, "toward_junction", StringComparison.OrdinalIgnoreCase) ? -1.0 : 1.0;
            return t2 + sign2 * (settings.Sweep + width * 0.5);
        }

        /// <summary>
        /// Reads "markings.stopLine" and "markings.crosswalk" when they are objects. Missing blocks
        /// or keys fall back to the built-in defaults, so a junction with no markings still gets
        /// enabled stop bars and crosswalks on every approach.
        /// </summary>
        private static CrosswalkSettings ParseCrosswalkSettings(Newtonsoft.Json.Linq.JObject junction)
        {
            var markings = junction["markings"] is Newtonsoft.Json.Linq.JObject obj ? obj : null;
            var stopJo = markings?["stopLine"] as Newtonsoft.Json.Linq.JObject;
            var walkJo = markings?["crosswalk"] as Newtonsoft.Json.Linq.JObject;
            // Stop-line setback precedence is the nested setbackFromTangentPointM, then
            // stopLineSetbackM, then stopBarSetbackM at the top level, then 1.5.
            var stopSetback = stopJo?["setbackFromTangentPointM"]?.Value<double>() ?? junction["stopLineSetbackM"]?.Value<double>() ?? junction["stopBarSetbackM"]?.Value<double>() ?? 1.5;
            var stopWidth = walkJo?["crossingWidthM"]?.Value<double>() ?? junction["crosswalkWidthM"]?.Value<double>() ?? 4.0;
            return new CrosswalkSettings
            {
                StopBarEnabled = stopJo?["enabled"]?.Value<bool>() ?? true,
                CrosswalkEnabled = walkJo?["enabled"]?.Value<bool>() ?? true,
                StopBarOffset = stopSetback,
                StopBarWidth = stopJo?["widthM"]?.Value<double>() ?? 0.45,
                CrosswalkWidth = stopWidth,
                Radius = walkJo?["stripeWidthM"]?.Value<double>() ?? 0.5,
                Angle = walkJo?["stripeGapM"]?.Value<double>() ?? 0.5,
                Sweep = walkJo?["setbackFromStopLineM"]?.Value<double>() ?? 1.2,
                Kind = walkJo?["pattern"]?.ToString() ?? "continental",
                Family = walkJo?["placeRelativeToStop"]?.ToString() ?? "toward_junction",
                IsReversed = walkJo?["alignToRamp"]?.Value<bool>() ?? false,
                Offset = walkJo?["curbSetbackM"]?.Value<double>() ?? 0.0,
                IsRight = walkJo?["onMinor"]?.Value<bool>() ?? true,
                IsMirrored = walkJo?["onMajorApproaches"]?.Value<bool>() ?? true,
                StopBarLayer = stopJo?["layerKey"]?.ToString() ?? "stopBar",
                CrosswalkLayer = walkJo?["layerKey"]?.ToString() ?? "crosswalk"
            };
        }
    }
}
