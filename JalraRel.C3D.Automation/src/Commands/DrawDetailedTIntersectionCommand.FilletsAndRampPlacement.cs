/*
 * Builds the curb-return fillets, crosswalk markings and pedestrian-ramp anchors of a T
 * intersection between a major and a minor alignment. A corner fillet comes from the two offset
 * lines of the alignments at given stations. It is built first by direct tangent-circle
 * construction and then, as a fallback, through RoadGeomHelper.FilletArc, and every candidate
 * passes the same side and distance checks against the junction point. An accepted arc is appended
 * to model space and logged as an anonymous record in the shared entities list, and matching
 * approach curves are trimmed to its tangent points, their handles updated in place in the
 * approach list. Ramp anchors come from tolerant keyword matching on a placement's face, side,
 * corner and id text, can be moved to a served crosswalk's centre station, and are then handed to
 * the cut-curb routine. All drawing methods need an open transaction on the given database.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using System;
using System.Collections.Generic;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Roads;

namespace JalraRel.C3D.Automation.Commands
{
    public static partial class DrawDetailedTIntersectionCommand
    {
        /// <summary>
        /// Draws one corner fillet between the major and minor offset lines, then trims the
        /// approach curves tagged majorTag and minorTag back to the fillet's tangent points.
        /// Nothing is returned; outcomes show up only as entries in entities and log.
        /// </summary>
        private static void DrawCornerTrim(
            Transaction tr,
            Database db,
            Alignment major,
            Alignment minor,
            double majSta,
            double majOff,
            double minSta,
            double minOff,
            double radius,
            string layer,
            string role,
            Point3d jx,
            string majorTag,
            string minorTag,
            List<object> entities,
            List<string> log,
            List<ApproachEnt> approach)
        {
            // Any exception from construction, appending or trimming is caught below, so a failure
            // at one corner does not stop the other corners from being drawn.
            try
            {
                Arc arc;
                Point2d tanMaj;
                Point2d tanMin;
                if (!TryBuildOffsetFillet(major, minor, jx, majSta, majOff, minSta, minOff, radius,
                        out arc, out tanMaj, out tanMin))
                {
                    // A failed fillet is logged and skipped, and no approach curve is trimmed for
                    // this corner.
                    log.Add(string.Format(
                        "Skipped {0}: FilletArc failed (no tangent fillet at R={1:F2})",
                        role, radius));
                    return;
                }

                arc.Layer = layer;
                // The arc is appended before the approaches are trimmed, so an exception during
                // trimming still leaves the arc in the drawing and in entities.
                ObjectId arcId = RoadGeomHelper.AppendToModelSpace(tr, db, arc);
                entities.Add(new
                {
                    role = role,
                    handle = arcId.Handle.ToString(),
                    layer = layer,
                    radiusM = radius,
                    source = "tangent",
                    tan_major = new { x = tanMaj.X, y = tanMaj.Y },
                    tan_minor = new { x = tanMin.X, y = tanMin.Y },
                    arcCenter = new { x = arc.Center.X, y = arc.Center.Y }
                });

                // Tangent points are lifted to 3D at elevation 0, matching the flat arc that
                // TryInfiniteLineFillet creates.
                Point3d trimMaj = new Point3d(tanMaj.X, tanMaj.Y, 0.0);
                Point3d trimMin = new Point3d(tanMin.X, tanMin.Y, 0.0);
                // Only approach entries whose offset lies within 0.05 of majOff or minOff are
                // trimmed, so each side of the corner trims just its own curb line.
                TrimApproachesAtOffset(tr, db, approach, majorTag, majOff, trimMaj, jx);
                TrimApproachesAtOffset(tr, db, approach, minorTag, minOff, trimMin, jx);
            }
            catch (System.Exception ex)
            {
                log.Add(role + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the corner vertex where the major and minor offset lines meet and fits an arc of
        /// the given radius into it, returning the arc and its two tangent points. Returns false
        /// with a null arc whenever the geometry does not form a plausible curb return.
        /// </summary>
        private static bool TryBuildOffsetFillet(
            Alignment major,
            Alignment minor,
            Point3d jx,
            double majSta,
            double majOff,
            double minSta,
            double minOff,
            double radius,
            out Arc arc,
            out Point2d tanMaj,
            out Point2d tanMin)
        {
            arc = null;
            tanMaj = tanMin = new Point2d();
            // Radii below 0.05 are rejected outright, which also covers zero and negative input.
            if (radius < 0.05)
                return false;

            Point3d preTipMaj = AlignmentPointHelper.GetPoint(major, majSta, majOff);
            Point3d preTipMin = AlignmentPointHelper.GetPoint(minor, minSta, minOff);
            // Each direction is flipped if needed so that it points away from jx. For example, if
            // stepping one unit along the tangent brings the offset point closer to jx, the
            // negated tangent is used instead.
            Vector3d majOut = DirAt(major, majSta);
            Vector3d minOut = DirAt(minor, minSta);
            if ((preTipMaj + majOut - jx).LengthSqrd < (preTipMaj - majOut - jx).LengthSqrd)
                majOut = -majOut;
            if ((preTipMin + minOut - jx).LengthSqrd < (preTipMin - minOut - jx).LengthSqrd)
                minOut = -minOut;

            Point3d tipMaj;
            // The intersection of the two outward offset lines is the corner vertex; parallel
            // offset lines produce no fillet.
            if (!LineLineIntersect(preTipMaj, majOut, preTipMin, minOut, out tipMaj))
                return false;
            // Both seeded offset points must lie at least 0.5 beyond the vertex along their
            // outward directions, so the vertex is on the junction side of the seeds and not
            // behind them.
            if ((preTipMaj - tipMaj).DotProduct(majOut) < 0.5)
                return false;
            if ((preTipMin - tipMaj).DotProduct(minOut) < 0.5)
                return false;

            // The vertex must sit at a plausible distance from jx. With majOff 6 and minOff 8 the
            // scale is 10, so the vertex must be 4.5 to 28 from jx. The check is skipped when the
            // scale is 1 or less.
            double seededToStripe = Math.Sqrt(majOff * majOff + minOff * minOff);
            double distToJx = tipMaj.DistanceTo(jx);
            if (seededToStripe > 1.0 && (distToJx < seededToStripe * 0.45 || distToJx > seededToStripe * 2.8))
                return false;

            // The outer points of the fallback polyline fillet lie 80 beyond the seeds along each
            // outward line, giving FilletArc long enough legs to place tangent points.
            Point3d extMaj = preTipMaj + majOut * 80.0;
            Point3d extMin = preTipMin + minOut * 80.0;
            Point2d basePt = new Point2d(tipMaj.X, tipMaj.Y);
            Point2d basePtMaj = new Point2d(extMaj.X, extMaj.Y);
            Point2d basePtMin = new Point2d(extMin.X, extMin.Y);

            // The direct tangent-circle construction is tried first; the FilletArc calls below run
            // only if it fails.
            if (TryInfiniteLineFillet(tipMaj, majOut, minOut, radius, jx,
                    major, majSta, majOff, minor, minSta, minOff,
                    out arc, out tanMaj, out tanMin))
            {
                return true;
            }

            // The hint point is jx reflected through the vertex, so it lies on the far side of the
            // corner from the junction. FilletArc is tried with this hint first and then without
            // one.
            Point2d mirrored = new Point2d(2.0 * tipMaj.X - jx.X, 2.0 * tipMaj.Y - jx.Y);
            Point2d?[] matchTries = new[] { (Point2d?)mirrored, null };
            foreach (Point2d? match in matchTries)
            {
                Arc cand = match.HasValue
                    ? RoadGeomHelper.FilletArc(basePtMaj, basePt, basePtMin, radius, match, out tanMaj, out tanMin)
                    : RoadGeomHelper.FilletArc(basePtMaj, basePt, basePtMin, radius, out tanMaj, out tanMin);
                if (cand == null)
                    continue;
                if (!IsValidCurbReturnFillet(cand, tipMaj, majOut, minOut, jx, major, majSta, majOff, minor, minSta, minOff, tanMaj, tanMin))
                {
                    // Candidates that fail validation are disposed here because they are never
                    // handed back to the caller.
                    cand.Dispose();
                    continue;
                }

                arc = cand;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Places a circle of the given radius tangent to the two rays from vertex along majOut and
        /// minOut, with its centre on the side of each ray facing away from jx. It then builds the
        /// arc that takes the shorter sweep between the tangent points. Returns false, with arc
        /// null, on any degenerate or implausible result.
        /// </summary>
        private static bool TryInfiniteLineFillet(
            Point3d vertex,
            Vector3d majOut,
            Vector3d minOut,
            double radius,
            Point3d jx,
            Alignment major,
            double majSta,
            double majOff,
            Alignment minor,
            double minSta,
            double minOff,
            out Arc arc,
            out Point2d tanMaj,
            out Point2d tanMin)
        {
            arc = null;
            tanMaj = tanMin = new Point2d();

            Vector2d u = new Vector2d(majOut.X, majOut.Y).GetNormal();
            Vector2d v = new Vector2d(minOut.X, minOut.Y).GetNormal();
            Vector2d toJx = new Vector2d(jx.X - vertex.X, jx.Y - vertex.Y);
            // A vertex that coincides with jx leaves no direction to choose a side from.
            if (toJx.Length < 1e-9)
                return false;

            // The left normals of u and v are flipped so that neither points toward jx; each
            // centre line is its ray shifted by the radius along that normal.
            Vector2d n1 = new Vector2d(-u.Y, u.X);
            Vector2d n2 = new Vector2d(-v.Y, v.X);
            if (n1.DotProduct(toJx) > 0.0)
                n1 = -n1;
            if (n2.DotProduct(toJx) > 0.0)
                n2 = -n2;

            Point2d comm1 = new Point2d(vertex.X, vertex.Y);
            Point2d l1 = comm1 + n1 * radius;
            Point2d l2 = comm1 + n2 * radius;
            Point2d center;
            // The centre is where the two shifted lines cross; parallel rays give no centre.
            if (!LineLineIntersect2d(l1, u, l2, v, out center))
                return false;

            // Projecting the centre onto each ray gives the distance from the vertex to the
            // tangent point. Both must be at least 0.05, so each tangent point lies on its outward
            // ray and not behind the vertex.
            double dt1 = (center - comm1).DotProduct(u);
            double dt2 = (center - comm1).DotProduct(v);
            if (dt1 < 0.05 || dt2 < 0.05)
                return false;

            tanMaj = comm1 + u * dt1;
            tanMin = comm1 + v * dt2;

            Point3d arcCenter = new Point3d(center.X, center.Y, 0.0);
            // A centre more than 0.05 closer to jx than the vertex is rejected.
            // IsValidCurbReturnFillet repeats this check, but rejecting here avoids its alignment
            // queries.
            if (arcCenter.DistanceTo(jx) + 0.05 < vertex.DistanceTo(jx))
                return false;

            // Validation runs with a null candidate and the computed centre and radius, so only
            // the centre-side and tangent checks apply; the midpoint test is done below once the
            // arc exists.
            if (!IsValidCurbReturnFillet(
                    null,
                    vertex,
                    majOut,
                    minOut,
                    jx,
                    major,
                    majSta,
                    majOff,
                    minor,
                    minSta,
                    minOff,
                    tanMaj,
                    tanMin,
                    arcCenter,
                    radius))
            {
                return false;
            }

            // An Arc runs counterclockwise from its start angle to its end angle. If the sweep
            // from a1 to a2 is at most pi, that order is kept; otherwise the angles are swapped.
            // For example, a1 = 0 and a2 = 3pi/2 gives a sweep over pi, so the arc runs from 3pi/2
            // to 0, a quarter turn.
            double a1 = Math.Atan2(tanMaj.Y - center.Y, tanMaj.X - center.X);
            double a2 = Math.Atan2(tanMin.Y - center.Y, tanMin.X - center.X);
            double sweep = a2 - a1;
            while (sweep < 0.0)
                sweep += 2.0 * Math.PI;
            while (sweep >= 2.0 * Math.PI)
                sweep -= 2.0 * Math.PI;
            bool arcCcw = sweep <= Math.PI;
            arc = new Arc(arcCenter, radius, arcCcw ? a1 : a2, arcCcw ? a2 : a1);
            try
            {
                Point3d arcMid = arc.GetPointAtParameter(0.5 * (arc.StartParam + arc.EndParam));
                Point3d tipMid = new Point3d(
                    0.5 * (tanMaj.X + tanMin.X),
                    0.5 * (tanMin.Y + tanMaj.Y),
                    0.0);
                double arcMidToJx = arcMid.DistanceTo(jx);
                double tipMidToJx = tipMid.DistanceTo(jx);
                // The arc's midpoint may not be more than 0.05 farther from jx than the midpoint
                // of its chord, so the arc has to bulge toward the junction.
                if (arcMidToJx > tipMidToJx + 0.05)
                {
                    arc.Dispose();
                    arc = null;
                    return false;
                }
            }
            catch
            {
                // The arc is disposed on any failure because ownership passes to the caller only
                // on a true return.
                arc?.Dispose();
                arc = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared acceptance test for fillets from both construction paths. Checks run in order:
        /// centre versus vertex distance to jx, centre side against both offsets, tangent points
        /// beyond the vertex and on the seeded offset side, then arc-midpoint and distance limits
        /// that need a real arc. Any exception counts as a rejection.
        /// </summary>
        private static bool IsValidCurbReturnFillet(
            Arc candidate,
            Point3d vertex,
            Vector3d majOut,
            Vector3d minOut,
            Point3d jx,
            Alignment major,
            double majSta,
            double majOff,
            Alignment minor,
            double minSta,
            double minOff,
            Point2d tanMaj,
            Point2d tanMin,
            Point3d? centerOverride = null,
            double? radiusOverride = null)
        {
            // Overrides take priority, so a null candidate can be checked from a centre and radius
            // alone. Without either, the origin and radius 0 are used.
            Point3d c = centerOverride
                ?? (candidate != null ? candidate.Center : Point3d.Origin);
            double radius = radiusOverride
                ?? (candidate != null ? candidate.Radius : 0.0);

            if (c.DistanceTo(jx) + 0.05 < vertex.DistanceTo(jx))
                return false;

            // The centre must lie on the same side of each centreline as that alignment's seeded
            // offset.
            if (!ArcCenterMatchesOffset(major, majSta, majOff, c) ||
                !ArcCenterMatchesOffset(minor, minSta, minOff, c))
            {
                return false;
            }

            Point3d tp1 = new Point3d(tanMaj.X, tanMaj.Y, 0.0);
            Point3d tp2 = new Point3d(tanMin.X, tanMin.Y, 0.0);
            // Each tangent point must lie at least 0.05 beyond the vertex along its outward
            // direction.
            if ((tp1 - vertex).DotProduct(majOut) < 0.05)
                return false;
            if ((tp2 - vertex).DotProduct(minOut) < 0.05)
                return false;

            if (!TangentMatchesOffset(major, majOff, tp1) ||
                !TangentMatchesOffset(minor, minOff, tp2))
            {
                return false;
            }

            // With no arc object the remaining checks cannot run, so the candidate is accepted
            // here.
            if (candidate == null)
                return true;

            try
            {
                Point3d arcMid = candidate.GetPointAtParameter(
                    0.5 * (candidate.StartParam + candidate.EndParam));
                Point3d tipMid = new Point3d(
                    0.5 * (tanMaj.X + tanMin.X),
                    0.5 * (tanMaj.Y + tanMin.Y),
                    0.0);
                double arcMidToJx = arcMid.DistanceTo(jx);
                if (arcMidToJx > tipMid.DistanceTo(jx) + 0.05)
                    return false;

                // With offsets 6 and 8 the scale is 10, so the arc midpoint must be at least 3.5
                // from jx. For radii above 0.5 the centre must also be at least 5 from jx.
                double maxOff = Math.Sqrt(majOff * majOff + minOff * minOff);
                if (maxOff > 1.0 && arcMidToJx < maxOff * 0.35)
                    return false;

                if (radius > 0.5 && c.DistanceTo(jx) < maxOff * 0.5)
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Intersects two 2D lines given as point and direction using cross products. For example,
        /// p1 (0,0) with d1 (1,0) and p2 (3,-1) with d2 (0,1) give det 1 and t 3, so ix is (3,0).
        /// </summary>
        private static bool LineLineIntersect2d(
            Point2d p1,
            Vector2d d1,
            Point2d p2,
            Vector2d d2,
            out Point2d ix)
        {
            // On parallel or nearly parallel lines, with |det| below 1e-12, ix is left at p1 and
            // false is returned.
            ix = p1;
            double det = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(det) < 1e-12)
                return false;
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / det;
            ix = p1 + d1 * t;
            return true;
        }

        /// <summary>
        /// Tests whether center lies on the same side of the alignment as the point at offset off,
        /// using the sign of the dot product of the two vectors from the centreline point at sta.
        /// </summary>
        private static bool ArcCenterMatchesOffset(
            Alignment al,
            double sta,
            double off,
            Point3d center)
        {
            try
            {
                Point3d onCl = AlignmentPointHelper.GetPoint(al, sta, 0.0);
                Vector3d toStripe = AlignmentPointHelper.GetPoint(al, sta, off) - onCl;
                Vector3d toCenter = center - onCl;
                // A zero offset, a centre on the centreline, and any exception all count as a
                // match, so this test rejects only a centre found on the opposite side.
                if (toStripe.LengthSqrd < 1e-6 || toCenter.LengthSqrd < 1e-6)
                    return true;
                return toStripe.DotProduct(toCenter) > 0.0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Accepts a tangent point whose station-offset on the alignment has the same sign as
        /// seededOff and a magnitude of at least max(0.5, 0.45 times its magnitude). For seededOff
        /// -6 the tangent offset must be -2.7 or less. Seeds under 0.05 in magnitude pass without
        /// any check.
        /// </summary>
        private static bool TangentMatchesOffset(Alignment al, double seededOff, Point3d tanPt)
        {
            if (Math.Abs(seededOff) < 0.05)
                return true;
            try
            {
                double sta, off;
                // A point that cannot be projected onto the alignment, or any exception, is
                // rejected, whereas ArcCenterMatchesOffset accepts on an exception.
                if (!TryStationOffset(al, tanPt, out sta, out off))
                    return false;
                if (Math.Abs(off) < Math.Max(0.5, Math.Abs(seededOff) * 0.45))
                    return false;
                return Math.Sign(off) == Math.Sign(seededOff);
            }
            catch
            {
                return false;
            }
        }

        [Obsolete("Use ArcCenterMatchesOffset")]
        private static bool ArcCenterMatchesMajorOffset(
            Alignment major,
            double majSta,
            double majOff,
            Point3d center)
        {
            return ArcCenterMatchesOffset(major, majSta, majOff, center);
        }

        /// <summary>
        /// Trims the tip of every approach curve whose tag equals tag, ignoring case, and whose
        /// offset is within 0.05 of offsetM, cutting it back to tip on the side given by jx. A null
        /// or empty list is a no-op.
        /// </summary>
        private static void TrimApproachesAtOffset(
            Transaction tr,
            Database db,
            List<ApproachEnt> approach,
            string tag,
            double offsetM,
            Point3d tip,
            Point3d jx)
        {
            if (approach == null || approach.Count == 0)
                return;

            foreach (ApproachEnt p in approach)
            {
                if (!string.Equals(p.tag, tag, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Math.Abs(p.offsetM - offsetM) > 0.05)
                    continue;

                // The stored handle is replaced with the one returned by the trim, so later trims
                // and lookups through this list use the current entity.
                p.handle = PolylineOffsetHelper.TrimCurveTipToPoint(tr, db, p.handle, tip, jx);
            }
        }

        /// <summary>
        /// Draws one crosswalk centred on centreSta along al and adds a record for each entity to
        /// entities. The crossing spans CrossingWidthM along the alignment and halfRoad to each
        /// side of the centreline.
        /// </summary>
        private static void DrawCw(
            Transaction tr,
            Database db,
            Alignment al,
            double centreSta,
            MarkingDetail mk,
            double halfRoad,
            string layer,
            string role,
            List<object> entities)
        {
            // Both ends are clamped into the alignment's station range, so a crossing near an
            // alignment end comes out narrower than CrossingWidthM.
            centreSta = Clamp(centreSta, al.StartingStation, al.EndingStation);
            double half = mk.CrossingWidthM * 0.5;
            double sA = Clamp(centreSta - half, al.StartingStation, al.EndingStation);
            double sB = Clamp(centreSta + half, al.StartingStation, al.EndingStation);

            // The transverse pattern is two full-width lines across the road, one at each edge
            // station.
            if (string.Equals(mk.Pattern, "transverse", StringComparison.OrdinalIgnoreCase))
            {
                string h0 = AppendLine(tr, db,
                    AlignmentPointHelper.GetPoint(al, sA, -halfRoad),
                    AlignmentPointHelper.GetPoint(al, sA, halfRoad),
                    layer);
                string h1 = AppendLine(tr, db,
                    AlignmentPointHelper.GetPoint(al, sB, -halfRoad),
                    AlignmentPointHelper.GetPoint(al, sB, halfRoad),
                    layer);
                entities.Add(new { role = role + "_t0", handle = h0, layer = layer });
                entities.Add(new { role = role + "_t1", handle = h1, layer = layer });
                return;
            }

            // Otherwise stripes run along the alignment, packed symmetrically across the road.
            // With halfRoad 3.5, stripe 0.5 and gap 0.5: period 1, n = floor(7.5 / 1) = 7, pack
            // width 6.5, and stripe centres at offsets -3 to 3 in steps of 1. n is at least 1, and
            // the period is floored at 0.05.
            double period = Math.Max(0.05, mk.StripeWidthM + mk.StripeGapM);
            double span = halfRoad * 2.0;
            int n = Math.Max(1, (int)Math.Floor((span + mk.StripeGapM) / period));
            double packW = n * mk.StripeWidthM + (n - 1) * mk.StripeGapM;
            double t0 = -packW * 0.5;

            for (int i = 0; i < n; i++)
            {
                double a0 = t0 + i * period;
                double a1 = a0 + mk.StripeWidthM;
                double mid = (a0 + a1) * 0.5;
                Point3d pA = AlignmentPointHelper.GetPoint(al, sA, mid);
                Point3d pB = AlignmentPointHelper.GetPoint(al, sB, mid);
                // Each stripe is a segment from sA to sB at its centre offset, drawn with the
                // stripe width.
                string h = AppendWideSegment(tr, db, pA, pB, mk.StripeWidthM, layer);
                entities.Add(new
                {
                    role = string.Format("{0}_{1}", role, i),
                    handle = h,
                    layer = layer,
                    offsetTM = mid
                });
            }
        }

        /// <summary>
        /// Chooses the curb face, station and signed offset for a ramp placement from keyword
        /// matches, then derives its into-road direction and the ramp bottom point. It returns true
        /// for every input; unmatched text falls back to the major alignment's negative tip.
        /// </summary>
        private static bool TryResolvePlacementAnchor(
            Alignment major,
            Alignment minor,
            JxCtx ctx,
            double tipMajNeg,
            double tipMajPos,
            double tipMin,
            double nearSign,
            double farSign,
            double faceOff,
            PedRampPlacement place,
            PedRampDetail ramp,
            out Alignment faceAl,
            out double faceSta,
            out double faceOffSigned,
            out Point3d bottom,
            out Vector3d intoRoad,
            out string role)
        {
            faceAl = major;
            faceSta = tipMajNeg;
            faceOffSigned = nearSign * faceOff;
            bottom = Point3d.Origin;
            intoRoad = Vector3d.XAxis;
            role = string.IsNullOrWhiteSpace(place.Id) ? "ped_ramp" : "ped_ramp_" + place.Id;

            string side = (place.Side ?? "").Trim();
            string corner = (place.Corner ?? "").Trim();
            string face = (place.Face ?? "").Trim();
            // Keyword tests run on this lowercased joined text by substring, so a fragment such as
            // "neg", "_0", "pos", "_1" or "far_" in any field, the id included, sets the matching
            // flag.
            string blob = (face + "|" + side + "|" + corner + "|" + place.Id + "|" + place.ServeCrosswalk).ToLowerInvariant();

            // The minor face is chosen by an explicit face of minor, the text toward_minor, or a
            // mention of minor without any mention of major.
            bool towardMinor = face.Equals("minor", StringComparison.OrdinalIgnoreCase)
                || blob.Contains("toward_minor")
                || (blob.Contains("minor") && !blob.Contains("major"));

            bool far = side.Equals("far", StringComparison.OrdinalIgnoreCase)
                || corner.StartsWith("far", StringComparison.OrdinalIgnoreCase)
                || blob.Contains("far_");

            bool neg = blob.Contains("neg") || blob.Contains("_0")
                || side.Equals("left", StringComparison.OrdinalIgnoreCase);
            bool pos = blob.Contains("pos") || blob.Contains("_1")
                || side.Equals("right", StringComparison.OrdinalIgnoreCase);
            // With no neg or pos cue the negative side is used. If both are present, the major
            // branch takes neg.
            if (!neg && !pos)
                neg = true;

            if (towardMinor)
            {
                faceAl = minor;
                faceSta = tipMin;
                // On the minor face an explicit left, or a neg cue without an explicit right,
                // gives the negative offset; everything else gives the positive offset.
                if (side.Equals("left", StringComparison.OrdinalIgnoreCase)
                    || (neg && !side.Equals("right", StringComparison.OrdinalIgnoreCase)))
                {
                    faceOffSigned = -faceOff;
                }
                else
                    faceOffSigned = faceOff;
            }
            else
            {
                faceAl = major;
                // On the major face neg picks the tipMajNeg station, and far picks farSign over
                // nearSign for the offset.
                faceSta = neg ? tipMajNeg : tipMajPos;
                faceOffSigned = far ? (farSign * faceOff) : (nearSign * faceOff);
            }

            Point3d curbPt = AlignmentPointHelper.GetPoint(faceAl, faceSta, faceOffSigned);
            intoRoad = ResolveIntoRoadPerpToCurb(faceAl, faceSta, curbPt, place, ramp,
                towardMinor ? "toward_minor_cl" : "toward_major_cl");
            // The bottom is moved from the curb point along intoRoad by the curb-line offset plus
            // the crosswalk offset.
            double inward = ramp.CurbLineOffsetM + ramp.OffsetFromCrosswalkM;
            bottom = curbPt + intoRoad * inward;
            return true;
        }

        /// <summary>
        /// Resolves a ramp anchor as TryResolvePlacementAnchor does, then moves it to the centre
        /// station of the crosswalk the placement serves, if that crosswalk is found and enabled.
        /// cx holds the looked-up crossing, or its default when ServeCrosswalk is blank or the id
        /// is unknown.
        /// </summary>
        private static bool TryResolveCoupledRampAnchor(
            Alignment major,
            Alignment minor,
            JxCtx ctx,
            double tipMajNeg,
            double tipMajPos,
            double tipMin,
            double nearSign,
            double farSign,
            double faceOff,
            PedRampPlacement place,
            PedRampDetail ramp,
            Dictionary<string, CrossingDef> crossingById,
            out Alignment faceAl,
            out double faceSta,
            out double faceOffSigned,
            out Point3d bottom,
            out Vector3d intoRoad,
            out string role,
            out CrossingDef cx)
        {
            cx = default(CrossingDef);
            if (!TryResolvePlacementAnchor(major, minor, ctx, tipMajNeg, tipMajPos, tipMin,
                    nearSign, farSign, faceOff, place, ramp,
                    out faceAl, out faceSta, out faceOffSigned,
                    out bottom, out intoRoad, out role))
            {
                return false;
            }

            // If the crossing exists but is disabled, cx still holds it, but the station is not
            // moved.
            if (!string.IsNullOrWhiteSpace(place.ServeCrosswalk) &&
                crossingById != null &&
                crossingById.TryGetValue(place.ServeCrosswalk, out cx) && cx.Enabled)
            {
                faceSta = cx.ZebraCentreSta;
            }

            // The curb point, direction and bottom are recomputed in every case, so they match
            // faceSta whether it moved or not.
            Point3d curbRespawn = AlignmentPointHelper.GetPoint(faceAl, faceSta, faceOffSigned);
            bool towardMinor = faceAl == minor;
            intoRoad = ResolveIntoRoadPerpToCurb(faceAl, faceSta, curbRespawn, place, ramp,
                towardMinor ? "toward_minor_cl" : "toward_major_cl");
            double inward = ramp.CurbLineOffsetM + ramp.OffsetFromCrosswalkM;
            bottom = curbRespawn + intoRoad * inward;
            return true;
        }

        /// <summary>
        /// Returns the unit direction from the curb point into the road. A set AngleDeg gives a
        /// fixed world direction measured from +X, for example 90 gives (0,1,0). Otherwise the
        /// direction points from the curb point toward the centreline at the same station.
        /// </summary>
        private static Vector3d ResolveIntoRoadPerpToCurb(
            Alignment faceAl,
            double faceSta,
            Point3d curbPt,
            PedRampPlacement place,
            PedRampDetail ramp,
            string defaultInto)
        {
            if (ramp.AngleDeg.HasValue)
            {
                double rad = ramp.AngleDeg.Value * Math.PI / 180.0;
                return new Vector3d(Math.Cos(rad), Math.Sin(rad), 0.0);
            }

            Vector3d fromCl = AlignmentPointHelper.GetPoint(faceAl, faceSta, 0.0) - curbPt;
            if (fromCl.Length > 1e-9)
                return fromCl.GetNormal();

            // Only a curb point on the centreline reaches this fallback. The mode toward_flow
            // gives the alignment tangent, and every other mode, the defaults included, gives the
            // tangent turned 90 degrees counterclockwise.
            Vector3d tan = DirAt(faceAl, faceSta);
            Vector3d perp = new Vector3d(-tan.Y, tan.X, 0.0);
            string mode = !string.IsNullOrWhiteSpace(place.IntoRoad) ? place.IntoRoad
                : (!string.IsNullOrWhiteSpace(place.Orientation) ? place.Orientation : defaultInto);
            if (string.Equals(mode, "toward_flow", StringComparison.OrdinalIgnoreCase))
                return tan.GetNormal();
            return perp.GetNormal();
        }

        /// <summary>
        /// Places a pedestrian ramp at the resolved anchor by calling PlacePedCutCurbDrawBack with
        /// the same arguments.
        /// </summary>
        private static void PlacePedRamp(
            Transaction tr,
            Database db,
            Alignment faceAl,
            double faceSta,
            double faceOffSigned,
            Point3d bottom,
            Vector3d intoRoad,
            PedRampDetail ramp,
            PedRampPlacement place,
            string role,
            List<object> entities,
            string[] curbSearchLayers,
            string faceCurbLayer,
            CrossingDef cx)
        {
            // A null GeometryMode defaults to cut_curb_draw_back. The value is trimmed and
            // lowercased, and the drawn_front, follow_curb and straight_chord aliases are folded
            // into cut_curb_draw_back.
            string mode = (ramp.GeometryMode ?? "cut_curb_draw_back").Trim().ToLowerInvariant();
            if (mode == "drawn_front" || mode == "follow_curb" || mode == "straight_chord")
                mode = "cut_curb_draw_back";
            PlacePedCutCurbDrawBack(
                tr, db, faceAl, faceSta, faceOffSigned, bottom, intoRoad,
                ramp, place, role, entities, curbSearchLayers, faceCurbLayer, cx);
        }
    }
}
