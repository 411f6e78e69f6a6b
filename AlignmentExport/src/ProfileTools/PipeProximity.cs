/*
 * Finds pipes in the drawing's pipe networks that lie within a distance of a 3D point and returns
 * them as a JSON string, nearest first. FindPipesNear walks every network, or only the one
 * matching networkName case-insensitively, and measures the 3D distance from the point to each
 * pipe's straight start–end segment. For each pipe within range it tries FindAlignmentNear to name
 * an alignment that the pipe's midpoint lies beside. Hits are stored as PipeHit with rounded
 * values and serialized through BuildResult; any exception escaping the loop becomes an error JSON
 * carrying its message.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileTools
{
    public static class PipeProximity
    {
        public static string FindPipesNear(Transaction tr, Database db,
            double x, double y, double z, double maxDistance, string networkName)
        {
            try
            {
                // Networks and, later, alignments come from the active Civil 3D document.
                var networkIds = CivilApplication.ActiveDocument.GetPipeNetworkIds();
                // A drawing without networks is reported as success with an empty list, not as an
                // error.
                if (networkIds == null || networkIds.Count == 0)
                    return BuildResult(true, new List<PipeHit>(), "No pipe networks in drawing.");

                Point3d target = new(x, y, z);
                var hits = new List<PipeHit>();

                foreach (ObjectId networkId in networkIds)
                {
                    if (tr.GetObject(networkId, OpenMode.ForRead) is not Network network) continue;
                    // A null or empty networkName means all networks.
                    if (!string.IsNullOrEmpty(networkName)
                        && !network.Name.Equals(networkName, StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (ObjectId pipeId in network.GetPipeIds())
                    {
                        if (tr.GetObject(pipeId, OpenMode.ForRead) is not Pipe pipe) continue;
                        Point3d start = pipe.StartPoint, end = pipe.EndPoint;
                        double distance = DistanceToSegment(target, start, end);
                        // A distance exactly equal to maxDistance is kept.
                        if (distance > maxDistance) continue;

                        string alignmentName = null;
                        // A failed alignment lookup only leaves AlignmentName null; it never drops
                        // the hit.
                        try { alignmentName = FindAlignmentNear(tr, db, start, end); } catch { }

                        // Distance and coordinates are rounded to 4 decimals; the diameter is
                        // InnerDiameterOrWidth times 1000 rounded to 1 decimal, e.g. 0.3 gives
                        // 300.0.
                        hits.Add(new PipeHit
                        {
                            PipeName = pipe.Name,
                            NetworkName = network.Name,
                            Distance = Math.Round(distance, 4),
                            StartPoint = ToCoordinate(start), EndPoint = ToCoordinate(end),
                            StartZ = Math.Round(start.Z, 4),
                            EndZ = Math.Round(end.Z, 4),
                            DiameterMm = Math.Round(pipe.InnerDiameterOrWidth * 1000, 1),
                            AlignmentName = alignmentName,
                            Handle = pipeId.Handle.ToString()
                        });
                    }
                }

                // Sorting uses the rounded distance and List.Sort is not stable, so pipes tied
                // after rounding have no fixed order.
                hits.Sort((first, second) => first.Distance.CompareTo(second.Distance));
                return BuildResult(true, hits,
                    hits.Count == 0
                        ? $"No pipes found within {maxDistance}m of ({x:F2}, {y:F2}, {z:F2})."
                        : $"Found {hits.Count} pipe(s) within {maxDistance}m.");
            }
            catch (Exception ex) { return JsonConvert.SerializeObject(new ErrorResult<bool, string[]>(false, new[] { ex.Message })); }
        }

        /// <summary>
        /// t is the fraction along start→end of the closest point, clamped to 0..1 so points past
        /// an end measure to that end; e.g. segment (0,0,0)–(10,0,0) and point (15,3,0) give
        /// t=1.5→1 and distance √34≈5.83.
        /// </summary>
        private static double DistanceToSegment(Point3d point, Point3d start, Point3d end)
        {
            Vector3d direction = end - start;
            double lengthSquared = direction.LengthSqrd;
            // A zero-length pipe would divide by nearly zero, so the distance to its start is used
            // instead.
            if (lengthSquared < 1e-12) return point.DistanceTo(start);
            double t = Math.Max(0, Math.Min(1, (point - start).DotProduct(direction) / lengthSquared));
            return point.DistanceTo(start + direction * t);
        }

        /// <summary>
        /// Returns the first alignment in document order whose station range contains the pipe
        /// midpoint at an absolute offset below 3.0, or null; alignments whose projection throws
        /// are skipped.
        /// </summary>
        private static string FindAlignmentNear(Transaction tr, Database db, Point3d start, Point3d end)
        {
            Point3d mid = new((start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2);
            foreach (ObjectId alignmentId in CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                if (tr.GetObject(alignmentId, OpenMode.ForRead) is not Alignment alignment) continue;
                try
                {
                    double station = 0, offset = 0;
                    alignment.StationOffset(mid.X, mid.Y, ref station, ref offset);
                    if (Math.Abs(offset) < 3.0 && station >= alignment.StartingStation && station <= alignment.EndingStation)
                        return alignment.Name;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Rounds X, Y and Z to 4 decimals for the StartPoint and EndPoint fields.
        /// </summary>
        private static object ToCoordinate(Point3d point) =>
            new CoordinateTriple<double, double, double>(Math.Round(point.X, 4), Math.Round(point.Y, 4), Math.Round(point.Z, 4));

        /// <summary>
        /// Every success result, including an empty one, is serialized here from the flag, the
        /// payload and the message.
        /// </summary>
        private static string BuildResult(bool success, object data, string message) => JsonConvert.SerializeObject(new js<bool, object, string>(success, data, message));

        /// <summary>
        /// Serialized once per hit; Newtonsoft uses these property names as the JSON keys.
        /// </summary>
        private class PipeHit
        {
            public string PipeName { get; set; }
            public string NetworkName { get; set; }
            public double Distance { get; set; }
            public object StartPoint { get; set; }
            public object EndPoint { get; set; }
            public double StartZ { get; set; }
            public double EndZ { get; set; }
            public double DiameterMm { get; set; }
            public string AlignmentName { get; set; }
            public string Handle { get; set; }
        }
    }
}
