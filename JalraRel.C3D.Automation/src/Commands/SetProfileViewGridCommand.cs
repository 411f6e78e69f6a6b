/*
 * Applies the requested grid spacing to the profile view of each named alignment and fits its
 * elevation range to that grid, returning a JSON report. Run validates the spacing values and
 * then, for each name, finds the view and optionally switches it to a cloned style named after the
 * alignment and spacing. It sets tick intervals on the style's elevation axes and, when asked, on
 * its station axes, and finally writes a user-specified elevation range. That range comes from the
 * profiles on the view's alignment via FixProfileViewElevationRangeCommand's sampling helper. The
 * range is either snapped outward to multiples of the major spacing or padded. Each name is
 * handled on its own inside the caller's transaction, and failures become error strings.
 */
using System;
using System.Collections.Generic;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace JalraRel.C3D.Automation.Commands
{
    public static class SetProfileViewGridCommand
    {
        /// <summary>
        /// req.AlignmentNames is read directly, so req must not be null.
        /// </summary>
        public static string Run(
            Transaction tr,
            Database db,
            PipeRequest req)
        {
            var applied = new List<string>();
            var errors = new List<string>();
            var gridsOut = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // A missing or empty list returns at once with success false, and no view is touched.
            var names = req.AlignmentNames ?? Array.Empty<string>();
            if (names.Length == 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    appliedTo = applied,
                    errors = new[] { "alignmentNames is required." }
                });
            }

            // Major spacing defaults to 10; zero or negative values are rejected before any
            // drawing change.
            double major = req.VerticalMajorSpacingM ?? 10.0;
            if (major <= 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    appliedTo = applied,
                    errors = new[] { "verticalMajorSpacingM must be > 0." }
                });
            }

            // Minor spacing defaults to half the major, rounded to 3 decimals; for example, a
            // major of 7.5 gives 3.75. A given value of zero or less falls back to half the major,
            // unrounded.
            double minor = req.VerticalMinorSpacingM ?? Math.Round(major / 2.0, 3);
            if (minor <= 0) minor = major / 2.0;

            // Both options default to true when the request leaves them unset.
            bool roundToGrid = req.RoundElevationToGrid ?? true;
            bool cloneStyle = req.CloneProfileViewStyle ?? true;

            foreach (var rawName in names)
            {
                // Blank names are skipped without an error; duplicate names are processed again
                // and their grids entry is overwritten.
                var name = (rawName ?? string.Empty).Trim();
                if (name.Length == 0) continue;

                try
                {
                    // Matches the first view whose own AlignmentName equals the name; lookup
                    // exceptions also show up as not found.
                    var pv = FindProfileViewForAlignment(tr, db, name);
                    if (pv == null)
                    {
                        errors.Add($"Profile view not found for alignment '{name}'.");
                        continue;
                    }

                    // Split views are reported and skipped, which makes the overall success false.
                    if (pv.SplitProfileView)
                    {
                        errors.Add($"{name}: split profile view — grid settings are read-only.");
                        continue;
                    }

                    // The view is reopened for write by id, while pv stays the read-only handle.
                    var pvWrite = tr.GetObject(pv.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if (pvWrite == null)
                    {
                        errors.Add($"{name}: could not open profile view for write.");
                        continue;
                    }

                    string styleNameUsed = null;
                    bool styleCloned = false;
                    var styleId = pvWrite.StyleId;
                    if (!styleId.IsValid)
                    {
                        errors.Add($"{name}: profile view has no style.");
                        continue;
                    }

                    var styleRead = tr.GetObject(styleId, OpenMode.ForRead) as ProfileViewStyle;
                    if (styleRead == null)
                    {
                        errors.Add($"{name}: could not open profile view style.");
                        continue;
                    }

                    // Without cloning, the view's current style is edited in place, so the new
                    // intervals reach every other view that uses that style.
                    if (cloneStyle)
                    {
                        // The clone name comes from alignment and spacing only, so a rerun with
                        // the same values reuses the existing style of that name; if the copy
                        // throws, the view is skipped.
                        var cloneName = BuildSiblingStyleName(name, major, styleRead.Name);
                        var pvStyles = CivilDocument.GetCivilDocument(db).Styles.ProfileViewStyles;
                        try
                        {
                            var cloned = pvStyles.Contains(cloneName)
                                ? pvStyles[cloneName]
                                : styleRead.CopyAsSibling(cloneName);
                            // If the returned id is invalid, the view keeps its original style and
                            // that style is the one edited below. In that case styleNameUsed stays
                            // null and styleCloned stays false.
                            if (cloned.IsValid)
                            {
                                pvWrite.StyleId = cloned;
                                styleId = cloned;
                                styleCloned = true;
                                styleNameUsed = cloneName;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"{name}: could not clone profile view style: {ex.Message}");
                            continue;
                        }
                    }
                    else
                    {
                        styleNameUsed = styleRead.Name;
                    }

                    // styleId now points at the clone when one was assigned, so edits go to the
                    // clone rather than the original.
                    var styleWrite = tr.GetObject(styleId, OpenMode.ForWrite) as ProfileViewStyle;
                    if (styleWrite == null)
                    {
                        errors.Add($"{name}: could not open profile view style for write.");
                        continue;
                    }

                    // The left and right axes carry elevation ticks, and both get the same major
                    // and minor intervals.
                    SetElevationAxisIntervals(styleWrite.LeftAxis, major, minor);
                    SetElevationAxisIntervals(styleWrite.RightAxis, major, minor);
                    // Station ticks change only when a positive horizontal major spacing is given.
                    // A supplied minor spacing of zero or less is ignored by SetAxisTickInterval,
                    // which leaves that tick unchanged.
                    if (req.HorizontalMajorSpacingM.HasValue && req.HorizontalMajorSpacingM.Value > 0)
                    {
                        var minorSta = req.HorizontalMinorSpacingM ?? (req.HorizontalMajorSpacingM.Value / 2.0);
                        SetStationAxisIntervals(styleWrite.BottomAxis, req.HorizontalMajorSpacingM.Value, minorSta);
                        SetStationAxisIntervals(styleWrite.TopAxis, req.HorizontalMajorSpacingM.Value, minorSta);
                    }

                    double staStart = pvWrite.StationStart;
                    double staEnd = pvWrite.StationEnd;
                    double minElev = double.MaxValue;
                    double maxElev = double.MinValue;

                    // Only profiles in the drawing are sampled here; no proposed points are
                    // included.
                    var alignId = pvWrite.AlignmentId;
                    if (alignId.IsValid &&
                        tr.GetObject(alignId, OpenMode.ForRead) is Alignment align)
                    {
                        foreach (ObjectId pid in align.GetProfileIds())
                        {
                            if (!(tr.GetObject(pid, OpenMode.ForRead) is Profile profile)) continue;
                            FixProfileViewElevationRangeCommand.GetProfileElevationRangePublic(
                                profile, staStart, staEnd, out var pMin, out var pMax);
                            if (pMin < minElev) minElev = pMin;
                            if (pMax > maxElev) maxElev = pMax;
                        }
                    }

                    double newMin;
                    double newMax;
                    // Same check for untouched sentinels as the no-data case of the sampling
                    // helper.
                    if (minElev != double.MaxValue && maxElev != double.MinValue && minElev <= maxElev)
                    {
                        if (roundToGrid)
                        {
                            // Snapping outward to whole majors keeps the axis ends on grid lines.
                            // For example, 101.3 to 118.2 with major 10 gives 100 to 120. A flat
                            // 110 to 110 first gives 110 to 110 and then 110 to 120 through the
                            // guard.
                            newMin = Math.Floor(minElev / major) * major;
                            newMax = Math.Ceiling(maxElev / major) * major;
                            if (newMax <= newMin) newMax = newMin + major;
                        }
                        else
                        {
                            // Without snapping, the padding is 1.0 below and 2.5 above, written as
                            // literals here, so changing FixProfileViewElevationRangeCommand's
                            // constants does not affect this.
                            newMin = minElev - 1.0;
                            newMax = maxElev + 2.5;
                            if (newMin >= newMax) newMax = newMin + major;
                        }
                    }
                    else
                    {
                        // With no profile data the current range is kept, and it is snapped
                        // outward when roundToGrid is set.
                        newMin = pvWrite.ElevationMin;
                        newMax = pvWrite.ElevationMax;
                        if (roundToGrid)
                        {
                            newMin = Math.Floor(newMin / major) * major;
                            newMax = Math.Ceiling(newMax / major) * major;
                            if (newMax <= newMin) newMax = newMin + major;
                        }
                    }

                    pvWrite.ElevationRangeMode = ElevationRangeType.UserSpecified;
                    pvWrite.ElevationMin = newMin;
                    pvWrite.ElevationMax = newMax;
                    FixProfileViewElevationRangeCommand.TryRefreshProfileViewPublic(pvWrite);

                    // appliedTo entries here are descriptive sentences rather than bare alignment
                    // names.
                    applied.Add($"{name}: vertical grid {major} m (minor {minor} m), elevation {newMin:F3}–{newMax:F3} m");
                    // Keyed through the case-insensitive comparer, so names that differ only in
                    // case share one entry.
                    gridsOut[name] = new
                    {
                        verticalMajorM = major,
                        verticalMinorM = minor,
                        minElevation = Math.Round(newMin, 3),
                        maxElevation = Math.Round(newMax, 3),
                        styleName = styleNameUsed,
                        styleCloned
                    };
                }
                catch (Exception ex)
                {
                    // Any other failure for this name is recorded and the loop continues; changes
                    // already made to the view or style stay in the transaction.
                    errors.Add($"{name}: {ex.Message}");
                }
            }

            return JsonConvert.SerializeObject(new
            {
                success = applied.Count > 0 && errors.Count == 0,
                appliedTo = applied,
                grids = gridsOut,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Builds the clone name from the alignment name, with '|' turned into '-' and cut to 40
        /// characters, plus the major spacing printed with up to 3 decimals. For example, alignment
        /// 'Main|A' with major 5 gives 'TT Grid 5m - Main-A'. A null alignment name becomes
        /// 'Alignment'.
        /// </summary>
        private static string BuildSiblingStyleName(string alignName, double major, string baseName)
        {
            var shortAlign = (alignName ?? "Alignment").Replace("|", "-").Trim();
            if (shortAlign.Length > 40) shortAlign = shortAlign.Substring(0, 40);
            return $"TT Grid {major.ToString("0.###")}m - {shortAlign}";
        }

        /// <summary>
        /// Sets the major and then the minor tick interval on one axis; the station variant below
        /// performs the same steps.
        /// </summary>
        private static void SetElevationAxisIntervals(AxisStyle axis, double major, double minor)
        {
            SetAxisTickInterval(axis, major, majorTick: true);
            SetAxisTickInterval(axis, minor, majorTick: false);
        }

        private static void SetStationAxisIntervals(AxisStyle axis, double major, double minor)
        {
            SetAxisTickInterval(axis, major, majorTick: true);
            SetAxisTickInterval(axis, minor, majorTick: false);
        }

        /// <summary>
        /// Tries the typed MajorTickStyle or MinorTickStyle first and returns after it, whether or
        /// not a tick style was present. Only if that access throws does the reflection path look
        /// up the same properties by name and set Interval when it is writable. A null axis or a
        /// non-positive interval changes nothing.
        /// </summary>
        private static void SetAxisTickInterval(AxisStyle axis, double interval, bool majorTick)
        {
            if (axis == null || interval <= 0) return;
            try
            {
                var tick = majorTick ? axis.MajorTickStyle : axis.MinorTickStyle;
                if (tick != null) tick.Interval = interval;
                return;
            }
            catch { }

            try
            {
                object axisObj = axis;
                var tickObj = axisObj.GetType().GetProperty(majorTick ? "MajorTickStyle" : "MinorTickStyle")?.GetValue(axisObj);
                if (tickObj == null) return;
                System.Reflection.PropertyInfo prop = tickObj.GetType().GetProperty("Interval");
                if (prop != null && prop.CanWrite)
                    prop.SetValue(tickObj, interval, null);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same class-name filter as the elevation-range command but treats a null class
        /// as empty. Returns the first view whose trimmed alignment name matches
        /// case-insensitively, or null when none matches or the scan throws.
        /// </summary>
        private static ProfileView FindProfileViewForAlignment(Transaction tr, Database db, string alignmentName)
        {
            try
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in btr)
                    {
                        string cls = id.ObjectClass?.Name ?? "";
                        if (!cls.Contains("AeccDbProfileView") && !cls.Contains("AeccDbGraphProfile"))
                            continue;

                        var pv = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                        if (pv == null) continue;
                        var pvAlign = (pv.AlignmentName ?? string.Empty).Trim();
                        if (string.Equals(pvAlign, alignmentName, StringComparison.OrdinalIgnoreCase))
                            return pv;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
