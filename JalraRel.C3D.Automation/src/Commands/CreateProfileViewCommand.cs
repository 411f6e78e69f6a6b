/*
 * Creates a Civil 3D profile view for a named alignment at a requested origin. When a surface name
 * is given, it also adds an existing-ground profile sampled from that surface. Run resolves its
 * inputs from the PipeRequest, finds the alignment, takes the first profile view style and band
 * set style in the drawing, and calls ProfileView.Create before the optional EG step. Every
 * outcome is returned as a JSON string instead of being thrown. Name lookups fall back from the
 * CivilDocument collections to a ModelSpace scan by class name, and all reads go through the
 * caller's transaction, which is never committed here.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using System;

namespace JalraRel.C3D.Automation.Commands
{
    public static class CreateProfileViewCommand
    {
        /// <summary>
        /// Returns JSON that is either the Fail shape or a success object carrying the new view's
        /// handle, name, alignment, origin and an EG status message.
        /// </summary>
        public static string Run(
            Transaction tr,
            Database db,
            PipeRequest req)
        {
            // A single AlignmentName wins over the array. For example, AlignmentName "  Main "
            // gives "Main". With no AlignmentName and AlignmentNames ["A1","A2"], the result is
            // "A1". With neither, the result is "".
            string alignmentName = !string.IsNullOrWhiteSpace(req.AlignmentName)
                ? req.AlignmentName.Trim()
                : (req.AlignmentNames?.Length > 0 ? req.AlignmentNames[0]?.Trim() : null) ?? "";

            // A missing origin coordinate defaults to 0, so the view is placed at the drawing
            // origin.
            double originX = req.OriginX ?? 0;
            double originY = req.OriginY ?? 0;
            // The default name is derived from the resolved alignment, e.g. "PV - Main". A blank
            // alignment gives "PV - ", but that case is rejected just below.
            string profileViewName = !string.IsNullOrWhiteSpace(req.ProfileViewName)
                ? req.ProfileViewName.Trim()
                : "PV - " + alignmentName;
            string surfaceName = req.SurfaceName;

            // This also rejects a first AlignmentNames entry that is whitespace, because trimming
            // it yields "".
            if (string.IsNullOrEmpty(alignmentName))
                return Fail("alignmentName is required.");

            // Find alignment ObjectId
            ObjectId alignId = FindAlignmentByName(tr, db, alignmentName);
            if (!alignId.IsValid)
                return Fail($"Alignment '{alignmentName}' not found.");

            // Get style and band set branch IDs
            ObjectId profileViewStyleId = GetFirstProfileViewStyleId(tr, db);
            // The first style found in each collection is used, with no name matching, so the
            // visual result depends on the order of the drawing's style collection.
            ObjectId bandSetStyleId = GetFirstProfileViewBandSetId(tr, db);

            if (!profileViewStyleId.IsValid)
                return Fail("No ProfileViewStyle found in document. Create one in Civil 3D Settings.");
            if (!bandSetStyleId.IsValid)
                return Fail("No ProfileViewBandSetStyle found in document.");

            ObjectId pvId;
            try
            {
                // The insertion point is built with Z fixed at 0. Any exception from the Civil API
                // is turned into a Fail result, so nothing after this point runs for a failed
                // creation.
                pvId = ProfileView.Create(
                    alignId,
                    new Point3d(originX, originY, 0),
                    profileViewName,
                    bandSetStyleId,
                    profileViewStyleId);
            }
            catch (Exception ex)
            {
                return Fail($"ProfileView.Create failed: {ex.Message}");
            }

            if (!pvId.IsValid)
                return Fail("ProfileView.Create returned an invalid ObjectId.");

            string pvHandle = "";
            // The handle is optional in the reply. If reading it throws, the JSON carries an empty
            // handle but success is still reported.
            try { pvHandle = tr.GetObject(pvId, OpenMode.ForRead).Handle.ToString(); } catch { }

            // If surface name provided, attempt to create an existing-ground profile
            string egResult = "";
            // Everything in this block only sets egResult. A missing surface, a duplicate profile
            // or an exception never changes the success flag of the reply.
            if (!string.IsNullOrWhiteSpace(surfaceName))
            {
                try
                {
                    ObjectId surfId = FindSurfaceByName(tr, db, surfaceName);
                    if (!surfId.IsValid)
                    {
                        egResult = $"Surface '{surfaceName}' not found; profile view created without EG.";
                    }
                    else
                    {
                        // Profile.CreateFromSurface requires: name, alignmentId, surfaceId, layerId, profileStyleId, labelSetId
                        var layer0 = GetLayerZero(tr, db);
                        var profileStyleId = GetFirstProfileStyleId(tr, db);
                        // The label set id comes from a helper shared with
                        // CreateProposedProfileCommand, which can be passed the same transaction.
                        var labelSetId = CreateProposedProfileCommand.GetOrCreateFirstProfileLabelSetId(tr, db);
                        string desiredProfileName = "EG - " + alignmentName;

                        bool profileExists = false;
                        var alignment = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                        if (alignment != null)
                        {
                            // The EG profile name is matched case-insensitively against the
                            // alignment's existing profiles, so a rerun does not add a second "EG
                            // - Main". Profiles that fail to open are skipped.
                            foreach (ObjectId id in alignment.GetProfileIds())
                            {
                                try
                                {
                                    var prof = tr.GetObject(id, OpenMode.ForRead) as Profile;
                                    if (prof != null && string.Equals(prof.Name, desiredProfileName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        profileExists = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }

                        // All three ids must resolve before creation. If the layer is the missing
                        // piece, the reply still uses the "Could not resolve styles" message.
                        if (!profileExists && layer0.IsValid && profileStyleId.IsValid && labelSetId.IsValid)
                        {
                            Profile.CreateFromSurface(desiredProfileName, alignId, surfId, layer0, profileStyleId, labelSetId);
                            egResult = $"EG profile '{desiredProfileName}' created from surface '{surfaceName}'.";
                        }
                        else if (profileExists)
                        {
                            egResult = $"EG profile '{desiredProfileName}' already exists.";
                        }
                        else
                        {
                            egResult = "Could not resolve styles for EG profile creation.";
                        }
                    }
                }
                catch (Exception egEx)
                {
                    egResult = $"EG profile creation error: {egEx.Message}";
                }
            }

            // success is always true here, because reaching this point means the profile view
            // itself was created. EG problems appear only in egResult.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                handle = pvHandle,
                name = profileViewName,
                alignment = alignmentName,
                originX,
                originY,
                egResult
            });
        }

        /// <summary>
        /// Returns ObjectId.Null when nothing matches. Names are compared case-insensitively, and
        /// the first match wins.
        /// </summary>
        private static ObjectId FindAlignmentByName(
            Transaction tr, Database db, string name)
        {
            // Try Civil alignments first
            try
            {
                CivilDocument civil = CivilDocument.GetCivilDocument(db);
                if (civil != null)
                {
                    foreach (ObjectId id in civil.GetAlignmentIds())
                    {
                        try
                        {
                            var al = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                            if (al != null &&
                                string.Equals(al.Name, name,
                                    StringComparison.OrdinalIgnoreCase))
                                return id;
                        }
                        catch { }
                    }
                    // When the CivilDocument and its alignment list are available, a miss ends
                    // here without the ModelSpace scan. The scan runs only if getting the document
                    // returns null or throws.
                    return ObjectId.Null;
                }
            }
            catch { }

            // Fallback: scan ModelSpace for AeccDbAlignment
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    // The runtime class name is checked before opening, so only alignment entities
                    // in ModelSpace are read.
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    try
                    {
                        var al = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (al != null &&
                            string.Equals(al.Name, name,
                                StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                    catch { }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Uses the same two-stage search as FindAlignmentByName, over surfaces instead, and
        /// returns ObjectId.Null on a miss.
        /// </summary>
        private static ObjectId FindSurfaceByName(
            Transaction tr, Database db, string name)
        {
            try
            {
                CivilDocument civil = CivilDocument.GetCivilDocument(db);
                if (civil != null)
                {
                    foreach (ObjectId id in civil.GetSurfaceIds())
                    {
                        try
                        {
                            var s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                            if (s != null &&
                                string.Equals(s.Name, name,
                                    StringComparison.OrdinalIgnoreCase))
                                return id;
                        }
                        catch { }
                    }
                    return ObjectId.Null;
                }
            }
            catch { }

            // Fallback: ModelSpace scan for any surface type
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    // This class-name filter is broad. The cast to Civil Surface below is what
                    // discards non-surface objects whose class name happens to contain "Surface".
                    if (!id.ObjectClass.Name.Contains("Surface")) continue;
                    try
                    {
                        var s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (s != null &&
                            string.Equals(s.Name, name,
                                StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                    catch { }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Prefers layer "0". Otherwise it returns the first layer in table order, and it returns
        /// ObjectId.Null if the table cannot be read.
        /// </summary>
        private static ObjectId GetLayerZero(Transaction tr, Database db)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has("0")) return lt["0"];
                // fallback: first entry
                foreach (ObjectId id in lt) return id;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first profile style in the collection's enumeration order, or Null if the
        /// collection is absent or throws. The two helpers below follow the same pattern for view
        /// styles and band sets.
        /// </summary>
        private static ObjectId GetFirstProfileStyleId(
            Transaction tr, Database db)
        {
            try
            {
                CivilDocument civil = CivilDocument.GetCivilDocument(db);
                if (civil?.Styles?.ProfileStyles != null)
                    foreach (ObjectId id in civil.Styles.ProfileStyles)
                        return id;
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId GetFirstProfileViewStyleId(
            Transaction tr, Database db)
        {
            try
            {
                CivilDocument civil = CivilDocument.GetCivilDocument(db);
                if (civil?.Styles?.ProfileViewStyles != null)
                    foreach (ObjectId id in civil.Styles.ProfileViewStyles)
                        return id;
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId GetFirstProfileViewBandSetId(
            Transaction tr, Database db)
        {
            try
            {
                CivilDocument civil = CivilDocument.GetCivilDocument(db);
                if (civil?.Styles?.ProfileViewBandSetStyles != null)
                    foreach (ObjectId id in civil.Styles.ProfileViewBandSetStyles)
                        return id;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Produces the failure shape {success:false, errors:[msg]}, which always carries exactly
        /// one message.
        /// </summary>
        private static string Fail(string msg)
        {
            return JsonConvert.SerializeObject(
                new { success = false, errors = new[] { msg } });
        }
    }
}
