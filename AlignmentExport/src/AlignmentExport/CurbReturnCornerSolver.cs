/*
 * Pairs major and minor curb line specs by corner family and fits a fixed-radius curb return into
 * one corner in the XY plane. BuildReturnPairs looks up prefixed keys such as "maj_dn_near_ep" and
 * "min_west_ep" in a spec dictionary and emits a ReturnPair for each complete pairing.
 * SolveSimpleRadius offsets both corner edges by the radius to find the arc centre, derives the
 * tangent points and arc midpoint, then runs a chain of side checks against the road intersection
 * point (IP). Every outcome comes back as a CurbReturnResult, with Success false and a
 * RejectReason naming the first check that failed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// 2-D planner for curb returns at intersection corners.
    /// Output is pure data the AutoCAD layer translates into an arc.
    /// </summary>
    public static class CurbReturnCornerSolver
    {
        /// <summary>
        /// These key constants hold the same strings as DefaultCornerFamilies, which
        /// BuildReturnPairs appends to its major and minor key prefixes.
        /// </summary>
        public const string EdgePointKey = "ep";
        public const string CurbFaceKey = "curbFace";
        public const string CurbBackKey = "curbBack";
        public const string SwOuterKey = "swOuter";

        /// <summary>Side keys used for pairing major and minor line specs.</summary>
        public static readonly string[] DefaultCornerFamilies =
        {
            "ep",
            "curbFace",
            "curbBack",
            "swOuter",
        };

        /// <summary>
        /// One matched major/minor spec pair for a corner family; Kind records which prefix pairing
        /// produced it.
        /// </summary>
        public sealed class ReturnPair
        {
            public ReturnKind Kind;
            public string Side;
            public CurbSpec MajorSpec;
            public CurbSpec MinorSpec;
        }

        /// <summary>
        /// Walks each family in DefaultCornerFamilies order and tries two pairings: "maj_dn_near_"
        /// with "min_west_" gives MajorDownNear, and "maj_up_near_" with "min_east_" gives
        /// MajorUpNear. A pairing is added only when both keys hold non-null specs, so a family
        /// yields zero, one or two pairs, and a null dictionary yields an empty list. Example: with
        /// only "maj_up_near_ep" and "min_east_ep" present, the result is one MajorUpNear pair with
        /// Side "ep".
        /// </summary>
        public static IReadOnlyList<ReturnPair> BuildReturnPairs(
            IReadOnlyDictionary<string, CurbSpec> lineSpecs)
        {
            var pairs = new List<ReturnPair>();
            foreach (string slot in DefaultCornerFamilies)
            {
                CurbSpec nearDn, minWest;
                if (TryGetRequired(lineSpecs, "maj_dn_near_" + slot, out nearDn) &&
                    TryGetRequired(lineSpecs, "min_west_" + slot, out minWest))
                {
                    pairs.Add(new ReturnPair
                    {
                        Kind = ReturnKind.MajorDownNear,
                        Side = slot,
                        MajorSpec = nearDn,
                        MinorSpec = minWest,
                    });
                }
                CurbSpec nearUp, minEast;
                if (TryGetRequired(lineSpecs, "maj_up_near_" + slot, out nearUp) &&
                    TryGetRequired(lineSpecs, "min_east_" + slot, out minEast))
                {
                    pairs.Add(new ReturnPair
                    {
                        Kind = ReturnKind.MajorUpNear,
                        Side = slot,
                        MajorSpec = nearUp,
                        MinorSpec = minEast,
                    });
                }
            }
            return pairs;
        }

        /// <summary>
        /// Treats a null map, a missing key and a key mapped to null all as absent, and sets spec
        /// to null in each of those cases.
        /// </summary>
        private static bool TryGetRequired(
            IReadOnlyDictionary<string, CurbSpec> map,
            string key,
            out CurbSpec spec)
        {
            if (map != null && map.TryGetValue(key, out spec) && spec != null)
                return true;
            spec = null;
            return false;
        }

        /// <param name="keepCorner">Corner vertex the return is fitted into.</param>
        /// <param name="dirToPeer">Direction of the first keep edge from the corner.</param>
        /// <param name="dirToIp">Direction of the second keep edge from the corner.</param>
        /// <param name="radiusM">Return radius — each keep edge is set back by it.</param>
        /// <param name="ipPoint">Intersection point (IP) of the crossing roads.</param>
        /// <param name="preferOutsideCorner">
        ///   Optional point on the expected side; a centre on the opposite side is rejected.
        /// </param>
        public static CurbReturnResult SolveSimpleRadius(
            Point3d keepCorner,
            Vector3d dirToPeer,
            Vector3d dirToIp,
            double radiusM,
            Point3d ipPoint,
            Point3d? preferOutsideCorner = null)
        {
            // Lower bound reused for the radius and for both tangent run lengths.
            const double DRILL_MIN_RADIUS_M = 0.05;

            // Most rejections return this object, so a failure still reports the input corner and
            // radius.
            var result = new CurbReturnResult
            {
                Success = false,
                Origin = keepCorner,
                Radius = radiusM,
            };

            if (radiusM < DRILL_MIN_RADIUS_M)
            {
                result.RejectReason = "radiusM too small";
                return result;
            }

            // Only X and Y are used; a vertical or zero direction has no plan length and is
            // rejected just below.
            Vector2d dirKeepToPeer = new Vector2d(dirToPeer.X, dirToPeer.Y);
            Vector2d dirKeepToIp = new Vector2d(dirToIp.X, dirToIp.Y);
            if (dirKeepToPeer.Length < 1e-9 || dirKeepToIp.Length < 1e-9)
            {
                result.RejectReason = "keep directions degenerate";
                return result;
            }
            dirKeepToPeer = dirKeepToPeer.GetNormal();
            dirKeepToIp = dirKeepToIp.GetNormal();
            // The dot product is clamped to [-1, 1] so rounding on nearly parallel unit vectors
            // cannot push Acos outside its domain.
            double splayAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dirKeepToPeer.DotProduct(dirKeepToIp))));
            // The angle is in radians: 0.0873 and 3.0543 are about 5° and 175°, so near-collinear
            // and near-reversed edges are rejected before the offset lines become almost parallel.
            if (splayAngle < 0.0873 || splayAngle > 3.0543)
            {
                result.RejectReason = $"corner angle invalid ({splayAngle * 180.0 / Math.PI:F1}°)";
                return result;
            }

            Point2d keepCornerXY = new Point2d(keepCorner.X, keepCorner.Y);
            Vector2d cornerToThroat = new Vector2d(
                ipPoint.X - keepCorner.X,
                ipPoint.Y - keepCorner.Y);
            if (cornerToThroat.Length < 1e-9)
            {
                result.RejectReason = "vertex coincides with IP — wrong pair or wrong corner";
                return result;
            }
            // Left-hand normals of each edge; each is flipped when it points toward the IP, so
            // both end up facing away from the IP, or square to it when the dot product is zero.
            Vector2d keepPerpToPeer = new Vector2d(-dirKeepToPeer.Y, dirKeepToPeer.X);
            Vector2d keepPerpToIp = new Vector2d(-dirKeepToIp.Y, dirKeepToIp.X);
            if (keepPerpToPeer.DotProduct(cornerToThroat) > 0)
            {
                keepPerpToPeer = -keepPerpToPeer;
            }
            if (keepPerpToIp.DotProduct(cornerToThroat) > 0)
            {
                keepPerpToIp = -keepPerpToIp;
            }
            // Each point lies on a line parallel to its edge at distance radiusM; the arc centre
            // is where those two offset lines cross.
            Point2d offsetKeepCenterXY = keepCornerXY + keepPerpToPeer * radiusM;
            Point2d offsetVertexCenterXY = keepCornerXY + keepPerpToIp * radiusM;

            Point2d arcCenterXY;
            if (!IntersectLines(
                   offsetKeepCenterXY, dirKeepToPeer,
                   offsetVertexCenterXY, dirKeepToIp,
                   out arcCenterXY))
            {
                result.RejectReason = "offset-leg intersection failed (parallel edges)";
                return result;
            }

            // Projecting the centre onto each edge gives the distance from the corner to that
            // tangent point; a negative or tiny run means the tangent would fall behind the
            // corner.
            double peerRunM = (arcCenterXY - keepCornerXY).DotProduct(dirKeepToPeer);
            double ipRunM = (arcCenterXY - keepCornerXY).DotProduct(dirKeepToIp);
            if (peerRunM < DRILL_MIN_RADIUS_M || ipRunM < DRILL_MIN_RADIUS_M)
            {
                result.RejectReason = "tangent distances not outbound along keep dirs (likely reverse quadrant)";
                return result;
            }

            // Tangent points are the feet of the perpendiculars from the centre onto each edge,
            // each radiusM from the centre.
            Point2d peerTangentXY = keepCornerXY + dirKeepToPeer * peerRunM;
            Point2d ipTangentXY = keepCornerXY + dirKeepToIp * ipRunM;
            var arcCenter = new Point3d(arcCenterXY.X, arcCenterXY.Y, 0);
            var ipPointFlat = new Point3d(ipPoint.X, ipPoint.Y, 0);
            double arcCenterToIpM = arcCenter.DistanceTo(ipPointFlat);
            double cornerToIpM = cornerToThroat.Length;
            const double TANGENT_PEER_INTRUSION_TOL_M = 0.05;
            // With the 0.05 m tolerance and a corner 10 m from the IP, a centre 9.9 m from the IP
            // is rejected while one 9.96 m away passes.
            if (arcCenterToIpM + TANGENT_PEER_INTRUSION_TOL_M < cornerToIpM)
            {
                result.RejectReason = "REJECT reverse: arc center closer to IP than vertex (center in throat)";
                result.Center = arcCenter;
                result.CenterOutside = false;
                return result;
            }

            // The hint and the centre must lie on the same side of the chord midpoint, judged by
            // the sign of their dot product; vectors shorter than about 1 mm skip the test. The
            // hint's Z enters this vector, while the chord midpoint sits at Z 0.
            if (preferOutsideCorner.HasValue)
            {
                var chordMid = new Point3d(
                    0.5 * (peerTangentXY.X + ipTangentXY.X),
                    0.5 * (peerTangentXY.Y + ipTangentXY.Y),
                    0);
                Vector3d chordMidToPrefer = preferOutsideCorner.Value - chordMid;
                Vector3d chordMidToCenter = arcCenter - chordMid;
                if (chordMidToPrefer.LengthSqrd > 1e-6 && chordMidToCenter.LengthSqrd > 1e-6
                    && chordMidToPrefer.DotProduct(chordMidToCenter) < 0)
                {
                    result.RejectReason = "REJECT: center opposite preferOutsideCorner (wrong quadrant / pair)";
                    result.Center = arcCenter;
                    return result;
                }
            }

            // Runs after the side test, so a hint near the IP that also fails that test is
            // reported under the side-test reason. DistanceTo here is 3-D.
            if (preferOutsideCorner.HasValue)
            {
                if (preferOutsideCorner.Value.DistanceTo(ipPoint) < 0.5)
                {
                    result.RejectReason = "preferOutsideCorner must not be the IP — use outer-corner mirror / stem-outer point";
                    return result;
                }
            }

            // Polar angles of the two tangent points about the centre, each in (-π, π].
            double peerAngle = Math.Atan2(
                peerTangentXY.Y - arcCenter.Y,
                peerTangentXY.X - arcCenter.X);
            double ipAngle = Math.Atan2(
                ipTangentXY.Y - arcCenter.Y,
                ipTangentXY.X - arcCenter.X);

            // ccw is the counter-clockwise sweep from the peer tangent to the IP tangent,
            // normalised to [0, 2π).
            double ccw = ipAngle - peerAngle;
            while (ccw < 0) ccw += 2 * Math.PI;
            while (ccw >= 2 * Math.PI) ccw -= 2 * Math.PI;

            // Picks the start of the shorter sweep so that midAngle bisects the arc of at most π
            // between the tangents. Example: peer at π/2 and IP at 0 give ccw = 3π/2, so the sweep
            // starts at 0 with diff π/2 and midAngle is π/4; swapping the two gives ccw = π/2 and
            // the same π/4.
            bool ccwIsMinor = ccw <= Math.PI;
            double minorAngle = ccwIsMinor ? peerAngle : ipAngle;
            double otherAngle = ccwIsMinor ? ipAngle : peerAngle;
            double diff = (otherAngle - minorAngle + 4 * Math.PI) % (2 * Math.PI);
            double midAngle;
            if (diff > Math.PI)
            {
                midAngle = minorAngle + 0.5 * (ccwIsMinor ? ccw : 2 * Math.PI - ccw);
            }
            else
            {
                midAngle = minorAngle + 0.5 * diff;
            }

            // The arc midpoint and the chord midpoint are compared by their distance to the IP,
            // which shows which way the arc bows.
            var apexArcMid = new Point3d(
                arcCenter.X + radiusM * Math.Cos(midAngle),
                arcCenter.Y + radiusM * Math.Sin(midAngle),
                0);
            var apexChordMidPeerIp = new Point3d(
                0.5 * (peerTangentXY.X + ipTangentXY.X),
                0.5 * (peerTangentXY.Y + ipTangentXY.Y),
                0);
            double apexArcDist = apexArcMid.DistanceTo(ipPointFlat);
            double apexChordDist = apexChordMidPeerIp.DistanceTo(ipPointFlat);

            const double CHORD_TOL = 0.05;
            // The arc midpoint may be at most 0.05 m farther from the IP than the chord midpoint,
            // so the arc must bow toward the IP; this failure result still carries the computed
            // geometry for inspection.
            if (!(apexArcDist <= apexChordDist + CHORD_TOL))
            {
                result.RejectReason = "REJECT reverse bulge: arc mid farther from IP than chord (concave wrong way)";
                result.Center = arcCenter;
                result.TangentSource = new Point3d(peerTangentXY.X, peerTangentXY.Y, 0);
                result.TangentDest = new Point3d(ipTangentXY.X, ipTangentXY.Y, 0);
                result.MidDistance = apexArcDist;
                result.ChordDistance = apexChordDist;
                result.ArcBulgesIntoThroat = false;
                result.CenterOutside = true;
                return result;
            }

            // For corners more than 2 m from the IP, the arc midpoint must stay at least half of
            // max(1, 0.35·cornerToIpM) from it: at 10 m the limit is 1.75 m, and at 2 m or less
            // the test is skipped.
            double minApexDist = Math.Max(1.0, 0.35 * cornerToIpM);
            if (apexArcDist < minApexDist * 0.5 && cornerToIpM > 2.0)
            {
                result.RejectReason = "REJECT: arc mid too close to IP (crosses throat / CL)";
                result.Center = arcCenter;
                return result;
            }

            // A fresh result is built here, with tangent points and centre flattened to Z 0.
            return new CurbReturnResult
            {
                Success = true,
                Origin = keepCorner,
                TangentSource = new Point3d(peerTangentXY.X, peerTangentXY.Y, 0),
                TangentDest = new Point3d(ipTangentXY.X, ipTangentXY.Y, 0),
                Center = arcCenter,
                Radius = radiusM,
                MidDistance = apexArcDist,
                ChordDistance = apexChordDist,
                CenterOutside = true,
                ArcBulgesIntoThroat = true,
            };
        }

        /// <summary>
        /// Reflects point through center in XY and drops Z, giving a point on the far side of
        /// center from point; center (10, 5) and point (12, 8) give (8, 2).
        /// </summary>
        public static Point3d OutsideCornerHint(Point3d center, Point3d point)
        {
            return new Point3d(
                2 * center.X - point.X,
                2 * center.Y - point.Y,
                0);
        }

        /// <summary>
        /// Solves p1 + d1·t = p2 + d2·s with 2-D cross products, t = ((p2 − p1) × d2) / (d1 × d2);
        /// a cross below 1e-12 means parallel lines and returns false with intersection left at p1.
        /// Example: p1 (0, 1), d1 (1, 0), p2 (2, 0), d2 (0, 1) give cross 1, t = 2 and intersection
        /// (2, 1).
        /// </summary>
        private static bool IntersectLines(
            Point2d p1,
            Vector2d d1,
            Point2d p2,
            Vector2d d2,
            out Point2d intersection)
        {
            intersection = p1;
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-12)
            {
                return false;
            }
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            intersection = p1 + d1 * t;
            return true;
        }

        /// <summary>
        /// Spec record looked up by key in BuildReturnPairs; this class only tests it for null and
        /// carries it into ReturnPair.
        /// </summary>
        public sealed class CurbSpec
        {
            public string Key;
            public string Label;
            public string Description;
            public string Source;
            public string Target;
            public string Comment;
            public double Weight;
        }

        /// <summary>Returned value of <see cref="ComputeCurbReturn"/>.</summary>
        public sealed class CurbReturnResult
        {
            /// <summary>
            /// On failure only some checks fill Center, tangents or distances beyond Origin and
            /// Radius; on success every geometric field is set and CenterOutside and
            /// ArcBulgesIntoThroat are both true.
            /// </summary>
            public bool Success;
            public string RejectReason;
            public Point3d Origin;
            public Point3d TangentSource;
            public Point3d TangentDest;
            public Point3d Center;
            public double Radius;
            public double MidDistance;
            public double ChordDistance;
            public bool CenterOutside;
            public bool ArcBulgesIntoThroat;
        }

        /// <summary>
        /// BuildReturnPairs sets MajorDownNear for down-near major specs paired with west minor
        /// specs, and MajorUpNear for up-near specs paired with east.
        /// </summary>
        public enum ReturnKind
        {
            MajorDownNear = 0,
            MajorUpNear = 1,
            ReservedTwo = 2,
            ReservedThree = 3,
        }
    }
}
