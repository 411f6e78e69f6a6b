/*
 * Routes group commands to handlers that work on the active Rhino document and return result
 * strings built by ResultFactory. Dispatch picks a handler from the action name. CreateGroup turns
 * GUID strings into a new group with an optional name. ListGroups reports each group that still
 * has members. UngroupObjects detaches the listed objects from every group they belong to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace RhinoBridge
{
    /// <summary>
    /// Handles object group operations for the Rhino document.
    /// </summary>
    internal sealed class GroupService
    {
        /// <summary>
        /// Reads RhinoDoc.ActiveDoc on every access, so each handler copies it to a local once and
        /// uses that same document for all of its steps.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        public string Dispatch(JObject body, string action)
        {
            // Matching ignores case, so "Create" and "CREATE" both reach CreateGroup; action must
            // not be null because ToLowerInvariant is called on it directly.
            switch (action.ToLowerInvariant())
            {
                case "create":
                    return CreateGroup(body);

                case "list":
                    return ListGroups();

                case "ungroup":
                    return UngroupObjects(body);

                default:
                    return ResultFactory.Err($"GroupService: unknown action '{action}'.");
            }
        }

        private static string CreateGroup(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var ids = ResultFactory.CollectStringArray(body, "objectIds");
            // This first check counts raw strings only; the second check below counts the objects
            // that actually resolved.
            if (ids.Length < 2)
                return ResultFactory.Err("'objectIds' needs at least 2 objects to group.");

            // Resolve GUIDs to objects
            var guids = new List<Guid>();
            // Unparsable strings and GUIDs with no matching object are skipped silently. For
            // example, ["x", g1, g2] passes both checks with two objects, while ["x", g1] fails
            // here.
            foreach (var id in ids)
            {
                if (Guid.TryParse(id, out var guid))
                {
                    var obj = doc.Objects.FindId(guid);
                    if (obj != null) guids.Add(guid);
                }
            }

            if (guids.Count < 2)
                return ResultFactory.Err("Could not resolve at least 2 valid objects from 'objectIds'.");

            // Create the group
            var groupIndex = doc.Groups.Add();
            // Every GUID in guids has already been resolved, so the new group only ever receives
            // objects that exist in the document.
            doc.Groups.AddToGroup(groupIndex, guids);

            // Optional name
            var name = ResultFactory.GetString(body, "name");
            if (!string.IsNullOrEmpty(name))
            {
                // A rename failure is swallowed, and the response still echoes the requested name
                // even if the group kept its default one.
                try { doc.Groups.ChangeGroupName(groupIndex, name); } catch { }
            }

            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, groupIndex, name, objectCount = guids.Count,
                message = $"Group created with {guids.Count} object(s)." });
        }

        private static string ListGroups()
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var groups = new List<object>();
            for (int i = 0; i < doc.Groups.Count; i++)
            {
                var members = doc.Groups.GroupMembers(i);
                // Groups with no members are skipped, so the reported count can be lower than
                // doc.Groups.Count.
                if (members == null || members.Length == 0) continue;
                groups.Add(new
                {
                    index = i,
                    name = doc.Groups.GroupName(i),
                    memberCount = members?.Length ?? 0,
                    members  = members?.Select(o => o.Id.ToString()).ToList() ?? new List<string>(),
                });
            }
            return ResultFactory.Ok(new { ok = true, count = groups.Count, groups });
        }

        /// <summary>
        /// The groups themselves stay in the group table and only lose these members.
        /// </summary>
        private static string UngroupObjects(JObject body)
        {
            var doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            var ids = ResultFactory.CollectStringArray(body, "objectIds");
            if (ids.Length == 0)
                return ResultFactory.Err("'objectIds' is required.");

            int removed = 0;
            foreach (var id in ids)
            {
                if (!Guid.TryParse(id, out var guid)) continue;
                var obj = doc.Objects.FindId(guid);
                if (obj == null) continue;

                // Get all groups this object belongs to and remove from each
                var groupIndices = obj.Attributes.GetGroupList();
                // A null group list is treated as empty. The object is still committed and counted
                // in removed even when it belonged to no group.
                foreach (var gi in groupIndices ?? Array.Empty<int>())
                    obj.Attributes.RemoveFromGroup(gi);
                obj.CommitChanges();
                removed++;
            }

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, removedFromGroups = removed,
                message = $"Removed {removed} object(s) from all groups." });
        }
    }
}
