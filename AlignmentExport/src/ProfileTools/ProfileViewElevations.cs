/*
 * Sets a user-specified elevation window on Civil 3D profile views so that it spans the elevations
 * of the profiles attached to each view's alignment, plus a margin, and reports the outcome as
 * JSON. ApplyElevationRanges scans model space for profile views and keeps those tied to a
 * requested alignment. For each kept view it samples every profile of that alignment over the
 * view's station span through SampleProfileElevationRange, optionally widens the result with
 * caller-supplied samples, then opens the view for write and sets the range. Sampling combines a
 * fixed station step with probes at each PVI and at vertical-curve ends, using EvaluateAt for
 * single probes and GetCurveLength for a reflective curve-length lookup. Everything runs in the
 * caller's transaction, which must stay open for the call and be committed by the caller for the
 * changes to persist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ProfileTools
{
    /// <summary>
    /// Adjusts profile view <b>elevation range</b> so the visible vertical window covers the
    /// elevations of the model profiles linked to the view's alignment.
    ///
    /// Range is computed from the <b>model profiles</b> linked to the view's alignment,
    /// intersected with the view station range (<c>ProfileView.StationStart/StationEnd</c>).
    /// Optionally unions in proposed elevations supplied per alignment.
    /// </summary>
    public static class ProfileViewElevations
    {
        /// <summary>Extra metres below the lowest elevation in view.</summary>
        private const double MarginBelowM = 1.0;
        /// <summary>Extra metres above the highest elevation in view.</summary>
        private const double MarginAboveM = 2.5;
        /// <summary>Station step used when sampling profile elevations.</summary>
        private const double SampleStepM = 2.0;

        /// <summary>
        /// Applies elevation range on the profile views of the named alignments.
        /// </summary>
        public static string GetElevationRangesJson(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            string[] alignmentNames)
        {
            // Passes null for proposed samples, so only the alignment's profiles set the range.
            // The views are modified exactly as in ApplyElevationRanges, and the same JSON report
            // is returned.
            return ApplyElevationRanges(transaction, database, alignmentNames, null);
        }

        /// <summary>
        /// Applies elevation range on the profile views of the named alignments
        /// (1 m below the lowest and 2.5 m above the highest elevation in view).
        /// </summary>
        /// <param name="proposedElevationsByAlignment">
        /// Optional alignment name → (station, elevation) samples to include in the range.
        /// </param>
        public static string ApplyElevationRanges(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            string[] alignmentNames,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(double station, double elevation)>> proposedElevationsByAlignment)
        {
            // Report accumulators. Applied gets one entry per view, so an alignment with two views
            // appears twice. Evidence is keyed by alignment, so a later view of the same alignment
            // overwrites the earlier entry.
            System.Collections.Generic.List<string> appliedAlignments = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> skippedReasons = new System.Collections.Generic.List<string>();
            System.Collections.Generic.Dictionary<string, object> evidenceByAlignment = new System.Collections.Generic.Dictionary<string, object>();

            // Null or empty input gives null, which makes the scan skip every view. Names are
            // trimmed and blanks dropped, so an array of only blank names yields an empty array
            // that likewise matches nothing.
            var requestedNames = alignmentNames == null || alignmentNames.Length == 0
                ? null
                : alignmentNames.Select(a => (a ?? "").Trim()).Where(a => a.Length > 0).ToArray();

            // Maps each requested name that resolves to an alignment onto that alignment's id. A
            // view can then still be matched by id when its AlignmentName can't be read or doesn't
            // equal the requested text. Names with no matching alignment are dropped silently and
            // add no skipped entry.
            System.Collections.Generic.Dictionary<ObjectId, string> alignmentIdToName =
                new System.Collections.Generic.Dictionary<ObjectId, string>();
            if (requestedNames != null)
            {
                foreach (string lookupName in requestedNames)
                {
                    ObjectId match = FindAlignmentId(transaction, database, lookupName);
                    if (match.IsValid)
                    {
                        alignmentIdToName[match] = lookupName;
                    }
                }
            }

            try
            {
                using (BlockTable blockTable = (BlockTable)transaction.GetObject(
                    database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    // Profile views are recognised by runtime class name before anything is
                    // opened, so other model-space entities are never opened.
                    foreach (ObjectId objId in modelSpace)
                    {
                        string className = objId.ObjectClass.Name;
                        if (className == null
                            || (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile")))
                        {
                            continue;
                        }

                        // The view is opened for read here and upgraded for write only when its
                        // elevation range is set further down.
                        ProfileView profileViewRef = transaction.GetObject(
                            objId, OpenMode.ForRead) as ProfileView;
                        // The as cast yields null when a matching class name isn't a ProfileView;
                        // such objects are passed over without a report entry.
                        if ((DisposableWrapper)profileViewRef == (DisposableWrapper)null)
                        {
                            continue;
                        }

                        string resolvedName = null;
                        // Reading AlignmentName may throw. The error is swallowed and the id map
                        // below serves as the fallback.
                        try
                        {
                            resolvedName = profileViewRef.AlignmentName;
                        }
                        catch
                        {
                        }

                        if (string.IsNullOrEmpty(resolvedName)
                            && profileViewRef.AlignmentId.IsValid
                            && alignmentIdToName.TryGetValue(profileViewRef.AlignmentId, out string idMapped))
                        {
                            resolvedName = idMapped;
                        }

                        if (string.IsNullOrEmpty(resolvedName))
                        {
                            continue;
                        }

                        // Case-insensitive match of the view's alignment name against the trimmed
                        // request.
                        bool explicitRequest = requestedNames != null
                            && requestedNames.Any(a => string.Equals(a, resolvedName, StringComparison.OrdinalIgnoreCase));
                        if (!explicitRequest && (requestedNames == null || requestedNames.Length == 0))
                        {
                            continue;
                        }

                        // Not named directly: the view is kept only if its alignment id is one
                        // that FindAlignmentId resolved. It then takes the requested spelling of
                        // the name as its report key.
                        if (!explicitRequest)
                        {
                            if (!profileViewRef.AlignmentId.IsValid
                                || !alignmentIdToName.ContainsKey(profileViewRef.AlignmentId))
                            {
                                continue;
                            }
                        }

                        if (!explicitRequest)
                        {
                            resolvedName = alignmentIdToName[profileViewRef.AlignmentId];
                        }

                        // Split views are reported and left unchanged.
                        if (profileViewRef.SplitProfileView)
                        {
                            skippedReasons.Add(resolvedName + ": profile view is split; elevation range is read-only. Skipped.");
                            continue;
                        }

                        double stationStart = profileViewRef.StationStart;
                        double stationEnd = profileViewRef.StationEnd;
                        // Sentinels: min starts at the largest double and max at the smallest, so
                        // any real sample replaces them, and an untouched value means no data.
                        double minElevation = double.MaxValue;
                        double maxElevation = double.MinValue;
                        ObjectId alignmentId = profileViewRef.AlignmentId;
                        // A view without a valid alignment id is skipped with no report entry.
                        if (!alignmentId.IsValid)
                        {
                            continue;
                        }

                        Autodesk.Civil.DatabaseServices.Alignment alignment = transaction.GetObject(
                            alignmentId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                        if ((DisposableWrapper)alignment == (DisposableWrapper)null)
                        {
                            continue;
                        }

                        // Every profile of the alignment counts, not only the profiles drawn in
                        // this view.
                        foreach (ObjectId profileId in alignment.GetProfileIds())
                        {
                            Autodesk.Civil.DatabaseServices.Profile profile = transaction.GetObject(
                                profileId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                            if ((DisposableWrapper)profile == (DisposableWrapper)null)
                            {
                                continue;
                            }

                            double profileMin;
                            double profileMax;
                            // A profile that doesn't overlap the window returns the same
                            // sentinels, which can neither lower minElevation nor raise
                            // maxElevation, so it has no effect.
                            SampleProfileElevationRange(profile, stationStart, stationEnd, out profileMin, out profileMax);
                            if (profileMin < minElevation)
                            {
                                minElevation = profileMin;
                            }

                            if (profileMax > maxElevation)
                            {
                                maxElevation = profileMax;
                            }
                        }

                        // Proposed samples are looked up by resolvedName using the dictionary's
                        // own comparer. Only samples within the view station span (±0.001) widen
                        // the range, and they can supply the whole range when no profile overlaps.
                        if (proposedElevationsByAlignment != null
                            && proposedElevationsByAlignment.TryGetValue(resolvedName, out var proposedSamples)
                            && proposedSamples != null)
                        {
                            foreach ((double station, double elevation) sample in proposedSamples)
                            {
                                if (sample.station < stationStart - 0.001 || sample.station > stationEnd + 0.001)
                                {
                                    continue;
                                }

                                if (sample.elevation < minElevation)
                                {
                                    minElevation = sample.elevation;
                                }

                                if (sample.elevation > maxElevation)
                                {
                                    maxElevation = sample.elevation;
                                }
                            }
                        }

                        // A value still at its sentinel means neither profiles nor proposed
                        // samples gave an elevation within the view's stations.
                        if (minElevation == double.MaxValue || maxElevation == double.MinValue || minElevation > maxElevation)
                        {
                            skippedReasons.Add(resolvedName + ": no profile elevation data in view station range.");
                            continue;
                        }

                        // Example: data from 100.2 to 104.7 gives a window of 99.2 to 107.2, i.e.
                        // 1 m below and 2.5 m above.
                        double doNotApplyMin = minElevation - MarginBelowM;
                        double doNotApplyMax = maxElevation + MarginAboveM;
                        // Keeps the window at least 1 m tall if the margins ever produce an
                        // inverted or empty band.
                        if (doNotApplyMin >= doNotApplyMax)
                        {
                            doNotApplyMax = doNotApplyMin + 1.0;
                        }

                        try
                        {
                            // UpgradeOpen works on the read-opened object from this transaction. A
                            // failure here or in the setters lands in the catch below and is
                            // reported for this alignment only.
                            if (!profileViewRef.IsWriteEnabled)
                            {
                                profileViewRef.UpgradeOpen();
                            }

                            // Switches to user-specified mode so that the min and max assigned
                            // next define the band.
                            profileViewRef.ElevationRangeMode = ElevationRangeType.UserSpecified;
                            profileViewRef.ElevationMin = doNotApplyMin;
                            profileViewRef.ElevationMax = doNotApplyMax;
                            // The refresh is best effort and never throws.
                            TryInvokeRefresh(profileViewRef);
                            appliedAlignments.Add(resolvedName);
                            // Evidence records both the applied window and the raw data range it
                            // came from, each rounded to 3 decimals.
                            evidenceByAlignment[resolvedName] = new
                            {
                                minElevation = Math.Round(doNotApplyMin, 3),
                                maxElevation = Math.Round(doNotApplyMax, 3),
                                evidenceMin = Math.Round(minElevation, 3),
                                evidenceMax = Math.Round(maxElevation, 3)
                            };
                        }
                        catch (System.Exception ex)
                        {
                            // A failure on one view is reported, and the scan continues with the
                            // next view.
                            skippedReasons.Add(resolvedName + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Reached only when opening the block table or model space, or iterating it,
                // fails. The scan stops, and views already applied stay in the report.
                skippedReasons.Add(ex.Message);
            }

            // Success needs at least one applied view and no reported skip. Unmatched names and
            // silently skipped views don't count as skips, so a request that matches nothing
            // returns success false with an empty skipped list.
            return JsonConvert.SerializeObject(new
            {
                success = appliedAlignments.Count > 0 && skippedReasons.Count == 0,
                applied = appliedAlignments.ToArray(),
                evidence = evidenceByAlignment,
                skipped = skippedReasons.Count > 0 ? skippedReasons.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>Refresh profile view display after mutating elevation range.</summary>
        public static void RefreshProfileView(ProfileView view)
        {
            // Public wrapper so that other tools can reuse the reflective refresh.
            TryInvokeRefresh(view);
        }

        /// <summary>
        /// Min/max profile elevation sampling for the view's station window (PI + mid-curve).
        /// </summary>
        public static void GetProfileElevationRange(
            Autodesk.Civil.DatabaseServices.Profile profile,
            double stationStart,
            double stationEnd,
            out double minElevation,
            out double maxElevation)
        {
            // Returns double.MaxValue and double.MinValue when nothing could be sampled; callers
            // must test for these sentinels.
            SampleProfileElevationRange(profile, stationStart, stationEnd, out minElevation, out maxElevation);
        }

        /// <summary>
        /// Looks up public parameterless instance methods named Update, Refresh, then Regen, and
        /// invokes only the first one found. Any reflection or invocation error is swallowed, so
        /// callers get no sign of whether a refresh happened.
        /// </summary>
        private static void TryInvokeRefresh(ProfileView view)
        {
            if ((DisposableWrapper)view == (DisposableWrapper)null)
            {
                return;
            }

            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
                string[] methodNames = new[] { "Update", "Refresh", "Regen" };
                foreach (string methodName in methodNames)
                {
                    System.Reflection.MethodInfo method = view.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        method.Invoke(view, null);
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans model space for entities whose class name is exactly AeccDbAlignment and returns
        /// the first whose name equals alignmentName, ignoring case. No match or any exception
        /// yields ObjectId.Null, which the caller detects through IsValid. Each call walks all of
        /// model space.
        /// </summary>
        private static ObjectId FindAlignmentId(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            string alignmentName)
        {
            try
            {
                using (BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId objId in modelSpace)
                    {
                        if (objId.ObjectClass.Name != "AeccDbAlignment")
                        {
                            continue;
                        }

                        Autodesk.Civil.DatabaseServices.Alignment alignment = transaction.GetObject(objId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                        if ((DisposableWrapper)alignment == (DisposableWrapper)null)
                        {
                            continue;
                        }

                        if (string.Equals(alignment.Name, alignmentName, StringComparison.OrdinalIgnoreCase))
                        {
                            return objId;
                        }
                    }
                }
            }
            catch
            {
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Finds the min and max of ElevationAt over the overlap of the requested stations and the
        /// profile's own stations. Both stay at their sentinels when there is no overlap or every
        /// probe fails.
        /// </summary>
        private static void SampleProfileElevationRange(
            Autodesk.Civil.DatabaseServices.Profile profile,
            double stationStart,
            double stationEnd,
            out double minElevation,
            out double maxElevation)
        {
            minElevation = System.Double.MaxValue;
            maxElevation = System.Double.MinValue;

            if ((DisposableWrapper)profile == (DisposableWrapper)null)
            {
                return;
            }

            try
            {
                double windowStart = Math.Max(stationStart, profile.StartingStation);
                double windowEnd = Math.Min(stationEnd, profile.EndingStation);
                // No overlap, or an overlap of a single point, leaves the sentinels in place.
                if (windowEnd <= windowStart)
                {
                    return;
                }

                // The step is 2 m; the 0.5 floor only matters if SampleStepM drops below it.
                // Example: a window from 100 to 105 probes 100, 102 and 104, so the window end is
                // reached only when it lands within 0.001 of a step.
                double stepTarget = Math.Max(0.5, SampleStepM);
                {
                    double stationProbe = windowStart;
                    while (stationProbe <= windowEnd + 0.001)
                    {
                        try
                        {
                            // A failing probe is ignored and the walk continues.
                            double elevationProbe = profile.ElevationAt(stationProbe);
                            if (elevationProbe < minElevation)
                            {
                                minElevation = elevationProbe;
                            }

                            if (elevationProbe > maxElevation)
                            {
                                maxElevation = elevationProbe;
                            }
                        }
                        catch
                        {
                        }

                        stationProbe += stepTarget;
                    }
                }

                // PVI probes catch grade breaks that fall between the stepped samples.
                if (profile.PVIs != null)
                {
                    for (int i = 0; i < profile.PVIs.Count; i++)
                    {
                        ProfilePVI pvi = profile.PVIs[i];
                        double pviStation = pvi.RawStation;
                        // PVIs outside the window (±0.001) are skipped.
                        if (pviStation < windowStart - 0.001 || pviStation > windowEnd + 0.001)
                        {
                            continue;
                        }

                        EvaluateAt(profile, pviStation, ref minElevation, ref maxElevation);

                        // Example: a PVI at 150 with curve length 40 evaluates 130, 150 and 170.
                        // EvaluateAt checks the curve-end stations against the profile's stations,
                        // not the window, so they can lie just outside the view span and still
                        // widen the range.
                        double curveLength = GetCurveLength(pvi);
                        // A curve length of 0.1 or less is treated as no curve.
                        if (curveLength > 0.1)
                        {
                            EvaluateAt(profile, pviStation - curveLength / 2.0, ref minElevation, ref maxElevation);
                            EvaluateAt(profile, pviStation + curveLength / 2.0, ref minElevation, ref maxElevation);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Folds one ElevationAt result into the running min and max. Stations beyond the profile
        /// (±0.001) and evaluation errors leave both unchanged.
        /// </summary>
        private static void EvaluateAt(
            Autodesk.Civil.DatabaseServices.Profile profile,
            double station,
            ref double minElevation,
            ref double maxElevation)
        {
            try
            {
                if (station < profile.StartingStation - 0.001 || station > profile.EndingStation + 0.001)
                {
                    return;
                }

                double elevation = profile.ElevationAt(station);
                if (elevation < minElevation)
                {
                    minElevation = elevation;
                }

                if (elevation > maxElevation)
                {
                    maxElevation = elevation;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first positive value among the public double properties CurveLength,
        /// VerticalCurveLength and Length. Returns 0 when none is present or positive, or when
        /// reflection fails.
        /// </summary>
        private static double GetCurveLength(Autodesk.Civil.DatabaseServices.ProfilePVI pvi)
        {
            if (pvi == null)
            {
                return 0.0;
            }

            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
                foreach (string propertyName in new[] { "CurveLength", "VerticalCurveLength", "Length" })
                {
                    System.Reflection.PropertyInfo prop = pvi.GetType().GetProperty(propertyName, flags);
                    if (prop != null && prop.PropertyType == typeof(double))
                    {
                        double value = (double)prop.GetValue(pvi);
                        if (value > 0.0)
                        {
                            return value;
                        }
                    }
                }
            }
            catch
            {
            }

            return 0.0;
        }
    }
}
