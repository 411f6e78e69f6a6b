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
    /// Copies the profile named profileName on each listed alignment into a new layout profile
    /// named newProfileName on the same alignment: the same PVIs and vertical curves, layer and
    /// style. A surface profile can be the source; the copy is always a layout profile, so it can
    /// be edited. An existing profile with the new name is replaced only when overwrite is true.
    /// </summary>
    internal static class CopyProfileCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var copied = new List<string>();
            var errors = new List<string>();
            string profileName = req.ProfileName.Trim();
            string newName = req.NewProfileName.Trim();

            foreach (var (alignmentName, alignment) in AlignmentCommands.ResolveAlignments(tr, db, req.AlignmentNames, errors))
            {
                var profiles = alignment.GetProfileIds().Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Profile).Where(p => p != null).ToList();
                Profile source = profiles.FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));
                if (source == null)
                {
                    errors.Add($"Profile '{profileName}' not found on alignment '{alignmentName}'.");
                    continue;
                }
                Profile existing = profiles.FirstOrDefault(p => string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    if (!req.Overwrite || existing.ObjectId == source.ObjectId)
                    {
                        errors.Add($"Profile '{newName}' already exists on alignment '{alignmentName}'." + (req.Overwrite ? "" : " Pass overwrite:true to replace it."));
                        continue;
                    }
                    tr.GetObject(existing.ObjectId, OpenMode.ForWrite).Erase();
                }

                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                ObjectId layerId = layers.Has(source.Layer) ? layers[source.Layer] : layers["0"];
                ObjectId copyId = Profile.CreateByLayout(newName, alignment.ObjectId, layerId, source.StyleId,
                    CreateProposedProfileCommand.GetOrCreateFirstProfileLabelSetId(tr, db));
                var copy = (Profile)tr.GetObject(copyId, OpenMode.ForWrite);
                int count = source.PVIs.Count;
                for (int i = 0; i < count; i++)
                {
                    ProfilePVI pvi = source.PVIs[i];
                    // End PVIs carry no curve.
                    if (i > 0 && i < count - 1 && pvi.CurveLength >= 0.1)
                        copy.PVIs.AddPVISymParabola(pvi.RawStation, pvi.Elevation, pvi.CurveLength);
                    else
                        copy.PVIs.AddPVI(pvi.RawStation, pvi.Elevation);
                }
                copied.Add($"{alignmentName}/{source.Name} -> {newName} ({count} PVIs)");
            }

            return JsonConvert.SerializeObject(new
            {
                success = copied.Count > 0 && errors.Count == 0,
                copied,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }
    }
}
