/*
 * Turns an alignment station and offset into a 3D point. At type-load time it picks between a
 * Point3d-returning PointLocation overload with a by-ref third argument, called through
 * reflection, and the four-argument overload that fills easting and northing by reference.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace CadTools
{
    /// <summary>
    /// Station/offset to point lookup that works with either form of Alignment.PointLocation.
    /// </summary>
    internal static class AlignmentLocator
    {
        /// <summary>
        /// Set by the static constructor to the first matching overload. It stays null when the
        /// Alignment type has none, which sends every call down the ref easting/northing path.
        /// </summary>
        private static readonly MethodInfo s_pointLocationWithDirection;

        static AlignmentLocator()
        {
            foreach (MethodInfo method in typeof(Alignment).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, "PointLocation", StringComparison.Ordinal))
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 3 && method.ReturnType == typeof(Point3d) && parameters[2].ParameterType.IsByRef)
                {
                    s_pointLocationWithDirection = method;
                    return;
                }
            }
        }

        public static Point3d LocatePoint(Alignment alignment, double station, double offset = 0d)
        {
            if (s_pointLocationWithDirection != null)
            {
                // The by-ref slot gets a default Vector3d or a zero double, whichever the overload
                // declares. Whatever the call writes back into args is not read.
                object third = s_pointLocationWithDirection.GetParameters()[2].ParameterType.GetElementType() == typeof(Vector3d)
                    ? (object)default(Vector3d)
                    : 0d;
                object[] args = { station, offset, third };
                return (Point3d)s_pointLocationWithDirection.Invoke(alignment, args);
            }

            // Fallback path: Z is always 0.
            double easting = 0d;
            double northing = 0d;
            alignment.PointLocation(station, offset, ref easting, ref northing);
            return new Point3d(easting, northing, 0d);
        }
    }
}
