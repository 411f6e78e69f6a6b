/*
 * Static helpers for building alignment geometry in an AutoCAD drawing. They offset a polyline,
 * sample points and directions along it by distance, fillet a corner between two straight legs
 * with an arc, and split a straight segment into dash lines. The database helpers find or add
 * layers, linetypes and model-space entities through the caller's open Transaction, so the new
 * objects persist only if the caller commits it. The distance helpers clamp out-of-range input
 * instead of throwing. The fillet helpers return null when no arc fits.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace AlignmentExport
{
    internal static class PolylineHelpers
    {
        /// <summary>
        /// An offset can split into several curves, so this keeps the longest, measured as the
        /// distance at its end parameter. A Polyline is returned as is, and any other curve type is
        /// approximated by ConvertCurveToPolyline. It throws when nothing is returned or no
        /// returned object is a Curve.
        /// </summary>
        public static Polyline GetOffsetPolyline(Polyline polyline, double offset)
        {
            var offsetCurves = polyline.GetOffsetCurves(offset);
            if (offsetCurves == null || offsetCurves.Count == 0)
            {
                throw new InvalidOperationException(
                    $"GetOffsetCurves({offset}) returned empty collection");
            }

            Curve longestCurve = null;
            double longestLength = -1;
            foreach (DBObject obj in offsetCurves)
            {
                if (obj is Curve curve)
                {
                    // The comparison is strict, so when two curves have equal length the first one
                    // found is kept.
                    if (curve.GetDistanceAtParameter(curve.EndParam) > longestLength)
                    {
                        longestCurve = curve;
                        longestLength = curve.GetDistanceAtParameter(curve.EndParam);
                    }
                }
            }

            if (longestCurve is Polyline result)
            {
                return result;
            }

            if (longestCurve != null)
            {
                // 50 segments give 51 vertices.
                return ConvertCurveToPolyline(longestCurve, 50);
            }

            throw new InvalidOperationException(
                $"OffsetPolyline({offset}): could not produce Polyline result");
        }

        /// <summary>
        /// Samples segments + 1 parameters evenly from StartParam to EndParam inclusive and joins
        /// them with straight vertices (bulge 0, zero width), dropping Z. For example, with params
        /// 0..10 and 50 segments the step is 0.2. The spacing is even in parameter, not necessarily
        /// in length.
        /// </summary>
        private static Polyline ConvertCurveToPolyline(Curve curve, int segments)
        {
            var polyline = new Polyline();
            double startParam = curve.StartParam;
            double endParam = curve.EndParam;
            for (int index = 0; index <= segments; index++)
            {
                double param = startParam + (endParam - startParam) * index / segments;
                Point3d point = curve.GetPointAtParameter(param);
                polyline.AddVertexAt(index, new Point2d(point.X, point.Y), 0, 0, 0);
            }
            return polyline;
        }

        /// <summary>
        /// An existing layer is returned unchanged, so colorIndex only applies when the layer is
        /// created here.
        /// </summary>
        public static ObjectId GetOrCreateLayer(Transaction tr, Database db, string layerName, short colorIndex)
        {
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
            {
                return layerTable[layerName];
            }
            // The table was opened for read and must be upgraded before Add.
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            ObjectId layerId = layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return layerId;
        }

        /// <summary>
        /// Looks for the name in the drawing, then tries loading it from acad.lin, then
        /// acadiso.lin. Each load's exceptions are swallowed. It returns ObjectId.Null when neither
        /// file defines the name, so callers must check for it.
        /// </summary>
        public static ObjectId GetOrLoadLinetype(Transaction tr, Database db, string linetypeName)
        {
            var linetypeTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (linetypeTable.Has(linetypeName))
            {
                return linetypeTable[linetypeName];
            }
            try
            {
                db.LoadLineTypeFile(linetypeName, "acad.lin");
                // Re-reads the table so the check sees the record the load just added.
                linetypeTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (linetypeTable.Has(linetypeName))
                {
                    return linetypeTable[linetypeName];
                }
            }
            catch { }
            try
            {
                db.LoadLineTypeFile(linetypeName, "acadiso.lin");
                linetypeTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (linetypeTable.Has(linetypeName))
                {
                    return linetypeTable[linetypeName];
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// The entity must not already belong to a database. It is registered with tr so the commit
        /// keeps it.
        /// </summary>
        public static ObjectId AppendToModelSpace(Transaction tr, Database db, Entity entity)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            ObjectId entityId = modelSpace.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return entityId;
        }

        /// <summary>
        /// Distances are clamped into [0, Length], so requests before the start or past the end
        /// return the endpoints.
        /// </summary>
        public static Point3d GetPointAtDistance(Polyline polyline, double distance)
        {
            double length = polyline.Length;
            if (distance < 0)
            {
                distance = 0;
            }
            if (distance > length)
            {
                distance = length;
            }
            double param = polyline.GetParameterAtDistance(distance);
            return polyline.GetPointAtParameter(param);
        }

        /// <summary>
        /// Returns the unit first derivative, the direction of travel, at the clamped distance.
        /// </summary>
        public static Vector3d GetNormalAtDistance(Polyline polyline, double distance)
        {
            double length = polyline.Length;
            if (distance < 0)
            {
                distance = 0;
            }
            if (distance > length)
            {
                // A distance past the end is placed 0.001 inside it.
                distance = length - 0.001;
            }
            double param = polyline.GetParameterAtDistance(distance);
            Vector3d derivative = polyline.GetFirstDerivative(param);
            return derivative.GetNormal();
        }

        /// <summary>
        /// Rotates the unit tangent 90° counterclockwise, (x, y) to (-y, x). For example, a tangent
        /// (1, 0) gives (0, 1), to the left of the direction of travel.
        /// </summary>
        public static Vector3d GetLeftNormalAtDistance(Polyline polyline, double distance)
        {
            Vector3d tangent = GetNormalAtDistance(polyline, distance);
            return new Vector3d(-tangent.Y, tangent.X, 0);
        }

        /// <summary>
        /// Yields 0, step, 2·step and so on while the value is within the length, then the length
        /// itself if a remainder is left. Length 10 with step 3 gives 0, 3, 6, 9, 10, and length 9
        /// gives 0, 3, 6, 9. step must be positive or the loop does not advance.
        /// </summary>
        public static IEnumerable<double> EnumerateDistances(Polyline polyline, double step)
        {
            double length = polyline.Length;
            double distance = 0;
            while (distance <= length)
            {
                yield return distance;
                distance += step;
            }
            if (length % step > 1e-06)
            {
                yield return length;
            }
        }

        public static Arc CreateFilletArc(Point2d previous, Point2d corner, Point2d next, double radius,
            out Point2d tangentStart, out Point2d tangentEnd)
            => CreateFilletArcWithHint(previous, corner, next, radius, filletHintPoint: null, out tangentStart, out tangentEnd);

        /// <summary>
        /// Both tangent points start at the corner and stay there whenever null is returned. With a
        /// hint, the hint chooses which side of each leg the arc lies on. Without one, the center
        /// lies on the corner's angle bisector.
        /// </summary>
        public static Arc CreateFilletArcWithHint(Point2d previous, Point2d corner, Point2d next, double radius,
            Point2d? filletHintPoint, out Point2d tangentStart, out Point2d tangentEnd)
        {
            tangentStart = corner;
            tangentEnd = corner;
            if (radius < 1e-06)
            {
                return null;
            }

            // These are unit vectors pointing from the corner back along each leg toward its far
            // vertex.
            Vector2d dirIn = (previous - corner).GetNormal();
            Vector2d dirOut = (next - corner).GetNormal();

            Point2d center;

            if (filletHintPoint.HasValue)
            {
                Vector2d filletDir = filletHintPoint.Value - corner;
                if (filletDir.Length < 1e-09)
                {
                    return null;
                }

                // Each leg's perpendicular is flipped to face the hint. The center lies where the
                // two lines offset by radius from the legs meet.
                Vector2d center1Dir = new Vector2d(-dirIn.Y, dirIn.X);
                Vector2d center2Dir = new Vector2d(-dirOut.Y, dirOut.X);
                if (center1Dir.DotProduct(filletDir) < 0)
                {
                    center1Dir = -center1Dir;
                }
                if (center2Dir.DotProduct(filletDir) < 0)
                {
                    center2Dir = -center2Dir;
                }

                Point2d center1 = corner + center1Dir * radius;
                Point2d center2 = corner + center2Dir * radius;
                // Parallel legs have no intersection, so no center exists.
                if (!IntersectLines(center1, dirIn, center2, dirOut, out center))
                {
                    return null;
                }

                // Projecting the center onto each leg gives each tangent point's distance from the
                // corner. That distance must be at least 0.05 and must not pass the leg's far
                // vertex.
                double distIn = (center - corner).DotProduct(dirIn);
                double distOut = (center - corner).DotProduct(dirOut);
                if (distIn < 0.05 || distOut < 0.05)
                {
                    return null;
                }
                if (distIn > (previous - corner).Length || distOut > (next - corner).Length)
                {
                    return null;
                }

                tangentStart = corner + dirIn * distIn;
                tangentEnd = corner + dirOut * distOut;
            }
            else
            {
                // The dot product is clamped to [-1, 1] so Acos never gets a rounding value
                // outside its domain. For a right-angle corner, halfAngle is 45°, so tangentLength
                // equals radius and centerDistance is about 1.414·radius.
                double halfAngle = Math.Acos(Math.Max(-1, Math.Min(1, dirIn.DotProduct(dirOut)))) / 2;
                // A near-zero half angle means the legs fold back onto each other. A near-zero sum
                // means they continue straight through the corner.
                if (halfAngle < 1e-06 || (dirIn + dirOut).Length < 1e-09)
                {
                    return null;
                }
                double tangentLength = radius / Math.Tan(halfAngle);

                // The tangent points must fit within both legs, or the arc would run past the
                // neighbouring vertices.
                if (tangentLength > (previous - corner).Length || tangentLength > (next - corner).Length)
                {
                    return null;
                }

                tangentStart = corner + dirIn * tangentLength;
                tangentEnd = corner + dirOut * tangentLength;

                // The sum of the two unit leg vectors points into the corner, so the center lands
                // inside it.
                Vector2d bisector = (dirIn + dirOut).GetNormal();
                double centerDistance = radius / Math.Sin(halfAngle);
                center = corner + bisector * centerDistance;
            }

            double startAngle = Math.Atan2(tangentStart.Y - center.Y, tangentStart.X - center.X);
            double endAngle = Math.Atan2(tangentEnd.Y - center.Y, tangentEnd.X - center.X);

            Vector2d toStart = tangentStart - center;
            Vector2d toEnd = tangentEnd - center;
            // An AutoCAD Arc sweeps counterclockwise from start to end angle. When toEnd is
            // clockwise from toStart (negative cross), the angles are swapped so the shorter arc
            // between the tangent points is drawn.
            double cross = toStart.X * toEnd.Y - toStart.Y * toEnd.X;

            return new Arc(
                new Point3d(center.X, center.Y, 0),
                radius,
                cross >= 0 ? startAngle : endAngle,
                cross >= 0 ? endAngle : startAngle
            );
        }

        /// <summary>
        /// Solves point1 + t·dir1 = point2 + s·dir2 for t by Cramer's rule. The denominator is the
        /// 2D cross product of the directions, so a near-zero value means the lines are parallel
        /// and the output stays point1.
        /// </summary>
        private static bool IntersectLines(Point2d point1, Vector2d dir1, Point2d point2, Vector2d dir2, out Point2d intersection)
        {
            intersection = point1;
            double denominator = dir1.X * dir2.Y - dir1.Y * dir2.X;
            if (Math.Abs(denominator) < 1e-12)
            {
                return false;
            }
            double t = ((point2.X - point1.X) * dir2.Y - (point2.Y - point1.Y) * dir2.X) / denominator;
            intersection = point1 + dir1 * t;
            return true;
        }

        /// <summary>
        /// Alternates dash and gap from start toward end, beginning with a dash and clipping the
        /// last piece at the end. Lines at Z 0 are appended to the caller's list. For example,
        /// length 10 with dash 3 and gap 1 gives dashes 0–3, 4–7 and 8–10. dashLength and gapLength
        /// must not both be zero or position never advances.
        /// </summary>
        public static void AddDashedSegments(Point2d start, Point2d end, double dashLength, double gapLength, List<Line> lines)
        {
            Vector2d delta = end - start;
            double length = delta.Length;
            if (length < 1e-06)
            {
                return;
            }

            Vector2d direction = delta.GetNormal();
            double position = 0;
            bool drawing = true;

            while (position < length - 1e-06)
            {
                double segment = drawing ? dashLength : gapLength;
                double segmentEnd = Math.Min(position + segment, length);

                // This skips dashes shorter than the tolerance, which can arise when the clipped
                // final dash barely starts before the end.
                if (drawing && (segmentEnd - position) > 1e-06)
                {
                    Point2d dashStart = start + direction * position;
                    Point2d dashEnd = start + direction * segmentEnd;
                    lines.Add(new Line(
                        new Point3d(dashStart.X, dashStart.Y, 0),
                        new Point3d(dashEnd.X, dashEnd.Y, 0)));
                }

                position = segmentEnd;
                drawing = !drawing;
            }
        }
    }
}
