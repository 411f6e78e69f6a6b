/*
 * Estimates earthwork cut and fill between a design profile and a TIN ground surface along a Civil
 * 3D alignment, and reports or applies a vertical shift to the profile. Both public entry points
 * first resolve names from the JSON arguments into object ids. They then sample stations at a
 * fixed interval, compare the profile elevation with the surface elevation on the centerline, and
 * integrate the depths over a constant swath width with the trapezoidal rule. Each helper opens
 * its own short transaction on the active database, so the resolved ids are the only state carried
 * between calls. Grading optimization takes two calls: the first returns a sampling envelope, and
 * the second passes the returned shift back as serverShiftM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Automation.Bridge
{
	internal sealed class CutFillService
	{
		/// <summary>
		/// Volumes are summed over every sample, but the response lists at most the first 50; the
		/// note field gives the full count when the list is cut short.
		/// </summary>
		public object BuildCutFillReport(Newtonsoft.Json.Linq.JObject x)
		{
			CutFillService.AnalysisRequest request = CutFillService.ResolveRequest(x);
			// A shift of 0 measures the profile exactly as stored.
			CutFillService.VolumeResult result = CutFillService.ComputeVolumes(request, 0.0);
			// needsBalancing tests the unrounded net volume against exactly zero, so any imbalance
			// at all sets it, however small.
			return new
			{
				ok = true,
				tool = "analyze_cut_fill",
				alignment = request.AlignmentName,
				profile = request.ProfileName,
				surface = request.SurfaceName,
				stationStart = request.StationStart,
				stationEnd = request.StationEnd,
				intervalM = request.SampleInterval,
				swathM = request.SwathWidth,
				cutVolumeM3 = Math.Round(result.CutVolume, 2),
				fillVolumeM3 = Math.Round(result.FillVolume, 2),
				netVolumeM3 = Math.Round(result.NetVolume, 2),
				needsBalancing = Math.Abs(result.NetVolume) > 0.0,
				sampleCount = result.Samples.Count,
				samples = from g in result.Samples.Take(50)
				select new
				{
					// Per-sample values are rounded to 3 decimals, while the volumes above are
					// rounded to 2.
					stationM = Math.Round(g.Station, 3),
					surfaceM = Math.Round(g.GroundElevation, 3),
					profileM = Math.Round(g.DesignElevation, 3),
					cutM = Math.Round(g.CutDepth, 3),
					fillM = Math.Round(g.FillDepth, 3)
				},
				note = ((result.Samples.Count > 50) ? string.Format("Showing first 50 of {0} samples.", result.Samples.Count) : null)
			};
		}

		/// <summary>
		/// Without serverShiftM this only returns the envelope and stops. targetNetVolumeM3
		/// defaults to 0, maxVerticalShiftM to 5 and volumeToleranceM3 to 1. The last two are
		/// echoed in the waiting response but do not enter any volume computed here.
		/// </summary>
		public object OptimizeGrading(Newtonsoft.Json.Linq.JObject x)
		{
			CutFillService.AnalysisRequest request = CutFillService.ResolveRequest(x);
			double num = JsonArgs.GetDouble(x, "targetNetVolumeM3").GetValueOrDefault();
			double num2 = JsonArgs.GetDouble(x, "maxVerticalShiftM").GetValueOrDefault(5.0);
			bool b1 = JsonArgs.GetBool(x, "apply", false);
			double num3 = JsonArgs.GetDouble(x, "volumeToleranceM3").GetValueOrDefault(1.0);
			// The zero-shift baseline supplies the "before" figures and the reference for
			// netImprovementM3.
			CutFillService.VolumeResult baseline = CutFillService.ComputeVolumes(request, 0.0);
			double? num4 = JsonArgs.GetDouble(x, "serverShiftM");
			if (num4 == null)
			{
				return new
				{
					ok = false,
					tool = "optimize_grading",
					status = "awaiting_server_shift",
					message = "Vertical-shift optimization runs on the server. Call geometry op 'grading.optimize_shift' with the envelope, then re-run with serverShiftM.",
					envelope = CutFillService.BuildEnvelope(request),
					targetNetVolumeM3 = num,
					maxVerticalShiftM = num2,
					volumeToleranceM3 = num3,
					swathM = request.SwathWidth
				};
			}
			double num5 = num4.Value;
			// This is a preview: the shift is added to each sampled design elevation without
			// changing the profile.
			CutFillService.VolumeResult shifted = CutFillService.ComputeVolumes(request, num5);
			bool b2 = false;
			// Shifts within 1E-06 of zero count as no change, so nothing is written and
			// profileApplied stays false.
			if (b1 && Math.Abs(num5) > 1E-06)
			{
				using (Transaction transaction = AutoCadHost.ActiveDatabase().TransactionManager.StartTransaction())
				{
					CutFillService.ShiftProfile((Profile)transaction.GetObject(request.ProfileId, OpenMode.ForWrite), num5);
					transaction.Commit();
					b2 = true;
					// Once committed, the profile itself carries the shift, so volumes are
					// recomputed with a zero offset; passing num5 again would count the shift
					// twice.
					shifted = CutFillService.ComputeVolumes(request, 0.0);
				}
			}
			// netImprovementM3 measures how much closer the net volume came to the target. With
			// target 0, a baseline net of 500 and a shifted net of 50, it is 500 - 50 = 450. A
			// negative value means the shift moved the net away from the target.
			return new
			{
				ok = true,
				tool = "optimize_grading",
				alignment = request.AlignmentName,
				profile = request.ProfileName,
				surface = request.SurfaceName,
				stationStart = request.StationStart,
				stationEnd = request.StationEnd,
				swathM = request.SwathWidth,
				targetNetVolumeM3 = num,
				appliedShiftM = Math.Round(num5, 4),
				profileApplied = b2,
				before = CutFillService.Summarize(baseline),
				after = CutFillService.Summarize(shifted),
				netImprovementM3 = Math.Round(Math.Abs(baseline.NetVolume - num) - Math.Abs(shifted.NetVolume - num), 2),
				nextSteps = (b2 ? new string[]
				{
					"Run c3d.fix_profile_view_elevation_range",
					"Run c3d.add_vertical_curves for design speed"
				} : new string[]
				{
					"Re-run with apply:true to shift FG profile",
					"Or use c3d.edit_profile raise_between over full alignment range"
				})
			};
		}

		/// <summary>
		/// Copies the three totals rounded to 2 decimals and leaves the samples out.
		/// </summary>
		private static CutFillService.VolumeSummary Summarize(CutFillService.VolumeResult x)
		{
			CutFillService.VolumeSummary summary = new CutFillService.VolumeSummary();
			summary.CutVolume = Math.Round(x.CutVolume, 2);
			summary.FillVolume = Math.Round(x.FillVolume, 2);
			summary.NetVolume = Math.Round(x.NetVolume, 2);
			return summary;
		}

		/// <summary>
		/// Samples the same stations as ComputeVolumes but keeps stations that have no surface
		/// elevation, as null entries. This keeps the stations, profile and surface arrays
		/// index-aligned.
		/// </summary>
		private static object BuildEnvelope(CutFillService.AnalysisRequest x)
		{
			object result;
			using (Transaction transaction = AutoCadHost.ActiveDatabase().TransactionManager.StartTransaction())
			{
				Alignment alignment = (Alignment)transaction.GetObject(x.AlignmentId, OpenMode.ForRead);
				Profile profile = (Profile)transaction.GetObject(x.ProfileId, OpenMode.ForRead);
				TinSurface tinSurface = (TinSurface)transaction.GetObject(x.SurfaceId, OpenMode.ForRead);
				List<double> list = CutFillService.BuildStations(x.StationStart, x.StationEnd, x.SampleInterval);
				List<double> list2 = new List<double>();
				List<double> list3 = new List<double>();
				List<object> list4 = new List<object>();
				foreach (double num in list)
				{
					double num2 = CutFillService.GetProfileElevation(profile, num);
					double? num3 = CutFillService.GetSurfaceElevation(alignment, tinSurface, num);
					list2.Add(Math.Round(num, 3));
					list3.Add(Math.Round(num2, 3));
					list4.Add((num3 != null) ? new double?(Math.Round(num3.Value, 3)) : null);
				}
				transaction.Commit();
				result = new
				{
					stations = list2,
					profileElevations = list3,
					surfaceElevations = list4,
					swathM = x.SwathWidth
				};
			}
			return result;
		}

		/// <summary>
		/// Moves the whole profile up or down by adding y to every PVI elevation. The caller must
		/// open the profile for write and commit the transaction.
		/// </summary>
		private static void ShiftProfile(Profile x, double y)
		{
			for (int i = 0; i < x.PVIs.Count; i++)
			{
				ProfilePVI profilePVI = x.PVIs[i];
				profilePVI.Elevation = profilePVI.Elevation + y;
			}
		}

		/// <summary>
		/// y is added to every design elevation, which lets a candidate shift be tested without
		/// editing the profile.
		/// </summary>
		private static CutFillService.VolumeResult ComputeVolumes(CutFillService.AnalysisRequest x, double y)
		{
			CutFillService.VolumeResult result;
			using (Transaction transaction = AutoCadHost.ActiveDatabase().TransactionManager.StartTransaction())
			{
				Alignment alignment = (Alignment)transaction.GetObject(x.AlignmentId, OpenMode.ForRead);
				Profile profile = (Profile)transaction.GetObject(x.ProfileId, OpenMode.ForRead);
				TinSurface tinSurface = (TinSurface)transaction.GetObject(x.SurfaceId, OpenMode.ForRead);
				List<double> list = CutFillService.BuildStations(x.StationStart, x.StationEnd, x.SampleInterval);
				List<CutFillService.VolumeSample> list2 = new List<CutFillService.VolumeSample>();
				foreach (double num in list)
				{
					double num2 = CutFillService.GetProfileElevation(profile, num) + y;
					double? num3 = CutFillService.GetSurfaceElevation(alignment, tinSurface, num);
					// Stations off the surface are dropped, so the next trapezoid spans the gap
					// between the remaining neighbours.
					if (num3 != null)
					{
						list2.Add(new CutFillService.VolumeSample
						{
							Station = num,
							DesignElevation = num2,
							GroundElevation = num3.Value,
							CutDepth = Math.Max(0.0, num3.Value - num2),
							FillDepth = Math.Max(0.0, num2 - num3.Value)
						});
					}
				}
				double num4 = 0.0;
				double num5 = 0.0;
				// Example of the trapezoidal rule: swath 12, cut depths 0.5 and 1.0, spacing 10
				// gives 12 * 1.5 / 2 * 10 = 90 m3. With fewer than two samples both totals stay 0.
				for (int i = 1; i < list2.Count; i++)
				{
					CutFillService.VolumeSample previous = list2[i - 1];
					CutFillService.VolumeSample current = list2[i];
					double num6 = current.Station - previous.Station;
					// Skips zero-length segments, for example where two samples share a station.
					if (num6 > 0.0)
					{
						num4 += x.SwathWidth * (previous.CutDepth + current.CutDepth) / 2.0 * num6;
						num5 += x.SwathWidth * (previous.FillDepth + current.FillDepth) / 2.0 * num6;
					}
				}
				transaction.Commit();
				// Net is fill minus cut, so a positive value means more fill than cut.
				CutFillService.VolumeResult result2 = new CutFillService.VolumeResult
				{
					CutVolume = num4,
					FillVolume = num5,
					NetVolume = num5 - num4,
					Samples = list2
				};
				result = result2;
			}
			return result;
		}

		private static CutFillService.AnalysisRequest ResolveRequest(Newtonsoft.Json.Linq.JObject x)
		{
			// Only the alignment name is required; a missing one throws ArgumentException before
			// any database access.
			string text = JsonArgs.GetString(x, "alignmentName") ?? throw new ArgumentException("alignmentName required");
			// The profile and surface each accept an alternate key and fall back to a fixed
			// default name.
			string text2 = JsonArgs.GetString(x, "profileName") ?? JsonArgs.GetString(x, "proposedProfileName") ?? "FG";
			string text3 = JsonArgs.GetString(x, "surfaceName") ?? JsonArgs.GetString(x, "existingGroundSurface") ?? "Surface1";
			using (Transaction transaction = AutoCadHost.ActiveDatabase().TransactionManager.StartTransaction())
			{
				CivilDocument activeDocument = CivilApplication.ActiveDocument;
				ObjectId objectId = ObjectId.Null;
				// Takes the first alignment whose name matches, ignoring case.
				foreach (ObjectId objectId2 in activeDocument.GetAlignmentIds())
				{
					Alignment alignment = transaction.GetObject(objectId2, OpenMode.ForRead) as Alignment;
					if (alignment != null && alignment.Name.Equals(text, StringComparison.OrdinalIgnoreCase))
					{
						objectId = objectId2;
						break;
					}
				}
				if (objectId.IsNull)
				{
					throw new InvalidOperationException("Alignment '" + text + "' not found.");
				}
				Alignment alignment2 = (Alignment)transaction.GetObject(objectId, OpenMode.ForRead);
				ObjectId objectId3 = ObjectId.Null;
				// The profile is searched only among profiles attached to the resolved alignment.
				foreach (ObjectId objectId4 in alignment2.GetProfileIds())
				{
					Profile profile = transaction.GetObject(objectId4, OpenMode.ForRead) as Profile;
					if (profile != null && profile.Name.Equals(text2, StringComparison.OrdinalIgnoreCase))
					{
						objectId3 = objectId4;
						break;
					}
				}
				if (objectId3.IsNull)
				{
					throw new InvalidOperationException("Profile '" + text2 + "' not found on '" + text + "'.");
				}
				ObjectId objectId5 = ObjectId.Null;
				foreach (ObjectId objectId6 in activeDocument.GetSurfaceIds())
				{
					// Surfaces that are not TIN surfaces cast to null and never match.
					TinSurface surface = transaction.GetObject(objectId6, OpenMode.ForRead) as TinSurface;
					if (surface != null && surface.Name.Equals(text3, StringComparison.OrdinalIgnoreCase))
					{
						objectId5 = objectId6;
						break;
					}
				}
				if (objectId5.IsNull)
				{
					throw new InvalidOperationException("Surface '" + text3 + "' not found.");
				}
				// Missing station bounds default to the alignment's full station range.
				double num = JsonArgs.GetDouble(x, "stationStart") ?? alignment2.StartingStation;
				double num2 = JsonArgs.GetDouble(x, "stationEnd") ?? alignment2.EndingStation;
				// An empty or reversed range throws, which guarantees BuildStations has a positive
				// span to step over.
				if (num2 <= num)
				{
					throw new InvalidOperationException(string.Format("Invalid station range {0}ΓÇô{1}.", num, num2));
				}
				// Only the ids outlive this transaction; each later helper reopens the objects
				// itself.
				transaction.Commit();
				CutFillService.AnalysisRequest request = new CutFillService.AnalysisRequest();
				request.AlignmentName = text;
				request.ProfileName = text2;
				request.SurfaceName = text3;
				request.AlignmentId = objectId;
				request.ProfileId = objectId3;
				request.SurfaceId = objectId5;
				request.StationStart = num;
				request.StationEnd = num2;
				// Interval and swath are clamped to at least 1, so 0.5 becomes 1. A positive step
				// also keeps the BuildStations loop finite.
				request.SampleInterval = Math.Max(1.0, JsonArgs.GetDouble(x, "sampleIntervalM") ?? 10.0);
				request.SwathWidth = Math.Max(1.0, JsonArgs.GetDouble(x, "swathWidthM") ?? 12.0);
				return request;
			}
		}

		/// <summary>
		/// Example: x = 0, y = 25, z = 10 steps through 0, 10, 20, stops at 30, then appends 25,
		/// giving [0, 10, 20, 25].
		/// </summary>
		private static List<double> BuildStations(double x, double y, double z)
		{
			List<double> list = new List<double>();
			// The 0.001 tolerance keeps an end station that floating-point addition overshoots
			// slightly; Math.Min clamps that value back to y.
			for (double num = x; num <= y + 0.001; num += z)
			{
				list.Add(Math.Min(num, y));
			}
			// The end station is appended only when the stepping stopped more than 0.01 short of
			// it.
			if (list.Count == 0 || Math.Abs(list[list.Count - 1] - y) > 0.01)
			{
				list.Add(y);
			}
			return list;
		}

		/// <summary>
		/// Interpolates linearly between the PVIs on either side of y, using PVI elevations only.
		/// It relies on iterating the PVIs in ascending station order. Example: PVIs at station 0
		/// (elevation 100) and 100 (elevation 110) give 102.5 at station 25.
		/// </summary>
		private static double GetProfileElevation(Profile x, double y)
		{
			ProfilePVI profilePVI = null;
			ProfilePVI profilePVI2 = null;
			for (int i = 0; i < x.PVIs.Count; i++)
			{
				ProfilePVI profilePVI3 = x.PVIs[i];
				double rawStation = profilePVI3.RawStation;
				if (rawStation <= y)
				{
					profilePVI = profilePVI3;
				}
				if (rawStation >= y)
				{
					profilePVI2 = profilePVI3;
					break;
				}
			}
			// When y falls exactly on a PVI, both bounds are that PVI and the span is zero, so the
			// next branch returns its elevation.
			if (profilePVI != null && profilePVI2 != null && Math.Abs(profilePVI2.RawStation - profilePVI.RawStation) > 1E-06)
			{
				double num = (y - profilePVI.RawStation) / (profilePVI2.RawStation - profilePVI.RawStation);
				return profilePVI.Elevation + num * (profilePVI2.Elevation - profilePVI.Elevation);
			}
			// Outside the PVI range, the elevation is held flat at the nearest end PVI.
			if (profilePVI != null)
			{
				return profilePVI.Elevation;
			}
			if (profilePVI2 != null)
			{
				return profilePVI2.Elevation;
			}
			// This is reached only when the profile has no PVIs.
			throw new InvalidOperationException(string.Format("No profile elevation at station {0:F3}.", y));
		}

		private static double? GetSurfaceElevation(Alignment x, TinSurface y, double z)
		{
			double num = 0.0;
			double num2 = 0.0;
			// An offset of 0 places the point on the alignment centerline.
			x.PointLocation(z, 0.0, ref num, ref num2);
			double? result;
			// FindElevationAtXY can throw for points it cannot evaluate. Any exception becomes
			// null, which the callers treat as no ground data.
			try
			{
				result = new double?(y.FindElevationAtXY(num, num2));
			}
			catch
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Inputs resolved once and passed to every helper; the ids are reopened in a new
		/// transaction each time.
		/// </summary>
		private sealed class AnalysisRequest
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

			public List<CutFillService.VolumeSample> Samples { get; set; } = new List<CutFillService.VolumeSample>();
		}

		/// <summary>
		/// At most one of CutDepth and FillDepth is positive; both are zero where the design meets
		/// the ground.
		/// </summary>
		private sealed class VolumeSample
		{
			public double Station { get; set; }

			public double DesignElevation { get; set; }

			public double GroundElevation { get; set; }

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
