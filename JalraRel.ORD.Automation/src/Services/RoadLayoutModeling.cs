/*
 * Draws line strings parallel to an alignment, scans existing graphic elements near sampled
 * stations, and ranks library templates by keyword scores and measured half-width.
 * DrawAlignmentOffsets samples each offset with SampleOffset and adds one LineStringElement per
 * side, and DrawTypicalSection passes its arguments to it unchanged. ScanAlignmentSection returns
 * per-station hit lists. InferTemplateMatch reads those lists back through reflection when no
 * section data is passed in. Stations are turned into distances along the alignment with the same
 * start-station offset in every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.LinearGeometry;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Generate typical-section linework by offsetting alignment geometry.
    /// </summary>
    internal sealed class RoadLayoutModeling
    {
        private readonly AlignmentQuery _alignments = new AlignmentQuery();

        /// <summary>
        /// Each offset entry may be any object; its offsetM, side, levelName and label properties
        /// are read through reflection and default to 0, "both", "" and "". The result lists one
        /// entry per element drawn.
        /// </summary>
        public object DrawAlignmentOffsets(
            string alignmentName,
            object[] offsets,
            double sampleIntervalM,
            double fromStation,
            double toStation)
        {
            if (sampleIntervalM <= 0) sampleIntervalM = 5.0;
            var al = _alignments.FindByName(alignmentName, null);
            LinearElement geom = al.LinearGeometry;
            if (geom == null)
                throw new InvalidOperationException("Alignment has no geometry.");

            double offset = GetStationOffset(al);
            double totalLength = geom.Length;
            // A station that is NaN, zero or below means the alignment end. Otherwise the station
            // is turned into distance along and clamped to the alignment. Example: with an offset
            // of 1000, fromStation 1100 becomes 100, and a toStation past the end becomes
            // totalLength.
            double startDist = double.IsNaN(fromStation) || fromStation <= 0 ? 0 : Math.Max(0, fromStation - offset);
            double endDist = double.IsNaN(toStation) || toStation <= 0 ? totalLength : Math.Min(totalLength, toStation - offset);

            Bentley.DgnPlatformNET.DgnModel model = DraftContext.GetActiveModel();
            var results = new List<object>();

            foreach (object o in offsets)
            {
                Type offType = o.GetType();
                // The value must be a boxed double; an int value would make the unboxing cast
                // throw InvalidCastException.
                double distance = (double)(offType.GetProperty("offsetM")?.GetValue(o) ?? (object)0.0);
                string side = (string)(offType.GetProperty("side")?.GetValue(o) ?? "both");
                string levelName = (string)(offType.GetProperty("levelName")?.GetValue(o) ?? "");
                string label = (string)(offType.GetProperty("label")?.GetValue(o) ?? "");
                // The sign of offsetM is ignored; side alone decides the direction, with left
                // stored as negative and right as positive. The comparison is case-sensitive, so
                // any other side value draws nothing for that entry.
                if (distance < 0) distance = -distance;

                var offsetsM = new List<double>();
                if (side == "left" || side == "both") offsetsM.Add(-distance);
                if (side == "right" || side == "both") offsetsM.Add(distance);

                foreach (double offM in offsetsM)
                {
                    var pts2d = SampleOffset(geom, startDist, endDist, sampleIntervalM, offM);
                    // A line string needs at least two points, so a shorter sample is skipped and
                    // leaves no result entry.
                    if (pts2d.Count < 2) continue;

                    // Sampled points are turned into UORs with z set to 0, so the drawn lines lie
                    // flat at zero elevation.
                    var pts = pts2d.Select(p => DraftContext.ToUor(model, p.X, p.Y, 0)).ToArray();
                    var line = new LineStringElement(model, null, pts);
                    DraftContext.ApplyLevel(line, model, levelName);
                    // The element is added before its id is read for the result.
                    line.AddToModel();

                    results.Add(new
                    {
                        id = DraftContext.ElementIdString(line),
                        levelId = DraftContext.ResolveLevelName(model, line.LevelId),
                        offsetM = Math.Abs(offM),
                        side = offM < 0 ? "left" : "right",
                        label,
                        pointCount = pts2d.Count,
                        fromStation = Math.Round(startDist + offset, 3),
                        toStation = Math.Round(endDist + offset, 3)
                    });
                }
            }

            return new
            {
                ok = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                alignment = alignmentName,
                offsetsDrawn = results.Count,
                elements = results
            };
        }

        /// <summary>
        /// Identical to DrawAlignmentOffsets; the section entries must have the same properties as
        /// offset entries.
        /// </summary>
        public object DrawTypicalSection(string alignmentName, object[] sections, double sampleIntervalM, double fromStation, double toStation)
        {
            return DrawAlignmentOffsets(alignmentName, sections, sampleIntervalM, fromStation, toStation);
        }

        /// <summary>
        /// Scan existing DGN linework near the alignment and return cross-section info at each sampled station.
        /// </summary>
        public object ScanAlignmentSection(
            string alignmentName,
            double fromStation,
            double toStation,
            double intervalM,
            string levelPattern)
        {
            // An interval of zero or less falls back to 20.0. Station values of zero or less again
            // mean the alignment ends.
            if (intervalM <= 0) intervalM = 20.0;
            var al = _alignments.FindByName(alignmentName, null);
            LinearElement geom = al.LinearGeometry;
            if (geom == null)
                throw new InvalidOperationException("Alignment has no geometry.");

            double offset = GetStationOffset(al);
            double totalLength = geom.Length;
            double startDist = fromStation <= 0 ? 0 : Math.Max(0, fromStation - offset);
            double endDist = toStation <= 0 ? totalLength : Math.Min(totalLength, toStation - offset);

            Bentley.DgnPlatformNET.DgnModel model = DraftContext.GetActiveModel();
            // Element points are divided by this value so they are compared in the same units as
            // the centerline coordinates; a value of zero or less is replaced by 1 to avoid
            // dividing by zero.
            double uorPerMaster = model.GetModelInfo().UorPerMaster;
            if (uorPerMaster <= 0) uorPerMaster = 1.0;

            // Collect existing linework with its level
            var existing = new List<(string level, string elementId, IReadOnlyList<Bentley.GeometryNET.DPoint3d> points)>();
            foreach (Element raw in model.GetGraphicElements())
            {
                if (raw == null || raw.IsDeleted || !raw.IsGraphics)
                    continue;
                string levelName = DraftContext.ResolveLevelName(model, raw.LevelId);
                // The pattern match ignores case: "*x*" means contains, "*x" means ends with, "x*"
                // means starts with, and anything else must be equal. Example: "*EOP*" matches
                // "Road_EOP_L". A lone "*" trims to an empty string, which IndexOf finds, so every
                // level matches.
                if (!string.IsNullOrWhiteSpace(levelPattern))
                {
                    string pat = levelPattern.Trim();
                    bool matches;
                    if (pat.StartsWith("*") && pat.EndsWith("*"))
                        matches = levelName.IndexOf(pat.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0;
                    else if (pat.StartsWith("*"))
                        matches = levelName.EndsWith(pat.TrimStart('*'), StringComparison.OrdinalIgnoreCase);
                    else if (pat.EndsWith("*"))
                        matches = levelName.StartsWith(pat.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
                    else
                        matches = string.Equals(levelName, pat, StringComparison.OrdinalIgnoreCase);
                    if (!matches) continue;
                }
                // Elements with no readable points cannot produce hits and are left out of the
                // element count.
                var pts = DraftContext.ReadElementPoints(model, raw);
                if (pts.Count == 0) continue;
                existing.Add((levelName, DraftContext.ElementIdString(raw), pts));
            }

            var sampleResults = new List<object>();
            // Same end-inclusive stepping as SampleOffset: the last sample is clamped to endDist.
            for (double d = startDist; d < endDist + intervalM - 1e-6; d += intervalM)
            {
                double dist = Math.Min(d, endDist);
                LinearPoint cl = geom.GetPointAtDistanceOffset(dist, 0);
                if (cl == null) continue;

                // The tangent direction is taken as the chord between points 0.5 before and after
                // the station, clamped to the alignment ends.
                LinearPoint tangentPt = geom.GetPointAtDistanceOffset(Math.Max(0, dist - 0.5), 0);
                LinearPoint tangentPt2 = geom.GetPointAtDistanceOffset(Math.Min(totalLength, dist + 0.5), 0);
                if (tangentPt == null || tangentPt2 == null) continue;

                double tx = tangentPt2.Coordinates.X - tangentPt.Coordinates.X;
                double ty = tangentPt2.Coordinates.Y - tangentPt.Coordinates.Y;
                double len = Math.Sqrt(tx * tx + ty * ty);
                // A zero-length chord has no direction, so that station is skipped.
                if (len < 1e-9) continue;
                tx /= len;
                ty /= len;
                // The normal is the tangent turned 90° counterclockwise, so a positive offset is
                // to the left of the direction of travel. Example: tangent (1, 0) gives normal (0,
                // 1), and a point 3 units up gets offset +3 and is labelled "left".
                double nx = -ty;
                double ny = tx;

                double cx = cl.Coordinates.X;
                double cy = cl.Coordinates.Y;

                var hits = new List<object>();
                var seen = new HashSet<string>();
                foreach (var elem in existing)
                {
                    foreach (var pt in elem.points)
                    {
                        double px = pt.X / uorPerMaster;
                        double py = pt.Y / uorPerMaster;
                        double relX = px - cx;
                        double relY = py - cy;
                        double along = relX * tx + relY * ty;
                        double offsetVal = relX * nx + relY * ny;
                        // A point counts as a hit when it is within 0.6 × interval along the
                        // alignment and within 35 across it. Example: an interval of 20 gives ±12
                        // along, so the windows of neighbouring stations overlap by 4.
                        if (Math.Abs(along) > intervalM * 0.6 || Math.Abs(offsetVal) > 35.0)
                            continue;
                        // The seen set is kept per station, so each element is reported at most
                        // once per station, using its first point inside the window in point
                        // order, not its nearest point.
                        string key = elem.elementId;
                        if (seen.Contains(key)) continue;
                        seen.Add(key);
                        hits.Add(new
                        {
                            level = elem.level,
                            elementId = elem.elementId,
                            offsetM = Math.Round(offsetVal, 3),
                            z = Math.Round(pt.Z / uorPerMaster, 3),
                            side = offsetVal >= 0 ? "left" : "right"
                        });
                    }
                }
                // Stations without hits are left out, so stationsWithData can be lower than the
                // number of samples.
                if (hits.Count > 0)
                {
                    sampleResults.Add(new
                    {
                        station = Math.Round(dist + offset, 3),
                        hits
                    });
                }
            }

            string msg = null;
            // The note is set only when no element passed the level filter, not when elements
            // exist but none fell inside any window.
            if (existing.Count == 0)
            {
                msg = "No DGN elements found matching the level pattern. For ORD projects without explicit road linework, use ord.infer_template_match with a described section instead.";
            }

            return new
            {
                ok = true,
                alignment = alignmentName,
                fromStation = Math.Round(startDist + offset, 3),
                toStation = Math.Round(endDist + offset, 3),
                intervalM,
                levelPattern = levelPattern ?? "",
                elementCount = existing.Count,
                stationsWithData = sampleResults.Count,
                stations = sampleResults,
                note = msg
            };
        }

        /// <summary>
        /// Uses the given sections when there are any. Otherwise it scans the whole alignment at an
        /// interval of 50 with no level filter. The half-widths are then measured from the hits'
        /// offsetM and side properties, and every library template is scored against them.
        /// </summary>
        public object InferTemplateMatch(string alignmentName, object[] sections, string libraryPath, int maxCandidates)
        {
            if (maxCandidates <= 0) maxCandidates = 5;

            // Analyze measured section data
            double halfWidthLeft = 0;
            double halfWidthRight = 0;
            int dataPoints = 0;

            System.Collections.IEnumerable stations = null;
            if (sections != null && sections.Length > 0)
            {
                stations = sections;
            }
            else if (!string.IsNullOrWhiteSpace(alignmentName))
            {
                // Passing 0 for both stations makes the scan cover the full length of the
                // alignment.
                object scan = ScanAlignmentSection(alignmentName, 0, 0, 50, null);
                // The scan result is an anonymous object, so its stations list can only be read
                // through reflection.
                var scanStations = scan.GetType().GetProperty("stations")?.GetValue(scan) as System.Collections.IEnumerable;
                if (scanStations != null)
                    stations = scanStations;
            }

            if (stations != null)
            {
                foreach (object s in stations)
                {
                    object hits = s?.GetType().GetProperty("hits")?.GetValue(s);
                    if (hits == null) continue;
                    foreach (object h in (System.Collections.IEnumerable)hits)
                    {
                        Type hitType = h.GetType();
                        object offValue = hitType.GetProperty("offsetM")?.GetValue(h);
                        string side = hitType.GetProperty("side")?.GetValue(h) as string ?? "";
                        if (offValue == null) continue;
                        double off = (double)offValue;
                        // Each side keeps its largest absolute offset. Every side value other than
                        // "left", including a missing one, counts as right.
                        if (side == "left") halfWidthLeft = Math.Max(halfWidthLeft, Math.Abs(off));
                        else halfWidthRight = Math.Max(halfWidthRight, Math.Abs(off));
                        dataPoints++;
                    }
                }
            }

            // Both sides are averaged, so one empty side halves the estimate. Example: left 6 and
            // right 0 give 3.
            double avgHalfWidth = (halfWidthLeft + halfWidthRight) / 2.0;

            // Gather candidate templates
            var session = new OrdSession();
            var templates = TemplateLibraryCatalog.ListTemplates(session, libraryPath, 200, true, string.IsNullOrWhiteSpace(libraryPath));

            // Score templates by keyword heuristics
            var scored = new List<(double score, TemplateEntry tpl)>();
            foreach (var tpl in templates)
            {
                string combined = (tpl.Name + " " + tpl.Description + " " + tpl.CategoryPath).ToLowerInvariant();
                double score = 0;

                // Width heuristic: matches half-width
                if (avgHalfWidth > 0)
                {
                    double estHalfWidth = 0;
                    // Only the first matching keyword group sets the width, so "4 lane highway"
                    // gets 8.5 rather than 9.0.
                    if (combined.Contains("2 lane") || combined.Contains("2lane") || combined.Contains("two lane"))
                        estHalfWidth = 4.5;
                    else if (combined.Contains("4 lane") || combined.Contains("4lane") || combined.Contains("four lane"))
                        estHalfWidth = 8.5;
                    else if (combined.Contains("6 lane") || combined.Contains("6lane"))
                        estHalfWidth = 12.0;
                    else if (combined.Contains("freeway") || combined.Contains("motorway"))
                        estHalfWidth = 11.0;
                    else if (combined.Contains("arterial") || combined.Contains("highway"))
                        estHalfWidth = 9.0;
                    else if (combined.Contains("collector"))
                        estHalfWidth = 6.0;
                    else if (combined.Contains("local") || combined.Contains("residential"))
                        estHalfWidth = 4.5;

                    // The width score is 40 minus 4 per unit of difference, with a floor of 0.
                    // Example: measured 6.0 against 4.5 scores 40 − 6 = 34, and a difference of 10
                    // or more scores 0.
                    if (estHalfWidth > 0)
                        score += Math.Max(0, 40.0 - Math.Abs(avgHalfWidth - estHalfWidth) * 4.0);
                }

                // Context heuristic
                if (combined.Contains("urban")) score += 10;
                if (combined.Contains("rural")) score += 5;

                // Type heuristic
                if (combined.Contains("road") || combined.Contains("street")) score += 8;
                // "highway" can score in the width, type and context checks at the same time,
                // because these bonuses add up.
                if (combined.Contains("highway")) score += 6;

                // Penalize very short template names (likely not roadway templates)
                if ((tpl.Name ?? "").Length < 3) score -= 20;

                scored.Add((score, tpl));
            }

            // Sorts by score, highest first. List.Sort is not stable, so templates with equal
            // scores have no fixed order.
            scored.Sort((a, b) => b.score.CompareTo(a.score));

            var candidates = new List<object>();
            for (int i = 0; i < Math.Min(maxCandidates, scored.Count); i++)
            {
                var (score, tpl) = scored[i];
                var keyPoints = new List<object>();
                // Best-effort target parsing for each candidate
                try
                {
                    // A parse failure is swallowed and the candidate is still listed, keeping any
                    // key points gathered before the exception; the list is then cut to at most
                    // 10.
                    foreach (object tp in ItlTargetParser.ParseTemplateTargets(tpl.LibraryPath, tpl.Name))
                        keyPoints.Add(tp);
                    if (keyPoints.Count > 10)
                        keyPoints = keyPoints.Take(10).ToList();
                }
                catch { }

                candidates.Add(new
                {
                    rank = i + 1,
                    score = Math.Round(score, 1),
                    name = tpl.Name,
                    qualifiedName = tpl.QualifiedName,
                    displayName = tpl.DisplayName,
                    libraryPath = tpl.LibraryPath,
                    library = tpl.LibraryFileName,
                    category = tpl.CategoryPath,
                    description = tpl.Description,
                    keyPoints
                });
            }

            return new
            {
                ok = true,
                alignment = alignmentName ?? "",
                estimatedHalfWidthM = Math.Round(avgHalfWidth, 2),
                halfWidthLeftM = Math.Round(halfWidthLeft, 2),
                halfWidthRightM = Math.Round(halfWidthRight, 2),
                sectionDataPoints = dataPoints,
                hasSectionData = dataPoints > 0,
                totalTemplatesScored = templates.Count,
                candidates,
                note = dataPoints == 0
                    ? "No DGN cross-section data available. Scores are based on template name/description keywords only. Run ord.scan_alignment_section first if road linework exists, or select manually from ord.list_templates."
                    : $"Scored {templates.Count} templates against measured half-width ~{avgHalfWidth:F1} m."
            };
        }

        /// <summary>
        /// Steps from startDist to endDist and always includes endDist as the last point. Points
        /// for which GetPointAtDistanceOffset returns null are dropped, so the spacing can widen
        /// where the offset curve has no point.
        /// </summary>
        private static List<DPoint2d> SampleOffset(LinearElement geom, double startDist, double endDist, double interval, double offsetM)
        {
            var pts = new List<DPoint2d>();
            for (double d = startDist; d < endDist + interval - 1e-6; d += interval)
            {
                double dist = Math.Min(d, endDist);
                LinearPoint p = geom.GetPointAtDistanceOffset(dist, offsetM);
                if (p != null)
                    pts.Add(new DPoint2d(p.Coordinates.X, p.Coordinates.Y));
            }
            return pts;
        }

        /// <summary>
        /// Same rule as in ProfileQuery: StartStation minus DistanceAlong, or 0 when stationing is
        /// null or throws.
        /// </summary>
        private static double GetStationOffset(Bentley.CifNET.GeometryModel.SDK.Alignment al)
        {
            try
            {
                var st = al.Stationing;
                if (st != null) return st.StartStation - st.DistanceAlong;
            }
            catch { }
            return 0.0;
        }
    }
}
