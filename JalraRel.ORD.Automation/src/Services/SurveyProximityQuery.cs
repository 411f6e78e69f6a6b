/*
 * Checks how closely an alignment, shifted sideways by a fixed offset, runs to points taken from
 * graphic elements on a chosen level in every model scope returned with references included. It
 * also lists levels and dumps element points for inspection. The check samples the offset line at
 * a fixed interval along raw geometry distance and finds the nearest survey point by brute force.
 * Each sample is classified as ok, warn or encroach, and consecutive non-ok samples on a side are
 * folded into spans called glimpses. Model scopes come from the OrdSession field, alignments from
 * the AlignmentQuery field, and point reading and UOR conversion from DraftContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.CifNET.SDK;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class SurveyProximityQuery
    {
        private readonly AlignmentQuery _alignments = new AlignmentQuery();
        private readonly OrdSession _session = new OrdSession();

        /// <summary>
        /// Compare an alignment at a constant offset against all survey element points
        /// on a specified level in the active model and its references.
        /// </summary>
        public object CheckAlignmentOffsetVsSurvey(string alignmentName, double offsetM, string side,
            string surveyLevelName, double toleranceM, double sampleIntervalM, double fromStation, double toStation)
        {
            // Non-positive tolerance and interval fall back to 1.0 and 5.0. A zero interval would
            // otherwise never advance the sampling loop.
            if (toleranceM <= 0) toleranceM = 1.0;
            if (sampleIntervalM <= 0) sampleIntervalM = 5.0;
            // Side values are compared exactly and case-sensitively further down, so a value such
            // as "Left" adds no offsets and returns success with zero samples and PASS.
            if (string.IsNullOrWhiteSpace(side)) side = "both";

            Alignment al = _alignments.FindByName(alignmentName);
            Bentley.CifNET.LinearGeometry.LinearElement linearGeom = al.LinearGeometry;
            if (linearGeom == null) throw new InvalidOperationException("Alignment has no geometry.");

            // Get the station offset so we can work with raw distances
            double stationOffset = GetStationOffset(al);
            double totalLength = linearGeom.Length;

            // Stations are turned into raw distances by subtracting the station offset, and a
            // bound of 0 or below means unbounded. For example, with offset 1000 and length 150,
            // fromStation 1050 gives sampleStart 50, and toStation 1200 gives min(150, 200) = 150.
            double sampleStart = fromStation > 0 ? Math.Max(0, fromStation - stationOffset) : 0;
            double sampleEnd = toStation > 0 ? Math.Min(totalLength, toStation - stationOffset) : totalLength;

            // Collect survey points from the survey level
            var surveyCandidates = CollectSurveyPoints(surveyLevelName);
            // This exits before any sampling. It also happens when the level exists in no model,
            // because such models are skipped during collection.
            if (surveyCandidates.Count == 0)
            {
                return new
                {
                    success = false,
                    error = "No elements found on level '" + surveyLevelName + "' in active model or referenced DGNs.",
                    surveyLevel = surveyLevelName,
                };
            }

            // Determine scan sides
            var offsets = new List<double>();
            // Left is always the negative offset and right the positive one. Math.Abs means the
            // sign of offsetM itself is ignored.
            if (side == "left" || side == "both") offsets.Add(-Math.Abs(offsetM));
            if (side == "right" || side == "both") offsets.Add(Math.Abs(offsetM));

            var samples = new List<object>();
            var glimpses = new List<object>();
            var flaggedPoints = new List<object>();

            foreach (double signedOffset in offsets)
            {
                string oSide = signedOffset < 0 ? "left" : "right";
                // Span state is reset for each side, so a glimpse never joins samples from the
                // left and right.
                double? flagStartOffset = null;
                string flagStatus = null;
                double flagMaxBeyondDist = 0;

                // The bound runs one interval past sampleEnd, less a small epsilon, and the clamp
                // below pulls the overshoot back to sampleEnd. With start 0, end 12 and interval 5
                // the samples are 0, 5, 10 and 12. With end 10 they are 0, 5 and 10, because 15
                // fails the bound and no duplicate end sample appears.
                for (double distAlong = sampleStart; distAlong < sampleEnd + sampleIntervalM - 0.000001; distAlong += sampleIntervalM)
                {
                    double clampedDist = Math.Min(distAlong, sampleEnd);
                    LinearPoint pt = linearGeom.GetPointAtDistanceOffset(clampedDist, signedOffset);
                    // A distance with no point adds no sample and leaves any open span untouched.
                    if (pt == null) continue;

                    double alignX = pt.Coordinates.X;
                    double alignY = pt.Coordinates.Y;

                    // Every sample scans the whole candidate list, so the cost grows with samples
                    // times survey points.
                    double nearest = NearestDistance(alignX, alignY, surveyCandidates, out double nearX, out double nearY);
                    // Station = distance along plus the alignment's station offset
                    double displayStation = Math.Round(clampedDist + stationOffset, 3);

                    // The centreline point at the same distance becomes the origin for
                    // IsBeyondSurvey. If it is null, beyondSurvey is false and the sample can be
                    // at most warn.
                    LinearPoint centre = linearGeom.GetPointAtDistanceOffset(clampedDist, 0);
                    bool beyondSurvey = centre != null && IsBeyondSurvey(alignX - centre.Coordinates.X, alignY - centre.Coordinates.Y,
                        nearX - centre.Coordinates.X, nearY - centre.Coordinates.Y, signedOffset);
                    // Encroach wins regardless of distance. Otherwise a nearest distance strictly
                    // below tolerance gives warn.
                    string status = beyondSurvey ? "encroach" : (nearest < toleranceM ? "warn" : "ok");

                    var sample = new
                    {
                        station = displayStation,
                        side = oSide,
                        alignmentX = Math.Round(alignX, 3),
                        alignmentY = Math.Round(alignY, 3),
                        nearestSurveyX = Math.Round(nearX, 3),
                        nearestSurveyY = Math.Round(nearY, 3),
                        nearestSurveyDist = Math.Round(nearest, 3),
                        status = status,
                    };
                    samples.Add(sample);
                    // The same sample object goes into both samples and flaggedPoints.
                    if (status != "ok") flaggedPoints.Add(sample);

                    if (status != "ok")
                    {
                        // Span glimpse accumulation
                        double severity = beyondSurvey ? nearest : 0;
                        if (flagStartOffset == null)
                        {
                            flagStartOffset = displayStation;
                            flagStatus = status;
                            flagMaxBeyondDist = severity;
                        }
                        else if (severity > flagMaxBeyondDist)
                        {
                            flagMaxBeyondDist = severity;
                        }
                    }
                    else if (flagStartOffset != null)
                    {
                        // A span closes at the first ok sample, and that ok sample's station
                        // becomes its endStation.
                        glimpses.Add(new
                        {
                            side = oSide,
                            status = flagStatus,
                            startStation = Math.Round(flagStartOffset.Value, 3),
                            endStation = Math.Round(displayStation, 3),
                            spanMeters = Math.Round(displayStation - flagStartOffset.Value, 3),
                            maxBeyondDist = Math.Round(flagMaxBeyondDist, 3),
                        });
                        flagStartOffset = null;
                        flagStatus = null;
                        flagMaxBeyondDist = 0;
                    }
                }

                // A span still open after the last sample is closed at the station of sampleEnd.
                if (flagStartOffset != null)
                {
                    double endOffset = Math.Round(sampleEnd + stationOffset, 3);
                    glimpses.Add(new
                    {
                        side = oSide,
                        status = flagStatus,
                        startStation = Math.Round(flagStartOffset.Value, 3),
                        endStation = endOffset,
                        spanMeters = Math.Round(endOffset - flagStartOffset.Value, 3),
                        maxBeyondDist = Math.Round(flagMaxBeyondDist, 3),
                    });
                }
            }

            // Samples are anonymous objects, so their status is read back by reflection. Any
            // encroach gives FAIL, other flags give WARN, and no flags give PASS.
            string passFail = flaggedPoints.Count == 0 ? "PASS" : (flaggedPoints.Any(i => (string)(i.GetType().GetProperty("status")?.GetValue(i) ?? "ok") == "encroach") ? "FAIL" : "WARN");

            return new
            {
                success = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                alignment = alignmentName,
                offsetM = offsetM,
                side = side,
                surveyLevel = surveyLevelName,
                tolerance = toleranceM,
                sampleInterval = sampleIntervalM,
                surveyCandidateCount = surveyCandidates.Count,
                totalSamples = samples.Count,
                flaggedCount = flaggedPoints.Count,
                passFail = passFail,
                glimpses = glimpses,
                flaggedPoints = flaggedPoints,
                samples = samples,
            };
        }

        /// <summary>
        /// Each model scope with a DgnModel is reported even when reading its level cache throws.
        /// In that case the swallowed error leaves an empty level list. Blank level names are
        /// skipped.
        /// </summary>
        public object ListReferenceLevels()
        {
            var result = new List<object>();
            var scopes = _session.GetAllGeometricModelScopes(includeReferences: true);

            foreach (var scope in scopes)
            {
                var dgnModel = scope.Model?.DgnModel;
                if (dgnModel == null) continue;

                var levels = new List<string>();
                try
                {
                    var cache = dgnModel.GetFileLevelCache();
                    if (cache != null)
                    {
                        foreach (var handle in cache.GetHandles())
                        {
                            if (!string.IsNullOrWhiteSpace(handle.Name))
                                levels.Add(handle.Name);
                        }
                    }
                }
                catch { }
                result.Add(new
                {
                    modelName = scope.ModelName,
                    fileName = scope.FileName,
                    isReference = scope.IsReference,
                    isActive = scope.IsActive,
                    levels = levels,
                    levelCount = levels.Count,
                });
            }

            return new
            {
                success = true,
                models = result,
                count = result.Count,
            };
        }

        /// <summary>
        /// Scan of a specific level, returning the points of each graphic element.
        /// </summary>
        public object ScanSurveyFeatures(string levelName, int maxElements = 500)
        {
            // totalPoints counts points across the returned elements, while elementCount counts
            // the elements themselves.
            var scan = CollectSurveyPointsWithInfo(levelName, maxElements);

            return new
            {
                success = true,
                level = levelName,
                features = scan.features,
                totalPoints = scan.totalPoints,
                elementCount = scan.features.Count,
            };
        }

        /// <summary>
        /// A blank level name disables filtering, so every graphic element contributes. A named
        /// level missing from a model's file level cache skips that model. Points are converted
        /// from UORs and flattened to X and Y, dropping Z.
        /// </summary>
        private List<DPoint2d> CollectSurveyPoints(string levelName)
        {
            var result = new List<DPoint2d>();
            var scopes = _session.GetAllGeometricModelScopes(includeReferences: true);

            foreach (var scope in scopes)
            {
                var model = scope.Model?.DgnModel;
                if (model == null) continue;

                LevelId? filterLevelId = null;
                if (!string.IsNullOrWhiteSpace(levelName))
                {
                    var cache = model.GetFileLevelCache();
                    var levelHandle = cache?.GetLevelByName(levelName);
                    if (levelHandle == null) continue;
                    filterLevelId = levelHandle.LevelId;
                }

                foreach (var element in model.GetGraphicElements())
                {
                    if (element == null || element.IsDeleted || !element.IsGraphics) continue;
                    if (filterLevelId.HasValue && element.LevelId != filterLevelId.Value) continue;

                    var localPoints = DraftContext.ReadElementPoints(model, element);
                    foreach (DPoint3d candidate in localPoints.ToList())
                    {
                        DPoint3d globalPoint = DraftContext.FromUor(model, candidate);
                        result.Add(new DPoint2d(globalPoint.X, globalPoint.Y));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The maxElements cap applies to all scopes combined. Once it is reached, the break ends
        /// only the current model's loop, and later models stop at their first qualifying element.
        /// A cap of 0 or less returns nothing. totalElements accumulates point counts, not
        /// elements.
        /// </summary>
        private (List<object> features, int totalPoints) CollectSurveyPointsWithInfo(string levelName, int maxElements)
        {
            var features = new List<object>();
            int totalElements = 0;

            foreach (var scope in _session.GetAllGeometricModelScopes(true))
            {
                var model = scope.Model?.DgnModel;
                if (model == null) continue;

                LevelId? filterLevelId = null;
                if (!string.IsNullOrWhiteSpace(levelName))
                {
                    var lh = model.GetFileLevelCache()?.GetLevelByName(levelName);
                    if (lh == null) continue;
                    filterLevelId = lh.LevelId;
                }

                foreach (var element in model.GetGraphicElements())
                {
                    if (element == null || element.IsDeleted || !element.IsGraphics) continue;
                    if (filterLevelId.HasValue && element.LevelId != filterLevelId.Value) continue;
                    if (features.Count >= maxElements) break;

                    var points = DraftContext.ReadElementPoints(model, element)
                        .ToList()
                        .Select(p => DraftContext.FromUor(model, p))
                        .Select(p => new { x = Math.Round(p.X, 3), y = Math.Round(p.Y, 3) })
                        .ToList<object>();

                    totalElements += points.Count;
                    features.Add(new
                    {
                        id = DraftContext.ElementIdString(element),
                        elementType = DraftContext.ElementTypeName(element),
                        level = DraftContext.ResolveLevelName(model, element.LevelId),
                        modelName = scope.ModelName,
                        fileName = scope.FileName,
                        pointCount = points.Count,
                        points = points,
                    });
                }
            }

            return (features, totalElements);
        }

        /// <summary>
        /// This is a linear scan using strict less-than, so ties keep the earliest candidate. An
        /// empty list returns 0 and reports the query point itself as the nearest.
        /// </summary>
        private static double NearestDistance(double px, double py, List<DPoint2d> candidates, out double nearX, out double nearY)
        {
            double best = double.MaxValue;
            nearX = px;
            nearY = py;

            foreach (DPoint2d candidate in candidates)
            {
                double dx = candidate.X - px;
                double dy = candidate.Y - py;
                double dist = Math.Sqrt((dx * dx) + (dy * dy));
                if (dist < best)
                {
                    best = dist;
                    nearX = candidate.X;
                    nearY = candidate.Y;
                }
            }

            if (best == double.MaxValue)
            {
                return 0;
            }

            return best;
        }

        /// <summary>
        /// Coordinates are relative to the centreline point at the same distance, so the direction
        /// is the alignment normal pointing outward on the sampled side. A point is "beyond" when
        /// its nearest survey lies more than 0.5 units of projected distance on the opposite side.
        /// </summary>
        private static bool IsBeyondSurvey(double px, double py, double nearX, double nearY, double signedOffset)
        {
            // dx and dy form the vector from the sample to its nearest survey point. A coincident
            // point returns false before any projection.
            double dx = nearX - px;
            double dy = nearY - py;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < 0.001) return false;

            // Distance of the point from the centreline
            double R = Math.Sqrt(px * px + py * py);
            // A point on the centreline gives no side direction.
            if (R < 0.001) return false; // on the centreline, no side direction

            // Unit normal from the centreline outward on the sampled side
            double ox = px / R;
            double oy = py / R;

            // This projects that vector onto the outward normal. For a right sample at (3, 0) with
            // nearest (1, 0), the dot is -2 and the result is true. With nearest (3.2, 0.4) the
            // dot is 0.2 and the result is false.
            double dot = dx * ox + dy * oy;
            return dot < -0.5;
        }

        /// <summary>
        /// Gives the value added to a raw distance to get a station. For example, StartStation 1000
        /// at DistanceAlong 0 gives 1000. Null stationing or any exception gives 0, so raw
        /// distances are then reported as stations.
        /// </summary>
        private static double GetStationOffset(Alignment al)
        {
            try
            {
                Stationing st = al.Stationing;
                if (st != null)
                {
                    return st.StartStation - st.DistanceAlong;
                }
            }
            catch { }
            return 0;
        }
    }
}
