/*
 * Computes 2D turning geometry between two lines using only System math. FilletCircle intersects
 * the lines, picks an offset side from a reference point and returns the tangent circle as a
 * BisectorResult. BuildTurnPlan calls FilletCircle twice, once on the given lines and once with
 * the first line shifted by a clearance, and joins the tangent points into a four-corner outline.
 * BuildRouteCandidates builds four side-offset line pairs around one pivot, and SampleArc turns a
 * center, radius and angle range into polyline points. Every DirectedLine normalizes its direction
 * when built, and the projection and intersection formulas rely on that.
 */
using System;
using System.Collections.Generic;

namespace App.SweptPath
{
    /// <summary>
    /// Pure 2D geometry for turning paths between two EP lines, no AutoCAD dependency.
    /// </summary>
    internal static class PathGeometry
    {
        // Fillet circle tangent to both lines

        public static BisectorResult FilletCircle(DirectedLine first, DirectedLine second, double radius, Point2D reference)
        {
            // The apex is where the two unshifted lines cross; it throws if the lines are
            // parallel.
            Point2D apex = IntersectLines(first, second);
            // Each perpendicular is chosen separately by comparing it with the direction from the
            // reference point toward the apex.
            Point2D towardFirst = ChooseBisectorDirection(first, apex, reference);
            Point2D towardSecond = ChooseBisectorDirection(second, apex, reference);
            // The center is where both lines meet once each is offset by radius along its chosen
            // perpendicular, so both perpendiculars must already point to the same side of their lines.
            Point2D center = IntersectLines(
                new DirectedLine(first.Origin + towardFirst * radius, first.Direction),
                new DirectedLine(second.Origin + towardSecond * radius, second.Direction));
            // Projecting the center back onto each line gives the tangent points, because the
            // center lies exactly radius away from both lines.
            Point2D tangentA = ProjectOntoLine(center, first);
            Point2D tangentB = ProjectOntoLine(center, second);
            // Atan2 returns angles in (-π, π], so the difference of the two angles lies strictly
            // between -2π and 2π.
            double startAngle = Math.Atan2(tangentA.Y - center.Y, tangentA.X - center.X);
            double endAngle = Math.Atan2(tangentB.Y - center.Y, tangentB.X - center.X);
            // The short-arc flag depends only on the two angles.
            bool isShortArc = IsShortArc(startAngle, endAngle, center, reference, radius);
            double cos = first.Direction.Dot(second.Direction);
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            // Unit directions make the dot product the cosine; the clamp keeps rounding error from
            // pushing Acos outside its domain.
            double lineAngle = Math.Acos(cos) * 180.0 / Math.PI;
            // Example: directions 60° apart give cos 0.5, lineAngle 60 and turnAngle 120;
            // perpendicular directions give 90.
            double turnAngle = 180.0 - lineAngle;
            if (turnAngle < 0.0) turnAngle = -turnAngle;
            if (turnAngle > 180.0) turnAngle = 360.0 - turnAngle;
            return new BisectorResult
            {
                TangentPointA = tangentA,
                TangentPointB = tangentB,
                Center = center,
                Radius = radius,
                StartAngle = startAngle,
                EndAngle = endAngle,
                IsShortArc = isShortArc,
                Apex = apex,
                TurnAngleDegrees = turnAngle
            };
        }

        public static Point2D IntersectLines(DirectedLine first, DirectedLine second)
        {
            // The cross product of the directions is zero for parallel lines, so a tiny value
            // means no single crossing point.
            double denom = first.Direction.Cross(second.Direction);
            if (Math.Abs(denom) < 1e-10)
                throw new InvalidOperationException("The two EP lines are parallel ΓÇö no intersection point.");
            Point2D delta = second.Origin - first.Origin;
            // Solves first.Origin + t·d1 = second.Origin + s·d2 by crossing both sides with d2.
            // Example: first (0,0) along (1,0), second (5,-3) along (0,1) gives denom 1, t 5 and
            // the point (5,0).
            double t = delta.Cross(second.Direction) / denom;
            return first.Origin + first.Direction * t;
        }

        public static Point2D ProjectOntoLine(Point2D point, DirectedLine line)
        {
            // Because Direction is unit length, the dot product is the signed distance along the
            // line to the foot of the perpendicular.
            double t = (point - line.Origin).Dot(line.Direction);
            return line.Origin + line.Direction * t;
        }

