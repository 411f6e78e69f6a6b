/*
 * Collects every corridor from all geometric model scopes, including referenced ones, into
 * CorridorInfo records holding baseline stations, plan endpoints and, where an active profile
 * exists, end elevations and grades read from its vertical control points. Analyze then compares
 * every pair of corridors: CheckJunction records endpoint pairs within plan tolerance and appends
 * elevation and grade issues, while a second pass flags station ranges that overlap on the same
 * baseline. Results are anonymous objects that later steps read back by property name through
 * reflection, so junctionKey, corridorA, corridorB and issueType must keep those exact names. A
 * failure while reading a scope or a corridor drops that item.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Analyzes corridor network: identifies corridor endpoint junctions, checks grade and
    /// elevation continuity at resolved tie-ins, and flags overlapping station ranges.
    /// </summary>
    internal sealed class CorridorNetworkAnalysis
    {
        /// <summary>
        /// Each instance creates its own session and query helper: Analyze enumerates scopes
        /// through _session, and BuildInfo resolves baselines through _corridorQuery.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();
        private readonly CorridorQuery _corridorQuery = new CorridorQuery();

        /// <summary>
        /// Tolerances are in metres: planToleranceM bounds the 2D distance between endpoints, and
        /// elevToleranceM bounds the height difference accepted at a junction. The result always
        /// carries success = true, and corridors that could not be read are absent from
        /// totalCorridors.
        /// </summary>
        public object Analyze(double planToleranceM = 2.0, double elevToleranceM = 0.05)
        {
            var corridors = new List<CorridorInfo>();
            foreach (var scope in _session.GetAllGeometricModelScopes(includeReferences: true))
            {
                // A failure inside one scope abandons the rest of that scope's corridors but keeps
                // corridors already added and leaves other scopes untouched.
                try
                {
                    foreach (var corridor in scope.Model.Corridors)
                    {
                        var info = BuildInfo(corridor, scope.FileName, scope.IsReference);
                        // BuildInfo returns null when reading the corridor throws, so such a
                        // corridor is left out of every later check.
                        if (info != null) corridors.Add(info);
                    }
                }
                catch { }
            }

            var junctions = new List<object>();
            var issues    = new List<object>();

            // Visits ordered pairs, so each pair of corridors is tested both as (A,B) and as
            // (B,A) for end-to-start, which also covers start-to-end. Start-to-start and
            // end-to-end are symmetric and are tested once per pair.
            // Cost grows with the square of the corridor count.
            for (int i = 0; i < corridors.Count; i++)
            {
                for (int j = 0; j < corridors.Count; j++)
                {
                    if (i == j) continue;
                    var a = corridors[i];
                    var b = corridors[j];

                    // Check: end of A within planTol of start of B
                    CheckJunction(a, b, "end", "start",  planToleranceM, elevToleranceM, junctions, issues);
                    // Check: start of A within planTol of start of B (parallel / offset starts)
                    if (j > i) CheckJunction(a, b, "start", "start", planToleranceM, elevToleranceM, junctions, issues);
                    // Check: end of A within planTol of end of B (parallel ends)
                    if (j > i) CheckJunction(a, b, "end", "end", planToleranceM, elevToleranceM, junctions, issues);
                }
            }

            // Deduplicate junctions by key
            var seen    = new HashSet<string>();
            // Only the first junction for each key is kept; the issues list, built alongside, is
            // not filtered here.
            var deduped = new List<object>();
            foreach (object j in junctions)
            {
                // The key is read by reflection because junctions are anonymous objects; renaming
                // the property in CheckJunction would collapse every junction onto the single
                // fallback key.
                string key = j.GetType().GetProperty("junctionKey")?.GetValue(j) as string ?? "";
                if (seen.Add(key)) deduped.Add(j);
            }

            // Unjoined endpoints: corridors whose endpoints have no match within planTol
            var connected = new HashSet<string>(
                junctions.Select(j => j.GetType().GetProperty("corridorA")?.GetValue(j) as string)
                         .Concat(junctions.Select(j => j.GetType().GetProperty("corridorB")?.GetValue(j) as string))
                         .Where(s => s != null));

            // A corridor counts as joined if its name appears on either side of any recorded
            // junction, so one matched end keeps it off this list. Because matching is by name,
            // corridors that share a name also share this status.
            var unjoined = corridors
                .Where(c => !connected.Contains(c.Name))
                .Select(c => new
                {
                    corridorName   = c.Name,
                    sourceFile     = c.SourceFile,
                    isReferenced   = c.IsReferenced,
                    note           = "No other corridor endpoint within plan tolerance"
                })
                .Cast<object>()
                .ToList();

            // Station overlaps: same baseline, overlapping ranges
            var overlaps = new List<object>();
            // Unordered pairs only, since j starts at i + 1, so each overlap is reported once.
            for (int i = 0; i < corridors.Count; i++)
            {
                for (int j = i + 1; j < corridors.Count; j++)
                {
                    var a = corridors[i];
                    var b = corridors[j];
                    // Baseline names compare case-insensitively; when both are null, Equals is
                    // true and the blank-name check on the next line skips the pair.
                    if (!string.Equals(a.BaselineAlignmentName, b.BaselineAlignmentName,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrWhiteSpace(a.BaselineAlignmentName)) continue;

                    // The overlap is the intersection of the two station ranges. Example: A runs
                    // 0–500 and B runs 450–900, giving 450–500, a 50 m overlap. Ranges that only
                    // touch, or overlap by 0.1 m or less, are ignored.
                    double overlapStart = Math.Max(a.StartStation, b.StartStation);
                    double overlapEnd   = Math.Min(a.EndStation,   b.EndStation);
                    if (overlapEnd > overlapStart + 0.1)
                    {
                        overlaps.Add(new
                        {
                            corridorA             = a.Name,
                            corridorB             = b.Name,
                            overlapAlignment      = a.BaselineAlignmentName,
                            overlapStartStation   = Math.Round(overlapStart, 3),
                            overlapEndStation     = Math.Round(overlapEnd,   3),
                            overlapLengthM        = Math.Round(overlapEnd - overlapStart, 3),
                            issueType             = "WARNING",
                            message               = $"Station overlap of {Math.Round(overlapEnd - overlapStart, 1)}m — may cause double-counting of earthwork"
                        });
                    }
                }
            }

            // Counts issue types by reflection over the anonymous issue objects, so these strings
            // must match the issueType values written in CheckJunction.
            int elevCount  = issues.Count(x => (x.GetType().GetProperty("issueType")?.GetValue(x) as string) == "ELEVATION_MISMATCH");
            int gradeCount = issues.Count(x => (x.GetType().GetProperty("issueType")?.GetValue(x) as string) == "GRADE_DISCONTINUITY");
            int gapCount   = issues.Count(x => (x.GetType().GetProperty("issueType")?.GetValue(x) as string) == "PLAN_GAP");

            // gapCount holds the unjoined-corridor count, while issuesSummary.planGaps counts
            // issues whose type is PLAN_GAP.
            return new
            {
                success           = true,
                planToleranceM    = planToleranceM,
                elevToleranceM    = elevToleranceM,
                totalCorridors    = corridors.Count,
                junctionCount     = deduped.Count,
                issueCount        = issues.Count,
                overlapCount      = overlaps.Count,
                gapCount          = unjoined.Count,
                issuesSummary     = new { elevationMismatches = elevCount, gradeDiscontinuities = gradeCount, planGaps = gapCount, stationOverlaps = overlaps.Count, unjoinedEndpoints = unjoined.Count },
                corridors         = corridors.Select(c => new
                {
                    // ── corridor identity ──────────────────────────────────
                    name            = c.Name,
                    isReferenced    = c.IsReferenced,
                    sourceFile      = c.SourceFile,

                    // ── baseline alignment ─────────────────────────────────
                    baseline        = c.BaselineAlignmentName,

                    // ── station range along baseline ───────────────────────
                    // startStation / endStation: offset along the baseline alignment (metres).
                    // length: endStation − startStation.
                    startStation    = c.StartStation,
                    endStation      = c.EndStation,
                    length          = Math.Round(c.EndStation - c.StartStation, 1),

                    // ── 2D plan start/end ──────────────────────────────────
                    // startX / startY / endX / endY: 2D plan coordinates of the corridor endpoints.
                    // Used to cross-check that a neighbouring corridor's end connects here.
                    startX          = c.StartPt.HasValue ? (double?)Math.Round(c.StartPt.Value.X, 1) : null,
                    startY          = c.StartPt.HasValue ? (double?)Math.Round(c.StartPt.Value.Y, 1) : null,
                    endX            = c.EndPt.HasValue   ? (double?)Math.Round(c.EndPt.Value.X,   1) : null,
                    endY            = c.EndPt.HasValue   ? (double?)Math.Round(c.EndPt.Value.Y,   1) : null,

                    // ── vertical profile ───────────────────────────────────
                    // startElev / endElev: design surface elevation (m) at each end.
                    // startGrade / endGrade: road grade % at each end — must sum to ~0 for smooth tie-in.
                    // hasActiveProfile: false means vertical data is unavailable (no active profile).
                    startElev       = c.StartElev.HasValue   ? (double?)Math.Round(c.StartElev.Value,   3) : null,
                    endElev         = c.EndElev.HasValue     ? (double?)Math.Round(c.EndElev.Value,     3) : null,
                    startGrade      = c.StartGrade.HasValue  ? (double?)Math.Round(c.StartGrade.Value,  3) : null,
                    endGrade        = c.EndGrade.HasValue    ? (double?)Math.Round(c.EndGrade.Value,    3) : null,
                    hasActiveProfile = c.HasActiveProfile,
                    profileName     = c.ProfileName
                }).Cast<object>().ToList(),
                junctions         = deduped,
                issues            = issues,
                stationOverlaps   = overlaps,
                unjoinedEndpoints = unjoined
            };
        }

        /// <summary>
        /// Tests one endpoint of a against one endpoint of b, each chosen by the literal "start",
        /// with any other value meaning the end. When both points exist and lie within planTol in
        /// plan, it appends exactly one junction record and up to two issues.
        /// </summary>
        private void CheckJunction(
            CorridorInfo a, CorridorInfo b,
            string aEnd, string bEnd,
            double planTol, double elevTol,
            List<object> junctions, List<object> issues)
        {
            var aPt = aEnd == "start" ? a.StartPt : a.EndPt;
            var bPt = bEnd == "start" ? b.StartPt : b.EndPt;
            // An endpoint stays null when the baseline had no linear geometry or the station guard
            // in BuildInfo skipped it, and such an endpoint never forms a junction.
            if (aPt == null || bPt == null) return;

            double dx = (aPt.Value.X - bPt.Value.X);
            double dy = (aPt.Value.Y - bPt.Value.Y);
            // The plan distance ignores Z. Example: dx 1.2 and dy 1.6 give 2.0 m, which passes the
            // default 2.0 m tolerance because only a larger distance is rejected.
            double planDist = Math.Sqrt(dx*dx + dy*dy);
            if (planDist > planTol) return;

            // Orders the two names with string.Compare so the key does not depend on which
            // corridor is a. The reverse end-to-start test produces a different key because the
            // ends swap.
            string key = string.Compare(a.Name, b.Name) < 0
                ? $"{a.Name}|{aEnd}↔{b.Name}|{bEnd}"
                : $"{b.Name}|{bEnd}↔{a.Name}|{aEnd}";

            double? aElev  = aEnd == "start" ? a.StartElev  : a.EndElev;
            double? bElev  = bEnd == "start" ? b.StartElev  : b.EndElev;
            double? aGrade = aEnd == "start" ? a.StartGrade : a.EndGrade;
            // Example: an end at +1.0% meeting a start at +5.0% gives −4.0, beyond 3.0, so it is
            // an ERROR. Two starts at +2.0% and −2.0% sum to 0 and pass.
            double? bGrade = bEnd == "start" ? b.StartGrade : b.EndGrade;

            // The sign is a minus b. A missing elevation on either side leaves the difference
            // null, which suppresses the elevation check.
            double? elevDiff   = (aElev.HasValue && bElev.HasValue) ? aElev.Value - bElev.Value : (double?)null;
            // At end-to-start the grades are subtracted; at start-to-start or end-to-end they are
            // added, as the stationings run in opposite directions. A result near zero is a smooth
            // tie-in. Example: end +2.0% to start +2.5% differ by −0.5 (no issue).
            double? gradeDiff  = (aGrade.HasValue && bGrade.HasValue) ? (aEnd == bEnd ? aGrade.Value + bGrade.Value : aGrade.Value - bGrade.Value) : (double?)null;

            // elevContinuous is null rather than false when either elevation is unknown.
            junctions.Add(new
            {
                junctionKey   = key,
                corridorA     = a.Name,
                endOfA        = aEnd,
                corridorB     = b.Name,
                endOfB        = bEnd,
                planGapM      = Math.Round(planDist, 3),
                elevA         = aElev.HasValue  ? (object)Math.Round(aElev.Value,  3) : null,
                elevB         = bElev.HasValue  ? (object)Math.Round(bElev.Value,  3) : null,
                elevDiffM     = elevDiff.HasValue  ? (object)Math.Round(elevDiff.Value,  3) : null,
                gradeA        = aGrade.HasValue  ? (object)Math.Round(aGrade.Value, 3) : null,
                gradeB        = bGrade.HasValue  ? (object)Math.Round(bGrade.Value, 3) : null,
                elevContinuous = elevDiff.HasValue ? (bool?)(Math.Abs(elevDiff.Value) <= elevTol) : null
            });

            // Elevation mismatch
            if (elevDiff.HasValue && Math.Abs(elevDiff.Value) > elevTol)
            {
                // Example with the default 0.05 m tolerance: a 0.2 m difference is a WARNING, and
                // a 0.7 m difference is an ERROR because it exceeds 0.5 m.
                issues.Add(new
                {
                    issueType  = "ELEVATION_MISMATCH",
                    severity   = Math.Abs(elevDiff.Value) > 0.5 ? "ERROR" : "WARNING",
                    corridorA  = a.Name, endOfA = aEnd,
                    corridorB  = b.Name, endOfB = bEnd,
                    elevA      = Math.Round(aElev.Value, 3),
                    elevB      = Math.Round(bElev.Value, 3),
                    diffM      = Math.Round(elevDiff.Value, 3),
                    planGap    = Math.Round(planDist, 3),
                    message    = $"{a.Name} ({aEnd}) elev={Math.Round(aElev.Value,3)}m vs {b.Name} ({bEnd}) elev={Math.Round(bElev.Value,3)}m — diff={Math.Round(Math.Abs(elevDiff.Value),3)}m"
                });
            }

            // Grade discontinuity (combined grade should be near zero for a smooth tie-in)
            if (gradeDiff.HasValue && Math.Abs(gradeDiff.Value) > 1.0)
            {
                // Flagged when the combined grade exceeds 1.0 percentage points; an ERROR above 3.0.
                issues.Add(new
                {
                    issueType  = "GRADE_DISCONTINUITY",
                    severity   = Math.Abs(gradeDiff.Value) > 3.0 ? "ERROR" : "WARNING",
                    corridorA  = a.Name, endOfA = aEnd, gradeA = Math.Round(aGrade.Value, 3),
                    corridorB  = b.Name, endOfB = bEnd, gradeB = Math.Round(bGrade.Value, 3),
                    gradeSumPct = Math.Round(gradeDiff.Value, 3),
                    message    = $"Grade at junction: {a.Name} {aEnd}={Math.Round(aGrade.Value,2)}% + {b.Name} {bEnd}={Math.Round(bGrade.Value,2)}% (should sum to ~0 for smooth tie-in)"
                });
            }
        }

        /// <summary>
        /// Builds the record in three layers. Name and stations are always read. Plan endpoints are
        /// read only when the resolved baseline has linear geometry. Elevations and grades are read
        /// only when an active profile yields at least two vertical control points. An exception
        /// outside the inner try returns null, while one inside it keeps whatever was already set
        /// before the throw.
        /// </summary>
        private CorridorInfo BuildInfo(Corridor corridor, string sourceFile, bool isReferenced)
        {
            try
            {
                // The baseline is resolved first. A null cref leaves BaselineAlignmentName null,
                // and the overlap pass then skips this corridor.
                var cref    = _corridorQuery.ResolveBaseline(corridor, sourceFile);
                string name = SafeCorridor.GetName(corridor);
                double sta0 = SafeCorridor.GetStartStation(corridor);
                double sta1 = SafeCorridor.GetEndStation(corridor);

                DPoint3d? startPt  = null, endPt  = null;
                double?   startElev = null, endElev = null;
                double?   startGrade = null, endGrade = null;
                bool      hasActiveProfile = false;
                string    profileName = null;

                var alignment = cref?.Alignment;
                if (alignment?.LinearGeometry != null)
                {
                    try
                    {
                        var le = alignment.LinearGeometry;
                        // The guard below proceeds unless the alignment is shorter than half the
                        // start station. Example: sta0 = 1000 with length 400 is skipped, while
                        // length 600 proceeds and sta0 is clamped to 600. A NaN on either side
                        // makes the comparison false, so the block runs.
                        double alignLen = le.Length;
                        // Guard: corridor stations must be within alignment length
                        if (!(alignLen < sta0 * 0.5))
                        {
                            // Clamping keeps lookups on the alignment: stations below 0 become 0,
                            // and stations beyond the length become the length. Example: sta1 =
                            // 1200 on an 1100 m alignment is read at 1100, while EndStation in the
                            // record stays 1200.
                            double clampedSta0 = Math.Max(0.0, Math.Min(sta0, alignLen));
                            double clampedSta1 = Math.Max(0.0, Math.Min(sta1, alignLen));

                            // Offset 0 reads points on the alignment itself, and a null result
                            // leaves that endpoint null.
                            var lp0 = le.GetPointAtDistanceOffset(clampedSta0, 0);
                            var lp1 = le.GetPointAtDistanceOffset(clampedSta1, 0);
                            if (lp0 != null) startPt = lp0.Coordinates;
                            if (lp1 != null) endPt   = lp1.Coordinates;

                            Profile prof = null;
                            // An exception from the ActiveProfile getter is treated the same as
                            // having no profile.
                            try { prof = alignment.ActiveProfile; } catch { }
                            if (prof?.ProfileGeometry != null)
                            {
                                hasActiveProfile = true;
                                profileName      = prof.Name;
                                var vpis = ReadVpis(prof);
                                // Both helpers need at least one segment, so fewer than two points
                                // leaves all four values null even though hasActiveProfile is
                                // true.
                                if (vpis.Count >= 2)
                                {
                                    // Uses the clamped stations, so elevations and grades refer to
                                    // the same places as the plan endpoints.
                                    startElev  = InterpolateElevation(vpis, clampedSta0);
                                    endElev    = InterpolateElevation(vpis, clampedSta1);
                                    startGrade = GradeAtDist(vpis, clampedSta0);
                                    endGrade   = GradeAtDist(vpis, clampedSta1);
                                }
                            }
                        }
                    }
                    catch { }
                }

                return new CorridorInfo
                {
                    Name             = name,
                    SourceFile       = sourceFile,
                    IsReferenced     = isReferenced,
                    BaselineAlignmentName = cref?.QualifiedName,
                    StartStation     = sta0,
                    EndStation       = sta1,
                    StartPt          = startPt,
                    EndPt            = endPt,
                    StartElev        = startElev,
                    EndElev          = endElev,
                    StartGrade       = startGrade,
                    EndGrade         = endGrade,
                    HasActiveProfile = hasActiveProfile,
                    ProfileName      = profileName
                };
            }
            catch { return null; }
        }

        /// <summary>Returns grade (%) of profile segment at given distance, or null.</summary>
        private static double? GradeAtDist(List<DPoint3d> vpis, double dist)
        {
            // Returns, as a percentage, the slope of the first segment whose X range holds dist
            // within 0.001. Example: points (0, 100) and (200, 104) give 4 / 200 × 100 = 2.0%.
            if (vpis.Count < 2) return null;
            for (int i = 0; i < vpis.Count - 1; i++)
            {
                if (dist < vpis[i].X - 0.001) continue;
                if (dist > vpis[i+1].X + 0.001) continue;
                double run = vpis[i+1].X - vpis[i].X;
                // A near-zero run is reported as unknown rather than used as a divisor.
                if (run < 0.001) return null;
                return ((vpis[i+1].Y - vpis[i].Y) / run) * 100.0;
            }
            // Past end — use last segment
            var p1 = vpis[vpis.Count-1];
            // A dist before the first point also reaches this code, because every segment is
            // skipped, so it also gets the last segment's slope.
            var p0 = vpis[vpis.Count-2];
            double dRun = p1.X - p0.X;
            if (dRun < 0.001) return null;
            return ((p1.Y - p0.Y) / dRun) * 100.0;
        }

        /// <summary>
        /// Reads vertical control points from the profile geometry, keeping X as distance and Y as
        /// elevation and dropping Z. The points are sorted by distance so GradeAtDist and
        /// InterpolateElevation can scan segments in order. Returns an empty list when the geometry
        /// or its vertices are missing.
        /// </summary>
        private static List<DPoint3d> ReadVpis(Profile profile)
        {
            var pe = profile.ProfileGeometry;
            if (pe == null) return new List<DPoint3d>();
            // The filter passed to GetVerticalControlPoints is a raw cast to the enum type.
            const VerticalControlPointTypes vpiAll = (VerticalControlPointTypes)4092;
            var vcp = pe.GetVerticalControlPoints(vpiAll);
            var arr = vcp?.GetVertices();
            if (arr == null || arr.Length == 0) return new List<DPoint3d>();
            return arr
                .Select(v => new DPoint3d(v.X, v.Y, 0.0))
                .OrderBy(v => v.X)
                .ToList();
        }

        /// <summary>
        /// Interpolates linearly between neighbouring points and holds the first or last elevation
        /// outside their range. Example: dist 50 between (0, 100) and (200, 104) gives t = 0.25 and
        /// an elevation of 101.0 m. An empty list gives 0.0, though BuildInfo calls this only with
        /// two or more points.
        /// </summary>
        private static double InterpolateElevation(List<DPoint3d> vpis, double dist)
        {
            if (vpis.Count == 0) return 0.0;
            if (dist <= vpis[0].X) return vpis[0].Y;
            if (dist >= vpis[vpis.Count-1].X) return vpis[vpis.Count-1].Y;
            for (int i = 0; i < vpis.Count - 1; i++)
            {
                if (dist < vpis[i].X) continue;
                if (dist > vpis[i+1].X) continue;
                double t = (dist - vpis[i].X) / (vpis[i+1].X - vpis[i].X);
                return vpis[i].Y + t * (vpis[i+1].Y - vpis[i].Y);
            }
            return vpis[vpis.Count-1].Y;
        }

        /// <summary>
        /// Per-corridor snapshot used by every check; the nullable members stay null when geometry
        /// or profile data could not be read.
        /// </summary>
        private class CorridorInfo
        {
            public string Name                  { get; set; }
            public string SourceFile            { get; set; }
            public bool   IsReferenced          { get; set; }
            public string BaselineAlignmentName { get; set; }
            public double StartStation          { get; set; }
            public double EndStation            { get; set; }
            public DPoint3d? StartPt            { get; set; }
            public DPoint3d? EndPt              { get; set; }
            public double? StartElev            { get; set; }
            public double? EndElev              { get; set; }
            public double? StartGrade           { get; set; }
            public double? EndGrade             { get; set; }
            public bool    HasActiveProfile     { get; set; }
            public string  ProfileName          { get; set; }
        }
    }
}
