/*
 * Sets a user-given station range on the profile views of several alignments and returns a JSON
 * summary. SetStationRangeForAlignments checks the names and both stations and puts the stations
 * in order. For each alignment it then finds the profile view in model space, reopens it for write
 * and passes it to ApplyStationRange. ApplyStationRange reaches ProfileView members by reflection
 * on the runtime type, trying a range-mode property, then a two-argument method, then separate
 * start and end properties. Failures for single alignments, including the exception thrown when no
 * approach worked, become messages without stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using AlignmentExport;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ProfileTools
{
    public static class StationRangeService
    {
        public static string SetStationRangeForAlignments(Transaction transaction, Database database, PipeRequest request)
        {
            List<string> applied = new List<string>();
            List<string> errors = new List<string>();
            string[] names = request.AlignmentNames ?? System.Array.Empty<string>();
            double? requestedStart = request.StationStart;
            double? requestedEnd = request.StationEnd;
            if (names.Length == 0)
            {
                return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(false, applied, new string[1] { "alignmentNames is required." }));
            }
            // Only presence is checked, so 0 and negative stations are accepted.
            if (!requestedStart.HasValue || !requestedEnd.HasValue)
            {
                return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(false, applied, new string[1] { "stationStart and stationEnd are required." }));
            }
            double start = requestedStart.Value;
            double end = requestedEnd.Value;
            // Reversed input is swapped, e.g. start 500 and end 100 becomes 100 to 500, so either
            // order sets the same range.
            if (end < start)
            {
                double swap = start;
                start = end;
                end = swap;
            }
            foreach (string rawName in names)
            {
                string name = (rawName ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                try
                {
                    // Uses the same model-space search as ProfileViewStyleService; the view found
                    // is read-only and is reopened for write below.
                    ProfileView found = FindProfileViewByAlignment(transaction, database, name);
                    if (found == null)
                    {
                        errors.Add("Profile view not found for alignment '" + name + "'.");
                        continue;
                    }
                    ProfileView profileView = transaction.GetObject(found.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if (profileView == null)
                    {
                        errors.Add("Profile view for '" + name + "' could not be opened for write.");
                        continue;
                    }
                    ApplyStationRange(profileView, start, end);
                    // Stations are shown with three decimals in the current culture, e.g. 100
                    // becomes "100.000".
                    applied.Add(name + " -> station range " + start.ToString("F3") + " to " + end.ToString("F3"));
                }
                catch (System.Exception ex)
                {
                    errors.Add(name + ": " + ex.Message);
                }
            }
            // Success needs at least one applied name and no errors; names that were only blanks
            // give false with both lists empty.
            return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(applied.Count > 0 && errors.Count == 0, applied, (errors.Count > 0) ? errors.ToArray() : System.Array.Empty<string>()));
        }

        /// <summary>
        /// Throws InvalidOperationException when neither the method nor both properties could be
        /// used. The caller catches it and records it as that alignment's error.
        /// </summary>
        private static void ApplyStationRange(ProfileView profileView, double start, double end)
        {
            Type type = profileView.GetType();
            try
            {
                // Tries to switch StationRangeMode to an enum member named UserSpecified, ignoring
                // case, before the stations are set. A missing or read-only property, or an enum
                // without that member, leaves the mode unchanged and the steps below still run.
                PropertyInfo modeProperty = type.GetProperty("StationRangeMode");
                if (modeProperty != null && modeProperty.CanWrite)
                {
                    Type propertyType = modeProperty.PropertyType;
                    object value = null;
                    try
                    {
                        value = System.Enum.Parse(propertyType, "UserSpecified", ignoreCase: true);
                    }
                    catch
                    {
                    }
                    if (value != null)
                    {
                        modeProperty.SetValue(profileView, value, null);
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The preferred path is a public SetStationRange(double, double); when it is found
                // and runs, the properties are skipped. If the method is absent or the invoke
                // throws, control falls through to the properties.
                MethodInfo method = type.GetMethod("SetStationRange", new Type[2]
                {
                    typeof(double),
                    typeof(double)
                });
                if (method != null)
                {
                    method.Invoke(profileView, new object[2] { start, end });
                    return;
                }
            }
            catch
            {
            }
            // Track each property separately, because either one can be missing, read-only or
            // fail.
            bool startSet = false;
            bool endSet = false;
            try
            {
                PropertyInfo startProperty = type.GetProperty("StationStart");
                if (startProperty != null && startProperty.CanWrite)
                {
                    startProperty.SetValue(profileView, start, null);
                    startSet = true;
                }
            }
            catch
            {
            }
            try
            {
                PropertyInfo endProperty = type.GetProperty("StationEnd");
                if (endProperty != null && endProperty.CanWrite)
                {
                    endProperty.SetValue(profileView, end, null);
                    endSet = true;
                }
            }
            catch
            {
            }
            // Both properties must have been written. A start that was already set stays changed
            // when setting the end fails.
            if (!startSet || !endSet)
            {
                throw new System.InvalidOperationException("No supported station-range API found on ProfileView.");
            }
        }

        /// <summary>
        /// Same search as ProfileViewStyleService.FindProfileViewByAlignment: the first model-space
        /// profile view whose trimmed AlignmentName matches, ignoring case. Any exception ends the
        /// scan and returns null.
        /// </summary>
        private static ProfileView FindProfileViewByAlignment(Transaction transaction, Database database, string alignmentName)
        {
            try
            {
                using (BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                {
                    using (BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(((SymbolTable)blockTable)[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        foreach (ObjectId objectId in blockTableRecord)
                        {
                            string className = objectId.ObjectClass?.Name ?? "";
                            if (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile"))
                            {
                                continue;
                            }
                            ProfileView profileView = transaction.GetObject(objectId, OpenMode.ForRead) as ProfileView;
                            if (!(profileView == null) && string.Equals((profileView.AlignmentName ?? string.Empty).Trim(), alignmentName, StringComparison.OrdinalIgnoreCase))
                            {
                                return profileView;
                            }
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
