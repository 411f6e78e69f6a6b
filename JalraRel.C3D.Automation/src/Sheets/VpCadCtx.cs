using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>Shared Civil/CAD helpers (alignment twist, handles, layout context). No user commands.</summary>
    internal static class VpCadCtx
    {
        /// <summary>
        /// Replaces characters that are not allowed in names with '_' and cuts the result to 255
        /// characters. Null or whitespace input comes back unchanged.
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            foreach (var c in new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=' })
                name = name.Replace(c, '_');
            return name.Length > 255 ? name.Substring(0, 255) : name;
        }

        // ── CAD primitives ─────────────────────────────────────────────────────

        /// <summary>Resolve a 64-bit hex handle string to an ObjectId.</summary>
        public static ObjectId HandleToId(Database db, Transaction tr, string hex)
        {
            // The handle is parsed as base 16 after trimming, so "1A3F" gives 6719. A string that
            // is not hex makes Convert throw before any lookup happens.
            var h = new Handle(Convert.ToInt64(hex.Trim(), 16));
            if (!db.TryGetObjectId(h, out var id) || id.IsNull)
                throw new InvalidOperationException($"Handle '{hex}' not found.");
            return id;
        }

        /// <summary>Read the PlotPaperSize (W, H) from the named layout. Falls back to (864, 559) when unavailable.</summary>
        public static (double W, double H) ReadPaperSize(Database db, string layoutName)
        {
            var mgr = LayoutManager.Current;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var lay = (Layout)tr.GetObject(mgr.GetLayoutId(layoutName), OpenMode.ForRead);
                    double w = lay.PlotPaperSize.X, h = lay.PlotPaperSize.Y;
                    tr.Commit();
                    // A missing or degenerate paper size (either side 1 or less) falls back to 864
                    // x 559. Any failure in the lookup gives the same fallback.
                    return (w > 1 && h > 1) ? (w, h) : (864.0, 559.0);
                }
                catch { tr.Commit(); return (864.0, 559.0); }
            }
        }

        // ── Context helpers ────────────────────────────────────────────────────

        /// <summary>
        /// Switch to Model space, run action, restore previous layout.
        /// doc.LockDocument() is taken here.
        /// </summary>
        public static void InModel(Document doc, Action action)
        {
            var mgr  = LayoutManager.Current;
            // Capture the current layout before switching, so the finally block can put the user
            // back where they started.
            var orig = mgr.CurrentLayout;
            using (doc.LockDocument())
            {
                try
                {
                    if (!string.Equals(orig, "Model", StringComparison.OrdinalIgnoreCase))
                        mgr.CurrentLayout = "Model";
                    action();
                }
                finally
                {
                    // Restore only if the action left a different layout current. A failed restore
                    // is swallowed so it cannot hide an exception thrown by the action.
                    if (!string.Equals(mgr.CurrentLayout, orig, StringComparison.OrdinalIgnoreCase))
                    { try { mgr.CurrentLayout = orig; } catch { } }
                }
            }
        }

        /// <summary>Switch to a named paper-space layout, run action inside a Tx, restore layout.</summary>
        public static void InLayout(Document doc, Database db, string layoutName,
            Action<Transaction> action)
        {
            var mgr  = LayoutManager.Current;
            var orig = mgr.CurrentLayout;
            using (doc.LockDocument())
            {
                try
                {
                    if (!string.Equals(mgr.CurrentLayout, layoutName, StringComparison.OrdinalIgnoreCase))
                    {
                        // TileMode has to be off before a paper-space layout can become current.
                        db.TileMode = false;
                        mgr.CurrentLayout = layoutName;
                    }
                    // The transaction commits only if the action returns normally. If it throws,
                    // disposing the transaction discards the action's changes.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        action(tr);
                        tr.Commit();
                    }
                }
                finally
                {
                    if (!string.Equals(mgr.CurrentLayout, orig, StringComparison.OrdinalIgnoreCase))
                    { try { mgr.CurrentLayout = orig; } catch { } }
                }
            }
        }

        // ── Civil helpers ──────────────────────────────────────────────────────

        public static Alignment GetAlignment(Transaction tr, Database db, string name)
        {
            var civDoc   = CivilApplication.ActiveDocument;
            Alignment fuzzy = null;
            foreach (ObjectId midId in civDoc.GetAlignmentIds())
            {
                var al = tr.GetObject(midId, OpenMode.ForRead) as Alignment;
                if (al == null) continue;
                // An exact (case-insensitive) name match returns at once, even when a
                // whitespace-insensitive match was seen earlier in the loop.
                if (string.Equals(al.Name, name, StringComparison.OrdinalIgnoreCase)) return al;
                // Only the first fuzzy match is kept. It is used only when no exact match exists.
                if (fuzzy == null && NamesMatch(al.Name, name)) fuzzy = al;
            }
            if (fuzzy != null) return fuzzy;
            throw new InvalidOperationException($"Alignment '{name}' not found.");
        }

        /// <summary>
        /// Fuzzy alignment name match — compares ignoring all whitespace.
        /// Handles user typing "10 E" when the actual name is "10E" (and vice versa).
        /// </summary>
        private static bool NamesMatch(string a, string b)
        {
            string N(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compute the plan-view twist angle (degrees) from the alignment direction going from
        /// station stStart to stEnd (clamped to the alignment's station range):
        /// (2π − atan2(ΔY, ΔX)) converted to degrees.
        /// </summary>
        public static double AlignmentTwistDeg(Alignment al, double stStart, double stEnd)
        {
            // Clamp both stations to the alignment's range. If the clamped range is empty or
            // inverted, the method throws instead of returning a meaningless angle.
            double s1 = Math.Max(stStart, al.StartingStation);
            double s2 = Math.Min(stEnd,   al.EndingStation);
            if (s2 <= s1) throw new InvalidOperationException($"Invalid station range for twist on '{al.Name}'.");

            double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
            al.PointLocation(s1, 0.0, ref x1, ref y1);
            al.PointLocation(s2, 0.0, ref x2, ref y2);

            const double TwoPi = 2.0 * Math.PI;
            // This is a chord angle between the two endpoints, not the tangent, so curves between
            // them do not affect it. For a chord pointing due north, atan2 is π/2 and the result
            // is 270°.
            return (TwoPi - Math.Atan2(y2 - y1, x2 - x1)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Sample Extents3d across the alignment station range for use as a plot window.
        /// </summary>
        public static Extents3d SampleAlignmentExtents(Alignment al, double stStart, double stEnd, int samples = 40)
        {
            double lo   = Math.Max(stStart, al.StartingStation);
            double hi   = Math.Min(stEnd,   al.EndingStation);
            var    pts  = new List<Point3d>();
            // The step is at least 0.5 units, so short ranges give fewer than the requested
            // samples. A 10-unit range with 40 samples uses 20 steps of 0.5, not 40.
            double step = Math.Max(0.5, (hi - lo) / samples);
            // The 0.001 tolerance keeps floating-point drift in s from skipping the sample at hi; a
            // step that would pass hi lands on it. An inverted range (hi < lo) produces no points
            // and ends in the exception below.
            for (double s = lo; s <= hi + 0.001; s = s < hi && s + step > hi ? hi : s + step)
            {
                double x = 0, y = 0;
                al.PointLocation(s, 0.0, ref x, ref y);
                pts.Add(new Point3d(x, y, 0));
            }
            if (pts.Count == 0) throw new InvalidOperationException("Could not sample alignment extents.");
            return new Extents3d(
                new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), 0),
                new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), 0));
        }

        /// <summary>
        /// Compute the viewport's target ViewCenter (model coords) by walking the alignment.
        /// For anchor="start": the alignment point at stStart shifted (viewWidth/2) along the
        /// paper-X direction derived from twistRad. For "end": mirror from stEnd. Otherwise: returns the
        /// alignment point at the midpoint as-is.
        /// </summary>
        public static Point3d? ComputeTarget(Document doc, Database db,
                                              string alignmentName, double stStart, double stEnd,
                                              double viewHeight, double vpW, double vpH,
                                              double twistRad, string anchor)
        {
            // ── Input guards — runs BEFORE the LockDocument block ─────────────
            if (string.IsNullOrWhiteSpace(alignmentName) || viewHeight <= 0)
                return null;
            // A null anchor is treated as "center". Any value other than "start" or "end" also
            // falls through to the midpoint branch.
            anchor = (anchor ?? "center").Trim().ToLowerInvariant();

            Point3d? result = null;
            bool computed   = false;
            InModel(doc, () =>
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var al = GetAlignment(tr, db, alignmentName);
                    // The model-space view width comes from the viewport aspect ratio, e.g. height
                    // 100 on a 300x200 viewport gives 150. The 1e-6 floor avoids division by zero.
                    double vw = viewHeight * (vpW / Math.Max(vpH, 1e-6));
                    // This is the model direction that appears as paper +X after the view is
                    // twisted by twistRad. Zero twist gives (1,0).
                    var paperXDir = new Vector3d(Math.Cos(twistRad), -Math.Sin(twistRad), 0.0);
                    double half = vw / 2.0;

                    double x1 = 0, y1 = 0;
                    if (anchor == "start")
                    {
                        al.PointLocation(stStart, 0.0, ref x1, ref y1);
                        // The view centre is pushed half a view width along paper X, so stStart
                        // lands on the viewport's left edge.
                        result = new Point3d(x1, y1, 0) + paperXDir * half;
                    }
                    else if (anchor == "end")
                    {
                        al.PointLocation(stEnd, 0.0, ref x1, ref y1);
                        // Mirror of "start": stEnd lands on the right edge.
                        result = new Point3d(x1, y1, 0) - paperXDir * half;
                    }
                    else
                    {
                        // Station values here are not clamped, unlike in AlignmentTwistDeg.
                        double midStation = (stStart + stEnd) * 0.5;
                        al.PointLocation(midStation, 0.0, ref x1, ref y1);
                        result = new Point3d(x1, y1, 0);
                    }
                    computed = true;
                    tr.Commit();
                }
            });
            // This is null when the transaction did not reach Commit. GetAlignment throws when
            // nothing matches, so that error reaches the caller.
            return computed ? (Point3d?)result : null;
        }
    }
}
