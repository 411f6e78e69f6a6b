/*
 * Assigns a named profile view style to the profile view of each listed alignment. Run validates
 * the names and the style, then resolves the style id once by a case-insensitive name match. For
 * each alignment, it locates the profile view in ModelSpace, opens it for write and sets StyleId,
 * collecting per-name results and errors into a JSON reply.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalraRel.C3D.Automation.Commands
{
    public static class SetProfileViewStyleCommand
    {
        public static string Run(
            Transaction tr,
            Database db,
            PipeRequest req)
        {
            var updated = new List<string>();
            var errors = new List<string>();

            string[] names = req.AlignmentNames ?? Array.Empty<string>();
            // The style name is trimmed, so a whitespace-only value is rejected as missing.
            string styleName = (req.StyleName ?? string.Empty).Trim();
            if (names.Length == 0)
                return JsonConvert.SerializeObject(new { success = false, updated, errors = new[] { "alignmentNames is required." } });
            if (styleName.Length == 0)
                return JsonConvert.SerializeObject(new { success = false, updated, errors = new[] { "styleName is required." } });

            // The style is resolved before the loop. An unknown style fails the whole request and
            // leaves every profile view unchanged.
            ObjectId styleId = FindProfileViewStyleIdByName(tr, db, styleName);
            if (!styleId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, updated, errors = new[] { $"Profile view style '{styleName}' not found." } });

            foreach (string rawName in names)
            {
                string alignmentName = (rawName ?? string.Empty).Trim();
                // Blank entries are skipped without being reported.
                if (alignmentName.Length == 0) continue;

                try
                {
                    ProfileView pv = FindProfileViewForAlignment(tr, db, alignmentName);
                    if (pv == null)
                    {
                        errors.Add($"Profile view not found for alignment '{alignmentName}'.");
                        continue;
                    }

                    // The view is reopened for write through the caller's transaction, because the
                    // lookup returns it opened for read.
                    var pvW = tr.GetObject(pv.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if (pvW == null)
                    {
                        errors.Add($"Profile view for '{alignmentName}' could not be opened for write.");
                        continue;
                    }

                    // Setting StyleId on the write-opened object is the only change made. It takes
                    // effect when the caller's transaction commits.
                    pvW.StyleId = styleId;
                    updated.Add($"{alignmentName} -> profile view style '{styleName}'");
                }
                catch (Exception ex)
                {
                    errors.Add($"{alignmentName}: {ex.Message}");
                }
            }

            // success requires at least one updated view and no errors, so a single missing view
            // makes the whole reply report failure even if others were updated.
            return JsonConvert.SerializeObject(new
            {
                success = updated.Count > 0 && errors.Count == 0,
                updated,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Each entry is read as StyleBase to compare names case-insensitively, and entries that
        /// fail to open are skipped. The method returns ObjectId.Null when the collection is absent
        /// or nothing matches.
        /// </summary>
        private static ObjectId FindProfileViewStyleIdByName(
            Transaction tr,
            Database db,
            string styleName)
        {
            try
            {
                CivilDocument civilDoc = CivilDocument.GetCivilDocument(db);
                if (civilDoc?.Styles?.ProfileViewStyles == null)
                    return ObjectId.Null;

                foreach (ObjectId id in civilDoc.Styles.ProfileViewStyles)
                {
                    try
                    {
                        var style = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                        if (style == null) continue;
                        if (string.Equals(style.Name, styleName, StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                    catch { }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Scans ModelSpace for entities whose class name contains either profile view class name
        /// and returns the first whose trimmed AlignmentName matches case-insensitively. Any
        /// exception ends the scan with null.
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
