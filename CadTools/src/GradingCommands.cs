/*
 * Estimates earthwork cut and fill along a Civil 3D alignment by sampling a design profile against
 * a TIN ground surface, and can raise or lower that profile by a vertical shift supplied from
 * outside. Both public report builders first call ResolveRequest to turn JSON names into object
 * ids and a station range. ComputeVolumes then walks the stations from BuildStations, reads design
 * elevation from the profile PVIs and ground elevation from the surface, and sums average-end-area
 * volumes over a fixed swath width. The optimization report works in two rounds: without
 * serverShiftM it returns a sampled envelope for an external solver, and with it, it compares
 * volumes before and after the shift and can write the shift into the profile. Each helper opens
 * its own transaction on the active database and reopens objects by id, so the only thing carried
 * between calls is the SectionRequest values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;

namespace CadTools
{
    internal sealed class GradingCommands
    {
        /// <summary>
        /// Rounds cut, fill and net volumes to two decimals and lists at most the first 50 samples.
        /// sample_stations and the note count only stations where the surface returned an
        /// elevation, and balance_required is true for any nonzero net, however small.
        /// </summary>
        public object BuildCutFillReport(JObject e)
        {
            SectionRequest request = ResolveRequest(e);
            // A shift of 0.0 measures the profile exactly as it is stored.
            VolumeResult result = ComputeVolumes(request, 0.0);
            return new {
                ok = true,
                op = "analyze_cut_fill",
                alignment = request.AlignmentName,
                profile = request.ProfileName,
                surface = request.SurfaceName,
                station_start = request.StationStart,
                station_end = request.StationEnd,
                sample_interval_m = request.SampleInterval,
                swath_width_m = request.SwathWidth,
                cut_volume_m3 = Math.Round(result.CutVolume, 2),
                fill_volume_m3 = Math.Round(result.FillVolume, 2),
                net_volume_m3 = Math.Round(result.NetVolume, 2),
                balance_required = Math.Abs(result.NetVolume) > 0.0,
                sample_stations = result.Samples.Count,
                volume_breakdown = Enumerable.Select(Enumerable.Take(result.Samples, 50), (SectionSample m) => new {
                    station = Math.Round(m.Station, 3),
                    ground_elevation = Math.Round(m.GroundElevation, 3),
                    design_elevation = Math.Round(m.DesignElevation, 3),
                    cut_depth = Math.Round(m.CutDepth, 3),
                    fill_depth = Math.Round(m.FillDepth, 3)
                }),
                note = ((result.Samples.Count > 50) ? ("Showing first 50 of " + result.Samples.Count + " samples.") : null)
            };
        }

        /// <summary>
        /// Optional inputs default to target net 0, max shift 5 m, tolerance 1 m³ and apply false.
        /// maxShift and tolerance are only handed back in the awaiting response, for the external
        /// solver to use.
        /// </summary>
        public object BuildOptimizeGradingReport(JObject e)
        {
            SectionRequest request = ResolveRequest(e);
            double targetNet = JsonArgs.GetDouble(e, "targetNetVolumeM3").GetValueOrDefault();
            double maxShift = JsonArgs.GetDouble(e, "maxVerticalShiftM").GetValueOrDefault(5.0);
            bool apply = JsonArgs.GetBool(e, "apply", false);
            double tolerance = JsonArgs.GetDouble(e, "volumeToleranceM3").GetValueOrDefault(1.0);
            // Unshifted volumes, used as the baseline for the before summary and for
            // net_error_improvement_m3.
            VolumeResult before = ComputeVolumes(request, 0.0);
            double? serverShift = JsonArgs.GetDouble(e, "serverShiftM");
            // Without serverShiftM nothing is computed locally beyond the baseline; the caller
            // gets the sampled envelope and must call again with the shift.
            if (!serverShift.HasValue)
                return new
                {
                    ok = false,
                    op = "optimize_grading",
                    status = "awaiting_server_shift",
                    message = "Vertical-shift optimization runs on the server. Call geometry op 'grading.optimize_shift' with the envelope, then re-run with serverShiftM.",
                    envelope = SampleProfileEnvelope(request),
                    target_net_m3 = targetNet,
                    max_vertical_shift_m = maxShift,
                    tolerance_m3 = tolerance,
                    swath_width_m = request.SwathWidth
                };
            double shiftM = serverShift.Value;
            // Trial volumes with the shift added in memory only; the profile itself is not edited
            // here.
            VolumeResult after = ComputeVolumes(request, shiftM);
            bool applied = false;
            // Shifts of 1E-06 m or less are not written, so applied stays false for them.
            if (apply && Math.Abs(shiftM) > 1E-06)
            {
                using (Transaction transaction = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
                {
                    ShiftProfile((Profile)transaction.GetObject(request.ProfileId, OpenMode.ForWrite), shiftM);
                    transaction.Commit();
                    applied = true;
                    // Recomputing with 0.0 after the commit reads the shift from the edited
                    // profile, instead of adding it a second time on top.
                    after = ComputeVolumes(request, 0.0);
                }
            }
            // net_error_improvement_m3 is how much closer the net got to the target. For example,
            // a before net of 120, an after net of 10 and a target of 0 give 120 − 10 = 110; a
            // negative value means the shift moved the net away from the target.
            return new
            {
                ok = true,
                op = "optimize_grading",
                alignment = request.AlignmentName,
                profile = request.ProfileName,
                surface = request.SurfaceName,
                station_start = request.StationStart,
                station_end = request.StationEnd,
                swath_width_m = request.SwathWidth,
                target_net_m3 = targetNet,
                shift_m = Math.Round(shiftM, 4),
                applied = applied,
                before = Summarize(before),
                after = Summarize(after),
                net_error_improvement_m3 = Math.Round(Math.Abs(before.NetVolume - targetNet) - Math.Abs(after.NetVolume - targetNet), 2),
                next_steps = (applied ? new string[2]
                {
          "Run c3d.fix_profile_view_elevation_range",
          "Run c3d.add_vertical_curves for design speed"
                } : new string[2]
                {
          "Re-run with apply:true to shift FG profile",
          "Or use c3d.edit_profile raise_between over full alignment range"
                })
            };
        }

        /// <summary>
        /// Keeps only the three totals, each rounded to two decimals, and drops the per-station
        /// samples.
        /// </summary>
        private static VolumeSummary Summarize(VolumeResult e)
        {
            return new VolumeSummary
            {
                CutVolume = Math.Round(e.CutVolume, 2),
                FillVolume = Math.Round(e.FillVolume, 2),
                NetVolume = Math.Round(e.NetVolume, 2)
            };
        }

        /// <summary>
        /// Samples the same stations as ComputeVolumes but with no shift, returning parallel lists
        /// for an external optimizer.
        /// </summary>
        private static object SampleProfileEnvelope(SectionRequest e)
        {
            using Transaction transaction = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            Alignment alignment = (Alignment)transaction.GetObject(e.AlignmentId, OpenMode.ForRead);
            Profile profile = (Profile)transaction.GetObject(e.ProfileId, OpenMode.ForRead);
            TinSurface surface = (TinSurface)transaction.GetObject(e.SurfaceId, OpenMode.ForRead);
            List<double> stations = BuildStations(e.StationStart, e.StationEnd, e.SampleInterval);
            List<double> stationValues = new List<double>();
            List<double> designElevations = new List<double>();
            List<object> surfaceElevations = new List<object>();
            foreach (double station in stations)
            {
                double designElevation = ProfileElevationAt(profile, station);
                double? surfaceElevation = SurfaceElevationAt(alignment, surface, station);
                stationValues.Add(Math.Round(station, 3));
                designElevations.Add(Math.Round(designElevation, 3));
                // A station with no ground elevation keeps a null entry, so the three lists stay
                // aligned index by index.
                surfaceElevations.Add(surfaceElevation.HasValue ? (object)Math.Round(surfaceElevation.Value, 3) : null);
            }
            transaction.Commit();
            return new
            {
                stations = stationValues,
                fg_elevations = designElevations,
                surface_elevations = surfaceElevations,
                swath_width_m = e.SwathWidth
            };
        }

        /// <summary>
        /// Adds x to every PVI elevation, moving the whole profile up or down without changing its
        /// grades. The caller must open the profile ForWrite inside a transaction and commit it.
        /// </summary>
        private static void ShiftProfile(Profile e, double x)
        {
            for (int index = 0; index < e.PVIs.Count; ++index)
                e.PVIs[index].Elevation += x;
        }

        /// <summary>
        /// x is a trial vertical shift in metres, added to every design elevation; pass 0.0 for the
        /// profile as stored.
        /// </summary>
        private static VolumeResult ComputeVolumes(SectionRequest e, double x)
        {
            using Transaction transaction = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            Alignment alignment = (Alignment)transaction.GetObject(e.AlignmentId, OpenMode.ForRead);
            Profile profile = (Profile)transaction.GetObject(e.ProfileId, OpenMode.ForRead);
            TinSurface surface = (TinSurface)transaction.GetObject(e.SurfaceId, OpenMode.ForRead);
            List<double> stations = BuildStations(e.StationStart, e.StationEnd, e.SampleInterval);
            List<SectionSample> samples = new List<SectionSample>();
            foreach (double station in stations)
            {
                // Adding x here lets a shift be evaluated without modifying the profile object.
                double designElevation = ProfileElevationAt(profile, station) + x;
                double? surfaceElevation = SurfaceElevationAt(alignment, surface, station);
                // Stations without a ground elevation are dropped, so the retained samples on each
                // side of a gap form one longer trapezoid across it.
                if (surfaceElevation.HasValue)
                    samples.Add(new SectionSample()
                    {
                        Station = station,
                        DesignElevation = designElevation,
                        GroundElevation = surfaceElevation.Value,
                        CutDepth = Math.Max(0.0, surfaceElevation.Value - designElevation),
                        FillDepth = Math.Max(0.0, designElevation - surfaceElevation.Value)
                    });
            }
            double cutVolume = 0.0;
            double fillVolume = 0.0;
            // Each step pairs a retained sample with the one before it, so fewer than two samples
            // give zero volumes.
            for (int index = 1; index < samples.Count; ++index)
            {
                SectionSample previous = samples[index - 1];
                SectionSample current = samples[index];
                double length = current.Station - previous.Station;
                // Zero-length spans would add nothing, so they are skipped.
                if (length > 0.0)
                {
                    // Average end area times length, where each end area is swath width times
                    // depth. With a 12 m swath, cut depths of 1.0 and 2.0 and a 10 m span, this
                    // adds 12 × 1.5 × 10 = 180 m³.
                    cutVolume += e.SwathWidth * (previous.CutDepth + current.CutDepth) / 2.0 * length;
                    fillVolume += e.SwathWidth * (previous.FillDepth + current.FillDepth) / 2.0 * length;
                }
            }
            transaction.Commit();
            // Net is fill minus cut, so a positive net means more fill than cut.
            return new VolumeResult()
            {
                CutVolume = cutVolume,
                FillVolume = fillVolume,
                NetVolume = fillVolume - cutVolume,
                Samples = samples
            };
        }

        /// <summary>
        /// Resolves names to ids and reads the station range and sampling parameters. It throws if
        /// the alignment name is missing, if no match is found, or if the range is empty.
        /// </summary>
        private static SectionRequest ResolveRequest(JObject e)
        {
            string alignmentName = JsonArgs.GetString(e, "alignmentName") ?? throw new ArgumentException("alignmentName required");
            // The profile and surface each take a second argument name as a fallback, then the
            // fixed defaults shown.
            string profileName = JsonArgs.GetString(e, "profileName") ?? JsonArgs.GetString(e, "proposedProfileName") ?? "FG";
            string surfaceName = JsonArgs.GetString(e, "surfaceName") ?? JsonArgs.GetString(e, "existingGroundSurface") ?? "Surface1";
            using Transaction transaction = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            CivilDocument activeDocument = CivilApplication.ActiveDocument;
            ObjectId alignmentId = ObjectId.Null;
            // The first alignment whose name matches, ignoring case, is used; later duplicates are
            // never considered.
            foreach (ObjectId candidateId in activeDocument.GetAlignmentIds())
            {
                if (transaction.GetObject(candidateId, OpenMode.ForRead) is Alignment candidate && ((CivilEntity)candidate).Name.Equals(alignmentName, StringComparison.OrdinalIgnoreCase))
                {
                    alignmentId = candidateId;
                    break;
                }
            }
            if (alignmentId.IsNull)
                throw new InvalidOperationException("Alignment '" + alignmentName + "' not found.");
            Alignment alignment = (Alignment)transaction.GetObject(alignmentId, OpenMode.ForRead);
            ObjectId profileId = ObjectId.Null;
            // The profile is looked up only among the profiles of the matched alignment.
            foreach (ObjectId candidateId in alignment.GetProfileIds())
            {
                if (transaction.GetObject(candidateId, OpenMode.ForRead) is Profile profile && ((CivilEntity)profile).Name.Equals(profileName, StringComparison.OrdinalIgnoreCase))
                {
                    profileId = candidateId;
                    break;
                }
            }
            if (profileId.IsNull)
                throw new InvalidOperationException($"Profile '{profileName}' not found on '{alignmentName}'.");
            ObjectId surfaceId = ObjectId.Null;
            foreach (ObjectId candidateId in activeDocument.GetSurfaceIds())
            {
                // Only TIN surfaces can match, so a surface of another type with the same name is
                // skipped.
                if (transaction.GetObject(candidateId, OpenMode.ForRead) is TinSurface tinSurface && ((CivilEntity)tinSurface).Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase))
                {
                    surfaceId = candidateId;
                    break;
                }
            }
            if (surfaceId.IsNull)
                throw new InvalidOperationException("Surface '" + surfaceName + "' not found.");
            double? stationArg = JsonArgs.GetDouble(e, "stationStart");
            // A missing start or end station falls back to the alignment's own start or end
            // station.
            double stationStart = stationArg.HasValue ? stationArg.GetValueOrDefault() : alignment.StartingStation;
            stationArg = JsonArgs.GetDouble(e, "stationEnd");
            double stationEnd = stationArg.HasValue ? stationArg.GetValueOrDefault() : alignment.EndingStation;
            // Equal or reversed stations are rejected, so BuildStations always gets a start below
            // its end.
            if (stationEnd <= stationStart)
                throw new InvalidOperationException($"Invalid station range {stationStart}–{stationEnd}.");
            transaction.Commit();
            return new SectionRequest()
            {
                AlignmentName = alignmentName,
                ProfileName = profileName,
                SurfaceName = surfaceName,
                AlignmentId = alignmentId,
                ProfileId = profileId,
                SurfaceId = surfaceId,
                StationStart = stationStart,
                StationEnd = stationEnd,
                SampleInterval = Math.Max(1.0, JsonArgs.GetDouble(e, "sampleIntervalM").GetValueOrDefault(10.0)),
                SwathWidth = Math.Max(1.0, JsonArgs.GetDouble(e, "swathWidthM").GetValueOrDefault(12.0))
            };
        }

        /// <summary>
        /// Steps from e by y and clamps each station to x, then appends x if the last station stops
        /// short of it. For example, e=0, x=25 and y=10 give 0, 10, 20 and then 25.
        /// </summary>
        private static List<double> BuildStations(double e, double x, double y)
        {
            List<double> stations = new List<double>();
            // The 0.001 slack keeps an end station reached through float accumulation, such as
            // 19.9999999 for x=20.
            for (double station = e; station <= x + 0.001; station += y)
                stations.Add(Math.Min(station, x));
            // Differences up to 0.01 count as already reaching the end, so the end station is not
            // repeated.
            if (stations.Count == 0 || Math.Abs(stations[stations.Count - 1] - x) > 0.01)
                stations.Add(x);
            return stations;
        }

        /// <summary>
        /// Interpolates in a straight line between the PVIs that bracket station x, using
        /// RawStation. The loop relies on the PVIs being in ascending station order.
        /// </summary>
        private static double ProfileElevationAt(Profile e, double x)
        {
            ProfilePVI lower = null;
            ProfilePVI upper = null;
            for (int index = 0; index < e.PVIs.Count; ++index)
            {
                ProfilePVI pvi = e.PVIs[index];
                double rawStation = pvi.RawStation;
                if (rawStation <= x)
                    lower = pvi;
                if (rawStation >= x)
                {
                    upper = pvi;
                    break;
                }
            }
            // With PVIs at 100 (elevation 50) and 200 (elevation 60), station 150 gives a ratio of
            // 0.5 and an elevation of 55. An exact PVI hit makes lower and upper the same PVI and
            // skips this branch.
            if (lower != null && upper != null && Math.Abs(upper.RawStation - lower.RawStation) > 1E-06)
            {
                double ratio = (x - lower.RawStation) / (upper.RawStation - lower.RawStation);
                return lower.Elevation + ratio * (upper.Elevation - lower.Elevation);
            }
            // Past the last PVI, the last elevation is held flat; before the first PVI, the first
            // elevation is used.
            if (lower != null)
                return lower.Elevation;
            if (upper != null)
                return upper.Elevation;
            // Reached only when the profile has no PVIs.
            throw new InvalidOperationException($"No profile elevation at station {x:F3}.");
        }

        /// <summary>
        /// Returns the ground elevation on the alignment centerline at station y, or null when the
        /// surface lookup fails.
        /// </summary>
        private static double? SurfaceElevationAt(Alignment e, TinSurface x, double y)
        {
            double easting = 0.0;
            double northing = 0.0;
            // Offset 0.0 places the point on the alignment itself.
            e.PointLocation(y, 0.0, ref easting, ref northing);
            try
            {
                return new double?(((CivilSurface)x).FindElevationAtXY(easting, northing));
            }
            catch
            {
                return new double?();
            }
        }

        /// <summary>
        /// Carries ids resolved once by ResolveRequest; each helper reopens these objects in its
        /// own transaction.
        /// </summary>
        private sealed class SectionRequest
        {
            public string AlignmentName { get; set; } = "";
            public string ProfileName { get; set; } = "";
            public string SurfaceName { get; set; } = "";
            public ObjectId AlignmentId { get; set; }
            public ObjectId ProfileId { get; set; }
            public ObjectId SurfaceId { get; set; }
            public double StationStart { get; set; }
            public double StationEnd { get; set; }
            public double SampleInterval { get; set; }
            public double SwathWidth { get; set; }
        }

        private sealed class VolumeResult
        {
            public double CutVolume { get; set; }
            public double FillVolume { get; set; }
            public double NetVolume { get; set; }
            /// <summary>
            /// Holds only the stations where ground elevation was found, in ascending station
            /// order.
            /// </summary>
            public List<SectionSample> Samples { get; set; } = new List<SectionSample>();
        }

        private sealed class SectionSample
        {
            public double Station { get; set; }
            public double DesignElevation { get; set; }
            public double GroundElevation { get; set; }
            /// <summary>
            /// At most one of CutDepth and FillDepth is nonzero; both are zero where ground and
            /// design are equal.
            /// </summary>
            public double CutDepth { get; set; }
            public double FillDepth { get; set; }
        }

        private sealed class VolumeSummary
        {
            public double CutVolume { get; set; }
            public double FillVolume { get; set; }
            public double NetVolume { get; set; }
        }
    }
}
