/*
 * Converts an alignment station and offset into a plan point, using whichever PointLocation
 * overload the loaded alignment API offers. The static constructor searches once for a public
 * three-parameter overload that returns Point3d and takes its third argument by reference.
 * GetPointLocation invokes that overload by reflection when it was found. Otherwise it calls the
 * overload that writes easting and northing into ref variables, and returns that point at zero
 * elevation.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Reflection;

namespace App.SweptPath
{
    internal static class AlignmentPointLocator
    {
        private static readonly MethodInfo _pointLocationMethod;

        static AlignmentPointLocator()
        {
            foreach (MethodInfo method in typeof(Alignment).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, "PointLocation", StringComparison.Ordinal))
                    continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length == 3 && method.ReturnType == typeof(Point3d) && ps[2].ParameterType.IsByRef)
                {
                    _pointLocationMethod = method;
                    return;
                }
            }
        }

        public static Point3d GetPointLocation(Alignment alignment, double station, double offset = 0d)
        {
            if (_pointLocationMethod != null)
            {
                // The by-ref third argument is seeded with a Vector3d or a double to match that
                // overload's element type, and whatever it holds after the call is not read.
                object direction = _pointLocationMethod.GetParameters()[2].ParameterType.GetElementType() == typeof(Vector3d)
                    ? (object)default(Vector3d)
                    : 0d;
                object[] args = { station, offset, direction };
                return (Point3d)_pointLocationMethod.Invoke(alignment, args);
            }

            double easting = 0d;
            double northing = 0d;
            alignment.PointLocation(station, offset, ref easting, ref northing);
            return new Point3d(easting, northing, 0d);
        }
    }
}
