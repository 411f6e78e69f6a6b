/*
 * Resizes the elevation range of Civil 3D profile views so the profiles drawn in them fit, and
 * returns a JSON report. Run resolves the requested alignment names to ids and walks model space
 * for profile views tied to those alignments. For each view it takes the lowest and highest
 * elevation of every profile on the alignment within the view's station range, plus any proposed
 * points passed in. GetProfileElevationRange supplies those extremes by sampling stations, PVIs
 * and vertical-curve ends. The padded range is written in user-specified mode, and a refresh is
 * then tried through reflection. All work happens inside the caller's transaction, which this code
 * neither commits nor aborts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// The public wrappers below let other commands reuse the private sampling and refresh helpers
    /// unchanged.
    /// </summary>
    public static class FixProfileViewElevationRangeCommand
    {
        /// <summary>
        /// Added below the lowest sampled elevation, while the next constant is added above the
        /// highest.
        /// </summary>
        private const double ElevationPaddingBottom = 1.0;
        private const double ElevationPaddingTop = 2.5;
        /// <summary>
        /// Spacing between evenly sampled stations; GetProfileElevationRange never uses less than
        /// 0.5, so lowering this below 0.5 has no effect.
        /// </summary>
        private const double SampleStepM = 2.0;

        /// <summary>
        /// Overload without proposed points, so the range comes from the drawing's profiles alone.
        /// </summary>
        public static string Run(Transaction tr, Database db, string[] alignmentNames)
            => Run(tr, db, alignmentNames, null);

        /// <summary>
        /// proposedElevationsByAlignment is looked up by the resolved alignment name using that
        /// dictionary's own comparer. Its points only widen the range when their station lies
        /// within the view's range, give or take 0.001.
        /// </summary>
        public static string Run(Transaction tr, Database db, string[] alignmentNames,
            Dictionary<string, List<(double StaM, double ElevM)>> proposedElevationsByAlignment)
        {
            var applied = new List<string>();
            var errors = new List<string>();
            var rangesOut = new Dictionary<string, object>();

            // Names are trimmed and blanks are dropped. A null or empty list leaves wantedNames
            // null, and then every view is skipped below, so the report has no entries and success
            // is false.
            var wantedNames = alignmentNames != null && alignmentNames.Length > 0
                ? alignmentNames.Select(a => (a ?? "").Trim()).Where(a => a.Length > 0).ToArray()
                : null;

            // Maps each found alignment id to the name as the caller typed it. Names with no
            // matching alignment are silently left out here and only show up as views never being
            // matched.
            var alignIdsByName = new Dictionary<ObjectId, string>();
            if (wantedNames != null)
            {
                foreach (var name in wantedNames)
                {
                    // Each lookup rescans model space, so the cost grows with the number of names
                    // times the number of entities.
                    var id = FindAlignmentByName(tr, db, name);
                    if (id.IsValid) alignIdsByName[id] = name;
                }
            }

            try
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in btr)
                    {
                        // Cheap class-name filter before opening the object; the cast below still
                        // rejects anything that is not a ProfileView.
                        if (id.ObjectClass.Name == null) continue;
                        if (!id.ObjectClass.Name.Contains("AeccDbProfileView") &&
                            !id.ObjectClass.Name.Contains("AeccDbGraphProfile")) continue;

                        var pv = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                        if (pv == null) continue;

                        string alignName = null;
                        // AlignmentName may throw or come back empty, so the id map acts as a
                        // fallback source of the name.
                        try { alignName = pv.AlignmentName; } catch { }
                        if (string.IsNullOrEmpty(alignName) && pv.AlignmentId.IsValid && alignIdsByName.TryGetValue(pv.AlignmentId, out var matchedName))
                            alignName = matchedName;
                        if (string.IsNullOrEmpty(alignName)) continue;

                        // A view is kept when its alignment name matches a requested name
                        // case-insensitively, or when its alignment id was resolved by
                        // FindAlignmentByName. In the latter case the requested spelling replaces
                        // the view's own name, so output keys follow the request.
                        bool wanted = wantedNames != null && wantedNames.Any(n => string.Equals(n, alignName, StringComparison.OrdinalIgnoreCase));
                        if (!wanted && (wantedNames == null || wantedNames.Length == 0)) continue;
                        if (!wanted && (!pv.AlignmentId.IsValid || !alignIdsByName.ContainsKey(pv.AlignmentId))) continue;
                        if (!wanted) alignName = alignIdsByName[pv.AlignmentId];

                        // Split views are reported as errors, which also makes the overall success
                        // false even if other views were fixed.
                        if (pv.SplitProfileView)
                        {
                            errors.Add(alignName + ": profile view is split; elevation range is read-only. Skipped.");
                            continue;
                        }

                        double staStart = pv.StationStart;
                        double staEnd = pv.StationEnd;
                        // Sentinels: if no profile and no proposed point yields a value, they stay
                        // unchanged and the check below reports missing data.
                        double minElev = double.MaxValue;
                        double maxElev = double.MinValue;

                        var alignId = pv.AlignmentId;
                        // A view whose alignment id is invalid, or does not open as an Alignment,
                        // is skipped without any error entry.
                        if (alignId.IsValid)
                        {
                            if (tr.GetObject(alignId, OpenMode.ForRead) is Alignment align)
                            {
                                var profileIds = align.GetProfileIds();
                                // Every profile on the alignment counts, so the range covers the
                                // union of all of them.
                                foreach (ObjectId pid in profileIds)
                                {
                                    if (!(tr.GetObject(pid, OpenMode.ForRead) is Profile profile)) continue;
                                    double pMin, pMax;
                                    GetProfileElevationRange(profile, staStart, staEnd, out pMin, out pMax);
                                    if (pMin < minElev) minElev = pMin;
                                    if (pMax > maxElev) maxElev = pMax;
                                }

                                if (proposedElevationsByAlignment != null &&
                                    proposedElevationsByAlignment.TryGetValue(alignName, out var proposedPts) &&
                                    proposedPts != null)
                                {
                                    foreach (var (sta, elev) in proposedPts)
                                    {
                                        if (sta < staStart - 0.001 || sta > staEnd + 0.001) continue;
                                        if (elev < minElev) minElev = elev;
                                        if (elev > maxElev) maxElev = elev;
                                    }
                                }

                                // Reached when no sample, PVI or proposed point fell inside the
                                // view's station range; the view is left unchanged.
                                if (minElev == double.MaxValue || maxElev == double.MinValue || minElev > maxElev)
                                {
                                    errors.Add(alignName + ": no profile elevation data in view station range.");
                                    continue;
                                }

                                // Example: profile extremes 100.2 and 112.7 give a view range of
                                // 99.2 to 115.2.
                                double newMin = minElev - FixProfileViewElevationRangeCommand.ElevationPaddingBottom;
                                double newMax = maxElev + FixProfileViewElevationRangeCommand.ElevationPaddingTop;
                                // Guard for degenerate values; with finite minElev at or below
                                // maxElev, the padding already keeps newMin below newMax.
                                if (newMin >= newMax) newMax = newMin + 1.0;

                                try
                                {
                                    // The view is upgraded to write only now, after all reads, so
                                    // skipped views are never opened for write.
                                    pv.UpgradeOpen();
                                    // Switching to UserSpecified lets the explicit limits below
                                    // take effect.
                                    pv.ElevationRangeMode = ElevationRangeType.UserSpecified;
                                    // The write order keeps min at or below max at every step.
                                    // When the new range lies wholly above the current one, max is
                                    // raised first. For example, a current range of 50 to 60 and a
                                    // new range of 99 to 115 sets max to 115 and then min to 99.
                                    if (newMin > pv.ElevationMax)
                                    {
                                        pv.ElevationMax = newMax;
                                        pv.ElevationMin = newMin;
                                    }
                                    else
                                    {
                                        pv.ElevationMin = newMin;
                                        pv.ElevationMax = newMax;
                                    }
                                    TryRefreshProfileView(pv);
                                    applied.Add(alignName);
                                    // Records both the padded range and the raw extremes, rounded
                                    // to 3 decimals. A later view on the same alignment overwrites
                                    // this entry, while applied lists the name again.
                                    rangesOut[alignName] = new
                                    {
                                        min = Math.Round(newMin, 3),
                                        max = Math.Round(newMax, 3),
                                        profileMin = Math.Round(minElev, 3),
                                        profileMax = Math.Round(maxElev, 3)
                                    };
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one view is recorded and the loop moves on;
                                    // changes already made to that view remain in the transaction.
                                    errors.Add(alignName + ": " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the model-space walk itself; views already changed keep
                // their changes.
                errors.Add(ex.Message);
            }

            // success needs at least one applied view and no errors at all.
            var response = new
            {
                success = applied.Count > 0 && errors.Count == 0,
                appliedTo = applied.ToArray(),
                ranges = rangesOut,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            };
            return JsonConvert.SerializeObject(response);
        }

        public static void TryRefreshProfileViewPublic(ProfileView pv) => TryRefreshProfileView(pv);

        /// <summary>Min/max elevation across all PI and curve points sampled in [staStart,staEnd].</summary>
        public static void GetProfileElevationRangePublic(Profile profile, double staStart, double staEnd, out double minElev, out double maxElev)
            => GetProfileElevationRange(profile, staStart, staEnd, out minElev, out maxElev);

        /// <summary>
        /// Tries public parameterless instance methods named Update, Refresh and then Regen, and
        /// invokes only the first one found. When none exists or the call throws, nothing happens
        /// and the caller is not told.
        /// </summary>
        private static void TryRefreshProfileView(ProfileView pv)
        {
            if (pv == null) return;
            try
            {
                var flags = BindingFlags.Public | BindingFlags.Instance;
                foreach (var name in new[] { "Update", "Refresh", "Regen" })
                {
                    var method = pv.GetType().GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (method != null) { method.Invoke(pv, null); break; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first model-space alignment whose name matches case-insensitively, or
        /// ObjectId.Null when none matches or the scan throws. Only entities whose class name is
        /// exactly AeccDbAlignment are opened.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            try
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in btr)
                    {
                        if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                        var a = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Min/max profile elevation from evenly sampled stations, PI stations and
        /// the ends of vertical curves (vertical curves reach above/below PIs).
        /// </summary>
        private static void GetProfileElevationRange(Profile profile, double staStart, double staEnd, out double minElev, out double maxElev)
        {
            // Both outputs keep these sentinels when nothing is sampled, which callers treat as no
            // data. This happens for a null profile, no overlap, or every call throwing.
            minElev = double.MaxValue;
            maxElev = double.MinValue;
            if (profile == null) return;

            try
            {
                // Sampling is clipped to the overlap of the view range and the profile's own
                // extent.
                double from = Math.Max(staStart, profile.StartingStation);
                double to = Math.Min(staEnd, profile.EndingStation);
                if (to <= from) return;

                // Trace for from 0, to 5 and step 2: samples are taken at 0, 2 and 4, then at 5
                // because 4 plus 2 would pass the end. After 5 the next value is 7 and the loop
                // stops.
                double step = Math.Max(0.5, SampleStepM);
                // The 0.001 tolerance lets the last sample reach the end when floating steps fall
                // just short; a step that would pass the end lands on it.
                for (double sta = from; sta <= to + 0.001; sta = sta < to && sta + step > to ? to : sta + step)
                {
                    try
                    {
                        // ElevationAt can throw at some stations; such samples are skipped rather
                        // than aborting the scan.
                        double elev = profile.ElevationAt(sta);
                        if (elev < minElev) minElev = elev;
                        if (elev > maxElev) maxElev = elev;
                    }
                    catch { }
                }

                if (profile.PVIs != null)
                {
                    for (int i = 0; i < profile.PVIs.Count; i++)
                    {
                        var pvi = profile.PVIs[i];
                        double pviSta = pvi.RawStation;
                        // Only PVIs inside the clipped range are used, but the curve ends sampled
                        // below are checked only against the profile's extent, so they may lie
                        // outside the view's station range.
                        if (pviSta < from - 0.001 || pviSta > to + 0.001) continue;

                        SampleElevationAt(profile, pviSta, ref minElev, ref maxElev);

                        double curveLength = TryGetPviCurveLength(pvi);
                        // Lengths of 0.1 or less, including the 0 returned when no length could be
                        // read, are treated as having no vertical curve.
                        if (curveLength <= 0.1) continue;

                        // Samples at the PVI station plus and minus half the curve length; for
                        // example, a PVI at 100 with length 40 adds samples at 80 and 120.
                        SampleElevationAt(profile, pviSta - curveLength / 2.0, ref minElev, ref maxElev);
                        SampleElevationAt(profile, pviSta + curveLength / 2.0, ref minElev, ref maxElev);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds one station to the running extremes when it lies within the profile's extent, give
        /// or take 0.001. Out-of-range stations and ElevationAt failures leave the extremes
        /// unchanged.
        /// </summary>
        private static void SampleElevationAt(Profile profile, double station, ref double minElev, ref double maxElev)
        {
            try
            {
                if (station < profile.StartingStation - 0.001 || station > profile.EndingStation + 0.001) return;
                double elev = profile.ElevationAt(station);
                if (elev < minElev) minElev = elev;
                if (elev > maxElev) maxElev = elev;
            }
            catch { }
        }

        /// <summary>
        /// Reads the curve length through reflection, trying CurveLength, then VerticalCurveLength,
        /// then Length. The first public double property with a positive value wins; otherwise 0 is
        /// returned.
        /// </summary>
        private static double TryGetPviCurveLength(ProfilePVI pvi)
        {
            if (pvi == null) return 0.0;
            try
            {
                var names = new[] { "CurveLength", "VerticalCurveLength", "Length" };
                var flags = BindingFlags.Public | BindingFlags.Instance;
                foreach (var name in names)
                {
                    var prop = pvi.GetType().GetProperty(name, flags);
                    if (prop == null || prop.PropertyType != typeof(double)) continue;
                    var value = (double)prop.GetValue(pvi);
                    if (value > 0.0) return value;
                }
            }
            catch { }
            return 0.0;
        }
    }
}
