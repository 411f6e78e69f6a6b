/*
 * Holds the data shapes the T-intersection command passes between its steps, and builds the JSON
 * it replies with. Plain structs carry the band offsets, junction context, marking, ped-ramp and
 * crossing settings, and each ToPublic method turns one into an anonymous object for a reply.
 * OkStep wraps any such body in a uniform success envelope with dependsOn and produces lists,
 * while Fail builds the error reply. GroupLayers and ContainsAny sort layer names into buckets by
 * upper-case substring, and RoleNames pulls the role strings out of entity objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Draw a detailed T intersection from a JSON spec.
    /// </summary>
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Seven keys are listed as required and three in OptionalLayerKeys as optional; readonly
        /// only fixes the array references, so their elements can still be reassigned.
        /// </summary>
        private static readonly string[] RequiredLayerKeys =
            { "cl", "ep", "curbFace", "sidewalk", "stopBar", "crosswalk", "pedRamp" };
        private static readonly string[] OptionalLayerKeys =
            { "curbBack", "curbReturn", "curbReturnBack" };

        // ---------------------------------------------------------------
        //  Roles
        // ---------------------------------------------------------------
        private struct BandDef
        {
            /// <summary>
            /// Pairs a band role with its offset and the layer it goes on; the constructor takes
            /// the three values in role, offset, layer order.
            /// </summary>
            public string Role;
            public double Offset;
            public string Layer;
            public BandDef(string r, double o, string l) { Role = r; Offset = o; Layer = l; }
        }

        // ---------------------------------------------------------------
        //  Band structure
        // ---------------------------------------------------------------
        private struct SectionPlan
        {
            /// <summary>
            /// These three offsets appear in ToPublic as epOffsetM, curbBackOffsetM and
            /// sidewalkOuterOffsetM, while CurbFaceW, SidewalkW and Radius keep their own names
            /// there.
            /// </summary>
            public double EpOff, CurbBackOff, SwOuter;
            public double CurbFaceW, SidewalkW, Radius;
            /// <summary>
            /// RBack and RSw show up as the back and swOuter radii only when DrawCurbBack or
            /// DrawSidewalk is set, and Radius only with DrawCurbFace; otherwise the reply holds
            /// null.
            /// </summary>
            public double ApproachLen, RBack, RSw;
            public bool DrawCurbFace, DrawCurbBack, DrawSidewalk;
            public string DefaultsFrom;
            /// <summary>
            /// These flags only choose the text bandSource shows: the parameter name when set,
            /// otherwise the name of the rule, which for the curb back and sidewalk also depends on
            /// DrawCurbBack.
            /// </summary>
            public bool EpOffsetFromParams;
            public bool CurbBackOffsetFromParams;
            public bool SwOuterOffsetFromParams;

            /// <summary>Public view — the offsets, widths and the radius of each enabled band.</summary>
            public object ToPublic() => new
            {
                drawCurbFace = DrawCurbFace, drawCurbBack = DrawCurbBack, drawSidewalk = DrawSidewalk,
                epOffsetM = EpOff, curbBackOffsetM = CurbBackOff, sidewalkOuterOffsetM = SwOuter,
                curbFaceWidthM = CurbFaceW, sidewalkWidthM = SidewalkW, returnCenterOffsetM = Radius,
                activeRadii = new {
                    curbFace = DrawCurbFace ? (double?)Radius : null,
                    back     = DrawCurbBack ? (double?)RBack  : null,
                    swOuter  = DrawSidewalk ? (double?)RSw    : null
                },
                returnBandSet = ReturnBandSetLabel(),
                defaultsFrom = DefaultsFrom,
                bandSource = new {
                    epOffsetM = EpOffsetFromParams ? "epOffsetM" : "laneWidthM*lanesEachSide",
                    curbBackOffsetM = CurbBackOffsetFromParams ? "curbBackOffsetM" : (DrawCurbBack ? "ep+curbFaceWidthM" : "ep (drawCurbBack:false)"),
                    sidewalkOuterOffsetM = SwOuterOffsetFromParams ? "sidewalkOuterOffsetM" : (DrawCurbBack ? "curbBack+sidewalkWidthM" : "ep+sidewalkWidthM")
                },
            };

            /// <summary>Label of the return band set, e.g. "ep+curbFace+back+swOuter";
            /// "ep" alone when no optional band is drawn.</summary>
            private string ReturnBandSetLabel()
            {
                // 'ep' is always present, not flag-driven.
                var present = new List<string>();
                // Bands are appended in a fixed order, curbFace, back, swOuter, so with
                // DrawCurbFace and DrawSidewalk set and DrawCurbBack clear the label is
                // ep+curbFace+swOuter.
                if (DrawCurbFace) present.Add("curbFace");
                if (DrawCurbBack) present.Add("back");
                if (DrawSidewalk) present.Add("swOuter");
                // With every flag clear the list is empty and the label is just ep.
                if (present.Count == 0) return "ep";
                // The list holds only band names at this point, so ep goes in front and every
                // non-empty label starts with ep+.
                if (!present.Contains("ep")) present.Insert(0, "ep");
                return string.Join("+", present);
            }
        }

        /// <summary>
        /// Mutable record for one drawn approach entity: role, handle, layer, tag and offsetM; as a
        /// class, its instances are shared by reference when put in lists.
        /// </summary>
        private class ApproachEnt { public string role, handle, layer, tag; public double offsetM; }

        /// <summary>
        /// Buckets layer names by substring tokens compared after upper-casing, so a name can land
        /// in more than one bucket: C-CURB-EP goes into both edgePaths and curbs. Short tokens also
        /// match inside longer words, as EP inside DEPTH. The other bucket is tested against its
        /// own token list, keeps input order and is cut to the first 80 names.
        /// </summary>
        private static object GroupLayers(List<string> all) => new
        {
            centerlines = all.Where(n => ContainsAny(n, "CL", "CNTR", "CENTER", "CENTRE")).ToList(),
            edgePaths   = all.Where(n => ContainsAny(n, "EP",  "ETW",  "DRIV")).ToList(),
            curbs       = all.Where(n => ContainsAny(n, "CURB")).ToList(),
            sidewalks   = all.Where(n => ContainsAny(n, "SWLK", "SIDEWALK", "WALK")).ToList(),
            markings    = all.Where(n => ContainsAny(n, "MRKG", "STOP", "CWLK", "MARK")).ToList(),
            // Nothing auto-classifiable: show a handful only.
            other       = all.Where(n => !ContainsAny(n, "CL", "CNTR", "EP", "CURB", "SWLK", "SIDEWALK", "MRKG", "STOP", "CWLK")).Take(80).ToList()
        };

        /// <summary>
        /// Upper-cases the name with the invariant culture, then does an ordinal substring test, so
        /// tokens must be given in upper case to match; an empty parts list gives false.
        /// </summary>
        private static bool ContainsAny(string name, params string[] parts)
        {
            var u = name.ToUpperInvariant();
            return parts.Any(p => u.Contains(p));
        }

        // ---------------------------------------------------------------
        //  Role names of the given entities (entries without a role are skipped)
        // ---------------------------------------------------------------
        private static string[] RoleNames(List<object> entities)
        {
            var roles = new List<string>();
            foreach (var e in entities)
            {
                // Each entity is serialized to a JObject so anonymous and typed objects are read
                // alike; one without a role property, or with an empty role, adds nothing, and the
                // rest keep their order.
                var r = JObject.FromObject(e)["role"]?.ToString();
                if (!string.IsNullOrEmpty(r)) roles.Add(r);
            }
            return roles.ToArray();
        }

        // ---------------------------------------------------------------
        //  Step envelope  --  `produces` / `dependsOn`
        // ---------------------------------------------------------------
        /// <summary>
        /// Uniform step reply: success + step name + the `dependsOn` and `produces`
        /// lists, plus the body's own fields inline.
        /// </summary>
        private static string OkStep(string step, string[] dependsOn, string[] produces, object body)
        {
            // Envelope keys are set first and the body's properties are copied over them, so a
            // body field named success, step, dependsOn or produces replaces the envelope value. A
            // null produces becomes an empty array.
            var o = new JObject { ["success"] = true, ["step"] = step,
                                  ["dependsOn"] = new JArray(dependsOn),
                                  ["produces"]  = new JArray(produces ?? Array.Empty<string>()) };
            foreach (var p in JObject.FromObject(body).Properties())
                o[p.Name] = p.Value;
            // The step reply is indented JSON, whereas Fail serializes on a single line.
            return o.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Error reply carrying success false, the fixed command name and the message.
        /// </summary>
        private static string Fail(string message)
             => JsonConvert.SerializeObject(new { success = false, command = "draw_detailed_t_intersection", error = message });

        // ---------------------------------------------------------------
        //  Junction context
        // ---------------------------------------------------------------
        private struct JxCtx
        {
            /// <summary>
            /// Value type: a copy is independent, so setting a field on a copy leaves the original
            /// unchanged.
            /// </summary>
            public Point3d Junction;
            public double MajSta;
            public double MinSta;
            public bool MinorTowardStart;
            /// <summary>Whether the minor route meets the major route from its left side.</summary>
            public bool MinorOnLeft;
        }

        // ---------------------------------------------------------------
        //  Marking details (stop line and crosswalk)
        // ---------------------------------------------------------------
        private struct MarkingDetail
        {
            /// <summary>
            /// ToPublic splits these fields into two groups: the stop fields under STOP, and all
            /// crosswalk fields, including OnMinor, OnMajorApproaches and AlignToRamp, under
            /// CROSSWALK.
            /// </summary>
            public bool StopEnabled;
            public bool CrosswalkEnabled;
            public bool OnMinor;
            public bool OnMajorApproaches;
            public bool AlignToRamp;
            public double StopSetbackFromTpM;
            public double StopWidthM;
            public double CrossingWidthM;
            public double StripeWidthM;
            public double StripeGapM;
            public double SetbackFromStopLineM;
            public double CurbSetbackM;
            public string Pattern;
            public string PlaceRelativeToStop;
            public string StopLayerKey;
            public string CrosswalkLayerKey;

            public object ToPublic() => new
            {
                STOP = new {
                    enabled = StopEnabled, setbackFromTpM = StopSetbackFromTpM,
                    widthM = StopWidthM, layerKey = StopLayerKey
                },
                CROSSWALK = new {
                    enabled = CrosswalkEnabled, pattern = Pattern,
                    crossingWidthM = CrossingWidthM, stripeWidthM = StripeWidthM, stripeGapM = StripeGapM,
                    setbackFromStopLineM = SetbackFromStopLineM, placeRelativeToStop = PlaceRelativeToStop,
                    alignToRamp = AlignToRamp,
                    curbSetbackM = CurbSetbackM, onMinor = OnMinor, onMajorApproaches = OnMajorApproaches,
                    layerKey = CrosswalkLayerKey
                },
            };
        }

        // ---------------------------------------------------------------
        //  Ped ramp placement and detail
        // ---------------------------------------------------------------
        private struct PedRampPlacement
        {
            /// <summary>
            /// ToPublic copies every field as is, so unset strings and a null RampAtCurb appear as
            /// nulls in the reply.
            /// </summary>
            public string Id, Corner;
            public string Face;
            public string Side;
            public string ServeCrosswalk;
            public string Orientation, IntoRoad;
            public string AnchorMode;
            /// <summary>Per-placement override of PedRampDetail.RampAtCurb; null = inherit.</summary>
            public bool? RampAtCurb;

            public object ToPublic() => new {
                id = Id, corner = Corner, face = Face, side = Side, serveCrosswalk = ServeCrosswalk,
                orientation = Orientation,
                intoRoad = IntoRoad, anchorMode = AnchorMode,
                rampAtCurb = RampAtCurb
            };
        }

        /// <summary>
        /// Settings shared by all ramps, with Placements holding the per-ramp entries.
        /// </summary>
        private struct PedRampDetail
        {
            public bool Enabled, DrawOutline, DrawFlares, DrawLanding;
            public bool DwEnabled, RampAtCurb, CrosswalkAlignToRamp;
            public string[] Corners;
            public PedRampPlacement[] Placements;
            public double RampWidthM, RampLengthM, CurbRiseM;
            public double MaxRunningSlope;
            public double PreferredRunningSlope;
            public double FlareWidthM, FlareRate;
            public double LandingDepthM, LandingWidthM;
            public double OffsetFromCurbFaceM, OffsetFromCrosswalkM;
            public double CurbLineOffsetM;
            public double CrossSlopeMax;
            public double ClearSpaceBottomM;
            public double DwDepthM, DwDomeSpacingM, DwSetbackFromCurbM;
            /// <summary>
            /// These three are nullable, and ToPublic passes null through, so the reply shows them
            /// as null when unset.
            /// </summary>
            public double? DwWidthM, AngleDeg, CutWidthM;
            public string Method, RampType, Orientation, DwPattern;
            public string LayerOutline, LayerLanding, LayerFlares, LayerDw;
            public string DetailSource;
            public string AnchorMode;
            public string CurbEdgeMode;
            public int CurbEdgeSampleCount;

            public string GeometryMode;
            public string CutSpanMode;
            public short DwColorIndex;
            /// <summary>
            /// A null Placements gives null placements rather than an empty array, through the ?.
            /// call. LayerDw is reported twice, as detectableWarning.layerKey and
            /// layers.detectableWarning.
            /// </summary>
            public object ToPublic() => new {
                enabled = Enabled, conventionMethod = Method, rampType = RampType, detailSource = DetailSource,
                geometryMode = GeometryMode, cutSpanMode = CutSpanMode, cutWidthM = CutWidthM,
                corners = Corners, placements = Placements?.Select(p => p.ToPublic()).ToArray(),
                rampWidthM = RampWidthM, rampLengthM = RampLengthM, curbRiseM = CurbRiseM,
                preferredRunningSlope = PreferredRunningSlope, maxRunningSlope = MaxRunningSlope,
                crossSlopeMax = CrossSlopeMax,
                flareWidthM = FlareWidthM, flareRate = FlareRate,
                landingDepthM = LandingDepthM, landingWidthM = LandingWidthM,
                clearSpaceBottomM = ClearSpaceBottomM, orientation = Orientation, angleDeg = AngleDeg,
                rampAtCurb = RampAtCurb, curbLineOffsetM = CurbLineOffsetM,
                crosswalkAlignToRamp = CrosswalkAlignToRamp,
                curbEdgeMode = CurbEdgeMode, curbEdgeSampleCount = CurbEdgeSampleCount, anchorMode = AnchorMode,
                offsetFromCurbFaceM = OffsetFromCurbFaceM, offsetFromCrosswalkM = OffsetFromCrosswalkM,

                drawOutline = DrawOutline, drawFlares = DrawFlares,
                drawLanding = DrawLanding,
                detectableWarning = new {
                    enabled = DwEnabled, pattern = DwPattern, depthM = DwDepthM,
                    widthM = DwWidthM, setbackFromCurbM = DwSetbackFromCurbM,
                    domeSpacingM = DwDomeSpacingM, layerKey = LayerDw,
                    colorIndex = DwColorIndex
                },
                layers = new {
                    outline = LayerOutline, landing = LayerLanding,
                    flares = LayerFlares, detectableWarning = LayerDw
                },
            };
        }

        // ---------------------------------------------------------------
        //  Crossings
        // ---------------------------------------------------------------
        private struct CrossingDef
        {
            public string Id, Leg, AnchorMode;
            public bool Enabled;
            public double CurbFaceTpSta;
            public double CurbSetbackM, CrossingWidthM;
            public double ZebraCentreSta, ZebraNearEdgeSta;

            /// <summary>
            /// Station values are rounded to four decimals with Math.Round's default
            /// midpoint-to-even rule, so 12.345678 shows as 12.3457. The two zebra values are
            /// renamed in the reply to zebraFaceNearEdgeSta and zebraMajorLaneCentreSta.
            /// </summary>
            public object ToPublic() => new {
                id = Id, leg = Leg, enabled = Enabled, anchorMode = AnchorMode,
                curbFaceTpSta = System.Math.Round(CurbFaceTpSta, 4),
                curbSetbackM  = CurbSetbackM, crossingWidthM = CrossingWidthM,
                zebraFaceNearEdgeSta    = System.Math.Round(ZebraNearEdgeSta, 4),
                zebraMajorLaneCentreSta = System.Math.Round(ZebraCentreSta, 4)
            };
        }

        // ---------------------------------------------------------------
        //  Ranges
        // ---------------------------------------------------------------
        private struct Ranges
        {
            public double majNeg0, majNeg1, majPos0, majPos1, min0, min1, minTip;
        }
    }
}
