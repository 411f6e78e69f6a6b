using System;
using System.Collections.Generic;

namespace CadTools
{
    /// <summary>
    /// Pure plane geometry for fitting tangent arcs between two lines.
    /// No AutoCAD APIs — operates on simple Point2(X, Y) structs.
    /// 
    /// Angles are in radians unless stated otherwise (use ToRadians/ToDegrees helpers when needed).
    /// </summary>
    internal static class GeometryUtils
    {
        public struct Point2
        {
            public double X, Y;
            public Point2(double x, double y) { X = x; Y = y; }
            public static Point2 operator +(Point2 a, Point2 b) => new Point2(a.X + b.X, a.Y + b.Y);
            public static Point2 operator -(Point2 a, Point2 b) => new Point2(a.X - b.X, a.Y - b.Y);
            public static Point2 operator *(Point2 a, double k) => new Point2(a.X * k, a.Y * k);
            public static Point2 operator *(double k, Point2 a) => a * k;
            public double Length() => Math.Sqrt(X * X + Y * Y);
            public Point2 Normalized() => Length() < 1e-12 ? new Point2(1, 0) : this * (1.0 / Length());
            public double Dot(Point2 b) => X * b.X + Y * b.Y;
            public double Cross(Point2 b) => X * b.Y - Y * b.X; // z-component
            public Point2 Perpendicular() => new Point2(-Y, X); // 90 CCW
            public Point2 PerpendicularClockwise() => new Point2(Y, -X); // 90 CW
            public override string ToString() => $"({X:F4}, {Y:F4})";
        }

        public struct Line2
        {
            public Point2 Origin;      // anchor point on the line
            public Point2 Direction;   // unit direction
            public Line2(Point2 origin, Point2 direction) { Origin = origin; Direction = direction.Normalized(); }
        }

        public class NamedCorner
        {
            public string Name;        // "RR","LR","LL","RL"
            public Line2 Start;        // incoming offset line
            public Line2 End;          // outgoing offset line
            public Point2 Anchor;      // intersection point

            public NamedCorner(string name, Line2 start, Line2 end, Point2 anchor)
            {
                Name = name;
                Start = start;
                End = end;
                Anchor = anchor;
            }
        }

        public struct TangentSolution
        {
            public Point2 PointA;      // tangent point on the first line
            public Point2 PointB;      // tangent point on the second line
            public Point2 Apex;        // arc centre
            public double Radius;      // radius
            public double AngleStart;  // angle of PointA seen from the centre (radians, 0 = +X axis)
            public double AngleEnd;    // angle of PointB seen from the centre (radians)
            public bool UsesLongArc;   // true when the CCW sweep from AngleStart to AngleEnd is below 180°
            public Point2 Vertex;      // intersection of the two lines
            public double Angle;       // deflection angle in degrees
        }

        public struct DoubleTangentSolution
        {
            public TangentSolution First;
            public TangentSolution Second;
            public Point2[] Corners;
            public double Spacing;
            public double RadiusA;
            public double RadiusB;
        }

        /// <summary>
        /// Fit an arc of the given radius between two lines, offset to the side
        /// chosen by <paramref name="towards"/>.
        /// </summary>
        public static TangentSolution SolveTangentPoint(Line2 first, Line2 second, double radius, Point2 towards)
        {
            Point2 vertex = IntersectLines(first, second);
            Point2 normalA = PickNormalTowards(first, vertex, towards);
            Point2 normalB = PickNormalTowards(second, vertex, towards);
            // The centre lies on the bisector, radius from each line: the sum of the two normals
            // reaches 1 + nA·nB along either of them (e.g. 90° corner, R=10 gives a centre 10 from each line).
            Point2 apex = vertex + (normalA + normalB) * (radius / (1 + normalA.Dot(normalB)));
            Point2 pointA = ProjectOntoLine(apex, first);
            Point2 pointB = ProjectOntoLine(apex, second);
            double angleStart = Math.Atan2(pointA.Y - apex.Y, pointA.X - apex.X);
            double angleEnd = Math.Atan2(pointB.Y - apex.Y, pointB.X - apex.X);
            // The flag is true when the CCW sweep from AngleStart to AngleEnd is under π, despite
            // its name; apex, towards and radius do not affect the result.
            bool usesLongArc = IsShortCounterClockwise(angleStart, angleEnd, apex, towards, radius);

            // Directions are unit length from the Line2 constructor, so the dot product is the
            // cosine of the angle between them; clamping keeps Acos from returning NaN when
            // rounding pushes it past ±1.
            double cos = first.Direction.Dot(second.Direction);
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            double between = Math.Acos(cos) * 180.0 / Math.PI;
            // Deflection is 180 minus the included angle: collinear same-direction lines (cos 1)
            // give 180, lines at 90° give 90.
            double deflection = 180.0 - between;
            if (deflection < 0)
                deflection = -deflection;
            if (deflection > 180.0)
                deflection = 360.0 - deflection;

            return new TangentSolution
            {
                PointA = pointA,
                PointB = pointB,
                Apex = apex,
                Radius = radius,
                AngleStart = angleStart,
                AngleEnd = angleEnd,
                UsesLongArc = usesLongArc,
                Vertex = vertex,
                Angle = deflection,
            };
        }

