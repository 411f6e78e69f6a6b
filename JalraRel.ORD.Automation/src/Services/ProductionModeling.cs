/*
 * Exposes read and edit operations on a named road corridor and returns each result as an
 * anonymous object that always carries success = true; failures surface as exceptions instead.
 * Every public operation first resolves the corridor through FindCorridor, which goes through the
 * shared CorridorQuery instance, then reads the corridor's surfaces, cross-section cut points,
 * stations, key stations or end-condition exceptions. The edit operations change the corridor only
 * inside an OrdSession.RunTransient callback. The two terrain-comparison operations also sample a
 * terrain model through TerrainQuery at each cut point's plan position and classify the design
 * point as cut, fill or on grade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class ProductionModeling
    {
        /// <summary>
        /// One session per instance; the three edit operations (station edit, key station add,
        /// end-condition exception add) run their corridor changes through it, and the read
        /// operations never touch it.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();
        /// <summary>
        /// Shared corridor lookup used by FindCorridor; its second argument is always true here.
        /// </summary>
        private readonly CorridorQuery _corridors = new CorridorQuery();

        /// <summary>
        /// Lists every surface of the corridor, then adds the inside and outside meshes only when
        /// they are not already in the list under the same name, compared without regard to case.
        /// </summary>
        public object ListCorridorSurfaces(string corridorName)
        {
            var corridor = FindCorridor(corridorName);
            var surfaces = new List<object>();
            // Names already emitted, so that a mesh also exposed as a regular corridor surface is
            // not listed twice.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Surfaces with blank names are still emitted but not recorded, so they can never
            // suppress a mesh.
            foreach (CorridorSurface surface in corridor.CorridorSurfaces)
            {
                surfaces.Add(SurfaceDto(surface));
                if (!string.IsNullOrWhiteSpace(surface.Name))
                {
                    seenNames.Add(surface.Name);
                }
            }

            var inside = corridor.InsideMesh;
            var outside = corridor.OutsideMesh;

            // A mesh with a blank name is always added, because a blank name cannot be checked
            // against the recorded names.
            if (inside != null && (string.IsNullOrWhiteSpace(inside.Name) || !seenNames.Contains(inside.Name)))
            {
                surfaces.Add(SurfaceDto(inside, "insideMesh"));
            }

            if (outside != null && (string.IsNullOrWhiteSpace(outside.Name) || !seenNames.Contains(outside.Name)))
            {
                surfaces.Add(SurfaceDto(outside, "outsideMesh"));
            }

            return new { success = true, corridor = corridorName, surfaces, total = surfaces.Count };
        }

        /// <summary>
        /// Returns volume and depth for corridor surfaces whose name or feature name equals
        /// surfaceName, ignoring case. A blank surfaceName selects every surface plus both meshes.
        /// Unlike ListCorridorSurfaces, this method does not remove duplicates, so a mesh that is
        /// also a regular surface can appear twice.
        /// </summary>
        public object GetCorridorVolumes(string corridorName, string surfaceName)
        {
            var corridor = FindCorridor(corridorName);
            var volumes = new List<object>();

            foreach (CorridorSurface surface in corridor.CorridorSurfaces)
            {
                if (!MatchesSurfaceName(surface, surfaceName)) continue;
                volumes.Add(VolumeDto(surface));
            }

            // MatchesSurfaceName returns false for a null mesh, so the inner null check only
            // matters when surfaceName is blank.
            if (string.IsNullOrWhiteSpace(surfaceName) || MatchesSurfaceName(corridor.InsideMesh, surfaceName))
            {
                if (corridor.InsideMesh != null)
                {
                    volumes.Add(VolumeDto(corridor.InsideMesh, "insideMesh"));
                }
            }

            if (string.IsNullOrWhiteSpace(surfaceName) || MatchesSurfaceName(corridor.OutsideMesh, surfaceName))
            {
                if (corridor.OutsideMesh != null)
                {
                    volumes.Add(VolumeDto(corridor.OutsideMesh, "outsideMesh"));
                }
            }

            // An unmatched filter is an error, but an unfiltered query on a corridor with no
            // surfaces returns an empty list with total 0.
            if (volumes.Count == 0 && !string.IsNullOrWhiteSpace(surfaceName))
            {
                throw new InvalidOperationException("Corridor surface not found: '" + surfaceName + "'");
            }

            return new
            {
                success = true,
                corridor = corridorName,
                surface = surfaceName ?? "",
                volumes,
                total = volumes.Count,
                note = "Volumes are corridor-surface values from ORD (typically after corridor processing). For full cut/fill earthwork vs terrain, use ORD Quantities or end-area volumes in the UI."
            };
        }

        /// <summary>
        /// Reports which corridors the cross-section at this station crosses. Centre-feature cut
        /// points are grouped by their CorridorName and summarised by point count and
        /// offset/elevation extents, ordered left to right by minimum offset.
        /// </summary>
        public object QuerySectionCorridors(string corridorName, double station, double leftWidth, double rightWidth)
        {
            var corridor = FindCorridor(corridorName);
            XSCutPoint[] points;
            try
            {
                // The left offset is fixed at 0.0 here; GetCrossSectionCutPoints lets the caller
                // choose it.
                points = corridor.GetXSCutPoints(station, leftWidth, rightWidth, 0.0, WhichFeatures.Centre);
            }
            catch
            {
                // Any read failure is swallowed and treated as an empty section, so the caller
                // gets total 0 instead of an exception.
                points = new XSCutPoint[0];
            }

            // Cut points with no corridor name are dropped before grouping. Names differing only
            // in case merge into one group, keyed by the first spelling seen. X is the offset and
            // Y the elevation, each rounded to 3 decimals.
            var corridors = points
                .Where(p => !string.IsNullOrWhiteSpace(p.CorridorName))
                .GroupBy(p => p.CorridorName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    name = g.Key,
                    pointCount = g.Count(),
                    minOffset = Math.Round(g.Min(p => p.Point.X), 3),
                    maxOffset = Math.Round(g.Max(p => p.Point.X), 3),
                    minElevation = Math.Round(g.Min(p => p.Point.Y), 3),
                    maxElevation = Math.Round(g.Max(p => p.Point.Y), 3)
                })
                .OrderBy(c => c.minOffset)
                .Cast<object>()
                .ToList();

            return new
            {
                success = true,
                corridor = corridorName,
                station,
                leftWidth,
                rightWidth,
                corridors,
                total = corridors.Count
            };
        }

        /// <summary>
        /// Returns the raw cut points of one cross-section with 4-decimal offsets, elevations and
        /// plan coordinates. whichFeatures selects the feature set; pointNames, when given,
        /// restricts the points returned.
        /// </summary>
        public object GetCrossSectionCutPoints(
            string corridorName,
            double station,
            double leftWidth,
            double rightWidth,
            double leftOffset,
            string whichFeatures,
            string[] pointNames)
        {
            var corridor = FindCorridor(corridorName);
            // Unrecognised or blank feature names fall back to Centre; the chosen value is echoed
            // back as whichFeatures.
            var features = ParseWhichFeatures(whichFeatures);
            // A null array and an empty array are treated alike and both use the overload without
            // a name filter.
            var names = pointNames != null && pointNames.Length > 0 ? pointNames : null;

            XSCutPoint[] points;
            // Unlike QuerySectionCorridors, SDK exceptions here are not caught and reach the
            // caller.
            if (names != null)
            {
                points = corridor.GetXSCutPoints(station, leftWidth, rightWidth, leftOffset, features, names);
            }
            else
            {
                points = corridor.GetXSCutPoints(station, leftWidth, rightWidth, leftOffset, features);
            }

            var dtoPoints = new List<object>();
            if (points != null)
            {
                foreach (var p in points)
                {
                    dtoPoints.Add(new
                    {
                        pointName = p.PointName,
                        pointFeatureName = p.PointFeatureName,
                        corridorName = p.CorridorName,
                        alternateSurface = p.AlternateSurface,
                        isTop = p.IsTop,
                        isBottom = p.IsBottom,
                        offset = Math.Round(p.Point.X, 4),
                        elevation = Math.Round(p.Point.Y, 4),
                        planX = Math.Round(p.PointOnPlan.X, 4),
                        planY = Math.Round(p.PointOnPlan.Y, 4),
                        planZ = Math.Round(p.PointOnPlan.Z, 4)
                    });
                }
            }

            return new
            {
                success = true,
                corridor = corridorName,
                station,
                leftWidth,
                rightWidth,
                leftOffset,
                whichFeatures = features.ToString(),
                points = dtoPoints,
                total = dtoPoints.Count
            };
        }

        /// <summary>
        /// Lists the corridor's cross-section stations by probing indices from 0 upward until
        /// GetCrossSectionStation throws. It also lists the distance along each key station.
        /// </summary>
        public object ListCrossSectionStations(string corridorName)
        {
            var corridor = FindCorridor(corridorName);
            var stations = new List<object>();
            // The probe stops at the first failing index and never goes past 499, so at most 500
            // stations are reported.
            for (int i = 0; i < 500; i++)
            {
                try
                {
                    double s = corridor.GetCrossSectionStation(i);
                    stations.Add(new { index = i, station = Math.Round(s, 4) });
                }
                catch
                {
                    break;
                }
            }

            var keyStations = new List<object>();
            foreach (KeyStation ks in corridor.KeyStations)
            {
                keyStations.Add(new
                {
                    distanceAlong = Math.Round(ks.DistanceAlong, 4)
                });
            }

            return new
            {
                success = true,
                corridor = corridorName,
                crossSectionStations = stations,
                keyStations,
                crossSectionTotal = stations.Count,
                keyStationTotal = keyStations.Count
            };
        }

        /// <summary>
        /// Changes the station stored at one cross-section index. The negative-index check runs
        /// before the corridor lookup, so a bad index fails without resolving the corridor.
        /// </summary>
        public object SetCrossSectionStation(string corridorName, int index, double station)
        {
            if (index < 0) throw new ArgumentException("index must be >= 0");
            var corridor = FindCorridor(corridorName);
            // The corridor is resolved outside the callback and captured by it; the callback's
            // parameter is ignored.
            _session.RunTransient(_ =>
            {
                corridor.SetCrossSectionStation(index, station);
            });
            // Echoes the requested values rather than reading the station back from the corridor.
            return new { success = true, corridor = corridorName, index, station };
        }

        /// <summary>
        /// Adds a key station and reports the distance along that the SDK assigned. The description
        /// is only echoed in the result and is never passed to the corridor.
        /// </summary>
        public object AddCrossSectionKeyStation(string corridorName, double station, string description)
        {
            var corridor = FindCorridor(corridorName);
            KeyStation created = null;
            _session.RunTransient(_ =>
            {
                created = corridor.AddKeyStation(station);
                if (created == null)
                {
                    // Throwing inside the callback makes a null result surface as an exception
                    // from RunTransient.
                    throw new InvalidOperationException("AddKeyStation returned null.");
                }
            });

            // If RunTransient returns normally, created is non-null, so the fallback to the
            // requested station would only apply if the callback did not run.
            return new
            {
                success = true,
                corridor = corridorName,
                requestedStation = station,
                description = description ?? "",
                distanceAlong = created != null ? Math.Round(created.DistanceAlong, 4) : station
            };
        }

        /// <summary>
        /// Lists each end-condition exception with its station range rounded to 4 decimals, its
        /// mode as text and its enabled flag.
        /// </summary>
        public object ListEndConditionExceptions(string corridorName)
        {
            var corridor = FindCorridor(corridorName);
            var items = new List<object>();
            foreach (EndConditionException ex in corridor.EndConditionExceptions)
            {
                items.Add(new
                {
                    name = ex.Name,
                    description = ex.Description,
                    startStation = Math.Round(ex.StartDistance, 4),
                    endStation = Math.Round(ex.EndDistance, 4),
                    mode = ex.Mode.ToString(),
                    enabled = ex.Enabled
                });
            }

            return new { success = true, corridor = corridorName, exceptions = items, total = items.Count };
        }

        /// <summary>
        /// Creates an end-condition exception over the given station range. mode is parsed
        /// leniently, and the name the SDK assigned is returned.
        /// </summary>
        public object AddEndConditionException(
            string corridorName,
            double startStation,
            double endStation,
            string description,
            string mode)
        {
            var corridor = FindCorridor(corridorName);
            // Parsed before the session work so the resolved mode can be echoed even though it is
            // not validated; unknown text becomes OverrideLeft.
            var exMode = ParseEndConditionExceptionMode(mode);
            EndConditionException created = null;

            _session.RunTransient(_ =>
            {
                // A null description is passed as an empty string so the parameter object never
                // receives null.
                var param = new EndConditionExceptionParameter(startStation, endStation, description ?? "", exMode);
                created = corridor.AddEndConditionException(param);
                if (created == null)
                {
                    throw new InvalidOperationException("AddEndConditionException returned null.");
                }
            });

            return new
            {
                success = true,
                corridor = corridorName,
                requestedStart = startStation,
                requestedEnd = endStation,
                description = description ?? "",
                mode = exMode.ToString(),
                name = created?.Name ?? ""
            };
        }

        /// <summary>
        /// Walks every cross-section station of the corridor and compares the named edge points
        /// with the terrain beneath them. Each sampled point is classified as cut, fill or match,
        /// and the non-match runs are condensed into per-code, per-side station ranges by
        /// BuildEdgeRanges.
        /// </summary>
        public object GetCorridorEdgeCutFill(string corridorName, string[] pointCodes, string terrainName, double leftWidth, double rightWidth)
        {
            // Defaults apply when no codes are given; a width of zero or less is replaced by 30
            // master units.
            if (pointCodes == null || pointCodes.Length == 0)
                pointCodes = new[] { "Daylight", "EPS", "ETW", "Tie", "hinge" };
            if (leftWidth <= 0) leftWidth = 30.0;
            if (rightWidth <= 0) rightWidth = 30.0;

            var corridor = FindCorridor(corridorName);
            var tq = new TerrainQuery();

            // A blank terrain name falls back to the first name from ListTerrainNames(true); if
            // there are none, the call fails before any section is read.
            var resolvedTerrain = string.IsNullOrWhiteSpace(terrainName)
                ? tq.ListTerrainNames(true).FirstOrDefault()
                : terrainName;

            if (string.IsNullOrWhiteSpace(resolvedTerrain))
                throw new InvalidOperationException("No terrain surfaces available.");

            var terrain = tq.FindByName(resolvedTerrain, null);

            var stations = new List<double>();
            // Stations are probed the same way as ListCrossSectionStations, but up to 5000
            // indices.
            for (int i = 0; i < 5000; i++)
            {
                try { stations.Add(corridor.GetCrossSectionStation(i)); }
                catch { break; }
            }
            if (stations.Count == 0)
                throw new InvalidOperationException("No cross-section stations found. Corridor may need to be processed.");

            var allPoints = new List<object>();
            var outsidePoints = new List<object>();
            int xsChecked = 0;

            foreach (double xsStation in stations)
            {
                XSCutPoint[] xsPoints = null;
                try
                {
                    // A station whose cut points cannot be read, or which has none, is skipped
                    // rather than failing the whole run.
                    xsPoints = corridor.GetXSCutPoints(xsStation, leftWidth, rightWidth, 0.0,
                        WhichFeatures.Centre, pointCodes);
                }
                catch { continue; }

                if (xsPoints == null || xsPoints.Length == 0) continue;

                foreach (var pt in xsPoints)
                {
                    // Counts every returned point, including those with no terrain beneath them,
                    // which are then left out of the details.
                    xsChecked++;
                    // Terrain is sampled at the plan X/Y only; the Z of 0.0 is a placeholder for
                    // the query position.
                    var testPt = new Bentley.GeometryNET.DPoint3d(pt.PointOnPlan.X, pt.PointOnPlan.Y, 0.0);
                    double? terrainElev = tq.GetElevationAt(terrain, testPt);

                    if (terrainElev.HasValue)
                    {
                        double designElev = pt.Point.Y;
                        // Positive means terrain above design, that is, cut. For example, terrain
                        // 101.250 and design 100.000 give a diff of 1.250, which is cut. A diff
                        // within ±0.001 counts as match.
                        double diff = terrainElev.Value - designElev;
                        string cutOrFill = diff > 0.001 ? "cut" : diff < -0.001 ? "fill" : "match";

                        var entry = new
                        {
                            station = Math.Round(xsStation, 3),
                            pointCode = pt.PointName,
                            side = pt.Point.X < 0 ? "left" : "right",
                            offset = Math.Round(pt.Point.X, 3),
                            designElev = Math.Round(designElev, 3),
                            terrainElev = Math.Round(terrainElev.Value, 3),
                            diff = Math.Round(diff, 3),
                            cutOrFill,
                            planX = Math.Round(pt.PointOnPlan.X, 3),
                            planY = Math.Round(pt.PointOnPlan.Y, 3)
                        };

                        allPoints.Add(entry);
                        // outsidePoints only feeds outsideCount; the ranges are built from
                        // allPoints so that match entries can split runs.
                        if (cutOrFill != "match")
                            outsidePoints.Add(entry);
                    }
                }
            }

            // group consecutive outside-limit stations into ranges
            var ranges = BuildEdgeRanges(allPoints);

            // xsChecked in the result is the number of stations, while pointsChecked carries the
            // counter of points examined.
            return new
            {
                success = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                corridor = corridorName,
                terrain = resolvedTerrain,
                pointCodes,
                xsChecked = stations.Count,
                pointsChecked = xsChecked,
                outsideCount = outsidePoints.Count,
                rangeCount = ranges.Count,
                ranges,
                details = allPoints
            };
        }

        /// <summary>
        /// Condenses classified points into runs, reading the fields of the anonymous entries by
        /// reflection. Entries are grouped by pointCode and side, sorted by station, and each run
        /// of equal cut/fill status becomes one range; match entries end a run and never form one.
        /// For example, a group with cut 0.2 at 10, cut 0.4 at 20, match at 30 and fill -0.1 at 40
        /// gives cut 10–20 (length 10, avg 0.3, max 0.4) and fill 40–40 (length 0, avg 0.1, max
        /// 0.1).
        /// </summary>
        private static List<object> BuildEdgeRanges(List<object> points)
        {
            var ranges = new List<object>();
            // group by pointCode + side
            var grouped = points
                .Select(p => new {
                    station = (double)p.GetType().GetProperty("station").GetValue(p),
                    pointCode = (string)p.GetType().GetProperty("pointCode").GetValue(p),
                    side = (string)p.GetType().GetProperty("side").GetValue(p),
                    cutOrFill = (string)p.GetType().GetProperty("cutOrFill").GetValue(p),
                    diff = (double)p.GetType().GetProperty("diff").GetValue(p)
                })
                .GroupBy(p => p.pointCode + "|" + p.side);

            foreach (var grp in grouped)
            {
                // Sorting by station makes consecutive list items adjacent cross-sections for this
                // code and side.
                var sorted = grp.OrderBy(p => p.station).ToList();
                int i = 0;
                while (i < sorted.Count)
                {
                    string cof = sorted[i].cutOrFill;
                    if (cof == "match")
                    {
                        i++;
                        continue;
                    }

                    double from = sorted[i].station;
                    double to = sorted[i].station;
                    double sumDiff = 0;
                    int count = 0;
                    double maxDiff = 0;

                    // The inner loop advances i past the whole run, so the outer loop resumes at
                    // the first entry with a different status.
                    while (i < sorted.Count && sorted[i].cutOrFill == cof)
                    {
                        to = sorted[i].station;
                        // Differences are accumulated as absolute values, so both avgDiff and
                        // maxDiff are non-negative for fill runs too.
                        double absDiff = Math.Abs(sorted[i].diff);
                        sumDiff += absDiff;
                        if (absDiff > maxDiff) maxDiff = absDiff;
                        count++;
                        i++;
                    }

                    // Splitting on '|' recovers pointCode and side, which assumes the point code
                    // itself contains no '|'.
                    var keyParts = grp.Key.Split('|');
                    ranges.Add(new
                    {
                        pointCode = keyParts[0],
                        side = keyParts.Length > 1 ? keyParts[1] : "",
                        cutOrFill = cof,
                        fromStation = Math.Round(from, 3),
                        toStation = Math.Round(to, 3),
                        length = Math.Round(to - from, 3),
                        avgDiff = count > 0 ? Math.Round(sumDiff / count, 3) : 0.0,
                        maxDiff = Math.Round(maxDiff, 3)
                    });
                }
            }
            // Ranges from all groups are merged into one list ordered by start station.
            return ranges.OrderBy(r => (double)r.GetType().GetProperty("fromStation").GetValue(r)).ToList();
        }

        /// <summary>
        /// Checks one cross-section in detail: each cut point against terrain, each consecutive
        /// pair of points for gaps, and each daylight-like point for whether it lies on the
        /// terrain. Widths of zero or less default to 40 master units. A missing terrain downgrades
        /// the terrain checks instead of failing.
        /// </summary>
        public object AnalyzeXsConnectivity(string corridorName, double station, string terrainName, double leftWidth, double rightWidth)
        {
            if (leftWidth <= 0) leftWidth = 40.0;
            if (rightWidth <= 0) rightWidth = 40.0;

            var corridor = FindCorridor(corridorName);
            var tq = new TerrainQuery();
            var resolvedTerrain = string.IsNullOrWhiteSpace(terrainName)
                ? tq.ListTerrainNames(true).FirstOrDefault()
                : terrainName;
            // Unlike GetCorridorEdgeCutFill, no terrain is not an error here; terrain stays null
            // and the terrain fields report no_terrain.
            var terrain = string.IsNullOrWhiteSpace(resolvedTerrain) ? null : tq.FindByName(resolvedTerrain, null);

            XSCutPoint[] rawPoints;
            try
            {
                rawPoints = corridor.GetXSCutPoints(station, leftWidth, rightWidth, 0.0, WhichFeatures.Centre);
            }
            catch (Exception ex)
            {
                // The SDK error is rethrown with the station in the message, unlike
                // QuerySectionCorridors, which swallows it.
                throw new InvalidOperationException($"Could not read XS at station {station}: {ex.Message}");
            }

            if (rawPoints == null || rawPoints.Length == 0)
                throw new InvalidOperationException($"No XS points found at station {station}. Corridor may need to be processed first.");

            // sort by offset ascending (left to right order on plan)
            var points = rawPoints.OrderBy(p => p.Point.X).ToArray();

            var pointList = new List<object>();
            var connectivityIssues = new List<object>();

            // report all points
            foreach (var p in points)
            {
                double designElev = p.Point.Y;
                double offset = p.Point.X;
                double? terrainElev = null;
                // Status stays no_terrain when no terrain was resolved, and becomes
                // outside_terrain when the terrain has no elevation at that plan position.
                string terrainStatus = "no_terrain";
                double depthVsTerrain = 0;
                string surfaceRelation = "unknown";

                if (terrain != null)
                {
                    var pt = new Bentley.GeometryNET.DPoint3d(p.PointOnPlan.X, p.PointOnPlan.Y, 0.0);
                    terrainElev = tq.GetElevationAt(terrain, pt);
                    if (terrainElev.HasValue)
                    {
                        depthVsTerrain = terrainElev.Value - designElev;
                        // Uses a ±0.01 tolerance, wider than the ±0.001 used by
                        // GetCorridorEdgeCutFill. For example, terrain 50.005 over design 50.000
                        // is on_grade here but cut there.
                        surfaceRelation = depthVsTerrain > 0.01 ? "cut" : depthVsTerrain < -0.01 ? "fill" : "on_grade";
                        terrainStatus = "ok";
                    }
                    else
                    {
                        terrainStatus = "outside_terrain";
                    }
                }

                pointList.Add(new
                {
                    pointName = p.PointName ?? "",
                    pointFeatureName = p.PointFeatureName ?? "",
                    side = offset < 0 ? "left" : offset > 0 ? "right" : "centre",
                    offset = Math.Round(offset, 4),
                    designElevation = Math.Round(designElev, 4),
                    terrainElevation = terrainElev.HasValue ? (double?)Math.Round(terrainElev.Value, 4) : null,
                    depthVsTerrain = Math.Round(depthVsTerrain, 4),
                    surfaceRelation,
                    terrainStatus,
                    isTop = p.IsTop,
                    isBottom = p.IsBottom,
                    planX = Math.Round(p.PointOnPlan.X, 3),
                    planY = Math.Round(p.PointOnPlan.Y, 3)
                });
            }

            // check connectivity: walk left to right and detect gaps / crossings
            var elementChecks = new List<object>();
            // Compares each point with its left neighbour in the sorted order, so n points give
            // n-1 element checks.
            for (int i = 1; i < points.Length; i++)
            {
                var prev = points[i - 1];
                var curr = points[i];
                double dOffset = curr.Point.X - prev.Point.X;
                double dElev = curr.Point.Y - prev.Point.Y;
                // Slope is only computed when the points are more than 0.001 apart horizontally;
                // otherwise it is reported as 0 percent. For example, dx 2.0 and dy -0.04 give
                // slope 0.02, shown as 2%.
                double slope = dOffset > 0.001 ? Math.Abs(dElev / dOffset) : double.NaN;
                double slopePct = double.IsNaN(slope) ? 0 : Math.Round(slope * 100.0, 2);

                // Points within 0.005 horizontally but more than 0.01 apart in elevation are
                // flagged as a vertical gap. This takes precedence in the issue label.
                bool sameOffset = Math.Abs(dOffset) < 0.005;
                bool verticalGap = sameOffset && Math.Abs(dElev) > 0.01;
                bool crossing = !sameOffset && dOffset < 0;

                string issue = verticalGap ? "VERTICAL_GAP" : crossing ? "OVERLAP" : "OK";
                if (issue != "OK")
                {
                    connectivityIssues.Add(new
                    {
                        issue,
                        fromPoint = prev.PointName,
                        toPoint = curr.PointName,
                        fromOffset = Math.Round(prev.Point.X, 4),
                        toOffset = Math.Round(curr.Point.X, 4),
                        elevDiff = Math.Round(dElev, 4)
                    });
                }

                elementChecks.Add(new
                {
                    fromPoint = prev.PointName ?? "",
                    toPoint = curr.PointName ?? "",
                    dx = Math.Round(dOffset, 4),
                    dy = Math.Round(dElev, 4),
                    slopePct,
                    issue
                });
            }

            // daylight checks: verify each daylight/tie point is on the terrain
            var daylightChecks = new List<object>();
            // Membership is tested against PointName, ignoring case, and a null name is tested as
            // an empty string.
            var daylightCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "Daylight", "EPS", "ETW", "Tie", "hinge", "DL", "day", "ditch" };

            foreach (var p in points)
            {
                if (!daylightCodes.Contains(p.PointName ?? "")) continue;
                // Without terrain no daylight check is possible, so daylightChecks stays empty,
                // which the summary relies on.
                if (terrain == null) continue;

                var planPt = new Bentley.GeometryNET.DPoint3d(p.PointOnPlan.X, p.PointOnPlan.Y, 0.0);
                var elev = tq.GetElevationAt(terrain, planPt);

                if (!elev.HasValue)
                {
                    daylightChecks.Add(new
                    {
                        pointName = p.PointName,
                        offset = Math.Round(p.Point.X, 3),
                        issue = "OUTSIDE_TERRAIN — tie point has no terrain beneath it"
                    });
                }
                else
                {
                    // Same sign convention as above: a positive diff means terrain above design.
                    // Only deviations larger than 0.05 are reported.
                    double diff = elev.Value - p.Point.Y;
                    if (Math.Abs(diff) > 0.05)
                    {
                        daylightChecks.Add(new
                        {
                            pointName = p.PointName,
                            offset = Math.Round(p.Point.X, 3),
                            designElev = Math.Round(p.Point.Y, 3),
                            terrainElev = Math.Round(elev.Value, 3),
                            diff = Math.Round(diff, 3),
                            issue = diff > 0 ? "NOT_TIED — design is BELOW terrain (floating)" : "NOT_TIED — design is ABOVE terrain (buried)"
                        });
                    }
                }
            }

            // The checks run in order: no daylight issues with terrain present gives the all-clear
            // text, even if connectivity issues exist; no terrain gives the skipped text;
            // otherwise both counts are given.
            var summary = daylightChecks.Count == 0 && terrain != null
                ? "All daylight/tie points are on terrain within 50mm tolerance."
                : terrain == null
                    ? "No terrain available — tie analysis skipped."
                    : $"{daylightChecks.Count} daylight/tie issue(s) found. {connectivityIssues.Count} element connectivity issue(s).";

            // totalIssues adds connectivity and daylight issues; elementChecks lists every pair,
            // including those marked OK.
            return new
            {
                success = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                corridor = corridorName,
                station,
                terrain = resolvedTerrain ?? "none",
                totalPoints = pointList.Count,
                totalIssues = connectivityIssues.Count + daylightChecks.Count,
                summary,
                points = pointList,
                elementChecks,
                daylightIssues = daylightChecks,
                connectivityIssues
            };
        }

        /// <summary>
        /// Returns a fixed capability table listing each area with its status and related tool
        /// names; it reads nothing from the model.
        /// </summary>
        public object GetProductionCapabilities()
        {
            return new
            {
                success = true,
                items = new object[]
                {
                    new { area = "corridor_surfaces", status = "supported", tools = new[] { "list_corridor_surfaces", "get_corridor_volumes" } },
                    new { area = "cross_sections", status = "partial", tools = new[] { "get_cross_section_cut_points", "list_cross_section_stations", "set_cross_section_station", "add_cross_section_key_station" }, note = "XS geometry read/write; XS drawing creation is ORD UI" },
                    new { area = "end_condition_aliasing", status = "partial", tools = new[] { "list_end_condition_exceptions", "add_end_condition_exception" }, note = "Simple exceptions via SDK; full target aliasing UI still in ORD" },
                    new { area = "superelevation", status = "supported", tools = new[] { "list_superelevation", "compute_superelevation_at_station", "list_cant" } },
                    new { area = "annotation", status = "partial", tools = new[] { "list_annotation_definitions", "list_annotation_groups" }, note = "Browse definitions; label placement is ORD UI" },
                    new { area = "plan_profile_sheets", status = "ui_only", note = "Use ORD Drawing Production → Create Drawing" },
                    new { area = "hydraulics", status = "ui_only", note = "Use ORD Drainage & Utilities / OpenFlows analysis tools" },
                    new { area = "drainage_placement", status = "ui_only", note = "Use ord.place_drainage_* for coordinates; place in ORD UI" }
                }
            };
        }

        /// <summary>
        /// Single lookup path used by every operation above; whatever happens on an unknown name is
        /// decided by CorridorQuery.FindByName.
        /// </summary>
        private Corridor FindCorridor(string corridorName)
        {
            return _corridors.FindByName(corridorName, true);
        }

        /// <summary>
        /// Gives callers outside this class the same corridor lookup, with the same flag passed to
        /// FindByName.
        /// </summary>
        public Corridor FindCorridorPublic(string corridorName)
        {
            return FindCorridor(corridorName);
        }

        /// <summary>
        /// An explicit role wins. Otherwise the top-mesh flag is checked before the bottom-mesh
        /// flag, and a surface with neither flag is labelled surface.
        /// </summary>
        private static object SurfaceDto(CorridorSurface surface, string role = null)
        {
            return new
            {
                name = surface.Name,
                role = role ?? (surface.IsTopMesh ? "topMesh" : (surface.IsBottomMesh ? "bottomMesh" : "surface")),
                type = surface.Type,
                description = surface.Description,
                startStation = surface.StartStation,
                endStation = surface.EndStation,
                isTopMesh = surface.IsTopMesh,
                isBottomMesh = surface.IsBottomMesh,
                isClosed = surface.IsClosed,
                isOverlay = surface.IsOverlay,
                depth = Math.Round(surface.Depth, 4),
                volume = Math.Round(surface.Volume, 4),
                featureName = surface.FeatureName
            };
        }

        /// <summary>
        /// A smaller projection than SurfaceDto with the same role rule; volume and depth are
        /// rounded to 4 decimals and the stations are passed through unrounded.
        /// </summary>
        private static object VolumeDto(CorridorSurface surface, string role = null)
        {
            return new
            {
                name = surface.Name,
                role = role ?? (surface.IsTopMesh ? "topMesh" : (surface.IsBottomMesh ? "bottomMesh" : "surface")),
                volume = Math.Round(surface.Volume, 4),
                depth = Math.Round(surface.Depth, 4),
                startStation = surface.StartStation,
                endStation = surface.EndStation
            };
        }

        /// <summary>
        /// A null surface never matches, even with a blank filter. A blank filter matches any
        /// non-null surface. Otherwise the filter must equal the name or the feature name, ignoring
        /// case.
        /// </summary>
        private static bool MatchesSurfaceName(CorridorSurface surface, string surfaceName)
        {
            if (surface == null) return false;
            if (string.IsNullOrWhiteSpace(surfaceName)) return true;
            return string.Equals(surface.Name, surfaceName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(surface.FeatureName, surfaceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts both joined and underscore spellings after trimming and lower-casing, so "
        /// Top_And_Bottom " maps to TopAndBottom. Anything unrecognised silently becomes Centre.
        /// </summary>
        private static WhichFeatures ParseWhichFeatures(string whichFeatures)
        {
            if (string.IsNullOrWhiteSpace(whichFeatures))
                return WhichFeatures.Centre;

            switch (whichFeatures.Trim().ToLowerInvariant())
            {
                case "top": return WhichFeatures.Top;
                case "bottom": return WhichFeatures.Bottom;
                case "topandbottom":
                case "top_and_bottom": return WhichFeatures.TopAndBottom;
                case "alternatesurface":
                case "alternate_surface": return WhichFeatures.AlternateSurface;
                case "selection": return WhichFeatures.Selection;
                default: return WhichFeatures.Centre;
            }
        }

        /// <summary>
        /// Same lenient parsing as ParseWhichFeatures. The short underscore forms
        /// backbone_only_left and backbone_only_right map to the BackboneOnly modes, and blank or
        /// unknown text becomes OverrideLeft.
        /// </summary>
        private static EndConditionExceptionMode ParseEndConditionExceptionMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return EndConditionExceptionMode.OverrideLeft;

            switch (mode.Trim().ToLowerInvariant())
            {
                case "overrideleft":
                case "override_left": return EndConditionExceptionMode.OverrideLeft;
                case "overrideright":
                case "override_right": return EndConditionExceptionMode.OverrideRight;
                case "transitionleft":
                case "transition_left": return EndConditionExceptionMode.TransitionLeft;
                case "transitionright":
                case "transition_right": return EndConditionExceptionMode.TransitionRight;
                case "backboneonlyleftside":
                case "backbone_only_left": return EndConditionExceptionMode.BackboneOnlyLeftSide;
                case "backboneonlyrightside":
                case "backbone_only_right": return EndConditionExceptionMode.BackboneOnlyRightSide;
                default: return EndConditionExceptionMode.OverrideLeft;
            }
        }
    }
}
