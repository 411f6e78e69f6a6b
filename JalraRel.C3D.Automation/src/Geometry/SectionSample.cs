using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Config;

namespace JalraRel.C3D.Automation.Geometry
{
    /// <summary>
    /// Represents a single station sample along the alignment with its
    /// perpendicular normals for cross-section scanning.
    /// </summary>
    public class SectionSample
    {
        /// <summary>The station value (distance along alignment) for this sample.</summary>
        public double Station { get; set; }

        /// <summary>The centreline point at this station (XY plane).</summary>
        public Point3d CentrelinePoint { get; set; }

        /// <summary>Tangent direction of the alignment at this station (normalised).</summary>
        public Vector3d TangentDirection { get; set; }

        /// <summary>
        /// Left-pointing normal (90° counter-clockwise from tangent in XY).
        /// Rotated as: (-Ty, Tx, 0).
        /// </summary>
        public Vector3d LeftNormal { get; set; }

        /// <summary>
        /// Right-pointing normal (90° clockwise from tangent in XY).
        /// Rotated as: (Ty, -Tx, 0).
        /// </summary>
        public Vector3d RightNormal { get; set; }

        /// <summary>All layer intersections found on the left side of this sample.</summary>
        public Dictionary<LayerRule, List<Point3d>> LeftIntersections { get; set; } = new();

        /// <summary>All layer intersections found on the right side of this sample.</summary>
        public Dictionary<LayerRule, List<Point3d>> RightIntersections { get; set; } = new();

        /// <summary>
        /// Optional warnings attached to this station (e.g. "no intersection found on layer X").
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// The tangent need not be unit length on input, since it is normalised here. A zero
        /// tangent, which CreateSample can produce when the alignment has no length, leaves both
        /// normals without a usable direction.
        /// </summary>
        public SectionSample(
            double station,
            Point3d centrelinePoint,
            Vector3d tangent)
        {
            Station = station;
            CentrelinePoint = centrelinePoint;
            // Normalising first keeps the normals unit length, so scanRadius in GetSectionRay is a
            // true distance in drawing units.
            TangentDirection = tangent.GetNormal();

            // Left normal: (-Ty, Tx, 0)  — 90° CCW from tangent in XY
            LeftNormal = new Vector3d(-TangentDirection.Y, TangentDirection.X, 0).GetNormal();

            // Right normal: (Ty, -Tx, 0) — 90° CW from tangent in XY
            RightNormal = new Vector3d(TangentDirection.Y, -TangentDirection.X, 0).GetNormal();
        }

        /// <summary>
        /// Constructs the scan ray geometry for this section given a scan radius.
        /// </summary>
        public (Point3d start, Point3d end) GetSectionRay(bool leftSide, double scanRadius)
        {
            // With a unit normal the ray is exactly scanRadius long. For example, a centre
            // (100,200) with left normal (0,1) and radius 50 ends at (100,250).
            var normal = leftSide ? LeftNormal : RightNormal;
            // The ray always starts on the centreline, so distances measured from start are
            // offsets from the centreline.
            var start = CentrelinePoint;
            var end = CentrelinePoint + (normal * scanRadius);
            return (start, end);
        }
    }
}
