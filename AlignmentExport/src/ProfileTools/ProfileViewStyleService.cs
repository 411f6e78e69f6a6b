/*
 * Applies one named profile view style to the profile views of several alignments and returns a
 * JSON summary. ApplyProfileViewStyles checks the request and resolves the style by name once. For
 * each alignment name it then finds the matching profile view in model space, reopens it for write
 * in the caller's transaction and sets its StyleId. Problems with single alignments are collected
 * as messages and don't stop the loop, so one result can list both applied and failed names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using AlignmentExport;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ProfileTools
{
    public static class ProfileViewStyleService
    {
        public static string ApplyProfileViewStyles(Transaction transaction, Database database, PipeRequest request)
        {
            List<string> applied = new List<string>();
            List<string> errors = new List<string>();
            // A null list is treated as empty and rejected before any lookup.
            string[] names = request.AlignmentNames ?? System.Array.Empty<string>();
            string styleName = (request.StyleName ?? string.Empty).Trim();
            if (names.Length == 0)
            {
                return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(false, applied, new string[1] { "alignmentNames is required." }));
            }
            if (styleName.Length == 0)
            {
                return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(false, applied, new string[1] { "styleName is required." }));
            }
            // The style is resolved once before the loop, so an unknown style fails the whole
            // request before any view changes.
            ObjectId styleId = FindProfileViewStyleId(transaction, database, styleName);
            if (!styleId.IsValid)
            {
                return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(false, applied, new string[1] { "Profile view style '" + styleName + "' not found." }));
            }
            foreach (string rawName in names)
            {
                // Blank names are skipped silently and add neither an applied entry nor an error.
                string name = (rawName ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                try
                {
                    ProfileView found = FindProfileViewByAlignment(transaction, database, name);
                    if (found == null)
                    {
                        errors.Add("Profile view not found for alignment '" + name + "'.");
                        continue;
                    }
                    // The lookup opened the view ForRead; it is reopened ForWrite by ObjectId in
                    // the same transaction so StyleId can be changed.
                    ProfileView profileView = transaction.GetObject(found.ObjectId, OpenMode.ForWrite) as ProfileView;
                    if (profileView == null)
                    {
                        errors.Add("Profile view for '" + name + "' could not be opened for write.");
                        continue;
                    }
                    profileView.StyleId = styleId;
                    applied.Add(name + " -> profile view style '" + styleName + "'");
                }
                catch (System.Exception ex)
                {
                    errors.Add(name + ": " + ex.Message);
                }
            }
            // Success needs at least one applied name and no errors. For example, ["A","B"] with
            // no view for B gives false, one applied entry and one error. A list of only blank
            // names gives false with both lists empty.
            return JsonConvert.SerializeObject(new ApplyResult<bool, List<string>, string[]>(applied.Count > 0 && errors.Count == 0, applied, (errors.Count > 0) ? errors.ToArray() : System.Array.Empty<string>()));
        }

        /// <summary>
        /// Matches the style name ignoring case while enumerating the collection as a
        /// TreeNodeCollectionBase, and skips unreadable entries. Any other failure returns
        /// ObjectId.Null, which the caller reports as style not found.
        /// </summary>
        private static ObjectId FindProfileViewStyleId(Transaction transaction, Database database, string styleName)
        {
            try
            {
                CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
                if (civilDocument?.Styles?.ProfileViewStyles == null)
                {
                    return ObjectId.Null;
                }
                foreach (ObjectId item in (civilDocument.Styles.ProfileViewStyles as TreeNodeCollectionBase))
                {
                    try
                    {
                        StyleBase style = transaction.GetObject(item, OpenMode.ForRead) as StyleBase;
                        if (style != null && string.Equals(style.Name, styleName, StringComparison.OrdinalIgnoreCase))
                        {
                            return item;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Scans model space in enumeration order and returns the first profile view whose class
        /// name contains either profile view class name and whose trimmed AlignmentName matches,
        /// ignoring case. The catch wraps the whole loop, so one failing entity ends the scan and
        /// returns null, which callers report as not found.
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
                            // A null ObjectClass gives an empty name, which matches neither class
                            // name and is skipped.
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
