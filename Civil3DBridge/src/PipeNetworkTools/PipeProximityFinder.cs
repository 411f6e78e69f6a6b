/*
 * Searches every pipe network of the active Civil document, or only the one named, for pipes whose
 * straight start-to-end segment passes within a radius of a 3D point, and returns them as JSON
 * sorted nearest first. FindPipesNearPoint walks networks and pipes inside the caller's
 * transaction and measures each pipe with DistPointToSegment. For each hit it tries
 * findAlignmentContaining to tag an alignment by the pipe's midpoint. Results go out through
 * Respond, while a thrown exception produces a different JSON shape that carries an errors array.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace PipeNetworkTools
{
    /// <summary>
    /// Finds pipe network pipes whose nearest point on their centerline lies within a radius of a point.
    /// </summary>
    public static class PipeProximityFinder
    {
        /// <summary>
        /// A null or empty networkName means all networks, and a given name is matched ignoring
        /// case. The radius is in the coordinates' units and is inclusive, so a pipe exactly at
        /// radius is kept.
        /// </summary>
        public static string FindPipesNearPoint(Transaction transaction, Database database, double x, double y, double z, double radius, string networkName)
        {
            try
            {
                var idsCol = CivilApplication.ActiveDocument.GetPipeNetworkIds();
                if (idsCol == null || idsCol.Count == 0)
                {
                    // A drawing with no networks counts as a success with an empty data list, not
                    // as an error.
                    return Respond(true, new List<object>(), "No pipe networks in drawing.");
                }

                var point = new Point3d(x, y, z);
                var results = new List<PipeProximityRecord>();
                foreach (ObjectId id in idsCol)
                {
                    var network = transaction.GetObject(id, OpenMode.ForRead) as Network;
                    if (network == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(networkName) && !network.Name.Equals(networkName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (ObjectId pipeId in network.GetPipeIds())
                    {
                        var pipe = transaction.GetObject(pipeId, OpenMode.ForRead) as Pipe;
                        if (pipe == null)
                        {
                            continue;
                        }

                        Point3d start = pipe.StartPoint;
                        Point3d end = pipe.EndPoint;
                        // The distance is three-dimensional, so a pipe close in plan but deeper
                        // than radius below the point is excluded.
                        double dist = DistPointToSegment(point, start, end);
                        if (dist > radius)
                        {
                            continue;
                        }

                        string alignmentName = null;
                        // If the alignment lookup fails, AlignmentName stays null and the pipe is
                        // still reported.
                        try
                        {
                            alignmentName = findAlignmentContaining(transaction, database, start, end);
                        }
                        catch
                        {
                            // ignore
                        }

                        // Distances and coordinates are rounded to 4 decimals. The inner diameter
                        // is multiplied by 1000 and rounded to 1 decimal, so 0.2 becomes 200.0.
                        results.Add(new PipeProximityRecord
                        {
                            PipeName = pipe.Name,
                            NetworkName = network.Name,
                            Distance = Math.Round(dist, 4),
                            StartPoint = round(start),
                            EndPoint = round(end),
                            StartElevation = Math.Round(start.Z, 4),
                            EndElevation = Math.Round(end.Z, 4),
                            InnerDiameterMm = Math.Round(pipe.InnerDiameterOrWidth * 1000.0, 1),
                            AlignmentName = alignmentName,
                            Handle = pipeId.Handle.ToString(),
                        });
                    }
                }

                // Sorting compares the rounded distances, so pipes that differ by less than the
                // rounding step compare equal.
                results.Sort((left, right) => left.Distance.CompareTo(right.Distance));
                return Respond(
                    true, results, results.Count == 0
                        ? $"No pipes found within {radius}m of ({x:F2}, {y:F2}, {z:F2})."
                        : $"Found {results.Count} pipe(s) within {radius}m.");
            }
            catch (Exception error)
            {
                // Failures carry an errors array instead of the data and summary fields that
                // Respond writes.
                return JsonConvert.SerializeObject(new
                {
                    success = false, errors = new[] { error.Message },
                });
            }
        }

        /// <summary>
        /// Projects p onto the line a-b and clamps t to [0,1], so a point beyond an end measures to
        /// that end. With a=(0,0,0) and b=(10,0,0), p=(4,3,0) gives t=0.4 and distance 3, while
        /// p=(12,3,0) gives t=1.2, clamped to 1, and distance about 3.606.
        /// </summary>
        private static double DistPointToSegment(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double len2 = ab.LengthSqrd;
            // A zero-length pipe would divide by zero below, so its distance is taken to its start
            // point.
            if (len2 < 1e-12)
            {
                return p.DistanceTo(a);
            }

            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / len2));
            Point3d proj = a + ab * t;
            return p.DistanceTo(proj);
        }

        /// <summary>
        /// Uses only the plan position of the segment midpoint. Returns the first alignment, in
        /// id-collection order, whose station lies within its station range and whose offset is
        /// under 3 units to either side; returns null when none qualifies.
        /// </summary>
        private static string findAlignmentContaining(Transaction transaction, Database database, Point3d start, Point3d end)
        {
            var mid = new Point3d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0, (start.Z + end.Z) / 2.0);
            var idsCol = CivilApplication.ActiveDocument.GetAlignmentIds();
            foreach (ObjectId id in idsCol)
            {
                var alignment = transaction.GetObject(id, OpenMode.ForRead) as Alignment;
                if (alignment == null)
                {
                    continue;
                }

                // An alignment whose StationOffset throws is skipped.
                try
                {
                    double sta = 0, off = 0;
                    alignment.StationOffset(mid.X, mid.Y, ref sta, ref off);
                    if (Math.Abs(off) < 3.0 && sta >= alignment.StartingStation && sta <= alignment.EndingStation)
                    {
                        return alignment.Name;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        /// <summary>
        /// Becomes lowercase x, y and z properties, each rounded to 4 decimals.
        /// </summary>
        private static object round(Point3d point) => new
        {
            x = Math.Round(point.X, 4), y = Math.Round(point.Y, 4), z = Math.Round(point.Z, 4),
        };

        private static string Respond(bool success, object data, string summary) => JsonConvert.SerializeObject(
            new { success = success, data = data, summary = summary });

        private class PipeProximityRecord
        {
            public string PipeName { get; set; }
            public string NetworkName { get; set; }
            public double Distance { get; set; }
            public object StartPoint { get; set; }
            public object EndPoint { get; set; }
            public double StartElevation { get; set; }
            public double EndElevation { get; set; }
            public double InnerDiameterMm { get; set; }
            public string AlignmentName { get; set; }
            public string Handle { get; set; }
        }
    }
}
