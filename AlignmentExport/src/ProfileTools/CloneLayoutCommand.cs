/*
 * Copies one paper-space layout to a new name through the current LayoutManager and reports the
 * outcome as a JSON string. Both names are normalized and then checked: they must be non-blank,
 * must differ ignoring case, and the source must exist. An existing target layout is deleted
 * before the copy, so the copy replaces it. Validation failures come back as JSON from Fail.
 * Exceptions thrown by LayoutManager are not caught here.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    public static class CloneLayoutCommand
    {
        public static string Run(string sourceName, string targetName)
        {
            // Normalizing comes before the blank and equality checks, so names that differ only by
            // slashes or surrounding spaces count as the same layout.
            sourceName = NormalizeLayoutName(sourceName);
            targetName = NormalizeLayoutName(targetName);
            if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(targetName))
            {
                return Fail("layoutName (source) and cloneToLayoutName (destination) are required.");
            }

            if (string.Equals(sourceName, targetName, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("cloneToLayoutName must differ from layoutName.");
            }

            LayoutManager manager = LayoutManager.Current;
            if (manager.GetLayoutId(sourceName).IsNull)
            {
                return Fail("Source layout '" + sourceName + "' not found.");
            }

            if (!manager.GetLayoutId(targetName).IsNull)
            {
                // When the layout to be replaced is the active one, Model becomes active first, so
                // the deletion does not remove the current layout.
                if (string.Equals(manager.CurrentLayout, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    manager.CurrentLayout = "Model";
                }

                manager.DeleteLayout(targetName);
            }

            manager.CopyLayout(sourceName, targetName);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "clone_layout",
                source = sourceName,
                target = targetName,
                message = string.Format(CultureInfo.InvariantCulture, "Cloned layout '{0}' → '{1}'.", sourceName, targetName)
            });
        }

        private static string NormalizeLayoutName(string name)
        {
            // Trims the name and turns both kinds of slash into hyphens, so " Sheet/1 " becomes
            // "Sheet-1". Null and whitespace-only names are returned unchanged for Run to reject.
            return string.IsNullOrWhiteSpace(name) ? name : name.Trim().Replace('/', '-').Replace('\\', '-');
        }

        private static string Fail(string message)
        {
            // Failures use an errors array and no source or target fields, unlike the success
            // object.
            return JsonConvert.SerializeObject(new { success = false, action = "clone_layout", errors = new[] { message } });
        }
    }
}
