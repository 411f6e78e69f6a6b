/*
 * Runs the corridor commands behind the request pipe. Each public method takes the open
 * transaction, the database and the PipeRequest, and returns a JSON string built by Ok or Fail.
 * List and rebuild find corridors through CorridorIds and FindCorridor; the other commands go
 * through TryOpen. Extra keys are read from the parsed request data. Region edits check their
 * input first, then open the corridor for write, change regions, call Rebuild, and report sections
 * through Regions, so section counts reflect the new layout. Selected applies the shared region
 * filters used by split and frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace JalraRel.C3D.Automation.Commands.CorridorOps
{
    /// <summary>
    /// Corridor operations named by their dispatcher lines: list, rebuild, corridor surface, codes,
    /// feature line extraction and the region edits (set, split, frequency). Keys the request class
    /// does not parse (regions, frequency, linkCodes, codes, layer) are read from the request's data.
    /// Every edit rebuilds the corridor, so its sections follow at once.
    /// </summary>
    internal static class CorridorOpsCommand
    {
        /// <summary>
        /// Returns every corridor in model space, or only the one named by corridorName. An unknown
        /// name fails before any row is built.
        /// </summary>
        public static string ListCorridors(Transaction tr, Database db, PipeRequest req)
        {
            var ids = CorridorIds(tr, db);
            if (!string.IsNullOrWhiteSpace(req.CorridorName))
            {
                var one = FindCorridor(tr, db, req.CorridorName);
                if (one.IsNull) return Fail("Corridor '" + req.CorridorName + "' not found.");
                ids = new List<ObjectId> { one };
            }
            // Describe opens each baseline's alignment and profile and each region's assembly for
            // read, to report their names.
            var rows = ids.Select(id => Describe(tr, (Corridor)tr.GetObject(id, OpenMode.ForRead))).ToArray();
            return Ok(new { success = true, count = rows.Length, corridors = rows });
        }

        /// <summary>
        /// Rebuilds every corridor, or only the named one. sectionCount is summed over all
        /// baselines after the rebuild; for example, baselines with 40 and 25 sections report 65.
        /// </summary>
        public static string RebuildCorridor(Transaction tr, Database db, PipeRequest req)
        {
            var ids = CorridorIds(tr, db);
            if (!string.IsNullOrWhiteSpace(req.CorridorName))
            {
                var one = FindCorridor(tr, db, req.CorridorName);
                if (one.IsNull) return Fail("Corridor '" + req.CorridorName + "' not found.");
                ids = new List<ObjectId> { one };
            }
            var rebuilt = new List<object>();
            foreach (var id in ids)
            {
                // The corridor is opened for write because Rebuild changes it.
                var c = (Corridor)tr.GetObject(id, OpenMode.ForWrite);
                c.Rebuild();
                rebuilt.Add(new { name = c.Name, handle = id.Handle.ToString(), sectionCount = c.Baselines.Sum(b => b.Sections.Count) });
            }
            return Ok(new { success = true, rebuiltCount = rebuilt.Count, rebuilt });
        }

        /// <summary>surfaceName (default "&lt;corridor&gt;_Top") from the link codes in linkCodes (default Top);
        /// an existing corridor surface of that name gets the codes added.</summary>
        public static string CreateCorridorSurface(Transaction tr, Database db, PipeRequest req)
        {
            // On failure, error already holds the JSON reply, so it is returned as is.
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            var name = string.IsNullOrWhiteSpace(req.SurfaceName) ? corridor.Name + "_Top" : req.SurfaceName.Trim();
            // Merges the linkCodes array with a single linkCode. For example, ["Top", " top "]
            // plus "Datum" becomes Top, Datum after trimming and case-insensitive de-duplication.
            var codes = Strings(data, "linkCodes", "linkCode");
            if (codes.Count == 0) codes.Add("Top");

            // Codes not in the corridor are still added to the surface; they only produce warnings
            // in the reply.
            var known = corridor.GetLinkCodes();
            var missing = codes.Where(c => !known.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
            // A null result from the name lookup is treated as no surface yet, so one is added and
            // created is reported as true.
            var cs = corridor.CorridorSurfaces[name];
            bool created = cs == null;
            if (created) cs = corridor.CorridorSurfaces.Add(name);
            foreach (var code in codes) cs.AddLinkCode(code);
            // The rebuild builds the surface from its link codes before its extents are read
            // below.
            corridor.Rebuild();

            var surface = tr.GetObject(cs.SurfaceId, OpenMode.ForRead) as Entity;
            // If reading GeometricExtents throws, extents stays null and the reply still reports
            // success.
            object extents = null;
            try
            {
                var e = surface.GeometricExtents;
                extents = new { minX = e.MinPoint.X, minY = e.MinPoint.Y, minZ = e.MinPoint.Z, maxX = e.MaxPoint.X, maxY = e.MaxPoint.Y, maxZ = e.MaxPoint.Z };
            }
            catch { }
            return Ok(new
            {
                success = true,
                corridorName = corridor.Name,
                surfaceName = name,
                surfaceHandle = cs.SurfaceId.Handle.ToString(),
                created,
                linkCodes = cs.LinkCodes,
                extents,
                warnings = missing.Select(m => "Link code '" + m + "' is not in the corridor (known: " + string.Join(", ", known) + ").").ToArray(),
            });
        }

        public static string GetCorridorCodes(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            return Ok(new { success = true, corridorName = corridor.Name, pointCodes = corridor.GetPointCodes(), linkCodes = corridor.GetLinkCodes() });
        }

        /// <summary>One 3D polyline per point code (codes, default every code but Crown), side and
        /// baseline through the corridor's sections, on layer (default the corridor's layer).</summary>
        public static string ExtractFeatureLines(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            var codes = Strings(data, "codes", "code");
            // The default is every point code except "Crown". The match is exact and
            // case-sensitive, so "crown" would still be extracted.
            if (codes.Count == 0) codes = corridor.GetPointCodes().Where(c => c != "Crown").ToList();
            var layer = TargetPolylineLayerHelper.JsonString(data, "layer", corridor.Layer);

            // Model space is opened for write so that the new polylines can be appended to it.
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var lines = new List<object>();
            // Produces at most baselines × codes × 3 sides polylines. For example, one baseline
            // and four codes give up to 12.
            foreach (var b in corridor.Baselines)
                foreach (var code in codes)
                    foreach (var side in new[] { "Left", "Center", "Right" })
                    {
                        var pts = new List<Point3d>();
                        // Points are gathered in section order across all sections of the
                        // baseline. A point within 1e-6 of the previous one is skipped, so no
                        // segment has zero length.
                        foreach (var p in b.Sections.SelectMany(s => s.Points).Where(p => p.Side == side && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)))
                            if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p.Location) > 1e-6) pts.Add(p.Location);
                        // A code and side with fewer than two distinct points cannot form a line,
                        // so it is skipped without an error.
                        if (pts.Count < 2) continue;
                        var pl = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.ToArray()), false);
                        pl.SetDatabaseDefaults(db);
                        pl.Layer = layer;
                        var id = ms.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        // Length is the distance at the end parameter, which is the full polyline
                        // length, rounded to 3 decimals.
                        lines.Add(new { baseline = b.Name, code, side, handle = id.Handle.ToString(), vertexCount = pts.Count, length = Math.Round(pl.GetDistanceAtParameter(pl.EndParam), 3) });
                    }
            // Unknown codes only give warnings. success depends solely on at least one line being
            // made.
            var missing = codes.Where(c => !corridor.GetPointCodes().Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
            return Ok(new
            {
                success = lines.Count > 0,
                corridorName = corridor.Name,
                layer,
                featureLineCount = lines.Count,
                featureLines = lines,
                errors = lines.Count > 0 ? new string[0] : new[] { "No feature line to extract for codes: " + string.Join(", ", codes) + "." },
                warnings = missing.Select(m => "Point code '" + m + "' is not in the corridor.").ToArray(),
            });
        }

        /// <summary>Replaces the regions of a baseline (baselineName, default the first) with regions:
        /// [{startStation, endStation, assemblyName, regionName?, frequency?}]; all are checked before any change.</summary>
        public static string SetCorridorRegions(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            // regions must be a non-empty JSON array. Entries that are not objects are skipped by
            // OfType below.
            if (!(data["regions"] is JArray specs) || specs.Count == 0) return Fail("regions is required: [{startStation, endStation, assemblyName}].");
            // An empty baselineName selects the first baseline. Otherwise, the first baseline
            // whose name contains the text, case-insensitively, is used.
            var baseline = corridor.Baselines.FirstOrDefault(b => string.IsNullOrWhiteSpace(req.BaselineName) || b.Name.IndexOf(req.BaselineName.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (baseline == null) return Fail("Baseline '" + req.BaselineName + "' not found in corridor '" + corridor.Name + "'.");
            var alignment = (Alignment)tr.GetObject(baseline.AlignmentId, OpenMode.ForRead);

            // Every region is validated into this plan first, so a bad entry fails the command
            // before the corridor is touched.
            var plan = new List<(string Name, ObjectId Asm, double Start, double End, double? Freq)>();
            foreach (var s in specs.OfType<JObject>())
            {
                double? start = TargetPolylineLayerHelper.JsonDouble(s, "startStation"), end = TargetPolylineLayerHelper.JsonDouble(s, "endStation");
                var asmName = TargetPolylineLayerHelper.JsonString(s, "assemblyName", "");
                // Both stations are required, and end must exceed start; equal stations are
                // rejected.
                if (!start.HasValue || !end.HasValue || end <= start) return Fail("Each region needs startStation < endStation.");
                // Stations may exceed the alignment's range by at most 1e-6.
                if (start < alignment.StartingStation - 1e-6 || end > alignment.EndingStation + 1e-6)
                    return Fail($"Region {start}..{end} is outside alignment '{alignment.Name}' ({alignment.StartingStation}..{alignment.EndingStation}).");
                var asm = FindAssembly(tr, db, asmName);
                if (asm.IsNull) return Fail("Assembly '" + asmName + "' not found.");
                // The default name numbers regions by their order among the accepted entries. For
                // example, the third entry without regionName becomes Region-3.
                plan.Add((TargetPolylineLayerHelper.JsonString(s, "regionName", "Region-" + (plan.Count + 1)), asm, start.Value, end.Value, TargetPolylineLayerHelper.JsonDouble(s, "frequency")));
            }
            // After sorting by start, only neighbours need checking. 0..100 then 100..200 pass,
            // while 0..100 then 99..200 fail, because 99 < 100 - 1e-6.
            plan = plan.OrderBy(p => p.Start).ToList();
            for (int i = 1; i < plan.Count; i++)
                if (plan[i].Start < plan[i - 1].End - 1e-6) return Fail($"Regions {plan[i - 1].Start}..{plan[i - 1].End} and {plan[i].Start}..{plan[i].End} overlap.");

            // Upgrades the corridor opened by TryOpen to write before its regions are edited.
            tr.GetObject(corridor.ObjectId, OpenMode.ForWrite);
            // Regions are removed from the last index down, so the remaining indexes stay valid
            // during removal.
            for (int i = baseline.BaselineRegions.Count - 1; i >= 0; i--) baseline.BaselineRegions.RemoveAt(i);
            foreach (var p in plan)
            {
                var r = baseline.BaselineRegions.Add(p.Name, p.Asm, p.Start, p.End);
                // Frequency is set only when the entry gives one; otherwise the value from Add
                // stands.
                if (p.Freq.HasValue) r.Frequency = p.Freq.Value;
            }
            // The rebuild lets Regions report section counts for the new layout.
            corridor.Rebuild();
            return Ok(new { success = true, corridorName = corridor.Name, baseline = baseline.Name, regions = Regions(tr, baseline) });
        }

        /// <summary>Splits the region holding station (stationAt/station) in two there; the new part
        /// (newRegionName, default "&lt;name&gt;-2") keeps the assembly, frequency and targets.</summary>
        public static string SplitCorridorRegion(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            if (!req.StationAt.HasValue) return Fail("station (or stationAt) is required.");
            double st = req.StationAt.Value;
            // The station must lie strictly inside a region, by more than 1e-6. A station on a
            // region boundary matches nothing. The first selected region that holds it is split.
            var hit = Selected(corridor, req).FirstOrDefault(x => st > x.Region.StartStation + 1e-6 && st < x.Region.EndStation - 1e-6);
            // When no region matches, FirstOrDefault yields the default tuple, whose Region is
            // null.
            if (hit.Region == null) return Fail($"No region of corridor '{corridor.Name}' holds station {st} inside it.");

            var data = TargetPolylineLayerHelper.ParseRequest(req);
            tr.GetObject(corridor.ObjectId, OpenMode.ForWrite);
            var old = hit.Region;
            double end = old.EndStation;
            // Targets are captured from the old region so the new part gets the same ones.
            var targets = old.GetTargets();
            // The old region is shortened before the new one is added, so the two do not overlap.
            // For example, 0..200 split at 120 gives 0..120 and 120..200.
            old.EndStation = st;
            var added = hit.Baseline.BaselineRegions.Add(TargetPolylineLayerHelper.JsonString(data, "newRegionName", old.Name + "-2"), old.AssemblyId, st, end);
            added.Frequency = old.Frequency;
            added.SetTargets(targets);
            corridor.Rebuild();
            return Ok(new { success = true, corridorName = corridor.Name, baseline = hit.Baseline.Name, station = st, regions = Regions(tr, hit.Baseline) });
        }

        /// <summary>Sets the section frequency (stations between sections) of the selected regions
        /// (all when no region filter is given).</summary>
        public static string SetCorridorRegionFrequency(Transaction tr, Database db, PipeRequest req)
        {
            if (!TryOpen(tr, db, req, out var corridor, out var error)) return error;
            var f = TargetPolylineLayerHelper.JsonDouble(TargetPolylineLayerHelper.ParseRequest(req), "frequency");
            // A missing, zero or negative frequency is rejected before anything changes.
            if (!f.HasValue || f.Value <= 0) return Fail("frequency must be a positive number of stations.");
            // Without any region filter in the request, this selects every region of every
            // baseline.
            var selected = Selected(corridor, req).ToList();
            if (selected.Count == 0) return Fail("No region of corridor '" + corridor.Name + "' matches the request.");
            tr.GetObject(corridor.ObjectId, OpenMode.ForWrite);
            foreach (var s in selected) s.Region.Frequency = f.Value;
            corridor.Rebuild();
            return Ok(new
            {
                success = true,
                corridorName = corridor.Name,
                frequency = f.Value,
                regionsUpdated = selected.Count,
                regions = selected.Select(s => new { baseline = s.Baseline.Name, index = s.Index, name = s.Region.Name, sectionCount = s.Baseline.Sections.Count(x => x.RegionName == s.Region.Name && x.Station >= s.Region.StartStation - 1e-6 && x.Station <= s.Region.EndStation + 1e-6) }).ToArray(),
            });
        }

        // ---- shared ------------------------------------------------------------

        internal static List<ObjectId> CorridorIds(Transaction tr, Database db)
        {
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var ids = new List<ObjectId>();
            // Corridors are recognised by their runtime class name, without opening each entity in
            // model space.
            foreach (ObjectId id in ms) if (id.ObjectClass?.Name == "AeccDbCorridor") ids.Add(id);
            return ids;
        }

        /// <summary>
        /// Returns the first corridor whose name equals the trimmed name, ignoring case. When none
        /// matches, it returns the default ObjectId, which callers test with IsNull.
        /// </summary>
        internal static ObjectId FindCorridor(Transaction tr, Database db, string name) =>
            CorridorIds(tr, db).FirstOrDefault(id => string.Equals(((Corridor)tr.GetObject(id, OpenMode.ForRead)).Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        internal static ObjectId FindAssembly(Transaction tr, Database db, string name)
        {
            // Assemblies are listed through the CivilDocument's assembly collection and matched by
            // trimmed name, ignoring case.
            var civil = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
            foreach (ObjectId id in civil.AssemblyCollection)
                if (tr.GetObject(id, OpenMode.ForRead) is Assembly a && string.Equals(a.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return id;
            return ObjectId.Null;
        }

        /// <summary>The corridor named by corridorName, or the code's error reply.</summary>
        internal static bool TryOpen(Transaction tr, Database db, PipeRequest req, out Corridor corridor, out string error)
        {
            corridor = null;
            error = null;
            // corridorName is required here, unlike in ListCorridors and RebuildCorridor, where it
            // is optional.
            if (string.IsNullOrWhiteSpace(req.CorridorName)) { error = Fail("corridorName is required."); return false; }
            var id = FindCorridor(tr, db, req.CorridorName);
            if (id.IsNull) { error = Fail("Corridor '" + req.CorridorName + "' not found."); return false; }
            corridor = (Corridor)tr.GetObject(id, OpenMode.ForRead);
            return true;
        }

        /// <summary>Regions passing baselineName (part of the name), regionIndex (per baseline), regionName
        /// (part of the name) and regionNames (whole names).</summary>
        internal static IEnumerable<(Baseline Baseline, int Index, BaselineRegion Region)> Selected(Corridor corridor, PipeRequest req)
        {
            // All filters must pass together, and an unset filter passes every region. The
            // iterator is lazy, so callers enumerate it once with ToList or FirstOrDefault.
            foreach (var b in corridor.Baselines)
            {
                if (!string.IsNullOrWhiteSpace(req.BaselineName) && b.Name.IndexOf(req.BaselineName.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                for (int i = 0; i < b.BaselineRegions.Count; i++)
                {
                    var r = b.BaselineRegions[i];
                    // regionIndex is zero-based and applies per baseline. For example, 1 picks the
                    // second region of every baseline that passes.
                    if (req.RegionIndex.HasValue && req.RegionIndex.Value != i) continue;
                    if (!string.IsNullOrWhiteSpace(req.RegionName) && r.Name.IndexOf(req.RegionName.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // regionNames needs whole names, ignoring case, whereas regionName above only
                    // needs to be part of the name.
                    if (req.RegionNames != null && req.RegionNames.Length > 0 && !req.RegionNames.Contains(r.Name, StringComparer.OrdinalIgnoreCase)) continue;
                    yield return (b, i, r);
                }
            }
        }

        /// <summary>
        /// A section counts toward a region when its RegionName equals the region's name exactly
        /// and its station lies within the region's bounds, ±1e-6.
        /// </summary>
        internal static object[] Regions(Transaction tr, Baseline b) =>
            b.BaselineRegions.Select((r, i) => (object)new
            {
                index = i,
                name = r.Name,
                startStation = r.StartStation,
                endStation = r.EndStation,
                frequency = r.Frequency,
                assemblyName = (tr.GetObject(r.AssemblyId, OpenMode.ForRead) as Assembly)?.Name ?? "",
                sectionCount = b.Sections.Count(s => s.RegionName == r.Name && s.Station >= r.StartStation - 1e-6 && s.Station <= r.EndStation + 1e-6),
            }).ToArray();

        private static object Describe(Transaction tr, Corridor c) => new
        {
            name = c.Name,
            handle = c.Handle.ToString(),
            layer = c.Layer,
            baselines = c.Baselines.Select(b => new
            {
                name = b.Name,
                alignmentName = (tr.GetObject(b.AlignmentId, OpenMode.ForRead) as Alignment)?.Name ?? "",
                profileName = b.ProfileId.IsNull ? "" : (tr.GetObject(b.ProfileId, OpenMode.ForRead) as Profile)?.Name ?? "",
                sectionCount = b.Sections.Count,
                regions = Regions(tr, b),
            }).ToArray(),
            surfaces = c.CorridorSurfaces.Select(s => new { name = s.Name, handle = s.SurfaceId.Handle.ToString(), linkCodes = s.LinkCodes }).ToArray(),
        };

        /// <summary>
        /// Collects strings from an array key and a single key, drops blanks, trims the rest and
        /// removes case-insensitive duplicates, keeping the first spelling.
        /// </summary>
        private static List<string> Strings(JObject data, string arrayKey, string oneKey)
        {
            var list = new List<string>();
            if (data?[arrayKey] is JArray arr) list.AddRange(arr.Select(t => t.ToString()));
            var one = TargetPolylineLayerHelper.JsonString(data, oneKey, null);
            if (one != null) list.Add(one);
            return list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Ok(object o) => JsonConvert.SerializeObject(o);
        /// <summary>
        /// Every error reply has this shape: success false and a one-item errors array.
        /// </summary>
        internal static string Fail(string msg) => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
