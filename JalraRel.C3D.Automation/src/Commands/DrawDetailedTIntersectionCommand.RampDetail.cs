/*
 * Builds the pedestrian curb-ramp settings record from the intersection's JSON configuration and
 * supplies small alignment and 2D geometry helpers. LoadPedRampDetail picks the ramp sub-object
 * and overlays a "curbRamps" block on it. It then runs MergeUserDetailIfRequested and
 * HydrateFhwaCurbRampDefaults in that order, so a user file can switch the method before FHWA
 * defaults are filled in. Finally it resolves each field through a chain of fallbacks. Both
 * helpers edit the JObject in place, so the caller's raw configuration ends up holding the merged
 * and defaulted values.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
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
        /// Reads ramp settings into a PedRampDetail, taking each value from the merged JSON and
        /// otherwise using a built-in default; absent or empty input still yields a complete record
        /// with Enabled false.
        /// </summary>
        private static PedRampDetail LoadPedRampDetail(
            JObject raw,
            Dictionary<string, string> layers)
        {
            // The first of the three keys holding an object wins; later ones are ignored, not
            // merged.
            JObject nested = raw["pedRamps"] as JObject
                ?? raw["rampDetail"] as JObject
                ?? raw["sidewalkRamps"] as JObject
                ?? new JObject();
            // A "curbRamps" object overrides keys of the chosen block; arrays such as corners are
            // replaced whole and null values in it do not erase existing settings.
            if (raw["curbRamps"] is JObject extra)
            {
                nested.Merge(extra, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }
            // The user file is merged first so that a detailSource or method it sets can trigger
            // the FHWA defaults on the next line; hydration only fills gaps, so user values win.
            nested = MergeUserDetailIfRequested(nested);
            nested = HydrateFhwaCurbRampDefaults(nested);
            JObject dw = nested["detectableWarning"] as JObject ?? new JObject();
            JObject lm = nested["layerMap"] as JObject;
            // Layer precedence: the explicit layerMap entry, then the block's "layer", then the
            // caller's "pedRamp" layer, then the fixed fallback name; landing, flares and warning
            // layers default to the outline layer.
            string defaultLayer = layers != null && layers.TryGetValue("pedRamp", out var pedRampLayer)
                ? pedRampLayer
                : "C-ROAD-SWLK-N";
            string outlineLayer = lm?["outline"]?.ToString() ?? nested["layer"]?.ToString() ?? defaultLayer;
            string landingLayer = lm?["landing"]?.ToString() ?? outlineLayer;
            string flaresLayer = lm?["flares"]?.ToString() ?? outlineLayer;
            // A layer set inside detectableWarning takes priority over the layerMap entry.
            string dwLayer = dw["layer"]?.ToString() ?? lm?["detectableWarning"]?.ToString() ?? outlineLayer;

            // Drawing stays off unless the block's "enabled" or the top-level "drawPedRamps" flag
            // says otherwise.
            bool enabled = nested["enabled"]?.Value<bool>() ?? raw["drawPedRamps"]?.Value<bool>() ?? false;
            string method = nested["method"]?.ToString() ?? "aashto_default";
            string detailSource = nested["detailSource"]?.ToString()
                ?? (string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                    ? "fhwa_default"
                    : "aashto_default");
            string rampType = nested["rampType"]?.ToString() ?? "perpendicular";

            // A missing or empty corners array falls back to the two near corners.
            JArray cornersArr = nested["corners"] as JArray;
            string[] corners = cornersArr != null && cornersArr.Count > 0
                ? cornersArr.Select(static t => t.ToString()).ToArray()
                : new[] { "near_neg", "near_pos" };
            PedRampPlacement[] placements = Array.Empty<PedRampPlacement>();
            JArray placeArr = nested["placements"] as JArray;
            if (placeArr != null && placeArr.Count > 0)
            {
                // Entries that are not JSON objects are skipped; orientation and anchorMode fall
                // back to the block-level value, then to the default.
                placements = placeArr.OfType<JObject>().Select((o) => new PedRampPlacement
                {
                    Id = o["id"]?.ToString(),
                    Corner = o["corner"]?.ToString(),
                    Face = o["face"]?.ToString(),
                    Side = o["side"]?.ToString(),
                    ServeCrosswalk = o["serveCrosswalk"]?.ToString(),
                    Orientation = o["orientation"]?.ToString()
                        ?? nested["orientation"]?.ToString()
                        ?? "toward_crosswalk",
                    IntoRoad = o["intoRoad"]?.ToString(),
                    AnchorMode = o["anchorMode"]?.ToString()
                        ?? nested["anchorMode"]?.ToString()
                        ?? "face_tip",
                    RampAtCurb = o["rampAtCurb"]?.Type == JTokenType.Boolean
                        ? o["rampAtCurb"].Value<bool>()
                        : (bool?)null
                }).ToArray();
            }

            // An explicit JSON null counts as absent, so angle and warning width stay null rather
            // than becoming zero.
            double? angleDeg = nested["angleDeg"] != null && nested["angleDeg"].Type != JTokenType.Null
                ? nested["angleDeg"].Value<double>()
                : (double?)null;
            double? dwWidth = dw["widthM"] != null && dw["widthM"].Type != JTokenType.Null ? dw["widthM"].Value<double>() : (double?)null;
            // preferredRunningSlope is read before runningSlope, so when both are present the
            // preferred one is used.
            double runningSlope = nested["preferredRunningSlope"]?.Value<double>()
                ?? nested["runningSlope"]?.Value<double>()
                ?? 0.071;
            double maxRunningSlope = nested["maxRunningSlope"]?.Value<double>() ?? 0.083;
            double curbRise = nested["curbRiseM"]?.Value<double>() ?? DefaultCurbFaceWidthM;
            // FHWA behaviour applies when either the method or the detail source names it,
            // matching the test in HydrateFhwaCurbRampDefaults.
            bool fhwa = string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(detailSource, "fhwa_default", StringComparison.OrdinalIgnoreCase);
            double rampLength;
            // A numeric rampLengthM is used as given; a string or null value is ignored and the
            // length is derived instead.
            if (nested["rampLengthM"] != null
                && nested["rampLengthM"].Type != JTokenType.Null
                && nested["rampLengthM"].Type != JTokenType.String)
            {
                rampLength = nested["rampLengthM"].Value<double>();
            }
            else if (fhwa && runningSlope > 1e-6)
                rampLength = curbRise / runningSlope;
            else
                rampLength = DefaultSidewalkWidthM;
            // Diagonal ramps get a 1.22 m bottom clear space unless one is configured; other types
            // default to none.
            double clearSpaceBottom = nested["clearSpaceBottomM"]?.Value<double>()
                ?? (string.Equals(rampType, "diagonal", StringComparison.OrdinalIgnoreCase) ? 1.22 : 0);
            return new PedRampDetail
            {
                Enabled = enabled,
                Method = method,
                RampType = rampType,
                DetailSource = detailSource,
                Corners = corners,
                Placements = placements,
                RampWidthM = nested["rampWidthM"]?.Value<double>() ?? (fhwa ? 1.5 : 1.5),
                RampLengthM = rampLength,
                CurbRiseM = curbRise,
                PreferredRunningSlope = runningSlope,
                MaxRunningSlope = maxRunningSlope,
                CrossSlopeMax = nested["crossSlopeMax"]?.Value<double>() ?? 0.02,
                FlareWidthM = nested["flareWidthM"]?.Value<double>() ?? 0.9,
                FlareRate = nested["flareRate"]?.Value<double>() ?? 0.10,
                LandingDepthM = nested["landingDepthM"]?.Value<double>() ?? 1.2,
                LandingWidthM = nested["landingWidthM"]?.Value<double>() ?? 1.2,
                ClearSpaceBottomM = clearSpaceBottom,
                Orientation = nested["orientation"]?.ToString() ?? "toward_crosswalk",
                AngleDeg = angleDeg,
                RampAtCurb = nested["rampAtCurb"]?.Value<bool>() ?? true,
                CurbLineOffsetM = nested["curbLineOffsetM"]?.Value<double>() ?? 0.0,
                CrosswalkAlignToRamp = nested["crosswalkAlignToRamp"]?.Value<bool>() ?? true,
                GeometryMode = nested["geometryMode"]?.ToString() ?? "cut_curb_draw_back",
                CutSpanMode = nested["cutSpanMode"]?.ToString() ?? "crossing",
                CutWidthM = nested["cutWidthM"]?.Type is JTokenType.Float or JTokenType.Integer
                    ? nested["cutWidthM"].Value<double>()
                    : (double?)null,
                CurbEdgeMode = nested["curbEdgeMode"]?.ToString() ?? "follow_curb",
                CurbEdgeSampleCount = nested["curbEdgeSampleCount"]?.Value<int>() ?? 12,
                AnchorMode = nested["anchorMode"]?.ToString() ?? "face_tip",
                OffsetFromCurbFaceM = nested["offsetFromCurbFaceM"]?.Value<double>() ?? 0.0,
                OffsetFromCrosswalkM = nested["offsetFromCrosswalkM"]?.Value<double>() ?? 0.0,
                DrawOutline = nested["drawOutline"]?.Value<bool>() ?? true,
                DrawFlares = nested["drawFlares"]?.Value<bool>() ?? true,
                DrawLanding = nested["drawLanding"]?.Value<bool>() ?? true,
                DwEnabled = dw["enabled"]?.Value<bool>() ?? true,
                DwPattern = dw["pattern"]?.ToString() ?? "truncated_domes",
                DwDepthM = dw["depthM"]?.Value<double>() ?? 0.61,
                DwWidthM = dwWidth,
                DwSetbackFromCurbM = dw["setbackFromCurbM"]?.Value<double>() ?? DefaultCurbFaceWidthM,
                DwDomeSpacingM = dw["domeSpacingM"]?.Value<double>() ?? DefaultCurbFaceWidthM,
                DwColorIndex = (short)(dw["colorIndex"]?.Value<int>() ?? 30),
                LayerOutline = outlineLayer,
                LayerLanding = landingLayer,
                LayerFlares = flaresLayer,
                LayerDw = dwLayer,
            };
        }

        /// <summary>
        /// Fills in FHWA curb-ramp defaults for missing keys when the FHWA method or detail source is selected.
        /// </summary>
        private static JObject HydrateFhwaCurbRampDefaults(JObject bag)
        {
            // Treats a null bag as empty; a bag without the FHWA method or detail source is
            // returned untouched.
            if (bag == null) return new JObject();
            // Treats a key holding JSON null the same as a missing key, so explicit nulls are
            // overwritten.
            static void SetIfMissing(JObject o, string key, JToken value)
            {
                if (o[key] == null || o[key].Type == JTokenType.Null)
                    o[key] = value;
            }
            string method = bag["method"]?.ToString() ?? "";
            string src = bag["detailSource"]?.ToString() ?? "";
            if (!string.Equals(method, "fhwa_curb_ramp", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(src, "fhwa_default", StringComparison.OrdinalIgnoreCase))
                return bag;

            // Each call only adds keys that are absent, so any value already in the configuration
            // or the merged user file is kept.
            SetIfMissing(bag, "method", "fhwa_curb_ramp");
            SetIfMissing(bag, "detailSource", "fhwa_default");
            SetIfMissing(bag, "rampType", "perpendicular");
            SetIfMissing(bag, "orientation", "toward_crosswalk");
            SetIfMissing(bag, "preferredRunningSlope", 0.071);
            // Runs after preferredRunningSlope is filled, so runningSlope copies that value and
            // the two agree unless one was set explicitly.
            SetIfMissing(bag, "runningSlope", bag["preferredRunningSlope"] ?? 0.071);
            SetIfMissing(bag, "maxRunningSlope", 0.083);
            SetIfMissing(bag, "curbRiseM", DefaultCurbFaceWidthM);
            SetIfMissing(bag, "crossSlopeMax", 0.02);
            SetIfMissing(bag, "landingDepthM", 1.2);
            SetIfMissing(bag, "landingWidthM", 1.2);
            SetIfMissing(bag, "flareRate", 0.10);
            SetIfMissing(bag, "crosswalkAlignToRamp", true);
            SetIfMissing(bag, "drawLanding", true);
            SetIfMissing(bag, "drawFlares", true);
            // The bottom clear space is only added for diagonal ramps, as in LoadPedRampDetail.
            if (string.Equals(bag["rampType"]?.ToString(), "diagonal", StringComparison.OrdinalIgnoreCase))
                SetIfMissing(bag, "clearSpaceBottomM", 1.22);

            // A detectableWarning object is created and attached when missing, so its defaults
            // land in the bag that the loader reads afterwards.
            JObject dw = bag["detectableWarning"] as JObject;
            if (dw == null)
            {
                dw = new JObject();
                bag["detectableWarning"] = dw;
            }
            if (dw["enabled"] == null || dw["enabled"].Type == JTokenType.Null)
                dw["enabled"] = true;
            if (dw["pattern"] == null || dw["pattern"].Type == JTokenType.Null)
                dw["pattern"] = "truncated_domes";
            if (dw["depthM"] == null || dw["depthM"].Type == JTokenType.Null)
                dw["depthM"] = 0.61; // ADA min 24 in
            if (dw["setbackFromCurbM"] == null || dw["setbackFromCurbM"].Type == JTokenType.Null)
                dw["setbackFromCurbM"] = DefaultCurbFaceWidthM;

            // A provenance note is recorded once; an existing value, even null, is left as is.
            if (bag["defaultsFrom"] == null)
            {
                bag["defaultsFrom"] =
                    "FHWA SIIG Ch.3 §3.5.2–3.5.3 Table 9–10 / Fig.18–22 — "
                    + "https://www.fhwa.dot.gov/publications/research/safety/04091/03.cfm; "
                    + "PROWAG R304";
            }

            return bag;
        }

        /// <summary>
        /// Merges settings from an external JSON file only when detailSource is "user_detail" (any
        /// case) and the given path names an existing file; otherwise returns the bag unchanged.
        /// </summary>
        private static JObject MergeUserDetailIfRequested(JObject bag)
        {
            if (bag == null) return new JObject();
            string detailSource = bag["detailSource"]?.ToString() ?? "aashto_default";
            if (!string.Equals(detailSource, "user_detail", StringComparison.OrdinalIgnoreCase))
                return bag;
            string path = bag["userDetailPath"]?.ToString();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return bag;
            try
            {
                JObject extra = JObject.Parse(File.ReadAllText(path));
                // The file may wrap its settings in "curbRamps" or "pedRamps"; otherwise its root
                // object is used as the patch.
                JObject patch = extra["curbRamps"] as JObject
                    ?? extra["pedRamps"] as JObject
                    ?? extra;
                // Same merge rules as the inline overlay: arrays replaced, nulls ignored.
                bag.Merge(patch, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }
            catch
            {
                // Keep the existing settings when the override file cannot be parsed.
            }
            return bag;
        }

        /// <summary>
        /// Reports whether the alignment could project the point; the outputs are zeroed first so
        /// they have defined values when the call throws and false is returned.
        /// </summary>
        private static bool TryStationOffset(Alignment al, Point3d pt, out double station, out double offset)
        {
            station = offset = 0;
            try
            {
                double s = 0, o = 0;
                al.StationOffset(pt.X, pt.Y, ref s, ref o);
                station = s;
                offset = o;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the unit tangent at a station, estimated from a chord one unit long centred on
        /// it and clamped to the alignment's station range.
        /// </summary>
        private static Vector3d DirAt(Alignment al, double sta)
        {
            double start = Clamp(sta - 0.5, al.StartingStation, al.EndingStation);
            double end = Clamp(sta + 0.5, al.StartingStation, al.EndingStation);
            // When the station lies past either end, both clamped stations coincide and the chord
            // is replaced by the first unit from the start station.
            if (Math.Abs(end - start) < 1e-6)
            {
                start = al.StartingStation;
                end = Math.Min(al.EndingStation, start + 1.0);
            }
            Vector3d dir = AlignmentPointHelper.GetPoint(al, end, 0.0)
                         - AlignmentPointHelper.GetPoint(al, start, 0.0);
            // A zero-length chord falls back to the X axis so callers always get a unit vector.
            return dir.Length < 1e-9 ? Vector3d.XAxis : dir.GetNormal();
        }

        /// <summary>
        /// Intersects two infinite lines in plan; the result can lie outside either segment.
        /// </summary>
        private static bool LineLineIntersect(
            Point3d p1, Vector3d d1, Point3d p2, Vector3d d2, out Point3d ix)
        {
            ix = Point3d.Origin;
            // The 2D cross product of the directions; near zero means the lines are parallel and
            // no point is reported.
            double denom = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(denom) < 1e-9) return false;
            // t is the distance along d1 in units of its length, e.g. p1 (0,0), d1 (1,0), p2
            // (2,-1), d2 (0,1) gives t = 2 and the point (2,0).
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / denom;
            ix = p1 + d1 * t;
            return true;
        }

        /// <summary>
        /// Accepts an object with both x and y keys; elevation is always zero and any other token
        /// gives null.
        /// </summary>
        private static Point3d? ReadPoint(JToken t)
        {
            if (t is JObject o && o["x"] != null && o["y"] != null)
                return new Point3d(o["x"].Value<double>(), o["y"].Value<double>(), 0.0);
            return null;
        }

        private static double Clamp(double v, double lo, double hi) =>
            v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// Returns the first alignment in the active Civil document whose name matches
        /// case-insensitively, or ObjectId.Null when none does or no Civil document is active; the
        /// transaction must be open because each alignment is read through it.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            CivilDocument civ = CivilApplication.ActiveDocument;
            if (civ == null) return ObjectId.Null;
            foreach (ObjectId id in civ.GetAlignmentIds())
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Alignment a
                    && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                    return id;
            }
            return ObjectId.Null;
        }
    }
}
