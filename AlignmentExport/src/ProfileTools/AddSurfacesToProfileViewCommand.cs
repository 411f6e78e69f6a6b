/*
 * Creates Civil 3D surface profiles for every pairing of named alignments and named surfaces and
 * reports the outcome as a JSON string. Run resolves one layer, one profile style and an optional
 * profile label set up front. It then looks up each alignment and surface by name, skips or
 * replaces an existing profile of the same name, and calls Profile.CreateFromSurface. Label set
 * resolution walks the Civil style tree through dynamic access and reflection in several fallback
 * stages, and can log the tree's property layout once per process. Alignments, surfaces, profiles
 * and style objects are opened through the passed transaction t.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;
using autocad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// All members are static; the only mutable shared state is the one-time dump flag _dumpedOnce.
    /// </summary>
    public static class AddSurfacesToProfileViewCommand
    {
        /// <summary>
        /// Create surface profiles for given alignments from given surfaces.
        /// </summary>
        public static string Run(Autodesk.AutoCAD.DatabaseServices.Transaction t, Database db, string[] alignmentNames, string[] surfaceNames, bool replaceExisting = false)
        {
            // Holds "alignment / surface" for each profile actually created; pairs skipped because
            // a same-named profile already exists land in neither list.
            var created = new List<string>();
            // Collects every not-found and per-pair error message, and any entry makes success
            // false. A missing surface is reported once per alignment, so two alignments and one
            // missing surface give two identical messages.
            var failed = new List<string>();
            // Stays null unless label set resolution fails, in which case it carries a description
            // of the style tree out in the JSON reply.
            string diagSnap = null;

            // The layer, style and label set are resolved once per call and shared by every
            // profile created, not looked up per alignment or surface.
            ObjectId layerStd   = GetStandardLayerId(t, db);
            ObjectId styleSolid = GetProfileStyleId(t, db);
            ObjectId psetId     = GetProfileLabelSetId(t, db);
            if (!psetId.IsValid)
            {
                diagSnap = GetLabelSetDiagnostic(t, db);
            }

            // A missing layer or style aborts before any profile is made, so created is always
            // empty in these two replies and they carry no psetId_diag field.
            if (!layerStd.IsValid)
                return JsonConvert.SerializeObject(new { success = false, created, errors = new[] { "Could not resolve layer for surface profiles." } });
            if (!styleSolid.IsValid)
                return JsonConvert.SerializeObject(new { success = false, created, errors = new[] { "No profile style found in document." } });

            // A null array counts as empty; names are trimmed, and blank or whitespace-only
            // entries are skipped without an error.
            foreach (var aln in alignmentNames ?? System.Array.Empty<string>())
            {
                var aName = (aln ?? "").Trim();
                if (aName.Length == 0) continue;

                // GetAlignmentByName has no try/catch of its own, so an exception while reading
                // the block table leaves Run without a JSON reply.
                ObjectId alnId = GetAlignmentByName(t, db, aName);
                if (!alnId.IsValid) { failed.Add($"Alignment '{aName}' not found."); continue; }

                // An id that opens as something other than an Alignment is skipped silently, with
                // no entry in either list.
                Alignment aln2 = t.GetObject(alnId, OpenMode.ForRead) as Alignment;
                if (aln2 == null) continue;

                foreach (var srf in surfaceNames ?? System.Array.Empty<string>())
                {
                    var sName = (srf ?? "").Trim();
                    if (sName.Length == 0) continue;

                    // The surface is searched again for each alignment, so n surface names cost n
                    // full surface scans per alignment.
                    ObjectId srfId = GetSurfaceByName(t, db, sName);
                    if (!srfId.IsValid) { failed.Add($"Surface '{sName}' not found."); continue; }

                    try
                    {
                        // The name depends only on the surface: surface "Ground" gives "EG -
                        // Ground" on every alignment, so each alignment gets at most one profile
                        // per surface.
                        var profileName = $"EG - {sName}";
                        // With replaceExisting the first same-named profile is erased first; if
                        // that erase fails silently, ProfileExists still finds it and the pair is
                        // skipped.
                        if (replaceExisting)
                            DeleteExistingProfileIfAny(t, aln2, profileName);
                        // Existing profiles are matched case-insensitively and cause a silent
                        // skip, not an error.
                        if (ProfileExists(t, aln2, profileName))
                            continue;

                        // When no label set was found the call receives ObjectId.Null explicitly
                        // rather than the invalid id returned by the lookup.
                        ObjectId psetIdForProfile = psetId.IsValid ? psetId : ObjectId.Null;
                        // Any exception here is caught below and recorded against this pair alone,
                        // so the remaining pairs are still processed.
                        Profile.CreateFromSurface(
                            profileName,   // ProfileName — unique
                            alnId,         // AlignmentId
                            srfId,         // SurfaceId
                            layerStd,      // LayerId
                            styleSolid,    // StyleId
                            psetIdForProfile  // LabelSetId — PVI/profile labels
                        );
                        // Reached only when CreateFromSurface returns without throwing.
                        created.Add($"{aName} / {sName}");
                    }
                    catch (System.Exception ex)
                    {
                        failed.Add($"{aName} / {sName}: {ex.Message}");
                    }
                }
            }

            // success depends only on failed being empty, so a call where every pair was skipped
            // as already existing still reports success with an empty created list. build is a
            // fixed tag present in every final reply.
            return JsonConvert.SerializeObject(new
            {
                success  = failed.Count == 0,
                created,
                errors   = failed.Count > 0 ? failed.ToArray() : System.Array.Empty<string>(),
                psetId_diag = diagSnap,          // null = was found OK; non-null shows what was wrong
                build        = "2_new6_pvi_fix"
            });
        }

        #region Style ID helpers

        /// <summary>
        /// Order is priority: the first name found wins, so "Complete Label Set" is chosen over
        /// "Standard" when both exist. Only the collection-based lookup uses this list; the
        /// styles-root fallback asks for "Standard" alone.
        /// </summary>
        private static readonly string[] PreferredLabelSetNames = new[]
        {
            "Complete Label Set",
            "_No Labels",
            "PAR_Profile Label Set [CAD]",
            "New Profile Label Set",
            "Standard"
        };

        /// <summary>
        /// Returns layer "0" when the table has it, else the first layer the table enumerates, else
        /// ObjectId.Null; any exception also yields ObjectId.Null, which Run treats as fatal.
        /// </summary>
        private static ObjectId GetStandardLayerId(Transaction t, Database db)
        {
            try
            {
                var layerTable = t.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null) return ObjectId.Null;
                if (layerTable.Has("0")) return layerTable["0"];
                foreach (ObjectId id in layerTable) return id;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// No name check is made; a null civil document, an empty style collection or an exception
        /// all give ObjectId.Null, which makes Run stop.
        /// </summary>
        private static ObjectId GetProfileStyleId(Transaction t, Database db)
        {
            // Takes the first profile style of the document
            try
            {
                var cd = CivilDocument.GetCivilDocument(db);
                if (cd?.Styles?.ProfileStyles != null)
                {
                    foreach (ObjectId id in cd.Styles.ProfileStyles)
                        return id;
                }
            }
            catch { }

            return ObjectId.Null;
        }

        #endregion

        #region Label set helpers

        /// <summary>
        /// Two stages: the preferred-name search, which can also fall back to any first valid id,
        /// then the "Standard"-only search. ObjectId.Null from both is not fatal; Run records a
        /// diagnostic and passes ObjectId.Null on.
        /// </summary>
        private static ObjectId GetProfileLabelSetId(Transaction t, Database db)
        {
            // Primary: preferred names in the profile label set collection
            ObjectId fromCollection = TryGetLabelSetFromCollection(t, db);
            if (fromCollection.IsValid) return fromCollection;

            // Fallback: the "Standard" label set
            return TryGetProfileLabelSetFromStylesRoot(t, db);
        }

        /// <summary>
        /// Tries several routes to the profile label set collection, since the property path is
        /// resolved only at run time; each later route runs only while labelSets is still null.
        /// </summary>
        private static ObjectId TryGetLabelSetFromCollection(Transaction t, Database db)
        {
            try
            {
                var styles = CivilDocument.GetCivilDocument(db)?.Styles;
                if (styles == null) return ObjectId.Null;

                object labelSets = null;
                try
                {
                    // Dynamic binding throws at run time when either member is absent; the empty
                    // catch lets the reflection routes below try instead.
                    dynamic root = styles;
                    dynamic labelSetRoot = root.LabelSetStylesRoot;
                    if (labelSetRoot != null)
                        labelSets = labelSetRoot.ProfileLabelSetStyles;
                }
                catch { }

                if (labelSets == null)
                {
                    var labelSetRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = labelSetRoot?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(labelSetRoot);
                }
                if (labelSets == null)
                    labelSets = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);

                // Alternative child property names under LabelSetStylesRoot; the break stops at
                // the first name that yields a value.
                foreach (var altName in new[] { "LabelSetStyles", "LabelSets" })
                {
                    if (labelSets != null) break;
                    var altRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = altRoot?.GetType().GetProperty(altName)?.GetValue(altRoot);
                }

                // Unlike the probes below, ids found here are returned without checking the opened
                // object's type.
                if (labelSets != null)
                {
                    var id = TryGetLabelSetByName(t, labelSets, PreferredLabelSetNames);
                    if (id.IsValid) return id;
                    var first = GetFirstValidObjectIdFromCollection(labelSets);
                    if (first.IsValid) return first;
                }

                // Fallback probe — covers versions where root uses a different member shape
                foreach (var prop in styles.GetType().GetProperties(
                             System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    // Indexed properties need arguments and would throw from GetValue without
                    // them.
                    if (prop.GetIndexParameters().Length > 0) continue;
                    try
                    {
                        var obj = prop.GetValue(styles);
                        if (obj == null) continue;

                        var byName = TryGetLabelSetByName(t, obj, PreferredLabelSetNames);
                        if (!byName.IsValid) byName = GetFirstValidObjectIdFromCollection(obj);
                        if (!byName.IsValid) continue;

                        var maybeStyle = t.GetObject(byName, OpenMode.ForRead);
                        if (maybeStyle != null &&
                            maybeStyle.GetType().Name.IndexOf("ProfileLabelSetStyle",
                                StringComparison.OrdinalIgnoreCase) >= 0)
                            return byName;
                    }
                    catch { }
                }

                // Nested probe — one level below each top-level property
                foreach (var prop in styles.GetType().GetProperties(
                             System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length > 0) continue;
                    try
                    {
                        var parent = prop.GetValue(styles);
                        if (parent == null) continue;

                        foreach (var childProp in parent.GetType().GetProperties(
                                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                        {
                            if (childProp.GetIndexParameters().Length > 0) continue;
                            try
                            {
                                var obj = childProp.GetValue(parent);
                                if (obj == null) continue;

                                var byName = TryGetLabelSetByName(t, obj, PreferredLabelSetNames);
                                if (!byName.IsValid) byName = GetFirstValidObjectIdFromCollection(obj);
                                if (!byName.IsValid) continue;

                                var maybeStyle = t.GetObject(byName, OpenMode.ForRead);
                                if (maybeStyle != null &&
                                    maybeStyle.GetType().Name.IndexOf("ProfileLabelSetStyle",
                                        StringComparison.OrdinalIgnoreCase) >= 0)
                                    return byName;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Reached only when every route failed; the layout is logged at most once per
                // process.
                DumpLabelSetTreeMembers(t, styles);
            }
            catch { }
            return ObjectId.Null;
        }

        // Logs the property layout of the style tree once
        private static void DumpLabelSetTreeMembers(Transaction t, object stylesRoot)
        {
            // The flag is set before logging, so a failed log is not retried; a null root does not
            // use up the one-time dump.
            if (stylesRoot == null || _dumpedOnce) return;
            _dumpedOnce = true;
            try
            {
                JalraRel.C3D.Automation.Pipes.PipeServer.Log(DescribeRuntimeObject(t, stylesRoot));
            }
            catch { }
        }

        /// <summary>
        /// Static, so it is shared by all calls and all documents for the life of the process.
        /// </summary>
        private static bool _dumpedOnce;

        /// <summary>
        /// Produces the text Run returns as psetId_diag and never throws: a null document or any
        /// exception becomes a short message instead.
        /// </summary>
        private static string GetLabelSetDiagnostic(Transaction t, Database db)
        {
            try
            {
                var cd = CivilDocument.GetCivilDocument(db);
                if (cd == null) return "CivilDocument=null";
                return DescribeRuntimeObject(t, cd.Styles) ?? "Styles=null";
            }
            catch (System.Exception ex) { return "GetLabelSetDiagnostic: " + ex.Message; }
        }

        /// <summary>
        /// Builds one string: the object's full type name and its sorted non-indexed property
        /// names, then for each non-null property value a segment "Prop(TypeName)=[A, B]. " listing
        /// that value's own sorted property names. A getter that throws adds "Prop error=message. "
        /// and the walk goes on.
        /// </summary>
        private static string DescribeRuntimeObject(Transaction t, object obj)
        {
            if (obj == null) return "Styles=null";
            try
            {
                var stylesType = obj.GetType();
                var topLevel = string.Join(", ",
                    stylesType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Where(p => p.GetIndexParameters().Length == 0)
                        .Select(p => p.Name)
                        .OrderBy(n => n));

                var detail = new System.Text.StringBuilder();
                detail.Append($"Styles type={stylesType.FullName}; Properties=[{topLevel}]. ");

                foreach (var prop in stylesType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length > 0) continue;
                    try
                    {
                        var child = prop.GetValue(obj);
                        if (child == null) continue;
                        var childType = child.GetType();
                        var childProps = string.Join(", ",
                            childType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                .Where(p => p.GetIndexParameters().Length == 0)
                                .Select(p => p.Name)
                                .OrderBy(n => n));
                        detail.Append($"{prop.Name}({childType.Name})=[{childProps}]. ");
                    }
                    catch (System.Exception ex)
                    {
                        detail.Append($"{prop.Name} error={ex.Message}. ");
                    }
                }
                return detail.ToString();
            }
            catch (System.Exception ex) { return "Diagnostic error: " + ex.Message; }
        }

        /// <summary>
        /// Second stage, asking only for "Standard" through the single-name overload. It reaches
        /// the collection by the same routes as the first stage, then scans top-level properties
        /// and then children of LabelSetStylesRoot, accepting only values whose runtime type name
        /// contains "ProfileLabelSet".
        /// </summary>
        private static ObjectId TryGetProfileLabelSetFromStylesRoot(Transaction t, Database db)
        {
            try
            {
                var styles = CivilDocument.GetCivilDocument(db)?.Styles;
                if (styles == null) return ObjectId.Null;

                // Primary: via LabelSetStylesRoot property
                object labelSets = null;
                try
                {
                    dynamic root = styles;
                    dynamic labelSetRoot = root.LabelSetStylesRoot;
                    if (labelSetRoot != null)
                        labelSets = labelSetRoot.ProfileLabelSetStyles;
                }
                catch { }

                if (labelSets == null)
                {
                    var labelSetRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    labelSets = labelSetRoot?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(labelSetRoot);
                }

                // Direct property fallback
                if (labelSets == null)
                    labelSets = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);

                if (labelSets != null)
                {
                    // There is no first-entry fallback in this stage; if "Standard" cannot be
                    // resolved here, the scans below are tried.
                    var pref = TryGetLabelSetByName(labelSets, "Standard");
                    if (pref.IsValid) return pref;
                }

                // Scan all top-level properties on Styles for a ProfileLabelSetStyles collection
                foreach (var prop in styles.GetType().GetProperties(
                             System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length > 0) continue;
                    try
                    {
                        var obj = prop.GetValue(styles);
                        if (obj == null) continue;
                        var typeName = obj.GetType().Name ?? "";
                        if (typeName.IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var found = TryGetLabelSetByName(obj, "Standard");
                        if (found.IsValid) return found;
                    }
                    catch { }
                }

                // Scan nested: LabelSetStylesRoot.* collections
                var labelSetRoot2 = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                if (labelSetRoot2 != null)
                {
                    foreach (var prop in labelSetRoot2.GetType().GetProperties(
                                 System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        if (prop.GetIndexParameters().Length > 0) continue;
                        try
                        {
                            var obj = prop.GetValue(labelSetRoot2);
                            if (obj == null) continue;
                            var typeName = obj.GetType().Name ?? "";
                            if (typeName.IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            var found = TryGetLabelSetByName(obj, "Standard");
                            if (found.IsValid) return found;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId TryGetLabelSetByName(object collection, string labelSetName)
        {
            // A null collection or empty name gives ObjectId.Null at once; so do a collection
            // without a public Add(string), a result that is not a valid ObjectId, or any
            // exception from the call.
            if (collection == null || string.IsNullOrEmpty(labelSetName)) return ObjectId.Null;
            try
            {
                // Resolves the label set through the collection's Add(string) method
                var addMethod = collection.GetType().GetMethod("Add", new[] { typeof(string) });
                if (addMethod != null)
                {
                    var result = addMethod.Invoke(collection, new object[] { labelSetName });
                    if (result is ObjectId id && id.IsValid)
                        return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Names drive the outer loop in both passes, so list order beats collection order: with
        /// children "Standard" and "_No Labels", "_No Labels" is returned because it appears
        /// earlier in PreferredLabelSetNames.
        /// </summary>
        private static ObjectId TryGetLabelSetByName(Transaction t, object collection, string[] preferredNames)
        {
            if (collection == null || preferredNames == null || preferredNames.Length == 0) return ObjectId.Null;

            var type = collection.GetType();
            // Item is the reflected name of a C# indexer; a type without a string indexer goes
            // straight to the ToObjectIds pass.
            var itemProp = type.GetProperty("Item", new[] { typeof(string) });
            if (itemProp != null)
            {
                foreach (var name in preferredNames)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    try
                    {
                        // A failing lookup for one name is swallowed so the next preferred name is
                        // still tried.
                        var val = itemProp.GetValue(collection, new object[] { name });
                        if (val is ObjectId id && id.IsValid) return id;
                    }
                    catch { }
                }
            }

            // Fallback: enumerate child ObjectIds and compare by Name
            ObjectIdCollection objectIds = null;
            var toObjectIdsMethod = type.GetMethod("ToObjectIds", Type.EmptyTypes);
            if (toObjectIdsMethod != null)
            {
                try { objectIds = toObjectIdsMethod.Invoke(collection, null) as ObjectIdCollection; }
                catch { }
            }
            if (objectIds != null && objectIds.Count > 0)
            {
                foreach (var name in preferredNames)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    for (var i = 0; i < objectIds.Count; i++)
                    {
                        var childId = objectIds[i];
                        if (!childId.IsValid) continue;
                        try
                        {
                            var child = t.GetObject(childId, OpenMode.ForRead);
                            if (child == null) continue;
                            // Name is read by reflection so any object with a string Name property
                            // can match; objects without one give null and never match.
                            var cName = child.GetType().GetProperty("Name", typeof(string))?.GetValue(child) as string;
                            if (string.Equals(cName, name, StringComparison.OrdinalIgnoreCase))
                                return childId;
                        }
                        catch { }
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Tries ToObjectIds first, then plain enumeration of ObjectIds or DBObjects. It has no
        /// try/catch, so exceptions reach the caller, and every caller wraps the call in its own
        /// catch.
        /// </summary>
        private static ObjectId GetFirstValidObjectIdFromCollection(object collection)
        {
            if (collection == null) return ObjectId.Null;

            var toObjectIdsMethod = collection.GetType().GetMethod("ToObjectIds", Type.EmptyTypes);
            if (toObjectIdsMethod != null)
            {
                var objectIds = toObjectIdsMethod.Invoke(collection, null) as ObjectIdCollection;
                if (objectIds != null && objectIds.Count > 0)
                {
                    for (var i = 0; i < objectIds.Count; i++)
                    {
                        var id = objectIds[i];
                        if (id.IsValid) return id;
                    }
                }
            }

            // Reached when ToObjectIds is absent or yields no valid id. A string property value is
            // IEnumerable but yields chars, so it ends with ObjectId.Null.
            if (collection is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item is ObjectId rawId && rawId.IsValid) return rawId;

                    if (item is DBObject db && db.ObjectId.IsValid) return db.ObjectId;
                }
            }

            return ObjectId.Null;
        }

        #endregion

        #region Name-lookup helpers

        /// <summary>
        /// Returns the first surface whose name matches case-insensitively; a null civil document
        /// throws inside the try and, like any other exception, yields ObjectId.Null, which Run
        /// reports as not found.
        /// </summary>
        private static ObjectId GetSurfaceByName(Transaction t, Database db, string name)
        {
            try
            {
                var ids = CivilDocument.GetCivilDocument(db).GetSurfaceIds();
                if (ids == null) return ObjectId.Null;
                foreach (ObjectId id in ids)
                {
                    var s = t.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (s != null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Scans only model space, skipping entities whose runtime class name is not
        /// "AeccDbAlignment" before opening them; the first case-insensitive name match wins.
        /// </summary>
        private static ObjectId GetAlignmentByName(Transaction t, Database db, string name)
        {
            using (var bt = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable)
            using (var ms = t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord)
            {
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    var a = t.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// An exception while reading the profiles yields false, which lets Run go on to attempt
        /// creation.
        /// </summary>
        private static bool ProfileExists(Transaction t, Alignment aln, string profileName)
        {
            try
            {
                foreach (ObjectId pid in aln.GetProfileIds())
                {
                    var p = t.GetObject(pid, OpenMode.ForRead) as Profile;
                    if (p != null && string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Erases only the first profile whose name matches case-insensitively, upgrading it to
        /// write first, then stops. Any exception is swallowed, leaving ProfileExists to decide
        /// whether the pair is skipped.
        /// </summary>
        private static void DeleteExistingProfileIfAny(Transaction t, Alignment aln, string profileName)
        {
            try
            {
                foreach (ObjectId pid in aln.GetProfileIds())
                {
                    var p = t.GetObject(pid, OpenMode.ForRead) as Profile;
                    if (p == null) continue;
                    if (!string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase)) continue;
                    p.UpgradeOpen();
                    p.Erase();
                    return;
                }
            }
            catch { }
        }

        #endregion
    }
}
