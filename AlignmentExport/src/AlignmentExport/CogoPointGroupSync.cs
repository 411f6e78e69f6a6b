/*
 * Groups the drawing's COGO points by raw description, full description or layer. It then makes
 * one point group per key, whose include-numbers list holds the comma-joined point numbers of that
 * key. Civil 3D types and members are reached only through reflection on already loaded
 * assemblies. Groups that already exist are matched by name and have their list replaced, and
 * missing ones are created through PointGroups.Add. The JSON result lists groups created, groups
 * updated and per-group errors. Any failure outside those loops becomes a JSON error object with
 * success false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace AlignmentExport
{
    public static class CogoPointGroupSync
    {
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static string GetCogoPointReport(Transaction tr, Database db, string groupBy)
        {
            // The option is trimmed and lower-cased, so "Layer " selects layer. The default and
            // any unrecognised value fall through to raw description.
            groupBy = string.IsNullOrWhiteSpace(groupBy) ? "rawDescription" : groupBy.Trim().ToLowerInvariant();
            List<string> created = new List<string>();
            List<string> updated = new List<string>();
            List<string> errors = new List<string>();
            int pointCount = 0;
            try
            {
                Type civilDocType = FindType("Autodesk.Civil.ApplicationServices.CivilDocument");
                if (civilDocType == null)
                {
                    return Error("CivilDocument type not found — is AeccLandMgd loaded?");
                }
                MethodInfo getCivilDocument = civilDocType.GetMethod("GetCivilDocument", StaticFlags, null, new[] { typeof(Database) }, null);
                if (getCivilDocument == null)
                {
                    return Error("CivilDocument.GetCivilDocument(Database) not found.");
                }
                object civilDoc = getCivilDocument.Invoke(null, new object[] { db });
                if (civilDoc == null)
                {
                    return Error("GetCivilDocument returned null.");
                }
                object cogoPoints = GetPropertyValue(civilDoc, "CogoPoints");
                if (cogoPoints == null)
                {
                    return Error("CivilDocument.CogoPoints not found.");
                }

                // Keys compare ignoring case, so "TREE" and "tree" land in one group.
                Dictionary<string, List<uint>> pointsByKey = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in (IEnumerable)cogoPoints)
                {
                    // A point that cannot be read is skipped silently and is not counted in
                    // pointCount.
                    try
                    {
                        ObjectId pointId = (ObjectId)item;
                        DBObject point = tr.GetObject(pointId, OpenMode.ForRead);
                        if (point == null)
                        {
                            continue;
                        }
                        // A point whose number cannot be read is recorded as 0.
                        uint pointNumber = (uint)(GetPropertyValue(point, "PointNumber") ?? 0u);
                        // Keys are trimmed and cut to 200 characters; an empty key is grouped
                        // under "(no description)".
                        string key = ToGroupName(GetGroupingKey(point, groupBy));
                        if (string.IsNullOrWhiteSpace(key))
                        {
                            key = "(no description)";
                        }
                        if (!pointsByKey.ContainsKey(key))
                        {
                            pointsByKey[key] = new List<uint>();
                        }
                        pointsByKey[key].Add(pointNumber);
                        pointCount++;
                    }
                    catch
                    {
                    }
                }
                // A drawing with no readable points returns success with a message and empty
                // lists, and no groups are touched.
                if (pointsByKey.Count == 0)
                {
                    return JsonConvert.SerializeObject(new CogoPointsResult<bool, string, string[], string[]>(true, "No COGO points found in drawing.", Array.Empty<string>(), Array.Empty<string>()));
                }

                object pointGroups = GetPropertyValue(civilDoc, "PointGroups");
                if (pointGroups == null)
                {
                    return Error("CivilDocument.PointGroups not found.");
                }
                // If no Add(string) method exists, missing groups are neither created nor reported
                // as errors.
                MethodInfo addGroup = pointGroups.GetType().GetMethod("Add", InstanceFlags, null, new[] { typeof(string) }, null);
                Dictionary<string, ObjectId> existingGroups = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in (IEnumerable)pointGroups)
                {
                    try
                    {
                        ObjectId groupId = (ObjectId)item;
                        // Existing names map to group ids ignoring case, and an unreadable group
                        // is simply left out.
                        string groupName = GetPropertyValue(tr.GetObject(groupId, OpenMode.ForRead), "Name") as string ?? "";
                        existingGroups[groupName] = groupId;
                    }
                    catch
                    {
                    }
                }

                // Groups are processed in key order, and each one fails independently into the
                // errors list.
                foreach (KeyValuePair<string, List<uint>> entry in pointsByKey.OrderBy(pair => pair.Key))
                {
                    string groupName = ToGroupName(entry.Key);
                    // Points 1, 5 and 12 give "1,5,12", which replaces the group's whole include
                    // list.
                    string numbers = string.Join(",", entry.Value.Select(number => number.ToString()));
                    try
                    {
                        if (existingGroups.TryGetValue(groupName, out ObjectId groupId))
                        {
                            SetIncludeNumbers(tr.GetObject(groupId, OpenMode.ForWrite), numbers);
                            updated.Add($"{groupName} ({entry.Value.Count} pts)");
                        }
                        else
                        {
                            object added = addGroup?.Invoke(pointGroups, new object[] { groupName });
                            if (added is ObjectId newGroupId)
                            {
                                SetIncludeNumbers(tr.GetObject(newGroupId, OpenMode.ForWrite), numbers);
                                created.Add($"{groupName} ({entry.Value.Count} pts)");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner message is preferred because reflected calls wrap their
                        // exceptions in TargetInvocationException.
                        errors.Add(groupName + ": " + (ex.InnerException?.Message ?? ex.Message));
                    }
                }

                // Success is true when there are no errors or at least one group was created or
                // updated. For example, two updated and one failed still reports true.
                return JsonConvert.SerializeObject(new PointGroupSyncResult<bool, int, string, int, List<string>, List<string>, string[]>(errors.Count == 0 || created.Count + updated.Count > 0, pointCount, groupBy, pointsByKey.Count, created, updated, errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()));
            }
            catch (Exception ex)
            {
                return Error(ex.InnerException?.Message ?? ex.Message);
            }
        }

        private static string GetGroupingKey(object point, string groupBy)
        {
            switch (groupBy)
            {
                case "fulldescription":
                    return GetPropertyValue(point, "FullDescription") as string ?? "";
                case "layer":
                    return GetPropertyValue(point, "Layer") as string ?? "";
                default:
                    return GetPropertyValue(point, "RawDescription") as string ?? "";
            }
        }

        /// <summary>
        /// IncludeNumbers is set on the group directly if present, otherwise on its Query or
        /// StandardQuery object. If none of these exist nothing changes, yet the caller still lists
        /// the group as updated or created.
        /// </summary>
        private static void SetIncludeNumbers(object pointGroup, string numbers)
        {
            PropertyInfo includeNumbers = pointGroup.GetType().GetProperty("IncludeNumbers", InstanceFlags);
            if (includeNumbers != null)
            {
                includeNumbers.SetValue(pointGroup, numbers);
                return;
            }
            PropertyInfo queryProperty = pointGroup.GetType().GetProperty("Query", InstanceFlags) ?? pointGroup.GetType().GetProperty("StandardQuery", InstanceFlags);
            if (queryProperty == null)
            {
                return;
            }
            object query = queryProperty.GetValue(pointGroup);
            if (query == null)
            {
                return;
            }
            query.GetType().GetProperty("IncludeNumbers", InstanceFlags)?.SetValue(query, numbers);
        }

        /// <summary>
        /// A 250-character key becomes its first 200 characters with trailing spaces removed.
        /// Applying it again to an already normalised key returns the same text.
        /// </summary>
        private static string ToGroupName(string key)
        {
            string name = key.Trim();
            if (name.Length > 200)
            {
                name = name.Substring(0, 200).TrimEnd();
            }
            return name;
        }

        /// <summary>
        /// Only assemblies already loaded into the domain are searched, and the first match is
        /// returned.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// A null target, a missing property or a getter that throws all yield null.
        /// </summary>
        private static object GetPropertyValue(object target, string propertyName)
        {
            try
            {
                return target?.GetType().GetProperty(propertyName, InstanceFlags)?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        private static string Error(string message)
        {
            // The message goes inside a one-element array next to success false.
            return JsonConvert.SerializeObject(new ErrorResponse<bool, string[]>(false, new[] { message }));
        }
    }
}
