/*
 * Helpers over Navisworks BoundingBox3D and Point3D. They turn boxes and points into anonymous
 * x/y/z objects for JSON, test whether two axis-aligned boxes overlap, and build new boxes by
 * shifting, growing or merging. Every method builds a new value from the corner coordinates it
 * reads.
 */
using Autodesk.Navisworks.Api;

namespace NavisworksBridge
{
    internal static class BoundingBoxMath
    {
        /// <summary>
        /// Produces the same min/max/center shape that ItemJsonSerializer builds inline for an
        /// item's boundingBox.
        /// </summary>
        public static object ToPointTuples(BoundingBox3D bbox)
        {
            return new
            {
                min = new { x = bbox.Min.X, y = bbox.Min.Y, z = bbox.Min.Z },
                max = new { x = bbox.Max.X, y = bbox.Max.Y, z = bbox.Max.Z },
                center = new { x = bbox.Center.X, y = bbox.Center.Y, z = bbox.Center.Z }
            };
        }

        public static object ToPointTuple(Point3D point)
        {
            return new
            {
                x = point.X,
                y = point.Y,
                z = point.Z
            };
        }

        /// <summary>
        /// Checks that the intervals overlap on each axis. The comparisons are inclusive, so boxes
        /// that only touch on a face, edge or corner count as intersecting.
        /// </summary>
        public static bool Intersects(BoundingBox3D a, BoundingBox3D b)
        {
            return a.Max.X >= b.Min.X && a.Min.X <= b.Max.X &&
                   a.Max.Y >= b.Min.Y && a.Min.Y <= b.Max.Y &&
                   a.Max.Z >= b.Min.Z && a.Min.Z <= b.Max.Z;
        }

        public static BoundingBox3D OffsetAlongZ(BoundingBox3D bbox, double amount)
        {
            return Offset(bbox, 0, 0, amount);
        }

        /// <summary>
        /// Moves both corners by the same delta, so the box keeps its size. For example,
        /// OffsetAlongZ with amount 2 lifts a box spanning Z 0..1 to Z 2..3.
        /// </summary>
        public static BoundingBox3D Offset(BoundingBox3D bbox, double dx, double dy, double dz)
        {
            var min = new Point3D(bbox.Min.X + dx, bbox.Min.Y + dy, bbox.Min.Z + dz);
            var max = new Point3D(bbox.Max.X + dx, bbox.Max.Y + dy, bbox.Max.Z + dz);
            return new BoundingBox3D(min, max);
        }
        
        /// <summary>
        /// Grows the footprint by amount on each side in X and Y and leaves Z as it is. A 2x2 box
        /// with amount 1 becomes 4x4 at the same height.
        /// </summary>
        public static BoundingBox3D InflateXY(BoundingBox3D bbox, double amount)
        {
            var min = new Point3D(bbox.Min.X - amount, bbox.Min.Y - amount, bbox.Min.Z);
            var max = new Point3D(bbox.Max.X + amount, bbox.Max.Y + amount, bbox.Max.Z);
            return new BoundingBox3D(min, max);
        }

        public static BoundingBox3D InflateUniform(BoundingBox3D bbox, double amount)
        {
            var min = new Point3D(bbox.Min.X - amount, bbox.Min.Y - amount, bbox.Min.Z - amount);
            var max = new Point3D(bbox.Max.X + amount, bbox.Max.Y + amount, bbox.Max.Z + amount);
            return new BoundingBox3D(min, max);
        }

        /// <summary>
        /// Returns the smallest box that holds both boxes. With a from (0,0,0) to (1,1,1) and b
        /// from (2,-1,0) to (3,0,5), the result spans (0,-1,0) to (3,1,5).
        /// </summary>
        public static BoundingBox3D Union(BoundingBox3D a, BoundingBox3D b)
        {
            var min = new Point3D(
                System.Math.Min(a.Min.X, b.Min.X),
                System.Math.Min(a.Min.Y, b.Min.Y),
                System.Math.Min(a.Min.Z, b.Min.Z)
            );
            var max = new Point3D(
                System.Math.Max(a.Max.X, b.Max.X),
                System.Math.Max(a.Max.Y, b.Max.Y),
                System.Math.Max(a.Max.Z, b.Max.Z)
            );
            return new BoundingBox3D(min, max);
        }
    }
}
