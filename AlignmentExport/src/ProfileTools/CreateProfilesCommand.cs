/*
 * Builds an existing-ground surface profile and a profile view for each requested alignment name,
 * finds where those alignments cross, and returns the outcome as a JSON string. Run works in four
 * passes: it resolves names to alignment ids, creates "EG - " profiles against the first surface
 * found, stacks new profile views downward below any existing ones, and intersects each unordered
 * pair of alignments. The style, layer and label-set lookups fall back through dynamic access and
 * reflection, and they return ObjectId.Null rather than throwing. Failures are collected per item
 * so one bad alignment does not stop the rest. Every object is opened through the caller's
 * transaction, and nothing here commits or aborts it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Creates surface profiles and profile views from the existing surface for each named alignment,
    /// and reports where the alignments intersect each other.
    /// </summary>
    public static class CreateProfilesCommand
    {
        /// <summary>
        /// Returns BuildResult's JSON. Success means only that the created list is non-empty, so
        /// the errors array can still hold entries when success is true.
        /// </summary>
        public static string Run(Transaction transaction, Database database, string[] alignmentNames, string options = null)
        {
            // Holds alignment names whose view was made, plus "name (profile view already exists)"
            // entries for views that were skipped; both kinds count toward success.
            List<string> created = new List<string>();
            List<string> errors = new List<string>();
            // Collects the anonymous intersection records that IntersectAlignments appends; they
            // are serialized under "intersections".
            List<object> anies = new List<object>();
            // Stays null when no surface is found or it cannot be opened, and is then written as a
            // null "surface" value.
            string surfaceName = null;
            try
            {
                // A missing surface does not end the run: pass 2 is skipped with an error, but
                // profile views and intersections are still produced.
                ObjectId surfaceId = FindSurfaceId(transaction, database);
                if (surfaceId.IsValid)
                {
                    CivilSurface surf = transaction.GetObject(surfaceId, OpenMode.ForRead) as CivilSurface;
                    if (surf != null)
                        surfaceName = surf.Name;
                }

                // Pass 1: resolve requested alignments
                Dictionary<string, ObjectId> aligns = new Dictionary<string, ObjectId>();
                Dictionary<string, Alignment> objs = new Dictionary<string, Alignment>();
                // A null name array is treated as empty, which leads to the early failure return
                // below.
                foreach (string rawName in alignmentNames ?? Array.Empty<string>())
                {
                    // Names are trimmed, and null or blank entries are skipped without adding an
                    // error.
                    string name = (rawName ?? "").Trim();
                    if (name.Length == 0)
                        continue;
                    // The lookup ignores case, but the dictionaries are keyed by the trimmed text
                    // as given, so "Main" and "main" become two keys for the same alignment, while
                    // an exact repeat collapses into one key.
                    ObjectId alignmentId = FindAlignmentId(transaction, database, name);
                    if (!alignmentId.IsValid)
                    {
                        errors.Add("Alignment '" + name + "' not found.");
                        continue;
                    }
                    // Indexer assignment makes a repeated name overwrite its entry instead of
                    // throwing.
                    aligns[name] = alignmentId;
                    objs[name] = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                }

                // When no name resolves, the result is success false, carrying only the not-found
                // errors.
                if (aligns.Count == 0)
                    return BuildResult(false, created, anies, errors, surfaceName);

                // Each id is resolved once and shared by every alignment; any of them may come
                // back as ObjectId.Null.
                ObjectId labelLayerId = GetLayerZeroId(transaction, database);
                ObjectId profileStyleId = GetProfileStyleId(transaction, database);
                // This call may add a "Standard" profile label set to the drawing when it cannot
                // find an existing one.
                ObjectId labelSetId = GetLabelSetId(transaction, database);
                ObjectId profileViewStyleId = GetProfileViewStyleId(transaction, database);
                ObjectId bandSetStyleId = GetBandSetStyleId(transaction, database);

                // Pass 2: create surface profiles
                if (surfaceId.IsValid)
                {
                    foreach (KeyValuePair<string, ObjectId> kv in aligns)
                    {
                        try
                        {
                            // For example, "Main" gives "EG - Main". A profile with that name
                            // already on the alignment, matched without regard to case, is left
                            // alone, so a rerun does not duplicate it.
                            string profName = "EG - " + kv.Key;
                            if (ProfileExists(transaction, objs[kv.Key], profName))
                                continue;
                            // This check sits inside the loop, so each alignment receives its own
                            // error message when a required id is missing.
                            if (!labelLayerId.IsValid || !profileStyleId.IsValid || !labelSetId.IsValid)
                            {
                                errors.Add("Could not resolve layer, profile style, or profile label set for surface profile '" + kv.Key + "'.");
                                continue;
                            }
                            // The returned profile id is not kept, and creating a profile adds
                            // nothing to created; only views are reported there.
                            Profile.CreateFromSurface(profName, kv.Value, surfaceId, labelLayerId, profileStyleId, labelSetId);
                        }
                        catch (Exception ex)
                        {
                            // Catching per alignment lets the remaining profiles still be
                            // attempted.
                            errors.Add("Surface profile '" + kv.Key + "': " + ex.Message);
                        }
                    }
                }
                else
                    errors.Add("No surface found in drawing; profiles will not show ground data.");

                // This is reported once. The loop below still runs, and when these styles are
                // missing each alignment also gets a "No profile view created" error.
                if (!profileViewStyleId.IsValid || !bandSetStyleId.IsValid)
                    errors.Add("Could not get ProfileViewStyle or ProfileViewBandSet from document.");

                // Pass 3: create profile views — each view placed at successively lower Y offset
                double lastViewBottomY = 0;
                // lastViewBottomY is a cursor marking the Y where the next view's top should sit.
                // viewAbove records whether anything already sits above that cursor; while it is
                // false, the first view stays at Y 0 and is never shifted.
                bool viewAbove = false;
                try
                {
                    // For example, if the lowest existing view reaches Y -1200, the cursor starts
                    // at -1700. A failure here is swallowed and leaves the cursor at 0.
                    double? lowestY = FindLowestProfileViewY(transaction, database);
                    if (lowestY.HasValue)
                    {
                        lastViewBottomY = lowestY.Value - 500;
                        viewAbove = true;
                    }
                }
                catch { }

                foreach (KeyValuePair<string, ObjectId> kv in aligns)
                {
                    try
                    {
                        // For example, "Profile View - Main". When a view with that name already
                        // exists (matched without regard to case), creation is skipped and the
                        // cursor does not move.
                        string pvName = "Profile View - " + kv.Key;
                        if (ProfileViewExists(transaction, database, pvName))
                        {
                            created.Add(kv.Key + " (profile view already exists)");
                            continue;
                        }

                        // X is always 0, so every new view is placed in a single column, and only
                        // Y changes.
                        Point3d viewOrigin = new Point3d(0, lastViewBottomY, 0);
                        ObjectId pvId = ObjectId.Null;
                        // When either style is missing, pvId stays ObjectId.Null and no view is
                        // created.
                        if (profileViewStyleId.IsValid && bandSetStyleId.IsValid)
                        {
                            pvId = ProfileView.Create(kv.Value, viewOrigin, pvName, bandSetStyleId, profileViewStyleId);
                        }

                        if (!pvId.IsValid)
                        {
                            errors.Add("No profile view created for '" + kv.Key + "'.");
                        }
                        else
                        {
                            created.Add(kv.Key);
                        }

                        // Reload to get actual bounding box and decrement Y
                        Entity pve;
                        try
                        {
                            // This step also runs when no view was created. If opening fails, the
                            // catch still lowers the cursor by 500 so the next view starts lower.
                            pve = transaction.GetObject(pvId, OpenMode.ForRead) as Entity;
                            if (pve != null)
                            {
                                // The view grows upward from its origin, so shift it down until
                                // its top sits at the cursor below the previous view.
                                double overlap = pve.GeometricExtents.MaxPoint.Y - lastViewBottomY;
                                // Worked case: the cursor is at -1700 and the new view's top is at
                                // -1500, so overlap is 200 and the view moves down 200 until its
                                // top meets -1700. When overlap is zero or negative, the view is
                                // already below the cursor and stays where it is.
                                if (viewAbove && overlap > 0)
                                {
                                    // The view was opened ForRead, so it must be upgraded before
                                    // TransformBy can modify it.
                                    pve.UpgradeOpen();
                                    pve.TransformBy(Matrix3d.Displacement(new Vector3d(0, -overlap, 0)));
                                }
                                // The extents are read again after the move so the bottom reflects
                                // the shift. For example, a bottom of -2300 sets the next cursor
                                // to -2800, leaving a 500-unit gap.
                                double actualBottom = pve.GeometricExtents.MinPoint.Y;
                                lastViewBottomY = actualBottom - 500;
                                viewAbove = true;
                            }
                            else
                                lastViewBottomY -= 500;
                        }
                        catch { lastViewBottomY -= 500; }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one view is recorded, and the loop moves on to the next
                        // alignment.
                        errors.Add("Profile view '" + kv.Key + "': " + ex.Message);
                    }
                }

                // Pass 4: intersect each pair of alignments
                List<string> alignKeys = new List<string>(aligns.Keys);
                // Only pairs with i < j are visited, so each pair is intersected once and no
                // alignment is paired with itself by index; for example, 4 keys give 6 calls.
                for (int i = 0; i < alignKeys.Count; i++)
                {
                    for (int j = i + 1; j < alignKeys.Count; j++)
                    {
                        try
                        {
                            // Any crossing points are appended to anies as they are found. A
                            // failing pair records an error and leaves earlier records in place.
                            IntersectAlignments(transaction, objs[alignKeys[i]], objs[alignKeys[j]], alignKeys[i], alignKeys[j], surfaceId, anies);
                        }
                        catch (Exception ex)
                        {
                            errors.Add("Intersect " + alignKeys[i] + "/" + alignKeys[j] + ": " + ex.Message);
                        }
                    }
                }

                // Surface-profile creation and intersections do not affect success; only the
                // created list does.
                return BuildResult(created.Count > 0, created, anies, errors, surfaceName);
            }
            catch (Exception ex)
            {
                // An unexpected exception replaces every error gathered so far with just its own
                // message, while created and intersection data collected up to that point are
                // still returned.
                return BuildResult(false, created, anies, new List<string> { ex.Message }, surfaceName);
            }
        }

        /// <summary>Label set names tried, in order, when resolving the profile label set.</summary>
        private static readonly string[] LabelSetNames = new string[]
        {
            "Complete Label Set",
            "_No Labels",
            "PAR_Profile Label Set [CAD]",
            "New Profile Label Set",
            "Standard"
        };

        /// <summary>
        /// Resolves the Y coordinate of the lowest existing profile view in the model space.
        /// Used to cascade new profile views downward so they never overlap.
        /// Returns null if no views exist.
        /// </summary>
        private static double? FindLowestProfileViewY(Transaction transaction, Database database)
        {
            // Counts model-space entities whose class name contains "AeccDbProfileView" or
            // "AeccDbGraphProfile". Any failure, including on the block tables, returns null.
            try
            {
                // double.MaxValue acts as a starting sentinel, and anyView records whether at
                // least one view's extents were actually read.
                double lowestY = double.MaxValue;
                bool anyView = false;
                using (BlockTable bt = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in ms)
                    {
                        string className = null;
                        // An entity whose class cannot be read is skipped instead of ending the
                        // scan.
                        try { className = id.ObjectClass?.Name; }
                        catch { }
                        if (className == null)
                            continue;
                        if (!className.Contains("AeccDbProfileView") && !className.Contains("AeccDbGraphProfile"))
                            continue;
                        Entity ent = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null)
                            continue;
                        try
                        {
                            var ext = ent.GeometricExtents;
                            // Keeps the smallest bottom Y across all views. For example, bottoms
                            // at -300 and -1200 give -1200.
                            lowestY = Math.Min(lowestY, ext.MinPoint.Y);
                            anyView = true;
                        }
                        catch { }
                    }
                }
                // Null tells Run that nothing exists to stack below, so the first view stays at Y
                // 0.
                if (!anyView)
                    return null;
                return lowestY;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Finds intersection points between two alignments using AutoCAD Intersect.
        /// Converts each point to stations on both alignments and, for a TIN surface,
        /// samples the surface for elevation.
        /// </summary>
        private static void IntersectAlignments(
            Transaction transaction,
            Alignment alignA,
            Alignment alignB,
            string labelA,
            string labelB,
            ObjectId surfaceId,
            List<object> results)
        {
            Point3dCollection intersectPts = new Point3dCollection();
            // OnBothOperands keeps only points lying on both alignments as drawn, not on their
            // extensions. Zero, one or several points may result, and each becomes its own record.
            alignA.IntersectWith(alignB, Intersect.OnBothOperands, intersectPts, IntPtr.Zero, IntPtr.Zero);

            CivilSurface surf = null;
            if (surfaceId.IsValid)
            {
                // If the surface cannot be opened, surf stays null and every record's elevation is
                // null.
                try { surf = transaction.GetObject(surfaceId, OpenMode.ForRead) as CivilSurface; }
                catch { }
            }

            foreach (Point3d pt in intersectPts)
            {
                double stationA = 0, offsetA = 0, stationB = 0, offsetB = 0;
                // Each point is turned into a station along both alignments; only the stations
                // appear in the record.
                alignA.StationOffset(pt.X, pt.Y, ref stationA, ref offsetA);
                alignB.StationOffset(pt.X, pt.Y, ref stationB, ref offsetB);

                double? elevation = null;
                if (surf != null)
                {
                    try
                    {
                        // Only a TinSurface is sampled. Other surface types, or a failed lookup,
                        // leave the elevation null.
                        TinSurface tinSurf = surf as TinSurface;
                        if (tinSurf != null)
                            elevation = Math.Round(tinSurf.FindElevationAtXY(pt.X, pt.Y), 3);
                    }
                    catch { }
                }

                // The values are rounded to 3 decimals; for example, 1234.56789 becomes 1234.568.
                // The property names become JSON keys when BuildResult serializes the list.
                results.Add(new
                {
                    alignmentA = labelA,
                    alignmentB = labelB,
                    x = Math.Round(pt.X, 3),
                    y = Math.Round(pt.Y, 3),
                    stationA = Math.Round(stationA, 3),
                    stationB = Math.Round(stationB, 3),
                    elevation
                });
            }
        }

        /// <summary>
        /// Compares each profile's name on the alignment without regard to case. Any exception
        /// yields false, which means Run will attempt to create the profile.
        /// </summary>
        private static bool ProfileExists(Transaction transaction, Alignment alignment, string name)
        {
            try
            {
                foreach (ObjectId pid in alignment.GetProfileIds())
                {
                    Profile p = transaction.GetObject(pid, OpenMode.ForRead) as Profile;
                    if (p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses the same class-name filter as FindLowestProfileViewY, and any exception ends the
        /// search with false.
        /// </summary>
        private static bool ProfileViewExists(Transaction transaction, Database database, string name)
        {
            try
            {
                using (BlockTable bt = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in ms)
                    {
                        // Unlike the scan in FindLowestProfileViewY, an ObjectClass failure here
                        // is not caught per entity; it reaches the outer catch and stops the whole
                        // search.
                        if (!id.ObjectClass.Name.Contains("AeccDbProfileView") &&
                            !id.ObjectClass.Name.Contains("AeccDbGraphProfile"))
                            continue;

                        ProfileView pv = transaction.GetObject(id, OpenMode.ForRead) as ProfileView;
                        if (pv != null && string.Equals(pv.Name, name, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static ObjectId GetLayerZeroId(Transaction transaction, Database database)
        {
            try
            {
                LayerTable lt = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                // Prefers layer "0"; otherwise it returns the first layer the table enumerates. An
                // empty table or an error returns ObjectId.Null.
                if (lt.Has("0"))
                    return lt["0"];
                foreach (ObjectId id in lt)
                {
                    return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId GetProfileStyleId(Transaction transaction, Database database)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(database);
                if (doc.Styles?.ProfileStyles != null)
                {
                    // Returns the first profile style in the collection, without preferring any
                    // name.
                    foreach (ObjectId id in doc.Styles.ProfileStyles)
                    {
                        return id;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Looks for an existing label set first, so "Standard" is added only when that search
        /// returns ObjectId.Null.
        /// </summary>
        private static ObjectId GetLabelSetId(Transaction transaction, Database database)
        {
            // Prefer an existing profile label set; otherwise add a "Standard" one.
            ObjectId labelSetId = FindProfileLabelSet(transaction, database);
            if (labelSetId.IsValid)
            {
                return labelSetId;
            }

            return AddStandardProfileLabelSet(transaction, database);
        }

        /// <summary>
        /// Adds a "Standard" ProfileLabelSetStyle to the document and returns its ObjectId.
        /// Tries the LabelSetStylesRoot collection first, then any styles-root or
        /// label-set-root property whose type is a profile label set collection.
        /// </summary>
        private static ObjectId AddStandardProfileLabelSet(Transaction transaction, Database database)
        {
            // The order is: dynamic access to LabelSetStylesRoot.ProfileLabelSetStyles, then the
            // same path by reflection, then ProfileLabelSetStyles on StylesRoot itself, then
            // type-name scans of StylesRoot and LabelSetStylesRoot. The first valid id added wins.
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(database);
                if (doc == null)
                    return ObjectId.Null;

                StylesRoot styles = doc.Styles;
                if (styles == null)
                    return ObjectId.Null;

                object poses = null;
                try
                {
                    // Dynamic binding resolves these members at run time; if a member is absent,
                    // the binder exception is swallowed and poses stays null.
                    dynamic lblRoot = styles;
                    dynamic labelStyles = lblRoot.LabelSetStylesRoot;
                    if (labelStyles != null)
                    {
                        dynamic cvtCol = labelStyles.ProfileLabelSetStyles;
                        if (cvtCol != null)
                            poses = cvtCol;
                    }
                }
                catch { }

                // Fallback: the same lookup through reflection
                if (poses == null)
                {
                    // Reflection repeats the lookup. Null-conditional calls make a missing
                    // property yield null rather than throw.
                    object lblRoot = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                    poses = lblRoot?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(lblRoot);
                }

                // Fallback: check if Styles itself exposes ProfileLabelSetStyles directly
                if (poses == null)
                {
                    poses = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);
                }

                // Try to add a profile label set style via the collection
                if (poses != null)
                {
                    // A result is used only if Add returned a valid ObjectId; otherwise the scans
                    // below are tried.
                    ObjectId poid = AddByName(poses, "Standard");
                    if (poid.IsValid)
                        return poid;
                }

                // Fallback: scan StylesRoot properties for anything containing "ProfileLabelSet"
                foreach (var prop in styles.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    // Indexed properties are skipped because GetValue without index arguments
                    // would throw for them.
                    if (prop.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object val = prop.GetValue(styles);
                        if (val == null) continue;
                        string tn = val.GetType().Name ?? "";
                        // Only values whose runtime type name contains "ProfileLabelSet", in any
                        // case, are treated as collections to add to.
                        if (tn.IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        ObjectId poid = AddByName(val, "Standard");
                        if (poid.IsValid)
                            return poid;
                    }
                    catch { }
                }

                // Fallback: scan LabelSetStylesRoot properties for any ProfileLabelSet
                object lboj = styles.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(styles);
                // This scan is the last attempt; if it yields nothing, ObjectId.Null is returned.
                if (lboj != null)
                {
                    foreach (var prop in lboj.GetType().GetProperties(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        if (prop.GetIndexParameters().Length != 0)
                            continue;
                        try
                        {
                            object val = prop.GetValue(lboj);
                            if (val == null) continue;
                            string tn = val.GetType().Name ?? "";
                            if (tn.IndexOf("ProfileLabelSet", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;

                            ObjectId poid = AddByName(val, "Standard");
                            if (poid.IsValid)
                                return poid;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Attempts to get an ObjectId by calling an "Add" method on a collection object.
        /// </summary>
        private static ObjectId AddByName(object collection, string name)
        {
            if (collection == null || string.IsNullOrEmpty(name))
                return ObjectId.Null;
            try
            {
                // Finds a public Add method that takes exactly one string parameter. A collection
                // without one yields ObjectId.Null.
                var m = collection.GetType().GetMethod("Add", new Type[] { typeof(string) });
                if (m == null) return ObjectId.Null;
                object r = m.Invoke(collection, new object[] { name });
                // Any other return type, an invalid id, or an exception thrown by Add all yield
                // ObjectId.Null.
                if (r is ObjectId) { var o = (ObjectId)r; if (o.IsValid) return o; }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Finds a collection along the same paths as AddStandardProfileLabelSet, plus the
        /// "LabelSetStyles" and "LabelSets" properties. It then picks by LabelSetNames, or else the
        /// first id, and finally scans StylesRoot properties one and two levels deep.
        /// </summary>
        private static ObjectId FindProfileLabelSet(Transaction transaction, Database database)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(database);
                if (doc == null)
                    return ObjectId.Null;

                StylesRoot sr = doc.Styles;
                if (sr == null)
                    return ObjectId.Null;

                object pc = null;
                try
                {
                    dynamic lsr = sr;
                    dynamic lblStyles = lsr.LabelSetStylesRoot;
                    if (lblStyles != null)
                    {
                        dynamic pcol = lblStyles.ProfileLabelSetStyles;
                        if (pcol != null)
                        {
                            pc = pcol;
                        }
                    }
                }
                catch { }

                if (pc == null)
                {
                    object lblStyles = sr.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(sr);
                    pc = lblStyles?.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(lblStyles);
                }

                if (pc == null)
                {
                    pc = sr.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(sr);
                }

                if (pc == null)
                {
                    // Tries "LabelSetStyles" and then "LabelSets" under LabelSetStylesRoot,
                    // stopping at the first non-null value.
                    foreach (string nm in new string[] { "LabelSetStyles", "LabelSets" })
                    {
                        if (pc != null) break;
                        object lblStyles = sr.GetType().GetProperty("LabelSetStylesRoot")?.GetValue(sr);
                        pc = lblStyles?.GetType().GetProperty(nm)?.GetValue(lblStyles);
                    }
                }

                if (pc != null)
                {
                    // An id found in this branch is returned without checking its object type. If
                    // no listed name matches, the first id in the collection is used instead.
                    ObjectId poid = FindByNames(transaction, pc, LabelSetNames);
                    if (!poid.IsValid)
                        poid = FirstObjectId(pc);

                    if (poid.IsValid)
                        return poid;
                }

                // Scans every StylesRoot property as a possible collection. An id is accepted only
                // if the object it opens has a type name containing "ProfileLabelSetStyle", which
                // rejects ids taken from unrelated style collections.
                foreach (var prop in sr.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object val = prop.GetValue(sr);
                        if (val == null) continue;
                        ObjectId poid = FindByNames(transaction, val, LabelSetNames);
                        if (!poid.IsValid)
                            poid = FirstObjectId(val);
                        if (!poid.IsValid) continue;

                        DBObject obj = transaction.GetObject(poid, OpenMode.ForRead);
                        if (obj == null) continue;
                        string typeName = obj.GetType().Name;
                        if (typeName.IndexOf("ProfileLabelSetStyle", StringComparison.OrdinalIgnoreCase) >= 0)
                            return poid;
                    }
                    catch { }
                }

                // The same test is applied one level deeper, to each property of each StylesRoot
                // property value.
                foreach (var prop in sr.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.GetIndexParameters().Length != 0)
                        continue;
                    try
                    {
                        object val = prop.GetValue(sr);
                        if (val == null) continue;

                        foreach (var subProp in val.GetType().GetProperties(
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                        {
                            if (subProp.GetIndexParameters().Length != 0)
                                continue;
                            try
                            {
                                object subVal = subProp.GetValue(val);
                                if (subVal == null) continue;
                                ObjectId poid = FindByNames(transaction, subVal, LabelSetNames);
                                if (!poid.IsValid)
                                    poid = FirstObjectId(subVal);
                                if (!poid.IsValid) continue;

                                DBObject obj = transaction.GetObject(poid, OpenMode.ForRead);
                                if (obj == null) continue;
                                string typeName = obj.GetType().Name;
                                if (typeName.IndexOf("ProfileLabelSetStyle", StringComparison.OrdinalIgnoreCase) >= 0)
                                    return poid;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return ObjectId.Null;
        }

        private static ObjectId FindByNames(Transaction transaction, object collection, string[] names)
        {
            if (collection == null || names == null || names.Length == 0)
                return ObjectId.Null;

            Type t = collection.GetType();
            // Strategy A: index accessor by name
            var pa = t.GetProperty("Item", new Type[] { typeof(string) });
            if (pa != null)
            {
                foreach (string name in names)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    try
                    {
                        object r = pa.GetValue(collection, new object[] { name });
                        if (r is ObjectId)
                        {
                            var o = (ObjectId)r;
                            if (o.IsValid) return o;
                        }
                    }
                    catch { }
                }
            }

            // Strategy B: ToObjectIds + DBObject name match
            ObjectIdCollection ids = null;
            // Strategy B loops over names first and ids second, so array order sets priority. For
            // example, a collection holding "Standard" and "_No Labels" returns "_No Labels",
            // because it comes earlier in LabelSetNames.
            var ma = t.GetMethod("ToObjectIds", Type.EmptyTypes);
            if (ma != null)
            {
                try { ids = ma.Invoke(collection, null) as ObjectIdCollection; }
                catch { }
            }
            if (ids != null && ids.Count > 0)
            {
                foreach (string name in names)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        ObjectId id = ids[i];
                        if (!id.IsValid) continue;
                        try
                        {
                            DBObject obj = transaction.GetObject(id, OpenMode.ForRead);
                            if (obj == null) continue;
                            // Reads a string Name property by reflection, so this works for any
                            // object type that has one; the comparison ignores case.
                            string nm = obj.GetType().GetProperty("Name", typeof(string))?.GetValue(obj) as string;
                            if (string.Equals(nm, name, StringComparison.OrdinalIgnoreCase))
                                return id;
                        }
                        catch { }
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Gets any valid ObjectId from a collection object (fallback when name-based lookup fails).
        /// </summary>
        private static ObjectId FirstObjectId(object collection)
        {
            if (collection == null) return ObjectId.Null;
            // Prefers ToObjectIds and returns the first valid id. This Invoke is not wrapped in a
            // try, so a throwing ToObjectIds propagates to the caller.
            var m = collection.GetType().GetMethod("ToObjectIds", Type.EmptyTypes);
            if (m != null)
            {
                ObjectIdCollection ids = m.Invoke(collection, null) as ObjectIdCollection;
                if (ids != null && ids.Count > 0)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        ObjectId id = ids[i];
                        if (id.IsValid) return id;
                    }
                }
            }
            // Otherwise it enumerates the collection directly and accepts either ObjectId items or
            // DBObject items with a valid id.
            var iter = collection as System.Collections.IEnumerable;
            if (iter != null)
            {
                foreach (object o in iter)
                {
                    if (o is ObjectId) { var id = (ObjectId)o; if (id.IsValid) return id; }
                    DBObject db = o as DBObject;
                    if (db != null && db.ObjectId.IsValid) return db.ObjectId;
                }
            }
            return ObjectId.Null;
        }

        private static ObjectId GetProfileViewStyleId(Transaction transaction, Database database)
        {
            try
            {
                var st = CivilDocument.GetCivilDocument(database).Styles;
                if (st?.ProfileViewStyles != null)
                {
                    // Returns the first profile view style found, without preferring any name.
                    foreach (ObjectId vid in st.ProfileViewStyles)
                    {
                        return vid;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId GetBandSetStyleId(Transaction transaction, Database database)
        {
            try
            {
                var st = CivilDocument.GetCivilDocument(database).Styles;
                if (st?.ProfileViewBandSetStyles != null)
                {
                    // Returns the first band set style found, without preferring any name.
                    foreach (ObjectId bid in st.ProfileViewBandSetStyles)
                    {
                        return bid;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId FindSurfaceId(Transaction transaction, Database database)
        {
            try
            {
                // Uses the first id from the document's surface list when it is not empty.
                var surfIds = CivilDocument.GetCivilDocument(database).GetSurfaceIds();
                if (surfIds != null && surfIds.Count > 0)
                    return surfIds[0];
            }
            catch { }

            try
            {
                using (BlockTable bt = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    // As a fallback, returns the first model-space entity whose class name
                    // contains "AeccDbSurface".
                    foreach (ObjectId id in ms)
                    {
                        if (id.ObjectClass.Name.Contains("AeccDbSurface"))
                            return id;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId FindAlignmentId(Transaction transaction, Database database, string name)
        {
            using (BlockTable bt = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    // Requires the exact class name, unlike the substring tests used elsewhere.
                    // The name match ignores case and the first match wins. Errors are not caught
                    // here, so they reach Run's outer catch.
                    if (id.ObjectClass.Name != "AeccDbAlignment")
                        continue;
                    Alignment al = transaction.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (al != null && string.Equals(al.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }

        private static string BuildResult(bool success, List<string> created, List<object> intersections, List<string> errors, string surfaceName)
        {
            // The output looks like
            // {"success":false,"surface":null,"created":[],"intersections":[],"errors":["..."]}.
            // Null lists become empty arrays, so every key is always present.
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                new { success, surface = surfaceName, created = created ?? new List<string>(), intersections = intersections ?? new List<object>(), errors = errors != null && errors.Count > 0 ? errors.ToArray() : Array.Empty<string>() });
        }
    }
}
