/*
 * Builds offset curves beside a centerline curve over a distance range and appends them to a block
 * table record inside the caller's transaction, returning handle strings. Constant offsets first
 * cut the range out with TrimCurveRange and then call GetOffsetCurves on it. Tapered offsets
 * sample points along the centerline and join them into a new polyline. TrimCurveTipToPoint later
 * reshapes an existing curve, found by its handle, so that one tip lands on a given point. It may
 * replace that entity with a new one, so callers must keep the handle it returns.
 * GetDistanceAtStation turns an alignment station into a distance along the curve for these range
 * arguments.
 */
namespace JalraRel.C3D.Automation.Commands
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using JalraRel.C3D.Automation.Commands.Params;

    internal static class PolylineOffsetHelper
    {
        /// <summary>
        /// Length is the distance at the end parameter minus the distance at the start parameter.
        /// Any exception gives 0, which callers treat as a curve too short to work on.
        /// </summary>
        public static double CurveLength(Curve curve)
        {
            try
            {
                return curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Returns a new curve that the caller owns and must dispose. Distances are clamped into
        /// [0, length], and the end is kept at least 0.01 past the start. For example, on a
        /// 100-unit curve, start -5 and end 150 become 0 and 100, and the whole curve is cloned.
        /// Start 30 with end 20 becomes start 30 and end 30.01.
        /// </summary>
        public static Curve TrimCurveRange(Curve curve, double startDistance, double endDistance)
        {
            double length = PolylineOffsetHelper.CurveLength(curve);
            startDistance = System.Math.Max(0d, System.Math.Min(startDistance, length));
            endDistance = System.Math.Max(startDistance + 0.01, System.Math.Min(endDistance, length));
            if (startDistance <= 0.01 && endDistance >= length - 0.01)
            {
                return (Curve)curve.Clone();
            }
            bool startsAtBeginning = startDistance <= 0.01;
            bool endsAtEnd = endDistance >= length - 0.01;
            Point3dCollection splitPoints;
            // Only range boundaries more than 0.01 inside the curve become split points. The
            // branch with both boundaries inside yields three pieces.
            if (startsAtBeginning && !endsAtEnd)
            {
                Point3dCollection endOnly = new Point3dCollection();
                endOnly.Add(curve.GetPointAtDist(endDistance));
                splitPoints = endOnly;
            }
            else if (!startsAtBeginning && endsAtEnd)
            {
                Point3dCollection startOnly = new Point3dCollection();
                startOnly.Add(curve.GetPointAtDist(startDistance));
                splitPoints = startOnly;
            }
            else
            {
                Point3dCollection both = new Point3dCollection();
                both.Add(curve.GetPointAtDist(startDistance));
                both.Add(curve.GetPointAtDist(endDistance));
                splitPoints = both;
            }

            DBObjectCollection pieces = curve.GetSplitCurves(splitPoints);
            if (pieces == null || pieces.Count == 0)
            {
                throw new System.InvalidOperationException("Could not split centerline for offset range.");
            }

            // The piece kept is the one whose parameter midpoint projects closest to the middle of
            // the range. For example, on a 100-unit curve with range 30–60, the pieces 0–30, 30–60
            // and 60–100 have midpoints near 15, 45 and 80. Their deviations from 45 are 30, 0 and
            // 35, so the middle piece wins.
            double middleDistance = (startDistance + endDistance) * 0.5;
            Curve bestPiece = null;
            double bestDeviation = double.MaxValue;
            System.Collections.Generic.List<Curve> pieceCurves = new System.Collections.Generic.List<Curve>();
            // Non-curve results are disposed straight away. Curve pieces are collected so every
            // one of them can be disposed once the choice is made.
            foreach (DBObject piece in pieces)
            {
                Curve pieceCurve = piece as Curve;
                if (pieceCurve != null)
                {
                    pieceCurves.Add(pieceCurve);
                }
                else
                {
                    piece.Dispose();
                }
            }

            foreach (Curve candidate in pieceCurves)
            {
                // A piece whose evaluation throws is skipped rather than ending the selection.
                try
                {
                    Point3d midPoint = candidate.GetPointAtParameter((candidate.StartParam + candidate.EndParam) * 0.5);
                    Point3d closestPoint = curve.GetClosestPointTo(midPoint, false);
                    double deviation = System.Math.Abs(curve.GetDistAtPoint(closestPoint) - middleDistance);
                    if (deviation < bestDeviation)
                    {
                        bestDeviation = deviation;
                        bestPiece = candidate;
                    }
                }
                catch
                {
                }
            }

            if (bestPiece == null)
            {
                foreach (Curve pieceCurve in pieceCurves)
                {
                    pieceCurve.Dispose();
                }

                throw new System.InvalidOperationException("Could not select subcurve for offset range.");
            }

            // The chosen piece is cloned first because the loop below disposes every piece,
            // including the chosen one.
            Curve result = (Curve)bestPiece.Clone();
            foreach (Curve pieceCurve in pieceCurves)
            {
                pieceCurve.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Gets the XY point at the station with zero offset, projects it onto the curve without
        /// extending it, and returns the distance along the curve to that projection. The point is
        /// built at Z = 0.
        /// </summary>
        public static double GetDistanceAtStation(Curve curve, Autodesk.Civil.DatabaseServices.Alignment alignment, double station)
        {
            double x = 0d;
            double y = 0d;
            alignment.PointLocation(station, 0d, ref x, ref y);
            Point3d stationPoint = new Point3d(x, y, 0d);
            Point3d closestPoint = curve.GetClosestPointTo(stationPoint, false);
            return curve.GetDistAtPoint(closestPoint);
        }

        /// <summary>
        /// The left side passes the negated offset to GetOffsetCurves and the right side passes it
        /// unchanged. A side whose offset is 0.001 or less is skipped, and its handle comes back
        /// null. The trimmed range is disposed by the using block once both offsets have been
        /// appended.
        /// </summary>
        public static (string LeftHandle, string RightHandle) CreateOffsetPair(Transaction transaction, BlockTableRecord space, Curve centerline, double startDistance, double endDistance, double leftOffset, double rightOffset, string layerName, string secondaryLayer)
        {
            using (Curve range = PolylineOffsetHelper.TrimCurveRange(centerline, startDistance, endDistance))
            {
                string leftHandle = null;
                string rightHandle = null;
                if (leftOffset > 0.001)
                {
                    leftHandle = PolylineOffsetHelper.OffsetAndAppend(transaction, space, range, -leftOffset, layerName);
                }

                if (rightOffset > 0.001)
                {
                    rightHandle = PolylineOffsetHelper.OffsetAndAppend(transaction, space, range, rightOffset, layerName);
                }

                return (leftHandle, rightHandle);
            }
        }

        /// <summary>
        /// The signed offset goes to GetOffsetCurves unchanged. When its magnitude is below 0.001,
        /// null is returned before any trimming happens.
        /// </summary>
        public static string CreateOffsetCurve(Transaction transaction, BlockTableRecord space, Curve centerline, double startDistance, double endDistance, double offset, string layerName)
        {
            if (System.Math.Abs(offset) < 0.001)
            {
                return null;
            }

            using (Curve range = PolylineOffsetHelper.TrimCurveRange(centerline, startDistance, endDistance))
            {
                return PolylineOffsetHelper.OffsetAndAppend(transaction, space, range, offset, layerName);
            }
        }

        /// <summary>
        /// Only the first Curve in the offset result is appended, given the layer and returned as a
        /// handle. Non-curve entities met before it are disposed. Null is returned when no curve is
        /// produced.
        /// </summary>
        private static string OffsetAndAppend(Transaction transaction, BlockTableRecord space, Curve source, double offset, string layerName)
        {
            DBObjectCollection offsetCurves = source.GetOffsetCurves(offset);
            foreach (Entity entity in offsetCurves)
            {
                Curve offsetCurve = entity as Curve;
                if (offsetCurve == null)
                {
                    entity.Dispose();
                    continue;
                }

                ObjectId id = space.AppendEntity(offsetCurve);
                transaction.AddNewlyCreatedDBObject(offsetCurve, true);
                PolylineOffsetHelper.ApplyLayer(offsetCurve, layerName);
                return ParamsHelper.HandleStr(id);
            }

            return null;
        }

        /// <summary>
        /// Any early failure returns the input handle unchanged: a blank handle, one that cannot be
        /// parsed, an invalid id, a non-curve or erased object, a curve shorter than 0.05, or a
        /// projection that throws. The near tip is the endpoint closer to referencePoint. The curve
        /// is then either left alone, has its near tip moved onto trimPoint, or is split and
        /// replaced.
        /// </summary>
        public static string TrimCurveTipToPoint(Transaction transaction, Database database, string handle, Point3d trimPoint, Point3d referencePoint)
        {
            if (string.IsNullOrWhiteSpace(handle))
            {
                return handle;
            }

            ObjectId id;
            try
            {
                // The handle string is parsed as a base-16 number.
                id = database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
            }
            catch
            {
                return handle;
            }

            if (!id.IsValid)
            {
                return handle;
            }

            Curve curve = transaction.GetObject(id, OpenMode.ForWrite) as Curve;
            if (curve == null || curve.IsErased)
            {
                return handle;
            }

            Point3d startPoint = curve.StartPoint;
            Point3d endPoint = curve.EndPoint;
            // When both ends are equally far from referencePoint, the start counts as the near
            // tip.
            bool startIsNear = startPoint.DistanceTo(referencePoint) <= endPoint.DistanceTo(referencePoint);
            Point3d nearEnd = startIsNear ? startPoint : endPoint;
            Point3d farEnd = startIsNear ? endPoint : startPoint;
            double length = PolylineOffsetHelper.CurveLength(curve);
            if (length < 0.05)
            {
                return handle;
            }

            Point3d closestPoint;
            try
            {
                closestPoint = curve.GetClosestPointTo(trimPoint, false);
            }
            catch
            {
                return handle;
            }

            double distanceAtPoint;
            try
            {
                distanceAtPoint = curve.GetDistAtPoint(closestPoint);
            }
            catch
            {
                return handle;
            }

            // Both distances are measured along the curve from its near tip. For example, with
            // length 10, the start as near tip and the projection at distance 3, distanceFromNear
            // is 3 and distanceToFar is 7.
            double distanceToFar = startIsNear ? (length - distanceAtPoint) : distanceAtPoint;
            double distanceFromNear = startIsNear ? distanceAtPoint : (length - distanceAtPoint);
            // A projection within 0.2 of the near tip only moves that tip onto trimPoint, which
            // may lengthen the curve slightly.
            if (closestPoint.DistanceTo(nearEnd) <= 0.2)
            {
                if (startIsNear)
                {
                    PolylineOffsetHelper.MoveStartPoint(curve, trimPoint);
                }
                else
                {
                    PolylineOffsetHelper.MoveEndPoint(curve, trimPoint);
                }

                return handle;
            }

            // A projection within 0.2 of the far tip leaves the curve untouched.
            if (closestPoint.DistanceTo(farEnd) <= 0.2)
            {
                return handle;
            }

            // On curves longer than 2, a trim point within 1 of the far tip, or more than 85% of
            // the way from the near tip, leaves the curve unchanged. For example, with length 10
            // and distanceFromNear 9, 9 > 8.5, so the curve is kept as it is.
            if (length > 2d)
            {
                if (distanceToFar < 1d || distanceFromNear > length * 0.85)
                {
                    return handle;
                }
            }

            try
            {
                // A line or a polyline with at most two vertices has no inner bends to cut away,
                // so its near endpoint is moved straight onto trimPoint.
                if (curve is Line || (curve is Polyline polyline && polyline.NumberOfVertices <= 2))
                {
                    if (startIsNear)
                    {
                        PolylineOffsetHelper.MoveStartPoint(curve, trimPoint);
                    }
                    else
                    {
                        PolylineOffsetHelper.MoveEndPoint(curve, trimPoint);
                    }

                    return handle;
                }

                Curve splitSource = curve;
                Point3dCollection splitPoints = new Point3dCollection();
                splitPoints.Add(closestPoint);
                DBObjectCollection pieces = splitSource.GetSplitCurves(splitPoints);
                // When splitting gives fewer than two pieces, the code falls back to moving the
                // near tip.
                if (pieces == null || pieces.Count < 2)
                {
                    if (startIsNear)
                    {
                        PolylineOffsetHelper.MoveStartPoint(curve, trimPoint);
                    }
                    else
                    {
                        PolylineOffsetHelper.MoveEndPoint(curve, trimPoint);
                    }

                    return handle;
                }

                Curve keptPiece = null;
                System.Collections.Generic.List<Curve> pieceCurves = new System.Collections.Generic.List<Curve>();
                foreach (DBObject piece in pieces)
                {
                    Curve pieceCurve = piece as Curve;
                    if (pieceCurve != null)
                    {
                        pieceCurves.Add(pieceCurve);
                    }
                    else
                    {
                        piece.Dispose();
                    }
                }

                // The kept piece is the first one with an end within 0.15 of the far tip. Failing
                // that, the longest piece is kept.
                foreach (Curve candidate in pieceCurves)
                {
                    if (candidate.StartPoint.DistanceTo(farEnd) <= 0.15 || candidate.EndPoint.DistanceTo(farEnd) <= 0.15)
                    {
                        keptPiece = candidate;
                        break;
                    }
                }

                if (keptPiece == null)
                {
                    double longestLength = -1d;
                    foreach (Curve candidate in pieceCurves)
                    {
                        double pieceLength = PolylineOffsetHelper.CurveLength(candidate);
                        if (pieceLength > longestLength)
                        {
                            longestLength = pieceLength;
                            keptPiece = candidate;
                        }
                    }
                }

                // A kept piece shorter than 1 is dropped. All pieces are disposed and the near tip
                // of the original is moved instead.
                if (keptPiece == null || PolylineOffsetHelper.CurveLength(keptPiece) < 1d)
                {
                    foreach (Curve pieceCurve in pieceCurves)
                    {
                        pieceCurve.Dispose();
                    }

                    if (startIsNear)
                    {
                        PolylineOffsetHelper.MoveStartPoint(curve, trimPoint);
                    }
                    else
                    {
                        PolylineOffsetHelper.MoveEndPoint(curve, trimPoint);
                    }

                    return handle;
                }

                // The kept piece's end nearer to referencePoint is moved from the split point onto
                // trimPoint itself.
                if (keptPiece.StartPoint.DistanceTo(referencePoint) <= keptPiece.EndPoint.DistanceTo(referencePoint))
                {
                    PolylineOffsetHelper.MoveStartPoint(keptPiece, trimPoint);
                }
                else
                {
                    PolylineOffsetHelper.MoveEndPoint(keptPiece, trimPoint);
                }

                // The replacement is appended to model space and takes the original's layer. The
                // original is then erased, and the returned handle is the new entity's.
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                string layer = curve.Layer;
                Curve replacement = (Curve)keptPiece.Clone();
                PolylineOffsetHelper.ApplyLayer(replacement, layer);
                ObjectId replacementId = modelSpace.AppendEntity(replacement);
                transaction.AddNewlyCreatedDBObject(replacement, true);
                curve.Erase();
                foreach (Curve pieceCurve in pieceCurves)
                {
                    pieceCurve.Dispose();
                }

                return ParamsHelper.HandleStr(replacementId);
            }
            catch
            {
                return handle;
            }
        }

        /// <summary>
        /// A Line gets a new StartPoint. A polyline with two or more vertices has vertex 0 set from
        /// the point's X and Y only. Other curve types are left unchanged.
        /// </summary>
        private static void MoveStartPoint(Curve curve, Point3d point)
        {
            if (curve is Line line)
            {
                line.StartPoint = point;
                return;
            }

            if (curve is Polyline polyline && polyline.NumberOfVertices >= 2)
            {
                polyline.SetPointAt(0, new Point2d(point.X, point.Y));
            }
        }

        /// <summary>
        /// Mirrors MoveStartPoint, acting on the last vertex or on the line's EndPoint.
        /// </summary>
        private static void MoveEndPoint(Curve curve, Point3d point)
        {
            if (curve is Line line)
            {
                line.EndPoint = point;
                return;
            }

            if (curve is Polyline polyline && polyline.NumberOfVertices >= 2)
            {
                polyline.SetPointAt(polyline.NumberOfVertices - 1, new Point2d(point.X, point.Y));
            }
        }

        /// <summary>
        /// Ranges shorter than 0.5 return two nulls. Spans over 40 are sampled every 2 units;
        /// shorter spans use span/20, but never less than 0.5. For example, a span of 30 uses step
        /// 1.5 and gives 21 samples, and a span of 100 gives 51. Offsets are interpolated linearly
        /// between the start and end values.
        /// </summary>
        public static (string LeftHandle, string RightHandle) CreateTaperedOffsets(Transaction transaction, BlockTableRecord space, Curve centerline, double startDistance, double endDistance, double leftStartOffset, double leftEndOffset, double rightStartOffset, double rightEndOffset, string layerName, string secondaryLayer)
        {
            if (endDistance - startDistance < 0.5)
            {
                return (null, null);
            }

            double span = endDistance - startDistance;
            double step = span > 40d ? 2d : System.Math.Max(0.5, span / 20d);
            System.Collections.Generic.List<Point3d> leftPoints = new System.Collections.Generic.List<Point3d>();
            System.Collections.Generic.List<Point3d> rightPoints = new System.Collections.Generic.List<Point3d>();
            double distance = startDistance;
            // The loop allows one step of overshoot, less 0.001 slack for floating-point drift, and
            // the Min clamps that overshoot to the range end so the last sample lands there.
            while (distance < endDistance + step - 0.001)
            {
                double sampleDistance = System.Math.Min(distance, endDistance);
                double ratio = (sampleDistance - startDistance) / span;
                double leftOffset = leftStartOffset + (ratio * (leftEndOffset - leftStartOffset));
                double rightOffset = rightStartOffset + (ratio * (rightEndOffset - rightStartOffset));
                Point3d point = centerline.GetPointAtDist(sampleDistance);
                // The tangent is the normalised first derivative at the sampled point. Turning it
                // counter-clockwise gives the left normal, and subtracting that normal gives the
                // right side.
                Vector3d tangent = centerline.GetFirstDerivative(point).GetNormal();
                Vector3d normal = new Vector3d(-tangent.Y, tangent.X, 0d);
                // A sample whose interpolated offset is 0.001 or less adds no point on that side.
                // A side that tapers to zero therefore stops short, and a side with fewer than two
                // points gets no polyline.
                if (leftOffset > 0.001)
                {
                    leftPoints.Add(point + (normal * leftOffset));
                }

                if (rightOffset > 0.001)
                {
                    rightPoints.Add(point - (normal * rightOffset));
                }

                distance += step;
            }

            string leftHandle = leftPoints.Count >= 2 ? PolylineOffsetHelper.AppendPolyline(transaction, space, leftPoints, layerName) : null;
            string rightHandle = rightPoints.Count >= 2 ? PolylineOffsetHelper.AppendPolyline(transaction, space, rightPoints, layerName) : null;
            return (leftHandle, rightHandle);
        }

        /// <summary>
        /// Vertices take only the X and Y of each point, with zero bulge and zero width, so the
        /// polyline is made of straight segments.
        /// </summary>
        private static string AppendPolyline(Transaction transaction, BlockTableRecord space, System.Collections.Generic.List<Point3d> points, string layerName)
        {
            Polyline polyline = new Polyline();
            for (int index = 0; index < points.Count; index++)
            {
                polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0d, 0d, 0d);
            }

            ObjectId id = space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            PolylineOffsetHelper.ApplyLayer(polyline, layerName);
            return ParamsHelper.HandleStr(id);
        }

        /// <summary>
        /// A blank layer name leaves the entity's layer and colour as they are. Otherwise the layer
        /// is set and the colour becomes ByLayer (index 256).
        /// </summary>
        private static void ApplyLayer(Entity entity, string layerName)
        {
            if (!string.IsNullOrWhiteSpace(layerName))
            {
                entity.Layer = layerName;
                entity.ColorIndex = 256;
            }
        }
    }
}
