/*
 * Converts a station and offset along a Civil 3D alignment into a plan point. The static
 * constructor uses reflection once to look for a public PointLocation overload that takes three
 * parameters, returns Point3d and has a by-ref third parameter. GetPoint calls that overload when
 * it was found. Otherwise it calls the easting/northing by-ref overload and returns the point at
 * zero elevation.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace JalraRel.C3D.Automation.Geometry
{
    /// <summary>
    /// Station/offset to point on an alignment. Prefers a three-argument <c>PointLocation</c>
    /// overload returning <see cref="Point3d"/> when the running Civil 3D version offers one.
    /// </summary>
    internal static class AlignmentPointHelper
    {
        /// <summary>
        /// Stays null when the loaded Alignment type has no matching overload, which sends GetPoint
        /// down the fallback path.
        /// </summary>
        private static readonly MethodInfo PointLocationMethod;

        static AlignmentPointHelper()
        {
            foreach (MethodInfo m in typeof(Alignment).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(m.Name, "PointLocation", StringComparison.Ordinal))
                    continue;
                ParameterInfo[] pars = m.GetParameters();
                // The first overload in reflection order that passes all three checks is kept, and
                // the search stops there.
                if (pars.Length == 3 && m.ReturnType == typeof(Point3d) && pars[2].ParameterType.IsByRef)
                {
                    PointLocationMethod = m;
                    return;
                }
            }
        }

        public static Point3d GetPoint(Alignment alignment, double station, double offset = 0d)
        {
            if (PointLocationMethod != null)
            {
                // GetElementType unwraps the by-ref type. A Vector3d third parameter gets a
                // default vector, and any other type gets a boxed double zero. Whatever the call
                // writes back into args[2] is discarded.
                object third = PointLocationMethod.GetParameters()[2].ParameterType.GetElementType() == typeof(Vector3d)
                    ? (object)default(Vector3d)
                    : (object)0d;
                object[] args = new object[] { station, offset, third };
                return (Point3d)PointLocationMethod.Invoke(alignment, args);
            }

            double easting = 0d;
            double northing = 0d;
            alignment.PointLocation(station, offset, ref easting, ref northing);
            return new Point3d(easting, northing, 0d);
        }
    }
}
