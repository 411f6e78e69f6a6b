using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalraRel.C3D.Automation.Sheets
{
    internal static class VpSpatial
    {
        /// <summary>Parse a nominal scale ("1:500", "500") to its denominator.</summary>
        public static double ParseDenom(string scaleText)
        {
            // Blank, null or unparsable text gives 0, which callers pass on as "no scale".
            if (string.IsNullOrWhiteSpace(scaleText)) return 0;
            int colon = scaleText.IndexOf(':');
            // "1:500" returns 500 from the part after the colon; "500" returns 500 through the
            // second parse.
            if (colon >= 0 && double.TryParse(scaleText.Substring(colon + 1).Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d))
                return d;
            if (double.TryParse(scaleText.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d2))
                return d2;
            return 0;
        }

        /// <summary>Layout-space viewport width/height (plot paper) in mm.</summary>
        public static double PaperMm(double layoutSpan, double plotSpan, string units)
        {
            // The metres check runs first, so a layout span of 0.5 against an 841 plot becomes 500
            // mm whatever the detected units.
            if (PaperH.LayoutUnitsAreMeters(plotSpan, layoutSpan))
                return layoutSpan * 1000.0;
            return units == "mm" ? layoutSpan : layoutSpan * PaperH.MmPerInch;
        }

        /// <summary>View height (model units) that fits a plan extents box into a viewport of
        /// the given paper width/height, preserving the aspect (uniform scale on both axes).</summary>
        public static double FitViewHeight(Extents3d ext, double vpWidthMm, double vpHeightMm)
        {
            // Widths and heights are clamped to 1e-6 so a degenerate box or viewport never divides
            // by zero.
            var w = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-6);
            var h = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-6);
            var vpRatio = vpWidthMm / Math.Max(vpHeightMm, 1e-6);
            // Takes the larger of the two heights the box needs, plus an 8% margin. For example, a
            // 200 x 50 box in a 400 x 200 mm viewport gives max(50, 100) x 1.08 = 108.
            return Math.Max(h, w / vpRatio) * 1.08;
        }

        /// <summary>
        /// Set the viewport's annotation scale to the one named (e.g. "1:500"), or failing
        /// that to the one whose drawing units match the denominator. Returns false if no
        /// matching scale exists or the context collection is unavailable.
        /// </summary>
        public static bool TrySetAnnotationScale(Viewport vp, string scaleName)
        {
            if (string.IsNullOrWhiteSpace(scaleName)) return false;
            try
            {
                var ocm = vp.Database.ObjectContextManager;
                // The lookup is by name, and any failure returns false rather than throwing.
                var coll = ocm?.GetContextCollection("ACDB_ANNOTATIONSCALES");
                if (coll == null) return false;

                AnnotationScale target = null;
                var want = scaleName.Trim();
                foreach (ObjectContext c in coll)
                {
                    if (c is AnnotationScale a &&
                        string.Equals(a.Name, want, StringComparison.OrdinalIgnoreCase))
                    {
                        target = a;
                        break;
                    }
                }
                // Fallback: match "1:500" by the drawing-units denominator.
                if (target == null && want.Contains(':'))
                {
                    var parts = want.Split(':');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var den) && den > 0)
                    {
                        foreach (ObjectContext c in coll)
                        {
                            if (c is AnnotationScale a && Math.Abs(a.DrawingUnits - den) < 0.01)
                            {
                                target = a;
                                break;
                            }
                        }
                    }
                }
                if (target == null) return false;
                vp.AnnotationScale = target;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void ApplyPlanView(Viewport vp, Point3d target, double viewHeight,
            double twistRad, double scaleDen, string scaleText,
            double paperW, double paperH, string paperUnits)
        {
            // Top-down plan: VIEWDIR = world Z; twist about that axis.
            vp.ViewDirection = Vector3d.ZAxis;
            vp.ViewTarget = target;
            // ViewCenter is zeroed so ViewTarget alone places the view centre; ComputeTarget's
            // result assumes this.
            vp.ViewCenter = Point2d.Origin;
            vp.TwistAngle = twistRad;
            vp.ViewHeight = viewHeight;

            if (viewHeight > 0 && vp.Height > 0)
            {
                // For example, a 200 high viewport showing 108 model units gives a factor of 200 /
                // 108 ≈ 1.85.
                var zoomScale = vp.Height / viewHeight; // uniform factor on both axes
                try { vp.StandardScale = StandardScaleType.CustomScale; }
                catch { }
                try { vp.CustomScale = zoomScale; } catch { }

                // Switching the annotation scale can reset CustomScale, so the
                // uniform zoom factor is applied again afterwards.
                TrySetAnnotationScale(vp, scaleText);
                try { vp.CustomScale = zoomScale; } catch { }
            }

            // Locked last, after the scales are set, so pan and zoom cannot change the view.
            try { vp.Locked = true; } catch { }
        }

        public static object Describe(Viewport vp, string handle) =>
            new
            {
                handle,
                on = vp.On,
                view = new
                {
                    viewHeight = vp.ViewHeight,
                    viewTarget = new { x = vp.ViewTarget.X, y = vp.ViewTarget.Y, z = vp.ViewTarget.Z },
                    twistDegrees = vp.TwistAngle * 180.0 / Math.PI,
                },
                scale = new { customScale = vp.CustomScale, annotationScale = vp.AnnotationScale?.Name, locked = vp.Locked },
            };
    }
}
