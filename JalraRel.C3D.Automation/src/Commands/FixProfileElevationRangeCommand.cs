using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.AlignmentCmds;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Keeps the PVIs of a layout profile within its clearance range above the surface: a PVI lower
    /// than surface + minOffsetM is raised to it, one higher than surface + maxOffsetM is lowered to
    /// it. The range follows design_profile: minOffsetM 0.30 and maxOffsetM minOffsetM + 0.5 by
    /// default, in drawing units, a maxOffsetM of zero or less meaning no upper bound. stationStart
    /// and stationEnd, when given, limit the PVIs moved. Afterwards the profile is checked against the
    /// range every checkIntervalM (5 by default, at least 1) and what is still outside is reported.
    /// The surface is surfaceName, or the drawing's first surface.
    /// </summary>
    internal static class FixProfileElevationRangeCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var adjusted = new List<object>();
            var violations = new List<object>();
            var errors = new List<string>();
            string profileName = req.ProfileName.Trim();
            string[] alignmentNames = req.AlignmentNames != null && req.AlignmentNames.Length > 0 ? req.AlignmentNames : new[] { req.AlignmentName };

            var u = DrawingUnitsHelper.GetUnitType(db);
            double minOffset = DrawingUnitsHelper.Scale(req.MinOffsetM ?? 0.30, u);
            double? maxOffset = req.MaxOffsetM.HasValue ? DrawingUnitsHelper.Scale(req.MaxOffsetM.Value, u) : minOffset + DrawingUnitsHelper.Scale(0.5, u);
            if (maxOffset <= 0) maxOffset = null;
            if (maxOffset.HasValue && maxOffset.Value <= minOffset)
                return Fail($"maxOffsetM ({maxOffset.Value}) must be greater than minOffsetM ({minOffset}).");
            double checkInterval = req.CheckIntervalM.HasValue ? Math.Max(DrawingUnitsHelper.Scale(req.CheckIntervalM.Value, u), 1.0) : DrawingUnitsHelper.Scale(5.0, u);
            double from = Math.Min(req.StationStart ?? double.MinValue, req.StationEnd ?? double.MaxValue);
            double to = Math.Max(req.StationStart ?? double.MinValue, req.StationEnd ?? double.MaxValue);

            Autodesk.Civil.DatabaseServices.Surface surface = null;
            foreach (ObjectId id in CivilDocument.GetCivilDocument(db).GetSurfaceIds())
            {
                var s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                if (s != null && (string.IsNullOrWhiteSpace(req.SurfaceName) || string.Equals(s.Name, req.SurfaceName.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    surface = s;
                    break;
                }
            }
            if (surface == null)
                return Fail(string.IsNullOrWhiteSpace(req.SurfaceName) ? "No surface in the drawing." : $"Surface '{req.SurfaceName}' not found.");

            foreach (var (alignmentName, alignment) in AlignmentCommands.ResolveAlignments(tr, db, alignmentNames, errors))
            {
                Profile profile = AlignmentCommands.FindLayoutProfile(tr, alignment, profileName);
                if (profile == null)
                {
                    errors.Add($"Layout profile '{profileName}' not found on alignment '{alignmentName}'.");
                    continue;
                }
                profile.UpgradeOpen();

                // Ground under the alignment at a station; null where the surface is not.
                double? Ground(double station)
                {
                    try
                    {
                        double x = 0, y = 0;
                        alignment.PointLocation(station, 0.0, ref x, ref y);
                        return surface.FindElevationAtXY(x, y);
                    }
                    catch { return null; }
                }

                foreach (ProfilePVI pvi in profile.PVIs)
                {
                    double station = pvi.RawStation;
                    if (station < from - 0.001 || station > to + 0.001) continue;
                    double? ground = Ground(station);
                    if (!ground.HasValue) continue;
                    double elevation = pvi.Elevation;
                    double target = elevation < ground.Value + minOffset ? ground.Value + minOffset
                        : maxOffset.HasValue && elevation > ground.Value + maxOffset.Value ? ground.Value + maxOffset.Value
                        : elevation;
                    if (Math.Abs(target - elevation) < 0.0005) continue;
                    pvi.Elevation = Math.Round(target, 3);
                    adjusted.Add(new { alignment = alignmentName, station = Math.Round(station, 3), from = Math.Round(elevation, 3), to = Math.Round(target, 3), surface = Math.Round(ground.Value, 3) });
                }

                // Between the PVIs the grades can still cross the range; those stations are reported.
                double start = Math.Max(profile.StartingStation, from), end = Math.Min(profile.EndingStation, to);
                for (double station = start; station <= end + 1e-9; station += checkInterval)
                {
                    double? ground = Ground(station);
                    if (!ground.HasValue) continue;
                    double clearance = profile.ElevationAt(station) - ground.Value;
                    // The same 0.05 tolerance as design_profile's clearance check.
                    bool low = clearance < minOffset - 0.05;
                    bool high = maxOffset.HasValue && clearance > maxOffset.Value + 0.05;
                    if (low || high)
                        violations.Add(new { alignment = alignmentName, station = Math.Round(station, 3), clearance = Math.Round(clearance, 3), issue = low ? "below_min" : "above_max" });
                }
            }

            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0,
                profileName,
                surface = surface.Name,
                minOffsetM = minOffset,
                maxOffsetM = maxOffset,
                adjusted,
                violations,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        private static string Fail(string message) =>
            JsonConvert.SerializeObject(new { success = false, errors = new[] { message } });
    }
}
