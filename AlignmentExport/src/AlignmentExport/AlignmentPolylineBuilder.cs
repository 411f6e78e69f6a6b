using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Builds a clean AutoCAD polyline from a Civil 3D alignment by walking the
    /// alignment's own subentities (Lines, Arcs, Spirals) instead of sampling at
    /// arbitrary intervals.
    /// </summary>
    /// <remarks>
    /// Returns plain-geometry <see cref="Polyline"/> objects; the caller decides
    /// which space, if any, receives them.
    /// </remarks>
    internal static class AlignmentPolylineBuilder
    {
        /// <summary>
        /// Build an unbound polyline that follows the alignment's actual geometry
        /// between two stations, using bulges on each segment for any arcs and
        /// sampled vertices for spirals. The returned polyline is not yet attached
        /// to any database.
        /// </summary>
        public static Polyline CreateCenterlinePolyline(
            Alignment alignment,
            double fromStationFeet,
            double toStationFeet,
            double sampleInterval = 0.5)
        {
            // Stations may arrive in either order; after this swap fromStation is never greater
            // than toStation.
            double fromStation = Math.Min(fromStationFeet, toStationFeet);
            double toStation = Math.Max(fromStationFeet, toStationFeet);

            // 1. Collect every alignment subentity into a flat list of raw segments.
            var rawSegments = CollectAlignmentSegments(alignment);

            // 2. Walking the alignment in order follows its actual geometry — lines
            //    stay straight, arcs keep their curvature.
            var merged = MergeSegmentsPreservingShape(rawSegments, sampleInterval);

            // 3. Crop to [fromStation, toStation].
            var segments = CropAndSample(alignment, merged, fromStation, toStation);

            // 4. Convert to a bulge-based polyline.
            return BuildPolylineFromSegments(alignment, segments);
        }

        /// <summary>
        /// Convenience overload that adds the centerline polyline to the supplied
        /// block table record (caller controls whether that is ModelSpace or paper
        /// space) and assigns the requested layer.
        /// </summary>
        public static ObjectId AppendCenterlinePolyline(
            Transaction tx,
            BlockTableRecord hostSpace,
            Alignment alignment,
            double fromStationFeet,
            double toStationFeet,
            string layerName)
        {
            // The using block disposes the managed wrapper only after AppendEntity and
            // AddNewlyCreatedDBObject have handed the object to the database and transaction.
            using (var polyline = CreateCenterlinePolyline(alignment, fromStationFeet, toStationFeet))
            {
                var id = hostSpace.AppendEntity(polyline);
                tx.AddNewlyCreatedDBObject(polyline, true);
                // A null, empty or whitespace layer name leaves the polyline on whatever layer it
                // was given at creation.
                if (!string.IsNullOrWhiteSpace(layerName))
                {
                    polyline.Layer = layerName;
                }
                return id;
            }
        }

        #region Segment Collection

        /// <summary>
        /// Collect alignment geometry as a flat list of segments. We expand each
        /// top-level alignment entity into its actual subentities (Lines, Arcs,
        /// Spirals) so callers can build proper polylines and so that arc
        /// tangency breaks are exact.
        /// </summary>
        private static List<CenterlineSegment> CollectAlignmentSegments(Alignment al)
        {
            var list = new List<CenterlineSegment>();

            // A failure on one entity is swallowed so the rest of the alignment still exports;
            // that entity's geometry simply leaves a gap.
            foreach (AlignmentEntity ent in al.Entities)
            {
                try
                {
                    // First try expanding sub-entities (Lines, Arcs, Spirals). This is
                    // the cleanest representation since Civil 3D already broke the
                    // alignment exactly at every PI / tangent.
                    int subCount = 0;
                    // Reading SubEntityCount can throw for some entity kinds, so a throw is
                    // treated as zero and the parent fallback is used.
                    try { subCount = ent.SubEntityCount; }
                    catch { subCount = 0; }

                    if (subCount > 0)
                    {
                        bool anyExpanded = false;
                        for (int i = 0; i < subCount; i++)
                        {
                            try
                            {
                                var sub = ent[i];
                                if (ConvertSubEntity(sub, list))
                                    anyExpanded = true;
                            }
                            catch { /* skip bad sub-entity */ }
                        }

                        // The parent is skipped only if at least one child converted; if every
                        // child failed or was unsupported, the parent geometry is used instead.
                        if (anyExpanded)
                            continue; // top-level entity expanded into its sub-entities; skip the parent
                    }

                    // No usable sub-entities → fall back to the coarse parent geometry.
                    AddAlignmentEntityFallback(ent, list);
                }
                catch
                {
                    // Per-entity failures must not blow up the whole export.
                }
            }

            // Entities need not be enumerated in station order, and the merge, crop and polyline
            // steps all assume ascending StartStation.
            list.Sort((a, b) => a.StartStation.CompareTo(b.StartStation));
            return list;
        }

        /// <summary>
        /// Expand an <see cref="AlignmentSubEntity"/> into a segment. Returns
        /// <c>false</c> for unsupported types.
        /// </summary>
        private static bool ConvertSubEntity(AlignmentSubEntity sub, List<CenterlineSegment> list)
        {
            var subType = sub.SubEntityType;

            switch (subType)
            {
                case AlignmentSubEntityType.Line:
                    {
                        var s = (AlignmentSubEntityLine)sub;
                        list.Add(new CenterlineSegment
                        {
                            IsArc = false,
                            IsSpiral = false,
                            StartStation = s.StartStation,
                            EndStation = s.EndStation,
                            StartPoint = ToPoint3d(s.StartPoint),
                            EndPoint = ToPoint3d(s.EndPoint)
                        });
                        return true;
                    }

                case AlignmentSubEntityType.Arc:
                    {
                        var s = (AlignmentSubEntityArc)sub;
                        list.Add(new CenterlineSegment
                        {
                            IsArc = true,
                            IsSpiral = false,
                            StartStation = s.StartStation,
                            EndStation = s.EndStation,
                            StartPoint = ToPoint3d(s.StartPoint),
                            EndPoint = ToPoint3d(s.EndPoint),
                            Radius = s.Radius,
                            Clockwise = s.Clockwise,
                            CenterPoint = ToPoint3d(s.CenterPoint)
                        });
                        return true;
                    }

                case AlignmentSubEntityType.Spiral:
                    {
                        var s = (AlignmentSubEntitySpiral)sub;
                        list.Add(new CenterlineSegment
                        {
                            IsArc = false,
                            IsSpiral = true,
                            StartStation = s.StartStation,
                            EndStation = s.EndStation,
                            StartPoint = ToPoint3d(s.StartPoint),
                            EndPoint = ToPoint3d(s.EndPoint)
                        });
                        return true;
                    }

                default:
                    // Returning false here lets the caller fall back to the parent entity when no
                    // child is recognised.
                    return false; // Unsupported sub-type — caller will use the parent
            }
        }

        /// <summary>
        /// Fallback for alignment entities that don't expose sub-entities. Treats
        /// a top-level line as a single segment and a top-level arc as a single
        /// segment too (its bulge will be computed later from radius + direction).
        /// </summary>
        private static void AddAlignmentEntityFallback(AlignmentEntity ent, List<CenterlineSegment> list)
        {
            // An entity that is not a line, arc or spiral adds nothing, which leaves a gap between
            // neighbouring segments.
            var line = ent as AlignmentLine;
            if (line != null)
            {
                list.Add(new CenterlineSegment
                {
                    IsArc = false,
                    StartStation = line.StartStation,
                    EndStation = line.EndStation,
                    StartPoint = ToPoint3d(line.StartPoint),
                    EndPoint = ToPoint3d(line.EndPoint)
                });
                return;
            }

            var arc = ent as AlignmentArc;
            if (arc != null)
            {
                list.Add(new CenterlineSegment
                {
                    IsArc = true,
                    StartStation = arc.StartStation,
                    EndStation = arc.EndStation,
                    StartPoint = ToPoint3d(arc.StartPoint),
                    EndPoint = ToPoint3d(arc.EndPoint),
                    Radius = arc.Radius,
                    Clockwise = arc.Clockwise,
                    CenterPoint = ToPoint3d(arc.CenterPoint)
                });
                return;
            }

            var spiral = ent as AlignmentSpiral;
            if (spiral != null)
            {
                list.Add(new CenterlineSegment
                {
                    IsSpiral = true,
                    StartStation = spiral.StartStation,
                    EndStation = spiral.EndStation,
                    StartPoint = ToPoint3d(spiral.StartPoint),
                    EndPoint = ToPoint3d(spiral.EndPoint)
                });
            }
        }

        private static Point3d ToPoint3d(Point2d p) => new Point3d(p.X, p.Y, 0);
        private static Point3d ToPoint3d(Point3d p) => new Point3d(p.X, p.Y, 0);

        #endregion

        #region Merging Helpers

        /// <summary>
        /// Walks the alignment in station order so the polyline follows the actual
        /// geometry (lines stay straight, arcs keep their bulge). Only genuinely
        /// collinear runs of lines are collapsed; arcs are never merged, split or
        /// re-sampled.
        /// </summary>
        private static List<CenterlineSegment> MergeSegmentsPreservingShape(List<CenterlineSegment> segments, double sampleInterval)
        {
            // With zero or one segment the input list itself is returned, not a copy.
            if (segments.Count <= 1) return segments;

            // Segments are cloned so extending current's end point and station never alters the
            // collected list.
            var result = new List<CenterlineSegment> { CloneSegment(segments[0]) };

            for (int i = 1; i < segments.Count; i++)
            {
                var current = result[result.Count - 1];
                var next = segments[i];

                bool bothLines = !current.IsArc && !current.IsSpiral &&
                                 !next.IsArc && !next.IsSpiral;

                // sampleInterval is passed as the angle tolerance in degrees, so the default 0.5
                // allows a 0.5° bend between merged lines.
                if (bothLines && CanMergeLineSegments(current, next, sampleInterval))
                {
                    current.EndPoint = next.EndPoint;
                    current.EndStation = next.EndStation;
                }
                else
                {
                    result.Add(CloneSegment(next));
                }
            }

            return result;
        }

        /// <summary>
        /// Line segments can merge when their directions are roughly equal and the
        /// merged outer angle stays below <paramref name="tolerance"/> deg.
        /// </summary>
        private static bool CanMergeLineSegments(CenterlineSegment a, CenterlineSegment b, double tolerance)
        {
            var va = a.EndPoint - a.StartPoint;
            var vb = b.EndPoint - b.StartPoint;

            // A near-zero-length line has no direction, so it is always merged into its neighbour.
            if (va.Length < 1e-6 || vb.Length < 1e-6) return true;

            va = va.GetNormal();
            vb = vb.GetNormal();

            double angleBetween = Math.Acos(Math.Max(-1, Math.Min(1, va.DotProduct(vb)))) * 180 / Math.PI;
            // This folds the angle into 0–90°, so opposite directions count as parallel; for
            // example 179.8° becomes 0.2°.
            if (angleBetween > 90) angleBetween = 180 - angleBetween;

            // The 0.5 gap limit is in drawing units and is unrelated to the angle tolerance.
            bool geometricallyClose = a.EndPoint.DistanceTo(b.StartPoint) < 0.5;
            return angleBetween <= tolerance && geometricallyClose;
        }

        #endregion

        #region Cropping

        /// <summary>
        /// Crop segments to the [fromStation, toStation] window. Every segment keeps
        /// its original geometry — only the boundary points are recomputed by
        /// walking the alignment's PointLocation at those stations.
        /// </summary>
        private static List<CenterlineSegment> CropAndSample(
            Alignment alignment,
            List<CenterlineSegment> segments,
            double fromStation,
            double toStation)
        {
            var result = new List<CenterlineSegment>();

            foreach (var segment in segments)
            {
                // The 1e-3 margin drops segments that only touch the window at a boundary station.
                if (segment.EndStation <= fromStation + 1e-3 || segment.StartStation >= toStation - 1e-3)
                    continue;

                double clampedStart = Math.Max(fromStation, segment.StartStation);
                double clampedEnd = Math.Min(toStation, segment.EndStation);

                // Slivers shorter than 0.01 station units are dropped, so nothing zero-length
                // reaches the polyline.
                if (clampedEnd - clampedStart < 0.01) continue;

                double startX = 0.0, startY = 0.0, endX = 0.0, endY = 0.0;
                // End points are recomputed on the alignment at offset 0, so segments cut by the
                // window start and end exactly on the centerline.
                alignment.PointLocation(clampedStart, 0, ref startX, ref startY);
                alignment.PointLocation(clampedEnd, 0, ref endX, ref endY);
                var winStart = new Point3d(startX, startY, 0);
                var winEnd = new Point3d(endX, endY, 0);

                var cropped = CloneSegment(segment);
                cropped.StartStation = clampedStart;
                cropped.EndStation = clampedEnd;
                cropped.StartPoint = winStart;
                cropped.EndPoint = winEnd;

                if (cropped.IsArc && cropped.Radius > 0.1)
                {
                    // Keep the original arc definition when a piece bigger than
                    // ~0.01 ft is cut off either end.
                    if (Math.Abs(clampedStart - segment.StartStation) > 0.01 ||
                        Math.Abs(clampedEnd - segment.EndStation) > 0.01)
                    {
                        // The cloned fields already match the segment, so these assignments leave
                        // the centre, direction and radius unchanged.
                        cropped.CenterPoint = segment.CenterPoint;
                        cropped.Clockwise = segment.Clockwise;
                        cropped.Radius = segment.Radius;
                    }
                }

                result.Add(cropped);
            }

            return result;
        }

        #endregion

        #region Polyline Construction

        /// <summary>
        /// Convert a sequence of cropped, simplified segments into a single
        /// AutoCAD polyline using bulges for arcs and sampled vertices for spirals.
        /// </summary>
        private static Polyline BuildPolylineFromSegments(Alignment alignment, List<CenterlineSegment> segments)
        {
            if (segments.Count == 0)
            {
                throw new InvalidOperationException("No alignment geometry in requested station range.");
            }

            var polyline = new Polyline();
            int vertexIndex = 0;

            // The first vertex is the first segment's start; every later segment adds only its end
            // point, so consecutive segments must share end points.
            polyline.AddVertexAt(vertexIndex++, new Point2d(segments[0].StartPoint.X, segments[0].StartPoint.Y), 0, 0, 0);

            foreach (var segment in segments)
            {
                if (segment.IsSpiral)
                {
                    // Add a vertex every station along the spiral so the polyline
                    // follows the curve.
                    for (double station = segment.StartStation + 1; station < segment.EndStation - 1e-6; station += 1.0)
                    {
                        double px = 0, py = 0;
                        alignment.PointLocation(station, 0, ref px, ref py);
                        var stationPoint = new Point2d(px, py);
                        // Points within 0.01 of the previous vertex are skipped so the polyline
                        // has no duplicate vertices.
                        if (polyline.GetPoint2dAt(vertexIndex - 1).GetDistanceTo(stationPoint) > 0.01)
                        {
                            polyline.AddVertexAt(vertexIndex++, stationPoint, 0, 0, 0);
                        }
                    }

                    var spiralEnd = new Point2d(segment.EndPoint.X, segment.EndPoint.Y);
                    if (polyline.GetPoint2dAt(vertexIndex - 1).GetDistanceTo(spiralEnd) > 0.01)
                    {
                        polyline.AddVertexAt(vertexIndex++, spiralEnd, 0, 0, 0);
                    }
                }
                else
                {
                    double bulge = 0.0;
                    // An arc with radius 0.1 or less is drawn as a straight chord.
                    if (segment.IsArc && segment.Radius > 0.1)
                    {
                        bulge = CalculateArcBulge(
                            segment.StartPoint,
                            segment.EndPoint,
                            segment.CenterPoint,
                            segment.Clockwise);
                    }

                    // Set bulge on the previous vertex so it bulges toward this point.
                    if (vertexIndex > 0 && Math.Abs(bulge) > 1e-9)
                    {
                        // A bulge belongs to the vertex where its segment starts, so it goes on
                        // the last vertex added, before the end vertex is appended.
                        polyline.SetBulgeAt(vertexIndex - 1, bulge);
                    }

                    var end = new Point2d(segment.EndPoint.X, segment.EndPoint.Y);
                    // If the end is within 0.01 of the previous vertex it is not added, but any
                    // bulge already set on that vertex stays.
                    if (vertexIndex == 0 || polyline.GetPoint2dAt(vertexIndex - 1).GetDistanceTo(end) > 0.01)
                    {
                        polyline.AddVertexAt(vertexIndex++, end, 0, 0, 0);
                    }
                }
            }

            if (polyline.NumberOfVertices < 2)
            {
                throw new InvalidOperationException("Could not build centerline polyline — fewer than 2 vertices.");
            }

            return polyline;
        }

        /// <summary>
        /// AutoCAD arc bulge: <c>tan(theta/4)</c> where theta is the signed central
        /// angle in radians (positive = counter-clockwise, negative = clockwise).
        /// We compute that from arc end-points + center + clockwise flag.
        /// </summary>
        private static double CalculateArcBulge(Point3d start, Point3d end, Point3d center, bool clockwise)
        {
            double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
            double deltaAngle = endAngle - startAngle;

            if (clockwise)
            {
                // Forces a clockwise sweep to be negative; for example start 90° and end 0° gives
                // −90°, so the bulge is tan(−22.5°) ≈ −0.414.
                if (deltaAngle > 0) deltaAngle -= 2 * Math.PI;
            }
            else
            {
                // Forces a counter-clockwise sweep into 0..2π, so a sweep that crosses the ±180°
                // cut of Atan2 still comes out positive.
                if (deltaAngle < 0) deltaAngle += 2 * Math.PI;
            }

            return Math.Tan(deltaAngle / 4.0);
        }

        /// <summary>
        /// This is a shallow field copy; Point3d is a struct, so the copy shares no state with the
        /// source.
        /// </summary>
        private static CenterlineSegment CloneSegment(CenterlineSegment s) => new CenterlineSegment
        {
            IsArc = s.IsArc,
            IsSpiral = s.IsSpiral,
            StartStation = s.StartStation,
            EndStation = s.EndStation,
            StartPoint = s.StartPoint,
            EndPoint = s.EndPoint,
            Radius = s.Radius,
            Clockwise = s.Clockwise,
            CenterPoint = s.CenterPoint
        };

        #endregion

        #region Public Type Shape

        /// <summary>
        /// Internal segment carries enough data to (a) walk the alignment to build
        /// a clean chain of lines + arcs and (b) compute the AutoCAD bulge value.
        /// </summary>
        private sealed class CenterlineSegment
        {
            /// <summary>
            /// A segment that is neither an arc nor a spiral is a straight line.
            /// </summary>
            public bool IsArc;
            public bool IsSpiral;
            public double StartStation;
            public double EndStation;
            public Point3d StartPoint;
            public Point3d EndPoint;
            /// <summary>
            /// Radius, Clockwise and CenterPoint are only meaningful when IsArc is true.
            /// </summary>
            public double Radius;
            public bool Clockwise;
            public Point3d CenterPoint;
        }

        #endregion
    }
}
