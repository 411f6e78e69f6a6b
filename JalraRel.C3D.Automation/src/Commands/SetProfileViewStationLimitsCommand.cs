/*
 * Sets a user-specified start and end station on the profile view of each named alignment. Run
 * validates the inputs and orders the bounds. For each name, it finds a ModelSpace profile view
 * whose alignment name matches, reopens it for write, and applies the range through reflection so
 * that differing ProfileView API shapes are handled. A failure on one alignment is recorded and
 * the loop moves on, and the JSON reply lists both updated and failed names.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalraRel.C3D.Automation.Commands
{
    public static class SetProfileViewStationLimitsCommand
    {
        public static string Run(
            Transaction tr,
            Database db,
            PipeRequest req)
        {
            var updated = new List<string>();
            var errors = new List<string>();
            // A null array becomes empty, so it is rejected by the length check below instead of
            // throwing.
            string[] names = req.AlignmentNames ?? Array.Empty<string>();
            double? start = req.StationStart;
            double? end = req.StationEnd;

            if (names.Length == 0)
                return JsonConvert.SerializeObject(new { success = false, updated, errors = new[] { "alignmentNames is required." } });
            if (start == null || end == null)
                return JsonConvert.SerializeObject(new { success = false, updated, errors = new[] { "stationStart and stationEnd are required." } });

            double stationStart = start.Value;
            double stationEnd = end.Value;
            // Reversed bounds are swapped instead of rejected. For example, start 500 and end 100
            // are applied as 100 to 500.
            if (stationEnd < stationStart)
            {
                double tmp = stationStart;
                stationStart = stationEnd;
                stationEnd = tmp;
            }

            foreach (string rawName in names)
            {
                string alignmentName = (rawName ?? string.Empty).Trim();
                // Blank or null names are skipped silently and count as neither an update nor an
                // error.
                if (alignmentName.Length == 0) continue;

                try
                {
                    ProfileView pv = FindProfileViewForAlignment(tr, db, alignmentName);
                    if (pv == null)
                    {
                        errors.Add($"Profile view not found for alignment '{alignmentName}'.");
                        continue;
                    }

                    // The view is reopened for write through the same transaction, because the
                    // lookup returns it opened for read.
                    var pvW = tr.GetObject(pv.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if (pvW == null)
                    {
                        errors.Add($"Profile view for '{alignmentName}' could not be opened for write.");
                        continue;
                    }

                    ApplyStationRange(pvW, stationStart, stationEnd);
                    // Stations are reported to three decimals, e.g. 100 becomes "100.000".
                    updated.Add($"{alignmentName} -> station range {stationStart:F3} to {stationEnd:F3}");
                }
                catch (Exception ex)
                {
                    errors.Add($"{alignmentName}: {ex.Message}");
                }
            }

            // success needs at least one update and no errors. A list of only blank names
            // therefore returns success false with both lists empty.
            return JsonConvert.SerializeObject(new
            {
                success = updated.Count > 0 && errors.Count == 0,
                updated,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Tries, in order, to switch StationRangeMode to UserSpecified and then call
        /// SetStationRange(double,double). It returns as soon as that call succeeds. Otherwise it
        /// sets the StationStart and StationEnd properties and throws unless both were written.
        /// </summary>
        private static void ApplyStationRange(ProfileView pv, double stationStart, double stationEnd)
        {
            Type pvType = pv.GetType();

            // Preferred path:
            // 1) StationRangeMode = UserSpecified
            // 2) SetStationRange(stationStart, stationEnd)
            try
            {
                PropertyInfo modeProp = pvType.GetProperty("StationRangeMode");
                if (modeProp != null && modeProp.CanWrite)
                {
                    Type modeType = modeProp.PropertyType;
                    object userSpecified = null;
                    // The enum member is looked up by name. If the mode type has no UserSpecified
                    // member, the mode is left as it was and no error is raised.
                    try { userSpecified = Enum.Parse(modeType, "UserSpecified", ignoreCase: true); } catch { }
                    if (userSpecified != null)
                        modeProp.SetValue(pv, userSpecified, null);
                }
            }
            catch { }

            try
            {
                MethodInfo setMethod = pvType.GetMethod(
                    "SetStationRange",
                    new Type[] { typeof(double), typeof(double) });
                if (setMethod != null)
                {
                    // If Invoke throws, the catch below lets execution fall through to the
                    // property-based path instead of failing outright.
                    setMethod.Invoke(pv, new object[] { stationStart, stationEnd });
                    return;
                }
            }
            catch { }

            // Fallback for other API variants.
            bool startSet = false;
            bool endSet = false;

            try
            {
                PropertyInfo stStart = pvType.GetProperty("StationStart");
                if (stStart != null && stStart.CanWrite)
                {
                    stStart.SetValue(pv, stationStart, null);
                    startSet = true;
                }
            }
            catch { }

            try
            {
                PropertyInfo stEnd = pvType.GetProperty("StationEnd");
                if (stEnd != null && stEnd.CanWrite)
                {
                    stEnd.SetValue(pv, stationEnd, null);
                    endSet = true;
                }
            }
            catch { }

            // This exception is caught in Run's loop and reported as an error for that alignment
            // only.
            if (!startSet || !endSet)
                throw new InvalidOperationException("No supported station-range API found on ProfileView.");
        }

        /// <summary>
        /// Returns the first ModelSpace entity whose class name marks it as a profile view and
        /// whose trimmed AlignmentName matches case-insensitively. Any exception during the scan
        /// yields null, which Run reports as "not found".
        /// </summary>
        private static ProfileView FindProfileViewForAlignment(
            Transaction tr,
            Database db,
            string alignmentName)
        {
            try
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in ms)
                    {
                        string cls = id.ObjectClass?.Name ?? "";
                        if (!cls.Contains("AeccDbProfileView") &&
                            !cls.Contains("AeccDbGraphProfile"))
                            continue;

                        var pv = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                        if (pv == null) continue;

                        string aln = (pv.AlignmentName ?? string.Empty).Trim();
                        if (string.Equals(aln, alignmentName, StringComparison.OrdinalIgnoreCase))
                            return pv;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
