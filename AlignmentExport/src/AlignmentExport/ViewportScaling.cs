/*
 * Turns a fitted extent into viewport settings. It parses scale text, converts viewport sizes to
 * millimetres, fits a view height to an extents box, and writes target, twist, height, custom
 * scale and annotation scale onto a viewport before locking it. CaptureViewportState reads the
 * applied values back into an anonymous object for JSON replies.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AlignmentExport
{
    /// <summary>
    /// Viewport scale, view height and annotation scale helpers.
    /// </summary>
    internal static class ViewportScaling
    {
        /// <summary>
        /// Returns the number after the first colon, not the ratio, so "1:500" gives 500 and "2:1"
        /// gives 1. Text without a colon is parsed whole, and blank or unparsable text gives 0.
        /// </summary>
        public static double ParseScaleFactor(string scale)
        {
            if (string.IsNullOrWhiteSpace(scale)) return 0;
            int colon = scale.IndexOf(':');
            if (colon >= 0 && double.TryParse(scale.Substring(colon + 1).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var denom))
                return denom;
            return double.TryParse(scale.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? n
                : 0;
        }

        /// <summary>Convert a length in drawing units to mm using reported paper size.</summary>
        public static double ToMillimeters(double value, double paperSize, string units)
        {
            // The size is tested as the height of a sheet as wide as paperSize: paper 864 with
            // value 20 counts as elongated (20 < 43.2) and becomes 20000.
            if (DrawingUnits.IsElongatedSheet(paperSize, value)) return value * 1000.0;
            // Otherwise, millimetre paper passes values through and inch paper multiplies by 25.4,
            // so 10 becomes 254.
            return units == "mm" ? value : value * 25.4;
        }

        public static double ComputeViewHeight(Extents3d extents, double paperWidth, double paperHeight)
        {
            double spanX = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, 1e-6);
            double spanY = Math.Max(extents.MaxPoint.Y - extents.MinPoint.Y, 1e-6);
            // Only the paper aspect matters. For example, extents 400 by 100 on a 200 by 100
            // viewport give aspect 2 and a height from width of 200, so max(100, 200) times 1.08
            // is 216.
            double aspect = paperWidth / Math.Max(paperHeight, 1e-6);
            double heightFromWidth = spanX / aspect;
            return Math.Max(spanY, heightFromWidth) * 1.08;
        }

        public static bool TrySetAnnotationScale(Viewport viewport, string scaleName)
        {
            if (string.IsNullOrWhiteSpace(scaleName)) return false;
            try
            {
                ObjectContextCollection contexts = viewport.Database.ObjectContextManager
                    ?.GetContextCollection("ACDB_ANNOTATIONSCALES") as ObjectContextCollection;
                if (contexts == null) return false;

                AnnotationScale chosen = null;
                string requested = scaleName.Trim();
                foreach (ObjectContext o in contexts)
                {
                    var scale = o as AnnotationScale;
                    if (scale != null
                        && string.Equals(scale.Name, requested, StringComparison.OrdinalIgnoreCase))
                    {
                        chosen = scale;
                        break;
                    }
                }

                // Failing a name match, "a:b" falls back to the first scale whose DrawingUnits is
                // within 0.01 of b; the a part is not compared.
                if (chosen == null && requested.Contains(":"))
                {
                    string[] parts = requested.Split(':');
                    if (parts.Length == 2
                        && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                            out double denominator)
                        && denominator > 0)
                    {
                        foreach (ObjectContext o in contexts)
                        {
                            var scale = o as AnnotationScale;
                            if (scale != null
                                && Math.Abs(scale.DrawingUnits - denominator) < 0.01)
                            {
                                chosen = scale;
                                break;
                            }
                        }
                    }
                }

                if (chosen == null) return false;
                viewport.AnnotationScale = chosen;
                return true;
            }
            catch
            {
                // Any exception while reading or assigning scales is reported as false.
                return false;
            }
        }

        public static void ApplyViewportSettings(Viewport viewport, Point3d target, double viewHeight,
            double twistRadians, double customScale, string annotationScale,
            double paperWidth, double paperHeight, string units)
        {
            viewport.ViewDirection = Vector3d.ZAxis;
            viewport.ViewTarget = target;
            // ViewCenter at the origin puts ViewTarget in the middle of the viewport's display.
            viewport.ViewCenter = Point2d.Origin;
            viewport.TwistAngle = twistRadians;
            viewport.ViewHeight = viewHeight;

            if (viewHeight > 0 && viewport.Height > 0)
            {
                // The ratio is paper height over model height, e.g. a 100 mm viewport showing
                // 50000 model units gets 0.002, i.e. 1:500.
                double ratio = viewport.Height / viewHeight;
                // Each setter is wrapped on its own, so one refused property does not stop the
                // others.
                try { viewport.StandardScale = StandardScaleType.CustomScale; } catch { }
                try { viewport.CustomScale = ratio; } catch { }

                if (!string.IsNullOrWhiteSpace(annotationScale))
                    TrySetAnnotationScale(viewport, annotationScale);

                // CustomScale is set again after the annotation scale, so the final scale is the
                // computed ratio.
                try { viewport.CustomScale = ratio; } catch { }
            }

            try { viewport.Locked = true; } catch { }
        }

        public static object CaptureViewportState(Viewport viewport, string sheetName)
        {
            return new
            {
                sheet = sheetName,
                on = viewport.On,
                view = new
                {
                    height = viewport.ViewHeight,
                    target = new
                    {
                        x = viewport.ViewTarget.X,
                        y = viewport.ViewTarget.Y,
                        z = viewport.ViewTarget.Z
                    },
                    twistDegrees = viewport.TwistAngle * 180.0 / Math.PI
                },
                scale = new
                {
                    customScale = viewport.CustomScale,
                    annotationScale = viewport.AnnotationScale?.Name,
                    locked = viewport.Locked
                }
            };
        }
    }
}
