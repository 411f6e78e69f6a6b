using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.AlignmentCmds;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Erases the layout profile named profileName from each listed alignment (the dispatcher has
    /// already turned a single alignmentName into the list). Surface profiles are not layout
    /// profiles and are never matched. Where several layout profiles share the name, the first is
    /// erased.
    /// </summary>
    internal static class DeleteProfileCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var deleted = new List<string>();
            var errors = new List<string>();
            string profileName = (req.ProfileName ?? "").Trim();

            foreach (string rawName in req.AlignmentNames ?? Array.Empty<string>())
            {
                string alignmentName = (rawName ?? "").Trim();
                if (alignmentName.Length == 0) continue;
                Alignment alignment = AlignmentCommands.ResolveAlignment(tr, db, alignmentName);
                if (alignment == null)
                {
                    errors.Add($"Alignment '{alignmentName}' not found.");
                    continue;
                }

                Profile profile = alignment.GetProfileIds().Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as Profile)
                    .FirstOrDefault(p => p != null && !ListProfilesCommand.IsSurfaceProfile(p) && string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
                if (profile == null)
                {
                    errors.Add($"Layout profile '{profileName}' not found on alignment '{alignmentName}'.");
                    continue;
                }
                tr.GetObject(profile.ObjectId, OpenMode.ForWrite).Erase();
                deleted.Add($"{alignmentName}/{profile.Name}");
            }

            return JsonConvert.SerializeObject(new
            {
                success = deleted.Count > 0 && errors.Count == 0,
                deleted,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }
    }
}
