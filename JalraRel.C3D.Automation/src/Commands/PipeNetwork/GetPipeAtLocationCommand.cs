/*
 * Finds pipes near a 3D point across the pipe networks of the active Civil document and returns
 * them as JSON, nearest first. Networks can be restricted to one name, compared
 * case-insensitively. Each pipe is treated as a straight segment between its start and end points,
 * and its distance to the point is compared with the search radius. Each hit is enriched with
 * inverts, a diameter in millimetres and the name of an alignment the pipe appears to follow. Hits
 * are sorted by distance before serialization.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class GetPipeAtLocationCommand
    {
        public static string Run(Transaction tr, Database db, double x, double y, double z, double searchRadiusM, string networkFilter)
        {
            try
            {
                var civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                var pipeNetIds = civilDoc.GetPipeNetworkIds();
                // A drawing without networks still counts as success, with an empty pipes list.
                if (pipeNetIds == null || pipeNetIds.Count == 0)
                    return Result(true, new List<object>(), "No pipe networks in drawing.");

                var pt = new Point3d(x, y, z);
                var hits = new List<PipeHit>();

                foreach (ObjectId netId in pipeNetIds)
                {
                    var network = tr.GetObject(netId, OpenMode.ForRead) as Network;
                    if (network == null) continue;
                    // A null or empty filter includes every network.
                    if (!string.IsNullOrEmpty(networkFilter) && !network.Name.Equals(networkFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var pipeIds = network.GetPipeIds();
                    foreach (ObjectId pipeId in pipeIds)
                    {
                        var pipe = tr.GetObject(pipeId, OpenMode.ForRead) as Pipe;
                        if (pipe == null) continue;

                        var start = pipe.StartPoint;
                        var end = pipe.EndPoint;
                        double dist = DistancePointToSegment(pt, start, end);
                        // The radius is inclusive, so a pipe exactly at the radius distance is
                        // kept.
                        if (dist > searchRadiusM) continue;

                        string alignName = null;
                        // A failed alignment lookup only leaves alignment_name null; the hit is
                        // still recorded.
                        try
                        {
                            alignName = TryFindAlignmentName(tr, db, start, end);
                        }
                        catch {}

                        hits.Add(new PipeHit
                        {
                            pipe_name = pipe.Name,
                            network_name = network.Name,
                            distance_from_point = Math.Round(dist, 4),
                            start_point = PointToObj(start),
                            end_point = PointToObj(end),
                            start_invert = Math.Round(pipe.StartPoint.Z - pipe.InnerDiameterOrWidth / 2, 4),
                            end_invert = Math.Round(pipe.EndPoint.Z - pipe.InnerDiameterOrWidth / 2, 4),
                            pipe_diameter_mm = Math.Round(pipe.InnerDiameterOrWidth * 1000, 1),
                            alignment_name = alignName,
                            pipe_id = pipeId.Handle.ToString()
                        });
                    }
                }

                // Sorting is ascending by the already rounded distance, so the nearest pipe comes
                // first.
                hits.Sort((a,b) => a.distance_from_point.CompareTo(b.distance_from_point));

                return Result(true, hits, hits.Count == 0
                    ? $"No pipes found within {searchRadiusM}m of ({x:F2}, {y:F2}, {z:F2})."
                    : $"Found {hits.Count} pipe(s) within {searchRadiusM}m.");
            }
            catch (Exception ex)
            {
                // Errors use an "errors" array rather than the message field used on success.
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        /// <summary>
        /// Projects p onto segment ab with t clamped to [0,1]; for example, with a=(0,0,0),
        /// b=(10,0,0) and p=(15,3,0), t=150/100=1.5 is clamped to 1, giving √34 ≈ 5.83. A
        /// near-zero-length segment falls back to the distance to a.
        /// </summary>
        private static double DistancePointToSegment(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double lenSqr = ab.LengthSqrd;
            if (lenSqr < 1e-12) return p.DistanceTo(a);
            double t = Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / lenSqr));
            Point3d closest = a + (ab * t);
            return p.DistanceTo(closest);
        }

        // Rough check: the pipe's mid-point lies within 3 m of an alignment and inside its station range.
        private static string TryFindAlignmentName(Transaction tr, Database db, Point3d startPt, Point3d endPt)
        {
            Point3d mid = new Point3d((startPt.X + endPt.X)/2, (startPt.Y + endPt.Y)/2, (startPt.Z + endPt.Z)/2);
            // The first alignment in document order that passes the test wins, and any alignment
            // whose StationOffset call throws is skipped.
            foreach (ObjectId alignId in Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                if (align == null) continue;
                try
                {
                    double station = 0, offset = 0;
                    align.StationOffset(mid.X, mid.Y, ref station, ref offset);
                    if (Math.Abs(offset) < 3.0 && station >= align.StartingStation && station <= align.EndingStation)
                        return align.Name;
                }
                catch {}
            }
            // Returns null when no alignment passes the offset and station-range test.
            return null;
        }

        /// <summary>
        /// Coordinates are rounded to 4 decimals for the JSON output.
        /// </summary>
        private static object PointToObj(Point3d p) => new { x = Math.Round(p.X,4), y = Math.Round(p.Y,4), z = Math.Round(p.Z,4) };

        private static string Result(bool success, object pipes, string message) =>
            JsonConvert.SerializeObject(new { success, pipes, message });

        /// <summary>
        /// Property names are serialized unchanged, so the snake_case names are the JSON keys.
        /// </summary>
        private class PipeHit
        {
            public string pipe_name { get; set; }
            public string network_name { get; set; }
            public double distance_from_point { get; set; }
            public object start_point { get; set; }
            public object end_point { get; set; }
            public double start_invert { get; set; }
            public double end_invert { get; set; }
            public double pipe_diameter_mm { get; set; }
            public string alignment_name { get; set; }
            public string pipe_id { get; set; }
        }
    }
}
