/*
 * Decides whether pipe network parts lie near an alignment and within its stationing, optionally
 * narrowed to the regions a corridor builds along that alignment. BuildFilter is called first: it
 * resolves the alignment, computes the station ranges with GetStationRanges and packs them, with
 * the offset limit, into a FilterCriteria. IsPartInFilter then tests each part by projecting
 * points onto the alignment in IsPointInFilter, where a point passes only if both its
 * perpendicular offset and its station pass. Lookups by name scan model space with
 * case-insensitive matching and return the first hit.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace PipeNetworkTools
{
    internal static class StationRangeFilter
    {
        // Default max perpendicular distance from alignment for a part to be considered "in corridor"
        public const double DefaultMaxOffset = 75.0;

        /// <summary>
        /// A non-blank alignmentName replaces the alignment argument and throws ArgumentException
        /// when no match exists; a blank name keeps the argument. A null maxOffset becomes
        /// DefaultMaxOffset. A named corridor that is absent also throws, from GetStationRanges.
        /// </summary>
        public static FilterCriteria BuildFilter(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.Civil.DatabaseServices.Alignment alignment, string alignmentName, string corridorName, double? maxOffset)
        {
            var target = alignment;
            if (!string.IsNullOrWhiteSpace(alignmentName)) {
                var alignmentId = FindAlignmentId(tr, db, alignmentName);
                if (!alignmentId.IsValid)
                    throw new System.ArgumentException($"Alignment not found: {alignmentName}");
                target = tr.GetObject(alignmentId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment
                    ?? throw new System.ArgumentException($"Alignment not found: {alignmentName}");
            }
            // Get the active range: from corridor baseline region or full alignment
            var range = GetStationRanges(tr, db, target, corridorName);
            var criteria = new FilterCriteria();
            criteria.SetAlignment(target);
            criteria.SetAlignmentName(target.Name);
            criteria.SetCorridorName(corridorName);
            criteria.SetMaxOffset(maxOffset ?? DefaultMaxOffset);
            criteria.SetStationRanges(range);
            return criteria;
        }

        public static bool IsPartInFilter(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.Civil.DatabaseServices.Part part, FilterCriteria criteria)
        {
            // Without criteria or an alignment every part passes, as do parts that are neither
            // pipes nor structures.
            if (criteria?.GetAlignment() == null) return true;

            // A pipe passes if its start, end or midpoint passes. On a straight alignment with a
            // range of 100 to 120, a pipe from station 90 to 130 fails at both ends, but its
            // midpoint at 110 passes.
            if (part is Autodesk.Civil.DatabaseServices.Pipe pipe) {
                // Include if either ENDPOINT is within range (pipes near corridor)
                return IsPointInFilter(pipe.StartPoint, criteria) || IsPointInFilter(pipe.EndPoint, criteria) ||
                       // Also check midpoint
                       IsPointInFilter(MidPoint(pipe.StartPoint, pipe.EndPoint), criteria);
            }
            if (part is Autodesk.Civil.DatabaseServices.Structure str) {
                return IsPointInFilter(str.Position, criteria);
            }
            return true;
        }

        private static bool IsPointInFilter(Autodesk.AutoCAD.Geometry.Point3d point, FilterCriteria criteria)
        {
            double station = 0, offset = 0;
            // StationOffset yields the station along the alignment and the signed offset from it;
            // if the call throws, the point counts as outside.
            try { criteria.GetAlignment().StationOffset(point.X, point.Y, ref station, ref offset); }
            catch { return false; }
            // The offset is compared as an absolute value, so the limit applies equally on both
            // sides; with the default of 75, offsets of -80 and 80 both fail.
            if (Math.Abs(offset) > criteria.GetMaxOffset()) return false;
            foreach (var range in criteria.GetStationRanges()) {
                // Range ends are widened by 0.01, so with a range ending at 500, a station of
                // 500.005 passes and 500.02 fails. One matching range is enough.
                if (station >= range.GetStartStation() - 0.01 && station <= range.GetEndStation() + 0.01)
                    return true;
            }
            return false;
        }

        private static System.Collections.Generic.List<StationRange> GetStationRanges(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.Civil.DatabaseServices.Alignment alignment, string corridorName)
        {
            var ranges = new System.Collections.Generic.List<StationRange>();
            // No corridor name means one range spanning the alignment's starting to ending
            // station.
            if (string.IsNullOrWhiteSpace(corridorName)) {
                var full = new StationRange();
                full.SetStartStation(alignment.StartingStation);
                full.SetEndStation(alignment.EndingStation);
                ranges.Add(full);
                return ranges;
            }
            var corridor = FindCorridor(tr, db, corridorName);
            if (corridor == null)
                throw new System.ArgumentException($"Corridor not found: {corridorName}");
            // Every baseline that runs on this alignment contributes each of its regions;
            // baselines on other alignments are ignored.
            foreach (Autodesk.Civil.DatabaseServices.Baseline baseline in corridor.Baselines) {
                if (baseline.AlignmentId.IsValid && baseline.AlignmentId == alignment.ObjectId) {
                    foreach (Autodesk.Civil.DatabaseServices.BaselineRegion region in baseline.BaselineRegions) {
                        var regionRange = new StationRange();
                        regionRange.SetStartStation(region.StartStation);
                        regionRange.SetEndStation(region.EndStation);
                        ranges.Add(regionRange);
                    }
                }
            }
            // A corridor that exists but has no baseline on this alignment falls back to the full
            // alignment range.
            if (ranges.Count == 0) {
                var full = new StationRange();
                full.SetStartStation(alignment.StartingStation);
                full.SetEndStation(alignment.EndingStation);
                ranges.Add(full);
            }
            // Ranges are returned sorted by start station, and overlapping ranges are kept as they
            // are.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(ranges, r => r.GetStartStation()));
        }

        /// <summary>
        /// Opens each model space object for read and returns the first Corridor whose name matches
        /// ignoring case, or null.
        /// </summary>
        private static Autodesk.Civil.DatabaseServices.Corridor FindCorridor(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db, string name)
        {
            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in modelSpace) {
                var corridor = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                if (corridor?.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase) == true)
                    return corridor;
            }
            return null;
        }

        /// <summary>
        /// Runs the same scan as FindCorridor but for alignments, returning the ObjectId, or
        /// ObjectId.Null when nothing matches.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.ObjectId FindAlignmentId(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db, string name)
        {
            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in modelSpace) {
                var alignment = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                if (alignment != null && alignment.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    return id;
            }
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        }

        private static Autodesk.AutoCAD.Geometry.Point3d MidPoint(Autodesk.AutoCAD.Geometry.Point3d first,
            Autodesk.AutoCAD.Geometry.Point3d second)
        {
            return new Autodesk.AutoCAD.Geometry.Point3d((first.X + second.X) / 2, (first.Y + second.Y) / 2, (first.Z + second.Z) / 2);
        }

        /// <summary>
        /// Holds what BuildFilter resolved. GetStationRanges hands out the stored list itself, so
        /// changes made to it affect later IsPartInFilter calls.
        /// </summary>
        public sealed class FilterCriteria
        {
            private Autodesk.Civil.DatabaseServices.Alignment alignment;
            private string alignmentName;
            private string corridorName;
            private double maxOffset;
            private System.Collections.Generic.List<StationRange> stationRanges = new System.Collections.Generic.List<StationRange>();

            public Autodesk.Civil.DatabaseServices.Alignment GetAlignment() { return alignment; }
            public void SetAlignment(Autodesk.Civil.DatabaseServices.Alignment value) { alignment = value; }
            public string GetAlignmentName() { return alignmentName; }
            public void SetAlignmentName(string value) { alignmentName = value; }
            public string GetCorridorName() { return corridorName; }
            public void SetCorridorName(string value) { corridorName = value; }
            public double GetMaxOffset() { return maxOffset; }
            public void SetMaxOffset(double value) { maxOffset = value; }
            public System.Collections.Generic.List<StationRange> GetStationRanges() { return stationRanges; }
            public void SetStationRanges(System.Collections.Generic.List<StationRange> value) { stationRanges = value; }
        }

        /// <summary>
        /// Holds one station interval, which IsPointInFilter reads as inclusive at both ends plus a
        /// 0.01 tolerance.
        /// </summary>
        public sealed class StationRange
        {
            private double startStation;
            private double endStation;

            public double GetStartStation() { return startStation; }
            public void SetStartStation(double value) { startStation = value; }
            public double GetEndStation() { return endStation; }
            public void SetEndStation(double value) { endStation = value; }
        }
    }
}
