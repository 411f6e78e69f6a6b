/*
 * Places pedestrian curb ramps at road intersections in a drawing and draws their curb cuts,
 * landings, flares and warning-dome patterns, recording each drawn entity in a results list.
 * ComputeRampPlacement or ComputeRampPlacementWithLinks turns a corner spec into an alignment,
 * station, signed offset, inward direction and anchor point. DrawRampCurbs then finds an existing
 * curb curve near that anchor. It splits the curve into left, front and right pieces, or reuses a
 * prior front piece, and builds the ramp geometry off the sampled front. Request JSON drives two
 * clean-up passes: one erases listed handles, and one rejoins earlier left, front and right curb
 * pieces that share a role prefix. The remaining helpers check a candidate fillet arc against both
 * alignments, clamp ramp stripes to an alignment's station range and choose curb layer names.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlignmentExport;

public static partial class ApproachFillets
{
    /// <summary>
    /// Tests a candidate corner fillet against both roads and returns false on the first failed
    /// check. The checks are: the center must not sit closer to the corner than the tip, must lie
    /// on the offset side of each centerline, and both tangent points must lie at least 0.05 ahead
    /// of the tip along their direction and off their centerline on the offset's side. For a real
    /// arc, its midpoint must bow toward the corner and stay clear of it. With no arc and no
    /// overrides the center is the origin and the radius is zero, and only the checks before the
    /// null test apply.
    /// </summary>
    private static bool IsValidRampPlacement(Arc? arc, Point3d tip, Vector3d majorDir, Vector3d minorDir, Point3d corner, Alignment major, double majorStation, double majorOffset, Alignment minor, double minorStation,
        double minorOffset, Point2d majorTangent, Point2d minorTangent, Point3d? centerOverride = null, double? radiusOverride = null)
    {
        Point3d center = centerOverride ?? (arc != null ? arc.Center : Point3d.Origin);
        double radius = radiusOverride ?? (arc != null ? arc.Radius : 0.0);
        // The 0.05 slack lets a center that is equally far from the corner as the tip pass despite
        // rounding.
        if (center.DistanceTo(corner) + 0.05 < tip.DistanceTo(corner))
            return false;
        if (!IsStationOffsetAligned(major, majorStation, majorOffset, center) || !IsStationOffsetAligned(minor, minorStation, minorOffset, center))
            return false;

        var majorPoint = new Point3d(majorTangent.X, majorTangent.Y, 0.0);
        var minorPoint = new Point3d(minorTangent.X, minorTangent.Y, 0.0);
        // Projects each tangent point onto its road direction from the tip; a projection under
        // 0.05 means the tangent is behind or level with the tip.
        if ((majorPoint - tip).DotProduct(majorDir) < 0.05 || (minorPoint - tip).DotProduct(minorDir) < 0.05)
            return false;
        if (!IsSameSideOfCenterline(major, majorOffset, majorPoint) || !IsSameSideOfCenterline(minor, minorOffset, minorPoint))
            return false;
        if (arc == null)
            return true;

        try
        {
            double midParam = 0.5 * (arc.StartParam + arc.EndParam);
            Point3d arcMid = arc.GetPointAtParameter(midParam);
            Point3d chordMid = new Point3d(0.5 * (majorTangent.X + minorTangent.X), 0.5 * (majorTangent.Y + minorTangent.Y), 0.0);
            // A fillet that curves into the corner has its midpoint no farther from the corner
            // than the chord midpoint between the two tangent points.
            if (arcMid.DistanceTo(corner) > chordMid.DistanceTo(corner) + 0.05)
                return false;
            // The diagonal is the distance from the corner to the point offset by both road
            // offsets. For offsets 6 and 8 it is 10, so the arc midpoint must be at least 3.5 from
            // the corner and, for radius over 0.5, the center at least 5.
            double diagonal = Math.Sqrt(majorOffset * majorOffset + minorOffset * minorOffset);
            if (diagonal > 1.0 && arcMid.DistanceTo(corner) < diagonal * 0.35)
                return false;
            if (radius > 0.5 && center.DistanceTo(corner) < diagonal * 0.5)
                return false;
        }
        catch
        {
            // Any failure evaluating the arc rejects the placement instead of propagating.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Solves firstPoint + t·firstDir = secondPoint + s·secondDir with the 2D cross product and
    /// reports false for parallel lines, leaving intersection at firstPoint. For (0,0) along (1,0)
    /// and (2,5) along (0,1): cross is 1, t is (2·1 − 5·0)/1 = 2, giving (2,0).
    /// </summary>
    private static bool IntersectLines(Point2d firstPoint, Vector2d firstDir, Point2d secondPoint, Vector2d secondDir, out Point2d intersection)
    {
        intersection = firstPoint;
        double cross = firstDir.X * secondDir.Y - firstDir.Y * secondDir.X;
        if (Math.Abs(cross) < 1E-12)
            return false;
        double t = ((secondPoint.X - firstPoint.X) * secondDir.Y - (secondPoint.Y - firstPoint.Y) * secondDir.X) / cross;
        intersection = firstPoint + firstDir * t;
        return true;
    }

    /// <summary>
    /// Checks that a point lies on the side of the centerline that the signed offset points to, by
    /// projecting it onto the vector from the station's centerline point to its offset point.
    /// Degenerate vectors and locator failures return true, so this check only rejects a clear
    /// opposite-side result.
    /// </summary>
    private static bool IsStationOffsetAligned(Alignment alignment, double station, double offset, Point3d point)
    {
        try
        {
            Point3d basePoint = AlignmentPointLocator.LocatePoint(alignment, station, 0.0);
            Vector3d offsetDir = AlignmentPointLocator.LocatePoint(alignment, station, offset) - basePoint;
            Vector3d toPoint = point - basePoint;
            if (offsetDir.LengthSqrd < 1E-06 || toPoint.LengthSqrd < 1E-06)
                return true;
            return offsetDir.DotProduct(toPoint) > 0.0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Requires the point's own offset from the alignment to share the sign of the expected offset
    /// and be at least max(0.5, 0.45·|offset|) from the centerline. For offset −4 the threshold is
    /// 1.8: −2.1 passes, −1.2 fails, +3 fails on sign. A near-zero expected offset accepts any
    /// point; a failed station lookup or exception rejects it.
    /// </summary>
    private static bool IsSameSideOfCenterline(Alignment alignment, double offset, Point3d point)
    {
        if (Math.Abs(offset) < 0.05)
            return true;
        try
        {
            if (!TryGetStationOffset(alignment, point, out _, out double pointOffset))
                return false;
            if (Math.Abs(pointOffset) < Math.Max(0.5, Math.Abs(offset) * 0.45))
                return false;
            return Math.Sign(pointOffset) == Math.Sign(offset);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only forwards to IsStationOffsetAligned with the same arguments.
    /// </summary>
    [Obsolete("Use ArcCenterMatchesOffset")]
    private static bool IsStationOffsetAlignedLegacy(Alignment alignment, double station, double offset, Point3d point)
    {
        return IsStationOffsetAligned(alignment, station, offset, point);
    }

    /// <summary>
    /// For each entity whose orientation matches case-insensitively and whose distance is within
    /// 0.05 of the given one, replaces its handle with whatever TrimEntityToPoint returns for the
    /// from/to points. Other entries are untouched, and a null or empty list does nothing.
    /// </summary>
    private static void RefreshCurbEntries(Transaction tr, Database db, List<ApproachEntity> entities, string orientation, double distance, Point3d from, Point3d to)
    {
        if (entities == null || entities.Count == 0)
            return;
        foreach (ApproachEntity item in entities)
        {
            if (string.Equals(item.Orientation, orientation, StringComparison.OrdinalIgnoreCase) && !(Math.Abs(item.Distance - distance) > 0.05))
                item.Handle = CurveOffsetHelper.TrimEntityToPoint(tr, db, item.Handle, from, to);
        }
    }

    /// <summary>
    /// Draws the marking for a crossing centered on a station, spanning settings.Length along the
    /// alignment and halfWidth either side of the centerline. The station and both ends are clamped
    /// to the alignment range, so near an end the marking is shortened instead of shifted.
    /// </summary>
    private static void AddRampLayers(Transaction tr, Database db, Alignment alignment, double station, CrosswalkSettings settings, double halfWidth, string layer, string prefix, List<object> results)
    {
        station = ClampValue(station, alignment.StartingStation, alignment.EndingStation);
        double halfLength = settings.Length * 0.5;
        double startStation = ClampValue(station - halfLength, alignment.StartingStation, alignment.EndingStation);
        double endStation = ClampValue(station + halfLength, alignment.StartingStation, alignment.EndingStation);
        // A "transverse" kind draws just two lines straight across the road at the start and end
        // stations, tagged with _t0 and _t1 suffixes.
        if (string.Equals(settings.Kind, "transverse", StringComparison.OrdinalIgnoreCase))
        {
            string firstLine = DrawLine(tr, db, AlignmentPointLocator.LocatePoint(alignment, startStation, 0.0 - halfWidth), AlignmentPointLocator.LocatePoint(alignment, startStation, halfWidth), layer);
            string secondLine = DrawLine(tr, db, AlignmentPointLocator.LocatePoint(alignment, endStation, 0.0 - halfWidth), AlignmentPointLocator.LocatePoint(alignment, endStation, halfWidth), layer);
            results.Add(new TaggedEntity<string, string, string>(prefix + "_t0", firstLine, layer));
            results.Add(new TaggedEntity<string, string, string>(prefix + "_t1", secondLine, layer));
        }
        else
        {
            // Otherwise parallel stripes run along the road, each settings.Radius wide with
            // settings.Angle between them, and the set is centered on the centerline. With
            // halfWidth 3, Radius 0.6 and Angle 0.6: pitch 1.2, count floor(6.6/1.2) = 5, first
            // offset −(3.0+2.4)/2 = −2.7. Stripe centers fall at −2.4, −1.2, 0, 1.2 and 2.4. The
            // 0.05 pitch floor keeps the division finite, and at least one stripe is drawn.
            double pitch = Math.Max(0.05, settings.Radius + settings.Angle);
            double span = halfWidth * 2.0;
            int count = Math.Max(1, (int)Math.Floor((span + settings.Angle) / pitch));
            double firstOffset = 0.0 - (count * settings.Radius + (count - 1) * settings.Angle) * 0.5;
            for (int index = 0; index < count; index++)
            {
                double stripeStart = firstOffset + index * pitch;
                double stripeEnd = stripeStart + settings.Radius;
                double stripeCenter = (stripeStart + stripeEnd) * 0.5;
                Point3d startPoint = AlignmentPointLocator.LocatePoint(alignment, startStation, stripeCenter);
                Point3d endPoint = AlignmentPointLocator.LocatePoint(alignment, endStation, stripeCenter);
                string handle = DrawWidePolyline(tr, db, startPoint, endPoint, settings.Radius, layer);
                // Each stripe result carries its center offset so it can be matched later by
                // position across the road.
                results.Add(new SampledEntity<string, string, string, double>($"{prefix}_{index}", handle, layer, stripeCenter));
            }
        }
    }

    /// <summary>
    /// Resolves a corner spec to the alignment the ramp sits on, a station, a signed offset, an
    /// inward direction and an anchor. Face, side, corner, id and crosswalk are read as loose
    /// keywords from one lower-cased key string. Example: face "major", side "far", id "2" gives
    /// key "major|far||2|": not toward minor, far, and neither neg nor pos, so it defaults to
    /// negative. That yields majorStartStation with farSign·offset. The role defaults to ped_ramp,
    /// suffixed with the spec id when present.
    /// </summary>
    private static bool ComputeRampPlacement(Alignment major, Alignment minor, ApproachContext context, double majorStartStation, double majorEndStation, double minorStation, double nearSign, double farSign, double offset, CornerSpec spec, RampOptions options, out Alignment alignment, out double station, out double rampOffset, out Point3d anchor, out Vector3d direction, out string role)
    {
        alignment = major;
        station = majorStartStation;
        rampOffset = nearSign * offset;
        anchor = Point3d.Origin;
        direction = Vector3d.XAxis;
        role = (string.IsNullOrWhiteSpace(spec.Id) ? "ped_ramp" : ("ped_ramp_" + spec.Id));
        string face = (spec.Face ?? "").Trim();
        string side = (spec.Side ?? "").Trim();
        string corner = (spec.Corner ?? "").Trim();
        string key = ($"{face}|{side}|{corner}|{spec.Id}|{spec.ServeCrosswalk}").ToLowerInvariant();
        // A bare "minor" in the key counts as toward-minor only when "major" is absent, so a key
        // naming both stays on the major road.
        bool towardMinor = face.Equals("minor", StringComparison.OrdinalIgnoreCase) || key.Contains("toward_minor")
            || (key.Contains("minor") && !key.Contains("major"));
        bool isFar = side.Equals("far", StringComparison.OrdinalIgnoreCase) || corner.StartsWith("far", StringComparison.OrdinalIgnoreCase)
            || key.Contains("far_");
        bool isNegative = key.Contains("neg") || key.Contains("_0") || side.Equals("left", StringComparison.OrdinalIgnoreCase);
        bool isPositive = key.Contains("pos") || key.Contains("_1") || side.Equals("right", StringComparison.OrdinalIgnoreCase);
        // With no side keyword found, the ramp defaults to the negative side.
        if (!isNegative && !isPositive)
            isNegative = true;

        if (towardMinor)
        {
            alignment = minor;
            station = minorStation;
            // On the minor road the offset sign comes from the left/right wording, not nearSign or
            // farSign.
            if (side.Equals("left", StringComparison.OrdinalIgnoreCase) || (isNegative && !side.Equals("right", StringComparison.OrdinalIgnoreCase)))
                rampOffset = 0.0 - offset;
            else
                rampOffset = offset;
        }
        else
        {
            alignment = major;
            // On the major road negative and positive pick the start or end station of the
            // crossing span, and near or far picks the offset sign.
            station = isNegative ? majorStartStation : majorEndStation;
            rampOffset = (isFar ? (farSign * offset) : (nearSign * offset));
        }

        Point3d basePoint = AlignmentPointLocator.LocatePoint(alignment, station, rampOffset);
        direction = GetRampDirection(alignment, station, basePoint, spec, options, towardMinor ? "toward_minor_cl" : "toward_major_cl");
        // The anchor is pushed along the inward direction by CurbBackOffset plus LanesEachSide.
        // DrawRampCurbsCore subtracts the same sum to recover the curb-line point, so both places
        // must keep this formula in step.
        double setback = options.CurbBackOffset + options.LanesEachSide;
        anchor = basePoint + direction * setback;
        return true;
    }

    /// <summary>
    /// Returns a unit direction for the ramp. A CurbReturnLength value is read as an angle in
    /// degrees from the X axis and wins outright, so 90 gives about (0,1,0). Otherwise the
    /// direction points from the base point to the centerline at the same station.
    /// </summary>
    private static Vector3d GetRampDirection(Alignment alignment, double station, Point3d basePoint, CornerSpec spec, RampOptions options, string fallbackOrientation)
    {
        if (options.CurbReturnLength.HasValue)
        {
            double angle = options.CurbReturnLength.Value * Math.PI / 180.0;
            return new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
        }

        Vector3d towardCenterline = AlignmentPointLocator.LocatePoint(alignment, station, 0.0) - basePoint;
        if (towardCenterline.Length > 1E-09)
            return towardCenterline.GetNormal();
        // Only when the base point lies on the centerline does the spec's orientation matter.
        // "toward_flow" uses the alignment normal from GetAlignmentNormal, and anything else uses
        // that vector rotated 90° counter-clockwise. The fallback strings passed in never equal
        // "toward_flow", so they select the rotated vector.
        Vector3d flow = GetAlignmentNormal(alignment, station);
        Vector3d across = new Vector3d(0.0 - flow.Y, flow.X, 0.0);
        string orientation = !string.IsNullOrWhiteSpace(spec.IntoRoad) ? spec.IntoRoad
            : !string.IsNullOrWhiteSpace(spec.Orientation) ? spec.Orientation : fallbackOrientation;
        return (string.Equals(orientation, "toward_flow", StringComparison.OrdinalIgnoreCase) ? flow : across).GetNormal();
    }

    /// <summary>
    /// Runs ComputeRampPlacement, then moves the station to the linked crossing's Scale when the
    /// spec names a crosswalk found in the dictionary and valid. Base point, direction and anchor
    /// are then recomputed at the final station, even when no crossing applied. The alignment side
    /// is recovered by reference comparison with minor.
    /// </summary>
    private static bool ComputeRampPlacementWithLinks(Alignment major, Alignment minor, ApproachContext context, double majorStartStation, double majorEndStation, double minorStation, double nearSign, double farSign, double offset, CornerSpec spec, RampOptions options,
        Dictionary<string, CrossingSpec>? crossings, out Alignment alignment, out double station, out double rampOffset, out Point3d anchor, out Vector3d direction, out string role, out CrossingSpec crossing)
    {
        crossing = default;
        if (!ComputeRampPlacement(major, minor, context, majorStartStation, majorEndStation, minorStation, nearSign, farSign, offset, spec, options, out alignment, out station, out rampOffset, out anchor, out direction, out role))
            return false;
        if (!string.IsNullOrWhiteSpace(spec.ServeCrosswalk) && crossings != null && crossings.TryGetValue(spec.ServeCrosswalk, out crossing) && crossing.IsValid)
            station = crossing.Scale;
        Point3d basePoint = AlignmentPointLocator.LocatePoint(alignment, station, rampOffset);
        bool towardMinor = alignment == minor;
        direction = GetRampDirection(alignment, station, basePoint, spec, options, towardMinor ? "toward_minor_cl" : "toward_major_cl");
        double setback = options.CurbBackOffset + options.LanesEachSide;
        anchor = basePoint + direction * setback;
        return true;
    }

    /// <summary>
    /// Origin names drawn_front, follow_curb and straight_chord are folded into cut_curb_draw_back.
    /// With only a default branch, every origin value ends in DrawRampCurbsCore.
    /// </summary>
    private static void DrawRampCurbs(Transaction tr, Database db, Alignment alignment, double station, double offset, Point3d anchor, Vector3d direction, RampOptions options, CornerSpec spec, string role, List<object> results, string[] curbLayers, string splitLayer, CrossingSpec crossing)
    {
        string origin = (options.Origin ?? "cut_curb_draw_back").Trim().ToLowerInvariant();
        if (origin == "drawn_front" || origin == "follow_curb" || origin == "straight_chord")
            origin = "cut_curb_draw_back";
        switch (origin)
        {
            default:
                DrawRampCurbsCore(tr, db, alignment, station, offset, anchor, direction, options, spec, role, results, curbLayers, splitLayer, crossing);
                break;
        }
    }

    /// <summary>
    /// Cuts the ramp opening into an existing curb and draws the ramp parts off the sampled front
    /// curve. An exception anywhere inside the try ends drawing without any error, leaving the
    /// results list with whatever entries were already added.
    /// </summary>
    private static void DrawRampCurbsCore(Transaction tr, Database db, Alignment alignment, double station, double offset, Point3d anchor, Vector3d direction, RampOptions options, CornerSpec spec, string role, List<object> results, string[] curbLayers, string splitLayer, CrossingSpec crossing)
    {
        CurbFrame frame = new CurbFrame();
        frame.Direction = direction;
        try
        {
            if (frame.Direction.Length < 1E-09)
                return;
            frame.Direction = frame.Direction.GetNormal();
            // Width comes from GetCurbWidth and is floored by max(CurbRadius, 0.2) when under 0.2.
            // It sets the length of curb front removed and the search radius for a prior front.
            double width = GetCurbWidth(options, crossing);
            if (width < 0.2)
                width = Math.Max(options.CurbRadius, 0.2);
            double halfWidth = width * 0.5;
            // frame.Distance is the depth used by frame.Offset for the back edge and by the
            // landing placement. It is CurbWidth when positive, else CurbHeight divided by
            // RampLength (or RampWidth when RampLength is zero), else EpWidth.
            frame.Distance = options.CurbWidth;
            if (frame.Distance <= 0.0)
            {
                var rampLength = options.RampLength > 1E-06 ? options.RampLength : options.RampWidth;
                if (rampLength > 1E-06)
                    frame.Distance = options.CurbHeight / rampLength;
            }
            if (frame.Distance <= 0.0)
                frame.Distance = options.EpWidth;
            double setback = options.CurbBackOffset + options.LanesEachSide;
            // Undoes the setback added when the anchor was computed, giving the point at the
            // ramp's own offset on the alignment.
            Point3d basePoint = anchor - frame.Direction * setback;

            // A spec is near unless the word "far" appears in its face, side, corner or id.
            bool isNear = !($"{spec.Face}|{spec.Side}|{spec.Corner}|{spec.Id}".ToLowerInvariant().Contains("far"));
            bool useCrossing = string.Equals(options.Note ?? "crossing", "crossing", StringComparison.OrdinalIgnoreCase)
                      && crossing.IsValid && crossing.Max > 0.05;
            Point3d anchorPoint = basePoint;
            Point3d? edgeStart = null, edgeEnd = null;
            if (useCrossing)
            {
                try
                {
                    // The crossing edge stations are Precision and its mirror about Scale. With
                    // Scale 105 and Precision 102 the edges are 102 and 108, centered on the
                    // crossing station.
                    double farStation = 2.0 * crossing.Scale - crossing.Precision;
                    edgeStart = AlignmentPointLocator.LocatePoint(alignment, crossing.Precision, offset);
                    edgeEnd = AlignmentPointLocator.LocatePoint(alignment, farStation, offset);
                    anchorPoint = AlignmentPointLocator.LocatePoint(alignment, crossing.Scale, offset);
                }
                catch
                {
                    edgeEnd = edgeStart = null;
                    anchorPoint = basePoint;
                }
            }
            else if (isNear && crossing.IsValid && crossing.Value > 0.0)
            {
                try { anchorPoint = AlignmentPointLocator.LocatePoint(alignment, crossing.Value, offset); }
                catch { anchorPoint = basePoint; }
            }

            // The side requirement is only passed to the curve search for near ramps not tied to a
            // crossing span.
            bool requireSide = isNear && !useCrossing;
            double minLength = width + 0.35;

            Curve curve = null;
            string frontHandle = null;
            Point3d nearestPoint = anchorPoint;
            // A curve already on the ramp front layer within one width of the anchor is reused as
            // is, skipping the split.
            if (!FindCurveOnLayerNear(tr, db, anchorPoint, options.Role, width, out curve, out frontHandle, out nearestPoint))
            {
                Curve? foundCurve = null;
                ObjectId foundId = ObjectId.Null;
                // Searches widen step by step: 2.5 then 6.0 around the anchor, 3.0 around the base
                // point, then 2.5 again passing no length minimum and false as the last argument.
                // If all four miss, a skipped entry is recorded and nothing is drawn.
                if (!FindNearestCurve(tr, db, anchorPoint, curbLayers, 2.5, out foundCurve, out foundId, requireSide, minLength, true)
                    && !FindNearestCurve(tr, db, anchorPoint, curbLayers, 6.0, out foundCurve, out foundId, requireSide, minLength, true)
                    && !FindNearestCurve(tr, db, basePoint, curbLayers, 3.0, out foundCurve, out foundId, requireSide, minLength, true)
                    && !FindNearestCurve(tr, db, anchorPoint, curbLayers, 2.5, out foundCurve, out foundId, requireSide, 0.0, false))
                {
                    results.Add(new SkippedEntity<string, string, string, string, double>(role + "_skipped", "no_curb_curve_near_anchor",
                        "cut_curb_draw_back", crossing.Name, width));
                    return;
                }

                try
                {
                    nearestPoint = foundCurve.GetClosestPointTo(anchorPoint, extend: false);
                }
                catch { return; }

                double nearDist;
                try { nearDist = foundCurve.GetDistAtPoint(nearestPoint); }
                catch { return; }
                double curveLength = CurveOffsetHelper.GetCurveLength(foundCurve);
                if (curveLength < 0.15)
                    return;

                // The cut is a window of distances along the found curve. It takes the projected
                // crossing edges when available and their span is at least 0.85·width; otherwise
                // it is one width centered on the anchor's nearest point.
                double startDist, endDist;
                if (edgeStart.HasValue && edgeEnd.HasValue)
                {
                    try
                    {
                        Point3d edgeStartPoint = foundCurve.GetClosestPointTo(edgeStart.Value, extend: false);
                        Point3d edgeEndPoint = foundCurve.GetClosestPointTo(edgeEnd.Value, extend: false);
                        startDist = foundCurve.GetDistAtPoint(edgeStartPoint);
                        endDist = foundCurve.GetDistAtPoint(edgeEndPoint);
                        if (startDist > endDist)
                        {
                            var swap = startDist;
                            startDist = endDist;
                            endDist = swap;
                        }
                        if (endDist - startDist < width * 0.85)
                        {
                            startDist = nearDist - halfWidth;
                            endDist = nearDist + halfWidth;
                        }
                    }
                    catch
                    {
                        startDist = nearDist - halfWidth;
                        endDist = nearDist + halfWidth;
                    }
                }
                else
                {
                    startDist = nearDist - halfWidth;
                    endDist = nearDist + halfWidth;
                }

                // On a long enough curve, a span outside 0.85–1.2 widths is recentered, then the
                // window slides to stay 0.02 inside both ends. Example: length 10.5, width 1.5,
                // nearDist 10 gives 9.25–10.75, which overruns 10.48 by 0.27, so the window
                // becomes 8.98–10.48. Shorter curves are only clipped.
                if (curveLength >= minLength)
                {
                    double span = endDist - startDist;
                    if (span < width * 0.85 || span > width * 1.2)
                    {
                        startDist = nearDist - halfWidth;
                        endDist = nearDist + halfWidth;
                    }
                    if (startDist < 0.02)
                    {
                        endDist = Math.Min(curveLength - 0.02, endDist + (0.02 - startDist));
                        startDist = 0.02;
                    }
                    if (endDist > curveLength - 0.02)
                    {
                        startDist = Math.Max(0.02, startDist - (endDist - (curveLength - 0.02)));
                        endDist = curveLength - 0.02;
                    }
                }
                else
                {
                    startDist = Math.Max(0.02, startDist);
                    endDist = Math.Min(curveLength - 0.02, endDist);
                }
                // A clipped window under 0.15 falls back to 0.10 either side of the nearest point,
                // and one no longer than 0.05 is abandoned without a result.
                if (endDist - startDist < 0.15)
                {
                    startDist = Math.Max(0.02, nearDist - 0.10);
                    endDist = Math.Min(curveLength - 0.02, nearDist + 0.10);
                }
                if (endDist <= startDist + 0.05)
                    return;

                Point3d splitStart = foundCurve.GetPointAtDist(startDist);
                Point3d splitEnd = foundCurve.GetPointAtDist(endDist);
                double splitLength = endDist - startDist;
                // Splitting yields left, front and right handles. The front piece is returned as
                // curve for sampling, and the side pieces go to sideLayer.
                if (!SplitCurveBetweenPoints(tr, db, foundCurve, foundId, splitStart, splitEnd, splitLayer, options.Role, out string leftHandle, out frontHandle, out string rightHandle, out curve, out string sideLayer))
                {
                    results.Add(new SkippedEntity<string, string, string, string, double>(role + "_skipped", "curb_split_failed",
                        "cut_curb_draw_back", crossing.Name, width));
                    return;
                }

                double frontLength = curve != null ? CurveOffsetHelper.GetCurveLength(curve) : splitLength;
                results.Add(new CurbLayerEntity<string, string, string, string>(role + "_curb_left", leftHandle, sideLayer, "cut_curb_draw_back"));
                results.Add(new CurbFrontEntity<string, string, string, string, string, double, double, string, double, string, string>(
                    role + "_curb_front", frontHandle, options.Role, "cut_curb_draw_back",
                    "existing curb segment re-layered — street front", width, Math.Round(frontLength, 3), crossing.Name, station, spec.Face, spec.Side));
                results.Add(new CurbLayerEntity<string, string, string, string>(role + "_curb_right", rightHandle, sideLayer, "cut_curb_draw_back"));
            }
            else
            {
                // The reused-front path records only the front entry, with the reused curve's
                // length or 0 when none is held.
                double reusedLength = curve != null ? CurveOffsetHelper.GetCurveLength(curve) : 0.0;
                results.Add(new CurbFrontEntity<string, string, string, string, string, double, double, string, double, string, string>(
                    role + "_curb_front", frontHandle, options.Role, "cut_curb_draw_back",
                    "reused prior curb-front mid — street front", width, Math.Round(reusedLength, 3), crossing.Name, station, spec.Face, spec.Side));
            }

            // At least four samples are taken along the front, and fewer than two returned points
            // stop drawing. Back points are the front points moved by frame.Offset, so their
            // indexes match the front.
            int sampleCount = Math.Max(4, options.SampleCount);
            Point3d[] frontPoints = SampleCurvePoints(curve, sampleCount);
            curve.Dispose();
            if (frontPoints.Length < 2)
                return;
            Point3d[] backPoints = frontPoints.Select(frame.Offset).ToArray();
            Point3d frontStart = frontPoints[0], frontEnd = frontPoints[frontPoints.Length - 1];
            Point3d backStart = backPoints[0], backEnd = backPoints[backPoints.Length - 1];
            // The along-curb direction runs from the first to the last front sample, or is the
            // ramp direction rotated 90° when the front collapses to a point.
            Vector3d along = frontEnd - frontStart;
            if (along.Length > 1E-09)
                along = along.GetNormal();
            else
                along = new Vector3d(0.0 - frame.Direction.Y, frame.Direction.X, 0.0).GetNormal();

            // The back outline is an open polyline down one end, along the back and up the other
            // end, leaving the street front open.
            if (options.UseSidewalk)
            {
                string backHandle = CreatePolylineFromPoints(tr, db, new[] { frontStart, backStart, backEnd, frontEnd }, options.Role);
                results.Add(new BackEntity<string, string, string, string, string, double>(role + "_back", backHandle, options.Role, "cut_curb_draw_back", crossing.Name, station));
            }

            // The landing is a rectangle LaneWidth long and EpWidth deep. It starts frame.Distance
            // behind the nearest curb point, measured against the ramp direction. For LaneWidth
            // 1.5 its ends lie 0.75 either side of that center.
            if (options.IncludeCurbBack && options.EpWidth > 0.0 && options.LaneWidth > 0.0)
            {
                double halfLane = options.LaneWidth * 0.5;
                Point3d landingCenter = nearestPoint - frame.Direction * frame.Distance;
                Point3d landingStart = landingCenter - along * halfLane;
                Point3d landingEnd = landingCenter + along * halfLane;
                Point3d landingStartBack = landingStart - frame.Direction * options.EpWidth;
                Point3d landingEndBack = landingEnd - frame.Direction * options.EpWidth;
                string landingHandle = DrawClosedPolyline(tr, db, new[] { landingStart, landingEnd, landingEndBack, landingStartBack }, options.Family);
                results.Add(new TaggedEntity<string, string, string>(role + "_landing", landingHandle, options.Family));
            }

            // Each flare is a triangle joining a front end, a point SidewalkWidth beyond it along
            // the curb, and the matching back end.
            if (options.ShowLabels && options.SidewalkWidth > 0.0)
            {
                string leftFlare = DrawClosedPolyline(tr, db, new[] { frontStart, frontStart - along * options.SidewalkWidth, backStart }, options.Tag);
                results.Add(new FlareEntity<string, string, string, string, string>(role + "_flare_l", leftFlare, options.Tag, "cut_curb_draw_back", "triangle flare L"));
                string rightFlare = DrawClosedPolyline(tr, db, new[] { frontEnd, frontEnd + along * options.SidewalkWidth, backEnd }, options.Tag);
                results.Add(new FlareEntity<string, string, string, string, string>(role + "_flare_r", rightFlare, options.Tag, "cut_curb_draw_back", "triangle flare R"));
            }

            // The detectable warning band runs from the front samples out by CornerRadius through
            // DomePattern.Offset, outlined like the back edge.
            if (options.CurbReturn && !string.Equals(options.Style, "none", StringComparison.OrdinalIgnoreCase))
            {
                DomePattern domes = new DomePattern();
                domes.Owner = frame;
                domes.Distance = options.CornerRadius;
                Point3d[] innerPoints = frontPoints;
                Point3d[] outerPoints = innerPoints.Select(domes.Offset).ToArray();
                string boundHandle = CreatePolylineFromPoints(tr, db, new[] { innerPoints[0], outerPoints[0], outerPoints[outerPoints.Length - 1], innerPoints[innerPoints.Length - 1] }, options.Mode);
                results.Add(new CurbLayerEntity<string, string, string, string>(role + "_dw_bound", boundHandle, options.Mode, "cut_curb_draw_back"));
                if (string.Equals(options.Style, "truncated_domes", StringComparison.OrdinalIgnoreCase) && options.CurbTipOffset > 0.001)
                {
                    // Rows split the band depth into steps of CurbTipOffset, with at least one.
                    // For CornerRadius 1.0 and step 0.25 there are four rows at fractions 0.25,
                    // 0.5, 0.75 and 1.0. Row 0 is skipped because it would lie on the front
                    // itself.
                    int rowCount = Math.Max(1, (int)Math.Floor(domes.Distance / options.CurbTipOffset));
                    for (int row = 0; row <= rowCount; row++)
                    {
                        double fraction = (rowCount == 0) ? 0.0 : ((double)row / (double)rowCount);
                        if (row == 0)
                            continue;
                        for (int segment = 0; segment < innerPoints.Length - 1; segment++)
                        {
                            Point3d rowStart = innerPoints[segment] + (outerPoints[segment] - innerPoints[segment]) * fraction;
                            Point3d rowEnd = innerPoints[segment + 1] + (outerPoints[segment + 1] - innerPoints[segment + 1]) * fraction;
                            string rowHandle = DrawLine(tr, db, rowStart, rowEnd, options.Mode);
                            results.Add(new TaggedEntity<string, string, string>($"{role}_dw_row_{row}_{segment}", rowHandle, options.Mode));
                        }
                    }
                    // One column line joins each front sample to its outer point, forming a grid
                    // with the rows.
                    for (int column = 0; column < innerPoints.Length; column++)
                    {
                        string columnHandle = DrawLine(tr, db, innerPoints[column], outerPoints[column], options.Mode);
                        results.Add(new TaggedEntity<string, string, string>($"{role}_dw_col_{column}", columnHandle, options.Mode));
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the curb cut width: a RampRise over 0.05 wins. A note of "ramp" or "ramp_width" uses
    /// max(CurbRadius, 0.2). Any other note uses the crossing's Max when over 0.05, else the same
    /// floor.
    /// </summary>
    private static double GetCurbWidth(RampOptions options, CrossingSpec crossing)
    {
        if (options.RampRise.HasValue && options.RampRise.Value > 0.05)
            return options.RampRise.Value;
        string note = (options.Note ?? "crossing").Trim().ToLowerInvariant();
        return (note == "ramp" || note == "ramp_width") ? Math.Max(options.CurbRadius, 0.2) : (crossing.Max > 0.05 ? crossing.Max : Math.Max(options.CurbRadius, 0.2));
    }

    /// <summary>
    /// Returns the configured curbFace layer, or C-ROAD-CURB-FACE when the map is null or the entry
    /// is blank.
    /// </summary>
    private static string GetCurbFaceLayer(Dictionary<string, string> layers)
    {
        if (layers != null && layers.TryGetValue("curbFace", out string layer) && !string.IsNullOrWhiteSpace(layer))
            return layer;
        return "C-ROAD-CURB-FACE";
    }

    /// <summary>
    /// Builds the list of layers searched for curb curves from the configured names in the fixed
    /// order shown. The two default curb-face names are used only when none were added.
    /// </summary>
    private static string[] GetCurbLayerNames(Dictionary<string, string> layers)
    {
        CurbLayerLookup lookup = default(CurbLayerLookup);
        lookup.Lookup = layers;
        lookup.Names = new List<string>();
        AddMatchingName("curbReturn", ref lookup);
        AddMatchingName("curbFace", ref lookup);
        AddMatchingName("curbReturnBack", ref lookup);
        AddMatchingName("curbBack", ref lookup);
        AddMatchingName("ep", ref lookup);
        if (lookup.Names.Count == 0)
        {
            lookup.Names.Add("C-ROAD-CURB-FACE-N");
            lookup.Names.Add("C-ROAD-CURB-FACE");
        }
        return lookup.Names.ToArray();
    }

    /// <summary>
    /// Collects handles from the four request lists into one case-insensitive set, so a handle
    /// named twice is tried once. It returns how many erases TryEraseByHandle reports as done.
    /// </summary>
    private static int EraseEntitiesByHandle(Transaction tr, Database db, JObject request)
    {
        EraseHandleSet handleSet = default(EraseHandleSet);
        int erased = 0;
        handleSet.Handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectHandles(request["eraseHandles"], true, ref handleSet);
        CollectHandles(request["priorPedRampHandles"], true, ref handleSet);
        CollectHandles(request["priorPedRampEntities"], false, ref handleSet);
        CollectHandles(request["priorEntities"], false, ref handleSet);
        foreach (string handle in handleSet.Handles)
        {
            if (TryEraseByHandle(tr, db, handle))
                erased++;
        }
        return erased;
    }

    /// <summary>
    /// Rejoins earlier curb splits rather than erasing them. Each prior entity's role is split at
    /// its last "_curb_", so "ped_ramp_A_curb_front" gives group ped_ramp_A and part curb_front. A
    /// later entry with the same part replaces the earlier handle.
    /// </summary>
    private static int EraseCurbEntitiesByRole(Transaction tr, Database db, JObject request)
    {
        JObjectList list = default(JObjectList);
        int joined = 0;
        list.Objects = new List<JObject>();
        CollectObjects(request["priorPedRampEntities"], ref list);
        CollectObjects(request["priorEntities"], ref list);
        if (list.Objects.Count == 0)
            return 0;
        var groups = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (JObject item in list.Objects)
        {
            string role = item["role"]?.ToString() ?? "";
            string handle = item["handle"]?.ToString();
            if (!string.IsNullOrWhiteSpace(handle) && !string.IsNullOrWhiteSpace(role))
            {
                int index = role.LastIndexOf("_curb_", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    string prefix = role.Substring(0, index);
                    string part = role.Substring(index + 1);
                    if (!groups.TryGetValue(prefix, out var parts))
                    {
                        parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        groups[prefix] = parts;
                    }
                    parts[part] = handle;
                }
            }
        }
        foreach (KeyValuePair<string, Dictionary<string, string>> group in groups)
        {
            // A missing part leaves its handle null before the three are passed to
            // JoinNamedCurves. Only groups that report a successful join are counted.
            group.Value.TryGetValue("curb_left", out var leftHandle);
            group.Value.TryGetValue("curb_front", out var frontHandle);
            group.Value.TryGetValue("curb_right", out var rightHandle);
            if (JoinNamedCurves(tr, db, leftHandle, frontHandle, rightHandle))
                joined++;
        }
        return joined;
    }
}