        /// <summary>
        /// Intersect two infinite lines. Throws if the lines are parallel.
        /// </summary>
        public static Point2 IntersectLines(Line2 a, Line2 b)
        {
            double denom = a.Direction.Cross(b.Direction);
            // Near-parallel lines are rejected to avoid dividing by a tiny cross product and
            // landing the vertex far away.
            if (Math.Abs(denom) < 1e-10)
                throw new InvalidOperationException("The two EP lines are parallel ΓÇö no intersection point.");
            Point2 d = b.Origin - a.Origin;
            // Solves a.Origin + t·a.Dir = b.Origin + s·b.Dir by crossing both sides with b.Dir,
            // which removes s.
            double t = d.Cross(b.Direction) / denom;
            return a.Origin + a.Direction * t;
        }

        /// <summary>
        /// Perpendicular foot of a point on a line.
        /// </summary>
        public static Point2 ProjectOntoLine(Point2 pt, Line2 line)
        {
            // Direction is unit length, so the dot product is the signed distance along the line
            // from Origin to the foot.
            double t = (pt - line.Origin).Dot(line.Direction);
            return line.Origin + line.Direction * t;
        }

        /// <summary>
        /// Pick the normal of the line (CCW or CW) that is more aligned with
        /// the vector from <paramref name="towards"/> to <paramref name="vertex"/>.
        /// </summary>
        public static Point2 PickNormalTowards(Line2 line, Point2 vertex, Point2 towards)
        {
            Point2 left = line.Direction.Perpendicular();
            Point2 right = line.Direction.PerpendicularClockwise();
            // The vector points from towards to the vertex, so the chosen normal faces away from
            // towards; if they coincide, Normalized returns (1, 0) and the pick depends only on
            // line direction.
            Point2 dir = (vertex - towards).Normalized();
            // On a tie (dir parallel to the line) the clockwise normal is returned.
            return left.Dot(dir) > right.Dot(dir) ? left : right;
        }

        private static bool IsShortCounterClockwise(double startAngle, double endAngle, Point2 apex, Point2 towards, double radius)
        {
            return NormalizeSweep(endAngle - startAngle, true) < Math.PI;
        }

        private static double NormalizeSweep(double d, bool ccw)
        {
            // The CCW branch maps a sweep into [0, 2π], the CW branch into [-2π, 0]; only one wrap
            // is applied after the loop, which is enough for differences of two Atan2 results.
            if (ccw) { while (d < 0) d += 2 * Math.PI; if (d > 2 * Math.PI) d -= 2 * Math.PI; }
            else { while (d > 0) d -= 2 * Math.PI; if (d < -2 * Math.PI) d += 2 * Math.PI; }
            return d;
        }

