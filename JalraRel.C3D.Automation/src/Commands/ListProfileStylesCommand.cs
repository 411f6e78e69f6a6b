using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Enumerates Civil 3D profile-related styles present in the drawing:
    /// profile styles, profile label set styles and profile view band set styles.
    ///
    /// Each collection is looked up by property name via reflection (label set
    /// styles are tried through LabelSetStylesRoot first, then as a direct
    /// property), and style names are read from the collection's ObjectIds,
    /// falling back to enumerating the collection directly.
    /// </summary>
    public static class ListProfileStylesCommand
    {
        public static string Run(Transaction tr, Database db)
        {
            try
            {
                StylesRoot styles = CivilDocument.GetCivilDocument(db)?.Styles;
                // Null when the database has no Civil document or its Styles is unavailable; this
                // is the only missing-data case reported as an error.
                if (styles == null)
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        success = false,
                        errors = new[] { "Civil styles not accessible." }
                    });
                }

                // Each helper catches its own failures, so one unreadable category yields an empty
                // array without failing the others.
                var profiles    = CollectStyleNames(tr, styles, "ProfileStyles");
                var labelSets   = CollectLabelSetStyleNames(tr, db, styles);
                var bands       = CollectBandSetStyleNames(tr, styles);

                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success                 = true,
                    profileStyleNames            = profiles.ToArray(),
                    profileViewLabelSetStyleNames = labelSets.ToArray(),
                    bandSetStyleNames            = bands.ToArray(),
                    errors                       = Array.Empty<string>()
                });
            }
            catch (System.Exception ex)
            {
                // Only failures outside the helpers reach here, such as GetCivilDocument throwing.
                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    errors = new[] { ex.Message }
                });
            }
        }

        // ---- Helpers -----------------------------------------------------------

        private static List<string> CollectStyleNames(Transaction tr, object styles, string propertyName)
        {
            var result = new List<string>();
            try
            {
                // A missing property, a null value, or any reflection failure all produce an empty
                // list, so the JSON reports success with an empty array rather than an error.
                object coll = styles.GetType().GetProperty(propertyName)?.GetValue(styles);
                if (coll == null) return result;
                result.AddRange(NamesFromCollection(tr, coll));
                // Case-insensitive ordinal sort gives a culture-independent order; names differing
                // only by case keep no guaranteed relative order.
                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { /* defensive */ }
            return result;
        }

        // Tries LabelSetStylesRoot.ProfileLabelSetStyles first, then falls back
        // to a direct ProfileLabelSetStyles property on the styles object.
        private static List<string> CollectLabelSetStyleNames(Transaction tr, Database db, object styles)
        {
            var result = new List<string>();
            try
            {
                // Stays null if the dynamic binding throws or LabelSetStylesRoot is null, which
                // routes to the direct-property lookup below.
                object labelSetHost = null;
                try
                {
                    dynamic dstyles = styles;
                    dynamic labelSetRoot = dstyles.LabelSetStylesRoot;
                    if (labelSetRoot != null)
                    {
                        labelSetHost = labelSetRoot.ProfileLabelSetStyles;
                    }
                }
                catch { /* fall through to direct path */ }

                if (labelSetHost == null)
                {
                    object coll = styles.GetType().GetProperty("ProfileLabelSetStyles")?.GetValue(styles);
                    if (coll != null) labelSetHost = coll;
                }

                if (labelSetHost == null) return result;

                result.AddRange(NamesFromCollection(tr, labelSetHost));
                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { /* defensive */ }
            return result;
        }

        // BandSet styles are read from the ProfileViewBandSetStyles property
        // directly on the styles object.
        private static List<string> CollectBandSetStyleNames(Transaction tr, object styles)
        {
            var result = new List<string>();
            try
            {
                object coll = styles.GetType().GetProperty("ProfileViewBandSetStyles")?.GetValue(styles);
                if (coll == null) return result;
                result.AddRange(NamesFromCollection(tr, coll));
                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { /* defensive */ }
            return result;
        }

        /// <summary>
        /// Iterator: nothing runs until enumerated, so exceptions from reflection or GetObject
        /// surface inside the caller's AddRange and are swallowed by the caller's catch, leaving
        /// that list empty rather than partial-sorted.
        /// </summary>
        private static IEnumerable<string> NamesFromCollection(Transaction tr, object coll)
        {
            // Prefer a ToObjectIds() method on the collection; fall back to
            // enumerating the collection directly if it is missing or returns null.
            var idsMethod = coll.GetType().GetMethod("ToObjectIds", Type.EmptyTypes);
            if (idsMethod != null)
            {
                var ids = idsMethod.Invoke(coll, null) as ObjectIdCollection;
                if (ids != null)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string name = NameFromId(tr, ids[i]);
                        if (name != null) yield return name;
                    }
                    // Once ToObjectIds yields a collection, direct enumeration is never tried,
                    // even if every id resolved to no name.
                    yield break;
                }
            }

            // Fallback: enumerate the collection directly. Each element is either
            // an ObjectId or exposes an ObjectId property.
            if (coll is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    ObjectId id = ObjectId.Null;
                    if (item is ObjectId oid)
                    {
                        id = oid;
                    }
                    else if (item?.GetType().GetProperty("ObjectId")?.GetValue(item) is ObjectId inner)
                    {
                        id = inner;
                    }
                    // Items that are neither an ObjectId nor expose one leave id as ObjectId.Null
                    // and are skipped here.
                    if (!id.IsValid) continue;
                    string name = NameFromId(tr, id);
                    if (name != null) yield return name;
                }
                yield break;
            }
        }

        private static string NameFromId(Transaction tr, ObjectId id)
        {
            if (!id.IsValid) return null;
            try
            {
                // Opened through the caller's transaction, so the objects are only valid while
                // that transaction is open; the caller owns committing or aborting it.
                var dbo = tr.GetObject(id, OpenMode.ForRead);
                string name = dbo?.GetType().GetProperty("Name")?.GetValue(dbo) as string;
                // Blank or whitespace names are dropped, as are objects without a string Name
                // property or ids that fail to open.
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch
            {
                return null;
            }
        }
    }
}
