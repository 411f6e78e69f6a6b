/*
 * Lists, finds, saves and reads viewpoints of the active document, each returning a JSON string.
 * WalkSavedItems yields only the top-level entries of the saved viewpoints collection. Listing and
 * lookup therefore see folders but not what they contain. GoToViewpoint copies a match into the
 * current view, and SaveViewpoint copies the current view into a new saved entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Navisworks.Api;

namespace NavisworksBridge
{
    internal static class ViewpointTools
    {
        /// <summary>
        /// No recursion into groups; only direct entries of SavedViewpoints are yielded.
        /// </summary>
        private static IEnumerable<SavedItem> WalkSavedItems(Document document)
        {
            foreach (var item in (SavedItemCollection)document.SavedViewpoints) yield return item;
        }

        public static string ListViewpoints()
        {
            var document = DocumentAccess.Active();
            var items = new List<object>();
            foreach (var item in WalkSavedItems(document))
            {
                // Entries that are neither a viewpoint nor a group are left out of the list and
                // the count.
                if (item is SavedViewpoint viewpoint)
                    items.Add(new { name = viewpoint.DisplayName, guid = viewpoint.Guid.ToString(), isGroup = false });
                else if (item is GroupItem group)
                    items.Add(new { name = group.DisplayName, guid = group.Guid.ToString(), isGroup = true, childCount = group.Children.Count });
            }
            return JsonConvert.SerializeObject(new { found = true, count = items.Count, items });
        }

        public static string GoToViewpoint(JObject arguments)
        {
            var document = DocumentAccess.Active();
            string name = arguments["name"]?.ToString();
            string guid = arguments["guid"]?.ToString();
            SavedViewpoint match = null;
            foreach (var item in WalkSavedItems(document))
            {
                // Each viewpoint is tested for the guid and then the name, and the first entry
                // matching either wins. A name match earlier in the list therefore beats a guid
                // match later. Both comparisons ignore case.
                if (!(item is SavedViewpoint viewpoint)) continue;
                if (!string.IsNullOrEmpty(guid) && viewpoint.Guid.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase)) { match = viewpoint; break; }
                if (!string.IsNullOrEmpty(name) && viewpoint.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)) { match = viewpoint; break; }
            }
            if (match == null)
                return JsonConvert.SerializeObject(new { found = false, error = "Viewpoint not found." });
            // The saved viewpoint is copied into the current view; the saved entry itself is not
            // changed.
            document.CurrentViewpoint.CopyFrom(match.Viewpoint);
            return JsonConvert.SerializeObject(new { found = true, name = match.DisplayName, guid = match.Guid.ToString() });
        }

        public static string SaveViewpoint(JObject arguments)
        {
            var document = DocumentAccess.Active();
            string name = arguments["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                return JsonConvert.SerializeObject(new { found = false, error = "name is required." });
            // The current view is snapshotted with CreateCopy. The name is used as given, and
            // duplicate names are not checked.
            var viewpoint = new SavedViewpoint(document.CurrentViewpoint.CreateCopy()) { DisplayName = name };
            // Inserting at index 0 puts the new viewpoint first among the top-level entries.
            document.SavedViewpoints.InsertCopy(0, viewpoint);
            return JsonConvert.SerializeObject(new { found = true, name = viewpoint.DisplayName, guid = viewpoint.Guid.ToString() });
        }

        public static string GetCurrentViewpoint()
        {
            var document = DocumentAccess.Active();
            var viewpoint = document.CurrentViewpoint.Value;
            // Rotation components A, B, C and D are emitted as x, y, z and w in that order.
            return JsonConvert.SerializeObject(new
            {
                found = true,
                position = new { x = viewpoint.Position.X, y = viewpoint.Position.Y, z = viewpoint.Position.Z },
                rotation = new { x = viewpoint.Rotation.A, y = viewpoint.Rotation.B, z = viewpoint.Rotation.C, w = viewpoint.Rotation.D },
                projection = viewpoint.Projection.ToString(),
                aspectRatio = viewpoint.AspectRatio
            });
        }
    }
}
