using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalraRel.C3D.Automation.Geometry
{
    /// <summary>
    /// Stateless utility that finds layer-filtered entity intersections along a ray.
    /// </summary>
    public static class TargetFinder
    {
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Finds all intersections between <paramref name="rayStart"/>/<paramref name="rayEnd"/>
        /// and entities in model space whose layer name matches <paramref name="layerPattern"/>
        /// (supports '|' and AutoCAD wildcards ? * #).
        /// Results are ordered by distance from <paramref name="rayStart"/> (nearest first).
        /// </summary>
        public static List<Point3d> FindIntersections(
            Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Point3d rayStart,
            Point3d rayEnd,
            string layerPattern)
        {
            var results = new List<(double dist, Point3d point)>();

            // Patterns are separated by '|', and each one is trimmed before matching, so "A | B"
            // matches layers A and B.
            string[] patterns = layerPattern.Split('|');

            // Build a ray entity used as the intersection target
            var ray = new Line(rayStart, rayEnd);

            // Open model space for reading
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var btr = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                // Every model-space entity is read for every ray, so the cost grows with the
                // number of entities times stations times rules.
                foreach (ObjectId id in btr)
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null) continue;

                    // Layer filter
                    if (!MatchesAnyPattern(entity.Layer, patterns)) continue;

                    // Perform intersection
                    var pts = IntersectWithRay(entity, ray, tr);

                    foreach (var pt in pts)
                    {
                        // Ensure the point is within the ray parameter range [0, 1]
                        double t = ProjectionParameter(rayStart, rayEnd, pt);
                        // OnBothOperands should already confine hits to the segment. This
                        // parameter check adds a tolerance of 1e-6 on each end.
                        if (t < -Tolerance || t > 1.0 + Tolerance) continue;

                        double dist = rayStart.DistanceTo(pt);
                        results.Add((dist, pt));
                    }
                }
            }

            // The temporary Line is never added to the database, so it is disposed here by hand.
            ray.Dispose();

            // Sort ascending by distance from ray start
            return results
                .OrderBy(r => r.dist)
                .Select(r => r.point)
                .ToList();
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Calls <see cref="Entity.IntersectWith(Entity, Intersect, Point3dCollection, IntPtr, IntPtr)"/>
        /// and returns the results as a flat list.
        /// </summary>
        private static List<Point3d> IntersectWithRay(
            Entity ent,
            Line ray,
            Transaction tr)
        {
            var points = new List<Point3d>();

            try
            {
                var col = new Point3dCollection();
                // Passing IntPtr.Zero for both markers asks for intersections of the whole entity
                // and the whole ray, not of subentities.
                ent.IntersectWith(
                    ray,
                    Intersect.OnBothOperands,
                    col,
                    IntPtr.Zero,
                    IntPtr.Zero);

                foreach (Point3d pt in col)
                    points.Add(pt);
            }
            catch
            {
                // Some entity types do not support IntersectWith — ignore silently.
            }

            return points;
        }

        /// <summary>
        /// Returns the parametric position t ∈ [0,1] of point <paramref name="p"/> on
        /// the segment from <paramref name="a"/> to <paramref name="b"/>.
        /// </summary>
        private static double ProjectionParameter(Point3d a, Point3d b, Point3d p)
        {
            var ab = b - a;
            double lenSq = ab.LengthSqrd;
            // A degenerate ray of zero length returns t = 0, so every hit on it counts as inside
            // the range.
            if (lenSq < 1e-12) return 0.0;
            var ap = p - a;
            // t is the projection of p onto ab, divided by |ab|². For example, a=(0,0), b=(10,0)
            // and p=(4,3) give t = 40/100 = 0.4.
            return ap.DotProduct(ab) / lenSq;
        }

        /// <summary>
        /// Returns true when <paramref name="layerName"/> matches any of the supplied patterns.
        /// </summary>
        private static bool MatchesAnyPattern(string layerName, string[] patterns)
        {
            foreach (var pattern in patterns)
            {
                if (MatchWildcard(pattern.Trim(), layerName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches <paramref name="input"/> against a wildcard <paramref name="pattern"/>.
        /// </summary>
        private static bool MatchWildcard(string pattern, string input)
        {
            try
            {
                // Both branches call the same matcher, so the catch does not change the result.
                return FallbackWildcard(pattern, input);
            }
            catch
            {
                return FallbackWildcard(pattern, input);
            }
        }

        /// <summary>
        /// Minimal case-insensitive wildcard matcher supporting * (any sequence),
        /// ? (any single character) and # (single digit).
        /// </summary>
        private static bool FallbackWildcard(string pattern, string input)
        {
            if (pattern == "*") return true;

            int pi = 0, ii = 0;
            int starIndex = -1, match = 0;

            // The matcher is greedy, with a single backtrack point at the last '*'. When a later
            // character fails, the star absorbs one more input character and matching resumes.
            while (ii < input.Length)
            {
                // The '?' and literal tests come before '*', so a '*' in the pattern is only ever
                // handled by the next branch.
                if (pi < pattern.Length &&
                    (pattern[pi] == '?' || char.ToUpperInvariant(pattern[pi]) == char.ToUpperInvariant(input[ii])
                     || (pattern[pi] == '#' && char.IsDigit(input[ii]))))
                {
                    pi++;
                    ii++;
                }
                else if (pi < pattern.Length && pattern[pi] == '*')
                {
                    starIndex = pi;
                    match = ii;
                    pi++;
                }
                else if (starIndex != -1)
                {
                    pi = starIndex + 1;
                    ii = match + 1;
                    match++;
                }
                else
                {
                    return false;
                }
            }

            while (pi < pattern.Length && pattern[pi] == '*') pi++;
            return pi == pattern.Length;
        }
    }
}
