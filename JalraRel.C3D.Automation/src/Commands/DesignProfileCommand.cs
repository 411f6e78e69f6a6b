/*
 * Builds a layout profile on a named alignment in a two-pass exchange with a server. Run checks
 * the names and offsets, finds the alignment, the surface and any existing profile, then uses
 * SampleEnvelope to sample the surface elevation plus an offset along the alignment, once for the
 * minimum offset and, when a maximum is active, once for the maximum. If the request carries no
 * usable serverPvis, Run stops there and returns both envelopes as JSON. On the second pass the
 * server PVIs are merged with the user control points and thinned, inserted into a new profile
 * from CreateLayoutProfile, and checked against the surface on a sampling grid. Database objects
 * are opened through the caller's transaction, and every outcome, including failures built by
 * Fail, comes back as a JSON string.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Civil.ApplicationServices;
using System.Collections.Generic;
namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Creates a layout profile along an alignment from server-computed PVIs and checks that it
    /// stays above a surface by at least a minimum offset and, when given, within a maximum offset.
    /// 
    /// The surface envelope is sampled near the alignment. Without server PVIs the command returns
    /// the envelope so the server can compute the design; with them, user control points are merged
    /// in, the profile is created and its clearance above the surface is verified.
    /// 
    /// Params:
    ///   alignmentNames, proposedProfileName, surfaceName, minOffsetM, maxOffsetM,
    ///   checkIntervalM, maxGradePercent, kCrest, kSag, minCurveLengthM, controlPoints,
    ///   overwrite, serverPvis.
    /// </summary>
    public static class DesignProfileCommand
    {
        /// <summary>
        /// Lower limit for the station span used as a grade denominator, so two PVIs at the same
        /// station give a large finite grade instead of a division by zero.
        /// </summary>
        private const double GradeEps = 1e-9;
        /// <summary>
        /// One-millimetre margin, used both to keep PVIs lying just outside the alignment range and
        /// to pull the first and last inserted PVIs just inside it.
        /// </summary>
        private const double StationInsertEpsilon = 0.001;

        /// <summary>
        /// Substrings that GetProfileStyleId looks for, ignoring case, in profile style names; the
        /// first style in the collection whose name contains any of them is chosen.
        /// </summary>
        private static readonly string[] LayoutStyleKeywords = new[] { "Design", "FG", "Finished", "Layout", "Proposed", "Standard" };

        /// <summary>
        /// Returns JSON in every case: a failure object from Fail, the awaiting_server_pvis
        /// envelope on the first pass, or the creation and clearance report on the second. All
        /// changes made here, including erasing an existing profile on overwrite, belong to the
        /// supplied transaction.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            // Collects non-fatal problems (skipped control points, profile view range errors,
            // rejected PVIs); they are returned with the result instead of stopping the command.
            var warnings = new List<string>();

            // Only the first alignment name is used; a null array or a null first entry yields an
            // empty name, which the check below rejects.
            string alignName = req.AlignmentNames?[0]?.Trim() ?? "";
            string profName  = (req.ProposedProfileName ?? "").Trim();
            string surfName  = (req.SurfaceName ?? "").Trim();

            if (string.IsNullOrEmpty(alignName)) return Fail("alignmentNames[0] is required.");
            if (string.IsNullOrEmpty(profName))  return Fail("proposedProfileName is required.");
            if (string.IsNullOrEmpty(surfName))  return Fail("surfaceName is required.");

            // Offsets and lengths are passed through DrawingUnitsHelper.Scale with the drawing's
            // unit type, while grade percentages and K values are used as given.
            var u = DrawingUnitsHelper.GetUnitType(db);
            double minOffsetM     = DrawingUnitsHelper.Scale(req.MinOffsetM ?? 0.30, u);
            // Without an explicit maximum, the band is the minimum plus a scaled 0.5; e.g. with a
            // scale factor of 1, the default minimum of 0.30 gives a maximum of 0.80.
            double? maxOffsetM    = req.MaxOffsetM.HasValue
                                        ? DrawingUnitsHelper.Scale(req.MaxOffsetM.Value, u)
                                        : minOffsetM + DrawingUnitsHelper.Scale(0.5, u);
            // An explicit maximum of zero or less turns off the upper clearance check and the
            // outer envelope, instead of failing the ordering test below.
            if (req.MaxOffsetM.HasValue && maxOffsetM <= 0) maxOffsetM = null;
            // Default to 5 m in drawing units; a supplied interval is held to at least 1 to prevent divide-by-zero.
            double checkIntervalM = req.CheckIntervalM.HasValue
                    ? Math.Max(DrawingUnitsHelper.Scale(req.CheckIntervalM.Value, u), 1.0)
                    : DrawingUnitsHelper.Scale(5.0, u);
            // Defaults are an 8 % maximum grade, a K of 30 on crests and a K of 45 on sags; the 30
            // minimum curve length is scaled like the offsets.
            double maxGradePct    = req.MaxGradePercent ?? 8.0;
            double kCrest         = req.KCrest          ?? 30.0;
            double kSag           = req.KSag            ?? 45.0;
            double minCurveLenM   = DrawingUnitsHelper.Scale(req.MinCurveLengthM ?? 30.0, u);

            // Runs only when a maximum is active; a band with no width, e.g. min 0.5 and max 0.5,
            // is rejected before any drawing object is touched.
            if (maxOffsetM.HasValue && maxOffsetM.Value <= minOffsetM)
                return Fail(string.Format(CultureInfo.InvariantCulture,
                    "maxOffsetM ({0}) must be greater than minOffsetM ({1}).", maxOffsetM.Value, minOffsetM));

            // The name lookups ignore case and return ObjectId.Null when nothing matches, which is
            // why each result is checked with IsValid.
            var alignId = FindAlignmentByName(tr, db, alignName);
            if (!alignId.IsValid) return Fail($"Alignment '{alignName}' not found.");
            var alignment = (Alignment)tr.GetObject(alignId, OpenMode.ForRead);

            // A profile with the same name on this alignment blocks creation unless overwrite is
            // set; with overwrite it is erased before the new profile is made under the same name.
            var existingProf = FindProfileByName(tr, alignment, profName);
            if (existingProf.IsValid)
            {
                if (!req.Overwrite)
                    return Fail($"Profile '{profName}' already exists on '{alignName}'. " +
                                $"Use edit_profile to modify in place, or pass overwrite:true only if the user asked to replace/recreate.");
                try
                {
                    var p = tr.GetObject(existingProf, OpenMode.ForWrite) as Profile;
                    // If the object is not a Profile, p is null, nothing is erased and creation
                    // goes ahead.
                    p?.Erase();
                }
                catch (Exception ex)
                {
                    return Fail($"Failed to overwrite existing profile '{profName}': {ex.Message}");
                }
            }

            var surfId = FindSurfaceByName(tr, db, surfName);
            if (!surfId.IsValid) return Fail($"Surface '{surfName}' not found.");
            // The surface lookup accepts any Civil surface, so the TIN cast is checked here;
            // FindElevationAtXY is later called on the TIN.
            var tin = tr.GetObject(surfId, OpenMode.ForRead) as TinSurface;
            if (tin == null) return Fail($"Surface '{surfName}' is not a TIN surface.");

            // Cache alignment range once — avoids calling StartingStation/EndingStation twice per point.
            double alignStart  = alignment.StartingStation;
            double alignEnd    = alignment.EndingStation;
            // Station length of the alignment; both the envelope sampling and the clearance grid
            // divide it into equal intervals.
            double totalLength = alignEnd - alignStart;

            // User-specified PVIs
            var userPvis = new List<(double sta, double elev)>();
            // Control points are read from JSON objects with station and elevation keys, and a
            // missing key gives NaN, so that point is skipped with a warning. Kept points are
            // rounded to 3 dp and sorted by station.
            if (req.ControlPoints != null)
            {
                foreach (var cp in req.ControlPoints)
                {
                    double sta  = cp["station"]?.Value<double>()   ?? double.NaN;
                    double elev = cp["elevation"]?.Value<double>() ?? double.NaN;
                    if (!double.IsNaN(sta) && !double.IsNaN(elev))
                        userPvis.Add((Math.Round(sta, 3), Math.Round(elev, 3)));
                    else
                        warnings.Add("Skipped control point with missing station or elevation.");
                }
                userPvis.Sort((a, b) => a.sta.CompareTo(b.sta));
            }

            // Hull sampling.
            int nSamples = Math.Max(200, (int)(totalLength / 5.0));
            // nSamples is at least 200, or one per 5 units of length on longer alignments; e.g. a
            // 2500-unit alignment gives 500 intervals and 501 candidate stations.
            var natPts = SampleEnvelope(alignment, tin, alignStart, alignEnd, nSamples, minOffsetM, warnings);
            // SampleEnvelope drops stations where the alignment point or the surface elevation
            // cannot be found, so fewer than two points means the surface hardly overlaps the
            // alignment.
            if (natPts.Count < 2) return Fail("Could not sample surface — check that the surface covers the alignment.");
            List<(double sta, double elev)> innerNatPts = null;
            // The envelope at the maximum offset is sampled only when an upper bound is active;
            // otherwise it stays null and is serialised as null.
            if (maxOffsetM.HasValue)
                innerNatPts = SampleEnvelope(alignment, tin, alignStart, alignEnd, nSamples, maxOffsetM.Value, warnings);

            // ---------------------------------------------------------------
            // The profile design itself runs on the server. This command only
            // samples the envelope and inserts the PVIs it gets back. When no
            // serverPvis are supplied it returns the envelope together with a
            // request telling the caller which geometry operation to run.
            // ---------------------------------------------------------------
            var serverPvis = ReadServerPvis(req);
            // First pass: with fewer than two usable server PVIs nothing is created. envelopeInner
            // carries the minimum-offset samples and envelopeOuter the maximum-offset samples, so
            // the server can compute the PVIs before the command runs again.
            if (serverPvis == null || serverPvis.Count < 2)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok                   = true,
                    area                 = "design_profile",
                    status               = "awaiting_server_pvis",
                    message              = "Profile design maths runs on the server. Call geometry op 'profile.design_from_envelope' with the envelope, then re-run with serverPvis.",
                    envelopeInner        = natPts.Select(p => new { sta = p.sta, elev = p.elev }).ToList(),
                    envelopeOuter        = innerNatPts?.Select(p => new { sta = p.sta, elev = p.elev }).ToList(),
                    checkIntervalM       = 0.5,
                    offsetM              = minOffsetM,
                    outerOffsetM         = maxOffsetM.HasValue ? (object)Math.Round(maxOffsetM.Value, 3) : null,
                    alignment            = alignName,
                    proposedProfileName  = profName,
                    surface              = surfName,
                });
            }

            // Merge user PVIs inside the alignment range into the server PVIs; one within 1 m replaces the existing PVI.
            var rawPvis = new List<(double sta, double elev)>(serverPvis);
            // Only user points strictly inside the alignment range are merged. A user point within
            // 1 unit of a server PVI replaces the first such PVI; e.g. user 100.4 replaces server
            // 100.0, while user 102.0 is added beside it.
            foreach (var up in userPvis)
            {
                if (up.sta > alignStart && up.sta < alignEnd)
                {
                    int closeIndex = rawPvis.FindIndex(p => Math.Abs(p.sta - up.sta) < 1.0);
                    if (closeIndex >= 0) rawPvis[closeIndex] = up; // User overrides server elevation
                    else rawPvis.Add(up);
                }
            }
            // Sorting again is needed because replaced or appended user points can be out of
            // order.
            rawPvis.Sort((a, b) => a.sta.CompareTo(b.sta));

            // Drop PVIs closer than 0.5 m to the previously kept one.
            var finalPvis = new List<(double sta, double elev)>();
            // Thinning compares each PVI with the last one kept, not the last one seen; e.g.
            // stations 10.0, 10.3 and 10.6 keep 10.0 and 10.6. On a near tie the earlier station
            // wins.
            foreach (var p in rawPvis)
            {
                if (finalPvis.Count == 0 || Math.Abs(p.sta - finalPvis[finalPvis.Count - 1].sta) >= 0.5)
                    finalPvis.Add(p);
            }
            rawPvis = finalPvis;
            int pviCount = rawPvis.Count;

            // Thinning can leave fewer than two PVIs, which is too few to define a profile.
            if (pviCount < 2)
                return Fail("Hull produced < 2 PVIs. Check surface coverage.");

            // These parallel arrays feed the curve-length loop and, by index, the fallback
            // insertion branch.
            var pviSta  = rawPvis.Select(p => p.sta).ToArray();
            var pviElev = rawPvis.Select(p => p.elev).ToArray();

            // K-based curve lengths for the interior PVIs; the first and last PVI keep a length of 0.
            var curveMap            = new double[pviCount];
            var unachievableMessages = new List<string>();
            // For each interior PVI, the incoming and outgoing grades are slopes over the
            // neighbouring spans, and the curve length is K times the grade change in percent,
            // with the minimum curve length as a floor. A rising change (gOut > gIn) is a sag and
            // uses kSag; otherwise kCrest is used. E.g. gIn 0.02 and gOut -0.01 give a 3 % crest,
            // and 30 × 3 = 90.
            for (int j = 1; j < pviCount - 1; j++)
            {
                double gIn  = (pviElev[j]   - pviElev[j  - 1]) / Math.Max(pviSta[j]   - pviSta[j  - 1], GradeEps);
                double gOut = (pviElev[j+1] - pviElev[j  ])     / Math.Max(pviSta[j+1] - pviSta[j  ], GradeEps);
                double deltaPct   = Math.Abs(gOut - gIn) * 100.0;
                double kRequired  = gOut > gIn ? kSag : kCrest;
                
                curveMap[j] = Math.Round(Math.Max(kRequired * deltaPct, minCurveLenM), 3);

                // Constrain curve length by station spacing of neighboring PVIs to avoid C3D overlap errors (90% margin)
                double spanPrev = pviSta[j] - pviSta[j - 1];
                double spanNext = pviSta[j + 1] - pviSta[j];
                double maxL = Math.Min(spanPrev, spanNext) * 0.9;
                curveMap[j] = Math.Min(curveMap[j], maxL);
                if (curveMap[j] < 1.0)
                {
                    curveMap[j] = 0.0; // If too small, insert as a straight PVI
                }

                // Record a warning when the incoming grade exceeds the maximum grade.
                double desiredPct = gIn * 100.0;
                if (Math.Abs(desiredPct) > maxGradePct + 0.01)
                {
                    unachievableMessages.Add(string.Format(CultureInfo.InvariantCulture,
                        "PVI#{0} sta={1:F1}: incoming grade {2:F2}% exceeds max {3}%", j, pviSta[j], desiredPct, maxGradePct));
                }
            }

            // Fit the profile view elevation range to the new PVIs.
            try
            {
                // The view-range fitter gets the merged PVIs keyed by alignment name. Any
                // exception it throws becomes a warning, so profile creation still goes ahead.
                var editMap = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(double, double)>>
                {
                    [alignName] = rawPvis.Select(p => (p.sta, p.elev)).ToList(),
                };
                FixProfileViewElevationRangeCommand.Run(tr, db, new[] { alignName }, editMap);
            }
            catch (Exception ex) { warnings.Add($"Profile view range: {ex.Message}"); }

            // Create profile as Layout (Editable)
            var layerId = GetLayerZero(tr, db);
            // On failure, CreateLayoutProfile returns ObjectId.Null and sets createErr to the
            // exception message or a missing-style note.
            var newProfId = CreateLayoutProfile(tr, db, alignId, profName, layerId, out string createErr);
            if (!newProfId.IsValid)
                return Fail($"Failed to create profile: {createErr ?? "unknown"}");

            var newProf = (Profile)tr.GetObject(newProfId, OpenMode.ForWrite);
            int pviFailures = 0;

            // PVIs up to one millimetre outside the alignment range are kept and rounded to 3 dp;
            // any PVI further outside is dropped here.
            var safePvis = rawPvis
                .Where(p =>
                    p.sta >= alignStart - StationInsertEpsilon &&
                    p.sta <= alignEnd + StationInsertEpsilon)
                .Select(p =>
                    (
                        sta: RoundToMm(p.sta),
                        elev: RoundToMm(p.elev)
                    ))
                .ToList();
 

 

            // When at least two PVIs remain, the first and last are moved onto stations just
            // inside the alignment ends and each PVI is added as a plain point without a vertical
            // curve. The else branch, which uses the unfiltered arrays and curveMap, runs only
            // when filtering leaves fewer than two.
            if (safePvis.Count >= 2)
            {
                    // E.g. an alignment from 0 to 500 gives a first station of 0.001 and a last
                    // station of 499.999, so no PVI is inserted exactly on an alignment end.
                    safePvis[0] = (
    SafeStartStationForInsert(alignStart, alignEnd),
    safePvis[0].elev
);

safePvis[safePvis.Count - 1] = (
    SafeEndStationForInsert(alignStart, alignEnd),
    safePvis[safePvis.Count - 1].elev
);

                for (int j = 0; j < safePvis.Count; j++)
                {
                   // The end stations are worked out again here and match the values stored above;
                   // interior stations are rounded to millimetres again.
                   double exactSta =
    j == 0
        ? SafeStartStationForInsert(alignStart, alignEnd)
        : j == safePvis.Count - 1
            ? SafeEndStationForInsert(alignStart, alignEnd)
            : RoundToMm(safePvis[j].sta);

                    double exactElev = RoundToMm(safePvis[j].elev);
 

                    // A rejected PVI is logged with its index and station and counted as a
                    // failure, and insertion goes on with the next one.
                    try
                    {
                        newProf.PVIs.AddPVI(exactSta, exactElev);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture, "PVI#{0} sta={1:F3}: {2}", j, exactSta, ex.Message));
                        pviFailures++;
                    }
                }
            }
            else
            {
                // In this branch the first and last PVIs are always added without a curve.
                // Interior PVIs get a symmetric parabola only when their capped curve length is at
                // least 1.
                for (int j = 0; j < pviCount; j++)
                {
                    bool isLocked = j == 0 || j == pviCount - 1;
                    try
                    {
                        if (!isLocked && curveMap[j] >= 1.0)
                            newProf.PVIs.AddPVISymParabola(pviSta[j], pviElev[j], curveMap[j]);
                        else
                            newProf.PVIs.AddPVI(pviSta[j], pviElev[j]);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture, "PVI#{0} sta={1:F3}: {2}", j, pviSta[j], ex.Message));
                        pviFailures++;
                    }
                }
            }

            // Check clearance on the checkIntervalM grid, with at least 200 samples.
            int proxySamples = Math.Max(200, (int)(totalLength / checkIntervalM));
            // The check grid has max(200, length / checkIntervalM) intervals; e.g. 2500 units at
            // an interval of 5 gives 500 intervals and 501 stations, both ends included.
            var clearanceViolations = new List<object>();
            // Starting at MaxValue and MinValue lets the first successful sample set both
            // extremes; sampleCount guards the average and the n/a outputs below.
            double minClearance = double.MaxValue;
            double maxClearance = double.MinValue;
            double sumClearance = 0;
            int sampleCount     = 0;

            for (int i = 0; i <= proxySamples; i++)
            {
                double sta = alignStart + totalLength * i / proxySamples;
                // Each sample compares the new profile with the surface under the alignment
                // centreline (offset 0). A sample whose profile or surface elevation cannot be
                // read is skipped and not counted.
                try
                {
                    double profElev = newProf.ElevationAt(sta);
                    double px = 0, py = 0;
                    alignment.PointLocation(sta, 0.0, ref px, ref py);
                    double surfElev = tin.FindElevationAtXY(px, py);
                    double clearance = profElev - surfElev;

                    minClearance = Math.Min(minClearance, clearance);
                    maxClearance = Math.Max(maxClearance, clearance);
                    sumClearance += clearance;
                    sampleCount++;

                    // Both limits allow 0.05 of tolerance; e.g. with a minimum of 0.30, a
                    // clearance of 0.26 passes and 0.24 is reported. The deficit is measured from
                    // the limit itself, so 0.24 shows a deficit of 0.06.
                    bool outOfMin = clearance < (minOffsetM - 0.05);
                    bool outOfMax = maxOffsetM.HasValue && clearance > (maxOffsetM.Value + 0.05);
                    if (outOfMin || outOfMax)
                    {
                        clearanceViolations.Add(new
                        {
                            station    = Math.Round(sta, 3),
                            profElev   = Math.Round(profElev, 3),
                            surfElev   = Math.Round(surfElev, 3),
                            clearance  = Math.Round(clearance, 3),
                            issue      = outOfMin ? "below_min" : "above_max",
                            deficit    = outOfMin ? Math.Round(minOffsetM - clearance, 3)
                                                  : Math.Round(clearance - maxOffsetM.Value, 3)
                        });
                    }
                }
                catch { }
            }

            // With no samples the average stays 0, but the report then shows n/a in its place.
            double avgClearance = sampleCount > 0 ? sumClearance / sampleCount : 0;

            // ok is true only when every PVI insertion succeeded and no clearance sample fell
            // outside the tolerance band; grade warnings and general warnings do not affect it.
            return JsonConvert.SerializeObject(new
            {
                ok                    = pviFailures == 0 && clearanceViolations.Count == 0,
                alignment             = alignName,
                profileName           = profName,
                controlPvis           = pviCount,
                minOffsetM            = minOffsetM,
                maxOffsetM            = maxOffsetM.HasValue ? (object)Math.Round(maxOffsetM.Value, 3) : null,
                kCrestApplied         = kCrest,
                kSagApplied           = kSag,
                clearanceCheck        = new
                {
                    sampledPoints     = sampleCount,
                    minClearanceM     = sampleCount > 0 ? (object)Math.Round(minClearance, 3) : "n/a",
                    maxClearanceM     = sampleCount > 0 ? (object)Math.Round(maxClearance, 3) : "n/a",
                    avgClearanceM     = sampleCount > 0 ? (object)Math.Round(avgClearance, 3) : "n/a",
                    violations        = clearanceViolations.Count
                },
                gradeWarnings         = unachievableMessages.Count > 0 ? unachievableMessages.ToArray() : Array.Empty<string>(),
                clearanceViolations   = clearanceViolations.Count > 0   ? clearanceViolations.ToArray()   : Array.Empty<object>(),
                warnings              = warnings.Count > 0 ? warnings.ToArray() : Array.Empty<string>()
            });
        }

        // Reads the server-supplied PVIs (sta/elev or station/elevation) from the request data;
        // returns null when fewer than two usable PVIs are present.
        private static List<(double sta, double elev)> ReadServerPvis(PipeRequest req)
        {
            var arr = req.Data?["serverPvis"] as JArray;
            if (arr == null || arr.Count < 2) return null;
            var list = new List<(double, double)>();
            // Each entry tries sta before station and elev before elevation; entries missing both
            // forms are skipped and values are rounded to 3 dp. The given order is kept, and Run
            // sorts after merging.
            foreach (var t in arr)
            {
                double sta  = t["sta"]?.Value<double>()  ?? t["station"]?.Value<double>()  ?? double.NaN;
                double elev = t["elev"]?.Value<double>() ?? t["elevation"]?.Value<double>() ?? double.NaN;
                if (!double.IsNaN(sta) && !double.IsNaN(elev))
                    list.Add((Math.Round(sta, 3), Math.Round(elev, 3)));
            }
            return list.Count >= 2 ? list : null;
        }

        /// <summary>
        /// Samples n + 1 evenly spaced stations from start to end, both ends included, taking the
        /// surface elevation at the alignment centreline plus offset. Stations where locating the
        /// point or reading the surface throws are skipped, so the list can hold fewer than n + 1
        /// points with uneven gaps.
        /// </summary>
        private static List<(double sta, double elev)> SampleEnvelope(
            Alignment alignment, TinSurface tin, double start, double end, int n, double offset, List<string> errors)
        {
            var pts = new List<(double, double)>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double sta = start + (end - start) * i / n;
                double x = 0, y = 0;
                try { alignment.PointLocation(sta, 0.0, ref x, ref y); }
                catch { continue; }
                double use;
                try { use = tin.FindElevationAtXY(x, y); }
                catch { continue; }
                pts.Add((Math.Round(sta, 3), Math.Round(use + offset, 3)));
            }
            return pts;
        }

        // ── RoundToMm ────────────────────────────────────────────────────────

        // Rounds to whole millimetres to keep station arithmetic free of floating-point noise.
        private static double RoundToMm(double value)
            => Math.Round(value, 3);

        /// <summary>
        /// Rounds the start up and the end down to whole millimetres, then returns the start plus
        /// one millimetre, capped at one millimetre before the rounded end. If rounding leaves no
        /// range, e.g. start 10.0004 and end 10.0006 become 10.001 and 10.000, the start rounded to
        /// millimetres (10.0) is returned instead.
        /// </summary>
        private static double SafeStartStationForInsert(
        double startSta,
        double endSta)
    {
        // Move just inside the alignment range, at 3 dp.
        double roundedStart = Math.Ceiling(startSta * 1000.0) / 1000.0;
        double roundedEnd   = Math.Floor(endSta * 1000.0) / 1000.0;

        if (roundedStart >= roundedEnd)
        {
            return RoundToMm(startSta);
        }

        return Math.Min(
            roundedEnd - StationInsertEpsilon,
            roundedStart + StationInsertEpsilon);
    }

    /// <summary>
    /// Mirror of SafeStartStationForInsert: returns the rounded-down end minus one millimetre, but
    /// never less than the rounded-up start plus one millimetre. E.g. start 0 and end 0.0015 give
    /// 0.001, because 0.001 − 0.001 = 0 would fall below 0 + 0.001.
    /// </summary>
    private static double SafeEndStationForInsert(
        double startSta,
        double endSta)
    {
        double roundedStart = Math.Ceiling(startSta * 1000.0) / 1000.0;
        double roundedEnd   = Math.Floor(endSta * 1000.0) / 1000.0;

        if (roundedEnd <= roundedStart)
        {
            return RoundToMm(endSta);
        }

        return Math.Max(
            roundedStart + StationInsertEpsilon,
            roundedEnd - StationInsertEpsilon);
    }

        // ── PVI reflection helpers ───────────────────────────────────────────
        // Walk the CLR type hierarchy to find the PVI properties by name.
        private static void SetPviElevation(object pvi, double elev)
        {
            // Searches the runtime type and then each base type for a writable public Elevation
            // property; the first one found is set and the method returns.
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public
              | System.Reflection.BindingFlags.Instance
              | System.Reflection.BindingFlags.FlattenHierarchy;

            for (var type = pvi.GetType(); type != null; type = type.BaseType)
            {
                var prop = type.GetProperty("Elevation", flags);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(pvi, elev);
                    return;
                }
            }

            // With no writable property, a public SetElevation(double) method on the runtime type
            // is tried; if the method is absent nothing happens, and any exception from the call
            // is swallowed.
            try
            {
                var method = pvi.GetType().GetMethod(
                    "SetElevation",
                    System.Reflection.BindingFlags.Public
                  | System.Reflection.BindingFlags.Instance,
                    null,
                    new[] { typeof(double) },
                    null);
                method?.Invoke(pvi, new object[] { elev });
            }
            catch { }
        }

        /// <summary>
        /// Walks up from the runtime type and returns the first Station property, or else
        /// RawStation, that converts to a double with invariant culture. NaN means no station could
        /// be read.
        /// </summary>
        private static double GetPviStation(object pvi)
        {
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Public
              | System.Reflection.BindingFlags.Instance
              | System.Reflection.BindingFlags.FlattenHierarchy;

            for (var type = pvi.GetType(); type != null; type = type.BaseType)
            {
                var prop = type.GetProperty("Station", flags)
                        ?? type.GetProperty("RawStation", flags);
                if (prop != null)
                {
                    try { return Convert.ToDouble(prop.GetValue(pvi), System.Globalization.CultureInfo.InvariantCulture); }
                    catch { /* continue to next type */ }
                }
            }
            return double.NaN;
        }

        // ── Lookup helpers ────────────────────────────────────────────────────

        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            // Scans every entity in every block table record and returns the first alignment whose
            // name matches, ignoring case; objects that throw when opened are skipped.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) continue;
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        var al = tr.GetObject(entId, OpenMode.ForRead) as Alignment;
                        if (al != null && string.Equals(al.Name, name, StringComparison.OrdinalIgnoreCase))
                            return entId;
                    }
                    catch { }
                }
            }
            return ObjectId.Null;
        }

        private static ObjectId FindProfileByName(Transaction tr, Alignment al, string name)
        {
            // Only profiles on this alignment are searched, so the same name on another alignment
            // does not count as existing.
            foreach (ObjectId pid in al.GetProfileIds())
            {
                try
                {
                    var p = tr.GetObject(pid, OpenMode.ForRead) as Profile;
                    if (p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                        return pid;
                }
                catch { }
            }
            return ObjectId.Null;
        }

        private static ObjectId FindSurfaceByName(Transaction tr, Database db, string name)
        {
            // Same full block scan as FindAlignmentByName, but it matches any Civil surface type;
            // Run checks afterwards that the match is a TIN.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) continue;
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        var s = tr.GetObject(entId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (s != null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                            return entId;
                    }
                    catch { }
                }
            }
            return ObjectId.Null;
        }

        private static ObjectId CreateLayoutProfile(
            Transaction tr, Database db,
            ObjectId alignId, string name, ObjectId layerId, out string err)
        {
            // A missing style is the only failure reported without an exception; any exception
            // raised during creation ends up in err.
            err = null;
            try
            {
                var styleId = GetProfileStyleId(tr, db);
                var labelSetId = CreateProposedProfileCommand.GetOrCreateFirstProfileLabelSetId(tr, db);

                if (!styleId.IsValid)
                {
                    err = "No profile style found.";
                    return ObjectId.Null;
                }

                if (labelSetId.IsValid)
                {
                    try
                    {
                        // If creation with the label set throws, it is tried once more with no
                        // label set; a second failure reaches the outer catch and becomes err.
                        return Profile.CreateByLayout(name, alignId, layerId, styleId, labelSetId);
                    }
                    catch
                    {
                        return Profile.CreateByLayout(name, alignId, layerId, styleId, ObjectId.Null);
                    }
                }

                return Profile.CreateByLayout(name, alignId, layerId, styleId, ObjectId.Null);
            }
            catch (Exception ex) { err = ex.Message; return ObjectId.Null; }
        }
        // Prefer a profile style whose name suggests design use; otherwise take the first available style.
        private static ObjectId GetProfileStyleId(Transaction tr, Database db)
        {
            try
            {
                // Styles are opened generically and their Name is read by reflection; a style that
                // throws while being opened or read is skipped.
                var cd = CivilDocument.GetCivilDocument(db);
                if (cd?.Styles?.ProfileStyles != null)
                {
                    foreach (ObjectId sid in cd.Styles.ProfileStyles)
                    {
                        try
                        {
                            var s = tr.GetObject(sid, OpenMode.ForRead);
                            var nameProp = s?.GetType().GetProperty("Name",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            string n = nameProp?.GetValue(s) as string;
                            if (!string.IsNullOrEmpty(n) && LayoutStyleKeywords.Any(k =>
                                    n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                return sid;
                        }
                        catch { }
                    }
                    // Fallback: returns the first style id in the collection, whatever its name;
                    // an empty collection leads to ObjectId.Null.
                    foreach (ObjectId sid in cd.Styles.ProfileStyles) return sid;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId GetLayerZero(Transaction tr, Database db)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has("0")) return lt["0"];
                foreach (ObjectId id in lt) return id;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Builds the error shape used throughout Run: ok false and an errors array holding the
        /// single message.
        /// </summary>
        private static string Fail(string msg) =>
            JsonConvert.SerializeObject(new { ok = false, errors = new[] { msg } });
    }
}
