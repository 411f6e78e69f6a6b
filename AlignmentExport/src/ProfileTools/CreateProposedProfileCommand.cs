/*
 * Computes proposed vertical profiles for a set of named alignments, writes them into the drawing,
 * and reports every outcome as a JSON string. Run reads the surfaceRelation JSON and resolves the
 * alignments by name. It then builds a two-point flat line, or samples a TIN surface along each
 * alignment, adds the offset, optionally overrides elevations where alignments cross, and thins
 * the points with a Douglas-Peucker pass. When crossings are matched, each pair of profiles then
 * gets the average elevation at the crossing and is thinned again. For each alignment it widens a
 * matching profile view, creates a layout profile and adds PVIs with symmetric parabolas sized
 * from K-values; if that fails it draws a 3D polyline and tries reflective best-fit creation from
 * it, and all database access goes through the caller's transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Builds terrain-following (or flat) layout profiles for a set of alignments.
    /// Elevations are sampled from a TIN surface plus surfaceRelation.offsetM,
    /// optionally shared at alignment crossings, simplified, and written as PVIs
    /// with symmetric vertical curves. Falls back to a polyline (and best-fit
    /// from that polyline) when layout profile creation fails.
    /// </summary>
    public static class CreateProposedProfileCommand
    {
        /// <summary>
        /// Slack, in station units, allowed on either side of an alignment's start and end when
        /// deciding whether a station from a crossing or a PVI list still belongs to that
        /// alignment. It equals the one-thousandth step that Round3 rounds to.
        /// </summary>
        private const double StationTolerance = 0.001;
        /// <summary>
        /// Height added to each surface elevation when the request has no offsetM token. The final
        /// value is also echoed as offsetM in every JSON result from Run.
        /// </summary>
        private const double DefaultOffsetM = 0.3;

        /// <summary>
        /// Candidate names for the profile style. FindProfileStyleId walks the document's profile
        /// styles in their own order and returns the first whose name equals any entry here,
        /// ignoring case, so the order of this array does not rank the candidates.
        /// </summary>
        private static readonly string[] ProfileStyleNames = new string[] { "Design", "FG", "Finished Grade", "Layout", "Proposed", "Standard", "Full Profile" };
        /// <summary>
        /// Candidate label set style names. FindStyleByName tries them in this order and returns
        /// the first that resolves, so an earlier name wins when several exist in the drawing.
        /// </summary>
        private static readonly string[] LabelSetStyleNames = new string[] { "Complete Label Set", "_No Labels", "PAR_Profile Label Set [CAD]", "New Profile Label Set", "Standard" };

        /// <summary>
        /// Rounds to three decimals; Math.Round with a digits argument uses the to-even rule at
        /// exact midpoints. Stations and elevations are passed through here before they are stored
        /// or compared, so the 0.01 matching windows used elsewhere work on consistent values.
        /// </summary>
        private static double Round3(double value)
        {
            return Math.Round(value, 3);
        }

        /// <summary>First station strictly inside the alignment range on a 1 mm grid.</summary>
        private static double StartStationInside(double startStation, double endStation)
        {
            // Snaps the range inward onto whole thousandths and returns the grid point one step
            // past the snapped start. Example: start 100.0004 and end 250.0 give 100.001 and
            // 250.000, so the result is 100.002. When the snapped range is empty, as for 5.0004 to
            // 5.0009 (5.001 against 5.000), the rounded raw start is returned instead.
            double start = Math.Ceiling(startStation * 1000.0) / 1000.0;
            double end = Math.Floor(endStation * 1000.0) / 1000.0;
            if (start >= end)
                return Round3(startStation);
            // Math.Min keeps the result below the snapped end for ranges only a few thousandths
            // long: start 0 and end 0.002 give min(0.001, 0.001) = 0.001.
            return Math.Min(end - 0.001, start + 0.001);
        }

        /// <summary>Last station strictly inside the alignment range on a 1 mm grid.</summary>
        private static double EndStationInside(double startStation, double endStation)
        {
            // Mirror of StartStationInside: snaps inward to thousandths and returns one step
            // before the snapped end, e.g. 100.0 to 250.0004 gives 250.000 and then 249.999. An
            // empty snapped range returns the rounded raw end.
            double start = Math.Ceiling(startStation * 1000.0) / 1000.0;
            double end = Math.Floor(endStation * 1000.0) / 1000.0;
            if (end <= start)
                return Round3(endStation);
            // Math.Max keeps the result above the snapped start when the range is very short.
            return Math.Max(start + 0.001, end - 0.001);
        }

        /// <summary>
        /// Parses options, computes a PVI list per alignment, then creates one profile per
        /// alignment and returns a JSON string. Problems found before any drawing change (no
        /// surface or flat elevation, no valid alignments, unknown surface) return early through
        /// ResultJson. Problems with a single alignment are added to errors and the loop moves on,
        /// so one bad alignment does not stop the others. Exceptions escaping the main try are
        /// reported in a JSON body with success false.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeRequest request)
        {
            var created = new List<string>();
            var errors = new List<string>();
            // A null name list becomes empty, which later ends in the "No valid alignments."
            // result.
            string[] alignmentNames = request.AlignmentNames ?? Array.Empty<string>();
            double offsetM = DefaultOffsetM;
            bool tieAtEnd = true;
            string surfaceName = null;
            double? flatElevation = null;

            if (request.SurfaceRelation != null)
            {
                // SurfaceRelation is indexed as a JSON object; a missing key yields a null token
                // and the default is kept.
                JToken surfaceToken = request.SurfaceRelation["surface"];
                // Quote characters at either end of the token text are removed before the name is
                // used for the case-insensitive surface lookup.
                if (surfaceToken != null)
                    surfaceName = surfaceToken.ToString().Trim('"');

                JToken offsetToken = request.SurfaceRelation["offsetM"];
                if (offsetToken != null)
                {
                    // Numeric tokens are read directly; any other token is parsed as text with the
                    // invariant culture. A text value that fails to parse sets offsetM to 0, since
                    // TryParse writes 0 on failure, rather than leaving the 0.3 default.
                    if (offsetToken.Type == JTokenType.Float || offsetToken.Type == JTokenType.Integer)
                        offsetM = offsetToken.ToObject<double>();
                    else
                        double.TryParse(offsetToken.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out offsetM);
                }

                JToken tieToken = request.SurfaceRelation["tieAtEnd"];
                // bool.TryParse accepts true and false in any letter case, which covers JSON
                // booleans printed as True or False; any other text sets tieAtEnd to false.
                if (tieToken != null)
                    bool.TryParse(tieToken.ToString(), out tieAtEnd);

                JToken flatToken = request.SurfaceRelation["flatElevationM"];
                if (flatToken != null)
                {
                    // Unlike the offset, a flat elevation that cannot be parsed leaves
                    // flatElevation null, so the request then needs a surface name.
                    if (flatToken.Type == JTokenType.Float || flatToken.Type == JTokenType.Integer)
                        flatElevation = flatToken.ToObject<double>();
                    else if (double.TryParse(flatToken.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedFlat))
                        flatElevation = parsedFlat;
                }
            }

            // At least one elevation source is required. When both are given, the flat elevation
            // is used and the surface name is ignored.
            if (!flatElevation.HasValue && string.IsNullOrWhiteSpace(surfaceName))
                return ResultJson(false, created, errors, "surfaceRelation.surface or surfaceRelation.flatElevationM is required.");

            try
            {
                // Grades arrive in percent and are stored as ratios, e.g. 8 becomes 0.08. These
                // values and the minimum curve length are passed on to SimplifyProfile.
                double maxGrade = (request.MaxGradePercent ?? 8.0) / 100.0;
                double minGrade = (request.MinGradePercent ?? 0.5) / 100.0;
                double minCurveLength = request.MinCurveLength ?? 20.0;
                string profileName = string.IsNullOrWhiteSpace(request.ProposedProfileName) ? "FG" : request.ProposedProfileName.Trim();
                // Curve settings used when PVIs are written: K for crests and sags, a minimum
                // curve length, and the smallest grade change in percent that still gets a curve.
                // Defaults apply when the request leaves them null.
                double kCrest = request.KCrest ?? 11.0;
                double kSag = request.KSag ?? 13.0;
                double minCurveLengthM = request.MinCurveLengthM ?? 20.0;
                double minGradeChange = request.MinGradeChangePercent ?? 0.3;

                // Both maps are keyed by the trimmed name as given in the request, using the
                // default case-sensitive comparer; a repeated name overwrites its earlier entry.
                var alignmentIds = new Dictionary<string, ObjectId>();
                var alignments = new Dictionary<string, Alignment>();
                foreach (string rawName in alignmentNames)
                {
                    string name = (rawName ?? "").Trim();
                    if (name.Length == 0)
                        continue;
                    // The lookup ignores case and scans model space only; a miss is recorded as an
                    // error and the name is skipped.
                    ObjectId alignmentId = FindAlignmentId(tr, db, name);
                    if (!alignmentId.IsValid)
                    {
                        errors.Add("Alignment '" + name + "' not found.");
                        continue;
                    }
                    alignmentIds[name] = alignmentId;
                    alignments[name] = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                }

                if (alignmentIds.Count == 0)
                    return ResultJson(false, created, errors, "No valid alignments.");

                var pvisByAlignment = new Dictionary<string, List<(double Station, double Elevation)>>();

                // Flat mode: each alignment gets just two PVIs, at its rounded start and end
                // stations, both at the rounded flat elevation. Two points pass through
                // SimplifyProfile unchanged, and no surface or crossing logic runs.
                if (flatElevation.HasValue)
                {
                    double flat = Round3(flatElevation.Value);
                    foreach (KeyValuePair<string, Alignment> pair in alignments)
                    {
                        double start = pair.Value.StartingStation;
                        double end = pair.Value.EndingStation;
                        pvisByAlignment[pair.Key] = SimplifyProfile(
                            new List<(double Station, double Elevation)> { (Round3(start), flat), (Round3(end), flat) },
                            start, end, minGrade, maxGrade, minCurveLength);
                    }
                }
                else
                {
                    // Surface mode. The surface is found by name across all surfaces in the
                    // document; an unknown name ends the command before any profile is touched.
                    ObjectId surfaceId = FindSurfaceId(tr, db, surfaceName);
                    if (!surfaceId.IsValid)
                        return ResultJson(false, created, errors, "Surface '" + surfaceName + "' not found.");

                    // Each record holds the two alignment names, the crossing station on each, the
                    // crossing XY, and the surface elevation there, which is null when it could
                    // not be read.
                    var intersections = new List<(string First, string Second, double FirstStation, double SecondStation, double X, double Y, double? Elevation)>();
                    List<string> orderedNames = alignmentIds.Keys.ToList();
                    // Every unordered pair of alignments is intersected exactly once, in the key
                    // order of alignmentIds.
                    for (int i = 0; i < orderedNames.Count; i++)
                        for (int j = i + 1; j < orderedNames.Count; j++)
                            CollectIntersections(tr, alignments[orderedNames[i]], alignments[orderedNames[j]], orderedNames[i], orderedNames[j], surfaceId, intersections);

                    // Opened as a TinSurface. If the named surface is another surface type this is
                    // null, every sample below is skipped, and the alignment ends up with no
                    // targets.
                    TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;

                    foreach (KeyValuePair<string, Alignment> pair in alignments)
                    {
                        string name = pair.Key;
                        Alignment alignment = pair.Value;
                        double start = alignment.StartingStation;
                        double end = alignment.EndingStation;
                        // At least 50 intervals, otherwise one interval per two stations of
                        // length. Example: stations 0 to 500 give 250 intervals, 251 samples 2.0
                        // apart; stations 0 to 60 would give 30, so 50 intervals 1.2 apart are
                        // used instead.
                        int samples = Math.Max(50, (int)((end - start) / 2.0));
                        var targets = new List<(double Station, double Elevation)>();

                        for (int s = 0; s <= samples; s++)
                        {
                            // Station of sample s, linear from start (s = 0) to end (s = samples).
                            double station = start + (end - start) * s / samples;
                            double x = 0.0;
                            double y = 0.0;
                            try
                            {
                                // Centerline point at offset 0 in drawing XY; a station the
                                // alignment cannot locate is skipped.
                                alignment.PointLocation(station, 0.0, ref x, ref y);
                            }
                            catch
                            {
                                continue;
                            }
                            double? ground = null;
                            if (surface != null)
                            {
                                try { ground = surface.FindElevationAtXY(x, y); } catch { }
                            }
                            // A sample with no surface elevation is skipped, which leaves a gap in
                            // the targets.
                            if (!ground.HasValue)
                                continue;
                            // The target is ground plus offset, rounded. Example: ground 12.3456
                            // with offset 0.3 gives 12.6456, stored as 12.646.
                            double elevation = Round3(ground.Value + offsetM);
                            targets.Add((Round3(station), elevation));
                        }

                        // Tie the last PVI to the surface at the alignment end.
                        if (tieAtEnd && targets.Count > 0)
                        {
                            // The last kept sample is located again and its elevation recomputed
                            // from the surface plus offset.
                            var last = targets[targets.Count - 1];
                            double lastX = 0.0;
                            double lastY = 0.0;
                            try
                            {
                                alignment.PointLocation(last.Station, 0.0, ref lastX, ref lastY);
                            }
                            catch
                            {
                                // A failed location resets the point to (0, 0), which the next
                                // check treats as no location; a real point at the origin is
                                // skipped the same way, and the sampled value is kept.
                                lastX = 0.0;
                                lastY = 0.0;
                            }
                            double? endGround = null;
                            if ((lastX != 0.0 || lastY != 0.0) && surface != null)
                            {
                                try { endGround = surface.FindElevationAtXY(lastX, lastY); } catch { }
                            }
                            if (endGround.HasValue)
                                targets[targets.Count - 1] = (last.Station, Round3(endGround.Value + offsetM));
                        }

                        // Crossing overrides: each crossing involving this alignment puts the
                        // crossing's surface elevation plus offset at the crossing station,
                        // replacing a target within 0.01 of it or adding a new one. Example: a
                        // crossing at 123.4567 rounds to 123.457, so a target at 123.46 (0.003
                        // away) takes the crossing elevation.
                        foreach (var hit in intersections)
                        {
                            double hitStation;
                            if (hit.First == name)
                                hitStation = hit.FirstStation;
                            else if (hit.Second == name)
                                hitStation = hit.SecondStation;
                            else
                                continue;

                            // Skips crossings outside this alignment's range with tolerance, skips
                            // all crossings when MatchAtIntersections is off, and skips crossings
                            // whose elevation could not be read.
                            if (hitStation < start - StationTolerance || hitStation > end + StationTolerance || !request.MatchAtIntersections || !hit.Elevation.HasValue)
                                continue;

                            double hitElevation = Round3(hit.Elevation.Value + offsetM);
                            double rounded = Round3(hitStation);
                            // Only the first target inside the 0.01 window is replaced.
                            int index = targets.FindIndex(p => Math.Abs(p.Station - rounded) < 0.01);
                            if (index >= 0)
                                targets[index] = (targets[index].Station, hitElevation);
                            else
                                targets.Add((rounded, hitElevation));
                        }

                        // Added crossing targets sit at the end of the list, so the list is
                        // re-sorted by station before thinning.
                        targets = targets.OrderBy(p => p.Station).ToList();
                        pvisByAlignment[name] = SimplifyProfile(targets, start, end, minGrade, maxGrade, minCurveLength);
                    }

                    // Share one elevation at each crossing so both profiles meet.
                    if (request.MatchAtIntersections && pvisByAlignment.Count > 1)
                    {
                        // Crossings are collected again for the sharing pass, walking the pairs in
                        // the same order as the earlier collection.
                        var crossings = new List<(string First, string Second, double FirstStation, double SecondStation, double X, double Y, double? Elevation)>();
                        for (int i = 0; i < orderedNames.Count; i++)
                            for (int j = i + 1; j < orderedNames.Count; j++)
                                CollectIntersections(tr, alignments[orderedNames[i]], alignments[orderedNames[j]], orderedNames[i], orderedNames[j], surfaceId, crossings);

                        foreach (var hit in crossings)
                        {
                            // Both alignments must have PVI lists, and the crossing must lie
                            // within both alignments' ranges with tolerance, before anything is
                            // changed.
                            if (pvisByAlignment.TryGetValue(hit.First, out var firstPvis)
                                && pvisByAlignment.TryGetValue(hit.Second, out var secondPvis)
                                && alignments.TryGetValue(hit.First, out Alignment firstAlignment)
                                && alignments.TryGetValue(hit.Second, out Alignment secondAlignment)
                                && !(hit.FirstStation < firstAlignment.StartingStation - StationTolerance)
                                && !(hit.FirstStation > firstAlignment.EndingStation + StationTolerance)
                                && !(hit.SecondStation < secondAlignment.StartingStation - StationTolerance)
                                && !(hit.SecondStation > secondAlignment.EndingStation + StationTolerance))
                            {
                                // Elevations are interpolated on the already thinned PVI lists, so
                                // they include the offset. Example: 101.2 on one profile and 101.6
                                // on the other give a shared 101.400, written into both lists.
                                double firstElevation = InterpolateElevation(firstPvis, hit.FirstStation);
                                double secondElevation = InterpolateElevation(secondPvis, hit.SecondStation);
                                double shared = Round3((firstElevation + secondElevation) / 2.0);
                                // SetElevationAt either moves an existing PVI within 0.01 of the
                                // crossing or appends one at the end of the list, which leaves the
                                // list unsorted until the pass below.
                                SetElevationAt(pvisByAlignment[hit.First], hit.FirstStation, shared);
                                SetElevationAt(pvisByAlignment[hit.Second], hit.SecondStation, shared);
                            }
                        }

                        // Keys are copied first so values can be replaced while looping.
                        // Re-thinning sorts each list again and may drop points, including a
                        // shared crossing PVI that lies within 0.05 of the line between its
                        // neighbours.
                        foreach (string key in pvisByAlignment.Keys.ToList())
                        {
                            Alignment keyAlignment = alignments[key];
                            pvisByAlignment[key] = SimplifyProfile(pvisByAlignment[key], keyAlignment.StartingStation, keyAlignment.EndingStation, minGrade, maxGrade, minCurveLength);
                        }
                    }
                }

                try
                {
                    // Receives the alignment names and the computed PVI lists before any profile
                    // is created; any exception it throws is discarded and the command continues.
                    FixProfileViewElevationRangeCommand.Run(tr, db, alignmentIds.Keys.ToArray(), pvisByAlignment);
                }
                catch
                {
                }

                // Profile views keyed by the alignment name they report, ignoring case; the first
                // view found for an alignment is the one kept.
                var profileViews = new Dictionary<string, ProfileView>(StringComparer.OrdinalIgnoreCase);
                var diagnostics = new List<string>();
                try
                {
                    // Model space is scanned for profile views. Each step of interest is logged
                    // into diagnostics, which are returned in the JSON so a caller can trace why a
                    // view was or was not found.
                    using (var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    using (var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        int scanned = 0;
                        int matched = 0;
                        foreach (ObjectId id in modelSpace)
                        {
                            scanned++;
                            string className = null;
                            // Reading the runtime class of an id can throw; such entries are
                            // skipped.
                            try { className = id.ObjectClass.Name; } catch { }
                            if (className == null)
                                continue;

                            // Logged for any class name mentioning a profile view or graph, even
                            // if it is not one of the two classes matched below.
                            if (className.Contains("ProfileView") || className.Contains("profileview") || className.Contains("Graph"))
                                diagnostics.Add("class=" + className);

                            // Only these two runtime class names are opened as profile views; the
                            // match is a substring test.
                            if (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile"))
                                continue;

                            matched++;
                            var view = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                            if (view == null)
                            {
                                diagnostics.Add("cast_null class=" + className);
                                continue;
                            }

                            string viewAlignment = null;
                            try
                            {
                                viewAlignment = view.AlignmentName;
                            }
                            catch (Exception nameEx)
                            {
                                diagnostics.Add("name_err=" + nameEx.Message);
                            }
                            if (string.IsNullOrEmpty(viewAlignment))
                            {
                                diagnostics.Add("empty_name");
                                continue;
                            }

                            // Split profile views are left out of the map; a view whose flag
                            // cannot be read counts as not split.
                            bool split = false;
                            try { split = view.SplitProfileView; } catch { }
                            if (split)
                            {
                                diagnostics.Add("skip_split=" + viewAlignment);
                                continue;
                            }

                            // The view's insertion point is logged to three decimals with
                            // invariant formatting.
                            diagnostics.Add("found=" + viewAlignment + " loc=("
                                + view.Location.X.ToString("F3", CultureInfo.InvariantCulture) + ","
                                + view.Location.Y.ToString("F3", CultureInfo.InvariantCulture) + ")");
                            if (!profileViews.ContainsKey(viewAlignment))
                                profileViews[viewAlignment] = view;
                        }
                        // The count summary goes to the front of the diagnostics list.
                        diagnostics.Insert(0, "scanned=" + scanned + " pvMatched=" + matched);
                    }
                }
                catch (Exception scanEx)
                {
                    // A failure anywhere in the scan ends it early; views already found stay in
                    // the map.
                    diagnostics.Add("scan_error=" + scanEx.Message);
                }

                // Alignments still without a view get two more searches: by alignment id or name
                // through model space and every other block record, then through members of the
                // alignment itself reached by reflection.
                foreach (KeyValuePair<string, ObjectId> pair in alignmentIds)
                {
                    if (profileViews.ContainsKey(pair.Key))
                        continue;
                    ProfileView fallback = FindProfileView(tr, db, pair.Value, pair.Key);
                    if (fallback == null && alignments.TryGetValue(pair.Key, out Alignment fallbackAlignment))
                        fallback = FindProfileViewViaAlignment(tr, fallbackAlignment, pair.Key, diagnostics);
                    if (fallback != null)
                    {
                        profileViews[pair.Key] = fallback;
                        diagnostics.Add("fallback_found=" + pair.Key);
                    }
                }

                // Layer "0" when present, otherwise the first layer; used for new layout profiles
                // and as the polyline's fallback layer.
                ObjectId defaultLayerId = DefaultLayerId(tr, db);
                var methods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var viewRanges = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, Alignment> pair in alignments)
                {
                    string name = pair.Key;
                    Alignment alignment = pair.Value;
                    // Each alignment in this loop has an entry here, since both the flat and the
                    // surface branches fill one per alignment.
                    List<(double Station, double Elevation)> pvis = pvisByAlignment[name];
                    // A profile needs at least a start and an end PVI; this happens, for example,
                    // when the surface could not be sampled anywhere along the alignment.
                    if (pvis == null || pvis.Count < 2)
                    {
                        errors.Add(name + ": need at least 2 PVIs.");
                        continue;
                    }

                    try
                    {
                        // The name comparison ignores case. With ReplaceExisting set, only the
                        // first profile with that name is erased; otherwise the alignment is
                        // skipped with an error.
                        if (ProfileExists(tr, alignment, profileName))
                        {
                            if (request.ReplaceExisting)
                            {
                                EraseProfile(tr, alignment, profileName);
                            }
                            else
                            {
                                errors.Add(name + ": profile '" + profileName + "' already exists.");
                                continue;
                            }
                        }

                        // Widen the profile view so the new profile is fully visible.
                        try
                        {
                            // Uses the view found earlier, otherwise searches again by id and
                            // name. Split views are not changed.
                            ProfileView view = null;
                            profileViews.TryGetValue(name, out view);
                            if (view == null)
                                view = FindProfileView(tr, db, alignmentIds[name], name);
                            if (view != null && !view.SplitProfileView)
                            {
                                // The range is the PVI elevations padded by 5 on each side, and it
                                // never shrinks the view. Example: PVIs from 95.2 to 103.8 on a
                                // view showing 90 to 100 give 90 (the view minimum is below 90.2)
                                // and 108.8.
                                double low = double.MaxValue;
                                double high = double.MinValue;
                                foreach (var pvi in pvis)
                                {
                                    if (pvi.Elevation < low)
                                        low = pvi.Elevation;
                                    if (pvi.Elevation > high)
                                        high = pvi.Elevation;
                                }
                                if (low == double.MaxValue)
                                    low = 0.0;
                                if (high == double.MinValue)
                                    high = 10.0;
                                low = Math.Min(view.ElevationMin, low - 5.0);
                                high = Math.Max(view.ElevationMax, high + 5.0);
                                // Keeps the range at least 10 units tall by centring a 10-unit
                                // band on the midpoint.
                                if (high - low < 10.0)
                                {
                                    double mid = (low + high) * 0.5;
                                    low = mid - 5.0;
                                    high = mid + 5.0;
                                }
                                // The view is reopened for write and switched to a user-specified
                                // range so the new limits are kept as set. It is then reopened for
                                // read and stored so later steps use the updated object, and the
                                // chosen range is echoed in viewRanges.
                                var writableView = tr.GetObject(view.ObjectId, OpenMode.ForWrite) as ProfileView;
                                if (writableView != null)
                                {
                                    writableView.ElevationRangeMode = ElevationRangeType.UserSpecified;
                                    writableView.ElevationMin = low;
                                    writableView.ElevationMax = high;
                                    profileViews[name] = tr.GetObject(view.ObjectId, OpenMode.ForRead) as ProfileView ?? view;
                                    viewRanges[name] = new { low, high };
                                }
                            }
                        }
                        catch (Exception rangeEx)
                        {
                            // A failure to resize the view is only recorded; profile creation
                            // still goes ahead.
                            errors.Add(name + ": profile view range update: " + rangeEx.Message);
                        }

                        // Returns ObjectId.Null with a message on failure. A valid id can also
                        // come with a message when no label set style was found; that message
                        // reaches errors only if the fallback path below runs.
                        ObjectId profileId = CreateLayoutProfile(tr, db, alignmentIds[name], alignment, profileName, defaultLayerId, out string createError);
                        if (profileId.IsValid)
                        {
                            // Opened for write so PVIs can be added.
                            var profile = tr.GetObject(profileId, OpenMode.ForWrite) as Profile;
                            if (profile != null)
                            {
                                try
                                {
                                    // These three track the PVI being written so a failure message
                                    // can name it.
                                    int pviIndex = -1;
                                    double pviStation = 0.0;
                                    double pviElevation = 0.0;
                                    try
                                    {
                                        // Only PVIs within the alignment range with tolerance are
                                        // written.
                                        var inRange = new List<(double Station, double Elevation)>();
                                        for (int index = 0; index < pvis.Count; index++)
                                        {
                                            if (!(pvis[index].Station < alignment.StartingStation - StationTolerance) && !(pvis[index].Station > alignment.EndingStation + StationTolerance))
                                                inRange.Add(pvis[index]);
                                        }
                                        if (inRange.Count > 0)
                                        {
                                            var first = inRange[0];
                                            // A first PVI within 0.01 of the alignment start is
                                            // moved just inside the range, as is a last PVI within
                                            // 0.01 of the end, so the end stations sit strictly
                                            // inside the alignment.
                                            if (Math.Abs(first.Station - alignment.StartingStation) < 0.01)
                                                inRange[0] = (StartStationInside(alignment.StartingStation, alignment.EndingStation), first.Elevation);
                                            var last = inRange[inRange.Count - 1];
                                            if (Math.Abs(last.Station - alignment.EndingStation) < 0.01)
                                                inRange[inRange.Count - 1] = (EndStationInside(alignment.StartingStation, alignment.EndingStation), last.Elevation);
                                        }

                                        // Curve length per interior PVI, left at zero (no curve)
                                        // where a neighbour is less than a thousandth away or the
                                        // grade change is below minGradeChange. The length is K
                                        // times the grade change in percent, and at least
                                        // minCurveLengthM.
                                        int count = inRange.Count;
                                        double[] curveLengths = new double[count];
                                        for (int index = 1; index < count - 1; index++)
                                        {
                                            double back = inRange[index].Station - inRange[index - 1].Station;
                                            double ahead = inRange[index + 1].Station - inRange[index].Station;
                                            if (back < 0.001 || ahead < 0.001)
                                                continue;
                                            // Example: PVIs (0, 100), (40, 101), (100, 100.4) give
                                            // +2.5% in and -1.0% out, a change of 3.5. The grade
                                            // falls, so kCrest 11 applies: 38.5, above the 20
                                            // minimum. The cap below is min(79.999, 119.999), so
                                            // 38.5 is kept.
                                            double gradeIn = (inRange[index].Elevation - inRange[index - 1].Elevation) / back * 100.0;
                                            double gradeOut = (inRange[index + 1].Elevation - inRange[index].Elevation) / ahead * 100.0;
                                            double gradeChange = Math.Abs(gradeOut - gradeIn);
                                            if (gradeChange < minGradeChange)
                                                continue;
                                            // A rising grade change is treated as a sag and uses
                                            // kSag; a falling one is a crest and uses kCrest.
                                            double kValue = gradeOut > gradeIn ? kSag : kCrest;
                                            double curveLength = Math.Max(minCurveLengthM, Math.Round(kValue * gradeChange, 3));
                                            // The curve is capped at twice the shorter
                                            // neighbouring distance minus one thousandth, so half
                                            // the curve never reaches past the neighbouring PVI.
                                            double maxLength = Math.Min(back * 2.0 - 0.001, ahead * 2.0 - 0.001);
                                            if (curveLength > maxLength)
                                                curveLength = Math.Round(maxLength, 3);
                                            // Curves shorter than 0.1 are dropped and the PVI is
                                            // written as a plain point.
                                            if (curveLength >= 0.1)
                                                curveLengths[index] = curveLength;
                                        }

                                        // PVIs are added in list order. The first and last always
                                        // go to the stations just inside the alignment ends,
                                        // whatever their computed stations; interior stations are
                                        // rounded to three decimals.
                                        for (int index = 0; index < count; index++)
                                        {
                                            pviIndex = index;
                                            pviStation = inRange[index].Station;
                                            pviElevation = inRange[index].Elevation;
                                            double station;
                                            if (index == 0)
                                                station = StartStationInside(alignment.StartingStation, alignment.EndingStation);
                                            else if (index == count - 1)
                                                station = EndStationInside(alignment.StartingStation, alignment.EndingStation);
                                            else
                                                station = Round3(inRange[index].Station);
                                            double elevation = Round3(inRange[index].Elevation);
                                            double curve = curveLengths[index];
                                            if (curve >= 0.1)
                                            {
                                                try
                                                {
                                                    // A parabola the profile rejects is retried as a
                                                    // plain PVI at the same point.
                                                    profile.PVIs.AddPVISymParabola(station, elevation, curve);
                                                }
                                                catch
                                                {
                                                    profile.PVIs.AddPVI(station, elevation);
                                                }
                                            }
                                            else
                                            {
                                                profile.PVIs.AddPVI(station, elevation);
                                            }
                                        }

                                        created.Add(name);
                                        methods[name] = "LayoutProfile";
                                        // Success skips the fallback code below for this
                                        // alignment.
                                        continue;
                                    }
                                    catch (Exception pviEx)
                                    {
                                        // The error names the failing PVI and, when a view for the
                                        // alignment exists, its station and elevation range and
                                        // location. The partly written profile is then erased and
                                        // control falls through to the polyline fallback.
                                        string viewInfo = DescribeProfileView(tr, db, alignmentIds[name], name);
                                        errors.Add(name + ": " + pviEx.Message
                                            + " [PVI#" + pviIndex
                                            + " station=" + pviStation.ToString("F3", CultureInfo.InvariantCulture)
                                            + " elevation=" + pviElevation.ToString("F3", CultureInfo.InvariantCulture)
                                            + (string.IsNullOrEmpty(viewInfo) ? "" : " | ProfileView " + viewInfo) + "]");
                                        try { profile.Erase(); } catch { }
                                    }
                                }
                                catch (Exception profileEx)
                                {
                                    // Any other failure while writing the profile is recorded and
                                    // the profile erased; the polyline fallback follows.
                                    errors.Add(name + ": " + profileEx.Message);
                                    try { profile.Erase(); } catch { }
                                }
                            }
                        }

                        // Layout profile failed: draw the PVIs as a polyline and try best-fit from it.
                        ProfileView polylineView = null;
                        try
                        {
                            // A found view lets the polyline be drawn in the view's coordinates;
                            // without one, raw stations and elevations are used as XY.
                            if (!profileViews.TryGetValue(name, out polylineView) || polylineView == null)
                                polylineView = FindProfileView(tr, db, alignmentIds[name], name);
                        }
                        catch
                        {
                        }

                        // Fallback chain: draw the PVIs as a polyline, then try to build a profile
                        // from it. On best-fit success the helper polyline is erased and the
                        // alignment counts as created; otherwise the polyline stays in model space
                        // as the result.
                        if (DrawProfilePolyline(tr, db, name, profileName, pvis, polylineView, out string polylineError, out ObjectId polylineId))
                        {
                            if (TryCreateBestFitProfile(tr, db, alignmentIds[name], alignment, profileName, polylineId, defaultLayerId, out _, out string bestFitError))
                            {
                                try
                                {
                                    (tr.GetObject(polylineId, OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.Entity)?.Erase();
                                }
                                catch
                                {
                                }
                                created.Add(name);
                                methods[name] = "LayoutProfileBestFitFromPolyline";
                                // The original creation error is still reported, marked as
                                // recovered.
                                if (!string.IsNullOrEmpty(createError))
                                    errors.Add(name + ": " + createError + " (recovered by best-fit from polyline)");
                            }
                            else
                            {
                                created.Add(name + " (drawn as polyline)");
                                methods[name] = "Polyline";
                                if (!string.IsNullOrEmpty(createError))
                                    errors.Add(name + ": " + createError);
                                if (!string.IsNullOrEmpty(bestFitError))
                                    errors.Add(name + " best-fit: " + bestFitError);
                            }
                        }
                        else
                        {
                            // Neither a profile nor a polyline could be made; the PVI list is
                            // still returned under pvis in the response.
                            created.Add(name + " (computed only - PVI list in response)");
                            methods[name] = "ComputedOnly";
                            errors.Add(name + ": " + (string.IsNullOrEmpty(createError) ? "Layout profile creation failed; PVI list returned." : createError));
                            if (!string.IsNullOrEmpty(polylineError))
                                errors.Add(name + " polyline: " + polylineError);
                        }
                    }
                    catch (Exception alignmentEx)
                    {
                        // Reached when an exception escapes the steps above for this alignment;
                        // the same polyline and best-fit fallback then runs with its own error
                        // reporting.
                        errors.Add(name + ": " + alignmentEx.Message);
                        try
                        {
                            ProfileView fallbackView = null;
                            try
                            {
                                if (!profileViews.TryGetValue(name, out fallbackView) || fallbackView == null)
                                    fallbackView = FindProfileView(tr, db, alignmentIds[name], name);
                            }
                            catch
                            {
                            }

                            if (DrawProfilePolyline(tr, db, name, profileName, pvis, fallbackView, out string fallbackPolylineError, out ObjectId fallbackPolylineId))
                            {
                                if (TryCreateBestFitProfile(tr, db, alignmentIds[name], alignment, profileName, fallbackPolylineId, defaultLayerId, out _, out string fallbackBestFitError))
                                {
                                    try
                                    {
                                        (tr.GetObject(fallbackPolylineId, OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.Entity)?.Erase();
                                    }
                                    catch
                                    {
                                    }
                                    created.Add(name);
                                    methods[name] = "LayoutProfileBestFitFromPolyline";
                                }
                                else
                                {
                                    created.Add(name + " (drawn as polyline)");
                                    methods[name] = "Polyline";
                                    if (!string.IsNullOrEmpty(fallbackBestFitError))
                                        errors.Add(name + " best-fit: " + fallbackBestFitError);
                                }
                            }
                            else
                            {
                                created.Add(name + " (PVI list computed)");
                                methods[name] = "ComputedOnly";
                                if (!string.IsNullOrEmpty(fallbackPolylineError))
                                    errors.Add(name + " polyline: " + fallbackPolylineError);
                            }
                        }
                        catch
                        {
                            // Any failure of the fallback itself still records the alignment as
                            // computed only.
                            created.Add(name + " (PVI list computed)");
                            methods[name] = "ComputedOnly";
                        }
                    }
                }

                // Lists every profile name on each alignment after all changes, so the response
                // shows the final state; an alignment whose profiles cannot be read gets an empty
                // list.
                var existingProfiles = new Dictionary<string, string[]>();
                foreach (KeyValuePair<string, Alignment> pair in alignments)
                {
                    try
                    {
                        var namesOnAlignment = new List<string>();
                        foreach (ObjectId existingId in pair.Value.GetProfileIds())
                        {
                            var existing = tr.GetObject(existingId, OpenMode.ForRead) as Profile;
                            if (existing != null)
                                namesOnAlignment.Add(existing.Name);
                        }
                        existingProfiles[pair.Key] = namesOnAlignment.ToArray();
                    }
                    catch
                    {
                        existingProfiles[pair.Key] = new string[0];
                    }
                }

                // success is true when created has any entry, which includes polyline and
                // computed-only outcomes. methods and viewRanges serialize as null when empty, and
                // pvis returns each alignment's final PVI list as station and elevation pairs.
                return JsonConvert.SerializeObject(new
                {
                    success = created.Count > 0,
                    created,
                    errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>(),
                    profileViews = profileViews.Keys.ToArray(),
                    diagnostics = diagnostics.ToArray(),
                    offsetM,
                    methods = methods.Count > 0 ? methods : null,
                    existingProfiles,
                    viewRanges = viewRanges.Count > 0 ? viewRanges : null,
                    note = "LayoutProfile = editable design profile (raise/lower, change grade, etc.). Polyline = fallback, not a Civil 3D profile.",
                    pvis = pvisByAlignment.ToDictionary(p => p.Key, p => p.Value.Select(v => new { station = v.Station, elevation = v.Elevation }).ToArray())
                });
            }
            catch (Exception ex)
            {
                // The exception type and message are returned along with whatever was created
                // before it.
                errors.Add("Unhandled: " + ex.GetType().Name + ": " + ex.Message);
                return JsonConvert.SerializeObject(new { success = false, created, errors = errors.ToArray(), offsetM, exception = ex.GetType().Name, message = ex.Message });
            }
        }

        /// <summary>Linear interpolation of the elevation at a station, clamped at both ends.</summary>
        private static double InterpolateElevation(List<(double Station, double Elevation)> pvis, double station)
        {
            // Expects stations in ascending order. A null or empty list gives 0, and stations
            // outside the list take the nearest end elevation. Example: (100, 50) and (200, 60) at
            // station 150 give t = 0.5 and an elevation of 55.
            if (pvis == null || pvis.Count == 0)
                return 0.0;
            if (station <= pvis[0].Station)
                return pvis[0].Elevation;
            if (station >= pvis[pvis.Count - 1].Station)
                return pvis[pvis.Count - 1].Elevation;
            for (int i = 0; i < pvis.Count - 1; i++)
            {
                if (station >= pvis[i].Station && station <= pvis[i + 1].Station)
                {
                    double t = (station - pvis[i].Station) / (pvis[i + 1].Station - pvis[i].Station);
                    return pvis[i].Elevation + t * (pvis[i + 1].Elevation - pvis[i].Elevation);
                }
            }
            // Reached only when no segment brackets the station, which can happen if the list is
            // not in station order.
            return pvis[pvis.Count - 1].Elevation;
        }

        /// <summary>
        /// Sets the elevation of the first PVI within 0.01 of the rounded station, keeping that
        /// PVI's own station; when none is that close, appends a new PVI at the end without
        /// sorting.
        /// </summary>
        private static void SetElevationAt(List<(double Station, double Elevation)> pvis, double station, double elevation)
        {
            double roundedStation = Round3(station);
            double roundedElevation = Round3(elevation);
            int found = -1;
            for (int i = 0; i < pvis.Count; i++)
            {
                if (Math.Abs(pvis[i].Station - roundedStation) < 0.01)
                {
                    found = i;
                    break;
                }
            }
            if (found >= 0)
            {
                pvis[found] = (pvis[found].Station, roundedElevation);
                return;
            }
            pvis.Add((roundedStation, roundedElevation));
        }

        /// <summary>
        /// Keeps the points within the station range (with tolerance), sorts and rounds them, then
        /// thins them with Douglas-Peucker at a 0.05 elevation tolerance. A null list becomes
        /// empty, and a list with fewer than two points is returned as given, without filtering.
        /// </summary>
        private static List<(double Station, double Elevation)> SimplifyProfile(List<(double Station, double Elevation)> targetElevs, double startStation, double endStation, double minGrade, double maxGrade, double minCurveLength)
        {
            if (targetElevs == null || targetElevs.Count < 2)
                return targetElevs ?? new List<(double Station, double Elevation)>();

            List<(double Station, double Elevation)> ordered = targetElevs
                .Where(p => p.Station >= startStation - StationTolerance && p.Station <= endStation + StationTolerance)
                .OrderBy(p => p.Station)
                .Select(p => (Round3(p.Station), Round3(p.Elevation)))
                .ToList();
            if (ordered.Count < 2)
                return ordered;

            // The tolerance is a vertical distance in elevation units.
            List<(double Station, double Elevation)> simplified = DouglasPeucker(ordered, 0, ordered.Count - 1, 0.05);
            simplified.Sort((a, b) => a.Station.CompareTo(b.Station));
            // If thinning left fewer than two points, the sorted full list is used.
            if (simplified.Count < 2)
                return ordered;
            return simplified;
        }

        /// <summary>
        /// Recursive Douglas-Peucker between indices first and last, measuring vertical deviation
        /// from the straight line between the end points rather than perpendicular distance. If the
        /// worst point deviates more than the tolerance, both sides are thinned around it and
        /// joined; otherwise only the two end points remain. Example: (0, 0), (10, 0.2), (20, 0) at
        /// tolerance 0.05 keeps all three; at 0.3 the middle point would be dropped.
        /// </summary>
        private static List<(double Station, double Elevation)> DouglasPeucker(List<(double Station, double Elevation)> pts, int first, int last, double tolerance)
        {
            var result = new List<(double Station, double Elevation)>();
            if (last <= first)
            {
                result.Add(pts[first]);
                return result;
            }

            double startStation = pts[first].Station;
            double startElevation = pts[first].Elevation;
            double endStation = pts[last].Station;
            double endElevation = pts[last].Elevation;
            double span = endStation - startStation;
            double maxDeviation = 0.0;
            int maxIndex = first;
            for (int i = first + 1; i < last; i++)
            {
                // A zero span (repeated station) compares every point to the start elevation.
                double t = span > 0.0 ? (pts[i].Station - startStation) / span : 0.0;
                double lineElevation = startElevation + t * (endElevation - startElevation);
                double deviation = Math.Abs(pts[i].Elevation - lineElevation);
                if (deviation > maxDeviation)
                {
                    maxDeviation = deviation;
                    maxIndex = i;
                }
            }

            if (maxDeviation > tolerance)
            {
                List<(double Station, double Elevation)> left = DouglasPeucker(pts, first, maxIndex, tolerance);
                List<(double Station, double Elevation)> right = DouglasPeucker(pts, maxIndex, last, tolerance);
                result.AddRange(left);
                // The split point ends the left part and starts the right part, so the right's
                // first point is skipped to avoid a duplicate.
                result.AddRange(right.Skip(1));
            }
            else
            {
                result.Add(pts[first]);
                result.Add(pts[last]);
            }
            return result;
        }

        /// <summary>
        /// Creates an empty layout profile on the alignment with the found style and label set. A
        /// missing style is fatal; a missing label set still creates the profile with a null label
        /// set id and sets error as a warning alongside the valid id. Exceptions become the error
        /// text with ObjectId.Null.
        /// </summary>
        private static ObjectId CreateLayoutProfile(Transaction tr, Database db, ObjectId alignmentId, Alignment alignment, string profileName, ObjectId layerId, out string error)
        {
            error = null;
            try
            {
                ObjectId styleId = FindProfileStyleId(tr, db);
                ObjectId labelSetId = GetOrCreateFirstProfileLabelSetId(tr, db);
                if (!styleId.IsValid)
                {
                    error = "No profile style found in document.";
                    return ObjectId.Null;
                }
                ObjectId profileId;
                if (labelSetId.IsValid)
                {
                    profileId = Profile.CreateByLayout(profileName, alignmentId, layerId, styleId, labelSetId);
                }
                else
                {
                    profileId = Profile.CreateByLayout(profileName, alignmentId, layerId, styleId, ObjectId.Null);
                    error = "Profile created without label set style (none found).";
                }
                return profileId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Returns the first profile style in the document whose public Name, read by reflection,
        /// equals a candidate name ignoring case; styles that cannot be read are skipped. Otherwise
        /// it returns the first profile style at all, or ObjectId.Null.
        /// </summary>
        private static ObjectId FindProfileStyleId(Transaction tr, Database db)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(db);
                if (doc.Styles?.ProfileStyles == null)
                    return FirstProfileStyleId(tr, db);

                foreach (ObjectId styleId in doc.Styles.ProfileStyles)
                {
                    try
                    {
                        DBObject style = tr.GetObject(styleId, OpenMode.ForRead);
                        if (style == null)
                            continue;
                        PropertyInfo nameProperty = style.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                        string styleName = nameProperty?.GetValue(style) as string;
                        if (string.IsNullOrEmpty(styleName))
                            continue;
                        if (ProfileStyleNames.Any(n => string.Equals(n, styleName, StringComparison.OrdinalIgnoreCase)))
                            return styleId;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return FirstProfileStyleId(tr, db);
        }

        /// <summary>
        /// First id in the document's profile style collection, or ObjectId.Null when there is none
        /// or it cannot be read.
        /// </summary>
        private static ObjectId FirstProfileStyleId(Transaction tr, Database db)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(db);
                if (doc.Styles?.ProfileStyles != null)
                {
                    foreach (ObjectId styleId in doc.Styles.ProfileStyles)
                        return styleId;
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// An existing label set style is preferred; a new one named "Standard" is added only when
        /// none can be found. It is internal, so other types in the assembly can call it.
        /// </summary>
        internal static ObjectId GetOrCreateFirstProfileLabelSetId(Transaction tr, Database db)
        {
            ObjectId existing = FindExistingLabelSetStyleId(tr, db);
            if (existing.IsValid)
                return existing;
            return AddStandardLabelSetStyle(tr, db);
        }

        /// <summary>
        /// Locates the profile label set collection by routes tried in order until one gives a
        /// value: dynamic access, reflection through LabelSetStylesRoot, then a direct property on
        /// the styles root. Adding "Standard" is tried on that collection, then on any public
        /// property of the styles root or of LabelSetStylesRoot whose value's type name mentions
        /// ProfileLabelSet. Any failure yields ObjectId.Null.
        /// </summary>
        private static ObjectId AddStandardLabelSetStyle(Transaction tr, Database db)
        {
            try
            {
                StylesRoot styles = CivilDocument.GetCivilDocument(db)?.Styles;
                if (styles == null)
                    return ObjectId.Null;

                object labelSets = null;
                try
                {
                    // Dynamic binding throws when the member is absent; that is caught and the
                    // reflective routes below are tried.
                    dynamic labelRoot = ((dynamic)styles).LabelSetStylesRoot;
                    if (labelRoot != null)
                        labelSets = labelRoot.ProfileLabelSetStyles;
                }
                catch
                {
                }

                if (labelSets == null)
                {
                    object root = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = root?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(root);
                }
                if (labelSets == null)
                    labelSets = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);

                if (labelSets != null)
                {
                    ObjectId added = AddStyle(labelSets, "Standard");
                    if (added.IsValid)
                        return added;
                }

                foreach (PropertyInfo property in styles.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Indexers are skipped because GetValue without index arguments would throw
                    // for them.
                    if (property.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object value = property.GetValue(styles);
                        if (value == null)
                            continue;
                        if ((value.GetType().Name ?? "").IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        ObjectId added = AddStyle(value, "Standard");
                        if (added.IsValid)
                            return added;
                    }
                    catch
                    {
                    }
                }

                object labelSetRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                if (labelSetRoot != null)
                {
                    foreach (PropertyInfo property in labelSetRoot.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (property.GetIndexParameters().Length != 0)
                            continue;
                        try
                        {
                            object value = property.GetValue(labelSetRoot);
                            if (value == null)
                                continue;
                            if ((value.GetType().Name ?? "").IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            ObjectId added = AddStyle(value, "Standard");
                            if (added.IsValid)
                                return added;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Invokes a public Add(string) on the collection through reflection and returns the result
        /// only when it is a valid ObjectId; any other return value or a thrown exception gives
        /// ObjectId.Null.
        /// </summary>
        private static ObjectId AddStyle(object collection, string styleName)
        {
            if (collection == null || string.IsNullOrEmpty(styleName))
                return ObjectId.Null;
            try
            {
                MethodInfo add = collection.GetType().GetMethod("Add", new Type[] { typeof(string) });
                if (add == null)
                    return ObjectId.Null;
                object result = add.Invoke(collection, new object[] { styleName });
                if (result is ObjectId id && id.IsValid)
                    return id;
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Searches for a profile label set style in widening circles: the label set collection
        /// reached by the same routes as AddStandardLabelSetStyle plus two more property names
        /// under LabelSetStylesRoot, then every public property of the styles root, then every
        /// public property one level below. In each collection a candidate name is tried first,
        /// then the first style. The broad scans accept a candidate only when its runtime type name
        /// contains ProfileLabelSetStyle, since other style collections would also yield ids.
        /// </summary>
        private static ObjectId FindExistingLabelSetStyleId(Transaction tr, Database db)
        {
            try
            {
                StylesRoot styles = CivilDocument.GetCivilDocument(db)?.Styles;
                if (styles == null)
                    return ObjectId.Null;

                object labelSets = null;
                try
                {
                    dynamic labelRoot = ((dynamic)styles).LabelSetStylesRoot;
                    if (labelRoot != null)
                        labelSets = labelRoot.ProfileLabelSetStyles;
                }
                catch
                {
                }

                if (labelSets == null)
                {
                    object root = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = root?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(root);
                }
                if (labelSets == null)
                    labelSets = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);

                // Each alternative property name is tried only while no collection has been found.
                foreach (string propertyName in new string[] { "LabelSetStyles", "LabelSets" })
                {
                    if (labelSets != null)
                        break;
                    object root = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = root?.GetType().GetProperty(propertyName)?.GetValue(root);
                }

                if (labelSets != null)
                {
                    ObjectId found = FindStyleByName(tr, labelSets, LabelSetStyleNames);
                    if (!found.IsValid)
                        found = FirstStyleId(labelSets);
                    if (found.IsValid)
                        return found;
                }

                foreach (PropertyInfo property in styles.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object value = property.GetValue(styles);
                        if (value == null)
                            continue;
                        // Every collection on the styles root is probed; exceptions from unrelated
                        // properties are swallowed so the scan continues.
                        ObjectId candidate = FindStyleByName(tr, value, LabelSetStyleNames);
                        if (!candidate.IsValid)
                            candidate = FirstStyleId(value);
                        if (!candidate.IsValid)
                            continue;
                        DBObject style = tr.GetObject(candidate, OpenMode.ForRead);
                        if (style != null && style.GetType().Name.IndexOf("ProfileLabelSetStyle", StringComparison.OrdinalIgnoreCase) >= 0)
                            return candidate;
                    }
                    catch
                    {
                    }
                }

                foreach (PropertyInfo property in styles.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object value = property.GetValue(styles);
                        if (value == null)
                            continue;
                        // Second level of the same probe, for collections nested one property
                        // below the styles root.
                        foreach (PropertyInfo inner in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        {
                            if (inner.GetIndexParameters().Length != 0)
                                continue;
                            try
                            {
                                object innerValue = inner.GetValue(value);
                                if (innerValue == null)
                                    continue;
                                ObjectId candidate = FindStyleByName(tr, innerValue, LabelSetStyleNames);
                                if (!candidate.IsValid)
                                    candidate = FirstStyleId(innerValue);
                                if (!candidate.IsValid)
                                    continue;
                                DBObject style = tr.GetObject(candidate, OpenMode.ForRead);
                                if (style != null && style.GetType().Name.IndexOf("ProfileLabelSetStyle", StringComparison.OrdinalIgnoreCase) >= 0)
                                    return candidate;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// First tries a string indexer named Item for each name in order, accepting a valid
        /// ObjectId result and skipping names whose lookup throws. Then it reads all ids through
        /// ToObjectIds and compares each style's string Name property to the names, ignoring case.
        /// In both passes the name loop is outer, so an earlier name wins over a later one.
        /// </summary>
        private static ObjectId FindStyleByName(Transaction tr, object collection, string[] styleNames)
        {
            if (collection == null || styleNames == null || styleNames.Length == 0)
                return ObjectId.Null;

            Type type = collection.GetType();
            // The Type[] overload matches a property whose index parameters are a single string.
            PropertyInfo indexer = type.GetProperty("Item", new Type[] { typeof(string) });
            if (indexer != null)
            {
                foreach (string styleName in styleNames)
                {
                    if (string.IsNullOrEmpty(styleName))
                        continue;
                    try
                    {
                        object value = indexer.GetValue(collection, new object[] { styleName });
                        if (value is ObjectId id && id.IsValid)
                            return id;
                    }
                    catch
                    {
                    }
                }
            }

            ObjectIdCollection ids = null;
            MethodInfo toObjectIds = type.GetMethod("ToObjectIds", Type.EmptyTypes);
            if (toObjectIds != null)
            {
                try
                {
                    ids = toObjectIds.Invoke(collection, null) as ObjectIdCollection;
                }
                catch
                {
                }
            }

            if (ids != null && ids.Count > 0)
            {
                foreach (string styleName in styleNames)
                {
                    if (string.IsNullOrEmpty(styleName))
                        continue;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        ObjectId styleId = ids[i];
                        if (!styleId.IsValid)
                            continue;
                        try
                        {
                            DBObject style = tr.GetObject(styleId, OpenMode.ForRead);
                            if (style == null)
                                continue;
                            // Here the second argument is the property's return type, so only a
                            // string-typed Name is read.
                            if (string.Equals(style.GetType().GetProperty("Name", typeof(string))?.GetValue(style) as string, styleName, StringComparison.OrdinalIgnoreCase))
                                return styleId;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first valid id from ToObjectIds when the collection has that method;
        /// otherwise it enumerates the collection and accepts either a valid ObjectId or a database
        /// object's id. Exceptions from the reflective call are not caught here and reach the
        /// caller.
        /// </summary>
        private static ObjectId FirstStyleId(object collection)
        {
            if (collection == null)
                return ObjectId.Null;

            MethodInfo toObjectIds = collection.GetType().GetMethod("ToObjectIds", Type.EmptyTypes);
            if (toObjectIds != null)
            {
                var ids = toObjectIds.Invoke(collection, null) as ObjectIdCollection;
                if (ids != null && ids.Count > 0)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        ObjectId styleId = ids[i];
                        if (styleId.IsValid)
                            return styleId;
                    }
                }
            }

            if (collection is IEnumerable items)
            {
                foreach (object item in items)
                {
                    if (item is ObjectId id && id.IsValid)
                        return id;
                    if (item is DBObject obj && obj.ObjectId.IsValid)
                        return obj.ObjectId;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Builds a layer name from the alignment name: characters other than letters, digits,
        /// underscore and hyphen become underscores, outer underscores are trimmed, and the prefix
        /// is added. Example: "Main Rd 1" becomes "TT-FG-Profile_Main_Rd_1", while "#" becomes
        /// "TT-FG-Profile_" because the trimmed part is empty. Names over 255 characters are cut to
        /// 255.
        /// </summary>
        private static string LayerNameFor(string alignmentName)
        {
            if (string.IsNullOrEmpty(alignmentName))
                return "TT-FG-Profile";

            var builder = new StringBuilder();
            foreach (char ch in alignmentName)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                    builder.Append(ch);
                else
                    builder.Append('_');
            }

            string layerName = "TT-FG-Profile_" + builder.ToString().Trim('_');
            if (layerName.Length > 255)
                layerName = layerName.Substring(0, 255);
            if (!string.IsNullOrEmpty(layerName))
                return layerName;
            return "TT-FG-Profile";
        }

        /// <summary>
        /// Draws the PVIs as an open 3D polyline in model space plus a circle at its first vertex,
        /// returning true and the polyline id on success. With a profile view, each station and
        /// elevation is converted to drawing XY through the view, and PVIs that fail conversion are
        /// skipped. With no view, or fewer than two converted points, station and elevation are
        /// used directly as X and Y. Failures are returned as error text.
        /// </summary>
        private static bool DrawProfilePolyline(Transaction tr, Database db, string alignmentName, string profileName, List<(double Station, double Elevation)> pvis, ProfileView view, out string error, out ObjectId polylineId)
        {
            error = null;
            polylineId = ObjectId.Null;
            if (pvis == null || pvis.Count < 2)
            {
                error = "Need at least 2 PVIs.";
                return false;
            }

            try
            {
                // The polyline goes on a layer named after the alignment; if that layer cannot be
                // found or created, the drawing's default layer is used.
                string layerName = LayerNameFor(alignmentName);
                ObjectId layerId = ObjectId.Null;
                try
                {
                    layerId = EnsureLayer(tr, db, layerName);
                }
                catch
                {
                }
                if (!layerId.IsValid)
                    layerId = DefaultLayerId(tr, db);

                // The view's drawn width, from its start to its end station at the minimum
                // elevation, sizes the start marker. These two conversions are outside the
                // per-point handler, so a failure in them ends the method with an error.
                double viewWidth = 0.0;
                var points = new Point3dCollection();
                if (view != null)
                {
                    double startX = 0.0;
                    double startY = 0.0;
                    double endX = 0.0;
                    double endY = 0.0;
                    view.FindXYAtStationAndElevation(view.StationStart, view.ElevationMin, ref startX, ref startY);
                    view.FindXYAtStationAndElevation(view.StationEnd, view.ElevationMin, ref endX, ref endY);
                    viewWidth = Math.Abs(endX - startX);
                    foreach (var pvi in pvis)
                    {
                        try
                        {
                            double x = 0.0;
                            double y = 0.0;
                            view.FindXYAtStationAndElevation(Round3(pvi.Station), Round3(pvi.Elevation), ref x, ref y);
                            points.Add(new Point3d(x, y, 0.0));
                        }
                        catch
                        {
                        }
                    }
                }

                if (points.Count < 2)
                {
                    points.Clear();
                    foreach (var pvi in pvis)
                        points.Add(new Point3d(Round3(pvi.Station), Round3(pvi.Elevation), 0.0));
                }
                if (points.Count < 2)
                {
                    error = "Too few points after build.";
                    return false;
                }

                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // Z is 0 for all vertices and the polyline is left open.
                var polyline = new Polyline3d(Poly3dType.SimplePoly, points, false);
                polyline.SetDatabaseDefaults(db);
                polyline.LayerId = layerId.IsValid ? layerId : DefaultLayerId(tr, db);
                modelSpace.AppendEntity(polyline);
                // Registering the new entity with the transaction lets commit or abort decide
                // whether it stays.
                tr.AddNewlyCreatedDBObject(polyline, true);
                polylineId = polyline.ObjectId;

                // Start marker sized relative to the profile view width.
                Point3d first = points[0];
                // The marker radius is 0.8% of the view width when that width exceeds 1, otherwise
                // 1, and never below 0.2. Example: width 1000 gives 8; width 20 gives 0.16, raised
                // to 0.2.
                double radius = viewWidth > 1.0 ? viewWidth * 0.008 : 1.0;
                if (radius < 0.2)
                    radius = 0.2;
                try
                {
                    var marker = new Circle(new Point3d(first.X, first.Y, 0.0), Vector3d.ZAxis, radius);
                    marker.SetDatabaseDefaults(db);
                    marker.LayerId = polyline.LayerId;
                    modelSpace.AppendEntity(marker);
                    tr.AddNewlyCreatedDBObject(marker, true);
                }
                catch
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message ?? ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Looks for public static methods on Profile that return ObjectId and whose names mention
        /// BestFit, Entity or Polyline, tries them in name order, and stops at the first that
        /// returns a valid id. A method is called only if TryBindArguments can fill all its
        /// parameters. When none succeed, the message of the last failed call is returned.
        /// </summary>
        private static bool TryCreateBestFitProfile(Transaction tr, Database db, ObjectId alignmentId, Alignment alignment, string profileName, ObjectId polylineId, ObjectId layerId, out ObjectId profileId, out string error)
        {
            profileId = ObjectId.Null;
            error = null;
            if (!alignmentId.IsValid)
            {
                error = "Invalid alignmentId.";
                return false;
            }
            if (!polylineId.IsValid)
            {
                error = "Invalid polylineId.";
                return false;
            }

            try
            {
                Type profileType = typeof(Profile);
                ObjectId styleId = FindProfileStyleId(tr, db);
                ObjectId labelSetId = GetOrCreateFirstProfileLabelSetId(tr, db);
                MethodInfo[] candidates = profileType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(m => m.ReturnType == typeof(ObjectId))
                    .Where(m => m.Name.IndexOf("BestFit", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.Name.IndexOf("Entity", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.Name.IndexOf("Polyline", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(m => m.Name)
                    .ToArray();

                string lastError = null;
                foreach (MethodInfo method in candidates)
                {
                    if (!TryBindArguments(method, profileName, alignmentId, polylineId, layerId, styleId, labelSetId, out object[] arguments))
                        continue;
                    try
                    {
                        object result = method.Invoke(null, arguments);
                        if (result is ObjectId id && id.IsValid)
                        {
                            profileId = id;
                            return true;
                        }
                    }
                    catch (Exception invokeEx)
                    {
                        // Reflection wraps the target's exception, so the inner message is
                        // preferred.
                        lastError = invokeEx.InnerException != null ? invokeEx.InnerException.Message : invokeEx.Message;
                    }
                }

                error = string.IsNullOrEmpty(lastError) ? "No supported Civil 3D best-fit profile API found." : lastError;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills arguments by parameter type and lower-cased parameter name; every string gets the
        /// profile name. ObjectId parameters are matched by name fragments in a fixed order, so
        /// "labelStyleId" gets the label set id because "label" is tested before "style", and
        /// "siteId" gets ObjectId.Null. bool, int, double and enum parameters take their default
        /// when optional, otherwise false, 0, 0.0 or the enum's zero value. Any other required
        /// parameter, or an ObjectId with an unrecognised name, returns false.
        /// </summary>
        private static bool TryBindArguments(MethodInfo method, string profileName, ObjectId alignmentId, ObjectId polylineId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId, out object[] arguments)
        {
            arguments = null;
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                foreach (ParameterInfo parameter in parameters)
                {
                    string parameterName = (parameter.Name ?? "").ToLowerInvariant();
                    Type type = parameter.ParameterType;
                    if (type == typeof(string))
                    {
                        values[parameter.Position] = profileName;
                    }
                    else if (type == typeof(ObjectId))
                    {
                        if (parameterName.Contains("align"))
                            values[parameter.Position] = alignmentId;
                        else if (parameterName.Contains("entity") || parameterName.Contains("poly") || parameterName.Contains("feature") || parameterName.Contains("object"))
                            values[parameter.Position] = polylineId;
                        else if (parameterName.Contains("layer"))
                            values[parameter.Position] = layerId;
                        else if (parameterName.Contains("label"))
                            values[parameter.Position] = labelSetId;
                        else if (parameterName.Contains("style"))
                            values[parameter.Position] = styleId;
                        else if (parameterName.Contains("site"))
                            values[parameter.Position] = ObjectId.Null;
                        else if (parameter.IsOptional)
                            values[parameter.Position] = parameter.DefaultValue;
                        else
                            return false;
                    }
                    else if (type == typeof(bool))
                    {
                        values[parameter.Position] = parameter.IsOptional ? parameter.DefaultValue : (object)false;
                    }
                    else if (type == typeof(int))
                    {
                        values[parameter.Position] = parameter.IsOptional ? parameter.DefaultValue : (object)0;
                    }
                    else if (type == typeof(double))
                    {
                        values[parameter.Position] = parameter.IsOptional ? parameter.DefaultValue : (object)0.0;
                    }
                    else if (type.IsEnum)
                    {
                        values[parameter.Position] = parameter.IsOptional ? parameter.DefaultValue : Activator.CreateInstance(type);
                    }
                    else if (parameter.IsOptional)
                    {
                        values[parameter.Position] = parameter.DefaultValue;
                    }
                    else
                    {
                        return false;
                    }
                }
                arguments = values;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an existing layer with this name; otherwise upgrades the layer table to write
        /// and adds a new layer with default properties. The new record is registered with the
        /// transaction before its id is returned.
        /// </summary>
        private static ObjectId EnsureLayer(Transaction tr, Database db, string layerName)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName))
                return layers[layerName];

            layers.UpgradeOpen();
            using (var layer = new LayerTableRecord())
            {
                layer.Name = layerName;
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                return layer.ObjectId;
            }
        }

        /// <summary>
        /// Intersects two alignments, converts each crossing point to a station on both, and
        /// appends one record per crossing lying within both station ranges with tolerance. The
        /// surface elevation at the crossing is read only when the surface is a TIN; otherwise, or
        /// when the lookup fails, it is null and the crossing cannot override targets. Points that
        /// either alignment cannot convert to a station are skipped.
        /// </summary>
        private static void CollectIntersections(Transaction tr, Alignment first, Alignment second, string firstName, string secondName, ObjectId surfaceId, List<(string First, string Second, double FirstStation, double SecondStation, double X, double Y, double? Elevation)> results)
        {
            var points = new Point3dCollection();
            // Intersect.OnBothOperands keeps only points lying on both alignments as drawn,
            // without extending either.
            first.IntersectWith(second, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);

            CivilSurface surface = null;
            if (surfaceId.IsValid)
            {
                try
                {
                    surface = tr.GetObject(surfaceId, OpenMode.ForRead) as CivilSurface;
                }
                catch
                {
                }
            }
            TinSurface tin = surface as TinSurface;

            foreach (Point3d point in points)
            {
                double firstStation = 0.0;
                double firstOffset = 0.0;
                double secondStation = 0.0;
                double secondOffset = 0.0;
                try
                {
                    first.StationOffset(point.X, point.Y, ref firstStation, ref firstOffset);
                    second.StationOffset(point.X, point.Y, ref secondStation, ref secondOffset);
                }
                catch
                {
                    continue;
                }

                if (firstStation < first.StartingStation - StationTolerance || firstStation > first.EndingStation + StationTolerance
                    || secondStation < second.StartingStation - StationTolerance || secondStation > second.EndingStation + StationTolerance)
                    continue;

                double? elevation = null;
                if (tin != null)
                {
                    try
                    {
                        elevation = Round3(tin.FindElevationAtXY(point.X, point.Y));
                    }
                    catch
                    {
                    }
                }
                results.Add((firstName, secondName, Round3(firstStation), Round3(secondStation), point.X, point.Y, elevation));
            }
        }

        /// <summary>
        /// Layer "0" when present, otherwise the first layer in the table, otherwise ObjectId.Null.
        /// </summary>
        private static ObjectId DefaultLayerId(Transaction tr, Database db)
        {
            try
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (layers.Has("0"))
                    return layers["0"];
                foreach (ObjectId layerId in layers)
                    return layerId;
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// First surface in the document whose name matches ignoring case; any failure returns
        /// ObjectId.Null.
        /// </summary>
        private static ObjectId FindSurfaceId(Transaction tr, Database db, string surfaceName)
        {
            try
            {
                foreach (ObjectId surfaceId in CivilDocument.GetCivilDocument(db).GetSurfaceIds())
                {
                    var surface = tr.GetObject(surfaceId, OpenMode.ForRead) as CivilSurface;
                    if (surface != null && string.Equals(surface.Name, surfaceName, StringComparison.OrdinalIgnoreCase))
                        return surfaceId;
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Scans model space only, opening entries whose runtime class name is exactly
        /// AeccDbAlignment and matching the name ignoring case; the first match wins. Exceptions
        /// are not caught here and reach the caller.
        /// </summary>
        private static ObjectId FindAlignmentId(Transaction tr, Database db, string alignmentName)
        {
            using (var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in modelSpace)
                {
                    if (id.ObjectClass.Name != "AeccDbAlignment")
                        continue;
                    var alignment = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (alignment != null && string.Equals(alignment.Name, alignmentName, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns a one-line summary of the first model-space profile view whose alignment name
        /// matches, e.g. "sta 0.000-500.000 elev 90.000-110.000 loc (1000.000,2000.000)". Returns
        /// null when no name is given, nothing matches or the scan fails; the text only enriches
        /// PVI error messages.
        /// </summary>
        private static string DescribeProfileView(Transaction tr, Database db, ObjectId alignmentId, string alignmentName = null)
        {
            if (string.IsNullOrWhiteSpace(alignmentName))
                return null;

            string wanted = alignmentName.Trim();
            try
            {
                using (var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in modelSpace)
                    {
                        if (id.ObjectClass.Name == null || (!id.ObjectClass.Name.Contains("AeccDbProfileView") && !id.ObjectClass.Name.Contains("AeccDbGraphProfile")))
                            continue;
                        var view = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                        if (view == null)
                            continue;
                        string viewAlignment = null;
                        try
                        {
                            viewAlignment = (view.AlignmentName ?? "").Trim();
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(viewAlignment) && string.Equals(viewAlignment, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Format(CultureInfo.InvariantCulture, "sta {0:F3}-{1:F3} elev {2:F3}-{3:F3} loc ({4:F3},{5:F3})",
                                view.StationStart, view.StationEnd, view.ElevationMin, view.ElevationMax, view.Location.X, view.Location.Y);
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Asks the alignment for its profile views through reflection: first a parameterless
        /// public GetProfileViewIds method, then a public ProfileViewIds property. The first id
        /// that opens as a ProfileView is returned and the route used is logged; split views are
        /// not filtered out here. Errors are logged and give null.
        /// </summary>
        private static ProfileView FindProfileViewViaAlignment(Transaction tr, Alignment alignment, string alignmentName, List<string> diagnostics)
        {
            if (alignment == null)
                return null;

            try
            {
                Type type = alignment.GetType();
                MethodInfo getViewIds = type.GetMethod("GetProfileViewIds", BindingFlags.Instance | BindingFlags.Public);
                if (getViewIds != null && getViewIds.GetParameters().Length == 0)
                {
                    if (getViewIds.Invoke(alignment, null) is IEnumerable methodIds)
                    {
                        foreach (object item in methodIds)
                        {
                            if (item is ObjectId id && id.IsValid)
                            {
                                var view = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                                if (view != null)
                                {
                                    diagnostics?.Add("viaAlign_getProfileViewIds=" + alignmentName);
                                    return view;
                                }
                            }
                        }
                    }
                }

                PropertyInfo viewIdsProperty = type.GetProperty("ProfileViewIds", BindingFlags.Instance | BindingFlags.Public);
                if (viewIdsProperty != null)
                {
                    if (viewIdsProperty.GetValue(alignment) is IEnumerable propertyIds)
                    {
                        foreach (object item in propertyIds)
                        {
                            if (item is ObjectId id && id.IsValid)
                            {
                                var view = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                                if (view != null)
                                {
                                    diagnostics?.Add("viaAlign_ProfileViewIds=" + alignmentName);
                                    return view;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                diagnostics?.Add("viaAlign_err=" + (ex.Message ?? ex.GetType().Name));
            }
            return null;
        }

        /// <summary>
        /// Searches model space first and then every other block table record, returning the first
        /// profile view that belongs to the alignment. MatchingView accepts a view when its
        /// AlignmentId equals the given id, or otherwise when its trimmed alignment name equals the
        /// wanted name ignoring case. Block records that cannot be opened are skipped; any other
        /// exception ends the search with null.
        /// </summary>
        private static ProfileView FindProfileView(Transaction tr, Database db, ObjectId alignmentId, string alignmentName)
        {
            string wanted = string.IsNullOrWhiteSpace(alignmentName) ? null : alignmentName.Trim();

            ProfileView MatchingView(ObjectId id)
            {
                string className = id.ObjectClass?.Name;
                if (className == null)
                    return null;
                if (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile"))
                    return null;
                var view = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                if (view == null)
                    return null;
                if (alignmentId.IsValid && view.AlignmentId == alignmentId)
                    return view;
                if (string.IsNullOrEmpty(wanted))
                    return null;
                string viewAlignment = null;
                try
                {
                    viewAlignment = (view.AlignmentName ?? "").Trim();
                }
                catch
                {
                }
                if (!string.IsNullOrEmpty(viewAlignment) && string.Equals(viewAlignment, wanted, StringComparison.OrdinalIgnoreCase))
                    return view;
                return null;
            }

            try
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(modelSpaceId, OpenMode.ForRead))
                {
                    ProfileView match = MatchingView(id);
                    if (match != null)
                        return match;
                }

                foreach (ObjectId blockId in blockTable)
                {
                    if (blockId == modelSpaceId)
                        continue;
                    BlockTableRecord block = null;
                    try
                    {
                        block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (ObjectId id in block)
                    {
                        ProfileView match = MatchingView(id);
                        if (match != null)
                            return match;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// True when the alignment has a profile with this name, ignoring case; read failures count
        /// as not existing.
        /// </summary>
        private static bool ProfileExists(Transaction tr, Alignment alignment, string profileName)
        {
            try
            {
                foreach (ObjectId profileId in alignment.GetProfileIds())
                {
                    var profile = tr.GetObject(profileId, OpenMode.ForRead) as Profile;
                    if (profile != null && string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Erases the first profile with this name, ignoring case, after upgrading it to write;
        /// later duplicates remain and failures are ignored.
        /// </summary>
        private static void EraseProfile(Transaction tr, Alignment alignment, string profileName)
        {
            try
            {
                foreach (ObjectId profileId in alignment.GetProfileIds())
                {
                    var profile = tr.GetObject(profileId, OpenMode.ForRead) as Profile;
                    if (profile != null && string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    {
                        profile.UpgradeOpen();
                        profile.Erase();
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Minimal JSON for early failures: the success flag, the created and errors lists (empty
        /// when null), and a message.
        /// </summary>
        private static string ResultJson(bool success, List<string> created, List<string> errors, string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success, created = created ?? new List<string>(), errors = errors ?? new List<string>(), message
            });
        }
    }
}
