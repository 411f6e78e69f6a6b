using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace CadTools
{
    /// <summary>
    /// Intersection channelized geometry tools.
    ///
    /// find_alignment_intersection — locates the plan crossing of two alignments and suggests tangent setbacks.
    /// draw_approach_leg      — draws one leg's centreline and EP lines over a station range.
    /// draw_tapered_leg       — approach leg that linearly interpolates offsets over a station range (taper nose).
    /// draw_curb_return       — fillets the two EP lines at a corner with a tangent arc.
    /// draw_stop_line         — draws a stop bar on a leg at a specified station.
    /// draw_pedestrian_crossing — draws crosswalk stripes upstream of the stop line.
    /// draw_channelizing_island — draws an island polygon between two offsets along an approach.
    /// analyze_lane_balance   — checks incoming vs outgoing lanes; reports imbalance.
    /// </summary>
    internal sealed class IntersectionDrawer
    {
        private const double DefaultSampleIntervalM  = 2.0;
        private const double DefaultCurbRadiusM      = 10.0;
        private const double DefaultLaneWidthM       = 3.65;
        private const double DefaultStopLineSetbackM = 1.5;
        private const double DefaultCrossingWidthM   = 4.0;
        private const double DefaultStripeWidthM     = 0.5;

        // ── Tool 0: find_alignment_intersection ───────────────────────────────

        /// <summary>
        /// Finds where two alignments cross in plan, the station of the crossing on each,
        /// the tangent directions there, the crossing angle and the tangent setback
        /// needed for a curb return of the given radius.
        /// </summary>
        public object FindAlignmentIntersection(JObject x)
        {
            // Either key spelling is accepted. The "alignmentName" form takes precedence when both
            // are present.
            string alName1 = JsonArgs.Str(x, "alignmentName1") ?? JsonArgs.Str(x, "alignment1");
            string alName2 = JsonArgs.Str(x, "alignmentName2") ?? JsonArgs.Str(x, "alignment2");
            if (string.IsNullOrWhiteSpace(alName1) || string.IsNullOrWhiteSpace(alName2))
                throw new ArgumentException("alignmentName1 and alignmentName2 required");

            double curbRadius     = JsonArgs.Dbl(x, "curbRadiusM") ?? 10.0;
            double sampleInterval = JsonArgs.Dbl(x, "sampleIntervalM") ?? 2.0;

            using var tx = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();

            var align1 = FindAlignment(tx, alName1)
                ?? throw new InvalidOperationException($"Alignment not found: {alName1}");
            var align2 = FindAlignment(tx, alName2)
                ?? throw new InvalidOperationException($"Alignment not found: {alName2}");

            // The crossing is searched on the sampled centrelines, so its position has chord error
            // within a sample interval on curves.
            Point3d ip = FindPlanIntersection(align1, align2, sampleInterval)
                ?? throw new InvalidOperationException($"No plan intersection found between '{alName1}' and '{alName2}'.");

            double sta1 = StationAtPoint(align1, ip);
            double sta2 = StationAtPoint(align2, ip);
            Vector3d tangent1 = GetTangentAt(align1, sta1);
            Vector3d tangent2 = GetTangentAt(align2, sta2);
            // AngleDeg returns the acute angle between the two tangents, so the result stays the
            // same when either alignment runs the opposite way.
            double angle = AngleDeg(tangent1, tangent2);

            // Setback from the crossing to the curb-return tangent point
            double halfAngle = (angle < 90 ? angle : 180 - angle) * Math.PI / 180.0 / 2.0;
            // The crossing angle here is folded into 0–90°, so the half angle runs from 0 to 45°.
            // Below 0.05 rad (about 2.9°), R / tan would grow without bound, so a fixed 2R is used
            // instead. Example: 90° with R = 10 gives 10 / tan 45° = 10 m. At 60° it gives 10 /
            // tan 30° = 17.32 m.
            double setback   = halfAngle > 0.05 ? curbRadius / Math.Tan(halfAngle) : curbRadius * 2.0;
            // The setback is never less than 1.2R. At 90° with R = 10, the 10 m from the line
            // above becomes 12 m.
            setback = Math.Max(setback, curbRadius * 1.2);

            tx.Commit();

            return new
            {
                success            = true,
                command            = "find_alignment_intersection",
                alignment1         = align1.Name,
                alignment2         = align2.Name,
                intersection       = new { x = Math.Round(ip.X, 3), y = Math.Round(ip.Y, 3) },
                station1           = Math.Round(sta1, 3),
                station2           = Math.Round(sta2, 3),
                crossingAngleDeg   = Math.Round(angle, 1),
                isPerpendicular    = angle >= 85 && angle <= 95,
                isSkewed           = angle < 75 || angle > 105,
                curbRadiusM        = curbRadius,
                tangentSetbackM    = Math.Round(setback, 2),
                tangent1           = new { x = Math.Round(tangent1.X, 6), y = Math.Round(tangent1.Y, 6) },
                tangent2           = new { x = Math.Round(tangent2.X, 6), y = Math.Round(tangent2.Y, 6) },
                normal1            = new { x = Math.Round(-tangent1.Y, 6), y = Math.Round(tangent1.X, 6) },
                normal2            = new { x = Math.Round(-tangent2.Y, 6), y = Math.Round(tangent2.X, 6) },
                approachStations1  = ApproachStationWindows(align1, sta1, setback),
                approachStations2  = ApproachStationWindows(align2, sta2, setback),
                workflow = new
                {
                    summary = "Use draw_approach_leg for each of the 4 legs with exact leftOffsetM/rightOffsetM. " +
                              "Then draw_curb_return for each corner — it reads tangent vectors from the EP handles directly. " +
                              "draw_stop_line and draw_pedestrian_crossing after all curb returns confirmed.",
                    steps = new[]
                    {
                        "1. analyze_lane_balance — confirm lane continuity before drawing",
                        "2. draw_approach_leg × 4 (one per leg, stationTo = intersectionSTA - tangentSetback)",
                        "3. draw_curb_return × 4 (geometric — tangent from EP handles, no cardinal-axis arcs)",
                        "4. draw_stop_line × up to 4 (each approach, setback from curb return tangent point)",
                        "5. draw_pedestrian_crossing × up to 4 (crosswalk stripes between stop lines)",
                        "6. Optional: draw_channelizing_island if lane balance or traffic volume requires it"
                    }
                }
            };
        }

        // ── Tool 1: draw_approach_leg ─────────────────────────────────────────

        /// <summary>
        /// Draws the channelized geometry for one approach leg of an intersection.
        ///
        /// Samples the alignment over the station range and creates:
        ///   - The centreline (offset 0).
        ///   - Left and right edge-of-pavement offset lines at the specified distances.
        ///
        /// The leg spans from stationFrom (upstream) to stationTo (at the corner).
        /// Call draw_curb_return separately for the corner fillet.
        /// </summary>
        public object DrawApproachLeg(JObject x)
        {
            string alName   = JsonArgs.Str(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationFrom = JsonArgs.Dbl(x, "stationFrom") ?? throw new ArgumentException("stationFrom required");
            double stationTo   = JsonArgs.Dbl(x, "stationTo")   ?? throw new ArgumentException("stationTo required");
            // This rejects legs shorter than 0.5 m in either direction before any drawing work.
            if (Math.Abs(stationTo - stationFrom) < 0.5)
                throw new ArgumentException("stationFrom and stationTo must span at least 0.5 m");

            // Lane geometry
            double? leftOffset  = JsonArgs.Dbl(x, "leftOffsetM");
            double? rightOffset = JsonArgs.Dbl(x, "rightOffsetM");
            int?    laneCount   = JsonArgs.Int(x, "laneCount");
            double  laneWidth   = JsonArgs.Dbl(x, "laneWidthM") ?? 3.65;

            // Resolve offsets from lane count if not explicitly given
            if (leftOffset == null && rightOffset == null)
            {
                // With no offsets given, the total width is split evenly. The default of 4 lanes ×
                // 3.65 m gives 7.30 m on each side.
                double half = (laneCount ?? 4) * laneWidth / 2.0;
                leftOffset  = half;
                rightOffset = half;
            }
            else
            {
                // With one offset given, the missing side gets laneCount × laneWidth (default 2 ×
                // 3.65 = 7.30 m) as its full width, not half of a total.
                leftOffset  ??= (laneCount ?? 2) * laneWidth;
                rightOffset ??= (laneCount ?? 2) * laneWidth;
            }

            // Sampling
            double sampleInterval = JsonArgs.Dbl(x, "sampleIntervalM") ?? 2.0;

            // Layers
            string centerLayer = JsonArgs.Str(x, "centerLayer") ?? "C-ROAD-CL";
            string edgeLayer   = JsonArgs.Str(x, "edgeLayer")   ?? "C-ROAD-EP";
            bool   drawCenter  = JsonArgs.Bool(x, "drawCenterline", true);
            bool   drawEdges   = JsonArgs.Bool(x, "drawEdges", true);

            // Label
            string legLabel = JsonArgs.Str(x, "legLabel") ?? "approach";

            // Station order is normalized so a leg can be given in either direction. Sampling
            // always runs from low to high station.
            double staMin = Math.Min(stationFrom, stationTo);
            double staMax = Math.Max(stationFrom, stationTo);

            var db    = AcadHelpers.ActiveDatabase();
            var tm    = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var align = FindAlignment(tx, alName)
                ?? throw new InvalidOperationException($"Alignment not found: {alName}");

            var bt  = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms  = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var handlesCreated = new Dictionary<string, object>
            {
                ["alignmentName"] = alName,
                ["legLabel"]      = legLabel,
                ["stationFrom"]   = Math.Round(staMin, 3),
                ["stationTo"]     = Math.Round(staMax, 3),
                ["leftOffsetM"]   = leftOffset,
                ["rightOffsetM"]  = rightOffset
            };

            // Draw centreline (in alignment space, offset = 0)
            if (drawCenter)
            {
                var centerLine = SampleAlignment(align, 0.0, staMin, staMax, sampleInterval);
                string clH = AcadHelpers.HandleFromId(CreatePolyline(tx, ms, centerLine, centerLayer));
                handlesCreated["centerlineHandle"] = clH;
            }

            if (drawEdges)
            {
                // Left offsets are passed as negative values to the alignment's station/offset
                // calls.
                var leftEdge  = SampleAlignment(align, -leftOffset.Value, staMin, staMax, sampleInterval);
                var rightEdge = SampleAlignment(align, +rightOffset.Value, staMin, staMax, sampleInterval);
                string leftH  = AcadHelpers.HandleFromId(CreatePolyline(tx, ms, leftEdge,  edgeLayer));
                string rightH = AcadHelpers.HandleFromId(CreatePolyline(tx, ms, rightEdge, edgeLayer));
                handlesCreated["leftEdgeHandle"]  = leftH;
                handlesCreated["rightEdgeHandle"] = rightH;

                // Tip of each EP line at the stationTo end of the leg.
                bool forward = stationTo > stationFrom;
                Point3d leftTip  = forward ? leftEdge.GetPoint3dAt(leftEdge.NumberOfVertices - 1)   : leftEdge.GetPoint3dAt(0);
                Point3d rightTip = forward ? rightEdge.GetPoint3dAt(rightEdge.NumberOfVertices - 1) : rightEdge.GetPoint3dAt(0);
                handlesCreated["leftEdgeTipXY"]  = new { x = Math.Round(leftTip.X,  3), y = Math.Round(leftTip.Y,  3) };
                handlesCreated["rightEdgeTipXY"] = new { x = Math.Round(rightTip.X, 3), y = Math.Round(rightTip.Y, 3) };
            }

            tx.Commit();

            return new
            {
                success   = true,
                command   = "draw_approach_leg",
                geometry  = handlesCreated,
                note      = $"Drew {legLabel} on {alName} STA {staMin:F2}–{staMax:F2}. " +
                             $"Left EP at -{leftOffset:F2} m, right EP at +{rightOffset:F2} m. " +
                             "Pass leftEdgeHandle + rightEdgeHandle to draw_curb_return at the corner."
            };
        }

        public object DrawApproachLegHandler(JObject x)
        {
            return DrawApproachLeg(x);
        }

        // ── Tool 1b: draw_tapered_leg ─────────────────────────────────────────

        /// <summary>
        /// Draws an approach leg whose offset changes linearly with station (taper nose / TWLTL).
        ///
        /// Typical use: a real lane or shoulder transitions to its offset value over a station
        /// range, rather than starting abruptly. With straightLine (default) each edge is a single
        /// line between the offset points at both ends; otherwise the alignment is sampled at
        /// sampleIntervalM steps and the offset is interpolated linearly with station.
        ///
        /// Example one-sided TWLTL: leftOffsetFromM=3.65, leftOffsetToM=1.825, rightOffsetFromM=1.825, rightOffsetToM=3.65.
        /// Example island taper:    leftOffsetFromM=1.825, leftOffsetToM=3.65 (right edge free).
        /// </summary>
        public object DrawTaperedLeg(JObject x)
        {
            string alName   = JsonArgs.Str(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationFrom = JsonArgs.Dbl(x, "stationFrom") ?? throw new ArgumentException("stationFrom required");
            double stationTo   = JsonArgs.Dbl(x, "stationTo")   ?? throw new ArgumentException("stationTo required");
            if (Math.Abs(stationTo - stationFrom) < 0.5)
                throw new ArgumentException("stationFrom and stationTo must span at least 0.5 m");

            double? leftFrom  = JsonArgs.Dbl(x, "leftOffsetFromM");
            double? leftTo    = JsonArgs.Dbl(x, "leftOffsetToM");
            double? rightFrom = JsonArgs.Dbl(x, "rightOffsetFromM");
            double? rightTo   = JsonArgs.Dbl(x, "rightOffsetToM");

            // Each edge is drawn by default only when at least one of its offsets was supplied. An
            // explicit flag overrides that.
            bool drawLeft  = JsonArgs.Bool(x, "drawLeftEdge", leftFrom != null || leftTo != null);
            bool drawRight = JsonArgs.Bool(x, "drawRightEdge", rightFrom != null || rightTo != null);

            if (!drawLeft && !drawRight)
                throw new ArgumentException("Provide left and/or right offset from/to values.");

            if (drawLeft)
            {
                // A missing end copies the other end, so supplying one value gives a constant
                // offset. The throw fires only when drawing is forced with neither value given.
                leftFrom ??= leftTo ?? throw new ArgumentException("leftOffsetFromM or leftOffsetToM required when drawLeftEdge");
                leftTo   ??= leftFrom;
            }
            if (drawRight)
            {
                rightFrom ??= rightTo ?? throw new ArgumentException("rightOffsetFromM or rightOffsetToM required when drawRightEdge");
                rightTo   ??= rightFrom;
            }

            bool straightLine = JsonArgs.Bool(x, "straightLine", true);
            double sampleInterval = JsonArgs.Dbl(x, "sampleIntervalM") ?? 2.0;

            string layer    = JsonArgs.Str(x, "edgeLayer") ?? "C-ROAD-EP";
            string legLabel = JsonArgs.Str(x, "legLabel") ?? "taper";

            double staMin = Math.Min(stationFrom, stationTo);
            double staMax = Math.Max(stationFrom, stationTo);

            var db = AcadHelpers.ActiveDatabase();
            var tm = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var align = FindAlignment(tx, alName)
                ?? throw new InvalidOperationException($"Alignment not found: {alName}");

            var bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var created = new Dictionary<string, object>
            {
                ["alignmentName"]  = alName,
                ["legLabel"]       = legLabel,
                ["stationFrom"]    = Math.Round(staMin, 3),
                ["stationTo"]      = Math.Round(staMax, 3),
                ["taperLengthM"]   = Math.Round(staMax - staMin, 3),
                ["straightLine"]   = straightLine
            };

            if (drawLeft)
            {
                created["leftOffsetFromM"] = leftFrom;
                created["leftOffsetToM"]   = leftTo;
                if (straightLine)
                {
                    double X0, Y0, X1, Y1;
                    // The straight-line mode uses just the two end points, so on a curved
                    // alignment the edge is a chord, not an offset curve.
                    PointAt(align, staMin, -leftFrom.Value, out X0, out Y0);
                    PointAt(align, staMax, -leftTo.Value,   out X1, out Y1);
                    string leftH = AcadHelpers.HandleFromId(CreateLine(tx, ms, X0, Y0, X1, Y1, layer));
                    created["leftEdgeHandle"] = leftH;
                }
                else
                {
                    // The offset signs match DrawApproachLeg: left is negative, right is positive.
                    var leftPl = SampleTaperedAlignment(align, -leftFrom.Value, -leftTo.Value,
                                                         staMin, staMax, sampleInterval);
                    string leftH = AcadHelpers.HandleFromId(CreatePolyline(tx, ms, leftPl, layer));
                    created["leftEdgeHandle"] = leftH;
                }
            }

            if (drawRight)
            {
                created["rightOffsetFromM"] = rightFrom;
                created["rightOffsetToM"]   = rightTo;
                if (straightLine)
                {
                    double X0, Y0, X1, Y1;
                    PointAt(align, staMin, rightFrom.Value, out X0, out Y0);
                    PointAt(align, staMax, rightTo.Value,   out X1, out Y1);
                    string rightH = AcadHelpers.HandleFromId(CreateLine(tx, ms, X0, Y0, X1, Y1, layer));
                    created["rightEdgeHandle"] = rightH;
                }
                else
                {
                    var rightPl = SampleTaperedAlignment(align, rightFrom.Value, rightTo.Value,
                                                          staMin, staMax, sampleInterval);
                    string rightH = AcadHelpers.HandleFromId(CreatePolyline(tx, ms, rightPl, layer));
                    created["rightEdgeHandle"] = rightH;
                }
            }

            tx.Commit();

            return new
            {
                success  = true,
                command  = "draw_tapered_leg",
                geometry = created,
                note     = $"Drew {legLabel} taper on {alName} STA {staMin:F2}–{staMax:F2}. " +
                            "Offset ramps linearly with station (1:10 taper = 10 m per 1 m lateral change)."
            };
        }

        // ── Tool 2: draw_curb_return ──────────────────────────────────────────

        /// <summary>
        /// Curb-return arc fillet.
        ///
        /// Given the two EP lines that converge at an approach corner:
        ///   - For each EP line, picks the endpoint closer to the midpoint of the other EP line.
        ///   - Reads the tangent of each EP line at that endpoint.
        ///   - Offsets each EP line by the radius toward the other; the arc centre is where
        ///     the two offset lines meet.
        ///   - Projects the centre onto each EP line to get the tangent points.
        ///
        /// The EP lines are left untouched; the result lists the points to break them at.
        /// </summary>
        public object DrawCurbReturn(JObject x)
        {
            string ep1H = JsonArgs.Str(x, "ep1Handle") ?? throw new ArgumentException("ep1Handle required (EP line from first approach leg ending at corner)");
            string ep2H = JsonArgs.Str(x, "ep2Handle") ?? throw new ArgumentException("ep2Handle required (EP line from second approach leg ending at corner)");

            double curbRadius = JsonArgs.Dbl(x, "radius") ?? 10.0;
            string layer      = JsonArgs.Str(x, "layer") ?? "C-ROAD-EP";
            string cornerLabel= JsonArgs.Str(x, "cornerLabel") ?? "corner";

            var db     = AcadHelpers.ActiveDatabase();
            var tm     = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var bt    = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms    = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Any curve type is accepted as an EP line, including polylines, lines and arcs drawn
            // by the other tools.
            var ep1Curve = tx.GetObject(AcadHelpers.IdFromHandle(ep1H), OpenMode.ForRead) as Curve
                ?? throw new InvalidOperationException($"ep1Handle {ep1H} is not a curve.");
            var ep2Curve = tx.GetObject(AcadHelpers.IdFromHandle(ep2H), OpenMode.ForRead) as Curve
                ?? throw new InvalidOperationException($"ep2Handle {ep2H} is not a curve.");

            // Start or end point of each EP line — pick closest to the other EP line
            var p1 = PickCorrectEndPoint(ep1Curve, ep2Curve);
            var p2 = PickCorrectEndPoint(ep2Curve, ep1Curve);

            // Tangent direction at each endpoint, pointing out past the endpoint
            var tangent1 = LineTangentAtEndpoint(ep1Curve, p1, true);
            var tangent2 = LineTangentAtEndpoint(ep2Curve, p2, true);

            // Normals pointing toward the other EP endpoint
            var normal1 = FlipTowardCenter(tangent1, p1, p2);
            var normal2 = FlipTowardCenter(tangent2, p2, p1);

            // Offset each EP line by the radius; the arc centre is where the offsets meet
            var offset1Start = p1 + normal1 * curbRadius;
            // The 50 m length only fixes a second point. LineLineIntersection treats both as
            // infinite lines, so the length does not limit where the centre can fall.
            var offset1End   = offset1Start + tangent1.Negate() * 50.0;
            var offset2Start = p2 + normal2 * curbRadius;
            var offset2End   = offset2Start + tangent2.Negate() * 50.0;

            // A null result means the offset lines are parallel (cross product below 1e-9), for
            // example two EP lines running in the same direction.
            var center = LineLineIntersection(offset1Start, offset1End, offset2Start, offset2End)
                ?? throw new InvalidOperationException("Could not compute arc centre — EP lines may be parallel or nearly so.");

            // The projection assumes a unit direction. LineTangentAtEndpoint returns a normalized
            // vector or the X axis.
            var tangentPoint1 = ProjectOntoLine(center, p1, tangent1);
            var tangentPoint2 = ProjectOntoLine(center, p2, tangent2);

            double startAngle = Math.Atan2(tangentPoint1.Y - center.Y, tangentPoint1.X - center.X);
            double endAngle   = Math.Atan2(tangentPoint2.Y - center.Y, tangentPoint2.X - center.X);
            // Atan2 angles alone do not say which of the two arcs between the tangent points is
            // meant. This picks the one facing the corner.
            OrientArcAngles(ref startAngle, ref endAngle, center, p1, p2);

            // AutoCAD arcs always sweep counter-clockwise from the start angle to the end angle,
            // which is why the angles are reordered above.
            var arc = new AcDb.Arc(center, curbRadius, startAngle, endAngle);
            var arcId = ms.AppendEntity(arc);
            tx.AddNewlyCreatedDBObject(arc, true);
            AcadHelpers.AssignLayer(arc, layer, tx);

            tx.Commit();

            return new
            {
                success        = true,
                command        = "draw_curb_return",
                cornerLabel    = cornerLabel,
                handle         = AcadHelpers.HandleFromId(arcId),
                center         = new { x = Math.Round(center.X, 3), y = Math.Round(center.Y, 3) },
                radius         = curbRadius,
                tangentPoint1  = new { x = Math.Round(tangentPoint1.X, 3), y = Math.Round(tangentPoint1.Y, 3) },
                tangentPoint2  = new { x = Math.Round(tangentPoint2.X, 3), y = Math.Round(tangentPoint2.Y, 3) },
                startAngleDeg  = Math.Round(startAngle * 180.0 / Math.PI, 2),
                endAngleDeg    = Math.Round(endAngle * 180.0 / Math.PI, 2),
                note           = "EP lines extend past tangent points. Use break on each EP handle at tangentPoint1/2 to trim to exact arc tangent.",
                trimCommands   = new
                {
                    ep1 = $"break ep1Handle at tangentPoint1 ({tangentPoint1.X:F3},{tangentPoint1.Y:F3})",
                    ep2 = $"break ep2Handle at tangentPoint2 ({tangentPoint2.X:F3},{tangentPoint2.Y:F3})"
                }
            };
        }

        // ── Tool 3: draw_stop_line ────────────────────────────────────────────

        /// <summary>
        /// Draws a stop line (bold perpendicular bar across all approach lanes)
        /// at the specified station, perpendicular to the approach alignment.
        /// </summary>
        public object DrawStopLine(JObject x)
        {
            string alName    = JsonArgs.Str(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double station   = JsonArgs.Dbl(x, "station") ?? throw new ArgumentException("station required — typically tangentPoint station minus setback");
            double leftOffset  = JsonArgs.Dbl(x, "leftOffsetM")  ?? 3.65;
            double rightOffset = JsonArgs.Dbl(x, "rightOffsetM") ?? 7.30;
            double setbackFromCurbReturn = JsonArgs.Dbl(x, "setbackFromCurbReturnM") ?? 1.5;
            string layer     = JsonArgs.Str(x, "layer") ?? "C-ROAD-MARK";
            // Upstream is away from intersectionStation (the crossing's station on this alignment,
            // as find_alignment_intersection reports it); without it, toward lower stations.
            double upstream  = JsonArgs.Dbl(x, "intersectionStation") < station ? 1.0 : -1.0;

            // Apply setback: pull stop line back from curb return tangent point
            station += upstream * setbackFromCurbReturn;

            var db    = AcadHelpers.ActiveDatabase();
            var tm    = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var align = FindAlignment(tx, alName)
                ?? throw new InvalidOperationException($"Alignment not found: {alName}");

            var bt  = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms  = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Endpoints: perpendicular at exact station
            // Stop line is a bar across the full roadway width
            double sx0 = 0, sy0 = 0, sx1 = 0, sy1 = 0;
            // A negative offset is left of the alignment, so the bar spans from −leftOffset to
            // +rightOffset across the alignment's normal at this station.
            align.PointLocation(station, -leftOffset,  ref sx0, ref sy0);
            align.PointLocation(station,  rightOffset, ref sx1, ref sy1);

            var stopLine = new Line(
                new Point3d(sx0, sy0, 0),
                new Point3d(sx1, sy1, 0));
            var lineId = ms.AppendEntity(stopLine);
            tx.AddNewlyCreatedDBObject(stopLine, true);
            AcadHelpers.AssignLayer(stopLine, layer, tx);
            tx.Commit();

            return new
            {
                success       = true,
                command       = "draw_stop_line",
                alignmentName = alName,
                station       = Math.Round(station, 3),
                handle        = AcadHelpers.HandleFromId(lineId),
                start         = new { x = Math.Round(sx0, 3), y = Math.Round(sy0, 3) },
                end           = new { x = Math.Round(sx1, 3), y = Math.Round(sy1, 3) },
                layer
            };
        }

        // ── Tool 4: draw_pedestrian_crossing ──────────────────────────────────

        /// <summary>
        /// Draws pedestrian crossing stripes as a series of closed rectangles
        /// over a band of crossingWidthM upstream of the stop line station.
        /// </summary>
        public object DrawPedestrianCrossing(JObject x)
        {
            string alName       = JsonArgs.Str(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double station      = JsonArgs.Dbl(x, "station") ?? throw new ArgumentException("station required");
            double leftOffset   = JsonArgs.Dbl(x, "leftOffsetM")  ?? 3.65;
            double rightOffset  = JsonArgs.Dbl(x, "rightOffsetM") ?? 7.30;
            double crossingWidth = JsonArgs.Dbl(x, "crossingWidthM") ?? 4.0;
            double stripeWidth   = JsonArgs.Dbl(x, "stripeWidthM") ?? 0.5;
            double stripeGap    = JsonArgs.Dbl(x, "stripeGapM")  ?? 0.5;
            string layer        = JsonArgs.Str(x, "layer") ?? "C-ROAD-MARK";
            double setbackFromStopLine = JsonArgs.Dbl(x, "setbackFromStopLineM") ?? 0.5;
            // Upstream is away from intersectionStation, as in draw_stop_line; without it, toward
            // lower stations.
            double upstream = JsonArgs.Dbl(x, "intersectionStation") < station ? 1.0 : -1.0;

            // Offset crossing stripes UPSTREAM (toward the arm) so they never
            // overlap the intersection box.
            station += upstream * setbackFromStopLine;

            // The band runs upstream from the already shifted station. Example: station 100,
            // setback 0.5 and width 4 give a band from 95.5 to 99.5. With 0.5 m stripes and 0.5 m
            // gaps that is four stripes, starting at 95.5, 96.5, 97.5 and 98.5.
            var stationEnd = station + upstream * crossingWidth;
            var step = stripeWidth + stripeGap;
            // If the step is so small next to the station that adding it leaves the value
            // unchanged, the stripe loop below would never advance. This rejects that case as well
            // as a zero, negative or NaN step.
            if (!(step > 0) || stationEnd + step <= stationEnd || station + step <= station)
                throw new ArgumentException("stripeWidthM + stripeGapM must be a positive distance");

            var db    = AcadHelpers.ActiveDatabase();
            var tm    = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var align = FindAlignment(tx, alName)
                ?? throw new InvalidOperationException($"Alignment not found: {alName}");

            var bt  = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms  = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var handles = new List<string>();

            // Stripes run perpendicular to approach (like a real crosswalk)
            // Full width between curb lines = left + right offset
            double leftExtent  = leftOffset;
            double rightExtent = rightOffset;

            // Draw successive stripe rectangles from the band's lower station to its higher one
            double staPos = Math.Min(stationEnd, station);
            // A stripe starts only while its leading edge is below the band's higher station. Its
            // full stripeWidth is drawn even if that carries it past that end.
            while (staPos < Math.Max(stationEnd, station))
            {
                // Stripe: rectangle perpendicular to approach, from left edge to right edge
                // This makes each stripe run ACROSS the approach width, not along it
                double lx0 = 0, ly0 = 0, lx1 = 0, ly1 = 0;
                double rx0 = 0, ry0 = 0, rx1 = 0, ry1 = 0;

                align.PointLocation(staPos,       -leftExtent,  ref lx0, ref ly0);
                align.PointLocation(staPos,        rightExtent, ref rx0, ref ry0);
                align.PointLocation(staPos + stripeWidth, -leftExtent,  ref lx1, ref ly1);
                align.PointLocation(staPos + stripeWidth,  rightExtent, ref rx1, ref ry1);

                var stripe = new Polyline();
                stripe.AddVertexAt(0, new Point2d(lx0, ly0), 0, 0, 0);
                stripe.AddVertexAt(1, new Point2d(rx0, ry0), 0, 0, 0);
                stripe.AddVertexAt(2, new Point2d(rx1, ry1), 0, 0, 0);
                stripe.AddVertexAt(3, new Point2d(lx1, ly1), 0, 0, 0);
                stripe.Closed = true;
                var stripId = ms.AppendEntity(stripe);
                tx.AddNewlyCreatedDBObject(stripe, true);
                AcadHelpers.AssignLayer(stripe, layer, tx);
                handles.Add(AcadHelpers.HandleFromId(stripId));

                staPos += step;
            }

            tx.Commit();

            return new
            {
                success       = true,
                command       = "draw_pedestrian_crossing",
                alignmentName = alName,
                stationStart  = Math.Round(station,   3),
                stationEnd    = Math.Round(stationEnd, 3),
                stripeCount   = handles.Count,
                handles,
                layer
            };
        }

        // ── Tool 5: draw_channelizing_island ──────────────────────────────────

        /// <summary>
        /// Draws a channelizing island outline as a closed polygon between two
        /// offsets from the alignment, over the station range from tip to base.
        /// </summary>
        public object DrawChannelizingIsland(JObject x)
        {
            string alName      = JsonArgs.Str(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            double stationTip  = JsonArgs.Dbl(x, "stationTip") ?? throw new ArgumentException("stationTip required — station at the nose of the island");
            double stationBase = JsonArgs.Dbl(x, "stationBase") ?? throw new ArgumentException("stationBase required — station at the wide end of the island");
            double leftEdge    = JsonArgs.Dbl(x, "leftEdgeFromCLM") ?? 3.65;
            double rightEdge   = JsonArgs.Dbl(x, "rightEdgeFromCLM") ?? 7.30;
            double islandWidth = JsonArgs.Dbl(x, "islandWidthM") ?? 1.50;
            string layer       = JsonArgs.Str(x, "layer") ?? "C-ROAD-ISLAND";
            string side        = JsonArgs.Str(x, "side") ?? "right";            // which side the island is on

            // Negative offset = left of alignment.
            // Left island: from leftEdge out to leftEdge + islandWidth on the left.
            // Right island: from rightEdge out to rightEdge + islandWidth on the right.
            double islandLeft  = side == "left" ? -(leftEdge + islandWidth) : rightEdge;
            double islandRight = side == "left" ? -leftEdge : rightEdge + islandWidth;

            var db    = AcadHelpers.ActiveDatabase();
            var tm    = db.TransactionManager;
            using var tx = tm.StartTransaction();

            var align = FindAlignment(tx, alName)
                ?? throw new InvalidOperationException($"Alignment not found: {alName}");

            var bt  = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms  = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            double sta0 = Math.Min(stationTip, stationBase);
            double sta1 = Math.Max(stationTip, stationBase);
            // The outline is sampled every 2 m regardless of any sampleIntervalM.
            double step = 2.0;

            // Build polygon: one side up, the other side back down
            var polyline = new Polyline();
            int vCount = 0;

            // First side — sweep along one offset
            double sPos = sta0;
            double pointX = 0, pointY = 0;
            // This sweeps forward along one face; the last sample, clamped to sta1, is taken
            // unless the one before already lies within 0.001 of it.
            while (sPos - step < sta1 - 0.001)
            {
                double sClamped = Math.Min(sPos, sta1);
                pointX = 0; pointY = 0;
                align.PointLocation(sClamped, islandLeft, ref pointX, ref pointY);
                polyline.AddVertexAt(vCount++, new Point2d(pointX, pointY), 0, 0, 0);
                sPos += step;
            }

            // Second side — sweep back along the other offset
            double sNegStart = sta1;
            // This sweeps back along the other face from sta1, so the vertices run around the
            // outline and the closed polyline does not cross itself.
            while (sNegStart + step > sta0 + 0.001)
            {
                double sClamped = Math.Max(sNegStart, sta0);
                pointX = 0; pointY = 0;
                align.PointLocation(sClamped, islandRight, ref pointX, ref pointY);
                polyline.AddVertexAt(vCount++, new Point2d(pointX, pointY), 0, 0, 0);
                sNegStart -= step;
            }

            // Closing joins the last vertex of the return sweep to the first vertex of the forward
            // sweep, which forms the nose end.
            polyline.Closed = true;
            var polyId = ms.AppendEntity(polyline);
            tx.AddNewlyCreatedDBObject(polyline, true);
            AcadHelpers.AssignLayer(polyline, layer, tx);
            tx.Commit();

            return new
            {
                success         = true,
                command         = "draw_channelizing_island",
                alignmentName   = alName,
                side,
                stationTip      = Math.Round(stationTip, 3),
                stationBase     = Math.Round(stationBase, 3),
                islandWidthM    = islandWidth,
                handle          = AcadHelpers.HandleFromId(polyId),
                layer,
                note            = "Island outline drawn. Add hatching with create_hatch on the island handle."
            };
        }

        // ── Tool 6: analyze_lane_balance ─────────────────────────────────────

        /// <summary>
        /// Checks lane balance at an intersection or junction.
        /// Input: array of approach arms with lane counts and optional turn lanes.
        /// Returns: report with imbalances and recommended fixes.
        /// </summary>
        public object AnalyzeLaneBalance(JObject x)
        {
            var approaches = x["approaches"] as JArray
                ?? throw new ArgumentException("approaches[] required");

            var results = new List<object>();
            int totalIn  = 0;
            int totalOut = 0;
            var issues   = new List<string>();
            var fixes    = new List<string>();

            // Each array element must be a JSON object. Any other element fails the cast.
            foreach (JObject arm in approaches)
            {
                string label    = arm["label"]?.ToString() ?? "?";
                // A missing lanesIn or lanesOut counts as 1 lane.
                int    lanesIn  = arm["lanesIn"]?.Value<int>() ?? 1;
                int    lanesOut = arm["lanesOut"]?.Value<int>() ?? 1;
                double width    = arm["laneWidthM"]?.Value<double>() ?? 3.65;

                totalIn  += lanesIn;
                totalOut += lanesOut;

                results.Add(new { label, lanesIn, lanesOut, width });
            }

            // Only the totals across all arms are compared. Individual arms may differ between
            // lanes in and lanes out while the intersection still reports as balanced.
            if (totalIn != totalOut)
            {
                issues.Add($"Lane imbalance: {totalIn} lanes entering vs {totalOut} lanes exiting the intersection box. " +
                           "Lanes must balance across all arms (incoming + turn = outgoing).");
                if (totalIn > totalOut)
                    fixes.Add("Add storage/turn lane or receiving lane on an outgoing arm.");
                else
                    fixes.Add("Reduce outgoing lanes or add an incoming lane or turn lane.");
            }
            else
            {
                fixes.Add("Lane balance OK — total incoming equals total outgoing.");
            }

            // An arm with 2+ turn lanes calls for channelization
            bool needsChannelization = false;
            foreach (JToken arm in approaches)
            {
                var turnArray = ((JObject)arm)["turnLanes"] as JArray;
                // Only the count of entries in turnLanes matters, not their content. Two or more
                // on any single arm sets the recommendation.
                if (turnArray != null && turnArray.Count >= 2)
                {
                    needsChannelization = true;
                    break;
                }
            }
            if (needsChannelization)
                fixes.Add("Channelizing island recommended: multiple turn lanes require physical separation.");

            return new
            {
                success       = true,
                command       = "analyze_lane_balance",
                approaches    = results,
                totalIncoming = totalIn,
                totalOutgoing = totalOut,
                balanced      = totalIn == totalOut,
                channelizeRec = needsChannelization,
                issues,
                fixes,
                note = new[]
                {
                    "Each turning movement (left, right, through, U-turn) must have a receiving lane.",
                    "A dedicated right-turn lane does NOT need a receiving lane if channelized (slip lane).",
                    "Left-turn lanes require a storage length: 1 car = 7.5 m; allow 2–5 cars minimum.",
                    "Right-turn slip lanes with R ≥ 25 m can be free-flow (no stop line)."
                }
            };
        }

        // ── Alignment / CAD helpers ───────────────────────────────────────────

        private static Vector3d GetTangentAt(Alignment al, double sta)
        {
            // Sample tangent at a tiny offset along the alignment
            double delta = 0.5;
            // The samples are clamped to the alignment's range, so at either end the tangent comes
            // from a one-sided 0.5 m difference.
            double staA = Math.Max(al.StartingStation, sta - delta);
            double staB = Math.Min(al.EndingStation,   sta + delta);

            double xA = 0, yA = 0, xB = 0, yB = 0;
            al.PointLocation(staA, 0, ref xA, ref yA);
            al.PointLocation(staB, 0, ref xB, ref yB);

            var dir = new Vector3d(xB - xA, yB - yA, 0);
            // Coincident samples, such as on a zero-length range, fall back to the X axis instead
            // of normalizing a zero vector.
            return dir.Length > 1e-9 ? dir.GetNormal() : Vector3d.XAxis;
        }

        private static double AngleDeg(Vector3d a, Vector3d b)
        {
            double dot = a.DotProduct(b);
            // Rounding can push the dot product of two unit vectors slightly past ±1, and
            // Math.Acos returns NaN out there, so it is clamped first.
            double deg = Math.Acos(Math.Max(-1, Math.Min(1, dot))) * 180.0 / Math.PI;
            // The angle is folded so that lines crossing at 120° and at 60° both report 60°.
            return deg > 90 ? 180 - deg : deg;
        }

        /// <summary>
        /// Picks which endpoint of an EP line is closer to the midpoint of the other EP line.
        /// </summary>
        private static Point3d PickCorrectEndPoint(Curve curve, Curve other)
        {
            // This is the midpoint of the chord between the other line's endpoints, not its
            // midpoint along the curve. On a strongly curved EP line the two can differ.
            var half = other.StartPoint.GetVectorTo(other.EndPoint).DivideBy(2.0);
            var otherMid = other.StartPoint + half;
            var startDist = curve.StartPoint.DistanceTo(otherMid);
            var endDist = curve.EndPoint.DistanceTo(otherMid);
            return startDist < endDist ? curve.StartPoint : curve.EndPoint;
        }

        private static Vector3d LineTangentAtEndpoint(Curve curve, Point3d pt, bool outward)
        {
            // Find the parameter t at this point
            double docParam = curve.GetParameterAtPoint(
                curve.GetClosestPointTo(pt, false));

            var deriv = curve.GetFirstDerivative(docParam);
            if (deriv.Length < 1e-9) return Vector3d.XAxis;

            var t = deriv.GetNormal();

            // Flip if pt is StartPoint (derivative points INTO the curve at start)
            if (pt.DistanceTo(curve.EndPoint) >= pt.DistanceTo(curve.StartPoint))
                t = t.Negate();

            if (!outward)
                t = t.Negate();

            return t;
        }

        /// <summary>
        /// Returns the normal of a tangent vector that points toward the reference point.
        /// </summary>
        private static Vector3d FlipTowardCenter(Vector3d tangent, Point3d p, Point3d reference)
        {
            // These are the two candidate normals, rotated +90° and −90° from the tangent. The one
            // with the larger dot product toward the reference is returned.
            var perp = new Vector3d(-tangent.Y, tangent.X, 0);
            var inward = new Vector3d(tangent.Y, -tangent.X, 0);
            var toReference = p.GetVectorTo(reference).GetNormal();
            double dotPerp = perp.DotProduct(toReference);
            double dotInward = inward.DotProduct(toReference);
            return dotPerp > dotInward ? perp : inward;
        }

        private static Point3d? LineLineIntersection(
            Point3d p0, Point3d p1,   // two points on line 1
            Point3d p2, Point3d p3)   // two points on line 2
        {
            // p0+p1 defines a line in direction d1
            // p2+p3 defines a line in direction d2
            // Returns intersection or null if parallel
            var d1 = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0);
            var d2 = new Vector3d(p3.X - p2.X, p3.Y - p2.Y, 0);

            // This is the 2D cross product of the two directions. Near zero means parallel or
            // degenerate, such as two identical points.
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-9) return null; // parallel — no intersection

            // Cramer's rule for p0 + t·d1 = p2 + u·d2 solved for t. Only t is needed to locate the
            // point.
            double t = ((p2.X - p0.X) * d2.Y - (p2.Y - p0.Y) * d2.X) / cross;
            return new Point3d(p0.X + t * d1.X, p0.Y + t * d1.Y, 0);
        }

        /// <summary>
        /// Foot of the perpendicular from a point onto the line through origin along dir.
        /// </summary>
        private static Point3d ProjectOntoLine(Point3d point, Point3d origin, Vector3d dir)
        {
            double t = (point - origin).DotProduct(dir);
            return origin + dir * t;
        }

        /// <summary>
        /// Orders the arc angles so the arc sweeps counter-clockwise through the side
        /// facing the midpoint of the two EP endpoints.
        /// </summary>
        private static void OrientArcAngles(ref double startAngle, ref double endAngle,
                                            Point3d center, Point3d p1, Point3d p2)
        {
            var mid = new Point3d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, 0);
            double midAngle = Math.Atan2(mid.Y - center.Y, mid.X - center.X);

            // The end angle is unwrapped so that end ≥ start. The sweep is then the
            // counter-clockwise arc from start to end.
            while (endAngle < startAngle)
                endAngle += 2 * Math.PI;

            // If the angle halfway through the sweep is more than 90° from the direction to the
            // corner midpoint, the sweep is on the far side of the centre. The complementary arc
            // is taken instead.
            if (Math.Abs(NormalizeAngle(startAngle + (endAngle - startAngle) / 2.0 - midAngle)) > Math.PI / 2)
            {
                double oldStart = startAngle;
                startAngle = endAngle;
                // Adding 2π keeps the new end above the new start, so the swapped sweep stays
                // counter-clockwise and positive.
                endAngle   = oldStart + 2 * Math.PI;
            }
        }

        private static double NormalizeAngle(double angle)
        {
            while (angle > Math.PI) angle -= 2 * Math.PI;
            while (angle < -Math.PI) angle += 2 * Math.PI;
            return angle;
        }

        private static object ApproachStationWindows(Alignment al, double station, double setback)
        {
            double start     = al.StartingStation;
            double end       = al.EndingStation;
            // Each window is clipped to the alignment's station range.
            double beforeTo  = Math.Max(start, station - setback);
            double afterFrom = Math.Min(end, station + setback);

            return new
            {
                intersectionStation = Math.Round(station, 3),
                setbackM            = Math.Round(setback, 2),
                before = start < station - setback
                    ? new { stationFrom = Math.Round(start, 3), stationTo = Math.Round(beforeTo, 3), role = "approach-before" }
                    : null,
                after = end > station + setback
                    ? new { stationFrom = Math.Round(afterFrom, 3), stationTo = Math.Round(end, 3), role = "approach-after" }
                    : null
            };
        }

        /// <summary>
        /// Samples both alignments as polylines and intersects their segments;
        /// returns the crossing closest to the midpoint between the two middle vertices.
        /// </summary>
        private static Point3d? FindPlanIntersection(Alignment al1, Alignment al2, double sampleInterval)
        {
            // These sampled polylines are never added to the database, so they are disposed here.
            using var pl1 = SampleAlignment(al1, 0.0, al1.StartingStation, al1.EndingStation, sampleInterval);
            using var pl2 = SampleAlignment(al2, 0.0, al2.StartingStation, al2.EndingStation, sampleInterval);

            Point3d? best = null;
            double bestDist = double.MaxValue;

            // When the alignments cross more than once, the crossing kept is the one nearest a
            // point midway between the two middle vertices.
            Point3d mid1 = pl1.GetPoint3dAt(pl1.NumberOfVertices / 2);
            Point3d mid2 = pl2.GetPoint3dAt(pl2.NumberOfVertices / 2);
            var reference = new Point3d((mid1.X + mid2.X) / 2.0, (mid1.Y + mid2.Y) / 2.0, 0);

            // Every segment pair is tested. Two 1 km alignments at the default 2 m interval give
            // about 500 × 500 = 250,000 pairs.
            for (int i = 0; i < pl1.NumberOfVertices - 1; i++)
            {
                using var seg1 = new Line(pl1.GetPoint3dAt(i), pl1.GetPoint3dAt(i + 1));
                for (int j = 0; j < pl2.NumberOfVertices - 1; j++)
                {
                    using var seg2 = new Line(pl2.GetPoint3dAt(j), pl2.GetPoint3dAt(j + 1));
                    var hits = new Point3dCollection();
                    // OnBothOperands reports only hits within both segments. A crossing exactly at
                    // a shared vertex can come back from two pairs, which is harmless since only
                    // the nearest is kept.
                    seg1.IntersectWith(seg2, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                    foreach (Point3d hit in hits)
                    {
                        double dist = hit.DistanceTo(reference);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            best = hit;
                        }
                    }
                }
            }

            return best;
        }

        private static double StationAtPoint(Alignment al, Point3d pt)
        {
            double station = 0, offset = 0;
            // Only the station is used. The offset from the alignment is discarded.
            al.StationOffset(pt.X, pt.Y, ref station, ref offset);
            return station;
        }

        private static Polyline SampleTaperedAlignment(Alignment al, double offsetFrom, double offsetTo,
                                                       double staStart, double staEnd, double interval)
        {
            if (staEnd <= staStart)
                throw new InvalidOperationException("endStation must be > startStation");
            // Same guard as in SampleAlignment. A step that is zero, negative, NaN or too small to
            // change the station would make the loop endless.
            if (!(interval > 0) || staStart + interval <= staStart || staEnd + interval <= staEnd)
                throw new ArgumentException("sampleIntervalM must be a positive distance");

            double length = staEnd - staStart;
            var pl = new Polyline();
            int v = 0;
            double lastSta = staStart;
            // The 0.001 tolerance keeps a final station that lands on staEnd after repeated
            // additions from being dropped to rounding.
            for (double s = staStart; s <= staEnd + 0.001; s += interval)
            {
                double sta = Math.Min(s, staEnd);
                // t runs from 0 at staStart to 1 at staEnd. Example: an offset going from −3.65 to
                // −1.825 over 20 m is −2.7375 at 10 m along.
                double t = (sta - staStart) / length;
                double offset = offsetFrom + t * (offsetTo - offsetFrom);
                double px = 0, py = 0;
                al.PointLocation(sta, offset, ref px, ref py);
                pl.AddVertexAt(v++, new Point2d(px, py), 0, 0, 0);
                lastSta = sta;
            }
            // When the interval does not divide the length, the end is added explicitly. Example:
            // length 5 with interval 2 samples 0, 2 and 4, then adds 5.
            if (lastSta < staEnd - 0.001)
            {
                double px = 0, py = 0;
                al.PointLocation(staEnd, offsetTo, ref px, ref py);
                pl.AddVertexAt(v++, new Point2d(px, py), 0, 0, 0);
            }

            if (pl.NumberOfVertices < 2)
                throw new InvalidOperationException($"Could not sample taper on {al.Name} STA {staStart}–{staEnd}.");
            return pl;
        }

        private static Polyline SampleAlignment(Alignment al, double offset,
                                                double staStart, double staEnd, double interval)
        {
            if (staEnd <= staStart)
                throw new InvalidOperationException("endStation must be > startStation");
            // This rejects intervals that would leave the for-loop below unable to advance: zero,
            // negative, NaN, or too small to change a large station value.
            if (!(interval > 0) || staStart + interval <= staStart || staEnd + interval <= staEnd)
                throw new ArgumentException("sampleIntervalM must be a positive distance");

            var pl = new Polyline();
            int v = 0;
            double lastSta = staStart;
            for (double s = staStart; s <= staEnd + 0.001; s += interval)
            {
                double sta = Math.Min(s, staEnd);
                double px = 0, py = 0;
                al.PointLocation(sta, offset, ref px, ref py);
                pl.AddVertexAt(v++, new Point2d(px, py), 0, 0, 0);
                lastSta = sta;
            }
            // This adds the exact end station when the interval steps past it. Example: a span of
            // 0–5 at 2 m gives vertices at 0, 2, 4 and 5.
            if (lastSta < staEnd - 0.001)
            {
                double px = 0, py = 0;
                al.PointLocation(staEnd, offset, ref px, ref py);
                pl.AddVertexAt(v++, new Point2d(px, py), 0, 0, 0);
            }

            // This is reached only if PointLocation produced too few vertices. With staEnd >
            // staStart, the loop plus the end vertex normally give at least two.
            if (pl.NumberOfVertices < 2)
                throw new InvalidOperationException($"Could not sample alignment {al.Name} over STA {staStart}–{staEnd}.");
            return pl;
        }

        /// <summary>
        /// Finds an alignment by name, ignoring case, spaces and dashes.
        /// </summary>
        private static Alignment FindAlignment(Transaction tx, string name)
        {
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetAlignmentIds())
            {
                var al = tx.GetObject(id, OpenMode.ForRead) as Alignment;
                // Spaces and dashes are stripped before the case-insensitive compare, so "Main
                // St-1" matches "mainst1". The first match in ID order wins.
                if (al != null && string.Equals(
                        al.Name.Replace(" ", "").Replace("-", ""),
                        name.Replace(" ", "").Replace("-", ""),
                        StringComparison.OrdinalIgnoreCase))
                    return al;
            }
            return null;
        }

        private static void PointAt(Alignment al, double station, double offset, out double x, out double y)
        {
            x = 0;
            y = 0;
            al.PointLocation(station, offset, ref x, ref y);
        }

        private static ObjectId CreateLine(Transaction tx, BlockTableRecord ms,
                                           double x0, double y0, double x1, double y1, string layer)
        {
            var line = new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
            ObjectId id = ms.AppendEntity(line);
            tx.AddNewlyCreatedDBObject(line, true);
            AcadHelpers.AssignLayer(line, layer, tx);
            return id;
        }

        /// <summary>
        /// The polyline passed in becomes owned by the database once appended. Callers must not
        /// dispose it.
        /// </summary>
        private static ObjectId CreatePolyline(Transaction tx, BlockTableRecord ms, Polyline pl, string layer)
        {
            ObjectId id = ms.AppendEntity(pl);
            tx.AddNewlyCreatedDBObject(pl, true);
            AcadHelpers.AssignLayer(pl, layer, tx);
            return id;
        }
    }
}
