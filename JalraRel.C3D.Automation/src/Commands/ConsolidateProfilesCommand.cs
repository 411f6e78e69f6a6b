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
    /// Prunes the profiles of each listed alignment down to its design profile and its surface
    /// profiles: the layout profile named proposedProfileName ("FG" when not given) is kept, and so
    /// is the first surface profile of each name; every other profile (other layout profiles,
    /// repeated names) is erased. An alignment without a layout profile of that name is reported
    /// and left untouched.
    /// </summary>
    internal static class ConsolidateProfilesCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var kept = new Dictionary<string, List<string>>();
            var removed = new Dictionary<string, List<string>>();
            var errors = new List<string>();
            string keepName = string.IsNullOrWhiteSpace(req.ProposedProfileName) ? "FG" : req.ProposedProfileName.Trim();

            foreach (var (alignmentName, alignment) in AlignmentCommands.ResolveAlignments(tr, db, req.AlignmentNames, errors))
            {
                var profiles = alignment.GetProfileIds().Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Profile).Where(p => p != null).ToList();
                Profile design = AlignmentCommands.FindLayoutProfile(tr, alignment, keepName);
                if (design == null)
                {
                    errors.Add($"Layout profile '{keepName}' not found on alignment '{alignmentName}'; nothing removed.");
                    continue;
                }

                var keptNames = new List<string> { design.Name };
                var removedNames = new List<string>();
                var surfaceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Profile p in profiles)
                {
                    if (p.ObjectId == design.ObjectId) continue;
                    if (ListProfilesCommand.IsSurfaceProfile(p) && surfaceNames.Add(p.Name))
                    {
                        keptNames.Add(p.Name);
                        continue;
                    }
                    tr.GetObject(p.ObjectId, OpenMode.ForWrite).Erase();
                    removedNames.Add(p.Name);
                }
                kept[alignmentName] = keptNames;
                removed[alignmentName] = removedNames;
            }

            return JsonConvert.SerializeObject(new
            {
                success = kept.Count > 0 && errors.Count == 0,
                kept,
                removed,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }
    }
}
