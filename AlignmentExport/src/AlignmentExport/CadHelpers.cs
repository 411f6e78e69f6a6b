/*
 * Provides shared AutoCAD and Civil 3D plumbing for the viewport commands: sheet name sanitizing,
 * hex handle lookup, layout paper size, alignment lookup by name and alignment sampling.
 * RunInModelSpace and RunInLayout lock the document and make the needed layout current for the
 * duration of a callback. They restore the previous layout afterward, so callers can read
 * model-space alignments and paperspace viewports in turn. Twist and extents clamp station ranges
 * to the alignment, and all three alignment helpers evaluate points at offset 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace AlignmentExport
{
    internal static class CadHelpers
    {
        /// <summary>
        /// Blank input comes back unchanged; otherwise each of twelve path and separator characters
        /// becomes '_' and the result is cut to 255 characters, e.g. "Plan:1/2" becomes "Plan_1_2".
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;

            foreach (char c in new char[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=' })
                name = name.Replace(c, '_');

            const int maxLength = 255;
            return name.Length <= maxLength ? name : name.Substring(0, maxLength);
        }

        public static ObjectId GetObjectIdFromHandle(Database database, Transaction trans, string handleHex)
        {
            // The handle text is read as hexadecimal after trimming, so " 2A " names handle 42;
            // non-hex text throws from Convert.ToInt64.
            Handle handle = new Handle(Convert.ToInt64(handleHex.Trim(), 16));
            // A handle absent from the database, or one that maps to a null id, is reported as not
            // found.
            if (!database.TryGetObjectId(handle, out ObjectId id) || id.IsNull)
                throw new InvalidOperationException("Handle '" + handleHex + "' not found.");
            return id;
        }

        /// <summary>Paper size of a layout, with a default sheet size when it cannot be read.</summary>
        public static (double width, double height) GetLayoutPaperSize(Database database, string layoutName)
        {
            // A layout that cannot be opened throws and lands in the catch, which returns the
            // default size.
            LayoutManager layoutManager = LayoutManager.Current;
            using (Transaction trans = database.TransactionManager.StartTransaction())
            {
                try
                {
                    Layout layout = (Layout)trans.GetObject(layoutManager.GetLayoutId(layoutName), OpenMode.ForRead);
                    double width = layout.PlotPaperSize.X;
                    double height = layout.PlotPaperSize.Y;
                    trans.Commit();
                    // Sizes of 1 or less on either side count as unreadable and also yield the
                    // default 864 by 559.
                    return width > 1 && height > 1 ? (width, height) : (864.0, 559.0);
                }
                catch
                {
                    trans.Commit();
                    return (864.0, 559.0);
                }
            }
        }

        public static void RunInModelSpace(Document doc, Action action)
        {
            LayoutManager layoutManager = LayoutManager.Current;
            string previousLayout = layoutManager.CurrentLayout;
            using (doc.LockDocument())
            {
                try
                {
                    if (!string.Equals(previousLayout, "Model", StringComparison.OrdinalIgnoreCase))
                        layoutManager.CurrentLayout = "Model";

                    action();
                }
                finally
                {
                    // The previous layout is restored even when the callback throws, and a failed
                    // restore is swallowed so it cannot hide the original exception.
                    if (!string.Equals(layoutManager.CurrentLayout, previousLayout, StringComparison.OrdinalIgnoreCase))
                    {
                        try { layoutManager.CurrentLayout = previousLayout; } catch { }
                    }
                }
            }
        }

        public static void RunInLayout(Document doc, Database database, string layoutName, Action<Transaction> action)
        {
            LayoutManager layoutManager = LayoutManager.Current;
            string previousLayout = layoutManager.CurrentLayout;
            using (doc.LockDocument())
            {
                try
                {
                    if (!string.Equals(layoutManager.CurrentLayout, layoutName, StringComparison.OrdinalIgnoreCase))
                    {
                        // TileMode is turned off before switching, so the drawing is in paperspace
                        // when the named layout becomes current.
                        database.TileMode = false;
                        layoutManager.CurrentLayout = layoutName;
                    }

                    // The callback's transaction is committed only if the callback returns; an
                    // exception leaves it uncommitted, so disposal aborts its changes.
                    using (Transaction trans = database.TransactionManager.StartTransaction())
                    {
                        action(trans);
                        trans.Commit();
                    }
                }
                finally
                {
                    if (!string.Equals(layoutManager.CurrentLayout, previousLayout, StringComparison.OrdinalIgnoreCase))
                    {
                        try { layoutManager.CurrentLayout = previousLayout; } catch { }
                    }
                }
            }
        }

        /// <summary>Find an alignment by exact name, then by name ignoring whitespace.</summary>
        public static Alignment FindAlignment(Transaction trans, Database database, string alignmentName)
        {
            // Ids come from the active Civil document. A case-insensitive exact match returns at
            // once, and the first whitespace-insensitive match, e.g. "Main Road" for "mainroad",
            // is used only if none is found.
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            Alignment fallback = null;

            foreach (ObjectId id in civilDoc.GetAlignmentIds())
            {
                var alignment = trans.GetObject(id, OpenMode.ForRead) as Alignment;
                if (alignment == null) continue;

                if (string.Equals(alignment.Name, alignmentName, StringComparison.OrdinalIgnoreCase))
                    return alignment;

                if (fallback == null && NamesMatchIgnoringWhitespace(alignment.Name, alignmentName))
                    fallback = alignment;
            }

            if (fallback != null) return fallback;
            throw new InvalidOperationException("Alignment '" + alignmentName + "' not found.");
        }

        private static bool NamesMatchIgnoringWhitespace(string first, string second)
        {
            return string.Equals(RemoveWhitespace(first), RemoveWhitespace(second), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Twist in degrees that lays the chord of the station range horizontally.</summary>
        public static double ComputeTwistAngle(Alignment alignment, double startStation, double endStation)
        {
            // The requested range is clamped to the alignment; an empty or reversed clamped range
            // throws.
            double from = Math.Max(startStation, alignment.StartingStation);
            double to = Math.Min(endStation, alignment.EndingStation);
            if (to <= from)
                throw new InvalidOperationException("Invalid station range for twist on '" + alignment.Name + "'.");

            double startX = 0, startY = 0, endX = 0, endY = 0;
            alignment.PointLocation(from, 0, ref startX, ref startY);
            alignment.PointLocation(to, 0, ref endX, ref endY);
            // Example: a chord heading 30 degrees from +X gives 330. Since Atan2 lies in (-180,
            // 180], results fall in [180, 540) degrees and are not reduced below 360.
            return (2 * Math.PI - Math.Atan2(endY - startY, endX - startX)) * 180.0 / Math.PI;
        }

        public static Extents3d SampleAlignmentExtents(Alignment alignment, double startStation, double endStation, int samples = 40)
        {
            double from = Math.Max(startStation, alignment.StartingStation);
            double to = Math.Min(endStation, alignment.EndingStation);
            var points = new List<Point3d>();
            // By default the step is a fortieth of the range but never under 0.5, so 0 to 1000
            // samples every 25 for 41 points, while 0 to 10 samples every 0.5.
            double step = Math.Max(0.5, (to - from) / samples);

            // The 0.001 tolerance lets the end station be sampled despite floating point drift in
            // the running sum; a step that would pass the end lands on it.
            for (double station = from; station <= to + 0.001; station = station < to && station + step > to ? to : station + step)
            {
                double x = 0, y = 0;
                alignment.PointLocation(station, 0, ref x, ref y);
                points.Add(new Point3d(x, y, 0));
            }

            // A clamped range whose end lies before its start never enters the loop and throws
            // here.
            if (points.Count == 0)
                throw new InvalidOperationException("Could not sample alignment extents.");

            return new Extents3d(
                new Point3d(points.Min(p => p.X), points.Min(p => p.Y), 0),
                new Point3d(points.Max(p => p.X), points.Max(p => p.Y), 0));
        }

        /// <summary>
        /// Model point the viewport should be centered on so that the chosen part of the station range
        /// (start, end or middle) sits where the anchor asks for it.
        /// </summary>
        public static Point3d? ComputeViewportCenter(Document doc, Database database, string alignmentName,
            double startStation, double endStation, double length, double scaleNumerator,
            double scaleDenominator, double rotation, string anchor)
        {
            // A blank name or non-positive view height gives null, which callers replace with an
            // extents or box center.
            if (string.IsNullOrWhiteSpace(alignmentName) || length <= 0) return null;

            anchor = (anchor ?? "center").Trim().ToLowerInvariant();
            Point3d point = default(Point3d);
            bool found = false;

            RunInModelSpace(doc, () =>
            {
                using (Transaction trans = database.TransactionManager.StartTransaction())
                {
                    Alignment alignment = FindAlignment(trans, database, alignmentName);
                    // Callers pass the viewport's width and height here, so this is the view's
                    // width in model units; the 1e-6 floor avoids dividing by a zero height.
                    double viewWidth = length * (scaleNumerator / Math.Max(scaleDenominator, 1e-6));
                    // With a twist from ComputeTwistAngle, this vector is the chord's own
                    // direction: a chord at 30 degrees gives twist 330, and (cos 330, -sin 330) is
                    // (0.866, 0.5), pointing 30 degrees.
                    Vector3d direction = new Vector3d(Math.Cos(rotation), -Math.Sin(rotation), 0);
                    double halfWidth = viewWidth / 2.0;
                    double x = 0, y = 0;

                    if (anchor == "start")
                    {
                        // "start" moves the center half a view width forward from the start
                        // station, placing that station half a width behind it.
                        alignment.PointLocation(startStation, 0, ref x, ref y);
                        point = new Point3d(x, y, 0) + direction * halfWidth;
                    }
                    else if (anchor == "end")
                    {
                        alignment.PointLocation(endStation, 0, ref x, ref y);
                        point = new Point3d(x, y, 0) - direction * halfWidth;
                    }
                    else
                    {
                        // Any other anchor, including "center" and misspellings, uses the point at
                        // the mid station, which on a curve need not be the chord midpoint.
                        alignment.PointLocation((startStation + endStation) / 2.0, 0, ref x, ref y);
                        point = new Point3d(x, y, 0);
                    }

                    found = true;
                    trans.Commit();
                }
            });

            if (!found) return null;
            return point;
        }

        internal static string RemoveWhitespace(string value)
        {
            return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
