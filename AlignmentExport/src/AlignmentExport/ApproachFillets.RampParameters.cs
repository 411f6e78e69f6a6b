/*
 * Turns a JSON request into a RampOptions object for pedestrian curb ramps and supplies small
 * geometry and lookup helpers around Civil 3D alignments. BuildRampParameters first picks a ramp
 * section from the input and merges any curbRamps overrides into it. It then merges a user detail
 * file, fills default values when the fhwa method is chosen, and reads each key with fallbacks.
 * The merge steps modify the chosen JObject in place and return it, so the order of calls decides
 * which source wins. The remaining helpers cover station and offset lookup, chord direction, line
 * intersection, point parsing, clamping, finding an alignment by name and grouping role codes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        private static RampOptions BuildRampParameters(JObject input, Dictionary<string, string> layerNames)
        {
            JObject config;
            // The first of pedRamps, rampDetail or sidewalkRamps that is a JSON object is used as
            // the base. This is the same instance held in input, so the merges below write into
            // the input's own section.
            config = (input["pedRamps"] as JObject) ?? (input["rampDetail"] as JObject) ?? (input["sidewalkRamps"] as JObject) ?? new JObject();
            if (input["curbRamps"] is JObject curbRamps)
            {
                // Values from curbRamps replace matching base keys and arrays are replaced whole,
                // but explicit nulls in curbRamps do not clear base values.
                config.Merge(curbRamps, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }
            // The user detail file is merged before defaults are applied, so a file that sets
            // method or detailSource can still switch on the fhwa defaults. Defaults then fill
            // only keys that are still absent.
            config = MergeUserDetail(config);
            config = ApplyFhwaDefaults(config);

            var warning = (config["detectableWarning"] as JObject) ?? new JObject();
            var layerMap = config["layerMap"] as JObject;
            // The layer fallback chain is the layerNames entry "pedRamp", then a fixed layer name.
            // The outline layer in turn falls back to layerMap.outline, then config.layer, then
            // this value.
            string fallbackLayer = (layerNames != null && layerNames.TryGetValue("pedRamp", out var pedRampLayer)) ? pedRampLayer : "C-ROAD-SWLK-N";
            string outlineLayer = layerMap?["outline"]?.ToString() ?? config["layer"]?.ToString() ?? fallbackLayer;
            string landingLayer = layerMap?["landing"]?.ToString() ?? outlineLayer;
            string flaresLayer = layerMap?["flares"]?.ToString() ?? outlineLayer;
            // For the warning layer, the detectableWarning object's own layer wins over
            // layerMap.detectableWarning.
            string warningLayer = warning["layer"]?.ToString() ?? layerMap?["detectableWarning"]?.ToString() ?? outlineLayer;

            // An explicit config.enabled takes precedence over the top-level drawPedRamps flag. If
            // neither is present, ramps are disabled.
            bool enabled = config["enabled"]?.Value<bool>() ?? input["drawPedRamps"]?.Value<bool>() ?? false;
            string method = config["method"]?.ToString() ?? "aashto_default";
            string detailSource = config["detailSource"]?.ToString()
                         ?? (string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                             ? "fhwa_default"
                             : "aashto_default");
            string rampType = config["rampType"]?.ToString() ?? "perpendicular";

            string[] roles;
            var cornerArray = config["corners"] as JArray;
            // An empty or missing corners array falls back to the two roles near_neg and near_pos.
            if (cornerArray is { Count: > 0 })
            {
                roles = cornerArray.Select(v => v.ToString()).ToArray();
            }
            else
            {
                roles = new[] { "near_neg", "near_pos" };
            }

            var corners = Array.Empty<CornerSpec>();
            var placementArray = config["placements"] as JArray;
            if (placementArray is { Count: > 0 })
            {
                // Non-object entries in placements are skipped. The station is the first of
                // stationStart, stationMid or stationEnd that holds a value, and null otherwise.
                corners = placementArray.OfType<JObject>().Select(c => new CornerSpec
                {
                    role = c["role"]?.ToString() ?? "near_neg",
                    side = c["side"]?.ToString()?.ToLowerInvariant(),
                    index = c["index"]?.Value<int>() ?? 0,
                    station = c["stationStart"]?.Value<double?>()
                        ?? c["stationMid"]?.Value<double?>()
                        ?? c["stationEnd"]?.Value<double?>()
                }).ToArray();
            }

            // An explicit JSON null and a missing key both give a null angle here. The same holds
            // for the warning width.
            double? angleDeg = config["angleDeg"]?.Type == JTokenType.Null ? null : config["angleDeg"]?.Value<double>();
            double? warningWidth = warning["widthM"]?.Type == JTokenType.Null ? null : warning["widthM"]?.Value<double>();
            double preferredSlope = config["preferredRunningSlope"]?.Value<double>() ?? config["runningSlope"]?.Value<double>() ?? 0.071;
            double maxSlope = config["maxRunningSlope"]?.Value<double>() ?? 0.083;
            double curbRise = config["curbRiseM"]?.Value<double>() ?? 0.15;
            bool isFhwa = string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(detailSource, "fhwa_default", StringComparison.OrdinalIgnoreCase);
            // A numeric rampLengthM is used as given, while a string or null value is ignored.
            // Otherwise fhwa mode derives the length as rise over slope, for example 0.15 / 0.071
            // ≈ 2.11 m. All other cases use 1.8 m.
            double rampLength = (config["rampLengthM"] is JToken rl && rl.Type != JTokenType.Null && rl.Type != JTokenType.String)
                ? rl.Value<double>()
                : isFhwa && preferredSlope > 1e-6 ? curbRise / preferredSlope : 1.8;
            // Diagonal ramps default to a 1.22 m bottom clear space. Other ramp types default to
            // 0.
            double clearSpaceBottom = config["clearSpaceBottomM"]?.Value<double>()
                         ?? (string.Equals(rampType, "diagonal", StringComparison.OrdinalIgnoreCase) ? 1.22 : 0.0);

            // The config keys land in option fields whose names differ from the keys. For example,
            // CurbWidth receives the computed ramp length, RampLength receives the preferred
            // slope, and the four layer names go into Role, Family, Tag and Mode.
            var options = new RampOptions
            {
                UseCurbLine = enabled,
                Name = method,
                Kind = rampType,
                Orientation = detailSource,
                Roles = roles,
                Corners = corners,
                CurbRadius = config["rampWidthM"]?.Value<double>() ?? (isFhwa ? 1.5 : 1.5),
                CurbWidth = rampLength,
                CurbHeight = curbRise,
                RampLength = preferredSlope,
                RampWidth = maxSlope,
                EpOffset = config["crossSlopeMax"]?.Value<double>() ?? 0.02,
                SidewalkWidth = config["flareWidthM"]?.Value<double>() ?? 0.9,
                SidewalkDepth = config["flareRate"]?.Value<double>() ?? 0.1,
                EpWidth = config["landingDepthM"]?.Value<double>() ?? 1.2,
                LaneWidth = config["landingWidthM"]?.Value<double>() ?? 1.2,
                CurbFaceWidth = clearSpaceBottom,
                Caption = config["orientation"]?.ToString() ?? "toward_crosswalk",
                CurbReturnLength = angleDeg,
                Mirror = config["rampAtCurb"]?.Value<bool>() ?? true,
                CurbBackOffset = config["curbLineOffsetM"]?.Value<double>() ?? 0.0,
                Simplified = config["crosswalkAlignToRamp"]?.Value<bool>() ?? true,
                Origin = config["geometryMode"]?.ToString() ?? "cut_curb_draw_back",
                Note = config["cutSpanMode"]?.ToString() ?? "crossing",
                RampRise = config["cutWidthM"]?.Type == JTokenType.Float || config["cutWidthM"]?.Type == JTokenType.Integer
                    ? (double?)config["cutWidthM"]!.Value<double>()
                    : null,
                Surface = config["curbEdgeMode"]?.ToString() ?? "follow_curb",
                EdgeSampleCount = config["curbEdgeSampleCount"]?.Value<int>() ?? 12,
                Anchor = config["anchorMode"]?.ToString() ?? "face_tip",
                LaneCount = config["offsetFromCurbFaceM"]?.Value<double>() ?? 0.0,
                LanesEachSide = config["offsetFromCrosswalkM"]?.Value<double>() ?? 0.0,
                UseSidewalk = config["drawOutline"]?.Value<bool>() ?? true,
                ShowLabels = config["drawFlares"]?.Value<bool>() ?? true,
                IncludeCurbBack = config["drawLanding"]?.Value<bool>() ?? true,
                CurbReturn = warning["enabled"]?.Value<bool>() ?? true,
                Style = warning["pattern"]?.ToString() ?? "truncated_domes",
                CornerRadius = warning["depthM"]?.Value<double>() ?? 0.61,
                CurbReturnRadius = warningWidth,
                SidewalkOuterOffset = warning["setbackFromCurbM"]?.Value<double>() ?? 0.15,
                CurbTipOffset = warning["domeSpacingM"]?.Value<double>() ?? 0.15,
                Priority = (short)(warning["colorIndex"]?.Value<int>() ?? 30),
                Role = outlineLayer,
                Family = landingLayer,
                Tag = flaresLayer,
                Mode = warningLayer
            };
            return options;
        }

        /// <summary>
        /// Fills fhwa-mode defaults only when method is fhwa_curb_ramp or detailSource is
        /// fhwa_default, compared case-insensitively. Any other config is returned untouched, and a
        /// null config becomes an empty object.
        /// </summary>
        private static JObject ApplyFhwaDefaults(JObject source)
        {
            var cfg = source;
            if (cfg == null)
            {
                return new JObject();
            }

            var method = cfg["method"]?.ToString() ?? "";
            var detailSource = cfg["detailSource"]?.ToString() ?? "";
            var fhwa = string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(detailSource, "fhwa_default", StringComparison.OrdinalIgnoreCase);
            if (!fhwa)
            {
                return cfg;
            }

            SetIfMissing("method", "fhwa_curb_ramp", ref cfg);
            SetIfMissing("detailSource", "fhwa_default", ref cfg);
            SetIfMissing("rampType", "perpendicular", ref cfg);
            SetIfMissing("orientation", "toward_crosswalk", ref cfg);
            SetIfMissing("preferredRunningSlope", 0.071, ref cfg);
            // runningSlope is seeded from preferredRunningSlope, so this line must follow the
            // preferredRunningSlope default above. A user value of 0.06 therefore also becomes the
            // running slope when that is unset.
            SetIfMissing("runningSlope", cfg["preferredRunningSlope"] ?? (JToken)0.071, ref cfg);
            SetIfMissing("maxRunningSlope", 0.083, ref cfg);
            SetIfMissing("curbRiseM", 0.15, ref cfg);
            SetIfMissing("crossSlopeMax", 0.02, ref cfg);
            SetIfMissing("landingDepthM", 1.2, ref cfg);
            SetIfMissing("landingWidthM", 1.2, ref cfg);
            SetIfMissing("flareRate", 0.1, ref cfg);
            SetIfMissing("crosswalkAlignToRamp", true, ref cfg);
            SetIfMissing("drawLanding", true, ref cfg);
            SetIfMissing("drawFlares", true, ref cfg);
            // The bottom clear-space default depends on the rampType resolved just above. A
            // missing rampType has already become perpendicular, so it gets no clear space.
            if (string.Equals(cfg["rampType"]?.ToString(), "diagonal", StringComparison.OrdinalIgnoreCase))
            {
                SetIfMissing("clearSpaceBottomM", 1.22, ref cfg);
            }

            // A missing or non-object detectableWarning is replaced by a new object attached to
            // cfg. Its keys are filled when absent or explicitly null. widthM is left unset, so
            // the warning width stays null downstream.
            var dw = cfg["detectableWarning"] as JObject;
            if (dw == null)
            {
                dw = new JObject();
                cfg["detectableWarning"] = dw;
            }
            if (dw["enabled"] == null || dw["enabled"]!.Type == JTokenType.Null)
            {
                dw["enabled"] = true;
            }
            if (dw["pattern"] == null || dw["pattern"]!.Type == JTokenType.Null)
            {
                dw["pattern"] = "truncated_domes";
            }
            if (dw["depthM"] == null || dw["depthM"]!.Type == JTokenType.Null)
            {
                dw["depthM"] = 0.61;
            }
            if (dw["setbackFromCurbM"] == null || dw["setbackFromCurbM"]!.Type == JTokenType.Null)
            {
                dw["setbackFromCurbM"] = 0.15;
            }
            // A source note is written only when defaultsFrom is absent, so a caller's value is
            // kept.
            if (cfg["defaultsFrom"] == null)
            {
                cfg["defaultsFrom"] = "FHWA SIIG Ch.3 §3.5.2–3.5.3 Table 9–10 / Fig.18–22 — https://www.fhwa.dot.gov/publications/research/safety/04091/03.cfm; PROWAG R304";
            }

            return cfg;
        }

        /// <summary>
        /// Merges an external JSON file over the config only when detailSource is user_detail,
        /// compared case-insensitively. A blank or missing userDetailPath, or a file that does not
        /// exist, leaves the config unchanged.
        /// </summary>
        private static JObject MergeUserDetail(JObject config)
        {
            if (config == null)
            {
                return new JObject();
            }

            var source = config["detailSource"]?.ToString() ?? "aashto_default";
            if (!string.Equals(source, "user_detail", StringComparison.OrdinalIgnoreCase))
            {
                return config;
            }

            var userPath = config["userDetailPath"]?.ToString();
            if (string.IsNullOrWhiteSpace(userPath) || !File.Exists(userPath))
            {
                return config;
            }

            try
            {
                var userCfg = JObject.Parse(File.ReadAllText(userPath));
                // The file's curbRamps section is preferred, then pedRamps, then the whole file.
                // File values override config values except where they are null.
                var userRaw = (userCfg["curbRamps"] as JObject)
                              ?? (userCfg["pedRamps"] as JObject)
                              ?? userCfg;
                config.Merge(userRaw, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }
            catch
            {
            }

            return config;
        }

        /// <summary>
        /// Returns false, with station and offset both 0, whenever StationOffset throws. Callers
        /// must check the result before using the values.
        /// </summary>
        private static bool TryGetStationOffset(Alignment alignment, Point3d point, out double station, out double offset)
        {
            station = offset = 0;
            try
            {
                double stationLocal = 0, offsetLocal = 0;
                alignment.StationOffset(point.X, point.Y, ref stationLocal, ref offsetLocal);
                station = stationLocal;
                offset = offsetLocal;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the unit direction of the chord between points 0.5 before and 0.5 after the
        /// station, clamped to the alignment's range. At station 10 the chord runs from 10.5 back
        /// to 9.5, and at the start station it runs from the start to start + 0.5.
        /// </summary>
        private static Vector3d GetAlignmentNormal(Alignment alignment, double station)
        {
            double before = ClampValue(station - 0.5, alignment.StartingStation, alignment.EndingStation);
            double after = ClampValue(station + 0.5, alignment.StartingStation, alignment.EndingStation);
            // If clamping collapses the window, the chord is retried from the start station over
            // up to one unit. If that is still degenerate, the X axis is returned.
            if (Math.Abs(after - before) < 1e-06)
            {
                before = alignment.StartingStation;
                after = Math.Min(alignment.EndingStation, before + 1.0);
            }

            Vector3d direction = AlignmentPointLocator.LocatePoint(alignment, after, 0.0) - AlignmentPointLocator.LocatePoint(alignment, before, 0.0);
            if (!(direction.Length < 1e-9))
            {
                return direction.GetNormal();
            }

            return Vector3d.XAxis;
        }

        /// <summary>
        /// Intersects two lines in the XY plane and ignores Z. Parallel directions, where the 2D
        /// cross product is near 0, return false. t is not limited to positive values, so the point
        /// may lie behind origin1. Example: origin1 (0,0) direction (1,0) and origin2 (2,-1)
        /// direction (0,1) give cross 1, t 2 and the point (2,0).
        /// </summary>
        private static bool TryIntersectRays(Point3d origin1, Vector3d direction1, Point3d origin2, Vector3d direction2, out Point3d intersection)
        {
            intersection = Point3d.Origin;
            double cross = direction1.X * direction2.Y - direction1.Y * direction2.X;
            if (Math.Abs(cross) < 1e-9)
            {
                return false;
            }

            double t = ((origin2.X - origin1.X) * direction2.Y - (origin2.Y - origin1.Y) * direction2.X) / cross;
            intersection = origin1 + direction1 * t;
            return true;
        }

        /// <summary>
        /// Needs a JSON object with both x and y keys, and anything else yields null. The resulting
        /// point is always placed at Z 0.
        /// </summary>
        private static Point3d? ParsePoint(JToken token)
        {
            if (token is JObject jObject && jObject["x"] != null && jObject["y"] != null)
            {
                return new Point3d(jObject["x"]!.Value<double>(), jObject["y"]!.Value<double>(), 0.0);
            }

            return null;
        }

        /// <summary>
        /// Expects min to be no greater than max. A value equal to a bound is returned unchanged.
        /// </summary>
        private static double ClampValue(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Returns the first alignment whose name matches case-insensitively. It returns
        /// ObjectId.Null when nothing matches or when there is no active Civil document.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            var civilDocument = CivilApplication.ActiveDocument;
            if (civilDocument == null)
            {
                return ObjectId.Null;
            }

            foreach (ObjectId alignmentId in civilDocument.GetAlignmentIds())
            {
                Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                if (alignment != null && string.Equals((alignment).Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return alignmentId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Sorts diagnostic codes into groups by prefix or exact value. A code matching no rule is
        /// dropped. The adjacency group keeps at most the first 80 matches, in input order.
        /// </summary>
        private static object ExtractRoles(List<string> codes)
        {
            return new
            {
                deterministic = codes.Where(b => b.StartsWith("DETERMINISTIC_")).ToList(),
                professionalTermination = codes.Where(b => b.StartsWith("TERMINATION")).ToList(),
                algorithmVerified = codes.Where(b => b.StartsWith("ACTUAL_ALGORITHM_") || b == "REPAIR_REPLAY").ToList(),
                jitter = codes.Where(b => b.StartsWith("MICRO_JITTER_")).ToList(),
                faceOrientation = codes.Where(b => b.StartsWith("FACE_HEADING_")).ToList(),
                adjacency = codes.Where(b => b == "MERGED_COINCIDENT_VERTEX" || b.StartsWith("VISIBLE_LENGTH_")).Take(80).ToList()
            };
        }

        /// <summary>
        /// Only the name is upper-cased, so the parts must already be upper case to match. For
        /// example, "swlk" never matches while "SWLK" does. name must not be null.
        /// </summary>
        private static bool ContainsAnyPart(string name, params string[] parts)
        {
            var upper = name.ToUpperInvariant();
            return parts.Any(p => upper.Contains(p));
        }

        /// <summary>
        /// Serializes each item to a JObject and collects its non-empty role values in input order.
        /// Items without a role are skipped, and duplicate roles are kept.
        /// </summary>
        private static string[] ExtractRoles(List<object> items)
        {
            var names = new List<string>();
            foreach (var item in items)
            {
                var jo = JObject.FromObject(item);
                var role = jo["role"]?.ToString();
                if (!string.IsNullOrEmpty(role))
                {
                    names.Add(role);
                }
            }

            return names.ToArray();
        }
    }
}
