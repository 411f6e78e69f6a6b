/*
 * Handlers for laying out intersections on Civil 3D alignments: each public method takes a JObject
 * of arguments, finds alignments in the active drawing by name, and returns an anonymous result
 * object holding stations, coordinates and entity handles. DrawIntersectionTurn only measures
 * where two alignment centerlines cross, the crossing angle and a tangent setback. The drawing
 * methods add polylines, lines and arcs to model space at station and signed-offset positions,
 * with left offsets negated. DrawApproachLeg returns edge handles, and DrawCurbReturn takes two
 * such handles and fits an arc between the edges by offsetting their end tangents. Each method
 * that reads or writes the drawing opens its own transaction and commits it before returning,
 * while AnalyzeLaneBalance works on the JSON alone.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;

namespace CadTools
{
    /// <summary>
    /// Holds only constants and no fields, so instances carry no state and the public methods can
    /// be called in any order; results pass between calls only through the handles and stations
    /// they return.
    /// </summary>
    internal sealed class IntersectionDrawer
    {
        /// <summary>
        /// Default spacing, in metres of station, between samples when an alignment is turned into
        /// a polyline; callers can override it through sampleIntervalM, except in
        /// DrawChannelizingIsland, which always uses this value.
        /// </summary>
        private const double DefaultSampleIntervalM = 2d;
        /// <summary>
        /// Fallback curb radius, shared by the setback estimate in DrawIntersectionTurn and the arc
        /// in DrawCurbReturn.
        /// </summary>
        private const double DefaultCurbRadiusM = 10d;
        /// <summary>
        /// Lane width used to derive edge offsets in DrawApproachLeg and as the fallback left
        /// offset for stop lines, crossings and islands.
        /// </summary>
        private const double DefaultLaneWidthM = 3.65;
        private const double DefaultIslandWidthM = 1.5;
        private const double DefaultCrossingWidthM = 4d;
        /// <summary>
        /// Smallest station span a leg may cover; both leg methods test the absolute difference, so
        /// a span given in descending order passes the same test.
        /// </summary>
        private const double MinSpanM = 0.5;

        /// <summary>
        /// Measures without drawing: it finds the plan crossing of two alignment centerlines, their
        /// stations and directions there, the acute crossing angle and a tangent setback, and
        /// returns these with a station window per alignment for the approach legs. No entity is
        /// added, so the commit only closes the read transaction.
        /// </summary>
        public object DrawIntersectionTurn(JObject args)
        {
            // Two key spellings are accepted, and the first one is used when both are present.
            string name1 = JsonArgs.GetString(args, "alignmentName1") ?? JsonArgs.GetString(args, "alignment1");
            string name2 = JsonArgs.GetString(args, "alignmentName2") ?? JsonArgs.GetString(args, "alignment2");
            if (string.IsNullOrWhiteSpace(name1) || string.IsNullOrWhiteSpace(name2))
                throw new ArgumentException("alignmentName1 and alignmentName2 required");

            double curbRadius = JsonArgs.GetDouble(args, "curbRadiusM") ?? DefaultCurbRadiusM;
            // sampleInterval sets how finely both alignments are cut into chords before they are
            // intersected, so a smaller value places the crossing more exactly but tests many more
            // segment pairs.
            double sampleInterval = JsonArgs.GetDouble(args, "sampleIntervalM") ?? DefaultSampleIntervalM;

            // FindAlignment opens its alignments through this transaction, so they must be used
            // before it is disposed.
            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment1 = FindAlignment(tr, name1) ?? throw new InvalidOperationException("Alignment not found: " + name1);
                Alignment alignment2 = FindAlignment(tr, name2) ?? throw new InvalidOperationException("Alignment not found: " + name2);

                // Null when no sampled chord of one alignment meets a chord of the other.
                Point3d? hit = FindPlanIntersection(alignment1, alignment2, sampleInterval);
                if (!hit.HasValue)
                    throw new InvalidOperationException($"No plan intersection found between '{name1}' and '{name2}'.");

                Point3d point = hit.Value;
                // StationAt projects the hit back onto each alignment; because the hit lies on
                // sampled chords, these stations are close to the true crossing rather than
                // exactly on it.
                double station1 = StationAt(alignment1, point);
                double station2 = StationAt(alignment2, point);
                // Unit tangents from a 1 m central difference around each station.
                Vector3d dir1 = TangentAt(alignment1, station1);
                Vector3d dir2 = TangentAt(alignment2, station2);
                // AcuteAngleDeg folds the angle into 0 to 90 degrees, so the stationing direction
                // of either alignment does not change it.
                double angle = AcuteAngleDeg(dir1, dir2);
                // Converts to half the angle in radians. Example: 60 degrees gives 0.5236 rad.
                double halfAngle = (angle < 90d ? angle : 180d - angle) * Math.PI / 180d / 2d;
                // The setback is the radius divided by the tangent of the half angle. Example: 60
                // degrees with a 10 m radius gives 10 / tan(30°) = 17.32, and 90 degrees gives 10.
                // Below 0.05 rad, a crossing under about 5.7 degrees, the tangent nears zero, so
                // the setback is set to twice the radius instead.
                double setback = halfAngle > 0.05 ? curbRadius / Math.Tan(halfAngle) : curbRadius * 2d;
                // Floor at 1.2 times the radius, so the 90-degree example above becomes 12.
                setback = Math.Max(setback, curbRadius * 1.2);

                tr.Commit();

                // The normals are the tangents turned 90 degrees counterclockwise, (-y, x); the
                // guidance text is fixed and does not depend on the computed values.
                return new
                {
                    success = true,
                    tool = "find_alignment_intersection",
                    alignment1 = alignment1.Name,
                    alignment2 = alignment2.Name,
                    intersectionXY = new { x = Math.Round(point.X, 3), y = Math.Round(point.Y, 3) },
                    station1 = Math.Round(station1, 3),
                    station2 = Math.Round(station2, 3),
                    crossingAngleDeg = Math.Round(angle, 1),
                    isPerpendicular = angle >= 85d && angle <= 95d,
                    isSkewed = angle < 75d || angle > 105d,
                    curbRadiusM = curbRadius,
                    tangentSetbackM = Math.Round(setback, 2),
                    direction1 = new { x = Math.Round(dir1.X, 6), y = Math.Round(dir1.Y, 6) },
                    direction2 = new { x = Math.Round(dir2.X, 6), y = Math.Round(dir2.Y, 6) },
                    normal1 = new { x = Math.Round(-dir1.Y, 6), y = Math.Round(dir1.X, 6) },
                    normal2 = new { x = Math.Round(-dir2.Y, 6), y = Math.Round(dir2.X, 6) },
                    stationWindow1 = StationWindow(alignment1, station1, setback),
                    stationWindow2 = StationWindow(alignment2, station2, setback),
                    guidance = new
                    {
                        summary = "Use draw_approach_leg for each of the 4 legs with exact leftOffsetM/rightOffsetM. Then draw_curb_return for each corner ΓÇö it reads tangent vectors from the EP handles directly. draw_stop_line and draw_pedestrian_crossing after all curb returns confirmed.",
                        steps = new string[]
                        {
                            "1. analyze_lane_balance ΓÇö confirm lane continuity before drawing",
                            "2. draw_approach_leg ├ù 4 (one per leg, stationTo = intersectionSTA - tangentSetback)",
                            "3. draw_curb_return ├ù 4 (geometric ΓÇö tangent from EP handles, no cardinal-axis arcs)",
                            "4. draw_stop_line ├ù up to 4 (each approach, setback from curb return tangent point)",
                            "5. draw_pedestrian_crossing ├ù up to 4 (crosswalk stripes between stop lines)",
                            "6. Optional: draw_channelizing_island if lane balance or traffic volume requires it"
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Draws one intersection arm along an alignment between two stations: a centerline at
        /// offset 0 and left and right edge polylines at fixed offsets, each sampled by
        /// SampleOffset and appended to model space on its layer. It returns the edge handles and
        /// the edge tips at stationTo, which is what DrawCurbReturn takes as input.
        /// </summary>
        public object DrawApproachLeg(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationFrom = JsonArgs.GetDouble(args, "stationFrom") ?? throw new ArgumentException("stationFrom required");
            double stationTo = JsonArgs.GetDouble(args, "stationTo") ?? throw new ArgumentException("stationTo required");
            if (Math.Abs(stationTo - stationFrom) < MinSpanM)
                throw new ArgumentException("stationFrom and stationTo must span at least 0.5 m");

            double? leftOffset = JsonArgs.GetDouble(args, "leftOffsetM");
            double? rightOffset = JsonArgs.GetDouble(args, "rightOffsetM");
            // laneCount is read only to derive offsets that were not given.
            int? laneCount = JsonArgs.GetInt(args, "laneCount");
            double laneWidth = JsonArgs.GetDouble(args, "laneWidthM") ?? DefaultLaneWidthM;
            // When neither offset is given, both become half the total width: laneCount (default
            // 4) times laneWidth over 2. Example: 4 × 3.65 / 2 = 7.3 m on each side.
            if (!leftOffset.HasValue && !rightOffset.HasValue)
            {
                double half = laneCount.GetValueOrDefault(4) * laneWidth / 2d;
                leftOffset = half;
                rightOffset = half;
            }
            else
            {
                // When only one offset is given, the missing side gets laneCount (default 2 here)
                // times laneWidth. With defaults this is also 7.3 m, but with laneCount 3 it is
                // 10.95 m, where the branch above would give 5.475 m.
                if (!leftOffset.HasValue)
                    leftOffset = laneCount.GetValueOrDefault(2) * laneWidth;
                if (!rightOffset.HasValue)
                    rightOffset = laneCount.GetValueOrDefault(2) * laneWidth;
            }

            double sampleInterval = JsonArgs.GetDouble(args, "sampleIntervalM") ?? DefaultSampleIntervalM;
            string centerLayer = JsonArgs.GetString(args, "centerLayer") ?? "C-ROAD-CL";
            string edgeLayer = JsonArgs.GetString(args, "edgeLayer") ?? "C-ROAD-EP";
            // Either drawing step can be switched off; with both off, the transaction commits with
            // no entities and the result holds only the echoed inputs.
            bool drawCenterline = JsonArgs.GetBool(args, "drawCenterline", true);
            bool drawEdges = JsonArgs.GetBool(args, "drawEdges", true);
            string legLabel = JsonArgs.GetString(args, "legLabel") ?? "approach";
            // Sampling always runs from the lower to the higher station; the given order survives
            // only in stationFrom and stationTo, which pick the tip below.
            double startStation = Math.Min(stationFrom, stationTo);
            double endStation = Math.Max(stationFrom, stationTo);

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment = FindAlignment(tr, alignmentName) ?? throw new InvalidOperationException("Alignment not found: " + alignmentName);
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                // Model space is opened for write because the new polylines are appended to it.
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Offsets are reported as positive magnitudes, even though the left edge is drawn
                // at the negated value.
                var result = new Dictionary<string, object>
                {
                    ["alignmentName"] = alignmentName,
                    ["legLabel"] = legLabel,
                    ["stationFrom"] = Math.Round(startStation, 3),
                    ["stationTo"] = Math.Round(endStation, 3),
                    ["leftOffsetM"] = leftOffset,
                    ["rightOffsetM"] = rightOffset
                };

                if (drawCenterline)
                {
                    Polyline centerline = SampleOffset(alignment, 0d, startStation, endStation, sampleInterval);
                    result["centerlineHandle"] = AcadHelpers.HandleFromId(AddPolyline(tr, modelSpace, centerline, centerLayer));
                }

                if (drawEdges)
                {
                    // Left edges are sampled at the negated offset and right edges at the positive
                    // one, and every method in this class uses the same sign rule.
                    Polyline leftEdge = SampleOffset(alignment, -leftOffset.Value, startStation, endStation, sampleInterval);
                    Polyline rightEdge = SampleOffset(alignment, rightOffset.Value, startStation, endStation, sampleInterval);
                    // AddPolyline appends each sampled polyline to the database, so from here on
                    // these objects belong to the transaction.
                    result["leftEdgeHandle"] = AcadHelpers.HandleFromId(AddPolyline(tr, modelSpace, leftEdge, edgeLayer));
                    result["rightEdgeHandle"] = AcadHelpers.HandleFromId(AddPolyline(tr, modelSpace, rightEdge, edgeLayer));

                    // Polylines run from the lower station, so the tip at stationTo is the last
                    // vertex when stationTo is higher and the first vertex otherwise. Example:
                    // from 150 to 120 draws 120–150 and reports the vertices at 120.
                    bool forward = stationTo > stationFrom;
                    Point3d leftTip = forward ? leftEdge.GetPoint3dAt(leftEdge.NumberOfVertices - 1) : leftEdge.GetPoint3dAt(0);
                    Point3d rightTip = forward ? rightEdge.GetPoint3dAt(rightEdge.NumberOfVertices - 1) : rightEdge.GetPoint3dAt(0);
                    result["leftEdgeTipXY"] = new { x = Math.Round(leftTip.X, 3), y = Math.Round(leftTip.Y, 3) };
                    result["rightEdgeTipXY"] = new { x = Math.Round(rightTip.X, 3), y = Math.Round(rightTip.Y, 3) };
                }

                tr.Commit();
                return new
                {
                    success = true,
                    tool = "draw_approach_leg",
                    result,
                    message = $"Drew {legLabel} on {alignmentName} STA {startStation:F2}ΓÇô{endStation:F2}. "
                        + $"Left EP at -{leftOffset:F2} m, right EP at +{rightOffset:F2} m. "
                        + "Pass leftEdgeHandle + rightEdgeHandle to draw_curb_return at the corner."
                };
            }
        }

        /// <summary>
        /// Draws edge lines whose offset changes linearly across a station range, on one or both
        /// sides. The From offsets are applied at the lower station and the To offsets at the
        /// higher one, whichever order stationFrom and stationTo are given in.
        /// </summary>
        public object DrawTaperedLeg(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationFrom = JsonArgs.GetDouble(args, "stationFrom") ?? throw new ArgumentException("stationFrom required");
            double stationTo = JsonArgs.GetDouble(args, "stationTo") ?? throw new ArgumentException("stationTo required");
            if (Math.Abs(stationTo - stationFrom) < MinSpanM)
                throw new ArgumentException("stationFrom and stationTo must span at least 0.5 m");

            double? leftFrom = JsonArgs.GetDouble(args, "leftOffsetFromM");
            double? leftTo = JsonArgs.GetDouble(args, "leftOffsetToM");
            double? rightFrom = JsonArgs.GetDouble(args, "rightOffsetFromM");
            double? rightTo = JsonArgs.GetDouble(args, "rightOffsetToM");
            // By default a side is drawn only when at least one of its offsets is given. An
            // explicit drawLeftEdge or drawRightEdge overrides this, and turning a side on with no
            // offsets throws below.
            bool drawLeft = JsonArgs.GetBool(args, "drawLeftEdge", leftFrom.HasValue || leftTo.HasValue);
            bool drawRight = JsonArgs.GetBool(args, "drawRightEdge", rightFrom.HasValue || rightTo.HasValue);
            // Throws when neither side would be drawn, so a call always produces at least one
            // edge.
            if (!drawLeft && !drawRight)
                throw new ArgumentException("Provide left and/or right offset from/to values.");

            if (drawLeft)
            {
                // A single offset on a side fills both ends and gives an edge at constant offset.
                // Example: only leftOffsetToM 5 gives 5 at both ends.
                if (!leftFrom.HasValue)
                    leftFrom = leftTo ?? throw new ArgumentException("leftOffsetFromM or leftOffsetToM required when drawLeftEdge");
                if (!leftTo.HasValue)
                    leftTo = leftFrom;
            }
            if (drawRight)
            {
                if (!rightFrom.HasValue)
                    rightFrom = rightTo ?? throw new ArgumentException("rightOffsetFromM or rightOffsetToM required when drawRightEdge");
                if (!rightTo.HasValue)
                    rightTo = rightFrom;
            }

            // With straightLine, each edge is one Line between its two end points and ignores any
            // curvature of the alignment in between; otherwise SampleTaper follows the alignment
            // with an interpolated offset.
            bool straightLine = JsonArgs.GetBool(args, "straightLine", true);
            double sampleInterval = JsonArgs.GetDouble(args, "sampleIntervalM") ?? DefaultSampleIntervalM;
            string edgeLayer = JsonArgs.GetString(args, "edgeLayer") ?? "C-ROAD-EP";
            string legLabel = JsonArgs.GetString(args, "legLabel") ?? "taper";
            double startStation = Math.Min(stationFrom, stationTo);
            double endStation = Math.Max(stationFrom, stationTo);

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment = FindAlignment(tr, alignmentName) ?? throw new InvalidOperationException("Alignment not found: " + alignmentName);
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // taperLengthM is the difference in station, not the plan length of the drawn
                // edge.
                var result = new Dictionary<string, object>
                {
                    ["alignmentName"] = alignmentName,
                    ["legLabel"] = legLabel,
                    ["stationFrom"] = Math.Round(startStation, 3),
                    ["stationTo"] = Math.Round(endStation, 3),
                    ["taperLengthM"] = Math.Round(endStation - startStation, 3),
                    ["straightLine"] = straightLine
                };

                if (drawLeft)
                {
                    result["leftOffsetFromM"] = leftFrom;
                    result["leftOffsetToM"] = leftTo;
                    if (straightLine)
                    {
                        // PointAt returns the plan position at a station and signed offset, and
                        // left offsets are negated.
                        PointAt(alignment, startStation, -leftFrom.Value, out double x1, out double y1);
                        PointAt(alignment, endStation, -leftTo.Value, out double x2, out double y2);
                        result["leftEdgeHandle"] = AcadHelpers.HandleFromId(AddLine(tr, modelSpace, x1, y1, x2, y2, edgeLayer));
                    }
                    else
                    {
                        // Both offsets are negated before interpolation, so the ratio is applied
                        // to the signed values.
                        Polyline leftEdge = SampleTaper(alignment, -leftFrom.Value, -leftTo.Value, startStation, endStation, sampleInterval);
                        result["leftEdgeHandle"] = AcadHelpers.HandleFromId(AddPolyline(tr, modelSpace, leftEdge, edgeLayer));
                    }
                }

                if (drawRight)
                {
                    result["rightOffsetFromM"] = rightFrom;
                    result["rightOffsetToM"] = rightTo;
                    if (straightLine)
                    {
                        PointAt(alignment, startStation, rightFrom.Value, out double x1, out double y1);
                        PointAt(alignment, endStation, rightTo.Value, out double x2, out double y2);
                        result["rightEdgeHandle"] = AcadHelpers.HandleFromId(AddLine(tr, modelSpace, x1, y1, x2, y2, edgeLayer));
                    }
                    else
                    {
                        Polyline rightEdge = SampleTaper(alignment, rightFrom.Value, rightTo.Value, startStation, endStation, sampleInterval);
                        result["rightEdgeHandle"] = AcadHelpers.HandleFromId(AddPolyline(tr, modelSpace, rightEdge, edgeLayer));
                    }
                }

                tr.Commit();
                return new
                {
                    success = true,
                    tool = "draw_tapered_leg",
                    result,
                    message = $"Drew {legLabel} taper on {alignmentName} STA {startStation:F2}ΓÇô{endStation:F2}. "
                        + "Offset ramps linearly with station (1:10 taper = 10 m per 1 m lateral change)."
                };
            }
        }

        /// <summary>
        /// Fits a curb arc of the given radius between two existing edge curves that meet near a
        /// corner. It takes the end of each curve nearest the other curve, the unit direction
        /// arriving at that end, and the normal facing the other end. The two edge lines, shifted
        /// inward by the radius, meet at the arc centre, and projecting the centre back onto each
        /// edge line gives the tangent points. The edge curves are opened only for read and are not
        /// trimmed.
        /// </summary>
        public object DrawCurbReturn(JObject args)
        {
            string ep1Handle = JsonArgs.GetString(args, "ep1Handle") ?? throw new ArgumentException("ep1Handle required (EP line from first approach leg ending at corner)");
            string ep2Handle = JsonArgs.GetString(args, "ep2Handle") ?? throw new ArgumentException("ep2Handle required (EP line from second approach leg ending at corner)");
            double radius = JsonArgs.GetDouble(args, "radius") ?? DefaultCurbRadiusM;
            string layer = JsonArgs.GetString(args, "layer") ?? "C-ROAD-EP";
            string cornerLabel = JsonArgs.GetString(args, "cornerLabel") ?? "corner";

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // The object opened from the handle must be a Curve, such as a Line, Polyline or
                // Arc; any other entity fails the cast and throws.
                Curve ep1 = tr.GetObject(AcadHelpers.IdFromHandle(ep1Handle), OpenMode.ForRead) as Curve
                    ?? throw new InvalidOperationException("ep1Handle " + ep1Handle + " is not a curve.");
                Curve ep2 = tr.GetObject(AcadHelpers.IdFromHandle(ep2Handle), OpenMode.ForRead) as Curve
                    ?? throw new InvalidOperationException("ep2Handle " + ep2Handle + " is not a curve.");

                // Each corner point is the end of one curve that lies nearer the midpoint of the
                // chord joining the other curve's two ends.
                Point3d corner1 = CornerEndpoint(ep1, ep2);
                Point3d corner2 = CornerEndpoint(ep2, ep1);
                // Each direction points along its curve toward the corner point, the way traffic
                // on that edge would arrive.
                Vector3d dir1 = DirectionTowardEnd(ep1, corner1, true);
                Vector3d dir2 = DirectionTowardEnd(ep2, corner2, true);
                // Each normal is the perpendicular on the side facing the other corner point,
                // which is the side the arc centre must lie on.
                Vector3d normal1 = InwardNormal(dir1, corner1, corner2);
                Vector3d normal2 = InwardNormal(dir2, corner2, corner1);

                // The shifted lines run back from the corners, opposite the arrival direction. The
                // 50 m length only fixes their direction, because IntersectLines treats them as
                // infinite lines.
                Point3d offset1Start = corner1 + normal1 * radius;
                Point3d offset1End = offset1Start + dir1.Negate() * 50d;
                Point3d offset2Start = corner2 + normal2 * radius;
                Point3d offset2End = offset2Start + dir2.Negate() * 50d;

                // Null when the shifted lines are parallel within the cross-product tolerance, as
                // happens with two parallel or collinear edges.
                Point3d? centre = IntersectLines(offset1Start, offset1End, offset2Start, offset2End);
                if (!centre.HasValue)
                    throw new InvalidOperationException("Could not compute arc centre ΓÇö EP lines may be parallel or nearly so.");

                // Tangent points are the feet of the perpendiculars from the centre to each edge's
                // tangent line at its corner, so on curved edges they lie on that straight
                // tangent, not on the curve itself.
                Point3d tangent1 = ProjectOntoLine(centre.Value, corner1, dir1);
                Point3d tangent2 = ProjectOntoLine(centre.Value, corner2, dir2);
                // Atan2 gives angles in (-π, π]. An AutoCAD Arc runs counterclockwise from its
                // start angle to its end angle, so OrientArc next picks the counterclockwise sweep
                // that faces the corners.
                double startAngle = Math.Atan2(tangent1.Y - centre.Value.Y, tangent1.X - centre.Value.X);
                double endAngle = Math.Atan2(tangent2.Y - centre.Value.Y, tangent2.X - centre.Value.X);
                OrientArc(ref startAngle, ref endAngle, centre.Value, corner1, corner2);

                // This Arc constructor takes a centre, a radius and two angles, and places the arc
                // in the XY plane.
                Arc arc = new Arc(centre.Value, radius, startAngle, endAngle);
                // The arc is appended to model space and registered with the transaction before
                // its layer is set, the same order AddLine and AddPolyline use.
                ObjectId arcId = modelSpace.AppendEntity(arc);
                tr.AddNewlyCreatedDBObject(arc, true);
                AcadHelpers.AssignLayer(arc, layer, tr);
                tr.Commit();

                // Angles are returned in degrees. The end angle can lie past 180 degrees because
                // OrientArc adds full turns to keep it above the start angle.
                return new
                {
                    success = true,
                    tool = "draw_curb_return",
                    cornerLabel,
                    arcHandle = AcadHelpers.HandleFromId(arcId),
                    centerXY = new { x = Math.Round(centre.Value.X, 3), y = Math.Round(centre.Value.Y, 3) },
                    radiusM = radius,
                    tangentPoint1 = new { x = Math.Round(tangent1.X, 3), y = Math.Round(tangent1.Y, 3) },
                    tangentPoint2 = new { x = Math.Round(tangent2.X, 3), y = Math.Round(tangent2.Y, 3) },
                    startAngleDeg = Math.Round(startAngle * 180d / Math.PI, 2),
                    endAngleDeg = Math.Round(endAngle * 180d / Math.PI, 2),
                    note = "EP lines extend past tangent points. Use break on each EP handle at tangentPoint1/2 to trim to exact arc tangent.",
                    trim = new
                    {
                        ep1 = $"break ep1Handle at tangentPoint1 ({tangent1.X:F3},{tangent1.Y:F3})",
                        ep2 = $"break ep2Handle at tangentPoint2 ({tangent2.X:F3},{tangent2.Y:F3})"
                    }
                };
            }
        }

        /// <summary>
        /// Draws one Line across the carriageway at a station shifted by a setback, from the left
        /// edge offset to the right edge offset.
        /// </summary>
        public object DrawStopLine(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            // The setback runs upstream, away from intersectionStation (the crossing's station on
            // this alignment, as find_alignment_intersection reports it); without it, the stop line
            // lies at a lower station than the one given.
            double station = JsonArgs.GetDouble(args, "station") ?? throw new ArgumentException("station required ΓÇö typically tangentPoint station minus setback");
            // The defaults differ by side: 3.65 m on the left and 7.3 m on the right.
            double leftOffset = JsonArgs.GetDouble(args, "leftOffsetM") ?? DefaultLaneWidthM;
            double rightOffset = JsonArgs.GetDouble(args, "rightOffsetM") ?? 7.3;
            double setback = JsonArgs.GetDouble(args, "setbackFromCurbReturnM") ?? 1.5;
            string layer = JsonArgs.GetString(args, "layer") ?? "C-ROAD-MARK";
            // Example: intersectionStation 100 with station 80 gives -1 and a stop line at 78.5,
            // and station 120 gives +1 and 121.5; both lie 1.5 m farther from the crossing. When
            // intersectionStation is missing, the comparison with a null value is false, which
            // gives -1.
            double upstream = JsonArgs.GetDouble(args, "intersectionStation") < station ? 1d : -1d;
            station += upstream * setback;

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment = FindAlignment(tr, alignmentName) ?? throw new InvalidOperationException("Alignment not found: " + alignmentName);
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                double leftX = 0d, leftY = 0d, rightX = 0d, rightY = 0d;
                // Both ends sit at the same station, so the line is square to the alignment's
                // direction there.
                alignment.PointLocation(station, -leftOffset, ref leftX, ref leftY);
                alignment.PointLocation(station, rightOffset, ref rightX, ref rightY);

                Line line = new Line(new Point3d(leftX, leftY, 0d), new Point3d(rightX, rightY, 0d));
                ObjectId lineId = modelSpace.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                AcadHelpers.AssignLayer(line, layer, tr);
                tr.Commit();

                return new
                {
                    success = true,
                    tool = "draw_stop_line",
                    alignmentName,
                    station = Math.Round(station, 3),
                    handle = AcadHelpers.HandleFromId(lineId),
                    leftPoint = new { x = Math.Round(leftX, 3), y = Math.Round(leftY, 3) },
                    rightPoint = new { x = Math.Round(rightX, 3), y = Math.Round(rightY, 3) },
                    layer
                };
            }
        }

        /// <summary>
        /// Draws a crosswalk as a row of closed four-sided stripes between two stations, each
        /// stripe spanning from the left to the right edge offset.
        /// </summary>
        public object DrawPedestrianCrossing(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double station = JsonArgs.GetDouble(args, "station") ?? throw new ArgumentException("station required");
            double leftOffset = JsonArgs.GetDouble(args, "leftOffsetM") ?? DefaultLaneWidthM;
            double rightOffset = JsonArgs.GetDouble(args, "rightOffsetM") ?? 7.3;
            // crossingWidth is measured along the alignment, in station, not across the road.
            double crossingWidth = JsonArgs.GetDouble(args, "crossingWidthM") ?? DefaultCrossingWidthM;
            // Stripe width and gap are also measured along the stations, while each stripe runs
            // across the road.
            double stripeWidth = JsonArgs.GetDouble(args, "stripeWidthM") ?? 0.5;
            double stripeGap = JsonArgs.GetDouble(args, "stripeGapM") ?? 0.5;
            string layer = JsonArgs.GetString(args, "layer") ?? "C-ROAD-MARK";
            double setback = JsonArgs.GetDouble(args, "setbackFromStopLineM") ?? 0.5;
            // The crossing extends from the near station upstream by crossingWidth: away from
            // intersectionStation, as in DrawStopLine, or toward lower stations without it.
            double upstream = JsonArgs.GetDouble(args, "intersectionStation") < station ? 1d : -1d;
            // Example: station 78.5, intersectionStation 100, a setback of 0.5 and a width of 4
            // give a near station of 78.0 and a far station of 74.0.
            station += upstream * setback;
            double farStation = station + upstream * crossingWidth;

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment = FindAlignment(tr, alignmentName) ?? throw new InvalidOperationException("Alignment not found: " + alignmentName);
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var handles = new List<string>();
                // A pitch of zero or less, or NaN, skips the loop, so the call succeeds with no
                // stripes and a stripeCount of 0.
                double pitch = stripeWidth + stripeGap;
                if (pitch > 0d)
                {
                    // RequireStep rejects a pitch too small to change the station values, which
                    // would otherwise leave the loop below stuck at one station.
                    RequireStep(pitch, farStation, station);
                    // Stripes start at the band's lower station and step by the pitch while they
                    // start below its higher one. Example: a width of 4 and a pitch of 1.0 give 4
                    // stripes, the last one ending 0.5 m short of the higher station.
                    for (double s = Math.Min(farStation, station); s < Math.Max(farStation, station); s += pitch)
                    {
                        double x1 = 0d, y1 = 0d, x2 = 0d, y2 = 0d;
                        alignment.PointLocation(s, -leftOffset, ref x1, ref y1);
                        alignment.PointLocation(s, rightOffset, ref x2, ref y2);
                        double x3 = 0d, y3 = 0d, x4 = 0d, y4 = 0d;
                        alignment.PointLocation(s + stripeWidth, -leftOffset, ref x3, ref y3);
                        alignment.PointLocation(s + stripeWidth, rightOffset, ref x4, ref y4);

                        // The vertices go left then right at s, then right then left at s plus
                        // stripeWidth, so the closed outline walks around the stripe without
                        // crossing itself.
                        Polyline stripe = new Polyline();
                        stripe.AddVertexAt(0, new Point2d(x1, y1), 0d, 0d, 0d);
                        stripe.AddVertexAt(1, new Point2d(x2, y2), 0d, 0d, 0d);
                        stripe.AddVertexAt(2, new Point2d(x4, y4), 0d, 0d, 0d);
                        stripe.AddVertexAt(3, new Point2d(x3, y3), 0d, 0d, 0d);
                        stripe.Closed = true;

                        ObjectId stripeId = modelSpace.AppendEntity(stripe);
                        tr.AddNewlyCreatedDBObject(stripe, true);
                        AcadHelpers.AssignLayer(stripe, layer, tr);
                        handles.Add(AcadHelpers.HandleFromId(stripeId));
                    }
                }

                tr.Commit();
                // stationNear is the station after the setback and stationFar is the other end of
                // the band; either one may be the higher station.
                return new
                {
                    success = true,
                    tool = "draw_pedestrian_crossing",
                    alignmentName,
                    stationNear = Math.Round(station, 3),
                    stationFar = Math.Round(farStation, 3),
                    stripeCount = handles.Count,
                    stripeHandles = handles,
                    layer
                };
            }
        }

        /// <summary>
        /// Checks lane counts from the JSON alone, without opening the drawing. It totals the lanes
        /// entering and leaving across all approaches, reports any difference, and recommends an
        /// island when any approach lists two or more turn lanes.
        /// </summary>
        public object AnalyzeLaneBalance(JObject args)
        {
            // approaches must be a JSON array; a missing key or any other token type throws.
            JArray approaches = args["approaches"] as JArray ?? throw new ArgumentException("approaches[] required");
            var summaries = new List<object>();
            int totalIn = 0;
            int totalOut = 0;
            var issues = new List<string>();
            var recommendations = new List<string>();

            foreach (JToken token in approaches)
            {
                // Each entry must be a JSON object, and any other token fails this cast.
                JObject approach = (JObject)token;
                string label = approach["label"]?.ToString() ?? "?";
                // A missing lanesIn or lanesOut counts as one lane, and laneWidthM is only echoed
                // back, not used in any check.
                int lanesIn = approach["lanesIn"] == null ? 1 : approach["lanesIn"].Value<int>();
                int lanesOut = approach["lanesOut"] == null ? 1 : approach["lanesOut"].Value<int>();
                double laneWidth = approach["laneWidthM"] == null ? DefaultLaneWidthM : approach["laneWidthM"].Value<double>();
                totalIn += lanesIn;
                totalOut += lanesOut;
                summaries.Add(new { label, lanesIn, lanesOut, laneWidthM = laneWidth });
            }

            // Example: approaches with 2/2, 2/1, 1/1 and 1/1 lanes in/out total 6 in and 5 out,
            // which reports an imbalance and suggests adding a lane on an outgoing arm.
            if (totalIn != totalOut)
            {
                issues.Add($"Lane imbalance: {totalIn} lanes entering vs {totalOut} lanes exiting the intersection box. "
                    + "Lanes must balance across all arms (incoming + turn = outgoing).");
                if (totalIn > totalOut)
                    recommendations.Add("Add storage/turn lane or receiving lane on an outgoing arm.");
                else
                    recommendations.Add("Reduce outgoing lanes or add an incoming lane or turn lane.");
            }
            else
            {
                recommendations.Add("Lane balance OK ΓÇö total incoming equals total outgoing.");
            }

            bool needsIsland = false;
            foreach (JToken token in approaches)
            {
                // A missing or non-array turnLanes gives a null count, and comparing null with 2
                // is false, so such an approach does not trigger the island.
                if ((((JObject)token)["turnLanes"] as JArray)?.Count >= 2)
                {
                    needsIsland = true;
                    break;
                }
            }
            if (needsIsland)
                recommendations.Add("Channelizing island recommended: multiple turn lanes require physical separation.");

            return new
            {
                success = true,
                tool = "analyze_lane_balance",
                approaches = summaries,
                totalLanesIn = totalIn,
                totalLanesOut = totalOut,
                isBalanced = totalIn == totalOut,
                islandRecommended = needsIsland,
                issues,
                recommendations,
                rules = new string[]
                {
                    "Each turning movement (left, right, through, U-turn) must have a receiving lane.",
                    "A dedicated right-turn lane does NOT need a receiving lane if channelized (slip lane).",
                    "Left-turn lanes require a storage length: 1 car = 7.5 m; allow 2ΓÇô5 cars minimum.",
                    "Right-turn slip lanes with R ΓëÑ 25 m can be free-flow (no stop line)."
                }
            };
        }

        /// <summary>
        /// Draws a closed outline beside one edge of the road between two stations. It is
        /// islandWidthM wide along its whole length, and stationTip and stationBase only set the
        /// two ends, in either order.
        /// </summary>
        public object DrawChannelizingIsland(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationTip = JsonArgs.GetDouble(args, "stationTip") ?? throw new ArgumentException("stationTip required ΓÇö station at the nose of the island");
            double stationBase = JsonArgs.GetDouble(args, "stationBase") ?? throw new ArgumentException("stationBase required ΓÇö station at the wide end of the island");
            double leftEdge = JsonArgs.GetDouble(args, "leftEdgeFromCLM") ?? DefaultLaneWidthM;
            double rightEdge = JsonArgs.GetDouble(args, "rightEdgeFromCLM") ?? 7.3;
            double islandWidth = JsonArgs.GetDouble(args, "islandWidthM") ?? DefaultIslandWidthM;
            string layer = JsonArgs.GetString(args, "layer") ?? "C-ROAD-ISLAND";
            string side = JsonArgs.GetString(args, "side") ?? "right";
            // Any side other than exactly "left", including "Left", is treated as right. Example
            // with defaults: right gives offsets 7.3 and 8.8, and left gives -5.15 and -3.65.
            double innerOffset = side == "left" ? -(leftEdge + islandWidth) : rightEdge;
            double outerOffset = side == "left" ? -leftEdge : rightEdge + islandWidth;

            using (Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                Alignment alignment = FindAlignment(tr, alignmentName) ?? throw new InvalidOperationException("Alignment not found: " + alignmentName);
                BlockTable blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                double startStation = Math.Min(stationTip, stationBase);
                double endStation = Math.Max(stationTip, stationBase);
                // The sample step is fixed here, because sampleIntervalM is not read.
                double step = DefaultSampleIntervalM;

                Polyline outline = new Polyline();
                int index = 0;
                // The first pass walks up the station range along innerOffset, with the same end
                // rule as SampleOffset. Example: 100 to 105 gives 100, 102, 104 and 105.
                for (double s = startStation; s - step < endStation - 0.001; s += step)
                {
                    double sta = Math.Min(s, endStation);
                    double x = 0d, y = 0d;
                    alignment.PointLocation(sta, innerOffset, ref x, ref y);
                    outline.AddVertexAt(index++, new Point2d(x, y), 0d, 0d, 0d);
                }
                // The return pass walks down along outerOffset and clamps its last sample to the
                // lower station. For 100 to 105 it gives 105, 103, 101 and 100, so the two passes
                // use different intermediate stations.
                for (double s = endStation; s + step > startStation + 0.001; s -= step)
                {
                    double sta = Math.Max(s, startStation);
                    double x = 0d, y = 0d;
                    alignment.PointLocation(sta, outerOffset, ref x, ref y);
                    outline.AddVertexAt(index++, new Point2d(x, y), 0d, 0d, 0d);
                }
                // Closing the polyline joins the last outer vertex back to the first inner vertex
                // at the start station.
                outline.Closed = true;

                ObjectId outlineId = modelSpace.AppendEntity(outline);
                tr.AddNewlyCreatedDBObject(outline, true);
                AcadHelpers.AssignLayer(outline, layer, tr);
                tr.Commit();

                return new
                {
                    success = true,
                    tool = "draw_channelizing_island",
                    alignmentName,
                    side,
                    stationTip = Math.Round(stationTip, 3),
                    stationBase = Math.Round(stationBase, 3),
                    islandWidthM = islandWidth,
                    handle = AcadHelpers.HandleFromId(outlineId),
                    layer,
                    nextStep = "Island outline drawn. Add hatching with create_hatch on the island handle."
                };
            }
        }

        /// <summary>
        /// Passes the same arguments on, so both entry points behave the same.
        /// </summary>
        public object DrawApproachLegAlias(JObject args)
        {
            return DrawApproachLeg(args);
        }

        /// <summary>
        /// Estimates the unit direction of the alignment at a station from two centerline points
        /// 0.5 m on either side. The window is clamped to the alignment's start and end stations,
        /// so near an end the difference becomes one-sided. A vector of length 1e-9 or less falls
        /// back to the X axis.
        /// </summary>
        private static Vector3d TangentAt(Alignment alignment, double station)
        {
            double half = 0.5;
            double s1 = Math.Max(alignment.StartingStation, station - half);
            double s2 = Math.Min(alignment.EndingStation, station + half);
            double x1 = 0d, y1 = 0d, x2 = 0d, y2 = 0d;
            alignment.PointLocation(s1, 0d, ref x1, ref y1);
            alignment.PointLocation(s2, 0d, ref x2, ref y2);
            Vector3d v = new Vector3d(x2 - x1, y2 - y1, 0d);
            if (!(v.Length > 1e-09))
                return Vector3d.XAxis;
            return v.GetNormal();
        }

        /// <summary>
        /// Returns the angle between two lines in degrees, whichever way each one points. The dot
        /// product is clamped to [-1, 1] so rounding on unit vectors cannot push Acos out of its
        /// domain, and angles over 90 are folded, so 120 becomes 60. Both inputs are expected to be
        /// unit vectors, as TangentAt gives.
        /// </summary>
        private static double AcuteAngleDeg(Vector3d a, Vector3d b)
        {
            double dot = a.DotProduct(b);
            double deg = Math.Acos(Math.Max(-1d, Math.Min(1d, dot))) * 180d / Math.PI;
            if (!(deg > 90d))
                return deg;
            return 180d - deg;
        }

        /// <summary>
        /// Decides which end of curve lies at the corner by comparing both ends with the midpoint
        /// of the straight chord between other's start and end points. A tie returns the end point.
        /// </summary>
        private static Point3d CornerEndpoint(Curve curve, Curve other)
        {
            Point3d start = curve.StartPoint;
            Point3d end = curve.EndPoint;
            Vector3d halfSpan = other.StartPoint.GetVectorTo(other.EndPoint).DivideBy(2d);
            Point3d otherMid = other.StartPoint + halfSpan;
            if (!(start.DistanceTo(otherMid) < end.DistanceTo(otherMid)))
                return end;
            return start;
        }

        /// <summary>
        /// Returns the unit tangent of curve at the point nearest endPoint. When towardEnd is true
        /// it points toward whichever end of the curve is nearer endPoint, and away from it
        /// otherwise. Example: a line from (0,0) to (10,0) with endPoint (0,0) gives (-1,0). A
        /// derivative of length under 1e-9 falls back to the X axis.
        /// </summary>
        private static Vector3d DirectionTowardEnd(Curve curve, Point3d endPoint, bool towardEnd)
        {
            double param = curve.GetParameterAtPoint(curve.GetClosestPointTo(endPoint, false));
            Vector3d derivative = curve.GetFirstDerivative(param);
            if (derivative.Length < 1e-09)
                return Vector3d.XAxis;
            Vector3d dir = derivative.GetNormal();
            if (!(endPoint.DistanceTo(curve.EndPoint) < endPoint.DistanceTo(curve.StartPoint)))
                dir = dir.Negate();
            if (!towardEnd)
                dir = dir.Negate();
            return dir;
        }

        /// <summary>
        /// Of the two perpendiculars to dir, returns the one with the larger component toward to.
        /// Example: dir (1,0), from (0,0) and to (5,5) score the left normal (0,1) at 0.707 and the
        /// right normal (0,-1) at -0.707, so (0,1) is returned. A tie returns the right normal.
        /// </summary>
        private static Vector3d InwardNormal(Vector3d dir, Point3d from, Point3d to)
        {
            Vector3d left = new Vector3d(-dir.Y, dir.X, 0d);
            Vector3d right = new Vector3d(dir.Y, -dir.X, 0d);
            Vector3d toward = from.GetVectorTo(to).GetNormal();
            if (!(left.DotProduct(toward) > right.DotProduct(toward)))
                return right;
            return left;
        }

        /// <summary>
        /// Intersects the two infinite lines through a1–a2 and b1–b2 in plan, ignoring Z, and
        /// returns null when the cross product of their directions is under 1e-9 in magnitude. t is
        /// the position along a1–a2 found by solving a1 + t·da = b1 + u·db. Example: a (0,0)–(1,0)
        /// and b (0.5,-1)–(0.5,1) give a cross product of 2, t of 0.5 and the point (0.5,0).
        /// </summary>
        private static Point3d? IntersectLines(Point3d a1, Point3d a2, Point3d b1, Point3d b2)
        {
            Vector3d da = new Vector3d(a2.X - a1.X, a2.Y - a1.Y, 0d);
            Vector3d db = new Vector3d(b2.X - b1.X, b2.Y - b1.Y, 0d);
            double cross = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(cross) < 1e-09)
                return null;
            double t = ((b1.X - a1.X) * db.Y - (b1.Y - a1.Y) * db.X) / cross;
            return new Point3d(a1.X + t * da.X, a1.Y + t * da.Y, 0d);
        }

        /// <summary>
        /// Returns the foot of the perpendicular from point to the line through origin along dir;
        /// the result is exact only when dir has unit length.
        /// </summary>
        private static Point3d ProjectOntoLine(Point3d point, Point3d origin, Vector3d dir)
        {
            double t = (point - origin).DotProduct(dir);
            return origin + dir * t;
        }

        /// <summary>
        /// Makes the counterclockwise sweep from startAngle to endAngle pass the side facing the
        /// midpoint of the two corners. endAngle is first raised by full turns until it is at least
        /// startAngle. If the middle of the sweep is more than 90 degrees from that side, the arc
        /// is replaced by its complement. Example: start 0 and end -π/2 become 0 to 3π/2 with a
        /// middle at 3π/4; with the corners toward -π/4 the gap is π, so the result is 3π/2 to 2π.
        /// </summary>
        private static void OrientArc(ref double startAngle, ref double endAngle, Point3d centre, Point3d corner1, Point3d corner2)
        {
            Point3d mid = new Point3d((corner1.X + corner2.X) / 2d, (corner1.Y + corner2.Y) / 2d, 0d);
            double midAngle = Math.Atan2(mid.Y - centre.Y, mid.X - centre.X);
            while (endAngle < startAngle)
                endAngle += 2d * Math.PI;
            if (Math.Abs(NormalizeAngle(startAngle + (endAngle - startAngle) / 2d - midAngle)) > Math.PI / 2d)
            {
                double oldStart = startAngle;
                startAngle = endAngle;
                endAngle = oldStart + 2d * Math.PI;
            }
        }

        /// <summary>
        /// Wraps an angle into [-π, π] by whole turns, leaving exactly π and -π as they are.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle > Math.PI)
                angle -= 2d * Math.PI;
            while (angle < -Math.PI)
                angle += 2d * Math.PI;
            return angle;
        }

        /// <summary>
        /// Returns the parts of an alignment lying farther than setback before and after a station,
        /// as approach ranges for the two legs. A side is null when the setback reaches or passes
        /// that end of the alignment. Example: alignment 0–200, station 50 and setback 12 give
        /// before 0–38 and after 62–200, while at station 10 before is null.
        /// </summary>
        private static object StationWindow(Alignment alignment, double station, double setback)
        {
            double start = alignment.StartingStation;
            double end = alignment.EndingStation;
            double before = Math.Max(start, station - setback);
            double after = Math.Min(end, station + setback);
            return new
            {
                station = Math.Round(station, 3),
                setbackM = Math.Round(setback, 2),
                before = start < station - setback
                    ? new { from = Math.Round(start, 3), to = Math.Round(before, 3), role = "approach-before" }
                    : null,
                after = end > station + setback
                    ? new { from = Math.Round(after, 3), to = Math.Round(end, 3), role = "approach-after" }
                    : null
            };
        }

        /// <summary>
        /// Finds where two alignment centerlines cross, tracing each as chords sampled every
        /// interval and testing every chord of one against every chord of the other. When they
        /// cross more than once, the hit nearest the average of the two polylines' middle vertices
        /// is kept. Example: two 1 km alignments at 2 m give about 500 chords each, so about
        /// 250,000 pairs are tested.
        /// </summary>
        private static Point3d? FindPlanIntersection(Alignment first, Alignment second, double interval)
        {
            // These polylines are never added to the database, so the using blocks dispose them.
            using (Polyline path1 = SampleOffset(first, 0d, first.StartingStation, first.EndingStation, interval))
            using (Polyline path2 = SampleOffset(second, 0d, second.StartingStation, second.EndingStation, interval))
            {
                Point3d? best = null;
                double bestDistance = double.MaxValue;
                Point3d mid1 = path1.GetPoint3dAt(path1.NumberOfVertices / 2);
                Point3d mid2 = path2.GetPoint3dAt(path2.NumberOfVertices / 2);
                Point3d reference = new Point3d((mid1.X + mid2.X) / 2d, (mid1.Y + mid2.Y) / 2d, 0d);

                for (int i = 0; i < path1.NumberOfVertices - 1; i++)
                {
                    using (Line segment1 = new Line(path1.GetPoint3dAt(i), path1.GetPoint3dAt(i + 1)))
                    {
                        for (int j = 0; j < path2.NumberOfVertices - 1; j++)
                        {
                            using (Line segment2 = new Line(path2.GetPoint3dAt(j), path2.GetPoint3dAt(j + 1)))
                            {
                                Point3dCollection hits = new Point3dCollection();
                                // OnBothOperands keeps only points that lie within both segments,
                                // so chords that pass near each other without touching produce no
                                // hit.
                                segment1.IntersectWith(segment2, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                                foreach (Point3d hit in hits)
                                {
                                    double distance = hit.DistanceTo(reference);
                                    // The strict comparison keeps the first of equally near hits,
                                    // such as one point reported by two chords that share a
                                    // vertex.
                                    if (distance < bestDistance)
                                    {
                                        bestDistance = distance;
                                        best = hit;
                                    }
                                }
                            }
                        }
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// StationOffset gives both the station and the offset of the point, and only the station
        /// is used.
        /// </summary>
        private static double StationAt(Alignment alignment, Point3d point)
        {
            double station = 0d;
            double offset = 0d;
            alignment.StationOffset(point.X, point.Y, ref station, ref offset);
            return station;
        }

        /// <summary>
        /// Samples like SampleOffset, but each vertex uses an offset interpolated by how far its
        /// station lies through the range. Example: 3.65 to 7.3 over 100–110 with a 2 m step puts
        /// the vertex at station 104 at ratio 0.4 and offset 5.11.
        /// </summary>
        private static Polyline SampleTaper(Alignment alignment, double offsetFrom, double offsetTo, double startStation, double endStation, double interval)
        {
            if (endStation <= startStation)
                throw new InvalidOperationException("endStation must be > startStation");
            RequireStep(interval, startStation, endStation);
            double length = endStation - startStation;
            Polyline polyline = new Polyline();
            int index = 0;
            for (double s = startStation; s - interval < endStation - 0.001; s += interval)
            {
                double sta = Math.Min(s, endStation);
                // ratio uses the clamped station, so the last vertex gets exactly offsetTo.
                double ratio = (sta - startStation) / length;
                double offset = offsetFrom + ratio * (offsetTo - offsetFrom);
                double x = 0d, y = 0d;
                alignment.PointLocation(sta, offset, ref x, ref y);
                polyline.AddVertexAt(index++, new Point2d(x, y), 0d, 0d, 0d);
            }
            if (polyline.NumberOfVertices < 2)
                throw new InvalidOperationException($"Could not sample taper on {alignment.Name} STA {startStation}ΓÇô{endStation}.");
            return polyline;
        }

        /// <summary>
        /// Rejects a step that is not positive, including NaN, and a step so small that adding it
        /// to either station leaves the value unchanged in floating point, which would stall the
        /// sampling loops. Example: 1e-12 added to station 1,000,000 is lost to rounding and
        /// throws.
        /// </summary>
        private static void RequireStep(double interval, double startStation, double endStation)
        {
            if (!(interval > 0d) || startStation + interval == startStation || endStation + interval == endStation)
                throw new ArgumentException("Sampling step must be positive and larger than the station resolution.");
        }

        /// <summary>
        /// Samples at startStation plus whole multiples of the interval, then one sample clamped
        /// to endStation unless the previous sample already lies within 0.001 of it. Example: 0–5
        /// with a step of 2 gives 0, 2, 4 and 5. Example: 0–4.0005 gives 0, 2 and 4.
        /// </summary>
        private static Polyline SampleOffset(Alignment alignment, double offset, double startStation, double endStation, double interval)
        {
            if (endStation <= startStation)
                throw new InvalidOperationException("endStation must be > startStation");
            RequireStep(interval, startStation, endStation);
            // The polyline is built in memory only, and callers either append it with AddPolyline
            // or dispose it. Its vertices are 2D, so elevation is dropped.
            Polyline polyline = new Polyline();
            int index = 0;
            for (double s = startStation; s - interval < endStation - 0.001; s += interval)
            {
                // The clamp pulls the final sample, which may overshoot, back onto
                // endStation.
                double sta = Math.Min(s, endStation);
                double x = 0d, y = 0d;
                alignment.PointLocation(sta, offset, ref x, ref y);
                polyline.AddVertexAt(index++, new Point2d(x, y), 0d, 0d, 0d);
            }
            // A span of 0.001 or less yields only the start vertex and ends here.
            if (polyline.NumberOfVertices < 2)
                throw new InvalidOperationException($"Could not sample alignment {alignment.Name} over STA {startStation}ΓÇô{endStation}.");
            return polyline;
        }

        /// <summary>
        /// Finds an alignment by name, comparing with spaces and hyphens removed and case ignored,
        /// and returns the first match in the order GetAlignmentIds lists them, or null. Example:
        /// "main st-1" matches an alignment named "Main St 1".
        /// </summary>
        private static Alignment FindAlignment(Transaction tr, string name)
        {
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                // An id that does not open as an Alignment is skipped by the as-cast.
                Alignment alignment = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                if (alignment != null
                    && string.Equals(alignment.Name.Replace(" ", "").Replace("-", ""), name.Replace(" ", "").Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                {
                    return alignment;
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps PointLocation, which fills its outputs by ref, so callers can use out variables.
        /// </summary>
        private static void PointAt(Alignment alignment, double station, double offset, out double x, out double y)
        {
            x = 0d;
            y = 0d;
            alignment.PointLocation(station, offset, ref x, ref y);
        }

        /// <summary>
        /// Builds a Line at Z 0 from plan coordinates, appends it to the given space, registers it
        /// with the transaction and sets its layer; the returned id supplies the handle reported to
        /// the caller.
        /// </summary>
        private static ObjectId AddLine(Transaction tr, BlockTableRecord space, double x1, double y1, double x2, double y2, string layer)
        {
            Line line = new Line(new Point3d(x1, y1, 0d), new Point3d(x2, y2, 0d));
            ObjectId id = space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            AcadHelpers.AssignLayer(line, layer, tr);
            return id;
        }

        /// <summary>
        /// Follows the same sequence as AddLine for a polyline that is already built, which the
        /// database owns once it is appended.
        /// </summary>
        private static ObjectId AddPolyline(Transaction tr, BlockTableRecord space, Polyline polyline, string layer)
        {
            ObjectId id = space.AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);
            AcadHelpers.AssignLayer(polyline, layer, tr);
            return id;
        }
    }
}
