/*
 * Finds plan-view junction candidates between Civil 3D alignments and returns them as a JSON
 * report. Run resolves the alignments to compare, then checks each unordered pair in two ways:
 * true crossings found by IntersectWith, and tip_on cases where the start or end point of one
 * alignment projects onto the other within the tolerance. Every candidate passes through
 * AddJunctionRow, which drops duplicates by a station key and by plan distance and adds the
 * crossing angle. Geometry reads go through try-wrappers, so a failing Civil 3D call skips one
 * candidate instead of aborting the command. All objects are opened for read inside the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands
{
    public static class FindPlanJunctionsCommand
    {
        /// <summary>
        /// Default tip-on tolerance in metres, converted to drawing units in Run. It limits both a
        /// tip's perpendicular offset and how far its station may run past the other alignment's
        /// ends.
        /// </summary>
        private const double DefaultToleranceM = 2.0;
        /// <summary>
        /// Plan distance, in drawing units, within which a new candidate for the same alignment
        /// pair counts as the same junction as an existing row.
        /// </summary>
        private const double MergeDistance = 1.0;

        private static double Round(double value)
        {
            return Math.Round(value, 3);
        }

        // Plan discovery only: finds where alignments cross each other and where
        // the start or end of one alignment lies on another within the tolerance.
        public static string Run(Transaction tr, Database db, PipeRequest request)
        {
            // The default is scaled to the drawing's units, while a tolerance taken from the
            // request below is used as given, with no scaling.
            DrawingUnitsHelper.UnitType unit = DrawingUnitsHelper.GetUnitType(db);
            double tolerance = DrawingUnitsHelper.Scale(DefaultToleranceM, unit);
            try
            {
                // The first positive value among tipOnToleranceM, junctionToleranceM and
                // data.tipOnToleranceM wins. A missing, zero or negative value, or JSON that fails
                // to parse, leaves the default in place because the catch swallows the error.
                JObject parsedRequest = JObject.Parse(request.RawJson ?? "{}");
                double? requestedTolerance = parsedRequest["tipOnToleranceM"]?.Value<double?>()
                    ?? parsedRequest["junctionToleranceM"]?.Value<double?>()
                    ?? parsedRequest["data"]?["tipOnToleranceM"]?.Value<double?>();
                if (requestedTolerance != null && requestedTolerance.Value > 0)
                {
                    tolerance = requestedTolerance.Value;
                }
            }
            catch
            {
            }

            // With no names given, every alignment in model space is used. Otherwise names are
            // trimmed, blanks are dropped and case-insensitive duplicates are removed, so [" Main
            // ", "main", ""] becomes ["Main"].
            List<string> requestedNames = request.AlignmentNames == null || request.AlignmentNames.Length == 0
                ? CollectAlignmentNames(tr, db)
                : request.AlignmentNames.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var errors = new List<string>();
            // Keyed by the alignment's own stored name, ignoring case, so requests that differ
            // only in case resolve to one entry. Unresolved names become errors but do not stop
            // the run.
            var alignments = new Dictionary<string, Alignment>(StringComparer.OrdinalIgnoreCase);
            foreach (string alignmentName in requestedNames)
            {
                Alignment alignment = FindAlignment(tr, db, alignmentName);
                if (alignment == null)
                {
                    errors.Add($"Alignment '{alignmentName}' not found.");
                    continue;
                }

                alignments[alignment.Name] = alignment;
            }

            // Sorting the names means each unordered pair is visited once, with A before B
            // ignoring case, so a pair's rows always use the same A/B roles and the same dedupe
            // keys.
            List<string> names = alignments.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var rows = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int a = 0; a < names.Count; a++)
            {
                for (int b = a + 1; b < names.Count; b++)
                {
                    string nameA = names[a];
                    string nameB = names[b];
                    Alignment alignA = alignments[nameA];
                    Alignment alignB = alignments[nameB];

                    // Crossings for a pair are added before its tips, so a later tip_on at the
                    // same place is absorbed by the cross row rather than listed again.
                    foreach (var hit in IntersectCrossPoints(alignA, alignB))
                    {
                        AddJunctionRow(rows, seen, nameA, nameB,
                            hit.X, hit.Y, hit.StationA, hit.StationB,
                            "cross", "mid", "mid", tolerance, alignA, alignB);
                    }

                    // Tips of A are tested against B: each end of A is located in plan, projected
                    // onto B, and kept only if both its offset and its station on B are within
                    // tolerance of B.
                    foreach (var vertex in AlignmentVertexStations(alignA))
                    {
                        double tipX, tipY;
                        if (!TryPointLocation(alignA, vertex.Station, out tipX, out tipY))
                        {
                            continue;
                        }

                        if (!TryStationOffset(alignB, tipX, tipY, out double tipStationB, out double tipOffsetB))
                        {
                            continue;
                        }

                        if (Math.Abs(tipOffsetB) > tolerance)
                        {
                            continue;
                        }

                        // The projected station may run up to the tolerance past B's ends. For
                        // example, with B from 0 to 250 and a tolerance of 2, station 251.5 is
                        // kept and 252.5 is skipped.
                        if (tipStationB < alignB.StartingStation - tolerance || tipStationB > alignB.EndingStation + tolerance)
                        {
                            continue;
                        }

                        // B's side is start, end or mid depending on how close the projected
                        // station is to B's ends, while A's side is simply the vertex label.
                        string sideB = ClassifyTipOnStation(alignB, tipStationB, tolerance);
                        AddJunctionRow(rows, seen, nameA, nameB,
                            tipX, tipY, vertex.Station, tipStationB,
                            "tip_on", vertex.Label, sideB, tolerance, alignA, alignB);
                    }

                    // Mirror of the loop above for the tips of B. Stations are passed with A's
                    // first, so in every row stationA belongs to nameA.
                    foreach (var vertex in AlignmentVertexStations(alignB))
                    {
                        double tipX, tipY;
                        if (!TryPointLocation(alignB, vertex.Station, out tipX, out tipY))
                        {
                            continue;
                        }

                        if (!TryStationOffset(alignA, tipX, tipY, out double tipStationA, out double tipOffsetA))
                        {
                            continue;
                        }

                        if (Math.Abs(tipOffsetA) > tolerance)
                        {
                            continue;
                        }

                        if (tipStationA < alignA.StartingStation - tolerance || tipStationA > alignA.EndingStation + tolerance)
                        {
                            continue;
                        }

                        string sideA = ClassifyTipOnStation(alignA, tipStationA, tolerance);
                        AddJunctionRow(rows, seen, nameA, nameB,
                            tipX, tipY, tipStationA, vertex.Station,
                            "tip_on", sideA, vertex.Label, tolerance, alignA, alignB);
                    }
                }
            }

            // Every row is a dictionary built by AddJunctionRow. Rows are ordered by pair names,
            // then by station along A.
            var sortedRows = rows.Cast<Dictionary<string, object>>()
                .OrderBy(x => (string)x["alignmentA"], StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => (string)x["alignmentB"], StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => (double)x["stationA"])
                .Cast<object>()
                .ToList();

            // success is true when every name resolved, or when at least one junction was found
            // despite missing names. The reported tolerance is the one actually used, after any
            // override.
            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0 || sortedRows.Count > 0,
                action = "find_plan_junctions",
                units = DrawingUnitsHelper.Label(unit),
                toleranceModelM = Round(tolerance),
                alignmentsResolved = alignments.Count,
                junctionCandidates = sortedRows.Count,
                junctions = sortedRows,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>(),
                nextStep = "Plan discovery only. Use these stations as profile FG control/tie points; run check_tieins after FG exists for elev QC."
            });
        }

        private static void AddJunctionRow(
            List<object> rows,
            HashSet<string> seen,
            string alignmentA,
            string alignmentB,
            double x,
            double y,
            double stationA,
            double stationB,
            string kind,
            string sideA,
            string sideB,
            double tolerance,
            Alignment alignA,
            Alignment alignB)
        {
            // First dedupe pass: the key rounds stations to 0.1. For one pair, a candidate at
            // stationA 105.04 and stationB 12.31 is dropped after one at 105.01 and 12.33, because
            // both give the key 105|12.3.
            string key = $"{alignmentA}|{alignmentB}|{Math.Round(stationA, 1)}|{Math.Round(stationB, 1)}";
            if (!seen.Add(key))
            {
                return;
            }

            // Second pass: an existing row of the same pair whose plan point lies within
            // MergeDistance absorbs the candidate. A cross overwrites a tip_on with its own
            // stations, point and angle; in every other case the new candidate is discarded and
            // the first row stands.
            foreach (var existing in rows.Cast<Dictionary<string, object>>())
            {
                if (!string.Equals((string)existing["alignmentA"], alignmentA, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals((string)existing["alignmentB"], alignmentB, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                double dx = (double)existing["x"] - x;
                double dy = (double)existing["y"] - y;
                if (Math.Sqrt(dx * dx + dy * dy) <= MergeDistance)
                {
                    if ((string)existing["kind"] == "tip_on" && kind == "cross")
                    {
                        existing["kind"] = "cross";
                        existing["sideA"] = "mid";
                        existing["sideB"] = "mid";
                        existing["stationA"] = Round(stationA);
                        existing["stationB"] = Round(stationB);
                        existing["x"] = Round(x);
                        existing["y"] = Round(y);
                        existing["intersectionAngleDeg"] = Round(PlanIntersectionAngleDeg(alignA, stationA, alignB, stationB));
                    }
                    return;
                }
            }

            // A new row stores rounded values, but its angle is measured at the unrounded
            // stations.
            rows.Add(new Dictionary<string, object>
            {
                ["alignmentA"] = alignmentA,
                ["alignmentB"] = alignmentB,
                ["kind"] = kind,
                ["x"] = Round(x),
                ["y"] = Round(y),
                ["stationA"] = Round(stationA),
                ["stationB"] = Round(stationB),
                ["sideA"] = sideA,
                ["sideB"] = sideB,
                ["intersectionAngleDeg"] = Round(PlanIntersectionAngleDeg(alignA, stationA, alignB, stationB))
            });
        }

        /// <summary>
        /// Returns the plan crossings of two alignments with the station of each crossing on both.
        /// If IntersectWith throws, the pair gets no crossings.
        /// </summary>
        private static List<(double X, double Y, double StationA, double StationB)> IntersectCrossPoints(Alignment a, Alignment b)
        {
            var results = new List<(double X, double Y, double StationA, double StationB)>();
            var points = new Point3dCollection();
            try
            {
                // OnBothOperands keeps only intersections that lie on both alignments as drawn,
                // not on their extensions.
                a.IntersectWith(b, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                return results;
            }

            foreach (Point3d p in points)
            {
                // Each point is projected back onto both alignments to get its stations; a point
                // that either alignment cannot project is skipped.
                if (!TryStationOffset(a, p.X, p.Y, out double stationA, out double _offsetA)
                    || !TryStationOffset(b, p.X, p.Y, out double stationB, out double _offsetB))
                {
                    continue;
                }

                // The 0.001 margin admits points sitting exactly on an end despite rounding in the
                // projection.
                if (stationA < a.StartingStation - 0.001 || stationA > a.EndingStation + 0.001)
                {
                    continue;
                }

                if (stationB < b.StartingStation - 0.001 || stationB > b.EndingStation + 0.001)
                {
                    continue;
                }

                results.Add((p.X, p.Y, stationA, stationB));
            }

            return results;
        }

        /// <summary>
        /// Only the two ends count as tips; no interior points are yielded.
        /// </summary>
        private static IEnumerable<(double Station, string Label)> AlignmentVertexStations(Alignment alignment)
        {
            yield return (alignment.StartingStation, "start");
            yield return (alignment.EndingStation, "end");
        }

        /// <summary>
        /// Start is tested before end, so on an alignment no longer than twice the tolerance a
        /// station near both ends reports start. For example, with ends 0 and 1.5 and a tolerance
        /// of 2, station 1.2 gives start.
        /// </summary>
        private static string ClassifyTipOnStation(Alignment alignment, double station, double tolerance)
        {
            if (Math.Abs(station - alignment.StartingStation) <= tolerance)
            {
                return "start";
            }

            if (Math.Abs(station - alignment.EndingStation) <= tolerance)
            {
                return "end";
            }

            return "mid";
        }

        /// <summary>
        /// Gives the plan point on the centreline (offset 0) at a station, or returns false if the
        /// call throws.
        /// </summary>
        private static bool TryPointLocation(Alignment alignment, double station, out double x, out double y)
        {
            x = 0;
            y = 0;
            try
            {
                alignment.PointLocation(station, 0, ref x, ref y);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Projects a plan point onto the alignment to get its station and offset, or returns false
        /// if the projection throws.
        /// </summary>
        private static bool TryStationOffset(Alignment alignment, double x, double y, out double station, out double offset)
        {
            station = 0;
            offset = 0;
            try
            {
                alignment.StationOffset(x, y, ref station, ref offset);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the acute angle between the two directions, from 0 to 90 degrees. For example,
        /// unit directions with a dot product of -0.5 give 120 degrees, which is folded to 60. The
        /// dot product is clamped because rounding can push it just past ±1, where Acos returns
        /// NaN. Any failure while reading directions yields 0.
        /// </summary>
        private static double PlanIntersectionAngleDeg(Alignment a, double stationA, Alignment b, double stationB)
        {
            try
            {
                GetPlanAlignmentDirection(a, stationA, out double aUx, out double aUy);
                GetPlanAlignmentDirection(b, stationB, out double bUx, out double bUy);
                double dot = aUx * bUx + aUy * bUy;
                double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot))) * 180.0 / Math.PI;
                if (angle > 90.0)
                {
                    angle = 180.0 - angle;
                }

                return angle;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Estimates the unit direction at a station from a short chord. The chord is 0.1% of the
        /// alignment length, clamped to 0.1..1.0 (for example 0.5 for a 500-long alignment),
        /// centred on the station and clipped to the alignment's range. PointLocation is unguarded
        /// here, so its errors reach the caller.
        /// </summary>
        private static void GetPlanAlignmentDirection(Alignment alignment, double station, out double ux, out double uy)
        {
            double x0 = 0;
            double y0 = 0;
            double x1 = 0;
            double y1 = 0;
            double lookback = Math.Min(1.0, Math.Max(0.1, (alignment.EndingStation - alignment.StartingStation) * 0.001));
            double stationStart = Math.Max(alignment.StartingStation, station - lookback * 0.5);
            double stationEnd = Math.Min(alignment.EndingStation, stationStart + lookback);
            // The centred window collapses only when its start has reached the ending station,
            // meaning the station lies at least half a chord past the end. The chord is then taken
            // as ending at the station instead.
            if (stationEnd <= stationStart)
            {
                stationStart = Math.Max(alignment.StartingStation, station - lookback);
                stationEnd = station;
            }

            alignment.PointLocation(stationStart, 0, ref x0, ref y0);
            alignment.PointLocation(stationEnd, 0, ref x1, ref y1);
            double dx = x1 - x0;
            double dy = y1 - y0;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A near-zero chord gives no direction, so the +X axis is used as a fallback.
            if (length < 1e-9)
            {
                ux = 1;
                uy = 0;
                return;
            }

            ux = dx / length;
            uy = dy / length;
        }

        /// <summary>
        /// Searches every block table record, not only model space, and returns the first alignment
        /// whose name matches ignoring case. Objects that fail to open are skipped.
        /// </summary>
        private static Alignment FindAlignment(Transaction tr, Database db, string name)
        {
            foreach (ObjectId entryId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var record = tr.GetObject(entryId, OpenMode.ForRead) as BlockTableRecord;
                if (record == null)
                {
                    continue;
                }

                foreach (ObjectId objectId in record)
                {
                    try
                    {
                        var alignment = tr.GetObject(objectId, OpenMode.ForRead) as Alignment;
                        if (alignment != null && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return alignment;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the default alignment list. Only model space is scanned, unnamed alignments are
        /// ignored, and the result is deduplicated and sorted ignoring case.
        /// </summary>
        private static List<string> CollectAlignmentNames(Transaction tr, Database db)
        {
            var names = new List<string>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                try
                {
                    var alignment = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (alignment != null && !string.IsNullOrWhiteSpace(alignment.Name))
                    {
                        names.Add(alignment.Name);
                    }
                }
                catch
                {
                }
            }

            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
