using System;
using System.Collections.Generic;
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

            foreach (var (alignmentName, alignment) in AlignmentCommands.ResolveAlignments(tr, db, req.AlignmentNames, errors))
            {
                Profile profile = AlignmentCommands.FindLayoutProfile(tr, alignment, profileName);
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
