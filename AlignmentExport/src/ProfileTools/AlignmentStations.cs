/*
 * Decides whether pipe-network parts lie inside an alignment's station ranges and within a lateral
 * offset tolerance. BuildFilter picks the alignment: a non-blank name is looked up in model space,
 * otherwise the passed object is used. It then collects station ranges from the named corridor's
 * baselines on that alignment, or takes the whole alignment, and packs them with the tolerance
 * into a StationFilter. IsPartWithinFilter projects a pipe's endpoints and midpoint, or a
 * structure's position, onto the alignment and checks each point's offset and station against the
 * filter. BuildFilter needs an open transaction, since every lookup opens objects through it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileTools
{
    /// <summary>
    /// Shared helpers for Civil3D pipe design operations:
    /// load alignment, define corridor station range, determine which pipes fall within that range.
    /// </summary>
    internal static class AlignmentStations
    {
        /// <summary>
        /// Used only when the caller passes a null tolerance; it is compared against the absolute
        /// offset that StationOffset returns.
        /// </summary>
        public const double DefaultTolerance = 75.0;  // default station-offset tolerance (m)

        /// <summary>
        /// Resolves Civil3D objects and builds the corridor-range filter.
        /// </summary>
        public static StationFilter BuildFilter(Transaction tr, Database db,
                                              Alignment alignment, string alignmentName, string corridorName, double? tolerance)
        {
            // A non-blank alignmentName overrides the alignment argument; a blank one keeps the
            // argument, which may be null.
            Alignment target = alignment;
            if (!string.IsNullOrWhiteSpace(alignmentName))
            {
                ObjectId alignmentId = FindAlignmentId(tr, db, alignmentName);
                // FindAlignmentId returns ObjectId.Null when no name matches, which is not valid,
                // so an unknown name throws instead of yielding a filter that admits everything.
                if (!alignmentId.IsValid)
                    throw new ArgumentException($"Alignment not found: {alignmentName}");
                target = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment
                    ?? throw new ArgumentException($"Alignment not found: {alignmentName}");
            }

            // With no alignment the ranges stay empty, and IsPartWithinFilter returns true before
            // it reads them, so such a filter admits every part.
            List<StationRange> ranges = target == null
                ? new List<StationRange>()
                : GetStationRanges(tr, db, target, corridorName);

            // Only a null tolerance falls back to the default; an explicit 0 keeps just points
            // lying exactly on the alignment, and a negative value rejects every point.
            return new StationFilter
            {
                Alignment       = target,
                AlignmentName   = target?.Name,
                CorridorName    = corridorName,
                Tolerance       = tolerance ?? DefaultTolerance,
                StationRanges   = ranges
            };
        }

        /// <summary>
        /// Check if a part (pipe or structure) is within the corridor range.
        /// For pipes: either endpoint or the midpoint must fall within a region.
        /// For structures: position must fall within a region.
        /// </summary>
        public static bool IsPartWithinFilter(Transaction tr,
                                               Part part, StationFilter filter)
        {
            // A null filter, or a filter without an alignment, means no station restriction.
            if (filter?.Alignment == null) return true;

            // One matching point is enough; the midpoint also admits a pipe whose ends both miss,
            // e.g. ends at stations 90 and 130 on a straight alignment with range 100–120 give a
            // midpoint near 110.
            if (part is Pipe pipe)
            {
                return IsPointWithinFilter(pipe.StartPoint, filter)
                    || IsPointWithinFilter(pipe.EndPoint, filter)
                    || IsPointWithinFilter(Midpoint(pipe.StartPoint, pipe.EndPoint), filter);
            }
            if (part is Structure structure)
                return IsPointWithinFilter(structure.Position, filter);

            // Parts that are neither pipes nor structures are never filtered out.
            return true;
        }

        private static bool IsPointWithinFilter(Point3d point, StationFilter filter)
        {
            double station = 0, offset = 0;
            try
            {
                // Projects the point in plan, ignoring Z; any exception from the projection counts
                // the point as outside.
                filter.Alignment.StationOffset(point.X, point.Y, ref station, ref offset);
            }
            catch { return false; }

            // The absolute value makes the band symmetric, so the side of the alignment does not
            // matter.
            if (System.Math.Abs(offset) > filter.Tolerance) return false;

            // Each range is widened by 0.01 at both ends so boundary stations still match, e.g.
            // range 100–200 accepts 99.995 and 200.005.
            foreach (var range in filter.StationRanges)
                if (station >= range.StartStation - 0.01 && station <= range.EndStation + 0.01)
                    return true;
            return false;
        }

        private static List<StationRange> GetStationRanges(
            Transaction tr, Database db,
            Alignment alignment, string corridorName)
        {
            var ranges = new List<StationRange>();
            // Without a corridor name, the whole alignment length forms a single range.
            if (string.IsNullOrWhiteSpace(corridorName))
            {
                ranges.Add(new() { StartStation = alignment.StartingStation, EndStation = alignment.EndingStation });
                return ranges;
            }

            // Unlike a blank name, an unknown corridor name throws.
            Corridor corridor = FindCorridor(tr, db, corridorName);
            if (corridor == null)
                throw new ArgumentException($"Corridor not found: {corridorName}");

            foreach (var baseline in corridor.Baselines)
            {
                // Only baselines that follow this alignment contribute; baselines on other
                // alignments in the same corridor are skipped.
                if (!baseline.AlignmentId.IsValid || baseline.AlignmentId != alignment.ObjectId) continue;
                foreach (var region in baseline.BaselineRegions)
                    ranges.Add(new() { StartStation = region.StartStation, EndStation = region.EndStation });
            }

            // A corridor with no baseline on this alignment falls back to the full alignment
            // instead of matching nothing.
            if (ranges.Count == 0)
                ranges.Add(new() { StartStation = alignment.StartingStation, EndStation = alignment.EndingStation });

            // Overlapping regions are not merged; this does no harm, because the point check needs
            // only one range to match.
            return ranges.OrderBy(r => r.StartStation).ToList();
        }

        /// <summary>
        /// Scans model space and opens every entity; the first case-insensitive name match wins, so
        /// with duplicate names model-space order decides.
        /// </summary>
        private static Corridor FindCorridor(Transaction tr, Database db, string name)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Corridor corridor
                    && corridor.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return corridor;
            }
            return null;
        }

        /// <summary>
        /// Same scan as FindCorridor, but it returns the id, or ObjectId.Null when nothing matches.
        /// </summary>
        private static ObjectId FindAlignmentId(Transaction tr, Database db, string name)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Alignment alignment
                    && alignment.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return id;
            }
            return ObjectId.Null;
        }

        // ── Inner types ──────────────────────────────────────────────

        public sealed class StationFilter
        {
            public Alignment Alignment { get; set; }
            public string AlignmentName { get; set; }
            public string CorridorName { get; set; }
            public double Tolerance { get; set; }
            /// <summary>
            /// Starts empty so IsPointWithinFilter can always iterate it; an empty list rejects
            /// every point.
            /// </summary>
            public List<StationRange> StationRanges { get; set; } = new();
        }

        public sealed class StationRange
        {
            public double StartStation { get; set; }
            public double EndStation { get; set; }
        }

        private static Point3d Midpoint(Point3d a, Point3d b) =>
            new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
    }
}
