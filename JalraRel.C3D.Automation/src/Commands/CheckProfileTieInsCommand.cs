/*
 * Checks whether proposed alignments meet at shared points and whether their design profiles agree
 * in elevation there, and returns the findings as a JSON string. Run resolves the alignments and
 * an optional surface, then FindJunctions projects each alignment's start and end points onto
 * every other alignment to find tie-ins. BuildAlignInfo picks one non-surface profile per
 * alignment, and BuildJunctionResult and BuildSideResult read elevations and grades at each
 * junction station. The static quality thresholds are rewritten by each Run before TieInQuality
 * grades any gap, so Run must set them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using JalraRel.C3D.Automation.Commands;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Check that multiple proposed alignments (e.g. driveways) tie together smoothly
    /// at their junctions.
    ///
    /// Algorithm
    /// ---------
    /// 1. Gather all requested alignments.
    /// 2. For each ordered pair of alignments, take the start and end points of one
    ///    alignment and locate the nearest station on the other (X-Y).  A junction is
    ///    kept when the lateral offset lies within the junction tolerance and the
    ///    station lies within the other alignment's range.  This handles T-junctions
    ///    and end-to-end joins.
    /// 3. For each junction pair, compare proposed profiles:
    ///      • Elevation gap at junction station (drawing units)
    ///      • Grade at junction (%)
    ///      • Optional: existing-ground elevation difference if a surface is supplied
    ///
    /// Params
    /// ------
    /// alignmentNames     : string[]  — list of alignment names to check.  Pass empty or null to
    ///                      auto-discover ALL alignments in the drawing.
    /// profileName        : string?   — layout profile name to compare across alignments (optional;
    ///                      picks highest-score non-surface profile per alignment if omitted).
    /// surfaceName        : string?   — optional TIN surface to add existing-ground gap comparison.
    /// </summary>
    public static class CheckProfileTieInsCommand
    {
        // Tolerance measured in the document's drawing units — see DrawingUnitsHelper.Scale() at runtime
        private const double JunctionToleranceDefaultM = 2.0; // meters (converted at runtime)

        // ---- Per-drawing quality thresholds (scaled from ft/m defaults) ----
        private static double s_goodThr   = 0.05;
        /// <summary>
        /// These starting values only stand until Run calls SetQualityThresholds, which overwrites
        /// all three for the current drawing's units. TieInQuality reads them, so between calls
        /// they keep the last run's units.
        /// </summary>
        private static double s_acceptThr = 0.15;
        private static double s_reviewThr = 0.50;

        // ---- Alignment.GetStationAndOffset (version-safe reflection) ----
        private static readonly MethodInfo s_getStaOffMethod;

        /// <summary>
        /// Looks up a public instance method taking two doubles and two by-ref doubles, trying the
        /// three names in order and keeping the first match. If none match, s_getStaOffMethod stays
        /// null and AlignmentStationOffset reports failure for every point, so no junctions are
        /// found.
        /// </summary>
        static CheckProfileTieInsCommand()
        {
            System.Type t = typeof(Autodesk.Civil.DatabaseServices.Alignment);
            foreach (var candidate in new[] { "GetStationAndOffset", "GetStationOffset", "StationOffset" })
            {
                s_getStaOffMethod = t.GetMethod(candidate,
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(double), typeof(double), typeof(double).MakeByRefType(), typeof(double).MakeByRefType() }, null);
                if (s_getStaOffMethod != null) break;
            }
        }

        // ---- Helper methods ---------------------------------------------------

        private static double Mm(double v) => System.Math.Round(v, 3);

        // ---------------------------------------------------------------------
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            DrawingUnitsHelper.UnitType units = DrawingUnitsHelper.GetUnitType(db);
            string uLabel = DrawingUnitsHelper.Label(units);
            // The one scaled tolerance is used in three places: as the lateral offset limit, as
            // the margin allowed beyond an alignment's station range, and as the distance for
            // labelling a station "start" or "end".
            double juncTol = DrawingUnitsHelper.Scale(JunctionToleranceDefaultM, units);
            SetQualityThresholds(units);

            // ----------------------------------------------------------------
            // 1. Enumerate target alignments
            // ----------------------------------------------------------------
            string[] alignNames = (req.AlignmentNames != null && req.AlignmentNames.Length > 0)
                ? req.AlignmentNames
                : GetAllAlignmentNames(tr, db);

            // An empty match string means no profile gets the name bonus in BuildAlignInfo, and
            // the output reports "auto".
            string profMatch    = req.ProposedProfileName?.Trim() ?? "";
            string surfaceName  = req.SurfaceName;

            // Keys compare case-insensitively, so a name requested twice, or two drawing
            // alignments with the same name, leave only the last alignment found under that key.
            var alignments = new Dictionary<string, Autodesk.Civil.DatabaseServices.Alignment>(
                System.StringComparer.OrdinalIgnoreCase);
            var errors = new List<string>();

            foreach (string name in alignNames)
            {
                var a = FindAlignment(tr, db, name);
                if (a == null) { errors.Add($"Alignment '{name}' not found."); continue; }
                alignments[name] = a;
            }

            // Optional surface for existing-ground gap
            Autodesk.Civil.DatabaseServices.TinSurface compSurface = null;
            // A non-empty name that matches a surface which is not a TinSurface leaves compSurface
            // null without adding an error, so the ground comparison is silently skipped.
            if (!string.IsNullOrWhiteSpace(surfaceName))
            {
                var sid = FindSurfaceId(tr, db, surfaceName);
                if (sid.IsValid)
                    compSurface = tr.GetObject(sid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.TinSurface;
                else
                    errors.Add($"Surface '{surfaceName}' not found — surface comparison omitted.");
            }

            // ----------------------------------------------------------------
            // 2. Find pairwise junctions
            // ----------------------------------------------------------------
            var junctions = FindJunctions(alignments, juncTol);

            // ----------------------------------------------------------------
            // 3. For each junction, select best proposed profile per alignment
            //    and compute tie-in metrics
            // ----------------------------------------------------------------
            var alignInfo = new Dictionary<string, AlignInfo>(System.StringComparer.OrdinalIgnoreCase);
            // Every resolved alignment gets an entry, even with no profile, so the lookups in the
            // junction loop below always succeed for junction names, which come from these same
            // keys.
            foreach (var kvp in alignments)
                alignInfo[kvp.Key] = BuildAlignInfo(tr, kvp.Value, profMatch, errors);

            var results = new List<object>();
            foreach (var junc in junctions)
            {
                AlignInfo infoA = alignInfo.TryGetValue(junc.AlignA, out var ia) ? ia : null;
                AlignInfo infoB = alignInfo.TryGetValue(junc.AlignB, out var ib) ? ib : null;
                results.Add(BuildJunctionResult(junc, infoA, infoB, compSurface, alignments));
            }

            // Also report alignments with NO junctions found (isolated driveways)
            var junctionedNames = new HashSet<string>(
                junctions.SelectMany(j => new[] { j.AlignA, j.AlignB }),
                System.StringComparer.OrdinalIgnoreCase);

            // An alignment that took part in no kept junction gets a standalone entry with its
            // profile summary instead of a pair result.
            foreach (var kvp in alignInfo)
            {
                if (!junctionedNames.Contains(kvp.Key))
                    results.Add(new { alignment = kvp.Key, junction = (string)null,
                        note = "No connected alignment found within tolerance.", profile = SummariseProfile(kvp.Value) });
            }

            // ok is false only when errors exist and there are no results. Because isolated
            // alignments are also results, any run that resolves at least one alignment reports ok
            // as true. junctionToleranceM is the scaled tolerance in drawing units, rounded to
            // three decimals.
            return JsonConvert.SerializeObject(new
            {
                ok             = errors.Count == 0 || results.Count > 0,
                units          = uLabel,
                profileRequested = string.IsNullOrEmpty(profMatch) ? "auto" : profMatch,
                junctionToleranceM = Mm(juncTol),
                results        = results,
                missing        = errors.Count > 0 ? errors.ToArray() : System.Array.Empty<string>()
            });
        }

        // ---------------------------------------------------------------------
        //  FindJunctions — take the start and end points of each alignment and look
        //  for points that lie within tolerance of another alignment's centreline.
        // ---------------------------------------------------------------------
        private struct JunctionPair
        {
            /// <summary>
            /// AlignA is the alignment projected onto and AlignB the one whose endpoint was
            /// sampled. StationA is the projected station on A and StationB is B's own start or end
            /// station.
            /// </summary>
            public string AlignA, AlignB;
            public double StationA, StationB;
            /// <summary>
            /// EndpointB is only ever "start" or "end"; only EndpointA can be "mid".
            /// </summary>
            public string EndpointA, EndpointB;   // "start"/"end"/"mid"
            public double Offset;
        }

        /// <summary>
        /// Returns at most one entry per rounded station pair. The only reason it rejects a sampled
        /// endpoint is an offset or a station outside tolerance; nothing is said about whether the
        /// profiles match.
        /// </summary>
        private static List<JunctionPair> FindJunctions(
            Dictionary<string, Autodesk.Civil.DatabaseServices.Alignment> alignments,
            double lateralTolerance)
        {
            var results = new List<JunctionPair>();
            var names   = alignments.Keys.ToList();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For each ordered pair of distinct alignments
            for (int i = 0; i < names.Count; i++)
            {
                var A = alignments[names[i]];
                // With n alignments this visits n×(n−1) ordered pairs and samples two endpoints of
                // B in each, so a single tie-in can be met from both directions and must be
                // deduplicated below.
                for (int j = 0; j < names.Count; j++)
                {
                    if (i == j) continue;
                    var B = alignments[names[j]];

                    // Sample the END WAYPOINTS of B (start and end points)
                    foreach (var (sB, epB) in EndpointStations(B))
                    {
                        // Convert B's station → world XY
                        double bx = 0, by = 0;
                        // Offset zero gives the centreline point at that station; if the call
                        // throws, that endpoint is skipped instead of failing the whole check.
                        try { B.PointLocation(sB, 0.0, ref bx, ref by); }
                        catch { continue; }

                        // Find the closest station on A to this XY
                        double sA = 0, off = 0;
                        // A false result means the reflected method is missing or threw, and the
                        // endpoint is skipped.
                        if (!AlignmentStationOffset(A, bx, by, ref sA, ref off))
                            continue;
                        // The sign of the offset tells which side of A the point lies on; only its
                        // size matters here.
                        if (Math.Abs(off) > lateralTolerance) continue;

                        // Must be within A's station range (not beyond its endpoints)
                        if (sA < A.StartingStation - lateralTolerance ||
                            sA > A.EndingStation   + lateralTolerance)
                            continue;

                        // Determine endpoint label on A
                        string epA = Math.Abs(sA - A.StartingStation) <= lateralTolerance ? "start"
                                   : Math.Abs(sA - A.EndingStation)   <= lateralTolerance ? "end"
                                   : "mid";

                        // Canonical pair key to avoid duplicates — include stations so that
                        // a single alignment that touches another at two different locations
                        // is reported twice.
                        string pA = names[i], pB = names[j];
                        // For example, with stations 120.04 on "Drive2" and 0.03 on "Drive1", the
                        // names sort to "Drive1" first and the key becomes Drive1|Drive2|0|120,
                        // the same key the opposite pass produces.
                        double kA = sA, kB = sB;
                        // Each station goes with its alignment's name, so the pass projecting B onto A
                        // and the pass projecting A onto B give one key for the same tie-in.
                        if (string.Compare(pA, pB, StringComparison.OrdinalIgnoreCase) > 0)
                        { var tmp = pA; pA = pB; pB = tmp; kA = sB; kB = sA; }
                        // Round stations to one decimal for dedup grouping
                        string dupKey = $"{pA}|{pB}|{Math.Round(kA,1)}|{Math.Round(kB,1)}";
                        // The first pass to produce a key wins, so AlignA and AlignB keep that
                        // pass's orientation rather than the sorted order used in the key.
                        if (seenKeys.Add(dupKey))
                        {
                            results.Add(new JunctionPair
                            {
                                AlignA   = names[i],
                                StationA = sA,
                                EndpointA= epA,
                                AlignB   = names[j],
                                StationB = sB,
                                EndpointB= epB,
                                Offset   = Mm(Math.Abs(off))
                            });
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Yields exactly two samples per alignment, start then end; interior points are never
        /// sampled as the B side.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(double station, string ep)> EndpointStations(
            Autodesk.Civil.DatabaseServices.Alignment a)
        {
            yield return (a.StartingStation, "start");
            yield return (a.EndingStation,   "end");
        }

        // ---------------------------------------------------------------------
        //  BuildAlignInfo — pick the best proposed layout profile and store data
        // ---------------------------------------------------------------------
        private class AlignInfo
        {
            /// <summary>
            /// Profile, ProfileName and Classification stay null when the alignment has no usable
            /// layout profile, which BuildSideResult and SummariseProfile check for.
            /// </summary>
            public string AlignmentName;
            public Autodesk.Civil.DatabaseServices.Profile Profile;
            public string ProfileName;
            public string Classification;
            public bool AutoSelected;
        }

        private static AlignInfo BuildAlignInfo(Transaction tr, Autodesk.Civil.DatabaseServices.Alignment alignment, string profMatch, List<string> errors)
        {
            var info = new AlignInfo { AlignmentName = alignment.Name };

            // Each candidate keeps its score and classification so the choice and the autoSelected
            // flag can both be derived after the loop.
            var candidates = new List<(ObjectId pid, Autodesk.Civil.DatabaseServices.Profile prof, int score, string cls)>();
            foreach (ObjectId pid in alignment.GetProfileIds())
            {
                try
                {
                    var p = tr.GetObject(pid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                    if (p == null) continue;
                    // Profiles that ListProfilesCommand treats as surface profiles are dropped, so
                    // only the remaining profiles can be chosen.
                    if (ListProfilesCommand.IsSurfaceProfile(p)) continue;

                    // The name bonus of 200 is added on top of the base score from
                    // ListProfilesCommand; a profile whose name contains the requested text,
                    // compared case-insensitively, outranks any candidate whose base score is less
                    // than 200 below its own.
                    int score = ListProfilesCommand.ScoreProfileName(p.Name);
                    if (!string.IsNullOrEmpty(profMatch) &&
                        p.Name.IndexOf(profMatch, StringComparison.OrdinalIgnoreCase) >= 0)
                        score += 200;

                    // The label depends only on the sign of the final score, bonus included.
                    string cls = score > 0 ? "proposed" : score < 0 ? "likely_existing" : "unknown";
                    candidates.Add((pid, p, score, cls));
                }
                catch { }
            }

            // This happens when every profile is a surface profile or failed to open, because the
            // catch above drops profiles that throw.
            if (candidates.Count == 0)
            {
                errors.Add($"No layout profiles on '{alignment.Name}'.");
                return info;
            }

            // OrderByDescending is stable, so on a tied score the profile listed first by
            // GetProfileIds is chosen.
            var best = candidates.OrderByDescending(c=>c.score).First();
            info.Profile      = best.prof;
            info.ProfileName  = best.prof.Name;
            info.Classification = best.cls;
            // For example, with no match string and a best score of 40, no candidate exceeds 50,
            // so the choice is flagged auto-selected. With a match string that gives a best score
            // of 210, the flag is false.
            info.AutoSelected = best.score <= 0 ||
                (string.IsNullOrEmpty(profMatch) && !candidates.Any(c=>c.score > 50));
            return info;
        }

        // ---------------------------------------------------------------------
        //  BuildJunctionResult — compute tie-in metrics for one alignment pair
        // ---------------------------------------------------------------------
        private static object BuildJunctionResult(JunctionPair j,
            AlignInfo infoA, AlignInfo infoB,
            Autodesk.Civil.DatabaseServices.TinSurface compSurface,
            Dictionary<string, Autodesk.Civil.DatabaseServices.Alignment> alignments)
        {
            // Each side is built separately so that one side lacking a profile or elevation still
            // reports its own data.
            var dA = BuildSideResult(j.AlignA, j.StationA, j.EndpointA, infoA, compSurface, alignments);
            var dB = BuildSideResult(j.AlignB, j.StationB, j.EndpointB, infoB, compSurface, alignments);

            // Elevation gap at each junction endpoint
            double? gapM = null;
            string gapQuality = "unknown";
            if (dA != null && dB != null)
            {
                // The stored value is a boxed double or null, so as double? yields null when
                // ElevationAt failed on that side.
                double? eA = dA.ContainsKey("elevAtJunction") ? dA["elevAtJunction"] as double? : null;
                double? eB = dB.ContainsKey("elevAtJunction") ? dB["elevAtJunction"] as double? : null;
                if (eA.HasValue && eB.HasValue)
                {
                    // For example, elevations 101.234 and 101.190 give a gap of 0.044, which
                    // grades "good" if the scaled good threshold is 0.05.
                    gapM = Mm(Math.Abs(eA.Value - eB.Value));
                    gapQuality = TieInQuality(gapM.Value);
                }
            }

            return new
            {
                align1 = j.AlignA,
                align2 = j.AlignB,
                lateralOffset = j.Offset,
                side1  = dA,
                side2  = dB,
                elevGap   = gapM,
                overall = gapQuality
            };
        }

        /// <summary>
        /// Builds a keyed dictionary for one alignment at one junction station. The keys present
        /// depend on what succeeded: profile fields, then elevation and grade, then the surface
        /// comparison.
        /// </summary>
        private static Dictionary<string, object> BuildSideResult(string alignName,
            double junctionStation, string endpoint,
            AlignInfo info,
            Autodesk.Civil.DatabaseServices.TinSurface compSurface,
            Dictionary<string, Autodesk.Civil.DatabaseServices.Alignment> alignments)
        {
            var d = new Dictionary<string, object>
            {
                ["alignmentName"]   = alignName,
                ["endpoint"]        = endpoint,
                ["junctionStation"] = Mm(junctionStation)
            };

            // With no selected profile, the elevation, grade and surface comparisons are all
            // skipped, and BuildJunctionResult then finds no elevAtJunction key.
            if (info?.Profile == null)
            {
                d["profileFound"] = false;
                d["note"]         = "No design profile found.";
                return d;
            }

            d["profileFound"]   = true;
            d["profileName"]    = info.ProfileName;
            d["classification"] = info.Classification;
            d["autoSelected"]   = info.AutoSelected;

            // Elevation at junction station
            try
            {
                // A station outside the profile's range throws here and is caught below, so
                // neither elevation nor grade is reported for this side.
                double elev = info.Profile.ElevationAt(junctionStation);
                d["elevAtJunction"] = Mm(elev);

                // Grade approaching or leaving the junction
                if (endpoint == "mid")
                {
                    // For through-crossings the branch could come from either direction
                    // — report both sides if possible
                    double gradeBack = ListProfilesCommand.GradeAtStation(info.Profile, junctionStation, false);
                    double gradeAhead = ListProfilesCommand.GradeAtStation(info.Profile, junctionStation, true);
                    if (!double.IsNaN(gradeBack))  d["gradeApproachPct"]  = Mm(gradeBack);
                    if (!double.IsNaN(gradeAhead)) d["gradeDeparturePct"] = Mm(gradeAhead);
                }
                else
                {
                    // reverse=true for "start" endpoint, reverse=false for "end" endpoint
                    bool rev = endpoint == "start";
                    // The start/end label decides the direction flag passed to GradeAtStation. A
                    // NaN result leaves the key out, so consumers must expect it to be missing.
                    double grade = ListProfilesCommand.GradeAtStation(info.Profile, junctionStation, rev);
                    if (!double.IsNaN(grade)) d["gradeAtJunctionPct"] = Mm(grade);
                }
            }
            catch (System.Exception ex)
            {
                // Storing null, not leaving the key out, keeps the key present while still making
                // the gap in BuildJunctionResult unavailable.
                d["elevAtJunction"] = null;
                d["gradeNote"]      = "ElevationAt failed: " + ex.Message;
            }

            // Existing-ground gap at junction XY
            if (compSurface != null && alignments.TryGetValue(alignName, out var al))
            {
                try
                {
                    double ex=0, ey=0;
                    // The junction station is turned back into centreline XY on this side's own
                    // alignment, so the surface is sampled at that side's point rather than a
                    // shared point.
                    al.PointLocation(junctionStation, 0.0, ref ex, ref ey);
                    double eg      = compSurface.FindElevationAtXY(ex, ey);
                    // The proposed elevation is read back from the dictionary, so a null stored
                    // after a failed ElevationAt becomes NaN here.
                    double propElv = d.TryGetValue("elevAtJunction", out var pv) && pv is double pd
                                     ? pd : double.NaN;
                    d["surfaceElev"]     = Mm(eg);
                    // The difference is finished grade minus existing ground, so a positive value
                    // means the design sits above the surface. If FindElevationAtXY throws, the
                    // catch leaves all three surface keys out.
                    d["deltaFgEg"]       = double.IsNaN(propElv) ? "n/a" : (object)Mm(propElv - eg);
                    d["surfaceQuality"]  = double.IsNaN(propElv) ? "unknown"
                        : TieInQuality(Math.Abs(propElv - eg));
                }
                catch { }
            }

            return d;
        }

        /// <summary>
        /// This is used only for alignments with no junction and reports the same selection fields
        /// as a junction side, without elevations.
        /// </summary>
        private static object SummariseProfile(AlignInfo info)
        {
            if (info?.Profile == null) return new { found = false };
            return new
            {
                found       = true,
                name        = info.ProfileName,
                classification = info.Classification,
                autoSelected   = info.AutoSelected
            };
        }

        /// <summary>
        /// This must run before any TieInQuality call in a run, because the thresholds are static
        /// and would otherwise keep the previous drawing's units.
        /// </summary>
        private static void SetQualityThresholds(DrawingUnitsHelper.UnitType units)
        {
            s_goodThr   = DrawingUnitsHelper.Scale(0.05, units);
            s_acceptThr = DrawingUnitsHelper.Scale(0.15, units);
            s_reviewThr = DrawingUnitsHelper.Scale(0.50, units);
        }

        /// <summary>
        /// The bounds are inclusive: with unscaled thresholds, a gap of exactly 0.15 is
        /// "acceptable", 0.50 is "review" and 0.51 is "poor".
        /// </summary>
        private static string TieInQuality(double gap)
        {
            if (gap <= s_goodThr)   return "good";
            if (gap <= s_acceptThr) return "acceptable";
            if (gap <= s_reviewThr) return "review";
            return "poor";
        }

        // ---------------------------------------------------------------------
        //  AlignmentStationOffset
        // ---------------------------------------------------------------------
        private static bool AlignmentStationOffset(Autodesk.Civil.DatabaseServices.Alignment a,
            double x, double y, ref double station, ref double offset)
        {
            // If no compatible method was found at type load, every projection fails, and
            // FindJunctions skips every endpoint.
            if (s_getStaOffMethod == null) return false;
            try
            {
                // Reflection writes the by-ref results back into this array, which is why the
                // outputs are read from slots 2 and 3 after Invoke.
                object[] p = { x, y, station, offset };
                s_getStaOffMethod.Invoke(a, p);
                station = (double)p[2];
                offset  = (double)p[3];
                return true;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------------
        //  Alignment/Surface lookup helpers
        // ---------------------------------------------------------------------
        private static Autodesk.Civil.DatabaseServices.Alignment FindAlignment(Transaction tr, Database db, string name)
        {
            // Scans every block table record, not just model space, and returns the first
            // alignment whose name matches case-insensitively; objects that throw on open are
            // skipped.
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                foreach (ObjectId btrId in bt)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            var a = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                            if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                                return a;
                        }
                        catch { }
                    }
                }
            return null;
        }

        private static string[] GetAllAlignmentNames(Transaction tr, Database db)
        {
            var names = new List<string>();
            // Names are collected in block table order and may repeat; repeated names collapse to
            // one entry in Run's dictionary.
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                foreach (ObjectId btrId in bt)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Alignment a)
                                names.Add(a.Name);
                        }
                        catch { }
                    }
                }
            return names.ToArray();
        }

        private static ObjectId FindSurfaceId(Transaction tr, Database db, string name)
        {
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                foreach (ObjectId btrId in bt)
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            // Any Surface type matches here; Run then casts the object, so a
                            // matching non-TIN surface is found but not used.
                            if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Surface s &&
                                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                                return id;
                        }
                        catch { }
                    }
                }
            return ObjectId.Null;
        }
    }
}
