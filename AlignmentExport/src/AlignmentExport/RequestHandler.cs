/*
 * Answers a parsed command against an open Civil 3D drawing and returns a JSON string holding a
 * success flag plus either a message or a list of names. HandleRequest dispatches on the action to
 * ping, to listing object names, to listing style names, or to setting one object's style. Every
 * path works inside the caller's transaction and database. Objects are opened for read and are
 * upgraded to write only when a style is assigned. Nothing here commits or aborts the transaction,
 * so that stays with the caller. Exceptions in the listing and style-setting paths are caught and
 * returned as success=false messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Pipes
{
    public static class RequestHandler
    {
        public static string HandleRequest(CommandRequest a, Transaction b, Database c)
        {
            // A null request is reported as a failure rather than thrown.
            if (a == null) return Fail("Null request.");

            // The flags are mutually exclusive because each compares Action to a different
            // literal, so the order of these checks does not change the outcome.
            if (a.IsPing)
                return JsonConvert.SerializeObject(new { success = true, message = "pong" });
            if (a.IsListObjects)
                return ListObjects(a.ObjectType, b, c);
            if (a.IsListStyles)
                return ListStyles(a.ObjectType, b, c);
            if (a.IsSetStyle)
                return SetStyle(a.ObjectType, a.ObjectName, a.StyleName, b, c);

            // A null or misspelled action lands here. Matching is exact, so "Ping" or
            // "LIST_STYLES" is rejected.
            return Fail("Unknown action '" + a.Action + "'. Expected list_objects, list_styles, or set_style.");
        }

        /// <summary>
        /// Collects the names of the readable objects of the requested kind that have a non-empty
        /// name, and returns them as {success, names}. Names keep database enumeration order and
        /// are not de-duplicated.
        /// </summary>
        private static string ListObjects(string a, Transaction b, Database c)
        {
            var d = new List<string>();

            try
            {
                switch (a)
                {
                    case "surface":
                        {
                            foreach (ObjectId e in Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(c).GetSurfaceIds())
                            {
                                // The per-object try/catch skips a surface that fails to open, so
                                // one bad object does not lose the whole list.
                                try
                                {
                                    var f = b.GetObject(e, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                                    if (f == null || string.IsNullOrEmpty(f.Name)) continue;
                                    d.Add(f.Name);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }

                    case "alignment":
                        {
                            using (var f = (BlockTable)b.GetObject(c.BlockTableId, OpenMode.ForRead))
                            using (var g = (BlockTableRecord)b.GetObject(f[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                            {
                                foreach (ObjectId e in g)
                                {
                                    // Alignments are recognised by their runtime class name, and
                                    // only model-space entities are scanned.
                                    if (e.ObjectClass.Name != "AeccDbAlignment") continue;
                                    var h = b.GetObject(e, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                                    if (h == null || string.IsNullOrEmpty(h.Name)) continue;
                                    d.Add(h.Name);
                                }
                            }

                            break;
                        }

                    // Profiles are reached through model-space alignments. The inner try covers
                    // only opening profiles, so an error while reading an alignment falls to the
                    // outer catch and fails the whole request.
                    case "profile":
                        {
                            using (var e = (BlockTable)b.GetObject(c.BlockTableId, OpenMode.ForRead))
                            using (var f = (BlockTableRecord)b.GetObject(e[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                            {
                                foreach (ObjectId g in f)
                                {
                                    if (g.ObjectClass.Name != "AeccDbAlignment") continue;
                                    var h = b.GetObject(g, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                                    if (h == null) continue;

                                    foreach (ObjectId k in h.GetProfileIds())
                                    {
                                        try
                                        {
                                            var l = b.GetObject(k, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                                            if (l == null || string.IsNullOrEmpty(l.Name)) continue;
                                            d.Add(l.Name);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            break;
                        }

                    case "profile_view":
                        {
                            using (var e = (BlockTable)b.GetObject(c.BlockTableId, OpenMode.ForRead))
                            using (var f = (BlockTableRecord)b.GetObject(e[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                            {
                                foreach (ObjectId g in f)
                                {
                                    // Profile views are matched by class derivation rather than by
                                    // class name, so subclasses of ProfileView also qualify.
                                    if (!g.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.ProfileView)))) continue;
                                    var h = b.GetObject(g, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.ProfileView;
                                    if (h == null || string.IsNullOrEmpty(h.Name)) continue;
                                    d.Add(h.Name);
                                }
                            }

                            break;
                        }

                    // For "point" the names returned are point group names, not individual points,
                    // which matches what SetPointGroupStyle looks up.
                    case "point":
                        {
                            foreach (ObjectId e in Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(c).PointGroups)
                            {
                                try
                                {
                                    var f = b.GetObject(e, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                                    if (f == null || string.IsNullOrEmpty(f.Name)) continue;
                                    d.Add(f.Name);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }

                    default:
                        // A null objectType also ends up here. Returning from inside the switch
                        // skips the success reply below.
                        return Fail("Unknown objectType '" + a + "'. Valid: surface, point, alignment, profile, profile_view.");
                }

                return JsonConvert.SerializeObject(new { success = true, names = d });
            }
            catch (Exception ex)
            {
                // Any exception not caught per object, such as a failure to open the block table,
                // becomes a failure message naming the object type.
                return Fail("list_objects(" + a + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Lists the style names that the document defines for the requested object type; "point"
        /// lists point styles.
        /// </summary>
        private static string ListStyles(string a, Transaction b, Database c)
        {
            var d = new List<string>();

            try
            {
                var e = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(c);

                switch (a)
                {
                    case "surface":
                        // Each case hands a different style collection to the same collector, so
                        // adding a type means one more case here and in SetStyle.
                        CollectStyleNames(e.Styles.SurfaceStyles, b, d);
                        break;
                    case "alignment":
                        CollectStyleNames(e.Styles.AlignmentStyles, b, d);
                        break;
                    case "profile":
                        CollectStyleNames(e.Styles.ProfileStyles, b, d);
                        break;
                    case "profile_view":
                        CollectStyleNames(e.Styles.ProfileViewStyles, b, d);
                        break;
                    case "point":
                        CollectStyleNames(e.Styles.PointStyles, b, d);
                        break;
                    default:
                        return Fail("Unknown objectType '" + a + "'.");
                }

                return JsonConvert.SerializeObject(new { success = true, names = d });
            }
            catch (Exception ex)
            {
                return Fail("list_styles(" + a + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Appends the name of each style in a collection of ObjectIds. Entries that fail to open,
        /// are not StyleBase, or have an empty name are skipped without error.
        /// </summary>
        private static void CollectStyleNames(IEnumerable a, Transaction b, List<string> c)
        {
            foreach (ObjectId d in a)
            {
                try
                {
                    var e = b.GetObject(d, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                    if (e == null || string.IsNullOrEmpty(e.Name)) continue;
                    c.Add(e.Name);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Both names must be non-blank before the database is touched, so a missing name fails
        /// without any lookup; then the object type picks the setter.
        /// </summary>
        private static string SetStyle(string a, string b, string c, Transaction d, Database e)
        {
            if (string.IsNullOrWhiteSpace(b)) return Fail("objectName is required.");
            if (string.IsNullOrWhiteSpace(c)) return Fail("styleName is required.");

            try
            {
                var f = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(e);
                switch (a)
                {
                    case "surface":
                        return SetSurfaceStyle(b, c, f, d, e);
                    case "alignment":
                        return SetAlignmentStyle(b, c, f, d, e);
                    case "profile":
                        return SetProfileStyle(b, c, f, d, e);
                    case "profile_view":
                        return SetProfileViewStyle(b, c, f, d, e);
                    case "point":
                        return SetPointGroupStyle(b, c, f, d, e);
                    default:
                        return Fail("Unknown objectType '" + a + "'.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the setters, such as a failed UpgradeOpen or an object that
                // cannot be opened, are reported with all three arguments.
                return Fail($"set_style({a}, {b}, {c}): {ex.Message}");
            }
        }

        /// <summary>
        /// Each setter resolves the style first, so a missing style is reported even when the
        /// target object is missing too. Object names compare case-insensitively, and only the
        /// first matching object is changed; later objects with the same name keep their style.
        /// </summary>
        private static string SetSurfaceStyle(string a, string b, Autodesk.Civil.ApplicationServices.CivilDocument c, Transaction d, Database e)
        {
            var f = FindStyleId(c.Styles.SurfaceStyles, b, d);
            if (f == ObjectId.Null) return Fail("Surface style '" + b + "' not found.");

            foreach (ObjectId g in c.GetSurfaceIds())
            {
                // Unlike the listing path there is no per-object try here, so an object that fails
                // to open ends the search through SetStyle's catch.
                var h = d.GetObject(g, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                if (h == null) continue;
                if (!string.Equals(h.Name, a, StringComparison.OrdinalIgnoreCase)) continue;

                // UpgradeOpen switches the read-opened object to write mode inside the caller's
                // transaction. The new StyleId is kept only if that transaction is committed.
                h.UpgradeOpen();
                h.StyleId = f;
                return Success($"Applied surface style '{b}' to '{a}'.");
            }

            return Fail("Surface '" + a + "' not found.");
        }

        private static string SetAlignmentStyle(string a, string b, Autodesk.Civil.ApplicationServices.CivilDocument c, Transaction d, Database e)
        {
            var f = FindStyleId(c.Styles.AlignmentStyles, b, d);
            if (f == ObjectId.Null) return Fail("Alignment style '" + b + "' not found.");

            // Only model-space alignments are searched, so an alignment stored elsewhere is
            // reported as not found.
            using (var g = (BlockTable)d.GetObject(e.BlockTableId, OpenMode.ForRead))
            using (var h = (BlockTableRecord)d.GetObject(g[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId k in h)
                {
                    if (k.ObjectClass.Name != "AeccDbAlignment") continue;
                    var l = d.GetObject(k, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                    if (l == null) continue;

                    if (!string.Equals(l.Name, a, StringComparison.OrdinalIgnoreCase)) continue;

                    l.UpgradeOpen();
                    l.StyleId = f;
                    return Success($"Applied alignment style '{b}' to '{a}'.");
                }
            }

            return Fail("Alignment '" + a + "' not found.");
        }

        /// <summary>
        /// Searches the profiles under every model-space alignment. If two alignments each hold a
        /// profile with the same name, the one under the alignment enumerated first receives the
        /// style.
        /// </summary>
        private static string SetProfileStyle(string a, string b, Autodesk.Civil.ApplicationServices.CivilDocument c, Transaction d, Database e)
        {
            var f = FindStyleId(c.Styles.ProfileStyles, b, d);
            if (f == ObjectId.Null) return Fail("Profile style '" + b + "' not found.");

            using (var g = (BlockTable)d.GetObject(e.BlockTableId, OpenMode.ForRead))
            using (var h = (BlockTableRecord)d.GetObject(g[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId k in h)
                {
                    if (k.ObjectClass.Name != "AeccDbAlignment") continue;
                    var l = d.GetObject(k, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                    if (l == null) continue;

                    foreach (ObjectId m in l.GetProfileIds())
                    {
                        var n = d.GetObject(m, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                        if (n == null) continue;
                        if (!string.Equals(n.Name, a, StringComparison.OrdinalIgnoreCase)) continue;

                        n.UpgradeOpen();
                        n.StyleId = f;
                        return Success($"Applied profile style '{b}' to '{a}'.");
                    }
                }
            }

            return Fail("Profile '" + a + "' not found.");
        }

        /// <summary>
        /// The search uses the same derivation test as the profile-view listing, so any name that
        /// list_objects returned for profile_view can be found here.
        /// </summary>
        private static string SetProfileViewStyle(string a, string b, Autodesk.Civil.ApplicationServices.CivilDocument c, Transaction d, Database e)
        {
            var f = FindStyleId(c.Styles.ProfileViewStyles, b, d);
            if (f == ObjectId.Null) return Fail("Profile view style '" + b + "' not found.");

            using (var g = (BlockTable)d.GetObject(e.BlockTableId, OpenMode.ForRead))
            using (var h = (BlockTableRecord)d.GetObject(g[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId k in h)
                {
                    if (!k.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.ProfileView)))) continue;
                    var l = d.GetObject(k, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.ProfileView;
                    if (l == null) continue;
                    if (!string.Equals(l.Name, a, StringComparison.OrdinalIgnoreCase)) continue;

                    l.UpgradeOpen();
                    l.StyleId = f;
                    return Success($"Applied profile view style '{b}' to '{a}'.");
                }
            }

            return Fail("Profile view '" + a + "' not found.");
        }

        /// <summary>
        /// For points the style goes on a point group's PointStyleId, and objectName is matched
        /// against group names.
        /// </summary>
        private static string SetPointGroupStyle(string a, string b, Autodesk.Civil.ApplicationServices.CivilDocument c, Transaction d, Database e)
        {
            var f = FindStyleId(c.Styles.PointStyles, b, d);
            if (f == ObjectId.Null) return Fail("Point style '" + b + "' not found.");

            foreach (ObjectId g in c.PointGroups)
            {
                var h = d.GetObject(g, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                if (h == null) continue;
                if (!string.Equals(h.Name, a, StringComparison.OrdinalIgnoreCase)) continue;

                h.UpgradeOpen();
                h.PointStyleId = f;
                return Success($"Applied point style '{b}' to point group '{a}'.");
            }

            return Fail("Point group '" + a + "' not found.");
        }

        /// <summary>
        /// Returns the first style in the collection whose name matches case-insensitively, or
        /// ObjectId.Null when none does. Callers test for ObjectId.Null to report a missing style.
        /// Entries that fail to open are skipped.
        /// </summary>
        private static ObjectId FindStyleId(IEnumerable a, string b, Transaction c)
        {
            foreach (ObjectId d in a)
            {
                try
                {
                    var e = c.GetObject(d, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.StyleBase;
                    if (e != null && string.Equals(e.Name, b, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
                catch
                {
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Produces {success: true, message}, the same shape as the ping reply, so non-list replies
        /// share one schema.
        /// </summary>
        private static string Success(string a)
        {
            return JsonConvert.SerializeObject(new { success = true, message = a });
        }

        /// <summary>
        /// The failure reply mirrors Success with success=false, so clients check a single flag for
        /// every outcome.
        /// </summary>
        private static string Fail(string a)
        {
            return JsonConvert.SerializeObject(new { success = false, message = a });
        }
    }
}
