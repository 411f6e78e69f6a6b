/*
 * Estimates earthwork between a proposed profile and a TIN surface along an alignment, and can
 * shift the profile vertically to move the net volume toward a target. Both public methods first
 * turn argument names into object ids through ResolveContext. They then call SampleCutFill, which
 * walks a shared station list, pairs profile and surface elevations at each station and integrates
 * cut and fill over a fixed swath width. The shift is not computed here: OptimizeGrading returns
 * an elevation envelope until the caller supplies serverShiftM. Each helper opens and commits its
 * own transaction, so only the resolved ids carry between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace App.SweptPath
{
    /// <summary>
    /// C3D grading: measure profile cut/fill to TIN surface; apply a vertical shift toward a target net volume.
    /// </summary>
    internal sealed class CutFillAnalysis
    {
        /// <summary>
        /// Samples at zero shift, so the figures describe the profile as stored. NetVolume is fill
        /// minus cut, so isNetCut is true when cut exceeds fill. The response lists only the first
        /// 50 stations, while sampleCount reports all of them.
        /// </summary>
        public object AnalyzeCutFill(JObject args)
        {
            var ctx = ResolveContext(args);
            var stats = SampleCutFill(ctx, 0);

            return new
            {
                success = true,
                action = "analyze_cut_fill",
                alignment = ctx.AlignmentName,
                profile = ctx.ProfileName,
                tinSurface = ctx.SurfaceName,
                stationStart = ctx.StartStation,
                stationEnd = ctx.EndStation,
                sampleIntervalM = ctx.SampleInterval,
                swathWidthM = ctx.SwathWidth,
                cutVolumeM3 = Math.Round(stats.TotalCut, 2),
                fillVolumeM3 = Math.Round(stats.TotalFill, 2),
                netVolumeM3 = Math.Round(stats.NetVolume, 2),
                isNetCut = stats.NetVolume < 0,
                sampleCount = stats.Samples.Count,
                samples = stats.Samples.Take(50).Select(s => new
                {
                    station = Math.Round(s.Station, 3),
                    surfaceElevation = Math.Round(s.SurfaceElevation, 3),
                    fgElevation = Math.Round(s.ProfileElevation, 3),
                    cutHeight = Math.Round(s.CutHeight, 3),
                    fillHeight = Math.Round(s.FillHeight, 3)
                }),
                note = stats.Samples.Count > 50 ? $"Showing first 50 of {stats.Samples.Count} samples." : null
            };
        }

        /// <summary>
        /// Works in two passes. Without serverShiftM it returns the envelope and the requested
        /// limits with success false; with it, it evaluates that shift. maxVerticalShiftM and
        /// volumeToleranceM3 are only passed back in the first response, and the supplied shift is
        /// used as given.
        /// </summary>
        public object OptimizeGrading(JObject args)
        {
            var ctx = ResolveContext(args);
            double targetVol = JsonArgs.GetDouble(args, "targetNetVolumeM3") ?? 0;
            double maxShift = JsonArgs.GetDouble(args, "maxVerticalShiftM") ?? 5;
            bool apply = JsonArgs.GetBool(args, "apply", false);
            double tolerance = JsonArgs.GetDouble(args, "volumeToleranceM3") ?? 1.0;

            // Sampled at zero shift before any write, so the before/after comparison is against
            // the profile as it was.
            var baseline = SampleCutFill(ctx, 0);

            double? serverShift = JsonArgs.GetDouble(args, "serverShiftM");
            if (!serverShift.HasValue)
            {
                return new
                {
                    success = false,
                    action = "optimize_grading",
                    error = "awaiting_server_shift",
                    message = "Vertical-shift optimization runs on the server. Call geometry op 'grading.optimize_shift' with the envelope, then re-run with serverShiftM.",
                    envelope = BuildEnvelope(ctx),
                    targetNetVolumeM3 = targetVol,
                    maxVerticalShiftM = maxShift,
                    volumeToleranceM3 = tolerance,
                    swathWidthM = ctx.SwathWidth
                };
            }

            double bestShift = serverShift.Value;
            var afterShift = SampleCutFill(ctx, bestShift);
            bool applied = false;

            // Shifts of 1e-6 m or less count as no change. They skip the write transaction and
            // leave applied false.
            if (apply && Math.Abs(bestShift) > 1e-6)
            {
                using var tr = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
                // The profile must be opened ForWrite so ShiftProfileFgPVIs can edit it; nothing
                // persists unless Commit runs.
                var prof = (Profile)tr.GetObject(ctx.ProfileId, OpenMode.ForWrite);
                ShiftProfileFgPVIs(prof, bestShift);
                tr.Commit();
                applied = true;
                // Resamples with zero shift because the profile now carries the shift, and passing
                // bestShift again would count it twice.
                afterShift = SampleCutFill(ctx, 0);
            }

            // volumeErrorImproved is the drop in distance from the target. With target 0, baseline
            // net 300 and shifted net -50, it is 300 - 50 = 250; a negative value means the shift
            // moved further from the target.
            return new
            {
                success = true,
                action = "optimize_grading",
                alignment = ctx.AlignmentName,
                profile = ctx.ProfileName,
                tinSurface = ctx.SurfaceName,
                stationStart = ctx.StartStation,
                stationEnd = ctx.EndStation,
                swathWidthM = ctx.SwathWidth,
                targetNetVolumeM3 = targetVol,
                serverShiftM = Math.Round(bestShift, 4),
                applied,
                beforeOptimization = ToSummary(baseline),
                afterOptimization = ToSummary(afterShift),
                volumeErrorImproved = Math.Round(Math.Abs(baseline.NetVolume - targetVol) - Math.Abs(afterShift.NetVolume - targetVol), 2),
                recommendedNextSteps = applied
                    ? new[] { "Run c3d.fix_profile_view_elevation_range", "Run c3d.add_vertical_curves for design speed" }
                    : new[] { "Re-run with apply:true to shift FG profile", "Or use c3d.edit_profile raise_between over full alignment range" }
            };
        }

        /// <summary>
        /// Rounds the totals to two decimals for the response and leaves out the per-station
        /// samples.
        /// </summary>
        private static VolumeSummary ToSummary(VolumeResult r) => new VolumeSummary
        {
            CutVolume = Math.Round(r.TotalCut, 2),
            FillVolume = Math.Round(r.TotalFill, 2),
            NetVolume = Math.Round(r.NetVolume, 2)
        };

        /// <summary>
        /// Builds the station, profile and surface arrays for the external shift computation, with
        /// profile elevations unshifted. Unlike SampleCutFill, it keeps stations where the surface
        /// gives no elevation and writes null there. The three lists therefore stay the same length
        /// and line up by index.
        /// </summary>
        private static object BuildEnvelope(AnalysisInput ctx)
        {
            using var tr = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            var alignment = (Alignment)tr.GetObject(ctx.AlignmentId, OpenMode.ForRead);
            var profile = (Profile)tr.GetObject(ctx.ProfileId, OpenMode.ForRead);
            var surface = (TinSurface)tr.GetObject(ctx.SurfaceId, OpenMode.ForRead);

            var stations = BuildStationList(ctx.StartStation, ctx.EndStation, ctx.SampleInterval);
            var stationValues = new List<double>();
            var fgElevations = new List<double>();
            var tinElevations = new List<object>();

            foreach (var sta in stations)
            {
                double fgElev = GetProfileElevationAtStation(profile, sta);
                double? tinElev = SampleSurfaceElevation(alignment, surface, sta);
                stationValues.Add(Math.Round(sta, 3));
                fgElevations.Add(Math.Round(fgElev, 3));
                tinElevations.Add(tinElev.HasValue ? (object)Math.Round(tinElev.Value, 3) : null);
            }

            tr.Commit();
            return new
            {
                stations = stationValues,
                fgElevations,
                tinElevations,
                swathWidthM = ctx.SwathWidth
            };
        }

        /// <summary>
        /// The caller must pass a profile opened ForWrite inside an open transaction. Adding the
        /// same delta to every PVI moves the whole profile uniformly and keeps the grades between
        /// PVIs.
        /// </summary>
        private static void ShiftProfileFgPVIs(Profile profile, double deltaElevation)
        {
            // Edit PVI elevations in place.
            for (int i = 0; i < profile.PVIs.Count; i++)
                profile.PVIs[i].Elevation += deltaElevation;
        }

        /// <summary>
        /// fgShiftM is added only to the sampled elevations, so a trial shift can be evaluated
        /// without touching the drawing; all objects are opened ForRead.
        /// </summary>
        private static VolumeResult SampleCutFill(AnalysisInput ctx, double fgShiftM)
        {
            using var tr = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            var alignment = (Alignment)tr.GetObject(ctx.AlignmentId, OpenMode.ForRead);
            var profile = (Profile)tr.GetObject(ctx.ProfileId, OpenMode.ForRead);
            var surface = (TinSurface)tr.GetObject(ctx.SurfaceId, OpenMode.ForRead);

            var stations = BuildStationList(ctx.StartStation, ctx.EndStation, ctx.SampleInterval);
            var samples = new List<StationSample>();

            foreach (var sta in stations)
            {
                // Ground above the profile is stored as cut and ground below it as fill, so the
                // sign here decides which total each station feeds.
                double fgElev = GetProfileElevationAtStation(profile, sta) + fgShiftM;
                double? tinElev = SampleSurfaceElevation(alignment, surface, sta);
                // Stations where the surface gives no elevation are dropped, so the next segment
                // spans the gap between the remaining neighbours.
                if (tinElev == null) continue;

                // At most one of cut and fill is nonzero at a station, and equal elevations give
                // zero for both.
                double cut = Math.Max(0, tinElev.Value - fgElev);
                double fill = Math.Max(0, fgElev - tinElev.Value);
                samples.Add(new StationSample { Station = sta, ProfileElevation = fgElev, SurfaceElevation = tinElev.Value, CutHeight = cut, FillHeight = fill });
            }

            double cutVol = 0, fillVol = 0;
            // Uses the trapezoid rule per segment: swath width times mean height times segment
            // length. With width 12, cut heights 1 and 3 and a 10 m segment, cut grows by 12 × 2 ×
            // 10 = 240 m³. Fewer than two samples leaves both volumes at zero.
            for (int i = 1; i < samples.Count; i++)
            {
                var prev = samples[i - 1];
                var next = samples[i];
                double len = next.Station - prev.Station;
                // Zero-length segments would add nothing and are skipped.
                if (len <= 0) continue;
                cutVol += ctx.SwathWidth * (prev.CutHeight + next.CutHeight) / 2 * len;
                fillVol += ctx.SwathWidth * (prev.FillHeight + next.FillHeight) / 2 * len;
            }

            tr.Commit();
            // A positive NetVolume means fill exceeds cut; AnalyzeCutFill tests for a negative
            // value to report net cut.
            return new VolumeResult
            {
                TotalCut = cutVol,
                TotalFill = fillVol,
                NetVolume = fillVol - cutVol,
                Samples = samples
            };
        }

        /// <summary>
        /// Matches alignment, profile and surface names case-insensitively and takes the first
        /// match. Profile and surface fall back to alternate argument keys and then to the names FG
        /// and Surface1; only the alignment name is mandatory.
        /// </summary>
        private static AnalysisInput ResolveContext(JObject args)
        {
            string alignmentName = JsonArgs.GetString(args, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            string profileName = JsonArgs.GetString(args, "profileName") ?? JsonArgs.GetString(args, "proposedProfileName") ?? "FG";
            string surfaceName = JsonArgs.GetString(args, "surfaceName") ?? JsonArgs.GetString(args, "existingGroundSurface") ?? "Surface1";

            using var tr = DrawingContext.GetDatabase().TransactionManager.StartTransaction();

            var civilDoc = CivilApplication.ActiveDocument;
            ObjectId alignmentId = ObjectId.Null;
            foreach (ObjectId aid in civilDoc.GetAlignmentIds())
            {
                var al = tr.GetObject(aid, OpenMode.ForRead) as Alignment;
                if (al != null && al.Name.Equals(alignmentName, StringComparison.OrdinalIgnoreCase))
                {
                    alignmentId = aid;
                    break;
                }
            }
            // Each lookup that finds nothing throws, so callers never receive a Null id.
            if (alignmentId.IsNull)
                throw new InvalidOperationException($"Alignment '{alignmentName}' not found.");

            var alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForRead);
            ObjectId profileId = ObjectId.Null;
            // The profile is searched only among the profiles of the alignment just found.
            foreach (ObjectId pid in alignment.GetProfileIds())
            {
                var p = tr.GetObject(pid, OpenMode.ForRead) as Profile;
                if (p != null && p.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase))
                {
                    profileId = pid;
                    break;
                }
            }
            if (profileId.IsNull)
                throw new InvalidOperationException($"Profile '{profileName}' not found on '{alignmentName}'.");

            ObjectId surfaceId = ObjectId.Null;
            foreach (ObjectId sid in civilDoc.GetSurfaceIds())
            {
                // Surfaces that aren't TinSurface fail the cast and are skipped, even when their
                // name matches.
                var s = tr.GetObject(sid, OpenMode.ForRead) as TinSurface;
                if (s != null && s.Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    surfaceId = sid;
                    break;
                }
            }
            if (surfaceId.IsNull)
                throw new InvalidOperationException($"Surface '{surfaceName}' not found.");

            // Missing station bounds default to the alignment's full extent; an empty or reversed
            // range throws.
            double start = JsonArgs.GetDouble(args, "stationStart") ?? alignment.StartingStation;
            double end = JsonArgs.GetDouble(args, "stationEnd") ?? alignment.EndingStation;
            if (end <= start) throw new InvalidOperationException($"Invalid station range {start}–{end}.");

            tr.Commit();
            // Sample interval and swath width are held to at least 1. This also keeps
            // BuildStationList from looping forever on a zero or negative step.
            return new AnalysisInput
            {
                AlignmentName = alignmentName, ProfileName = profileName, SurfaceName = surfaceName,
                AlignmentId = alignmentId, ProfileId = profileId, SurfaceId = surfaceId,
                StartStation = start, EndStation = end,
                SampleInterval = Math.Max(1, JsonArgs.GetDouble(args, "sampleIntervalM") ?? 10),
                SwathWidth = Math.Max(1, JsonArgs.GetDouble(args, "swathWidthM") ?? 12)
            };
        }

        /// <summary>
        /// Steps from start by interval and finishes on, or within 0.01 of, end. For 0 to 25 at 10
        /// it yields 0, 10, 20 and then appends 25. The 0.001 slack and Math.Min let a step that
        /// overshoots end only through rounding land on end instead of being lost. The interval
        /// must be positive.
        /// </summary>
        private static List<double> BuildStationList(double start, double end, double interval)
        {
            var list = new List<double>();
            for (double s = start; s <= end + 0.001; s += interval)
                list.Add(Math.Min(s, end));
            if (list.Count == 0 || Math.Abs(list[list.Count - 1] - end) > 0.01)
                list.Add(end);
            return list;
        }

        /// <summary>
        /// Interpolates linearly between the last PVI at or before the station and the first PVI at
        /// or after it. The early break relies on the PVIs being in ascending station order. With
        /// PVIs at 100 (elevation 50) and 200 (elevation 60), station 130 gives t = 0.3 and
        /// elevation 53.
        /// </summary>
        private static double GetProfileElevationAtStation(Profile profile, double station)
        {
            ProfilePVI? before = null;
            ProfilePVI? after = null;
            for (int i = 0; i < profile.PVIs.Count; i++)
            {
                var pvi = profile.PVIs[i];
                double s = pvi.RawStation;
                if (s <= station) before = pvi;
                if (s >= station) { after = pvi; break; }
            }
            // A station exactly on a PVI makes before and after the same PVI. The 1e-6 check
            // avoids dividing by zero, and the code falls through to that PVI's elevation.
            if (before != null && after != null && Math.Abs(after.RawStation - before.RawStation) > 1e-6)
            {
                double t = (station - before.RawStation) / (after.RawStation - before.RawStation);
                return before.Elevation + t * (after.Elevation - before.Elevation);
            }
            // Outside the PVI range, the nearest end elevation is held flat; a profile with no
            // PVIs throws.
            if (before != null) return before.Elevation;
            if (after != null) return after.Elevation;
            throw new InvalidOperationException($"No profile elevation at station {station:F3}.");
        }

        /// <summary>
        /// Samples only the alignment centreline at offset 0; the swath width is applied later as a
        /// multiplier. Any exception from the surface lookup becomes null, so the station is
        /// skipped or reported as empty.
        /// </summary>
        private static double? SampleSurfaceElevation(Alignment alignment, TinSurface surface, double station)
        {
            double easting = 0, northing = 0;
            alignment.PointLocation(station, 0, ref easting, ref northing);
            try { return surface.FindElevationAtXY(easting, northing); }
            catch { return null; }
        }

        /// <summary>
        /// Holds the resolved names, ids and sampling settings reused by every sampling call for
        /// one request.
        /// </summary>
        private sealed class AnalysisInput
        {
            public string AlignmentName { get; set; } = "";
            public string ProfileName { get; set; } = "";
            public string SurfaceName { get; set; } = "";
            public ObjectId AlignmentId { get; set; }
            public ObjectId ProfileId { get; set; }
            public ObjectId SurfaceId { get; set; }
            public double StartStation { get; set; }
            public double EndStation { get; set; }
            public double SampleInterval { get; set; }
            public double SwathWidth { get; set; }
        }

        /// <summary>
        /// Holds unrounded totals, plus only the stations where the surface gave an elevation.
        /// </summary>
        private sealed class VolumeResult
        {
            public double TotalCut { get; set; }
            public double TotalFill { get; set; }
            public double NetVolume { get; set; }
            public List<StationSample> Samples { get; set; } = new();
        }

        /// <summary>
        /// Elevations include any trial shift. CutHeight and FillHeight are the non-negative gaps
        /// above and below the profile.
        /// </summary>
        private sealed class StationSample
        {
            public double Station { get; set; }
            public double ProfileElevation { get; set; }
            public double SurfaceElevation { get; set; }
            public double CutHeight { get; set; }
            public double FillHeight { get; set; }
        }

        /// <summary>
        /// Holds two-decimal totals, returned as the before and after blocks of OptimizeGrading.
        /// </summary>
        private sealed class VolumeSummary
        {
            public double CutVolume { get; set; }
            public double FillVolume { get; set; }
            public double NetVolume { get; set; }
        }
    }
}
