/*
 * Finds the corridor baselines near a plan point by projecting the point onto each baseline's
 * alignment in model space. A baseline is kept when the perpendicular offset is within the radius
 * and the station lies within the alignment's range. Each kept baseline is recorded as a Hit, with
 * the first region covering that station. Hits are sorted by absolute offset before they are
 * serialized. The named flag lets a corridorName that matches nothing be told apart from a search
 * that simply found no baselines.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// get_corridor_at_location: the corridor baselines that pass within searchRadiusM (plan) of the
    /// point, nearest first, with the station and offset (right positive) of the point along each
    /// baseline's alignment and the region at that station. corridorName limits the search to one
    /// corridor. A point beyond either end of an alignment does not lie on its baseline.
    /// </summary>
    internal static class GetCorridorAtLocationCommand
    {
        /// <summary>
        /// z appears only in the reply message. Distance is the plan offset from the alignment, not
        /// a 3D distance.
        /// </summary>
        public static string Run(Transaction tr, Database db, double x, double y, double z, double radius, string corridorName)
        {
            try
            {
                var hits = new List<Hit>();
                // This becomes true once any corridor passes the name filter, even if none of its
                // baselines is hit.
                bool named = false;
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Corridor corridor)) continue;
                    if (!string.IsNullOrEmpty(corridorName) && !string.Equals(corridor.Name, corridorName, StringComparison.OrdinalIgnoreCase)) continue;
                    named = true;
                    foreach (Baseline baseline in corridor.Baselines)
                    {
                        // Baselines with no alignment, or whose alignment cannot be opened as one,
                        // are skipped.
                        if (baseline.AlignmentId.IsNull || !(tr.GetObject(baseline.AlignmentId, OpenMode.ForRead) is Alignment alignment)) continue;
                        double station = 0, offset = 0;
                        alignment.StationOffset(x, y, ref station, ref offset);
                        // The tolerance is 1e-6 at both ends. Example: with radius 5, an offset of
                        // -3.2 is kept with distance_from_point 3.2, while an offset of 5.1 is
                        // dropped.
                        if (Math.Abs(offset) > radius || station < alignment.StartingStation - 1e-6 || station > alignment.EndingStation + 1e-6) continue;
                        string region = null;
                        // The first region whose range holds the station wins, so at a boundary
                        // shared by two regions the earlier one is named. region_name stays null
                        // when no region covers the station.
                        foreach (BaselineRegion r in baseline.BaselineRegions)
                            if (station >= r.StartStation - 1e-6 && station <= r.EndStation + 1e-6) { region = r.Name; break; }
                        hits.Add(new Hit
                        {
                            corridor_name = corridor.Name,
                            baseline_name = baseline.Name,
                            alignment_name = alignment.Name,
                            station = Math.Round(station, 4),
                            offset = Math.Round(offset, 4),
                            distance_from_point = Math.Round(Math.Abs(offset), 4),
                            region_name = region,
                        });
                    }
                }

                // This fails only when a name was given and no corridor matched.
                if (!string.IsNullOrEmpty(corridorName) && !named)
                    return JsonConvert.SerializeObject(new { success = false, error = $"Corridor '{corridorName}' not found." });
                // List.Sort is not stable, so hits at equal distance may come back in any order.
                hits.Sort((a, b) => a.distance_from_point.CompareTo(b.distance_from_point));
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    corridors = hits,
                    message = hits.Count == 0
                        ? $"No corridor baselines within {radius}m of ({x:F2}, {y:F2}, {z:F2})."
                        : $"Found {hits.Count} corridor baseline(s) within {radius}m.",
                });
            }
            catch (Exception ex)
            {
                // This failure uses an errors array, while the not-found failure above uses a
                // single error string.
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        /// <summary>
        /// Newtonsoft serializes these property names as they stand, so the snake_case names are
        /// the JSON keys.
        /// </summary>
        private class Hit
        {
            public string corridor_name { get; set; }
            public string baseline_name { get; set; }
            public string alignment_name { get; set; }
            public double station { get; set; }
            public double offset { get; set; }
            public double distance_from_point { get; set; }
            public string region_name { get; set; }
        }
    }
}