        public static Point2D ChooseBisectorDirection(DirectedLine line, Point2D apex, Point2D reference)
        {
            Point2D left = line.Direction.LeftPerpendicular();
            Point2D right = line.Direction.RightPerpendicular();
            Point2D toward = (apex - reference).Normalized;
            // Returns whichever perpendicular points more nearly toward the apex as seen from the
            // reference point; a tie returns the right one.
            if (left.Dot(toward) > right.Dot(toward)) return left;
            return right;
        }

        private static bool IsShortArc(double startAngle, double endAngle, Point2D center, Point2D reference, double radius)
        {
            // True when the counterclockwise sweep from start to end is under π. Example: start
            // π/2 and end 0 give -π/2, normalized to 3π/2, so the flag is false.
            return NormalizeAngle(endAngle - startAngle, true) < Math.PI;
        }

        private static double NormalizeAngle(double angle, bool positive)
        {
            if (positive)
            {
                while (angle < 0.0) angle += 2 * Math.PI;
                // One subtraction is enough for differences of two Atan2 results.
                if (angle > 2 * Math.PI) angle -= 2 * Math.PI;
                return angle;
            }
            while (angle > 0.0) angle -= 2 * Math.PI;
            if (angle < -2 * Math.PI) angle += 2 * Math.PI;
            return angle;
        }

        // Offset lane candidates

        public static List<PathCandidate> BuildRouteCandidates(Point2D origin, Point2D firstDirection,
            double firstLeftOffset, double firstRightOffset, Point2D secondDirection,
            double secondLeftOffset, double secondRightOffset)
        {
            // For a direction (1,0), the right perpendicular is (0,-1) and the left one is (0,1).
            Point2D firstRight = firstDirection.RightPerpendicular();
            Point2D firstLeft = firstDirection.LeftPerpendicular();
            Point2D secondRight = secondDirection.RightPerpendicular();
            Point2D secondLeft = secondDirection.LeftPerpendicular();
            var firstR = new DirectedLine(origin + firstRight * firstRightOffset, firstDirection);
            var firstL = new DirectedLine(origin + firstLeft * firstLeftOffset, firstDirection);
            var secondR = new DirectedLine(origin + secondRight * secondRightOffset, secondDirection);
            var secondL = new DirectedLine(origin + secondLeft * secondLeftOffset, secondDirection);
            // Each name gives the offset side of the first line, then of the second, and every
            // candidate shares the same origin as its pivot.
            return new List<PathCandidate>
            {
                new PathCandidate("RR", firstR, secondR, origin),
                new PathCandidate("LR", firstL, secondR, origin),
                new PathCandidate("LL", firstL, secondL, origin),
                new PathCandidate("RL", firstR, secondL, origin),
            };
        }

        // Utility

