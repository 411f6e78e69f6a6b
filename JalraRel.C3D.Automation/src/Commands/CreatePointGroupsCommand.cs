/*
 * Builds Civil 3D point groups from the drawing's COGO points, one group per distinct value of the
 * chosen field. Run reaches the Civil API only through reflection: it finds CivilDocument among
 * the loaded assemblies and reads each point through the caller's transaction. It then buckets
 * point numbers by sanitised key. For each bucket it either rewrites the include-numbers query of
 * a same-named existing group, or adds a new group and sets its query. Per-group failures are
 * collected into the result instead of stopping the run, and the outcome is returned as a JSON
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    // Creates Civil 3D PointGroups from COGO point data.
    // groupByField: "rawDescription" (default) | "fullDescription" | "layer"
    // PointGroups.Add(name) uses a static collection query filtered by PointNumber.
    public static class CreatePointGroupsCommand
    {
        private const BindingFlags StaticAny = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags InstAny   = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The field is lower-cased before matching, so "FullDescription" and "fulldescription"
        /// both select full descriptions. Any other value, such as "style", falls back to raw
        /// description, though the result still reports groupBy = "style".
        /// </summary>
        public static string Run(Transaction tr, Database db, string groupByField)
        {
            groupByField = string.IsNullOrWhiteSpace(groupByField)
                ? "rawDescription"
                : groupByField.Trim().ToLowerInvariant();

            var created  = new List<string>();
            var updated  = new List<string>();
            var errors   = new List<string>();
            int total    = 0;

            try
            {
                var civilDocType = FindType("Autodesk.Civil.ApplicationServices.CivilDocument");
                if (civilDocType == null) return Error("CivilDocument type not found — is AeccLandMgd loaded?");

                // The Database parameter list is given explicitly so the lookup binds to
                // GetCivilDocument(Database) even if other overloads exist.
                var getMethod = civilDocType.GetMethod(
                    "GetCivilDocument",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(Database) }, null);
                if (getMethod == null) return Error("CivilDocument.GetCivilDocument(Database) not found.");

                var civilDoc = getMethod.Invoke(null, new object[] { db });
                if (civilDoc == null) return Error("GetCivilDocument returned null.");

                // CogoPoints: CivilPointCollection enumerates ObjectIds.
                var cogoPoints = GetProp(civilDoc, "CogoPoints");
                if (cogoPoints == null) return Error("CivilDocument.CogoPoints not found.");

                // Group by description; keep PointNumber list per bucket.
                var buckets = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);

                // Each point is read in its own try. One that cannot be opened or cast is skipped
                // silently and not counted in total.
                foreach (var item in (System.Collections.IEnumerable)cogoPoints)
                {
                    try
                    {
                        var ptId  = (ObjectId)item;
                        var dbObj = tr.GetObject(ptId, OpenMode.ForRead);
                        if (dbObj == null) continue;

                        // The unboxing cast needs a boxed uint. A missing property gives 0, while
                        // a value of another numeric type throws and the point is skipped.
                        var ptNum = (uint)(GetProp(dbObj, "PointNumber") ?? 0u);
                        // Keys are trimmed and cut before bucketing, and the dictionary ignores
                        // case, so "MH", "mh " and "Mh" share one bucket named after the first one
                        // seen.
                        var key   = SanitiseName(GetGroupKey(dbObj, groupByField));
                        if (string.IsNullOrWhiteSpace(key)) key = "(no description)";

                        if (!buckets.ContainsKey(key)) buckets[key] = new List<uint>();
                        buckets[key].Add(ptNum);
                        total++;
                    }
                    catch { }
                }

                // Also reached when points exist but every one failed to read, still reporting
                // success.
                if (buckets.Count == 0)
                    return JsonConvert.SerializeObject(new
                    {
                        success = true,
                        message = "No COGO points found in drawing.",
                        created = Array.Empty<string>(),
                        updated = Array.Empty<string>()
                    });

                // Resolve PointGroups collection.
                var pgCol = GetProp(civilDoc, "PointGroups");
                if (pgCol == null) return Error("CivilDocument.PointGroups not found.");

                // Find the one-arg Add(string) method on the collection.
                var addMethod = pgCol.GetType().GetMethod(
                    "Add",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(string) }, null);

                // Collect existing PointGroups by name for update path.
                var existing = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                // Group names map case-insensitively to their ids. A group whose name cannot be
                // read is stored under the empty string, and a later duplicate name replaces the
                // earlier id.
                foreach (var item in (System.Collections.IEnumerable)pgCol)
                {
                    try
                    {
                        var id   = (ObjectId)item;
                        var obj  = tr.GetObject(id, OpenMode.ForRead);
                        var name = GetProp(obj, "Name") as string ?? "";
                        existing[name] = id;
                    }
                    catch { }
                }

                // Buckets are processed in key order, so created and updated come out sorted by
                // group name.
                foreach (var kv in buckets.OrderBy(k => k.Key))
                {
                    // Keys were cut to the group name when bucketed, so each name has one bucket.
                    var pgName  = SanitiseName(kv.Key);
                    // Point numbers are joined in the order they were read, e.g. points 12, 15 and
                    // 3 give "12,15,3".
                    var ptNums  = string.Join(",", kv.Value.Select(n => n.ToString()));

                    try
                    {
                        // Updating overwrites the group's include list, so numbers no longer in
                        // the bucket drop out of the group.
                        if (existing.TryGetValue(pgName, out var existingId))
                        {
                            // Update: re-apply the query.
                            var existingObj = tr.GetObject(existingId, OpenMode.ForWrite);
                            SetQueryIncludeNumbers(existingObj, ptNums);
                            updated.Add($"{pgName} ({kv.Value.Count} pts)");
                        }
                        else
                        {
                            // Create new.
                            var newObj = addMethod?.Invoke(pgCol, new object[] { pgName });
                            // Only an ObjectId result is opened and reported; any other return
                            // value leaves the bucket unrecorded.
                            if (newObj is ObjectId newId)
                            {
                                var newObj2 = tr.GetObject(newId, OpenMode.ForWrite);
                                SetQueryIncludeNumbers(newObj2, ptNums);
                                created.Add($"{pgName} ({kv.Value.Count} pts)");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps errors thrown by the invoked method in an outer
                        // exception, so the inner message is preferred when present.
                        errors.Add($"{pgName}: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                return JsonConvert.SerializeObject(new
                {
                    success    = errors.Count == 0 || (created.Count + updated.Count) > 0,
                    totalPoints = total,
                    groupBy    = groupByField,
                    groupCount = buckets.Count,
                    created,
                    updated,
                    errors     = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
                });
            }
            catch (Exception ex)
            {
                return Error(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// The field arrives lower-cased from Run. A missing property or a non-string value yields
        /// "", which Run turns into "(no description)".
        /// </summary>
        private static string GetGroupKey(object pt, string field)
        {
            return field switch
            {
                "fulldescription" => (GetProp(pt, "FullDescription") as string ?? ""),
                "layer"           => (GetProp(pt, "Layer")           as string ?? ""),
                _                 => (GetProp(pt, "RawDescription")  as string ?? ""),
            };
        }

        // Set IncludeNumbers on a PointGroup's StandardQuery (or IncludeNumbers directly).
        private static void SetQueryIncludeNumbers(object pg, string numbers)
        {
            // An IncludeNumbers property directly on the group is preferred; otherwise Query, then
            // StandardQuery, is read and its own IncludeNumbers is set.
            var prop = pg.GetType().GetProperty("IncludeNumbers",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null) { prop.SetValue(pg, numbers); return; }

            // Fallback: set Query.IncludeNumbers if Query is accessible.
            var qProp = pg.GetType().GetProperty("Query",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? pg.GetType().GetProperty("StandardQuery",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // When no query takes the numbers, the group would stay empty: that is an error.
            var q = qProp?.GetValue(pg);
            var numbersProp = q?.GetType().GetProperty("IncludeNumbers",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (numbersProp == null) throw new InvalidOperationException("The point group's query cannot be set.");
            numbersProp.SetValue(q, numbers);
        }

        // Sanitise a group name: trim and limit to 200 characters
        private static string SanitiseName(string raw)
        {
            // A 250-character key keeps its first 200 characters and then loses trailing spaces,
            // so it can end up shorter; keys sharing their first 200 characters merge. raw is
            // never null here because GetGroupKey returns "" for missing values.
            var cleaned = raw.Trim();
            return cleaned.Length > 200 ? cleaned.Substring(0, 200).TrimEnd() : cleaned;
        }

        /// <summary>
        /// Assemblies are searched in AppDomain order and the first match wins; null means no
        /// loaded assembly defines the type.
        /// </summary>
        private static Type? FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(fullName, throwOnError: false);
                if (t != null) return t;
            }
            return null;
        }

        private static object? GetProp(object? obj, string name)
        {
            // Returns null for a null object, a missing property or a getter that throws, so
            // callers test a single null instead of catching.
            try { return obj?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj); }
            catch { return null; }
        }

        /// <summary>
        /// Error results carry only success and errors, without the created and updated arrays of
        /// the normal result.
        /// </summary>
        private static string Error(string msg)
            => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
