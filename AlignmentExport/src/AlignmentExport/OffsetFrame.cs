/*
 * Holds one sampled position along a path: an origin point, a unit direction and the two sideways
 * unit normals built from it. The left and right point dictionaries and the handle list start
 * empty for callers to fill. GetSegment turns the frame into a perpendicular segment on either
 * side.
 */
namespace AlignmentExport
{
    using Autodesk.AutoCAD.Geometry;

    public class OffsetFrame
    {
        public double Offset { get; set; }

        public Point3d Origin { get; set; }

        public Vector3d Direction { get; set; }

        public Vector3d LeftNormal { get; set; }

        public Vector3d RightNormal { get; set; }

        public System.Collections.Generic.Dictionary<ComponentDefinition, System.Collections.Generic.List<Point3d>> LeftPoints { get; set; }

        public System.Collections.Generic.Dictionary<ComponentDefinition, System.Collections.Generic.List<Point3d>> RightPoints { get; set; }

        public System.Collections.Generic.List<string> Handles { get; set; }

        /// <summary>
        /// Direction is normalised before the normals are built, so both normals have unit length
        /// whatever the magnitude of the vector passed in.
        /// </summary>
        public OffsetFrame(double offset, Point3d origin, Vector3d direction)
        {
            LeftPoints = new System.Collections.Generic.Dictionary<ComponentDefinition, System.Collections.Generic.List<Point3d>>();
            RightPoints = new System.Collections.Generic.Dictionary<ComponentDefinition, System.Collections.Generic.List<Point3d>>();
            Handles = new System.Collections.Generic.List<string>();
            Offset = offset;
            Origin = origin;
            Direction = direction.GetNormal();
            // The left normal is Direction turned 90° counter‑clockwise in the XY plane, and the
            // right normal is turned clockwise; any Z part is dropped. For example, direction
            // (1,0,0) gives left (0,1,0) and right (0,-1,0).
            LeftNormal = new Vector3d(-Direction.Y, Direction.X, 0d).GetNormal();
            RightNormal = new Vector3d(Direction.Y, -Direction.X, 0d).GetNormal();
        }

        /// <summary>
        /// Builds a segment from Origin along the chosen unit normal, so length is the distance in
        /// drawing units. Origin is always the start point.
        /// </summary>
        public (Point3d Start, Point3d End) GetSegment(bool left, double length)
        {
            Vector3d normal = left ? LeftNormal : RightNormal;
            Point3d start = Origin;
            Point3d end = Origin + (normal * length);
            return (start, end);
        }
    }
}