        public static double RadToDeg(double r) => r * 180.0 / Math.PI;
        public static double DegToRad(double d) => d * Math.PI / 180.0;
        /// <summary>
        /// Maps any angle into [0, 2π) by whole turns, so 2π itself becomes 0.
        /// </summary>
        public static double NormalizeRadians(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        // Turn plan with clearance offset

        public static TurnPlan BuildTurnPlan(DirectedLine first, DirectedLine second, double radius,
            double baseRadius, double clearance, Point2D reference)
        {
            // The base circle uses baseRadius on the unshifted lines, and its apex and turn angle
            // describe the whole plan.
            BisectorResult firstBisector = FilletCircle(first, second, baseRadius, reference);
            Point2D toward = ChooseBisectorDirection(first, firstBisector.Apex, reference);
            // Away is the perpendicular opposite the side where the fillet center lies, so the
            // shifted first line moves clearance units out from that center.
            Point2D away = new Point2D(-toward.X, -toward.Y);
            BisectorResult secondBisector = FilletCircle(
                new DirectedLine(first.Origin + away * clearance, first.Direction), second, radius, reference);
            // Corners run A1, B1, B2, A2, so consecutive points go along the first circle's
            // tangents and back along the second's, closing a quadrilateral.
            return new TurnPlan
            {
                FirstBisector = firstBisector,
                SecondBisector = secondBisector,
                Corners = new[]
                {
                    firstBisector.TangentPointA, firstBisector.TangentPointB,
                    secondBisector.TangentPointB, secondBisector.TangentPointA
                },
                Clearance = clearance,
                Radius = radius,
                Angle = firstBisector.TurnAngleDegrees
            };
        }

        // Arc sampling

        public static List<Point2D> SampleArc(Point2D center, double radius, double startAngle, double endAngle,
            bool counterClockwise, int segments = 24)
        {
            var points = new List<Point2D>();
            double sweep;
            // The sweep is the positive angle travelled in the chosen direction. Example: start 0
            // and end π/2 give π/2 counterclockwise, but clockwise -π/2 wraps to 3π/2.
            if (counterClockwise)
            {
                sweep = endAngle - startAngle;
                while (sweep < 0.0) sweep += 2 * Math.PI;
            }
            else
            {
                sweep = startAngle - endAngle;
                while (sweep < 0.0) sweep += 2 * Math.PI;
            }
            // Inclusive bounds yield segments + 1 points, so both arc ends are present; equal
            // start and end angles give a zero sweep and repeated points.
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double angle = counterClockwise ? startAngle + t * sweep : startAngle - t * sweep;
                points.Add(new Point2D(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
            }
            return points;
        }

        public static double ArcRadiusForAngle(double angleDegrees, double distance)
        {
            double half = DegToRad(angleDegrees / 2.0);
            // Near a zero angle the tangent would blow up, so a fixed multiple of the distance is
            // returned instead.
            if (Math.Abs(half) < 1e-6) return distance * 10.0;
            // Example: 90° with distance 10 gives tan 45° = 1 and radius 10; 60° gives 10 / tan
            // 30° ≈ 17.32.
            return distance / Math.Tan(half);
        }

        // Math primitives

        public struct Point2D
        {
            public double X, Y;
            public Point2D(double x, double y) { X = x; Y = y; }
            public static Point2D operator +(Point2D a, Point2D b) => new Point2D(a.X + b.X, a.Y + b.Y);
            public static Point2D operator -(Point2D a, Point2D b) => new Point2D(a.X - b.X, a.Y - b.Y);
            public static Point2D operator *(Point2D a, double s) => new Point2D(a.X * s, a.Y * s);
            public static Point2D operator *(double s, Point2D a) => a * s;
            public double Length => Math.Sqrt(X * X + Y * Y);
            /// <summary>
            /// A near-zero vector normalizes to (1,0) rather than dividing by zero, so a zero
            /// direction still yields a usable line.
            /// </summary>
            public Point2D Normalized => Length < 1e-12 ? new Point2D(1, 0) : this * (1.0 / Length);
            public double Dot(Point2D o) => X * o.X + Y * o.Y;
            /// <summary>
            /// The scalar 2D cross product is positive when o lies counterclockwise of this vector
            /// and zero when they are parallel.
            /// </summary>
            public double Cross(Point2D o) => X * o.Y - Y * o.X;
            /// <summary>
            /// The left perpendicular is this vector turned 90° counterclockwise; the right one is
            /// turned 90° clockwise.
            /// </summary>
            public Point2D LeftPerpendicular() => new Point2D(-Y, X);
            public Point2D RightPerpendicular() => new Point2D(Y, -X);
            public override string ToString() => $"({X:F4}, {Y:F4})";
        }

        public struct DirectedLine
        {
            public Point2D Origin, Direction;
            /// <summary>
            /// Normalizing here is what lets the dot products in ProjectOntoLine and FilletCircle
            /// act as lengths and cosines.
            /// </summary>
            public DirectedLine(Point2D origin, Point2D direction) { Origin = origin; Direction = direction.Normalized; }
        }

        public class PathCandidate
        {
            public string Name;
            public DirectedLine First;
            public DirectedLine Second;
            public Point2D Pivot;
            public PathCandidate(string name, DirectedLine first, DirectedLine second, Point2D pivot)
            {
                Name = name; First = first; Second = second; Pivot = pivot;
            }
        }

        /// <summary>
        /// Angles are in radians, measured from the center to each tangent point, while
        /// TurnAngleDegrees is in degrees.
        /// </summary>
        public struct BisectorResult
        {
            public Point2D TangentPointA;
            public Point2D TangentPointB;
            public Point2D Center;
            public double Radius;
            public double StartAngle;
            public double EndAngle;
            public bool IsShortArc;
            public Point2D Apex;
            public double TurnAngleDegrees;
        }

        /// <summary>
        /// Angle repeats the first fillet's turn angle in degrees, and Radius is the one used for
        /// the shifted second fillet.
        /// </summary>
        public struct TurnPlan
        {
            public BisectorResult FirstBisector;
            public BisectorResult SecondBisector;
            public Point2D[] Corners;
            public double Clearance;
            public double Radius;
            public double Angle;
        }
    }
}
