/*
 * Reads a road's cross-section from drawing linework and turns it into assembly components. Sample
 * asks SectionSampler for the hits at one station; FromHits keeps the hits whose layer matches a
 * non-ignored rule for that side and sorts them outward. Cut then turns consecutive offsets into
 * component widths, a signature string and an 8-character hash of it. ScanCrossSections and
 * InferAssemblySignature go through Scan, which samples a station range and merges consecutive
 * stations with an equal hash into regions. Rules, Radius, TryAlignment, Sample and Fail are
 * reused by RegionLayoutCompareCommand, and every public command returns a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Signatures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    /// <summary>
    /// Reads a road's cross-section from the drawing's linework: at a station of an alignment,
    /// SectionSampler's probe (scanRadius each way, default the automation's 50) meets the linework;
    /// the layers the layer element map (layerMap, default LayerElementMap's rules) names are kept,
    /// and each crossing closes the component that runs out to it from the one before. The
    /// components give the assembly signature that create_assembly_from_signature takes.
    /// </summary>
    internal static class CrossSectionLayoutCommand
    {
        /// <summary>A cross-section read at one station: per side (Left, Right) the crossings, inside first.</summary>
        internal sealed class Cut
        {
            /// <summary>
            /// The station the sampler reports (set.Spacing), which can differ from the one
            /// requested.
            /// </summary>
            public double Station;
            /// <summary>
            /// The alignment point at offset 0 for Station, so the z value is always 0.
            /// </summary>
            public Point3d Centre;
            /// <summary>
            /// FromHits always fills both "Left" and "Right", which lets Components and Side index
            /// them without a key check; offsets are absolute distances from the centreline, sorted
            /// ascending.
            /// </summary>
            public Dictionary<string, List<(double Offset, string Layer, LayerElementRule Rule)>> Sides = new Dictionary<string, List<(double, string, LayerElementRule)>>();

            /// <summary>
            /// Each component spans from the previous crossing (or the centreline) out to the next
            /// crossing and takes that outer crossing's rule. Crossings at 3.5 (lane) and 6.0
            /// (shoulder) give a lane of 3.5 and a shoulder of 2.5.
            /// </summary>
            public IEnumerable<(string Side, string Element, string SubassemblyCode, double Width, string Layer)> Components()
            {
                foreach (var side in new[] { "Left", "Right" })
                {
                    double prev = 0;
                    foreach (var c in Sides[side])
                    {
                        // Gaps of 1e-6 or less, such as two layers crossing at one offset, yield
                        // no component, but prev still moves so the next width is measured from
                        // there.
                        if (c.Offset - prev > 1e-6) yield return (side, c.Rule.Element, c.Rule.SubassemblyCode, Math.Round(c.Offset - prev, 3), c.Layer);
                        prev = c.Offset;
                    }
                }
            }

            /// <summary>
            /// The form is "L:Lane(3.50)+Shoulder(2.50)|R:..." using the side's first letter;
            /// widths print with two decimals, so widths that round alike give the same signature.
            /// </summary>
            public string Signature => string.Join("|", new[] { "Left", "Right" }.Select(s =>
                s[0] + ":" + string.Join("+", Components().Where(c => c.Side == s).Select(c => $"{c.Element}({c.Width:F2})"))));

            public string Hash
            {
                // The first 8 uppercase hex digits of the MD5 of the UTF-8 signature, so equal
                // signatures always give equal hashes; Scan groups regions by it and assembly
                // names end with it.
                get { using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Signature))).Replace("-", "").Substring(0, 8); }
            }

            public object ToJson() => new
            {
                station = Station,
                centre = new { x = Centre.X, y = Centre.Y },
                signature = Signature,
                signatureHash = Hash,
                left = Side("Left"),
                right = Side("Right"),
            };

            /// <summary>
            /// totalWidth is the outermost kept crossing's offset, or 0 when the side has no
            /// crossings.
            /// </summary>
            private object Side(string side) => new
            {
                crossings = Sides[side].Select(c => new { offset = Math.Round(c.Offset, 3), layer = c.Layer, element = c.Rule.Element }).ToArray(),
                components = Components().Where(c => c.Side == side).Select(c => new { element = c.Element, subassemblyCode = c.SubassemblyCode, width = c.Width, layer = c.Layer }).ToArray(),
                totalWidth = Sides[side].Count == 0 ? 0 : Math.Round(Sides[side].Last().Offset, 3),
            };
        }

        /// <summary>The rules (layerMap or the defaults) and, for each layer of the drawing, the rule it meets.</summary>
        public static string ListLayerElementMap(Transaction tr, Database db, PipeRequest req)
        {
            // The rules are parsed once and matched against every layer in the layer table,
            // including layers no linework uses.
            var rules = Rules(req);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var layers = new List<object>();
            foreach (ObjectId id in lt)
            {
                var name = ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
                var rule = LayerElementMap.Match(name, rules);
                // A layer with no matching rule is still listed, with null fields and ignore
                // false.
                layers.Add(new { layer = name, element = rule?.Element, subassemblyCode = rule?.SubassemblyCode, ignore = rule?.Ignore ?? false, pattern = rule?.Pattern });
            }
            return JsonConvert.SerializeObject(new
            {
                success = true,
                rules = rules.Select(r => new { pattern = r.Pattern, element = r.Element, subassemblyCode = r.SubassemblyCode, side = r.Side, targetType = r.TargetType, ignore = r.Ignore, orderHint = r.OrderHint }).ToArray(),
                layers,
            });
        }

        /// <summary>
        /// Needs both an alignment and a station; the alignment check runs first, so its error wins
        /// when both are missing.
        /// </summary>
        public static string SampleCrossSection(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryAlignment(tr, req, out var alignment, out var error)) return error;
            if (!req.StationAt.HasValue) return Fail("station (or stationAt) is required.");
            var cut = Sample(tr, db, alignment, req.StationAt.Value, Radius(req), Rules(req));
            // A null cut means the sampler threw, and every such failure is reported as an
            // out-of-range station.
            if (cut == null) return Fail($"Station {req.StationAt.Value} is outside alignment '{alignment.Name}' ({alignment.StartingStation}..{alignment.EndingStation}).");
            return JsonConvert.SerializeObject(new { success = true, alignmentName = alignment.Name, scanRadius = Radius(req), section = cut.ToJson() });
        }

        /// <summary>Samples every stationInterval (default 10) over stationStart..stationEnd and groups
        /// stations of one signature into regions.</summary>
        public static string ScanCrossSections(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryAlignment(tr, req, out var alignment, out var error)) return error;
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            // The interval comes from the request field, then the request JSON's "interval" key,
            // then the configuration default.
            double interval = req.StationInterval ?? TargetPolylineLayerHelper.JsonDouble(data, "interval") ?? new AutomationConfig().StationInterval;
            // Zero or a negative interval is rejected before any sampling.
            if (interval <= 0) return Fail("stationInterval must be positive.");
            var regions = Scan(tr, db, alignment, req, interval);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                alignmentName = alignment.Name,
                stationInterval = interval,
                regionCount = regions.Count,
                regions = regions.Select(r => new
                {
                    startStation = r.StartStation,
                    endStation = r.EndStation,
                    stationCount = r.StationCount,
                    signature = r.Signature,
                    signatureHash = r.SignatureHash,
                    assemblyName = r.AssemblyName,
                    left = r.LeftComponents.Select(c => c.ToString()).ToArray(),
                    right = r.RightComponents.Select(c => c.ToString()).ToArray(),
                }).ToArray(),
            });
        }

        /// <summary>The components (for create_assembly_from_signature) of the section at station, or of
        /// the signature that covers the most stations of a scan when no station is given.</summary>
        public static string InferAssemblySignature(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryAlignment(tr, req, out var alignment, out var error)) return error;
            Cut cut;
            if (req.StationAt.HasValue)
                cut = Sample(tr, db, alignment, req.StationAt.Value, Radius(req), Rules(req));
            else
            {
                // Without a station, a scan runs with the request interval or the default, and the
                // region covering the most stations wins; on a tie the earlier region wins because
                // OrderByDescending is stable.
                var best = Scan(tr, db, alignment, req, req.StationInterval ?? new AutomationConfig().StationInterval).OrderByDescending(r => r.StationCount).FirstOrDefault();
                // Samples again at the winning region's midpoint, e.g. a region from 100 to 180 is
                // read at 140.
                cut = best == null ? null : Sample(tr, db, alignment, (best.StartStation + best.EndStation) / 2, Radius(req), Rules(req));
            }
            if (cut == null) return Fail("No section could be read on alignment '" + alignment.Name + "' at the given station.");
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            // Components with no subassembly code are dropped; when none remain, success is false
            // and errors explains why, while the station and signature are still returned.
            var comps = cut.Components().Where(c => !string.IsNullOrWhiteSpace(c.SubassemblyCode)).ToList();
            // assemblyName is the request JSON's "assemblyName" when given, else the configured
            // prefix plus the cut's hash.
            return JsonConvert.SerializeObject(new
            {
                success = comps.Count > 0,
                alignmentName = alignment.Name,
                station = cut.Station,
                assemblyName = TargetPolylineLayerHelper.JsonString(data, "assemblyName", new AutomationConfig().AssemblyPrefix + cut.Hash),
                signature = cut.Signature,
                signatureHash = cut.Hash,
                components = comps.Select(c => new { subassemblyCode = c.SubassemblyCode, element = c.Element, side = c.Side.ToLowerInvariant(), width = c.Width }).ToArray(),
                errors = comps.Count > 0 ? new string[0] : new[] { "No mapped linework crosses the section at station " + cut.Station + "." },
            });
        }

        // ---- shared with RegionLayoutCompareCommand -------------------------------

        /// <summary>The section at a station (the linework SectionSampler meets), or null when the
        /// station is off the alignment.</summary>
        internal static Cut Sample(Transaction tr, Database db, Alignment alignment, double station, double radius, List<LayerElementRule> rules)
        {
            AnnotationSet set;
            // Any exception from the sampler becomes null, which callers treat as a station off
            // the alignment.
            try { set = SectionSampler.SampleStation(tr, db, alignment, station, null, null, radius); }
            catch { return null; }
            return FromHits(alignment, set, rules);
        }

        /// <summary>The sampler's hits (Title layer, StartOffset signed offset left positive, Layer the
        /// side word) that the map names, per side from the centre outwards.</summary>
        private static Cut FromHits(Alignment alignment, AnnotationSet set, List<LayerElementRule> rules)
        {
            double x = 0, y = 0;
            // Evaluates offset 0 at the sampled station to place the centre point.
            alignment.PointLocation(set.Spacing, 0, ref x, ref y);
            var cut = new Cut { Station = set.Spacing, Centre = new Point3d(x, y, 0) };
            // Per side, a hit is kept only when its side word matches, a rule matches its layer,
            // the rule is not Ignore, and the rule's Side is "both" or this side; a rule whose
            // Side is null therefore drops the hit.
            foreach (var side in new[] { "Left", "Right" })
                cut.Sides[side] = set.Annotations
                    .Where(a => string.Equals(a.Layer, side, StringComparison.OrdinalIgnoreCase))
                    .Select(a => (Offset: Math.Abs(a.StartOffset), Layer: a.Title, Rule: LayerElementMap.Match(a.Title, rules)))
                    .Where(h => h.Rule != null && !h.Rule.Ignore && (string.Equals(h.Rule.Side, "both", StringComparison.OrdinalIgnoreCase) || string.Equals(h.Rule.Side, side, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(h => h.Offset).ToList();
            return cut;
        }

        /// <summary>
        /// The request's "layerMap" value is passed to Parse only when it is a JSON object,
        /// otherwise null.
        /// </summary>
        internal static List<LayerElementRule> Rules(PipeRequest req) =>
            LayerElementMap.Parse(TargetPolylineLayerHelper.ParseRequest(req)["layerMap"] as JObject);

        /// <summary>
        /// The request is parsed again and a fresh configuration is built on each call.
        /// </summary>
        internal static double Radius(PipeRequest req) =>
            TargetPolylineLayerHelper.JsonDouble(TargetPolylineLayerHelper.ParseRequest(req), "scanRadius") ?? new AutomationConfig().ScanRadius;

        /// <summary>
        /// On failure alignment stays null and error holds the Fail JSON; the name is trimmed for
        /// lookup but shown untrimmed in the message.
        /// </summary>
        internal static bool TryAlignment(Transaction tr, PipeRequest req, out Alignment alignment, out string error)
        {
            alignment = null;
            error = null;
            if (string.IsNullOrWhiteSpace(req.AlignmentName)) { error = Fail("alignmentName is required."); return false; }
            var id = TargetPolylineLayerHelper.FindAlignmentByName(tr, req.AlignmentName.Trim());
            if (id.IsNull) { error = Fail("Alignment '" + req.AlignmentName + "' not found."); return false; }
            alignment = (Alignment)tr.GetObject(id, OpenMode.ForRead);
            return true;
        }

        private static List<StationRegion> Scan(Transaction tr, Database db, Alignment alignment, PipeRequest req, double interval)
        {
            // Start and end default to the alignment's own range, and Min/Max below let them be
            // given in either order.
            double from = req.StationStart ?? alignment.StartingStation, to = req.StationEnd ?? alignment.EndingStation;
            var rules = Rules(req);
            double radius = Radius(req);
            var regions = new List<StationRegion>();
            // Each sampled station becomes one cut, and stations are grouped run by run in station
            // order.
            foreach (var set in SectionSampler.SampleRange(tr, db, alignment, Math.Min(from, to), Math.Max(from, to), interval, null, null, radius))
            {
                var cut = FromHits(alignment, set, rules);
                var last = regions.LastOrDefault();
                // Only neighbouring stations merge, so signatures A, A, B, A give three regions;
                // EndStation becomes the last sampled station of the run.
                if (last != null && last.SignatureHash == cut.Hash) { last.EndStation = cut.Station; last.StationCount++; continue; }
                // ComponentSpec keeps only element and width, so the subassembly code is not
                // passed on to the region.
                var comps = cut.Components().ToList();
                regions.Add(new StationRegion
                {
                    StartStation = cut.Station,
                    EndStation = cut.Station,
                    Signature = cut.Signature,
                    SignatureHash = cut.Hash,
                    ShortLabel = cut.Hash,
                    AssemblyName = new AutomationConfig().AssemblyPrefix + cut.Hash,
                    StationCount = 1,
                    LeftComponents = comps.Where(c => c.Side == "Left").Select(c => new ComponentSpec { Type = c.Element, Width = c.Width }).ToList(),
                    RightComponents = comps.Where(c => c.Side == "Right").Select(c => new ComponentSpec { Type = c.Element, Width = c.Width }).ToList(),
                });
            }
            return regions;
        }

        /// <summary>
        /// The failure shape every command here shares: success false and a single error message.
        /// </summary>
        internal static string Fail(string msg) => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
