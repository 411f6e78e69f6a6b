/*
 * Assigns a named profile label set style to the profile with a given name on each listed
 * alignment, inside the caller's transaction, and returns a JSON summary. Run validates the
 * request, resolves the style once through FindProfileLabelSetStyle, then resolves each alignment
 * with FindAlignmentByName and sets the style on the matching profile through TryAssignLabelSet.
 * Missing required fields or an unknown style stop the run before any object is changed. Later
 * problems are collected per alignment and do not stop the loop. The style lookup and the
 * assignment use dynamic access and reflection, and swallow their own exceptions, so each reports
 * failure by returning ObjectId.Null or false rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands
{
    public static class SetProfileLabelSetStyleCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest request)
        {
            List<string> applied = new();
            List<string> errors = new();
            // A null list is treated as empty and fails the check below. Null profile and style
            // names become empty strings, which also fail their checks.
            string[] alignmentNames = request.AlignmentNames ?? Array.Empty<string>();
            string profileName = (request.ProfileName ?? string.Empty).Trim();
            string styleName = (request.StyleName ?? string.Empty).Trim();
            if (alignmentNames.Length == 0)
            {
                return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new string[] { "alignmentNames is required." } });
            }

            if (profileName.Length == 0)
            {
                return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new string[] { "profileName is required." } });
            }

            if (styleName.Length == 0)
            {
                return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new string[] { "styleName (label set style name) is required." } });
            }

            ObjectId styleId = FindProfileLabelSetStyle(tr, db, styleName);
            if (!styleId.IsValid)
            {
                return JsonConvert.SerializeObject(new { ok = false, applied = applied, errors = new string[] { "Profile label set style '" + styleName + "' not found." } });
            }

            foreach (string rawName in alignmentNames)
            {
                string alignmentName = (rawName ?? string.Empty).Trim();
                // Blank entries are skipped without an error. A list made only of blanks therefore
                // yields ok false with empty applied and errors lists.
                if (alignmentName.Length == 0)
                {
                    continue;
                }

                ObjectId alignmentId = FindAlignmentByName(tr, db, alignmentName);
                if (!alignmentId.IsValid)
                {
                    errors.Add("Alignment '" + alignmentName + "' not found.");
                    continue;
                }

                if (tr.GetObject(alignmentId, OpenMode.ForRead) is not Alignment alignment)
                {
                    errors.Add("Alignment '" + alignmentName + "' could not be opened.");
                    continue;
                }

                bool found = false;
                // Profile names are matched ignoring case. Every path that follows a match breaks
                // out of the loop, so only the first matching profile on an alignment is changed.
                foreach (ObjectId profileId in alignment.GetProfileIds())
                {
                    if (tr.GetObject(profileId, OpenMode.ForRead) is not Profile profile || !string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    found = true;
                    try
                    {
                        // The profile was opened for read while searching and must be writable
                        // before the property setter in TryAssignLabelSet can run.
                        profile.UpgradeOpen();
                        if (!TryAssignLabelSet(profile, styleId))
                        {
                            errors.Add(alignmentName + "/" + profile.Name + ": no supported label-set assignment API.");
                            break;
                        }

                        applied.Add(alignmentName + "/" + profile.Name + " -> label set '" + styleName + "'");
                        break;
                    }
                    catch (System.Exception ex)
                    {
                        errors.Add(alignmentName + "/" + profile.Name + ": " + ex.Message);
                        break;
                    }
                }

                // found is set before the assignment is tried, so a failed assignment is reported
                // once by its own error and not again as a missing profile.
                if (!found)
                {
                    errors.Add("Profile '" + profileName + "' not found on alignment '" + alignmentName + "'.");
                }
            }

            // ok needs at least one applied profile and no errors at all. For example, three
            // alignments with two applied and one missing gives ok false, with both applied
            // entries still listed.
            return JsonConvert.SerializeObject(new { ok = applied.Count > 0 && errors.Count == 0, applied = applied, errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>() });
        }

        /// <summary>
        /// Tries three candidate property names in order. It sets the first one that exists, is
        /// writable and has type ObjectId, then returns true. If a setter throws, the exception is
        /// swallowed and the next name is tried. It returns false when no candidate accepts the id.
        /// </summary>
        private static bool TryAssignLabelSet(Profile profile, ObjectId styleId)
        {
            Type profileType = profile.GetType();
            foreach (string propertyName in new[] { "LabelSetId", "ProfileLabelSetId", "LabelSetStyleId" })
            {
                try
                {
                    PropertyInfo property = profileType.GetProperty(propertyName);
                    if (property != null && property.CanWrite && property.PropertyType == typeof(ObjectId))
                    {
                        property.SetValue(profile, styleId);
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Locates the profile label set style collection by three routes in turn: a dynamic call
        /// through LabelSetStylesRoot, the same path through reflection, and finally a
        /// ProfileLabelSetStyles property directly on the styles root. It then searches that
        /// collection for the name, also in three ways: a string indexer, the ids from ToObjectIds,
        /// and plain enumeration. Each search step swallows its own exceptions and falls through to
        /// the next. ObjectId.Null means not found.
        /// </summary>
        private static ObjectId FindProfileLabelSetStyle(Transaction tr, Database db, string styleName)
        {
            try
            {
                StylesRoot? styles = CivilDocument.GetCivilDocument(db)?.Styles;
                if (styles == null)
                {
                    return ObjectId.Null;
                }

                object? collection = null;
                try
                {
                    // A missing member on the dynamic object throws at run time. The empty catch
                    // lets the reflection routes below try instead.
                    dynamic stylesRoot = styles;
                    dynamic labelSetRoot = stylesRoot.LabelSetStylesRoot;
                    if (labelSetRoot != null)
                    {
                        collection = labelSetRoot.ProfileLabelSetStyles;
                    }
                }
                catch
                {
                }

                if (collection == null)
                {
                    object? labelSetRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    collection = labelSetRoot?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(labelSetRoot);
                }

                if (collection == null)
                {
                    collection = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);
                }

                if (collection == null)
                {
                    return ObjectId.Null;
                }

                // The indexer is tried first. If it throws, or returns a null or invalid id, the
                // name is looked for by scanning the collection below.
                PropertyInfo? indexer = collection.GetType().GetProperty("Item", new[] { typeof(string) });
                if (indexer != null)
                {
                    try
                    {
                        if (indexer.GetValue(collection, new object[] { styleName }) is ObjectId indexedId)
                        {
                            if (indexedId.IsValid)
                            {
                                return indexedId;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                MethodInfo? toObjectIds = collection.GetType().GetMethod("ToObjectIds", Type.EmptyTypes);
                if (toObjectIds != null)
                {
                    if (toObjectIds.Invoke(collection, null) is ObjectIdCollection ids)
                    {
                        for (int index = 0; index < ids.Count; index++)
                        {
                            ObjectId id = ids[index];
                            if (!id.IsValid)
                            {
                                continue;
                            }

                            try
                            {
                                DBObject? style = tr.GetObject(id, OpenMode.ForRead);
                                // The style's Name property is read by reflection and compared
                                // ignoring case. Objects without a string Name never match.
                                if (string.Equals(style?.GetType().GetProperty("Name")?.GetValue(style) as string, styleName, StringComparison.OrdinalIgnoreCase))
                                {
                                    return id;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                if (collection is System.Collections.IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        ObjectId candidateId = ObjectId.Null;
                        // Enumerated items may be ObjectIds themselves or objects that expose an
                        // ObjectId property. Both forms are handled, and anything else is skipped.
                        if (item is ObjectId directId && directId.IsValid)
                        {
                            candidateId = directId;
                        }
                        else if (item != null)
                        {
                            object? idValue = item.GetType().GetProperty("ObjectId")?.GetValue(item);
                            if (idValue is ObjectId propertyId && propertyId.IsValid)
                            {
                                candidateId = propertyId;
                            }
                        }

                        if (candidateId.IsValid)
                        {
                            try
                            {
                                DBObject? style = tr.GetObject(candidateId, OpenMode.ForRead);
                                if (string.Equals(style?.GetType().GetProperty("Name")?.GetValue(style) as string, styleName, StringComparison.OrdinalIgnoreCase))
                                {
                                    return candidateId;
                                }
                            }
                            catch
                            {
                            }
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
        /// Scans only model space and returns the first alignment whose name matches ignoring case.
        /// It returns ObjectId.Null when there is no match or when any step throws.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            try
            {
                using (BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in modelSpace)
                    {
                        // Checking the runtime class name first means only alignment entities are
                        // opened, not every entity in model space.
                        if (id.ObjectClass.Name != "AeccDbAlignment")
                        {
                            continue;
                        }

                        if (tr.GetObject(id, OpenMode.ForRead) is Alignment alignment && string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return id;
                        }
                    }
                }
            }
            catch
            {
            }

            return ObjectId.Null;
        }
    }
}
