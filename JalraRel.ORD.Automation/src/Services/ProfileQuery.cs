/*
 * Reads a profile's vertical control points along an alignment and uses them in four ways: as
 * stationed points with grades, as grade segments between neighbouring points, as a cut/fill depth
 * against a terrain at one station, and as cut/fill ranges sampled along the whole alignment. Each
 * public method finds the alignment through AlignmentQuery, the profile through FindProfile and
 * the points through ReadVpis. ReadVpis returns the points sorted by X, which the code treats as
 * distance along, with Y as elevation. GetStationOffset turns distance along into a displayed
 * station. Cut/fill is existing minus design, so a positive value is cut, and every failure throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Read profile VPIs and design elevation along an OpenRoads alignment in the active DGN.
    /// </summary>
    internal sealed class ProfileQuery
    {
        /// <summary>
        /// Created once per ProfileQuery and used by every public method for alignment and terrain
        /// lookups.
        /// </summary>
        private readonly AlignmentQuery _alignments = new AlignmentQuery();
        private readonly TerrainQuery _terrains = new TerrainQuery();

        /// <summary>
        /// The entry grade is the slope from the previous point and the exit grade is the slope to
        /// the next point, both in percent rounded to 4 places. The first point has a null entry
        /// grade and the last has a null exit grade. Example: points (100, 50) and (200, 52) give
        /// the first point an exit grade of (2 / 100) × 100 = 2.0.
        /// </summary>
        public object GetProfileVpis(string alignmentName, string profileName)
        {
            Alignment al = _alignments.FindByName(alignmentName, null);
            Profile profile = FindProfile(al, profileName);
            List<DPoint3d> vpis = ReadVpis(profile);
            // Worked out once and added to every X. With StartStation 1000 and DistanceAlong 0 the
            // offset is 1000, so X = 250 is reported as station 1250.
            double offset = GetStationOffset(al);
            List<object> items = new List<object>();
            for (int i = 0; i < vpis.Count; i++)
            {
                DPoint3d v = vpis[i];
                double? entry = null;
                double? exit = null;
                if (i > 0)
                {
                    DPoint3d prev = vpis[i - 1];
                    double dx = v.X - prev.X;
                    // Two points whose X values are within 1e-6 would divide by nearly zero, so
                    // the grade stays null instead.
                    if (Math.Abs(dx) > 1e-6)
                        entry = Math.Round(((v.Y - prev.Y) / dx) * 100.0, 4);
                }
                if (i < vpis.Count - 1)
                {
                    DPoint3d next = vpis[i + 1];
                    double dx = next.X - v.X;
                    if (Math.Abs(dx) > 1e-6)
                        exit = Math.Round(((next.Y - v.Y) / dx) * 100.0, 4);
                }
                items.Add(new
                {
                    index = i,
                    station = Math.Round(v.X + offset, 3),
                    elevation = Math.Round(v.Y, 3),
                    entryGradePercent = entry,
                    exitGradePercent = exit
                });
            }
            return new
            {
                ok = true,
                alignment = alignmentName,
                profile = profile.Name,
                count = items.Count,
                vpis = items
            };
        }

        /// <summary>
        /// Produces one segment for each pair of neighbouring points, so n points give n − 1
        /// segments and a single point gives none. The length is the signed horizontal difference
        /// in X, not the sloped length.
        /// </summary>
        public object GetProfileGrades(string alignmentName, string profileName)
        {
            Alignment al = _alignments.FindByName(alignmentName, null);
            Profile profile = FindProfile(al, profileName);
            List<DPoint3d> vpis = ReadVpis(profile);
            double offset = GetStationOffset(al);
            List<object> segments = new List<object>();
            for (int i = 0; i < vpis.Count - 1; i++)
            {
                DPoint3d a = vpis[i];
                DPoint3d b = vpis[i + 1];
                double dx = b.X - a.X;
                // A vertical pair gets a grade of 0 instead of an infinite one. Example: a = (0,
                // 100) and b = (50, 99) give (−1 / 50) × 100 = −2%.
                double gradePct = Math.Abs(dx) > 1e-6 ? ((b.Y - a.Y) / dx) * 100.0 : 0.0;
                segments.Add(new
                {
                    fromStation = Math.Round(a.X + offset, 3),
                    toStation = Math.Round(b.X + offset, 3),
                    fromElevation = Math.Round(a.Y, 3),
                    toElevation = Math.Round(b.Y, 3),
                    gradePercent = Math.Round(gradePct, 4),
                    length = Math.Round(dx, 3)
                });
            }
            return new
            {
                ok = true,
                alignment = alignmentName,
                profile = profile.Name,
                segmentCount = segments.Count,
                segments
            };
        }

        /// <summary>
        /// Compares terrain and design elevation on the centerline (offset 0) at one station. The
        /// terrain value is read at the centerline's X/Y, and the design value comes from
        /// straight-line interpolation between the profile's sorted control points.
        /// </summary>
        public object GetCutFillDepth(string alignmentName, string profileName, double station,
            string terrainName)
        {
            Alignment al = _alignments.FindByName(alignmentName, null);
            LinearElement geom = al.LinearGeometry;
            if (geom == null)
                throw new InvalidOperationException("Alignment has no geometry.");

            double offset = GetStationOffset(al);
            // Turns the station back into distance along. Example: station 1250 with an offset of
            // 1000 gives 250.
            double distAlong = station - offset;
            LinearPoint centerline = geom.GetPointAtDistanceOffset(distAlong, 0);
            // A null point from GetPointAtDistanceOffset is reported as a station outside the
            // alignment.
            if (centerline == null)
                throw new InvalidOperationException($"Station {station} is outside alignment extents.");

            // When no terrain name is given, the first name returned by ListTerrainNames(true) is
            // used; if there are no names, the check below throws.
            string useTerrain = string.IsNullOrWhiteSpace(terrainName)
                ? _terrains.ListTerrainNames(true).FirstOrDefault()
                : terrainName;
            if (string.IsNullOrWhiteSpace(useTerrain))
                throw new InvalidOperationException("No terrain surfaces available.");

            TerrainSurface terrain = _terrains.FindByName(useTerrain, null);
            // A null elevation means the centerline point is not covered by the terrain.
            double? existing = _terrains.GetElevationAt(terrain, centerline.Coordinates);
            if (!existing.HasValue)
                throw new InvalidOperationException($"Station {station} is outside terrain extents.");

            Profile profile = FindProfile(al, profileName);
            double designZ = InterpolateElevation(ReadVpis(profile), distAlong);
            // Example: existing 102.4 and design 100.0 give 2.4, which is classified as cut.
            double cutFill = existing.Value - designZ; // positive = cut

            return new
            {
                ok = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                alignment = alignmentName,
                profile = profile.Name,
                terrain = useTerrain,
                station = Math.Round(station, 3),
                existingElevation = Math.Round(existing.Value, 3),
                designElevation = Math.Round(designZ, 3),
                cutFill = Math.Round(cutFill, 3),
                classification = cutFill > 0 ? "cut" : cutFill < 0 ? "fill" : "match"
            };
        }

        /// <summary>
        /// Samples the whole alignment at fixed steps and groups neighbouring samples that share a
        /// sign into cut or fill ranges. For each range it reports the start and end stations, the
        /// length, the average depth and the maximum depth.
        /// </summary>
        public object GetCutFillRanges(
            string alignmentName,
            string profileName,
            string terrainName,
            double sampleIntervalM)
        {
            // An interval of zero or less falls back to 5.0.
            if (sampleIntervalM <= 0)
                sampleIntervalM = 5.0;

            Alignment al = _alignments.FindByName(alignmentName, null);
            LinearElement geom = al.LinearGeometry;
            if (geom == null)
                throw new InvalidOperationException("Alignment has no geometry.");

            double offset = GetStationOffset(al);
            double totalLength = geom.Length;
            string useTerrain = string.IsNullOrWhiteSpace(terrainName)
                ? _terrains.ListTerrainNames(true).FirstOrDefault()
                : terrainName;
            if (string.IsNullOrWhiteSpace(useTerrain))
                throw new InvalidOperationException("No terrain surfaces available.");

            TerrainSurface terrain = _terrains.FindByName(useTerrain, null);
            Profile profile = FindProfile(al, profileName);
            List<DPoint3d> vpis = ReadVpis(profile);

            var samples = new List<(double Station, double Existing, double Designed, double CutFill)>();
            // The loop always reaches the end of the alignment exactly once. Example: length 12
            // and interval 5 sample 0, 5, 10 and 15, and 15 is clamped to 12. Length 10 stops at
            // 10, because 15 fails the test against 15 − 1e-6.
            for (double d = 0; d < totalLength + sampleIntervalM - 1e-6; d += sampleIntervalM)
            {
                double dist = Math.Min(d, totalLength);
                LinearPoint cl = geom.GetPointAtDistanceOffset(dist, 0);
                // Skipped samples leave no entry in the list, so a range can span a gap where the
                // alignment or terrain gave no value.
                if (cl == null) continue;
                double? existing = _terrains.GetElevationAt(terrain, cl.Coordinates);
                if (!existing.HasValue) continue;
                double designZ = InterpolateElevation(vpis, dist);
                samples.Add((dist + offset, existing.Value, designZ, existing.Value - designZ));
            }

            var ranges = new List<object>();
            int i = 0;
            while (i < samples.Count)
            {
                var s = samples[i];
                // Depths within ±0.001 count as a match: they start no range and end any open one.
                bool isCut = s.CutFill > 0.001;
                bool isFill = s.CutFill < -0.001;
                if (!isCut && !isFill)
                {
                    i++;
                    continue;
                }
                string type = isCut ? "cut" : "fill";
                double startSt = s.Station;
                double endSt = s.Station;
                double totalVol = 0;
                int count = 0;
                double maxDepth = 0;
                // Starts at the sample that opened the range, so that sample is always counted. On
                // a break, i stays on the breaking sample, and the outer loop deals with it next.
                for (; i < samples.Count; i++)
                {
                    var cur = samples[i];
                    bool curIsCut = cur.CutFill > 0.001;
                    bool curIsFill = cur.CutFill < -0.001;
                    // True only when the sample's sign is the opposite of the range's, meaning cut
                    // turns to fill or fill turns to cut.
                    if (curIsCut != isCut && curIsFill != isFill) break;
                    if (!curIsCut && !curIsFill) break;
                    endSt = cur.Station;
                    // Despite its name, totalVol is a sum of absolute depths and is only used to
                    // work out the average. Example: depths 1.0, 2.0 and 3.0 give an average of
                    // 2.0 and a maximum of 3.0. A range of a single sample has a length of 0.
                    totalVol += Math.Abs(cur.CutFill);
                    maxDepth = Math.Max(maxDepth, Math.Abs(cur.CutFill));
                    count++;
                }
                ranges.Add(new
                {
                    type,
                    fromStation = Math.Round(startSt, 3),
                    toStation = Math.Round(endSt, 3),
                    length = Math.Round(endSt - startSt, 3),
                    avgDepth = count > 0 ? Math.Round(totalVol / count, 3) : 0,
                    maxDepth = Math.Round(maxDepth, 3)
                });
            }

            return new
            {
                ok = true,
                unit = ModelUnits.GetMasterUnitLabel(),
                alignment = alignmentName,
                profile = profile.Name,
                terrain = useTerrain,
                sampleIntervalM,
                sampleCount = samples.Count,
                rangeCount = ranges.Count,
                ranges
            };
        }

        /// <summary>
        /// Returns 0 for an empty list. Stations before the first point or after the last point
        /// take the end elevation. Anywhere else the result is straight-line interpolation inside
        /// the first segment that contains the station. Example: (100, 50) and (200, 52) at station
        /// 150 give t = 0.5, so the elevation is 51.
        /// </summary>
        private static double InterpolateElevation(List<DPoint3d> vpis, double station)
        {
            if (vpis.Count == 0)
                return 0;
            if (station <= vpis[0].X)
                return vpis[0].Y;
            if (station >= vpis[vpis.Count - 1].X)
                return vpis[vpis.Count - 1].Y;

            for (int i = 0; i < vpis.Count - 1; i++)
            {
                if (station >= vpis[i].X && station <= vpis[i + 1].X)
                {
                    double t = (station - vpis[i].X) / (vpis[i + 1].X - vpis[i].X);
                    return vpis[i].Y + t * (vpis[i + 1].Y - vpis[i].Y);
                }
            }

            // Fallback for a station that no segment contains.
            var last = vpis[vpis.Count - 1];
            return last.Y;
        }

        /// <summary>
        /// An exact case-insensitive match wins wherever it is in profile order; only without one
        /// is the first name that merely ends with profileName accepted.
        /// </summary>
        private Profile FindProfile(Alignment alignment, string profileName)
        {
            foreach (Profile p in alignment.Profiles)
            {
                if (string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            // Reached only when no name matched exactly. Example: profileName "Design" would
            // accept a profile named "Road A Design".
            foreach (Profile p in alignment.Profiles)
            {
                // The null check is needed because EndsWith is called on the profile's name.
                if (p.Name != null && p.Name.EndsWith(profileName, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            // Also thrown when the alignment has no profiles.
            throw new InvalidOperationException(
                $"Profile '{profileName}' not found on alignment '{alignment.Name}'.");
        }

        /// <summary>
        /// Asks for all of the listed control point types in one call, drops Z so each point is
        /// (distance, elevation, 0), and sorts by X. The ascending order is what the grade loops
        /// and InterpolateElevation rely on.
        /// </summary>
        private static List<DPoint3d> ReadVpis(Profile profile)
        {
            // A non-null ProfileGeometry that is not a LinearElement makes this cast throw
            // InvalidCastException; a null one reaches the check below.
            LinearElement geom = (LinearElement)profile.ProfileGeometry;
            if (geom == null)
                throw new InvalidOperationException("Profile has no geometry.");

            VerticalControlPointTypes vcpTypes =
                VerticalControlPointTypes.VCP_VPI |
                VerticalControlPointTypes.VCP_IP |
                VerticalControlPointTypes.VCP_BVCE |
                VerticalControlPointTypes.VCP_EVCE |
                VerticalControlPointTypes.VCP_BVC |
                VerticalControlPointTypes.VCP_EVC |
                VerticalControlPointTypes.VCP_PVT |
                VerticalControlPointTypes.VCP_LVLVER |
                VerticalControlPointTypes.VCP_UVLVER |
                VerticalControlPointTypes.VCP_VERANGE |
                VerticalControlPointTypes.VCP_OFFMAIN;

            // The null-conditional call handles a null result from GetVerticalControlPoints, which
            // then fails the check below together with an empty array.
            DPoint3d[] raw = geom.GetVerticalControlPoints(vcpTypes)?.GetVertices();
            if (raw == null || raw.Length == 0)
                throw new InvalidOperationException("Could not read profile VPIs.");

            // OrderBy is a stable sort, so points with the same X keep the order in which the API
            // returned them.
            return raw
                .Select(v => new DPoint3d(v.X, v.Y, 0))
                .OrderBy(v => v.X)
                .ToList();
        }

        /// <summary>
        /// The offset is StartStation minus DistanceAlong. If stationing is null or reading it
        /// throws, the result is 0, and stations then equal distance along.
        /// </summary>
        private static double GetStationOffset(Alignment al)
        {
            try
            {
                Stationing st = al.Stationing;
                if (st != null)
                    return st.StartStation - st.DistanceAlong;
            }
            catch
            {
                // Stationing unavailable — use absolute chainage.
            }
            return 0;
        }
    }
}
