/*
 * Builds a proposed Civil 3D profile along a named alignment by offsetting a TIN surface, working
 * as a two-call exchange. The first call validates the request, converts lengths to drawing units
 * and samples the surface at the minimum and maximum offsets. If the request has no serverPvis, it
 * returns those envelopes as JSON with status awaiting_server_pvis. A second call that includes
 * serverPvis merges control points, thins close PVIs, sizes vertical curves from K values, creates
 * the profile by layout and adds the PVIs. It then re-samples profile against surface to report
 * offset statistics and violations; normal results and validation errors are returned as JSON
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlignmentExport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProfileTools
{
    /// <summary>
    /// Create a proposed profile by sampling an existing TIN surface at regular intervals.
    /// </summary>
    public static class ProfileDesigner
    {
        /// <summary>
        /// Floor for the station gap when computing grades, so two PVIs at the same station cannot
        /// divide by zero.
        /// </summary>
        private const double MinStationDelta = 1e-09;
        /// <summary>
        /// One thousandth of a station, matching the 3-decimal rounding applied to every station
        /// and elevation in this class.
        /// </summary>
        private const double StationTolerance = 0.001;

        /// <summary>
        /// Writes to the drawing through trans by erasing a replaced profile and creating the new
        /// one, so those changes take effect only when the caller's transaction commits.
        /// </summary>
        public static string CreateProfileDesign(Transaction trans, Database db, PipeRequest request)
        {
            List<string> warnings = new List<string>();
            // Only the first alignment name is used; a null list, null entry or blank name becomes
            // "" and is rejected just below.
            string alignmentName = request.AlignmentNames?.FirstOrDefault()?.Trim() ?? "";
            string profileName = (request.ProposedProfileName ?? "").Trim();
            string surfaceName = (request.SurfaceName ?? "").Trim();

            if (string.IsNullOrEmpty(alignmentName))
                return CreateProfileErrorResponse("alignmentNames[0] is required.");
            if (string.IsNullOrEmpty(profileName))
                return CreateProfileErrorResponse("proposedProfileName is required.");
            if (string.IsNullOrEmpty(surfaceName))
                return CreateProfileErrorResponse("surfaceName is required.");

            // Every length input below goes through MetersToDrawingUnits with the drawing's detected unit, so
            // the defaults (0.3, 0.5, 5.0, 30.0) are converted the same way as caller values.
            UnitDetector.LengthUnit unit = UnitDetector.GetLengthUnit(db);
            // Default minimum clearance above the surface is 0.3 m, converted to drawing units.
            double minOffset = UnitDetector.MetersToDrawingUnits(request.MinOffsetM ?? 0.3, unit);

            // A null maxOffset means there is no upper bound: no max envelope is sampled and no
            // above_max violations are reported.
            double? maxOffset;
            if (request.MaxOffsetM.HasValue)
            {
                maxOffset = UnitDetector.MetersToDrawingUnits(request.MaxOffsetM.Value, unit);
                // An explicit zero or negative maximum switches the upper bound off instead of
                // failing validation.
                if (maxOffset.Value <= 0.0)
                    maxOffset = null;
            }
            else
            {
                // Without a caller value the band is 0.5 m wide, e.g. in a metre drawing min 0.3
                // gives max 0.8.
                maxOffset = minOffset + UnitDetector.MetersToDrawingUnits(0.5, unit);
            }

            // A caller interval is clamped to at least one drawing unit; the 5 m default is not
            // clamped. It only sets the verification sample count further down.
            double checkInterval = request.CheckIntervalM.HasValue
                ? Math.Max(UnitDetector.MetersToDrawingUnits(request.CheckIntervalM.Value, unit), 1.0)
                : UnitDetector.MetersToDrawingUnits(5.0, unit);
            // Grade is in percent and the K values are unitless multipliers, so none of these
            // three is unit-converted.
            double maxGrade = request.MaxGradePercent ?? 8.0;
            double kCrest = request.KCrest ?? 30.0;
            double kSag = request.KSag ?? 45.0;
            double minCurveLength = UnitDetector.MetersToDrawingUnits(request.MinCurveLengthM ?? 30.0, unit);

            // Compared after conversion, so the numbers in this message are in drawing units.
            if (maxOffset.HasValue && maxOffset.Value <= minOffset)
            {
                return CreateProfileErrorResponse(string.Format(CultureInfo.InvariantCulture,
                    "maxOffsetM ({0}) must be greater than minOffsetM ({1}).", maxOffset.Value, minOffset));
            }

            // Case-insensitive search across every block table record; see FindAlignmentByName.
            ObjectId alignmentId = FindAlignmentByName(trans, db, alignmentName);
            if (!alignmentId.IsValid)
                return CreateProfileErrorResponse("Alignment '" + alignmentName + "' not found.");

            Alignment alignment = (Alignment)trans.GetObject(alignmentId, OpenMode.ForRead);

            ObjectId existingProfileId = FindProfileByName(trans, alignment, profileName);
            // With overwrite the old profile is erased now, before the surface is checked, so a
            // later error return still leaves the erase pending in the transaction.
            if (existingProfileId.IsValid)
            {
                if (!request.Overwrite)
                {
                    return CreateProfileErrorResponse("Profile '" + profileName + "' already exists on '" + alignmentName +
                        "'. Use edit_profile to modify in place, or pass overwrite:true only if the user asked to replace/recreate.");
                }

                try
                {
                    (trans.GetObject(existingProfileId, OpenMode.ForWrite) as Profile)?.Erase();
                }
                catch (Exception ex)
                {
                    return CreateProfileErrorResponse("Failed to overwrite existing profile '" + profileName + "': " + ex.Message);
                }
            }

            ObjectId surfaceId = FindSurfaceByName(trans, db, surfaceName);
            if (!surfaceId.IsValid)
                return CreateProfileErrorResponse("Surface '" + surfaceName + "' not found.");

            // FindSurfaceByName matches any Civil surface type; this cast is what rejects non-TIN
            // surfaces.
            TinSurface surface = trans.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
            if (surface == null)
                return CreateProfileErrorResponse("Surface '" + surfaceName + "' is not a TIN surface.");

            double startStation = alignment.StartingStation;
            double endStation = alignment.EndingStation;
            double length = endStation - startStation;

            // Caller control points are optional fixed PVIs that override server PVIs near the
            // same station.
            List<(double Station, double Elevation)> controlPoints = new List<(double Station, double Elevation)>();
            if (request.ControlPoints != null)
            {
                foreach (JObject point in request.ControlPoints)
                {
                    JToken stationToken = point["station"];
                    // A missing station or elevation key becomes NaN, and that point is skipped
                    // with a warning rather than failing the request.
                    double station = stationToken == null ? double.NaN : stationToken.Value<double>();
                    JToken elevationToken = point["elevation"];
                    double elevation = elevationToken == null ? double.NaN : elevationToken.Value<double>();

                    if (!double.IsNaN(station) && !double.IsNaN(elevation))
                        controlPoints.Add((Math.Round(station, 3), Math.Round(elevation, 3)));
                    else
                        warnings.Add("Skipped control point with missing station or elevation.");
                }

                // Sorted by station so later merging processes control points in order along the
                // alignment.
                controlPoints.Sort((a, b) => a.Station.CompareTo(b.Station));
            }

            // At least 200 intervals, otherwise one per 5 drawing units; e.g. length 2000 gives
            // 400 intervals (401 stations), length 500 gives 200.
            int sampleCount = Math.Max(200, (int)(length / 5.0));
            List<(double Station, double Elevation)> minEnvelope =
                SampleSurfaceEnvelope(alignment, surface, startStation, endStation, sampleCount, minOffset, warnings);
            // Samples off the surface are dropped silently, so fewer than two points means the
            // surface barely overlaps the alignment.
            if (minEnvelope.Count < 2)
                return CreateProfileErrorResponse("Could not sample surface — check that the surface covers the alignment.");

            List<(double Station, double Elevation)> maxEnvelope = null;
            if (maxOffset.HasValue)
                maxEnvelope = SampleSurfaceEnvelope(alignment, surface, startStation, endStation, sampleCount, maxOffset.Value, warnings);

            // Null means the request carries no usable server PVIs yet, which selects the
            // first-call response below.
            List<(double Station, double Elevation)> serverPvis = ParseServerPvis(request);
            if (serverPvis == null || serverPvis.Count < 2)
            {
                // First-call response: the envelopes and offsets are handed back so server-side
                // geometry can compute PVIs; minPviSpacingM matches the 0.5 spacing enforced when
                // the PVIs come back.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    command = "design_profile",
                    status = "awaiting_server_pvis",
                    message = "Profile design maths runs on the server. Call geometry op 'profile.design_from_envelope' with the envelope, then re-run with serverPvis.",
                    minEnvelope = minEnvelope.Select(p => new { station = p.Station, elevation = p.Elevation }).ToList(),
                    maxEnvelope = maxEnvelope?.Select(p => new { station = p.Station, elevation = p.Elevation }).ToList(),
                    minPviSpacingM = 0.5,
                    minOffsetM = minOffset,
                    maxOffsetM = maxOffset.HasValue ? (object)Math.Round(maxOffset.Value, 3) : null,
                    alignmentName,
                    profileName,
                    surfaceName
                });
            }

            // Control points strictly inside the alignment replace the first server PVI within 1
            // unit or are appended; e.g. a server PVI at 100.4 and a control point at 100.0 leave
            // a single PVI at 100.0.
            List<(double Station, double Elevation)> pvis = new List<(double Station, double Elevation)>(serverPvis);
            foreach ((double Station, double Elevation) controlPoint in controlPoints)
            {
                // Control points at or beyond either end station are ignored, so the ends always
                // come from the server PVIs.
                if (controlPoint.Station <= startStation || controlPoint.Station >= endStation)
                    continue;

                int index = pvis.FindIndex(p => Math.Abs(p.Station - controlPoint.Station) < 1.0);
                if (index >= 0)
                    pvis[index] = controlPoint;
                else
                    pvis.Add(controlPoint);
            }

            // Re-sort because appended control points are at the end of the list.
            pvis.Sort((a, b) => a.Station.CompareTo(b.Station));

            // Thinning keeps a PVI only if it is at least 0.5 from the last kept one; e.g. 10.0,
            // 10.3, 10.6 keep 10.0 and 10.6.
            List<(double Station, double Elevation)> spacedPvis = new List<(double Station, double Elevation)>();
            foreach ((double Station, double Elevation) pvi in pvis)
            {
                if (spacedPvis.Count == 0 || Math.Abs(pvi.Station - spacedPvis[spacedPvis.Count - 1].Station) >= 0.5)
                    spacedPvis.Add(pvi);
            }
            pvis = spacedPvis;

            int pviCount = pvis.Count;
            if (pviCount < 2)
                return CreateProfileErrorResponse("Hull produced < 2 PVIs. Check surface coverage.");

            // Parallel arrays in sorted order; curveLengths stays 0 at the first and last index
            // because the loop below only visits interior PVIs.
            double[] stations = pvis.Select(p => p.Station).ToArray();
            double[] elevations = pvis.Select(p => p.Elevation).ToArray();
            double[] curveLengths = new double[pviCount];
            List<string> gradeWarnings = new List<string>();

            // For each interior PVI, grades are fractions, gradeDifference is their algebraic
            // difference in percent, and length = K × difference, floored at minCurveLength.
            // Example: −2% in and +3% out is a sag with difference 5, so 45 × 5 = 225; with
            // tangents 200 and 300 the cap is 0.9 × 200 = 180.
            for (int k = 1; k < pviCount - 1; k++)
            {
                double gradeIn = (elevations[k] - elevations[k - 1]) / Math.Max(stations[k] - stations[k - 1], MinStationDelta);
                double gradeOut = (elevations[k + 1] - elevations[k]) / Math.Max(stations[k + 1] - stations[k], MinStationDelta);
                double gradeDifference = Math.Abs(gradeOut - gradeIn) * 100.0;
                // A rising change in grade (concave up) is a sag and uses kSag; a falling or equal
                // change uses kCrest.
                double kValue = gradeOut > gradeIn ? kSag : kCrest;
                curveLengths[k] = Math.Round(Math.Max(kValue * gradeDifference, minCurveLength), 3);

                double backTangent = stations[k] - stations[k - 1];
                double aheadTangent = stations[k + 1] - stations[k];
                // Capping at 90% of the shorter adjacent tangent keeps neighbouring curves from
                // overlapping.
                double maxCurveLength = Math.Min(backTangent, aheadTangent) * 0.9;
                curveLengths[k] = Math.Min(curveLengths[k], maxCurveLength);
                // Curves under one unit become plain PVIs, matching the >= 1.0 tests used when
                // adding PVIs.
                if (curveLengths[k] < 1.0)
                    curveLengths[k] = 0.0;

                // Only the grade arriving at each interior PVI is tested, and k in the message is
                // the index in the thinned list.
                double gradeInPercent = gradeIn * 100.0;
                if (Math.Abs(gradeInPercent) > maxGrade + 0.01)
                {
                    gradeWarnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "PVI#{0} sta={1:F1}: incoming grade {2:F2}% exceeds max {3}%", k, stations[k], gradeInPercent, maxGrade));
                }
            }

            try
            {
                // Profile views for this alignment are fitted to the PVI elevations; a failure
                // here is only a warning.
                Dictionary<string, List<(double Station, double Elevation)>> ranges = new Dictionary<string, List<(double Station, double Elevation)>>();
                ranges[alignmentName] = pvis.Select(p => (p.Station, p.Elevation)).ToList();
                ProfileViewElevations.ApplyElevationRanges(trans, db, new string[] { alignmentName }, ranges);
            }
            catch (Exception ex)
            {
                warnings.Add("Profile view range: " + ex.Message);
            }

            // Layer "0" if it exists, else the first layer, else ObjectId.Null.
            ObjectId layerId = FindDefaultLayerId(trans, db);
            // Creates a new empty layout profile; errorMessage explains a null result.
            ObjectId profileId = FindProfileIdByLayout(trans, db, alignmentId, profileName, layerId, out string errorMessage);
            if (!profileId.IsValid)
                return CreateProfileErrorResponse("Failed to create profile: " + (errorMessage ?? "unknown"));

            Profile profile = (Profile)trans.GetObject(profileId, OpenMode.ForWrite);
            int failedPvis = 0;

            // Keeps PVIs inside the alignment's station range (± tolerance), rounded to 3
            // decimals.
            List<(double Station, double Elevation)> designPvis = pvis
                .Where(p => p.Station >= startStation - StationTolerance && p.Station <= endStation + StationTolerance)
                .Select(p => (R(p.Station), R(p.Elevation)))
                .ToList();

            // When two or more PVIs fall in range, interior PVIs take the curve length computed
            // above for their station, and the two ends are added as plain PVIs.
            if (designPvis.Count >= 2)
            {
                // The end PVIs are moved to stations just inside the alignment range; see
                // SafeDesignStation and SafeFinalDesignStation.
                designPvis[0] = (SafeDesignStation(startStation, endStation), designPvis[0].Elevation);
                designPvis[designPvis.Count - 1] = (SafeFinalDesignStation(startStation, endStation), designPvis[designPvis.Count - 1].Elevation);

                for (int k = 0; k < designPvis.Count; k++)
                {
                    // Yields the same end stations as set above, so the ends are computed
                    // identically whether read from the list or recomputed.
                    double station = k == 0
                        ? SafeDesignStation(startStation, endStation)
                        : k == designPvis.Count - 1
                            ? SafeFinalDesignStation(startStation, endStation)
                            : R(designPvis[k].Station);
                    double elevation = R(designPvis[k].Elevation);
                    double designStation = designPvis[k].Station;
                    // Curve lengths are looked up by matching station back to the thinned arrays,
                    // because filtering may have shifted indexes.
                    int sourceIndex = Array.FindIndex(stations, s => Math.Abs(s - designStation) < StationTolerance);
                    // Only PVIs that are interior in both lists get a curve; the ends are always
                    // plain.
                    double curveLength = k > 0 && k < designPvis.Count - 1 && sourceIndex > 0 && sourceIndex < pviCount - 1
                        ? curveLengths[sourceIndex]
                        : 0.0;

                    // A failed PVI is counted and reported, and the remaining PVIs are still
                    // added.
                    try
                    {
                        if (curveLength >= 1.0)
                            profile.PVIs.AddPVISymParabola(station, elevation, curveLength);
                        else
                            profile.PVIs.AddPVI(station, elevation);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture, "PVI#{0} sta={1:F3}: {2}", k, station, ex.Message));
                        failedPvis++;
                    }
                }
            }
            else
            {
                // With fewer than two PVIs in range, every thinned PVI is added unfiltered, using
                // the curve lengths by index.
                for (int k = 0; k < pviCount; k++)
                {
                    bool isEndpoint = k == 0 || k == pviCount - 1;
                    try
                    {
                        if (!isEndpoint && curveLengths[k] >= 1.0)
                            profile.PVIs.AddPVISymParabola(stations[k], elevations[k], curveLengths[k]);
                        else
                            profile.PVIs.AddPVI(stations[k], elevations[k]);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(string.Format(CultureInfo.InvariantCulture, "PVI#{0} sta={1:F3}: {2}", k, stations[k], ex.Message));
                        failedPvis++;
                    }
                }
            }

            // At least 200 intervals, else length / checkInterval; e.g. 2000 / 5 gives 400
            // intervals and 401 checks, both ends included.
            int checkCount = Math.Max(200, (int)(length / checkInterval));
            List<object> violations = new List<object>();
            double minFoundOffset = double.MaxValue;
            double maxFoundOffset = double.MinValue;
            double offsetSum = 0.0;
            int checkedCount = 0;

            for (int k = 0; k <= checkCount; k++)
            {
                double station = startStation + length * k / checkCount;
                try
                {
                    // Stations where the profile or surface gives no elevation throw, are skipped,
                    // and are left out of the statistics.
                    double profileElevation = profile.ElevationAt(station);
                    double easting = 0.0;
                    double northing = 0.0;
                    alignment.PointLocation(station, 0.0, ref easting, ref northing);
                    double surfaceElevation = surface.FindElevationAtXY(easting, northing);
                    double offset = profileElevation - surfaceElevation;

                    minFoundOffset = Math.Min(minFoundOffset, offset);
                    maxFoundOffset = Math.Max(maxFoundOffset, offset);
                    offsetSum += offset;
                    checkedCount++;

                    // A 0.05 drawing-unit tolerance applies before a violation is raised, but the
                    // reported deviation is measured from the bound itself.
                    bool belowMin = offset < minOffset - 0.05;
                    bool aboveMax = maxOffset.HasValue && offset > maxOffset.Value + 0.05;
                    if (belowMin | aboveMax)
                    {
                        violations.Add(new
                        {
                            station = Math.Round(station, 3),
                            profileElevation = Math.Round(profileElevation, 3),
                            surfaceElevation = Math.Round(surfaceElevation, 3),
                            offset = Math.Round(offset, 3),
                            type = belowMin ? "below_min" : "above_max",
                            deviation = belowMin ? Math.Round(minOffset - offset, 3) : Math.Round(offset - maxOffset.Value, 3)
                        });
                    }
                }
                catch
                {
                }
            }

            // Zero checked samples gives 0 here, and the statistics below report "n/a".
            double averageOffset = checkedCount > 0 ? offsetSum / checkedCount : 0.0;

            // success is false if any PVI failed to add or any offset violation was found; grade
            // warnings alone do not affect it.
            return JsonConvert.SerializeObject(new
            {
                success = failedPvis == 0 && violations.Count == 0,
                alignment = alignmentName,
                profile = profileName,
                pviCount,
                minOffsetM = minOffset,
                maxOffsetM = maxOffset.HasValue ? (object)Math.Round(maxOffset.Value, 3) : null,
                kCrest,
                kSag,
                statistics = new
                {
                    samples = checkedCount,
                    minOffset = checkedCount > 0 ? (object)Math.Round(minFoundOffset, 3) : "n/a",
                    maxOffset = checkedCount > 0 ? (object)Math.Round(maxFoundOffset, 3) : "n/a",
                    averageOffset = checkedCount > 0 ? (object)Math.Round(averageOffset, 3) : "n/a",
                    violationCount = violations.Count
                },
                gradeWarnings = gradeWarnings.Count > 0 ? gradeWarnings.ToArray() : Array.Empty<string>(),
                violations = violations.Count > 0 ? violations.ToArray() : Array.Empty<object>(),
                warnings = warnings.Count > 0 ? warnings.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Reads request.Data["serverPvis"] and accepts either sta/elev or station/elevation keys;
        /// incomplete entries are dropped. Returns null unless at least two valid PVIs remain, so
        /// the caller treats the request as a first call.
        /// </summary>
        private static List<(double Station, double Elevation)> ParseServerPvis(PipeRequest request)
        {
            // A missing Data object, or a key that is not a JSON array, also gives null.
            JArray serverPvis = request.Data?["serverPvis"] as JArray;
            if (serverPvis == null || serverPvis.Count < 2)
                return null;

            List<(double Station, double Elevation)> pvis = new List<(double Station, double Elevation)>();
            foreach (JToken token in serverPvis)
            {
                JToken stationToken = token["sta"] ?? token["station"];
                double station = stationToken == null ? double.NaN : stationToken.Value<double>();
                JToken elevationToken = token["elev"] ?? token["elevation"];
                double elevation = elevationToken == null ? double.NaN : elevationToken.Value<double>();

                if (!double.IsNaN(station) && !double.IsNaN(elevation))
                    pvis.Add((Math.Round(station, 3), Math.Round(elevation, 3)));
            }

            if (pvis.Count < 2)
                return null;

            return pvis;
        }

        /// <summary>
        /// Samples sampleCount + 1 evenly spaced stations on the alignment centreline and raises
        /// each surface elevation by offset. Stations whose location or surface elevation throws
        /// are skipped, so the result can be shorter than requested and have gaps.
        /// </summary>
        private static List<(double Station, double Elevation)> SampleSurfaceEnvelope(Alignment alignment, TinSurface surface,
            double startStation, double endStation, int sampleCount, double offset, List<string> warnings)
        {
            List<(double Station, double Elevation)> points = new List<(double Station, double Elevation)>(sampleCount + 1);
            for (int k = 0; k <= sampleCount; k++)
            {
                double station = startStation + (endStation - startStation) * k / sampleCount;
                double easting = 0.0;
                double northing = 0.0;
                try
                {
                    alignment.PointLocation(station, 0.0, ref easting, ref northing);
                }
                catch
                {
                    continue;
                }

                double elevation;
                try
                {
                    elevation = surface.FindElevationAtXY(easting, northing);
                }
                catch
                {
                    continue;
                }

                points.Add((Math.Round(station, 3), Math.Round(elevation + offset, 3)));
            }

            return points;
        }

        /// <summary>
        /// Substrings matched case-insensitively against profile style names to prefer a
        /// design-type style in FindDefaultProfileStyleId.
        /// </summary>
        private static readonly string[] sampleLayerHints = new string[]
        {
            "Design", "FG", "Finished", "Layout", "Proposed", "Standard"
        };
        /// <summary>
        /// Three-decimal rounding, the precision used for every station and elevation written to
        /// the profile.
        /// </summary>
        private static double R(double value)
        {
            return Math.Round(value, 3);
        }

        /// <summary>
        /// Rounds the start up to a thousandth and the end down, then returns the start plus 0.001,
        /// limited to 0.001 before the end. Example: start 12.3456, end 500.0 gives 12.347; if no
        /// room is left, the start is simply rounded.
        /// </summary>
        private static double SafeDesignStation(double station, double endStation)
        {
            double stationM      = Math.Ceiling(station * 1000.0) / 1000.0;
            double endDesignStation = Math.Floor(endStation * 1000.0) / 1000.0;

            if (endDesignStation > stationM)
                return Math.Min(endDesignStation - 0.001, stationM + 0.001);

            return R(station);
        }

        /// <summary>
        /// First argument is the start station. The end is rounded down to a thousandth and moved
        /// back 0.001, but not below start plus 0.001. Example: start 0, end 500.0 gives 499.999;
        /// if no room is left, the rounded end is returned.
        /// </summary>
        private static double SafeFinalDesignStation(double station, double endStation)
        {
            double stationM        = Math.Ceiling(station * 1000.0) / 1000.0;
            double endDesignStation    = Math.Floor(endStation * 1000.0) / 1000.0;

            if (endDesignStation <= stationM)
                return R(endStation);

            return Math.Max(stationM + 0.001, endDesignStation - 0.001);
        }

        /// <summary>
        /// Scans every entity in every block table record, so cost grows with drawing size. It
        /// returns the first alignment whose name matches case-insensitively, or ObjectId.Null.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction trans, Database db, string name)
        {
            BlockTable blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);

            foreach (ObjectId blockId in blockTable)
            {
                BlockTableRecord block = trans.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                if (block == null)
                    continue;

                foreach (ObjectId entId in block)
                {
                    try
                    {
                        Alignment alignment = trans.GetObject(entId, OpenMode.ForRead) as Alignment;
                        if (alignment != null && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                            return entId;
                    }
                    catch
                    {
                        // ignore invalid object-id entries during scanning
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Searches only this alignment's profiles, case-insensitively; returns ObjectId.Null when
        /// none matches.
        /// </summary>
        private static ObjectId FindProfileByName(Transaction trans, Alignment alignment, string name)
        {
            foreach (ObjectId profileId in alignment.GetProfileIds())
            {
                try
                {
                    Profile profile = trans.GetObject(profileId, OpenMode.ForRead) as Profile;
                    if (profile != null && string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase))
                        return profileId;
                }
                catch
                {
                    // ignore non-profile child objects/unsupported ids
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Same scan as FindAlignmentByName but matches any Civil surface type by name; the caller
        /// checks for TIN.
        /// </summary>
        private static ObjectId FindSurfaceByName(Transaction trans, Database db, string name)
        {
            BlockTable blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);

            foreach (ObjectId blockId in blockTable)
            {
                BlockTableRecord block = trans.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                if (block == null)
                    continue;

                foreach (ObjectId entId in block)
                {
                    try
                    {
                        Autodesk.Civil.DatabaseServices.Surface surface = trans.GetObject(entId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (surface != null && string.Equals(surface.Name, name, StringComparison.OrdinalIgnoreCase))
                            return entId;
                    }
                    catch
                    {
                        // ignore invalid object-id entries during scanning
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Creates a new layout profile on the alignment with the chosen profile style. It first
        /// tries with the label set style and falls back to no label set if that call throws. On
        /// failure it returns ObjectId.Null with errorMessage set; otherwise errorMessage stays
        /// null.
        /// </summary>
        private static ObjectId FindProfileIdByLayout(Transaction trans, Database db,
            ObjectId referenceAlignmentId, string name, ObjectId layerId, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                ObjectId profileStyleId = FindDefaultProfileStyleId(trans, db);
                ObjectId labelSetStyleId = ProfileLayoutBuilder.FindLabelSetStyleId(trans, db);

                if (!profileStyleId.IsValid)
                {
                    errorMessage = "No profile style found.";
                    return ObjectId.Null;
                }

                if (labelSetStyleId.IsValid)
                {
                    try
                    {
                        return Profile.CreateByLayout(name, referenceAlignmentId, layerId, profileStyleId, labelSetStyleId);
                    }
                    catch
                    {
                        // fallback without label style when custom style IDs conflict
                    }
                }

                // Also the path when no label set style is found; an exception here is reported
                // through errorMessage.
                return Profile.CreateByLayout(name, referenceAlignmentId, layerId, profileStyleId, ObjectId.Null);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Prefers the first profile style whose name contains a sampleLayerHints entry, otherwise
        /// the first style of any kind, otherwise ObjectId.Null. Reflection reads Name so any style
        /// object type can be inspected without casting.
        /// </summary>
        private static ObjectId FindDefaultProfileStyleId(Transaction trans, Database db)
        {
            try
            {
                CivilDocument civilDocument = CivilDocument.GetCivilDocument(db);
                if (civilDocument?.Styles?.ProfileStyles != null)
                {
                    foreach (ObjectId styleId in civilDocument.Styles.ProfileStyles)
                    {
                        try
                        {
                            DBObject obj = trans.GetObject(styleId, OpenMode.ForRead);
                            string styleName = obj?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj) as string;
                            if (!string.IsNullOrEmpty(styleName) && sampleLayerHints.Any(h => styleName.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                                return styleId;
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    // Returns the first style if there is one; an empty collection falls through
                    // to ObjectId.Null.
                    foreach (ObjectId styleId in civilDocument.Styles.ProfileStyles)
                        return styleId;
                }
            }
            catch
            {
                // fallback to null if style inspection isn't available
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Layer "0" is preferred because it exists in most drawings; otherwise the first layer
        /// table entry is used.
        /// </summary>
        private static ObjectId FindDefaultLayerId(Transaction trans, Database db)
        {
            try
            {
                LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (layerTable.Has("0"))
                    return layerTable["0"];

                foreach (ObjectId layerId in layerTable)
                    return layerId;
            }
            catch
            {
                // ignore and return null
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Shared error shape: success false and a one-element errors array, which the first-call
        /// response and the final result do not use.
        /// </summary>
        private static string CreateProfileErrorResponse(string message)
        {
            var failure = new
            {
                success = false,
                errors  = new string[] { message }
            };

            return JsonConvert.SerializeObject(failure);
        }
    }
}
