using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.AlignmentCmds;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Puts a symmetric vertical curve on each interior PVI of the named layout profile whose grade
    /// change reaches minGradeChangePercent, sized as create_proposed_profile sizes them: L = K × A
    /// (A in percent, K from kSag where the grade rises, kCrest where it falls), at least
    /// minCurveLengthM, and under twice the shorter adjacent tangent. A PVI that already has a
    /// curve gets the new length; PVIs below the threshold are left as they are.
    /// </summary>
    internal static class AddVerticalCurvesCommand
    {
        public static string Run(Transaction tr, Database db, string[] alignmentNames, string profileName, double kCrest, double kSag, double minCurveLengthM, double minGradeChangePercent)
        {
            var curves = new List<object>();
            var errors = new List<string>();
            int profiles = 0;

            foreach (var (alignmentName, alignment) in AlignmentCommands.ResolveAlignments(tr, db, alignmentNames, errors))
            {
                Profile profile = AlignmentCommands.FindLayoutProfile(tr, alignment, profileName);
                if (profile == null)
                {
                    errors.Add($"Layout profile '{profileName}' not found on alignment '{alignmentName}'.");
                    continue;
                }
                profile.UpgradeOpen();
                profiles++;

                // Grades come from the PVIs as they were before this run, so a curve added at one PVI
                // does not change the sizing of the next.
                var pvis = profile.PVIs.Cast<ProfilePVI>().Select(p => (Station: p.RawStation, Elevation: p.Elevation)).ToList();
                for (int i = 1; i < pvis.Count - 1; i++)
                {
                    double back = pvis[i].Station - pvis[i - 1].Station;
                    double ahead = pvis[i + 1].Station - pvis[i].Station;
                    if (back < 0.001 || ahead < 0.001) continue;
                    double gradeIn = (pvis[i].Elevation - pvis[i - 1].Elevation) / back * 100.0;
                    double gradeOut = (pvis[i + 1].Elevation - pvis[i].Elevation) / ahead * 100.0;
                    double gradeChange = Math.Abs(gradeOut - gradeIn);
                    if (gradeChange < minGradeChangePercent) continue;
                    bool sag = gradeOut > gradeIn;
                    double k = sag ? kSag : kCrest;
                    double length = Math.Max(minCurveLengthM, Math.Round(k * gradeChange, 3));
                    length = Math.Min(length, Math.Round(Math.Min(back * 2.0 - 0.001, ahead * 2.0 - 0.001), 3));
                    if (length < 0.1) continue;

                    // The PVI is taken out and put back with its curve; stations keep the PVIs in
                    // order, so index i is the same PVI again.
                    profile.PVIs.RemoveAt(i);
                    profile.PVIs.AddPVISymParabola(pvis[i].Station, pvis[i].Elevation, length);
                    curves.Add(new
                    {
                        alignment = alignmentName,
                        profile = profile.Name,
                        station = Math.Round(pvis[i].Station, 3),
                        type = sag ? "sag" : "crest",
                        gradeChangePercent = Math.Round(gradeChange, 3),
                        k,
                        length
                    });
                }
            }

            return JsonConvert.SerializeObject(new
            {
                success = profiles > 0 && errors.Count == 0,
                curveCount = curves.Count,
                curves,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }
    }
}
