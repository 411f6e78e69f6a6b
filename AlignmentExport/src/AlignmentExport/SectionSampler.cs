/*
 * Samples an alignment's cross sections by laying a plan probe line square to it and collecting
 * where matching model-space entities cross that line. SampleRange steps stations along the
 * alignment and calls SampleStation for each one. SampleStation finds the plan point and left-hand
 * normal at the station, builds the probe, filters entities by layer, intersects each one, and
 * records each hit's signed offset and elevation as an AnnotationItem. Hits are then de-duplicated
 * and sorted by offset. All objects are opened for read inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using JalraRel.C3D.Automation.Config;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    internal static class SectionSampler
    {
        /// <summary>
        /// Used whenever the caller passes a non-positive half-width, giving an 80 m probe.
        /// </summary>
        private const double DefaultHalfWidthM = 40.0;
        /// <summary>
        /// Half-length of the station window used to estimate the alignment direction.
        /// </summary>
        private const double NormalHalfSpanM = 0.5;

        public static AnnotationSet SampleStation(
            Transaction tr,
            Database database,
            Alignment alignment,
            double stationM,
            string[] layers,
            string layerContains,
            double halfWidthM)
        {
            Point3d origin = GetPoint(alignment, stationM);
            Vector3d normal = GetCrossSectionNormal(alignment, stationM);
            // The probe line is never added to the database and is disposed by the using block
            // below.
            Line probe = CreateProbe(origin, normal, halfWidthM);

            var hits = new List<AnnotationItem>();
            BlockTable blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            using (probe)
            {
                // Any exception from one entity is swallowed, so that entity simply contributes no
                // hits.
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;
                        if (!MatchLayer(entity.Layer, layers, layerContains)) continue;

                        foreach (Point3d point in IntersectPoints(entity, probe))
                        {
                            // Positive offsets lie left of the alignment direction because the
                            // normal is its left-hand perpendicular; hits within ±0.001 m are
                            // labelled "center". StartOffset keeps the offset and EndOffset the
                            // hit's Z.
                            double offset = SignedOffset(origin, normal, point);
                            hits.Add(new AnnotationItem
                            {
                                Title = entity.Layer,
                                StartOffset = Math.Round(offset, 3),
                                EndOffset = Math.Round(point.Z, 3),
                                Layer = offset > 0.001 ? "left" : offset < -0.001 ? "right" : "center",
                                Style = ParamsHelper.HandleStr(id),
                                Notes = entity.GetType().Name,
                            });
                        }
                    }
                    catch
                    {
                        // A bad/paper-space entity should not spoil the whole section.
                    }
                }
            }

            return new AnnotationSet
            {
                Spacing = stationM,
                Annotations = PruneDuplicates(hits),
            };
        }

        /// <summary>
        /// A toStation at or before fromStation means the alignment end; both ends are then clamped
        /// to the alignment, and a non-positive interval becomes 10 m.
        /// </summary>
        public static List<AnnotationSet> SampleRange(
            Transaction tr,
            Database database,
            Alignment alignment,
            double fromStation,
            double toStation,
            double intervalM,
            string[] layers,
            string layerContains,
            double halfWidthM)
        {
            var result = new List<AnnotationSet>();
            double last = double.NaN;
            if (toStation <= fromStation) toStation = alignment.EndingStation;
            fromStation = Math.Max(fromStation, alignment.StartingStation);
            toStation = Math.Min(toStation, alignment.EndingStation);
            intervalM = intervalM <= 0 ? 10.0 : intervalM;

            // The 0.001 slack lets accumulated steps still reach toStation. Example: 0 to 25 at 10
            // m samples 0, 10 and 20 here, then the check below adds 25. If fromStation still
            // exceeds toStation after clamping, nothing runs and the list is empty.
            for (double station = fromStation; station <= toStation + 0.001; station += intervalM)
            {
                double current = Math.Min(station, toStation);
                result.Add(SampleStation(tr, database, alignment, current, layers, layerContains, halfWidthM));
                last = current;
            }
            if (!double.IsNaN(last) && last < toStation - 0.001)
            {
                result.Add(SampleStation(tr, database, alignment, toStation, layers, layerContains, halfWidthM));
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive name match over the active Civil 3D document's alignments; returns the
        /// first match, or null when none matches.
        /// </summary>
        public static Alignment FindAlignmentByName(Transaction tr, string name)
        {
            foreach (ObjectId id in global::Autodesk.Civil.ApplicationServices.CivilApplication
                .ActiveDocument.GetAlignmentIds())
            {
                var alignment = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                if (alignment != null
                    && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return alignment;
                }
            }
            return null;
        }

        // Keep one representative per layer, side and rounded offset.
        private static List<AnnotationItem> PruneDuplicates(List<AnnotationItem> hits)
        {
            // Offsets are grouped at 0.01 m, so 3.124 and 3.121 share a group; within a group the
            // hit with the smallest absolute Z is kept, and the survivors are sorted by offset
            // ascending.
            return (from h in hits
                    group h by $"{h.Title}|{h.Layer}|{Math.Round(h.StartOffset, 2)}" into g
                    select g.OrderBy(h => Math.Abs(h.EndOffset)).First())
                .OrderBy(h => h.StartOffset)
                .ToList();
        }

        /// <summary>
        /// An explicit layer list takes priority and needs an exact case-insensitive match;
        /// otherwise a blank contains filter accepts every layer and a non-blank one defers to
        /// LayerElementMap.LayerMatches.
        /// </summary>
        private static bool MatchLayer(string layer, string[] expected, string contains)
        {
            if (expected != null && expected.Length > 0)
            {
                return Array.Exists(expected, e => string.Equals(e, layer, StringComparison.OrdinalIgnoreCase));
            }
            return string.IsNullOrWhiteSpace(contains)
                || LayerElementMap.LayerMatches(layer, contains);
        }

        private static Point3d GetPoint(Alignment alignment, double station)
        {
            // Offset 0 puts the point on the alignment itself, and Z is 0 so the probe lies in the
            // XY plane.
            double x = 0, y = 0;
            alignment.PointLocation(station, 0, ref x, ref y);
            return new Point3d(x, y, 0);
        }

        private static Vector3d GetCrossSectionNormal(Alignment alignment, double station)
        {
            // Despite its name, start holds the ending station and serves as the upper clamp.
            double start = alignment.EndingStation;
            double from = Math.Max(alignment.StartingStation, station - NormalHalfSpanM);
            double to = Math.Min(start, station + NormalHalfSpanM);
            // The window is normally 1 m wide, from station − 0.5 to station + 0.5; if clamping
            // collapses it below 0.01 m, it widens to ±1 m.
            if (Math.Abs(to - from) < 0.01)
            {
                from = Math.Max(alignment.StartingStation, station - 1.0);
                to = Math.Min(start, station + 1.0);
            }

            double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
            alignment.PointLocation(from, 0, ref x1, ref y1);
            alignment.PointLocation(to, 0, ref x2, ref y2);
            Vector3d d = new Vector3d(x2 - x1, y2 - y1, 0);
            // A zero-length chord falls back to the X axis as the normal.
            if (d.Length < 0.000001) return Vector3d.XAxis;
            d = d.GetNormal();
            // Rotates the unit direction 90° counter-clockwise: heading east (1, 0) gives (0, 1),
            // which points left.
            return new Vector3d(-d.Y, d.X, 0);
        }

        private static Line CreateProbe(Point3d origin, Vector3d normal, double halfWidthM)
        {
            double half = halfWidthM > 0 ? halfWidthM : DefaultHalfWidthM;
            return new Line(origin - normal * half, origin + normal * half);
        }

        private static double SignedOffset(Point3d origin, Vector3d normal, Point3d point)
        {
            // Normalising here keeps the offset in metres even if a non-unit normal is passed.
            return (point - origin).DotProduct(normal.GetNormal());
        }

        /// <summary>
        /// Curves use OnBothOperands, so only points within both the curve's and the probe's
        /// extents count, and a curve whose intersection throws yields nothing. A DBPoint counts
        /// when it lies within 0.05 m of the probe segment in plan and yields its own position, Z
        /// included. Other entity types yield nothing.
        /// </summary>
        private static IEnumerable<Point3d> IntersectPoints(Entity entity, Line probe)
        {
            var points = new Point3dCollection();
            var curve = entity as Curve;
            if (curve != null)
            {
                try
                {
                    curve.IntersectWith(probe, Intersect.OnBothOperands, points,
                        IntPtr.Zero, IntPtr.Zero);
                }
                catch
                {
                    yield break;
                }
                foreach (Point3d point in points) yield return point;
                yield break;
            }

            var db = entity as DBPoint;
            if (db != null)
            {
                Point3d nearest = probe.GetClosestPointTo(db.Position, false);
                if (new Point2d(nearest.X, nearest.Y).GetDistanceTo(
                        new Point2d(db.Position.X, db.Position.Y)) < 0.05) yield return db.Position;
            }
        }
    }
}