        /// <summary>
        /// Build the four offset cases (RR, LR, LL, RL) for a single intersection.
        /// </summary>
        public static List<NamedCorner> MakeCornerRegions(Point2 I, Point2 uIn, double leftIn, double rightIn,
                                                          Point2 uOut, double leftOut, double rightOut)
        {
            Point2 uInCW = uIn.PerpendicularClockwise();   // 90 CW
            Point2 uInCCW = uIn.Perpendicular();           // 90 CCW
            Point2 uOutCW = uOut.PerpendicularClockwise(); // 90 CW
            Point2 uOutCCW = uOut.Perpendicular();         // 90 CCW

            var rIn = new Line2(I + uInCW * rightIn, uIn);
            var lIn = new Line2(I + uInCCW * leftIn, uIn);
            var rOut = new Line2(I + uOutCW * rightOut, uOut);
            var lOut = new Line2(I + uOutCCW * leftOut, uOut);

            var results = new List<NamedCorner>
            {
                new NamedCorner("RR", rIn, rOut, I),
                new NamedCorner("LR", lIn, rOut, I),
                new NamedCorner("LL", lIn, lOut, I),
                new NamedCorner("RL", rIn, lOut, I),
            };
            return results;
        }

        // ===== Helpers =====

        public static double ToDegrees(double r) => r * 180 / Math.PI;
        public static double ToRadians(double d) => d * Math.PI / 180;
        /// <summary>
        /// Returns an angle in [0, 2π).
        /// </summary>
        public static double NormalizeRadians(double a) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }

        /// <summary>
        /// Fit two arcs: the first between both lines with <paramref name="radiusB"/>,
        /// the second between a copy of the first line moved by <paramref name="spacing"/>
        /// and the second line with <paramref name="radiusA"/>.
        /// </summary>
        public static DoubleTangentSolution SolveDoubleTangent(Line2 first, Line2 second, double radiusA, double radiusB,
                                                               double spacing, Point2 towards)
        {
            TangentSolution firstSolution = SolveTangentPoint(first, second, radiusB, towards);
            // This is the same normal SolveTangentPoint used for the first line, so negating it
            // shifts the copy to the side of towards; spacing is measured perpendicular to the
            // first line.
            Point2 normal = PickNormalTowards(first, firstSolution.Vertex, towards);
            Point2 away = new Point2(-normal.X, -normal.Y);
            // The second arc uses radiusA and the first uses radiusB.
            TangentSolution secondSolution = SolveTangentPoint(new Line2(first.Origin + away * spacing, first.Direction),
                                                               second, radiusA, towards);
            return new DoubleTangentSolution
            {
                First = firstSolution,
                Second = secondSolution,
                Corners = new[] { firstSolution.PointA, firstSolution.PointB, secondSolution.PointB, secondSolution.PointA },
                Spacing = spacing,
                RadiusA = radiusA,
                RadiusB = radiusB,
            };
        }

        /// <summary>
        /// Sample an arc into a list of points (segments + 1 points).
        /// </summary>
        public static List<Point2> SampleArc(Point2 center, double radius, double startAngle, double endAngle,
                                             bool ccw, int segments = 24)
        {
            var verts = new List<Point2>();
            double sweep;
            if (ccw)
            {
                // The sweep is wrapped into [0, 2π); equal angles give zero sweep, so all points
                // coincide rather than making a full circle.
                sweep = endAngle - startAngle;
                while (sweep < 0) sweep += 2 * Math.PI;
            }
            else
            {
                sweep = startAngle - endAngle;
                while (sweep < 0) sweep += 2 * Math.PI;
            }
            // Returns segments + 1 points including both ends; segments must be positive, since
            // zero divides by zero and yields NaN angles.
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double angle = ccw ? startAngle + t * sweep : startAngle - t * sweep;
                verts.Add(new Point2(center.X + radius * Math.Cos(angle),
                                     center.Y + radius * Math.Sin(angle)));
            }
            return verts;
        }

        /// <summary>
        /// radius / tan(angle/2) for an angle in degrees; radius * 10 when the angle is near zero.
        /// </summary>
        public static double TangentLength(double angleDeg, double radius)
        {
            double half = ToRadians(angleDeg / 2.0);
            // Near zero the tangent length grows without bound, so a capped value of 10 × radius
            // is returned instead; e.g. angle 90, radius 20 gives 20 / tan 45° = 20.
            if (Math.Abs(half) < 1e-6)
                return radius * 10.0;
            return radius / Math.Tan(half);
        }
    }
}
