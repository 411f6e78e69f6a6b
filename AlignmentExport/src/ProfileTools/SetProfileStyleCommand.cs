/*
 * Assigns a named profile style to one named profile on each requested alignment and reports the
 * outcome as JSON. Run validates the request and resolves the style once through FindProfileStyle.
 * Then, for each alignment name, it resolves the alignment through FindAlignment, matches its
 * profile by name and switches that profile to write mode to set StyleId. Per-alignment problems
 * are collected as errors rather than stopping the loop.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands
{
public static class SetProfileStyleCommand
{
    public static String Run(Transaction transaction, Database database, PipeRequest request)
    {
        var applied = new List<String>();
        var errors = new List<String>();
        // Null inputs become empty values so the required-field checks below reject them with a
        // specific message. The checks run in order and return on the first failure.
        var alignmentNames = request.AlignmentNames ?? System.Array.Empty<String>();
        var profileName = (request.ProfileName ?? String.Empty).Trim();
        var styleName = (request.StyleName ?? String.Empty).Trim();

        if (alignmentNames.Length == 0)
            return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new[] { "alignmentNames is required." } });
        if (profileName.Length == 0)
            return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new[] { "profileName is required." } });
        if (styleName.Length == 0)
            return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new[] { "styleName is required." } });

        ObjectId styleId = FindProfileStyle(transaction, database, styleName);
        // The style is looked up before any alignment is touched, so an unknown style changes
        // nothing.
        if (!styleId.IsValid)
            return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new[] { "Profile style '" + styleName + "' not found." } });

        foreach (String rawName in alignmentNames)
        {
            var alignmentName = (rawName ?? String.Empty).Trim();
            // Blank entries are skipped silently, so a list of only blank names gives ok=false
            // with an empty error list.
            if (alignmentName.Length == 0) continue;

            ObjectId alignmentId = FindAlignment(transaction, database, alignmentName);
            if (!alignmentId.IsValid)
            {
                errors.Add("Alignment '" + alignmentName + "' not found.");
                continue;
            }

            var alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                errors.Add("Alignment '" + alignmentName + "' could not be opened.");
                continue;
            }

            var found = false;
            foreach (ObjectId profileId in alignment.GetProfileIds())
            {
                var profile = transaction.GetObject(profileId, OpenMode.ForRead) as Profile;
                if (profile == null) continue;

                // Names compare case-insensitively, and the breaks below mean only the first
                // matching profile is handled.
                if (!String.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // The profile was opened for read and must be upgraded to write before StyleId
                    // can be assigned.
                    profile.UpgradeOpen();
                    profile.StyleId = styleId;
                    applied.Add(alignmentName + "/" + profile.Name + " -> style '" + styleName + "'");
                    found = true;
                    break;
                }
                catch (Exception ex)
                {
                    // found stays false on this path, so the not-found message below is also
                    // recorded for this alignment.
                    errors.Add(alignmentName + "/" + profile.Name + ": " + ex.Message);
                    break;
                }
            }

            if (!found) errors.Add("Profile '" + profileName + "' not found on alignment '" + alignmentName + "'.");
        }

        // Partial success still reports ok=false. Two alignments, one applied and one missing,
        // give one applied entry, one error and ok false.
        return JsonConvert.SerializeObject(new
        {
            ok = applied.Count > 0 && errors.Count == 0,
            applied = applied,
            errors = errors.Count > 0 ? errors.ToArray() : System.Array.Empty<String>()
        });
    }

    /// <summary>
    /// Returns the first model-space alignment whose name matches case-insensitively. ObjectId.Null
    /// means none matched or an exception occurred during the scan.
    /// </summary>
    private static ObjectId FindAlignment(Transaction transaction, Database database, String name)
    {
        try
        {
            using var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            using var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId entityId in (System.Collections.IEnumerable)modelSpace)
            {
                if (entityId.ObjectClass.Name != "AeccDbAlignment") continue;
                var alignment = transaction.GetObject(entityId, OpenMode.ForRead) as Alignment;
                if (alignment == null) continue;
                if (String.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                    return entityId;
            }
        }
        catch { }
        return ObjectId.Null;
    }

    /// <summary>
    /// Searches the drawing's profile style collection by case-insensitive name. A style that fails
    /// to open is skipped, and ObjectId.Null means no match.
    /// </summary>
    private static ObjectId FindProfileStyle(Transaction transaction, Database database, String name)
    {
        try
        {
            var civilDocument = CivilDocument.GetCivilDocument(database);
            if (civilDocument?.Styles?.ProfileStyles == null) return ObjectId.Null;
            foreach (ObjectId styleId in civilDocument.Styles.ProfileStyles)
            {
                try
                {
                    var style = transaction.GetObject(styleId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                    if (style != null && String.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase))
                        return styleId;
                }
                catch { }
            }
        }
        catch { }
        return ObjectId.Null;
    }
}
}
