/*
 * Sets corridor regions beside the cross-section read from linework and reports region and
 * assembly details. CompareRegionLayout picks a station for each selected region and takes the
 * corridor section nearest it inside the region. It samples the drawing at that same station
 * through CrossSectionLayoutCommand.Sample and pairs corridor pieces with drawing components by
 * position, side by side. InspectRoadLayout gathers alignment facts, the drawing's cut and every
 * corridor region on that alignment covering the station, and InspectRegionAssembly dumps one
 * region's assembly and targets. Each returns a JSON string, with failures coming from
 * CorridorOpsCommand.Fail or the open/lookup helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.CorridorOps;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    /// <summary>
    /// Puts a corridor's regions next to the road drawn in linework: the corridor's section (its
    /// assembly as laid at a station of the region) against the cross-section read from the drawing
    /// there (CrossSectionLayoutCommand), side by side, piece by piece.
    /// </summary>
    internal static class RegionLayoutCompareCommand
    {
        /// <summary>Per selected region, at stationAt when inside it or else the region's middle: the
        /// corridor's pieces and the drawing's per side, with width differences beyond tolerance
        /// (default 0.05). A summary goes to the document's command line.</summary>
        public static string CompareRegionLayout(Transaction tr, Database db, Document doc, PipeRequest req)
        {
            // When the corridor cannot be opened, its error JSON is returned unchanged.
            if (!CorridorOpsCommand.TryOpen(tr, db, req, out var corridor, out var error)) return error;
            // The tolerance is compared with the absolute width difference and is inclusive, so a
            // difference of exactly 0.05 still counts as a match.
            double tolerance = TargetPolylineLayerHelper.JsonDouble(TargetPolylineLayerHelper.ParseRequest(req), "tolerance") ?? 0.05;
            var rules = CrossSectionLayoutCommand.Rules(req);
            double radius = CrossSectionLayoutCommand.Radius(req);
            var rows = new List<object>();
            int mismatches = 0;
            // Each selected region arrives with its baseline and index; the drawing is sampled
            // along that baseline's alignment.
            foreach (var (baseline, index, region) in CorridorOpsCommand.Selected(corridor, req))
            {
                var alignment = (Alignment)tr.GetObject(baseline.AlignmentId, OpenMode.ForRead);
                // stationAt is used only when it lies inside the region, ends included; otherwise
                // the midpoint is used, e.g. a region 0..200 with stationAt 250 is read at 100.
                double st = req.StationAt.HasValue && req.StationAt >= region.StartStation && req.StationAt <= region.EndStation
                    ? req.StationAt.Value : (region.StartStation + region.EndStation) / 2;
                // The built section nearest the chosen station, allowing 1e-6 of slack at the
                // region ends; null when the baseline has no section in the region.
                var section = baseline.Sections.Where(s => s.Station >= region.StartStation - 1e-6 && s.Station <= region.EndStation + 1e-6)
                    .OrderBy(s => Math.Abs(s.Station - st)).FirstOrDefault();
                // The drawing is read at the section's own station when one exists, so both sides
                // of the comparison describe the same station.
                var cut = CrossSectionLayoutCommand.Sample(tr, db, alignment, section?.Station ?? st, radius, rules);
                var sides = new Dictionary<string, object>();
                bool regionMatches = true;
                foreach (var side in new[] { "Left", "Right" })
                {
                    // A missing section or cut gives an empty list, so every piece on the other
                    // side is reported as a difference.
                    var built = section == null ? new List<(string Code, double Width)>() : Pieces(section, side);
                    var drawn = cut == null ? new List<(string Side, string Element, string SubassemblyCode, double Width, string Layer)>() : cut.Components().Where(c => c.Side == side).ToList();
                    var diffs = new List<object>();
                    // Pieces pair by position, not by element or code, and the loop runs to the
                    // longer list. Corridor [3.50, 2.00] against drawing [3.52] gives piece 1 a
                    // match (0.02) and piece 2 a difference with a null drawing width and a null
                    // delta.
                    for (int i = 0; i < Math.Max(built.Count, drawn.Count); i++)
                    {
                        double? b = i < built.Count ? built[i].Width : (double?)null, d = i < drawn.Count ? drawn[i].Width : (double?)null;
                        // Only pairs with both widths present and within tolerance are skipped;
                        // everything else becomes a difference row.
                        if (b.HasValue && d.HasValue && Math.Abs(b.Value - d.Value) <= tolerance) continue;
                        diffs.Add(new { piece = i + 1, corridorCode = i < built.Count ? built[i].Code : null, corridorWidth = b, drawingElement = i < drawn.Count ? drawn[i].Element : null, drawingWidth = d, delta = b.HasValue && d.HasValue ? Math.Round(b.Value - d.Value, 3) : (double?)null });
                    }
                    // One difference on either side marks the whole region as not matching.
                    regionMatches &= diffs.Count == 0;
                    sides[side.ToLowerInvariant()] = new
                    {
                        corridor = built.Select(p => new { code = p.Code, width = p.Width }).ToArray(),
                        drawing = drawn.Select(c => new { element = c.Element, width = c.Width, layer = c.Layer }).ToArray(),
                        differences = diffs,
                    };
                }
                if (!regionMatches) mismatches++;
                // assemblyName is empty when the region's assembly does not open as an Assembly.
                rows.Add(new
                {
                    baseline = baseline.Name,
                    regionIndex = index,
                    regionName = region.Name,
                    assemblyName = (tr.GetObject(region.AssemblyId, OpenMode.ForRead) as Assembly)?.Name ?? "",
                    station = section?.Station ?? st,
                    matches = regionMatches,
                    left = sides["left"],
                    right = sides["right"],
                });
            }
            // Zero selected regions is a failure, even though the corridor opened.
            if (rows.Count == 0) return CorridorOpsCommand.Fail("No region of corridor '" + corridor.Name + "' matches the request.");
            // With no document nothing is written to the command line, and the drawing field is
            // null.
            doc?.Editor.WriteMessage($"\ncompare_region_layout: {corridor.Name}: {rows.Count} region(s), {mismatches} differ from the drawing.\n");
            return JsonConvert.SerializeObject(new { success = true, drawing = doc?.Name, corridorName = corridor.Name, tolerance, regionCount = rows.Count, mismatchCount = mismatches, regions = rows });
        }

        /// <summary>An alignment's road: its stations and profiles, the cross-section read from the
        /// drawing at stationAt (default the middle) and the corridor regions over that station.</summary>
        public static string InspectRoadLayout(Transaction tr, Database db, PipeRequest req)
        {
            if (!CrossSectionLayoutCommand.TryAlignment(tr, req, out var alignment, out var error)) return error;
            // Without stationAt the alignment's middle station is used.
            double st = req.StationAt ?? (alignment.StartingStation + alignment.EndingStation) / 2;
            var cut = CrossSectionLayoutCommand.Sample(tr, db, alignment, st, CrossSectionLayoutCommand.Radius(req), CrossSectionLayoutCommand.Rules(req));
            // A null cut means the sampler threw, reported as out of range.
            if (cut == null) return CorridorOpsCommand.Fail($"Station {st} is outside alignment '{alignment.Name}' ({alignment.StartingStation}..{alignment.EndingStation}).");
            var corridors = new List<object>();
            foreach (var id in CorridorOpsCommand.CorridorIds(tr, db))
            {
                var c = (Corridor)tr.GetObject(id, OpenMode.ForRead);
                // Only baselines that follow this alignment, and regions covering the station with
                // 1e-6 of slack, are listed; one station can match regions in several corridors.
                foreach (var b in c.Baselines.Where(b => b.AlignmentId == alignment.ObjectId))
                    foreach (var r in b.BaselineRegions.Where(r => st >= r.StartStation - 1e-6 && st <= r.EndStation + 1e-6))
                        corridors.Add(new { corridorName = c.Name, baseline = b.Name, regionName = r.Name, startStation = r.StartStation, endStation = r.EndStation, assemblyName = (tr.GetObject(r.AssemblyId, OpenMode.ForRead) as Assembly)?.Name ?? "" });
            }
            // A profile id that does not open as a Profile contributes a null name.
            var profiles = alignment.GetProfileIds().Cast<ObjectId>().Select(p => (tr.GetObject(p, OpenMode.ForRead) as Profile)?.Name).ToArray();
            var comps = cut.Components().ToList();
            return JsonConvert.SerializeObject(new
            {
                success = true,
                alignmentName = alignment.Name,
                startStation = alignment.StartingStation,
                endStation = alignment.EndingStation,
                length = alignment.Length,
                profiles,
                station = st,
                laneCount = new { left = comps.Count(c => c.Side == "Left" && c.SubassemblyCode == "BasicLane"), right = comps.Count(c => c.Side == "Right" && c.SubassemblyCode == "BasicLane") },
                section = cut.ToJson(),
                corridorRegions = corridors,
            });
        }

        /// <summary>A region (regionIndex/regionName filters, or the one holding stationAt; default the
        /// first) with its assembly's groups and subassemblies (parameters, codes) and its targets.</summary>
        public static string InspectRegionAssembly(Transaction tr, Database db, PipeRequest req)
        {
            if (!CorridorOpsCommand.TryOpen(tr, db, req, out var corridor, out var error)) return error;
            // Without stationAt the first selected region is taken; with it, the first selected
            // region that holds that station.
            var hit = CorridorOpsCommand.Selected(corridor, req)
                .FirstOrDefault(x => !req.StationAt.HasValue || (req.StationAt >= x.Region.StartStation - 1e-6 && req.StationAt <= x.Region.EndStation + 1e-6));
            // FirstOrDefault yields a default tuple when nothing matches, so a null Region means
            // no hit.
            if (hit.Region == null) return CorridorOpsCommand.Fail("No region of corridor '" + corridor.Name + "' matches the request.");
            var region = hit.Region;
            // A region whose assembly does not open as an Assembly fails rather than returning
            // partial data.
            if (!(tr.GetObject(region.AssemblyId, OpenMode.ForRead) is Assembly asm)) return CorridorOpsCommand.Fail("The region's assembly could not be opened.");
            return JsonConvert.SerializeObject(new
            {
                success = true,
                corridorName = corridor.Name,
                baseline = hit.Baseline.Name,
                region = new { index = hit.Index, name = region.Name, startStation = region.StartStation, endStation = region.EndStation, frequency = region.Frequency },
                assembly = new
                {
                    name = asm.Name,
                    handle = asm.Handle.ToString(),
                    groups = asm.Groups.Select(g => new
                    {
                        name = g.Name,
                        side = g.Side,
                        subassemblies = g.GetSubassemblyIds().Cast<ObjectId>().Select(id => (Subassembly)tr.GetObject(id, OpenMode.ForRead)).Select(s => new
                        {
                            handle = s.Handle.ToString(),
                            name = s.Name,
                            side = s.Side,
                            parameters = s.ParamsDouble.ToDictionary(p => p.Name, p => p.Value),
                            codes = s.Points.SelectMany(p => p.Codes).ToArray(),
                        }).ToArray(),
                    }).ToArray(),
                },
                targets = region.GetTargets().Select(t => new { subassemblyName = t.SubassemblyName, parameterName = t.DisplayName, targetType = t.TargetType, targetHandles = t.TargetIds.Cast<ObjectId>().Select(i => i.Handle.ToString()).ToArray() }).ToArray(),
            });
        }

        /// <summary>A side's pieces in a built section: each subassembly's inside and outside points, in order.</summary>
        private static List<(string Code, double Width)> Pieces(CorridorSection section, string side)
        {
            // The side's points are taken in the section's order and read in pairs (0,1), (2,3)
            // and so on; a trailing odd point is ignored.
            var pts = section.Points.Where(p => p.Side == side).ToList();
            var pieces = new List<(string, double)>();
            for (int i = 0; i + 1 < pts.Count; i += 2)
                pieces.Add((pts[i + 1].Code, Math.Round(Math.Abs(pts[i + 1].Offset - pts[i].Offset), 3)));
            return pieces;
        }
    }
}
