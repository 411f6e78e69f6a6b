/*
 * Generates and edits the vertical profiles of alignments. Terrain is sampled along each
 * alignment's linear geometry into points whose X is the station and Y the elevation. Those points
 * are reduced to VPIs: an upper envelope over a raised floor for min fill, Douglas-Peucker plus a
 * grade cap for best fit, or plain fixed-step samples for terrain-following and edit actions. The
 * VPIs become a ProfileElement, either tangents joined by parabolas sized from design-speed K
 * values or a chain of straight lines, which is then assigned to an existing profile or used to
 * create one. Edits read a profile's control points back as a VPI list, change that list, and
 * write it back as straight lines. Every public method returns an anonymous result object for the
 * caller to serialise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Highway profile creation and editing.
    /// All write operations run inside OrdSession.RunWrite / RunTransient.
    /// </summary>
    internal sealed class ProfileEditor
    {
        /// <summary>
        /// Each editor owns its own session. Deletions go through its RunWrite, and profile
        /// creation and geometry replacement go through RunTransient.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();
        private readonly AlignmentQuery _alignments = new AlignmentQuery();
        /// <summary>
        /// The terrain helper resolves models by name and returns a nullable elevation at a plan
        /// point. Callers either fall back to the plan point's Z or record the missing elevation as
        /// null.
        /// </summary>
        private readonly TerrainQuery _terrains = new TerrainQuery();

        /// <summary>
        /// Used for terrain-following VPIs, and as SampleTerrainProfile's default when a
        /// non-positive interval is passed. Min-fill and best-fit sampling use a fixed 5 m step
        /// instead.
        /// </summary>
        private const double SampleIntervalM = 10.0;

        // ── read ─────────────────────────────────────────────────────────────

        public IReadOnlyList<object> ListProfiles(string alignmentName)
        {
            // Returns one {name, active} entry per profile, in alignment order. Because
            // IsActiveProfile compares names, more than one entry can be active when names repeat.
            var alignment = _alignments.FindByName(alignmentName);
            var result = new List<object>();
            foreach (var p in alignment.Profiles)
                result.Add(new { name = p.Name, active = IsActiveProfile(alignment, p) });
            return result;
        }

        // ═══════════════════════════════════════════════════════════════════
        // AASHTO DESIGN SPEED → MINIMUM K-VALUES TABLE
        // ═══════════════════════════════════════════════════════════════════

        private static double AashtoKCrest(double speedKph)
        {
            // Stepped lookup where each threshold is an inclusive upper bound: 60 km/h gives 7.0,
            // 61 km/h gives 13.0, and anything above 120 gets the last value. The result is later
            // multiplied by the grade difference in percent to get a curve length.
            if (speedKph <= 50) return  4.0;
            if (speedKph <= 60) return  7.0;
            if (speedKph <= 70) return 13.0;
            if (speedKph <= 80) return 26.0;
            if (speedKph <= 90) return 52.0;
            if (speedKph <= 100) return 84.0;
            if (speedKph <= 110) return 117.0;
            if (speedKph <= 120) return 197.0;
            return 285.0;
        }

        /// <summary>
        /// Sag counterpart with the same inclusive thresholds. BuildProfileWithKCurves uses it when
        /// the grade rises through a VPI.
        /// </summary>
        private static double AashtoKSag(double speedKph)
        {
            if (speedKph <= 50) return 7.0;
            if (speedKph <= 60) return 12.0;
            if (speedKph <= 70) return 19.0;
            if (speedKph <= 80) return 29.0;
            if (speedKph <= 90) return 42.0;
            if (speedKph <= 100) return 61.0;
            if (speedKph <= 110) return 84.0;
            if (speedKph <= 120) return 111.0;
            return 145.0;
        }

        // ═══════════════════════════════════════════════════════════════════
        // NEW PROFILE: MIN FILL
        // ═══════════════════════════════════════════════════════════════════

        public object CreateMinFillProfile(
            string alignmentName,
            string terrainName,
            double minFillM,
            double designSpeedKph,
            string newProfileName)
        {
            // Both K values are fixed before any geometry work and echoed in the result, so each
            // curve's effective K can be compared against them.
            var kCrest = AashtoKCrest(designSpeedKph);
            var kSag   = AashtoKSag(designSpeedKph);

            var alignment = _alignments.FindByName(alignmentName);
            var linear = alignment.LinearGeometry ?? throw new InvalidOperationException("Alignment has no geometry.");
            var terrain = _terrains.FindByName(terrainName);
            if (terrain == null)
                throw new InvalidOperationException($"Terrain '{terrainName}' not found.");

            // Stations are distances along the linear geometry, from 0 up to its Length.
            double stationEnd = linear.Length;
            double interval = 5.0;

            // 1. Sample floor
            var floor = new List<DPoint3d>();
            // The loop bound and the clamp below give a final sample exactly at the end without a
            // duplicate. With length 23 and step 5, samples fall at 0, 5, 10, 15, 20, then 25
            // clamped to 23. With length 20 sampling stops at 20, because 25 is not below 24.999.
            for (double station = 0.0; station < stationEnd + interval - 0.001; station += interval)
            {
                double stFloor = Math.Min(station, stationEnd);
                var pt = GetPlanPoint(linear, stFloor);
                // If the terrain gives no elevation here, the plan point's own Z is used, so every
                // station still yields a floor point.
                double terrainZ = _terrains.GetElevationAt(terrain, pt) ?? pt.Z;
                // Z is always 0 in these points. The floor is the terrain lifted by minFillM, the
                // lowest line the profile may follow.
                floor.Add(new DPoint3d(stFloor, terrainZ + minFillM, 0));
            }

            // 2. Upper envelope
            var vpis = BuildUpperEnvelope(floor, tolerance: 0.02);

            // 3. Build parabolas; fall back to straight lines if geometry fails.
            ProfileElement element;
            var curveLog = new List<object>();
            const double minCurveLenM = 30.0;
            string? buildError = null;
            // If any parabola fails, the whole profile falls back to straight tangents through the
            // same VPIs. The reason is returned as geometryFallback, and curveLog stays empty.
            try
            {
                var result = BuildProfileWithKCurves(vpis, kCrest, kSag, minCurveLenM, floor);
                element = result.Element;
                curveLog = result.Curves;
            }
            catch (Exception ex)
            {
                buildError = $"Parabola build failed ({ex.GetType().Name}: {ex.Message}); using straight-line fallback.";
                element = BuildProfileElement(vpis);
            }

            // Replaces the geometry of a profile with exactly this name, or creates a new profile
            // and makes it active.
            ApplyVpisInternal(alignment, newProfileName, element, setActive: true);

            // curveCount counts only VPIs that received a parabola. VPIs with a grade change under
            // 0.05 %, or swallowed by the previous curve, are not counted.
            return new
            {
                ok = true,
                alignment = alignmentName,
                newProfile = newProfileName,
                terrain = terrainName,
                offsetM = minFillM,
                designSpeedKph = designSpeedKph,
                kCrest = kCrest,
                kSag = kSag,
                vpiCount = vpis.Count,
                curveCount = curveLog.Count,
                curves = curveLog,
                message = $"Profile '{newProfileName}' created: {vpis.Count} VPIs, {curveLog.Count} vertical curves",
                geometryFallback = buildError
            };
        }

        /// <summary>Read-only terrain sampling along the alignment for diagnostics/preview.</summary>
        public object SampleTerrainProfile(string alignmentName, string terrainName, double sampleIntervalM)
        {
            // Nothing is written to the model here; terrain and geometry are only read.
            var alignment = _alignments.FindByName(alignmentName);
            var linear = alignment.LinearGeometry ?? throw new InvalidOperationException("Alignment has no geometry.");
            var terrain = _terrains.FindByName(terrainName);
            if (terrain == null)
                throw new InvalidOperationException($"Terrain '{terrainName}' not found.");

            double stationEnd = linear.Length;
            // A zero or negative step would never move the loop toward the end, so such values
            // fall back to SampleIntervalM.
            double step = sampleIntervalM > 0 ? sampleIntervalM : SampleIntervalM;
            var points = new List<object>();
            // Sentinels that survive only when no sample had an elevation. The result then reports
            // min, max and range as null.
            double minZ = double.MaxValue, maxZ = double.MinValue;
            double? prevZ = null;
            double totalVariation = 0;

            for (double station = 0.0; station < stationEnd + step - 0.001; station += step)
            {
                double s = Math.Min(station, stationEnd);
                var pt = GetPlanPoint(linear, s);
                // Stations with no terrain elevation are still listed with a null elevation, but
                // they do not affect min, max or variation.
                double? z = _terrains.GetElevationAt(terrain, pt);
                if (z.HasValue)
                {
                    if (z.Value < minZ) minZ = z.Value;
                    if (z.Value > maxZ) maxZ = z.Value;
                    // Variation sums absolute changes between consecutive stations that have
                    // elevations, bridging gaps: 100, null, 103, 101 gives 3 + 2 = 5.
                    if (prevZ.HasValue)
                        totalVariation += Math.Abs(z.Value - prevZ.Value);
                    prevZ = z.Value;
                }
                points.Add(new
                {
                    station = Math.Round(s, 3),
                    station3D = Math.Round(10000.0 + s, 3),
                    elevation = z.HasValue ? Math.Round(z.Value, 3) : (double?)null
                });
            }

            return new
            {
                ok = true,
                alignment = alignmentName,
                terrain = terrainName,
                sampleIntervalM = sampleIntervalM,
                pointCount = points.Count,
                stationEnd = Math.Round(stationEnd, 3),
                minElevation = minZ < double.MaxValue ? (double?)Math.Round(minZ, 3) : null,
                maxElevation = maxZ > double.MinValue ? (double?)Math.Round(maxZ, 3) : null,
                elevationRange = minZ < double.MaxValue ? (double?)Math.Round(maxZ - minZ, 3) : null,
                totalVariationM = Math.Round(totalVariation, 3),
                points = points
            };
        }

        // ═══════════════════════════════════════════════════════════════════
        // NEW PROFILE: BEST FIT
        // ═══════════════════════════════════════════════════════════════════

        public object CreateBestFitProfile(
            string alignmentName,
            string terrainName,
            double toleranceM,
            double designSpeedKph,
            double maxGradePct,
            string newProfileName)
        {
            // Unlike min fill, best fit follows the raw terrain with no offset added.
            var kCrest = AashtoKCrest(designSpeedKph);
            var kSag   = AashtoKSag(designSpeedKph);

            var alignment = _alignments.FindByName(alignmentName);
            var linear = alignment.LinearGeometry ?? throw new InvalidOperationException("Alignment has no geometry.");
            var terrain = _terrains.FindByName(terrainName);
            if (terrain == null)
                throw new InvalidOperationException($"Terrain '{terrainName}' not found.");

            double stationEnd = linear.Length;
            double sampleInterval = 5.0;

            var terrainSurface = new List<DPoint3d>();
            for (double station = 0.0; station < stationEnd + sampleInterval - 0.001; station += sampleInterval)
            {
                double s = Math.Min(station, stationEnd);
                var pt = GetPlanPoint(linear, s);
                // Missing terrain elevation falls back to the plan point's Z, so the list has one
                // point per sampled station.
                double terrainZ = _terrains.GetElevationAt(terrain, pt) ?? pt.Z;
                terrainSurface.Add(new DPoint3d(s, terrainZ, 0));
            }

            // Douglas-Peucker keeps samples lying more than toleranceM from the simplifying
            // chords. Grades are capped afterwards, so a capped VPI can sit farther than
            // toleranceM from the terrain.
            var vpis = DouglasPeucker(terrainSurface, toleranceM);
            vpis = CapGrades(vpis, maxGradePct);

            ProfileElement element;
            var curves = new List<object>();
            string? buildError = null;
            try
            {
                // Uses the same 30 m minimum curve length as min fill. The terrain list is passed
                // along with the VPIs.
                var result = BuildProfileWithKCurves(
                    vpis, kCrest, kSag, 30.0, terrainSurface);
                element = result.Element;
                curves = result.Curves;
            }
            catch (Exception ex)
            {
                // Fallback to straight tangents through the same VPIs. Curves are cleared so no K
                // results are reported.
                element = BuildProfileElement(vpis);
                curves = new List<object>();
                buildError = $"K-curve build failed ({ex.Message}); straight-line profile created.";
            }

            ApplyVpisInternal(alignment, newProfileName, element, setActive: true);

            // Counts curves whose pass flag is false by reading the anonymous objects' "pass"
            // property through reflection. The property name must stay in step with
            // BuildProfileWithKCurves, otherwise the count is silently 0.
            int violations = curves.Count(c =>
                c.GetType().GetProperty("pass") is PropertyInfo pi && !(bool)pi.GetValue(c)!);

            return new
            {
                ok = true,
                newProfile = newProfileName,
                vpiCount = vpis.Count,
                curveCount = curves.Count,
                kViolations = violations,
                toleranceM = toleranceM,
                maxGradePct = maxGradePct,
                buildError = buildError,
                curves = curves
            };
        }

        /// <summary>
        /// Walks the VPIs in order and moves each one vertically, keeping its station, so that the
        /// segment from the previously kept point is no steeper than maxGradePct.
        /// </summary>
        private static List<DPoint3d> CapGrades(List<DPoint3d> vpis, double maxGradePct)
        {
            // One point or fewer, or a non-positive cap, returns an unmodified copy. Passing 0
            // therefore disables capping.
            if (vpis.Count <= 1 || maxGradePct <= 0) return new List<DPoint3d>(vpis);
            var result = new List<DPoint3d> { vpis[0] };
            for (int i = 1; i < vpis.Count; i++)
            {
                // The grade is measured from the last kept, possibly already capped, point, so a
                // cap carries forward into the next segments.
                var prev = result[result.Count - 1];
                var curr = vpis[i];
                double dx = curr.X - prev.X;
                // Points within 1 mm of the previous station pass unchanged, which avoids dividing
                // by a near-zero distance.
                if (dx < 0.001) { result.Add(curr); continue; }
                double g = (curr.Y - prev.Y) / dx * 100.0;
                if (Math.Abs(g) > maxGradePct)
                {
                    double sign = Math.Sign(g);
                    // Example: prev (0, 100), curr (50, 110), cap 5 %. The grade is 20 %, so curr
                    // is lowered to 100 + 0.05 × 50 = 102.5, and the next segment starts from
                    // 102.5.
                    double capZ = prev.Y + sign * (maxGradePct / 100.0) * dx;
                    curr = new DPoint3d(curr.X, capZ, 0);
                }
                result.Add(curr);
            }
            return result;
        }

        // ═══════════════════════════════════════════════════════════════════
        // ALGORITHMS
        // ═══════════════════════════════════════════════════════════════════

        private static List<DPoint3d> DouglasPeucker(List<DPoint3d> points, double toleranceM)
        {
            // Two or fewer points cannot be simplified; a copy is returned.
            if (points.Count <= 2) return new List<DPoint3d>(points);
            var keep = new bool[points.Count];
            // Both endpoints are always kept, so the simplified line spans the same station range
            // as the input.
            keep[0] = true;
            keep[points.Count - 1] = true;
            DouglasPeuckerRecursive(points, keep, 0, points.Count - 1, toleranceM);
            // The keep flags are read in index order, so the result keeps the input's station
            // order.
            var r = new List<DPoint3d>();
            for (int i = 0; i < points.Count; i++)
                if (keep[i]) r.Add(points[i]);
            return r;
        }

        /// <summary>
        /// Finds the interior point farthest from the chord between start and end. If it is farther
        /// than tol, the point is kept and both halves are processed the same way. Station and
        /// elevation are treated as the same unit in the distance.
        /// </summary>
        private static void DouglasPeuckerRecursive(
            List<DPoint3d> pts, bool[] keep, int start, int end, double tol)
        {
            // Neighbouring indices have no interior point to test.
            if (end - start <= 1) return;
            double x1 = pts[start].X, y1 = pts[start].Y;
            double x2 = pts[end].X, y2 = pts[end].Y;
            double dx = x2 - x1, dy = y2 - y1;
            double len = Math.Sqrt(dx*dx + dy*dy);
            double maxDist = 0;
            int maxI = start;
            for (int i = start + 1; i < end; i++)
            {
                double px = pts[i].X - x1, py = pts[i].Y - y1;
                // Perpendicular distance is the cross product divided by chord length. When start
                // and end coincide, the straight distance to start is used instead.
                double dist = len > 0 ? Math.Abs(py*dx - px*dy) / len : Math.Sqrt(px*px + py*py);
                if (dist > maxDist) { maxDist = dist; maxI = i; }
            }
            // The comparison is strict, so a point lying exactly tol away is dropped.
            if (maxDist > tol)
            {
                keep[maxI] = true;
                // maxI is the shared endpoint of both halves, so it is never tested again.
                DouglasPeuckerRecursive(pts, keep, start, maxI, tol);
                DouglasPeuckerRecursive(pts, keep, maxI, end, tol);
            }
        }

        /// <summary>
        /// Greedy pass from the first floor point. From each anchor it jumps to the farthest floor
        /// point whose chord stays no more than tolerance below every floor point in between.
        /// </summary>
        private static List<DPoint3d> BuildUpperEnvelope(
            List<DPoint3d> floor, double tolerance)
        {
            if (floor.Count <= 2) return new List<DPoint3d>(floor);

            // The anchor taken from result is always floor[i], because each added point is
            // floor[best] and i becomes best.
            var result = new List<DPoint3d> { floor[0] };
            int i = 0;
            while (i < floor.Count - 1)
            {
                var anchor = result[result.Count - 1];
                int best = i + 1;
                // Stops at the first endpoint that fails. A farther endpoint that would pass again
                // is never tried, and checking is quadratic per anchor in the worst case.
                for (int j = i + 2; j < floor.Count; j++)
                {
                    var endpoint = floor[j];
                    bool ok = true;
                    for (int k = i + 1; k < j; k++)
                    {
                        // t is the fraction of the way along the chord. Sampled stations increase,
                        // so the denominator is positive.
                        double t = (floor[k].X - anchor.X) / (endpoint.X - anchor.X);
                        double interp = anchor.Y + t * (endpoint.Y - anchor.Y);
                        // Example, floor Y 10, 9, 10 at X 0, 5, 10: the chord gives 10 at X 5,
                        // which is not below 8.98, so X 10 is reached. With floor 10, 12, 10
                        // instead, 10 is below 11.98, so the anchor stops at X 5.
                        if (interp < floor[k].Y - tolerance) { ok = false; break; }
                    }
                    if (!ok) break;
                    best = j;
                }
                // best is at least i + 1, so each pass advances and the loop ends on the last
                // floor point.
                result.Add(floor[best]);
                i = best;
            }
            return result;
        }

        /// <summary>
        /// Turns VPIs into tangents joined by parabolas centred on interior VPIs. Each curve's
        /// length comes from K × A, is capped by the neighbouring tangents, and is given a minimum
        /// length. Returns the element plus one diagnostic object per curve.
        /// </summary>
        private static (ProfileElement Element, List<object> Curves) BuildProfileWithKCurves(
            List<DPoint3d> vpis, double kCrest, double kSag, double minCurveLenM, List<DPoint3d>? floor)
        {
            var curves = new List<object>();
            if (vpis.Count < 2) throw new ArgumentException("Need at least 2 VPIs.");
            // Two VPIs make a single straight line with no curves.
            if (vpis.Count == 2)
            {
                return ((ProfileElement)new ProfileLine(
                    new DPoint3d(vpis[0].X, vpis[0].Y, 0),
                    new DPoint3d(vpis[1].X, vpis[1].Y, 0)), curves);
            }

            var elements = new List<ProfileElement>();
            var prev = vpis[0];
            // currentX and currentY mark where the last emitted element ends. That is either a VPI
            // reached by a straight tangent or the end of the last parabola.
            double currentX = prev.X;
            double currentY = prev.Y;

            for (int i = 1; i < vpis.Count - 1; i++)
            {
                var m = vpis[i];
                var next = vpis[i + 1];
                // If the previous curve's second half reached within 1 mm of this VPI or past it,
                // the VPI is skipped and its grade change gets no curve of its own.
                if (currentX >= m.X - 0.001) continue;

                // After a parabola, the current point lies on the line from the previous VPI to
                // this one, so g1 equals the previous g2.
                double g1 = (m.Y - currentY) / (m.X - currentX) * 100.0;
                double g2 = (next.Y - m.Y) / (next.X - m.X) * 100.0;
                double algebraicDiff = g2 - g1;
                double A = Math.Abs(algebraicDiff);

                // A grade change under 0.05 percentage points gets a straight tangent to the VPI
                // instead of a curve.
                if (A < 0.05)
                {
                    elements.Add(new ProfileLine(
                        new DPoint3d(currentX, currentY, 0), new DPoint3d(m.X, m.Y, 0)));
                    currentX = m.X;
                    currentY = m.Y;
                    continue;
                }

                // Crest when the grade falls through the VPI (g2 < g1); sag when it rises.
                bool isCrest = algebraicDiff < 0;
                double kRequired = isCrest ? kCrest : kSag;
                // Example at 80 km/h with kCrest 26: g1 +3 %, g2 -2 % gives A = 5 and L = 130 m.
                double requiredLen = kRequired * A;

                double maxLeft = m.X - currentX;
                double maxRight = next.X - m.X;
                // The cap is 90 % of the shorter neighbouring distance, taken on each side of the
                // VPI. With 100 m left and 60 m right, maxHalf is 54, so the 130 m from the
                // example becomes 108 m.
                double maxHalf = Math.Min(maxLeft, maxRight) * 0.9;

                if (maxHalf > 0)
                    requiredLen = Math.Min(requiredLen, 2.0 * maxHalf);

                // The minimum is applied after the cap, so a 30 m curve can extend past a close
                // neighbouring VPI. That VPI is then skipped by the check above.
                requiredLen = Math.Max(minCurveLenM, requiredLen);
                double halfL = requiredLen / 2.0;
                // halfA is the station where the curve begins, half its length before the VPI.
                double halfA = m.X - halfL;

                // A tangent is added only if the curve starts at least 1 cm beyond the current
                // point.
                if (halfA > currentX + 0.01)
                {
                    // The curve start's elevation is taken on the incoming grade line, measured
                    // back from the VPI.
                    double bzAtHalfA = m.Y - (g1 / 100.0) * halfL;
                    elements.Add(new ProfileLine(
                        new DPoint3d(currentX, currentY, 0),
                        new DPoint3d(halfA, bzAtHalfA, 0)));
                }

                double s1 = g1 / 100.0, s2 = g2 / 100.0;
                double m1 = Math.Sqrt(1.0 + s1 * s1);
                double m2 = Math.Sqrt(1.0 + s2 * s2);
                // The tangent directions are unit vectors (1, s) / √(1 + s²) for the incoming and
                // outgoing slopes.
                var td1 = new DPoint3d(1.0 / m1, s1 / m1, 0);
                var td2 = new DPoint3d(1.0 / m2, s2 / m2, 0);

                ProfileParabola parabola;
                try
                {
                    parabola = new ProfileParabola(
                        new DPoint3d(m.X, m.Y, 0), td1, td2, requiredLen);
                }
                catch (Exception innerEx)
                {
                    // Wraps the library failure with station, length and grades. The public
                    // callers catch this and fall back to straight tangents.
                    throw new InvalidOperationException(
                        $"ProfileParabola ctor failed at dist={m.X:F2}: L={requiredLen:F2} g1={g1:F3}% g2={g2:F3}% A={A:F3}% — {innerEx.Message}",
                        innerEx);
                }

                elements.Add(parabola);
                // The curve ends half its length after the VPI, on the outgoing grade line.
                currentX = m.X + halfL;
                currentY = m.Y + (s2 * halfL);

                // In the example above, 108 / 5 = 21.6, which is below 26, so pass is false.
                double effectiveK = requiredLen / A;
                curves.Add(new
                {
                    station = Math.Round(m.X, 3),
                    type = isCrest ? "CREST" : "SAG",
                    grade1Pct = Math.Round(g1, 3),
                    grade2Pct = Math.Round(g2, 3),
                    apct = Math.Round(A, 3),
                    L = Math.Round(requiredLen, 1),
                    kEffective = Math.Round(effectiveK, 1),
                    kRequired = isCrest ? kCrest : kSag,
                    pass = effectiveK >= (isCrest ? kCrest : kSag)
                });
            }

            var vpiLast = vpis[vpis.Count - 1];
            // Closes the profile with a tangent to the last VPI, unless the last curve already
            // ends within 1 cm of it or beyond.
            if (vpiLast.X > currentX + 0.01)
                elements.Add(new ProfileLine(
                    new DPoint3d(currentX, currentY, 0),
                    new DPoint3d(vpiLast.X, vpiLast.Y, 0)));

            if (elements.Count == 0)
                throw new InvalidOperationException("No profile elements generated.");

            // A single element is returned as is rather than wrapped in a ProfileComplex.
            return (elements.Count == 1 ? elements[0] :
                new ProfileComplex(elements.ToArray()), curves);
        }

        // ═══════════════════════════════════════════════════════════════════
        // PROPOSED PROFILE  (terrain following, several alignments)
        // ═══════════════════════════════════════════════════════════════════

        public object CreateProposedProfile(
            string[] alignmentNames,
            string terrainName,
            double offsetM,
            bool tieAtEnd,
            string proposedProfileName,
            double maxGradePercent,
            double minGradePercent,
            double minCurveLength)
        {
            // Each alignment is handled on its own. Successes and failures are collected as
            // messages rather than stopping the loop.
            var okList = new List<string>();
            var errList = new List<string>();

            foreach (var alignmentName in alignmentNames)
            {
                try
                {
                    var alignment = _alignments.FindByName(alignmentName);
                    // The end station comes from the alignment helper. BuildTerrainFollowingVpis
                    // still clamps the range to the geometry's Length.
                    double stationEnd = _alignments.GetAlignmentEndStation(alignment);
                    // Samples from station 0, offset by offsetM. tieAtEnd is passed on as the flag
                    // that moves the last sample to the end station.
                    var vpis = BuildTerrainFollowingVpis(
                        alignment, terrainName, 0, stationEnd, offsetM, tieAtEnd);
                    // Each alignment's write is its own transient call, so a later failure does
                    // not undo earlier alignments.
                    ApplyVpis(alignment, proposedProfileName, vpis, setActive: true);
                    okList.Add($"{alignmentName}: created/updated profile '{proposedProfileName}' ({vpis.Count} VPIs)");
                }
                catch (Exception ex)
                {
                    errList.Add($"{alignmentName}: {ex.Message}");
                }
            }

            // ok is false as soon as any alignment failed. The grade and curve limits are echoed
            // back in the result.
            return new
            {
                ok = errList.Count == 0,
                results = okList,
                errors = errList,
                proposedProfile = proposedProfileName,
                offsetM,
                maxGradePercent,
                minGradePercent,
                minCurveLength
            };
        }

        // ═══════════════════════════════════════════════════════════════════
        // DEBUG: inspect ProfileComplex children
        // ═══════════════════════════════════════════════════════════════════

        public object DebugProfileElements(string alignmentName, string profileName)
        {
            // Uses FindProfile, so a profile whose name ends with the requested name can be
            // inspected when there is no exact match.
            var alignment = _alignments.FindByName(alignmentName);
            var profile = FindProfile(alignment, profileName);
            var geom = profile.ProfileGeometry;
            if (geom == null) throw new InvalidOperationException("No profile geometry.");

            var elements = new List<object>();

            void InspectElement(ProfileElement el, int depth)
            {
                var props = new Dictionary<string, string>();
                // Captures every public instance property's ToString value, giving a flat string
                // view of each element.
                foreach (var pi in el.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // A getter that throws is recorded as "ERROR", so one bad property does not
                    // stop the dump.
                    try { props[pi.Name] = pi.GetValue(el)?.ToString() ?? "null"; }
                    catch { props[pi.Name] = "ERROR"; }
                }

                elements.Add(new { depth, type = el.GetType().Name, props });

                // Children follow their parent in pre-order, each one level deeper.
                if (el is ProfileComplex c)
                {
                    var sub = c.GetSubProfileElements();
                    if (sub != null)
                        foreach (var child in sub)
                            InspectElement(child, depth + 1);
                }
            }

            InspectElement(geom, 0);
            return new { ok = true, alignment = alignmentName, profile = profileName, elements };
        }

        // ═══════════════════════════════════════════════════════════════════
        // DELETE PROFILE
        // Uses Profile.Element.DeleteFromModel(), wrapped in RunWrite.
        // ═══════════════════════════════════════════════════════════════════

        private static void DeleteProfileElement(Profile profile)
        {
            // Deletion goes through the profile's underlying element. A profile without one cannot
            // be deleted.
            var profileElement = profile.Element;
            if (profileElement == null)
                throw new InvalidOperationException("Profile has no underlying element.");
            profileElement.DeleteFromModel();
        }

        public object DeleteProfile(string alignmentName, string profileName)
        {
            var alignment = _alignments.FindByName(alignmentName);
            // Exact name match only, so no suffix fallback can pick a different profile.
            var profile = FindProfileOrNull(alignment, profileName);
            if (profile == null)
                throw new InvalidOperationException(
                    $"Profile '{profileName}' not found on alignment '{alignmentName}'.");

            // The deletion runs inside a write session; the result is built only after it returns.
            _session.RunWrite(_ => DeleteProfileElement(profile));
            return new
            {
                ok = true,
                alignmentName,
                profileName,
                message = $"Profile '{profileName}' deleted."
            };
        }

        public object DeleteUnnamedProfiles(string alignmentName, int skipFirst)
        {
            var alignment = _alignments.FindByName(alignmentName);

            // Profiles are collected first, so deleting does not happen while alignment.Profiles
            // is being enumerated.
            var toDelete = new List<Profile>();
            int skipped = 0;
            foreach (var p in alignment.Profiles)
            {
                // Null and empty names both count as unnamed.
                if (!string.IsNullOrEmpty(p.Name)) continue;
                // The first skipFirst unnamed profiles in alignment order are kept. Zero or a
                // negative value keeps none.
                if (skipped < skipFirst) { skipped++; continue; }
                toDelete.Add(p);
            }

            // Returns early without opening a write session when nothing matches.
            if (toDelete.Count == 0)
                return new
                {
                    ok = true,
                    alignmentName,
                    deleted = 0,
                    skippedFirst = skipped,
                    message = "No unnamed profiles to delete."
                };

            // All deletions share one write session.
            _session.RunWrite(_ =>
            {
                foreach (var p in toDelete)
                    DeleteProfileElement(p);
            });

            return new
            {
                ok = true,
                alignmentName,
                deleted = toDelete.Count,
                skippedFirst = skipped
            };
        }

        public object CreateProfileFromExisting(
            string alignmentName,
            string sourceProfileName,
            string newProfileName,
            double verticalOffsetM)
        {
            var alignment = _alignments.FindByName(alignmentName);
            // The source may be found by suffix match, so the result reports its actual name.
            var srcProfile = FindProfile(alignment, sourceProfileName);
            var geom = srcProfile.ProfileGeometry;
            if (geom == null)
                throw new InvalidOperationException("Source profile has no geometry.");

            var newElements = BuildShiftedElements(geom, verticalOffsetM);
            ProfileElement newGeom = newElements.Count == 1
                ? newElements[0]
                : new ProfileComplex(newElements.ToArray());
            int shiftedCount = newElements.Count;

            // The copy is not made active. If a profile with newProfileName already exists, its
            // geometry is replaced instead.
            ApplyVpisInternal(alignment, newProfileName, newGeom, setActive: false);

            return new
            {
                ok = true,
                alignmentName,
                sourceProfile = srcProfile.Name,
                newProfile = newProfileName,
                verticalOffsetM,
                shiftedElementCount = shiftedCount
            };
        }

        /// <summary>
        /// Rebuilds a profile's top-level elements shifted up by offsetY, keeping their stations.
        /// </summary>
        private static List<ProfileElement> BuildShiftedElements(
            ProfileElement geom, double offsetY)
        {
            // A complex with no sub-elements, or any other element, is treated as a single-element
            // list.
            var subs = (geom as ProfileComplex)?.GetSubProfileElements();
            var elements = (subs != null && subs.Length > 0) ? subs : new[] { geom };

            var result = new List<ProfileElement>();
            foreach (var el in elements)
            {
                if (el is ProfileLine line)
                {
                    var sp = line.StartPoint;
                    var ep = line.EndPoint;
                    // A missing endpoint becomes (0, 0) before shifting.
                    var sOrig = sp != null ? sp.Coordinates : new DPoint3d(0, 0, 0);
                    var eOrig = ep != null ? ep.Coordinates : new DPoint3d(0, 0, 0);
                    result.Add(new ProfileLine(
                        new DPoint3d(sOrig.X, sOrig.Y + offsetY, 0),
                        new DPoint3d(eOrig.X, eOrig.Y + offsetY, 0)));
                }
                else if (el is ProfileParabola par)
                {
                    // Only the VPI moves; the tangent directions and projected length are reused,
                    // since a vertical shift does not change them.
                    var vpi = par.VPIPoint;
                    var newVpi = new DPoint3d(vpi.X, vpi.Y + offsetY, 0);
                    result.Add(new ProfileParabola(
                        newVpi, par.LeftTangent, par.RightTangent,
                        par.ProjectedLength));
                }
                else
                {
                    // Any other element type, nested complexes included, is replaced by a straight
                    // line between its shifted start and end points.
                    var sp = el.StartPoint;
                    var ep = el.EndPoint;
                    var sOrig = sp != null ? sp.Coordinates : new DPoint3d(0, 0, 0);
                    var eOrig = ep != null ? ep.Coordinates : new DPoint3d(0, 0, 0);
                    result.Add(new ProfileLine(
                        new DPoint3d(sOrig.X, sOrig.Y + offsetY, 0),
                        new DPoint3d(eOrig.X, eOrig.Y + offsetY, 0)));
                }
            }
            return result;
        }

        // ── internal: wrap profile creation ──────────────────────────────────

        private void ApplyVpisInternal(
            Alignment alignment, string profileName, ProfileElement element, bool setActive)
        {
            // When a profile with exactly this name exists, its geometry is replaced and setActive
            // is not applied. Otherwise a new profile is created from the element.
            _session.RunTransient(_ =>
            {
                var existing = FindProfileOrNull(alignment, profileName);
                if (existing != null)
                {
                    existing.AssignGeometry(element);
                }
                else
                {
                var profile = alignment.CreateProfileByProfileElement(element, setActive, false);
                if (profile != null)
                {
                    // The name is passed to SetFeatureDefinition. Any exception there is ignored,
                    // so the created profile is kept either way.
                    try { profile.SetFeatureDefinition(profileName); } catch { }
                }
                }
            });
        }

        /// <summary>
        /// Applies one edit action to the profile's VPIs and writes the result back as straight
        /// segments.
        /// </summary>
        public object EditProfile(
            string alignmentName,
            string profileName,
            string editAction,
            double? stationStart,
            double? stationEnd,
            string? terrainName,
            double? minOffsetM,
            double? stationAt,
            double? elevationAt,
            double? deltaElevation,
            double? targetGradePercent,
            double? minGradePercent)
        {
            var alignment = _alignments.FindByName(alignmentName);
            var profile = FindProfile(alignment, profileName);
            // ReadVpis also returns curve start and end points, so they all become straight-line
            // VPIs after any action.
            var vpis = ReadVpis(profile);
            if (vpis.Count < 2)
                throw new InvalidOperationException($"Profile '{profileName}' has insufficient VPIs.");

            // Action names are matched case-insensitively.
            switch (editAction.ToLowerInvariant())
            {
                case "minimize_cut":
                {
                    double ss = stationStart ?? 0;
                    double se = stationEnd ?? _alignments.GetAlignmentEndStation(alignment);
                    double offset = minOffsetM ?? 0.3;
                    // Without a terrain name, the first name from ListTerrainNames(true) is used,
                    // then the literal "Terrain Model 1".
                    var tn = terrainName ?? _terrains.ListTerrainNames(true).FirstOrDefault() ?? "Terrain Model 1";
                    // Only the requested station range is sampled, so VPIs outside it are kept
                    // and merged with the new samples.
                    var rebuilt = BuildTerrainFollowingVpis(alignment, tn, ss, se, offset, preserveEnds: true);
                    // lo and hi are the rebuilt range's first and last stations. Original VPIs
                    // within 1 mm of that range are replaced.
                    double lo = rebuilt[0].X, hi = rebuilt[rebuilt.Count - 1].X;
                    vpis = DeduplicateByStation(vpis
                        .Where(v => v.X < lo - 0.001 || v.X > hi + 0.001)
                        .Concat(rebuilt)
                        .ToList());
                    break;
                }
                case "raise_between":
                {
                    if (!stationStart.HasValue || !stationEnd.HasValue || !deltaElevation.HasValue)
                        throw new ArgumentException("raise_between requires stationStart, stationEnd, deltaElevation");
                    // Raises every VPI whose station lies in the range, ends included.
                    vpis = RaiseBetween(vpis, stationStart.Value, stationEnd.Value, deltaElevation.Value);
                    break;
                }
                case "move_pvi":
                {
                    if (!stationAt.HasValue) throw new ArgumentException("move_pvi requires stationAt");
                    // If both an elevation and a delta are given, the absolute elevation wins.
                    vpis = MovePvi(vpis, stationAt.Value, elevationAt, deltaElevation);
                    break;
                }
                case "add_pvi":
                {
                    if (!stationAt.HasValue || !elevationAt.HasValue)
                        throw new ArgumentException("add_pvi requires stationAt, elevationAt");
                    vpis = AddPvi(vpis, stationAt.Value, elevationAt.Value);
                    break;
                }
                case "remove_pvi":
                {
                    if (!stationAt.HasValue) throw new ArgumentException("remove_pvi requires stationAt");
                    vpis = RemovePvi(vpis, stationAt.Value);
                    break;
                }
                case "set_grade_at":
                {
                    if (!stationAt.HasValue || !targetGradePercent.HasValue)
                        throw new ArgumentException("set_grade_at requires stationAt, targetGradePercent");
                    vpis = SetGradeAt(vpis, stationAt.Value, targetGradePercent.Value);
                    break;
                }
                case "balance_cut_fill":
                {
                    var tn = terrainName ?? _terrains.ListTerrainNames(true).FirstOrDefault() ?? "Terrain Model 1";
                    double ss = stationStart ?? 0;
                    double se = stationEnd ?? _alignments.GetAlignmentEndStation(alignment);
                    double offset = minOffsetM ?? 0.3;
                    // Unlike minimize_cut, the whole VPI list is replaced by the samples of the
                    // range, so VPIs outside the range are dropped.
                    vpis = BuildTerrainFollowingVpis(alignment, tn, ss, se, offset, preserveEnds: true);
                    break;
                }
                default:
                    throw new ArgumentException($"Unknown editAction: {editAction}");
            }

            // Any parabolas in the profile become straight segments through the edited VPIs.
            _session.RunTransient(_ => ApplyVpisToExisting(profile, vpis));

            return new
            {
                ok = true,
                operation = "edit_profile",
                editAction,
                alignmentName,
                profileName,
                vpiCount = vpis.Count,
                messages = new[] { $"{alignmentName}: profile '{profileName}' updated ({vpis.Count} VPIs)" }
            };
        }

        /// <summary>
        /// Samples the terrain plus offsetM every SampleIntervalM across a station range clamped to
        /// the geometry, and returns points sorted by station with no duplicate stations.
        /// </summary>
        private List<DPoint3d> BuildTerrainFollowingVpis(
            Alignment alignment,
            string terrainName,
            double stationStart,
            double stationEnd,
            double offsetM,
            bool preserveEnds)
        {
            var terrain = _terrains.FindByName(terrainName);
            var linear = alignment.LinearGeometry
                ?? throw new InvalidOperationException("Alignment has no linear geometry.");
            // The range is clamped to [0, Length]. A range that collapses or inverts after
            // clamping throws.
            double start = Math.Max(0, stationStart);
            double end = Math.Min(stationEnd, linear.Length);
            if (end <= start)
                throw new ArgumentException("Invalid station range.");

            var pts = new List<DPoint3d>();
            // Samples step from start until they would pass end. With 0 to 25 this gives 0, 10,
            // 20, because 30 exceeds 25.001, so end itself is not sampled unless it falls on a
            // step.
            for (double st = start; st <= end + 0.001; st += SampleIntervalM)
            {
                double s = Math.Min(st, end);
                var pt = GetPlanPoint(linear, s);
                // Missing terrain elevation falls back to the plan point's Z before the offset is
                // added.
                double z = (_terrains.GetElevationAt(terrain, pt) ?? pt.Z) + offsetM;
                pts.Add(new DPoint3d(s, z, 0));
            }
            if (pts.Count == 0)
                throw new InvalidOperationException("No terrain samples generated.");

            // The last sample's station is moved to end while keeping its elevation: in the 0–25
            // example, the point sampled at 20 moves to 25. The first sample already sits at
            // start.
            if (preserveEnds && pts.Count >= 2)
            {
                pts[0] = new DPoint3d(start, pts[0].Y, 0);
                pts[pts.Count - 1] = new DPoint3d(end, pts[pts.Count - 1].Y, 0);
            }

            return DeduplicateByStation(pts);
        }

        /// <summary>
        /// Evaluates the centreline at the station with zero offset. If the library returns no
        /// point, (station, 0, 0) is used, so the Z fallback becomes 0.
        /// </summary>
        private static DPoint3d GetPlanPoint(LinearElement linear, double station)
        {
            var lp = linear.GetPointAtDistanceOffset(station, 0);
            if (lp != null) return lp.Coordinates;
            return new DPoint3d(station, 0, 0);
        }

        /// <summary>
        /// Same create-or-replace flow as ApplyVpisInternal, but it builds straight segments from
        /// the VPIs itself.
        /// </summary>
        private void ApplyVpis(
            Alignment alignment, string profileName, List<DPoint3d> vpis, bool setActive)
        {
            _session.RunTransient(_ =>
            {
                var existing = FindProfileOrNull(alignment, profileName);
                if (existing != null)
                {
                    ApplyVpisToExisting(existing, vpis);
                    return;
                }

                var element = BuildProfileElement(vpis);
                var profile = alignment.CreateProfileByProfileElement(element, setActive, false);
                if (profile != null)
                {
                    try { profile.SetFeatureDefinition(profileName); } catch { }
                }
            });
        }

        /// <summary>
        /// Replaces all of the profile's geometry with straight segments through the VPIs, so
        /// existing curves are lost.
        /// </summary>
        private void ApplyVpisToExisting(Profile profile, List<DPoint3d> vpis)
        {
            var element = BuildProfileElement(vpis);
            profile.AssignGeometry(element);
        }

        /// <summary>
        /// Joins consecutive VPIs with lines in list order, so callers must pass them sorted by
        /// station. One segment is returned bare; more are wrapped in a ProfileComplex.
        /// </summary>
        private static ProfileElement BuildProfileElement(List<DPoint3d> vpis)
        {
            if (vpis.Count < 2) throw new ArgumentException("At least 2 VPIs required.");
            var elements = new List<ProfileElement>();
            for (int i = 0; i < vpis.Count - 1; i++)
            {
                var p0 = vpis[i];
                var p1 = vpis[i + 1];
                elements.Add(new ProfileLine(
                    new DPoint3d(p0.X, p0.Y, 0),
                    new DPoint3d(p1.X, p1.Y, 0)));
            }
            if (elements.Count == 1) return elements[0];
            return new ProfileComplex(elements.ToArray());
        }

        /// <summary>
        /// Reads the profile's control points: VPIs plus the start and end points of parabolic,
        /// cubic, B-spline and equation segments. They are returned sorted by station, with Z set
        /// to 0.
        /// </summary>
        private static List<DPoint3d> ReadVpis(Profile profile)
        {
            var geom = profile.ProfileGeometry as LinearElement;
            if (geom == null) throw new InvalidOperationException("Profile has no geometry.");

            var types = VerticalControlPointTypes.VerticalPI
                      | VerticalControlPointTypes.ParabolicStartPoint
                      | VerticalControlPointTypes.ParabolicEndPoint
                      | VerticalControlPointTypes.CubicStartPoint
                      | VerticalControlPointTypes.CubicEndPoint
                      | VerticalControlPointTypes.BSplineStartPoint
                      | VerticalControlPointTypes.BSplineEndPoint
                      | VerticalControlPointTypes.EquationStartPoint
                      | VerticalControlPointTypes.EquationEndPoint;

            var cpSet = geom.GetVerticalControlPoints(types);
            var verts = cpSet?.GetVertices();
            // A missing control-point set and an empty one fail the same way.
            if (verts == null || verts.Length == 0)
                throw new InvalidOperationException("Could not read profile VPIs.");

            return verts
                .Select(v => new DPoint3d(v.X, v.Y, 0))
                .OrderBy(v => v.X)
                .ToList();
        }

        // ── edit operations ──────────────────────────────────────────────────

        private static List<DPoint3d> RaiseBetween(
            List<DPoint3d> vpis, double s0, double s1, double delta)
        {
            // The range is inclusive, and the order of s0 and s1 does not matter.
            double lo = Math.Min(s0, s1);
            double hi = Math.Max(s0, s1);
            return vpis.Select(v =>
                (v.X >= lo && v.X <= hi) ? new DPoint3d(v.X, v.Y + delta, 0) : v
            ).ToList();
        }

        private static List<DPoint3d> MovePvi(
            List<DPoint3d> vpis, double stationAt, double? absElev, double? delta)
        {
            // Moves the VPI whose station is nearest to stationAt. The station never changes; the
            // list is changed in place and returned.
            int idx = NearestIndex(vpis, stationAt);
            var v = vpis[idx];
            double newY = absElev ?? (delta.HasValue ? v.Y + delta.Value : v.Y);
            vpis[idx] = new DPoint3d(v.X, newY, 0);
            return vpis;
        }

        private static List<DPoint3d> AddPvi(
            List<DPoint3d> vpis, double station, double elevation)
        {
            // OrderBy is stable and deduplication keeps the first entry of each rounded station,
            // so adding at an existing station leaves the list unchanged.
            vpis.Add(new DPoint3d(station, elevation, 0));
            return DeduplicateByStation(vpis.OrderBy(v => v.X).ToList());
        }

        private static List<DPoint3d> RemovePvi(
            List<DPoint3d> vpis, double stationAt)
        {
            // At least one interior VPI must exist, and endpoints are refused, so the profile
            // keeps its start and end stations.
            if (vpis.Count <= 2)
                throw new InvalidOperationException("Cannot remove VPI — profile must keep at least 2 points.");
            int idx = NearestIndex(vpis, stationAt);
            if (idx == 0 || idx == vpis.Count - 1)
                throw new InvalidOperationException("Cannot remove endpoint VPI.");
            vpis.RemoveAt(idx);
            return vpis;
        }

        private static List<DPoint3d> SetGradeAt(
            List<DPoint3d> vpis, double stationAt, double gradePercent)
        {
            // Sets the nearest VPI's elevation so that the segment arriving from the previous VPI
            // has the requested grade. The outgoing segment's grade changes as a side effect.
            int idx = NearestIndex(vpis, stationAt);
            if (idx == 0)
                throw new InvalidOperationException("set_grade_at requires an interior or end PVI with a previous PVI.");

            var prev = vpis[idx - 1];
            var curr = vpis[idx];
            double stationLen = curr.X - prev.X;
            if (Math.Abs(stationLen) < 1e-6)
                throw new InvalidOperationException("Zero-length segment at PVI.");

            // Example: prev (100, 50), curr (200, 52), grade -1 %. Then dy = -1, so curr moves to
            // elevation 49.
            double dy = gradePercent / 100.0 * stationLen;
            double newY = prev.Y + dy;
            vpis[idx] = new DPoint3d(curr.X, newY, 0);
            return vpis;
        }

        /// <summary>
        /// Linear scan for the VPI closest to the station; ties go to the lower index. An empty
        /// list returns 0.
        /// </summary>
        private static int NearestIndex(List<DPoint3d> vpis, double station)
        {
            int best = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < vpis.Count; i++)
            {
                double d = Math.Abs(vpis[i].X - station);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Stations are compared rounded to 3 decimals. The first point of each group in input
        /// order wins, then the list is sorted by station.
        /// </summary>
        private static List<DPoint3d> DeduplicateByStation(List<DPoint3d> vpis)
        {
            return vpis
                .GroupBy(v => Math.Round(v.X, 3))
                .Select(g => g.First())
                .OrderBy(v => v.X)
                .ToList();
        }

        // ── named-profile lookup ─────────────────────────────────────────────

        private Profile FindProfile(Alignment alignment, string profileName)
        {
            // With no exact match, a name that merely ends with the requested name is taken, the
            // first in alignment order.
            var p = FindProfileOrNull(alignment, profileName)
                ?? alignment.Profiles.FirstOrDefault(x => x.Name != null && x.Name.EndsWith(profileName, StringComparison.OrdinalIgnoreCase));
            if (p == null)
                throw new InvalidOperationException($"Profile '{profileName}' not found on alignment '{alignment.Name}'.");
            return p;
        }

        /// <summary>
        /// Only an exact (case-insensitive) name matches, so creating or deleting a profile never
        /// reaches another profile whose name merely ends with the requested one.
        /// </summary>
        private static Profile? FindProfileOrNull(Alignment alignment, string profileName)
        {
            // Returns the first exact match in alignment order.
            foreach (var p in alignment.Profiles)
            {
                if (string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Decides by case-insensitive name equality with the active profile, so two null names
        /// also count as equal. Any exception reading the active profile yields false.
        /// </summary>
        private static bool IsActiveProfile(Alignment alignment, Profile profile)
        {
            try
            {
                var active = alignment.ActiveProfile;
                return active != null && string.Equals(
                    active.Name, profile.Name, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
