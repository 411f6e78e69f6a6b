/*
 * Applies grid tick spacing and a user-specified elevation range to the profile view of each
 * requested alignment, and returns a JSON report. ApplyGridSettings validates the request, finds
 * each view with FindProfileView, and optionally switches it to a per-alignment copy of its style
 * named by BuildStyleName. It then writes major and minor tick intervals on the style's axes
 * through SetTickInterval. Finally it derives the elevation band from the alignment's profiles
 * through ProfileViewElevations.GetProfileElevationRange, either snapped to the major spacing or
 * padded by fixed margins. All objects are opened in the caller's transaction, which the caller
 * must commit.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ProfileTools
{
    public static class ProfileViewGrids
    {
        /// <summary>
        /// Optionally clone the profile view style, set major/minor tick (grid line) spacing on it,
        /// and set a user-specified elevation range on the profile view of each named alignment.
        /// Default minor spacing is half of the vertical major spacing.
        /// </summary>
        public static string ApplyGridSettings(
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            AlignmentExport.PipeRequest annotation)
        {
            // Evidence keys ignore case, so names that differ only in case share one entry and the
            // later one wins.
            var appliedAlignments = new System.Collections.Generic.List<string>();
            var skippedReasons = new System.Collections.Generic.List<string>();
            var evidenceByAlignment = new System.Collections.Generic.Dictionary<string, object>(
                System.StringComparer.OrdinalIgnoreCase);

            // Missing or empty names fail at once, before any change, with success false.
            string[] requestedNames = annotation.AlignmentNames ?? System.Array.Empty<string>();
            if (requestedNames.Length == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, applied = appliedAlignments, skipped = new[] { "alignmentNames is required." } });
            }

            // Vertical major spacing defaults to 10 m. Zero or a negative value fails the whole
            // request before any change.
            double major = annotation.VerticalMajorSpacingM ?? 10.0;
            if (major <= 0)
            {
                return JsonConvert.SerializeObject(new { success = false, applied = appliedAlignments, skipped = new[] { "verticalMajorSpacingM must be > 0." } });
            }

            // Minor spacing defaults to half the major, rounded to 3 decimals (10 gives 5). A
            // supplied non-positive minor falls back to half the major, unrounded.
            double minor = annotation.VerticalMinorSpacingM ?? Math.Round(major / 2.0, 3);
            if (minor <= 0)
            {
                minor = major / 2.0;
            }

            // Both options default to true when not given.
            bool snapToNeatIncrements = annotation.RoundElevationToGrid ?? true;
            bool separateStyleClone = annotation.CloneProfileViewStyle ?? true;

            foreach (string rawName in requestedNames)
            {
                // Blank names are skipped without a report entry.
                string lookupName = (rawName ?? string.Empty).Trim();
                if (lookupName.Length == 0)
                {
                    continue;
                }

                try
                {
                    // FindProfileView returns the first read-opened view for the name, or null. A
                    // second view of the same alignment is never touched.
                    ProfileView profileViewRef = FindProfileView(transaction, database, lookupName);
                    if ((DisposableWrapper)profileViewRef == (DisposableWrapper)null)
                    {
                        skippedReasons.Add("Profile view not found for alignment '" + lookupName + "'.");
                        continue;
                    }

                    if (profileViewRef.SplitProfileView)
                    {
                        skippedReasons.Add(lookupName + ": split profile view — grid settings are read-only.");
                        continue;
                    }

                    // Reopened for write in the same transaction so that the style id and the
                    // range can be set.
                    ProfileView profileView = transaction.GetObject(
                        profileViewRef.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if ((DisposableWrapper)profileView == (DisposableWrapper)null)
                    {
                        skippedReasons.Add(lookupName + ": could not open profile view for write.");
                        continue;
                    }

                    string appliedStyleName = null;
                    bool clonedStyle = false;

                    ObjectId currentStyleId = profileView.StyleId;
                    if (!currentStyleId.IsValid)
                    {
                        skippedReasons.Add(lookupName + ": profile view has no style.");
                        continue;
                    }

                    ProfileViewStyle style = transaction.GetObject(
                        currentStyleId, OpenMode.ForRead) as ProfileViewStyle;
                    if ((DisposableWrapper)style == (DisposableWrapper)null)
                    {
                        skippedReasons.Add(lookupName + ": could not open profile view style.");
                        continue;
                    }

                    if (separateStyleClone)
                    {
                        string cloneName = BuildStyleName(
                            lookupName,
                            major,
                            ((Autodesk.Civil.DatabaseServices.DBObject)style).Name);
                        try
                        {
                            var pvStyles = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(database).Styles.ProfileViewStyles;
                            // An existing style with the clone name is reused rather than copied,
                            // so repeat runs don't create duplicates. Otherwise CopyAsSibling adds
                            // a copy of the current style.
                            ObjectId cloned = pvStyles.Contains(cloneName) ? pvStyles[cloneName] : ((StyleBase)style).CopyAsSibling(cloneName);
                            // If the returned id isn't valid, the view keeps its current style,
                            // which then becomes the style edited below, and appliedStyleName
                            // stays null.
                            if (cloned.IsValid)
                            {
                                profileView.StyleId = cloned;
                                currentStyleId = cloned;
                                clonedStyle = true;
                                appliedStyleName = cloneName;
                            }
                        }
                        catch (System.Exception cloneEx)
                        {
                            // A cloning failure skips this alignment before any tick or range
                            // change is made.
                            skippedReasons.Add(lookupName + ": could not clone profile view style: " + cloneEx.Message);
                            continue;
                        }
                    }

                    if (!separateStyleClone)
                    {
                        appliedStyleName = ((Autodesk.Civil.DatabaseServices.DBObject)style).Name;
                    }

                    // Opened for write after cloning, so the edits hit the clone when one was
                    // made. Without a clone they change the shared style, and with it every view
                    // that uses that style.
                    ProfileViewStyle workingStyle = transaction.GetObject(
                        currentStyleId, OpenMode.ForWrite) as ProfileViewStyle;
                    if ((DisposableWrapper)workingStyle == (DisposableWrapper)null)
                    {
                        skippedReasons.Add(lookupName + ": could not open profile view style for write.");
                        continue;
                    }

                    // Vertical grid spacing on the elevation axes (Left+Right).
                    SetVerticalTickSpacing(workingStyle.LeftAxis, major, minor);
                    SetVerticalTickSpacing(workingStyle.RightAxis, major, minor);

                    // Horizontal ticks change only when a positive horizontal major spacing is
                    // given. The horizontal minor defaults to half of it, and a non-positive minor
                    // is ignored by SetTickInterval.
                    if (annotation.HorizontalMajorSpacingM is double h && h > 0)
                    {
                        double hMinor = annotation.HorizontalMinorSpacingM ?? (h / 2.0);
                        SetHorizontalTickSpacing(workingStyle.BottomAxis, h, hMinor);
                        SetHorizontalTickSpacing(workingStyle.TopAxis, h, hMinor);
                    }

                    double stationStart = profileView.StationStart;
                    double stationEnd = profileView.StationEnd;
                    double minElevation = double.MaxValue;
                    double maxElevation = double.MinValue;

                    ObjectId alignmentId = profileView.AlignmentId;
                    if (alignmentId.IsValid)
                    {
                        // Model profiles of the view's alignment only.
                        Autodesk.Civil.DatabaseServices.Alignment alignment = transaction.GetObject(
                            alignmentId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                        if ((DisposableWrapper)alignment != (DisposableWrapper)null)
                        {
                            foreach (ObjectId profileId in alignment.GetProfileIds())
                            {
                                Autodesk.Civil.DatabaseServices.Profile profile =
                                    transaction.GetObject(profileId, OpenMode.ForRead)
                                        as Autodesk.Civil.DatabaseServices.Profile;
                                if ((DisposableWrapper)profile == (DisposableWrapper)null)
                                {
                                    continue;
                                }

                                double profileMin;
                                double profileMax;
                                // Same sampling as ProfileViewElevations, without proposed
                                // samples.
                                ProfileViewElevations.GetProfileElevationRange(profile, stationStart, stationEnd, out profileMin, out profileMax);
                                // Profiles that return the sentinels, having no overlap with the
                                // view stations, are skipped.
                                if (profileMin == double.MaxValue || profileMax == double.MinValue)
                                {
                                    continue;
                                }

                                if (profileMin < minElevation)
                                {
                                    minElevation = profileMin;
                                }

                                if (profileMax > maxElevation)
                                {
                                    maxElevation = profileMax;
                                }
                            }
                        }
                    }

                    double newMin;
                    double newMax;
                    if (
                        minElevation != double.MaxValue
                        && maxElevation != double.MinValue
                        && minElevation <= maxElevation)
                    {
                        if (snapToNeatIncrements)
                        {
                            // Snapping rounds outward to multiples of the major spacing. Example:
                            // major 10 and data from 101.3 to 118.6 give 100 to 120. Data at
                            // exactly 110 everywhere gives 110 to 110, which the guard widens to
                            // 110 to 120.
                            newMin = Math.Floor(minElevation / major) * major;
                            newMax = Math.Ceiling(maxElevation / major) * major;
                            if (newMax <= newMin)
                            {
                                newMax = newMin + major;
                            }
                        }
                        else
                        {
                            // Unsnapped margins match ProfileViewElevations: 1 m below and 2.5 m
                            // above.
                            const double marginBelow = 1.0;
                            const double marginAbove = 2.5;
                            newMin = minElevation - marginBelow;
                            newMax = maxElevation + marginAbove;
                            if (newMin >= newMax)
                            {
                                newMax = newMin + major;
                            }
                        }
                    }
                    else
                    {
                        // With no profile data the view's current range is kept, snapped outward
                        // when snapping is enabled.
                        newMin = profileView.ElevationMin;
                        newMax = profileView.ElevationMax;
                        if (snapToNeatIncrements)
                        {
                            newMin = Math.Floor(newMin / major) * major;
                            newMax = Math.Ceiling(newMax / major) * major;
                            if (newMax <= newMin)
                            {
                                newMax = newMin + major;
                            }
                        }
                    }

                    // User-specified vertical band.
                    profileView.ElevationRangeMode = ElevationRangeType.UserSpecified;
                    profileView.ElevationMin = newMin;
                    profileView.ElevationMax = newMax;
                    ProfileViewElevations.RefreshProfileView(profileView);

                    // Applied holds formatted summaries here, not the bare names that
                    // ProfileViewElevations reports.
                    appliedAlignments.Add(string.Format(
                        "{0}: vertical grid {1} m (minor {2} m), elevation {3:F3}–{4:F3} m",
                        lookupName, major, minor, newMin, newMax));
                    evidenceByAlignment[lookupName] = new
                    {
                        verticalGridMajorM = major,
                        verticalGridMinorM = minor,
                        elevationMin = Math.Round(newMin, 3),
                        elevationMax = Math.Round(newMax, 3),
                        profileStyleName = appliedStyleName,
                        separateProfileViewStyleClone = clonedStyle
                    };
                }
                catch (System.Exception ex)
                {
                    // Any other failure for this alignment is reported and the loop moves on.
                    // Changes already made to it in the transaction stay in place.
                    skippedReasons.Add(lookupName + ": " + ex.Message);
                }
            }

            // Success needs at least one applied alignment and no skip entry.
            return JsonConvert.SerializeObject(new
            {
                success = appliedAlignments.Count > 0 && skippedReasons.Count == 0,
                applied = appliedAlignments,
                evidence = evidenceByAlignment,
                skipped = skippedReasons.Count > 0 ? skippedReasons.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Builds the clone style name from the alignment name, with '|' replaced by '-', trimmed
        /// and cut to 40 characters, plus the major spacing formatted with up to 3 decimals in the
        /// current culture. Example: spacing 2.5 and alignment Main give "TT Grid 2.5m - Main".
        /// </summary>
        private static string BuildStyleName(
            string alignmentName,
            double verticalMajorSpacingM,
            string baseStyleName)
        {
            string safeAlignment = (alignmentName ?? "Alignment").Replace("|", "-").Trim();
            if (safeAlignment.Length > 40)
            {
                safeAlignment = safeAlignment.Substring(0, 40);
            }

            // The base style name is not used, so two clones for the same alignment and spacing
            // get the same name, and a later run reuses the first one's style.
            return string.Format(
                "TT Grid {0}m - {1}",
                verticalMajorSpacingM.ToString("0.###"),
                safeAlignment);
        }

        /// <summary>Major + minor vertical ticks on an elevation pair (left/right scale).</summary>
        private static void SetVerticalTickSpacing(AxisStyle axis, double majorSpacingM, double minorSpacingM)
        {
            // Major is written before minor, and each write is independent, so one failing leaves
            // the other intact.
            SetTickInterval(axis, majorSpacingM, true);
            SetTickInterval(axis, minorSpacingM, false);
        }

        /// <summary>Major + minor horizontal ticks on a station pair (bottom/top).</summary>
        private static void SetHorizontalTickSpacing(AxisStyle axis, double majorSpacingM, double minorSpacingM)
        {
            SetTickInterval(axis, majorSpacingM, true);
            SetTickInterval(axis, minorSpacingM, false);
        }

        /// <summary>
        /// Sets the Interval of the axis's major or minor tick style. A null axis or a zero or
        /// negative spacing is ignored.
        /// </summary>
        private static void SetTickInterval(AxisStyle axis, double spacingM, bool major)
        {
            if (axis == null || spacingM <= 0)
            {
                return;
            }

            try
            {
                // Typed access comes first. A null tick style ends here without the reflective
                // path, which runs only if this block throws.
                AxisTickStyle tick = major ? axis.MajorTickStyle : axis.MinorTickStyle;
                if (tick != null)
                {
                    tick.Interval = spacingM;
                }

                return;
            }
            catch
            {
            }

            try
            {
                // Fallback that reaches the same properties by reflection. Errors are swallowed,
                // so a spacing that can't be set leaves no trace in the report.
                object axisObj = axis;
                object tick = axisObj.GetType()
                    .GetProperty(major ? "MajorTickStyle" : "MinorTickStyle")?.GetValue(axisObj);
                if (tick == null)
                {
                    return;
                }

                System.Reflection.PropertyInfo intervalProp = tick.GetType().GetProperty("Interval");
                if (intervalProp != null && intervalProp.CanWrite)
                {
                    intervalProp.SetValue(tick, spacingM, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans model space for profile views by class name and returns the first whose trimmed
        /// AlignmentName equals the name, ignoring case. The try wraps the whole loop, so an
        /// exception from any view ends the search and returns null, which the caller reports as
        /// not found.
        /// </summary>
        private static ProfileView FindProfileView(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.Database database, string alignmentName)
        {
            try
            {
                using (BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId objId in modelSpace)
                    {
                        string className = objId.ObjectClass?.Name ?? "";
                        if (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile"))
                        {
                            continue;
                        }

                        ProfileView pv = transaction.GetObject(objId, OpenMode.ForRead) as ProfileView;
                        if ((DisposableWrapper)pv == (DisposableWrapper)null)
                        {
                            continue;
                        }

                        string viewName = (pv.AlignmentName ?? string.Empty).Trim();
                        if (string.Equals(viewName, alignmentName, StringComparison.OrdinalIgnoreCase))
                        {
                            return pv;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
