using System;

namespace Automation.Bridge
{
	/// <summary>
	/// Returns rule-of-thumb intersection values chosen by design speed, context and angle, plus a
	/// check for whether a channelizing island is needed.
	/// </summary>
	internal sealed class IntersectionDesigner
	{
		public object GetDesignStandards(Newtonsoft.Json.Linq.JObject x)
		{
			string text = JsonArgs.GetString(x, "standard") ?? "AASHTO";
			string text2 = JsonArgs.GetString(x, "context") ?? "urban";
			double num = JsonArgs.GetDouble(x, "designSpeedKmh").GetValueOrDefault(50.0);
			double num2 = JsonArgs.GetDouble(x, "intersectionAngleDeg").GetValueOrDefault(90.0);
			// Context is matched by case-insensitive substring, so "suburban" also counts as
			// urban.
			bool flag = text2.IndexOf("urban", StringComparison.OrdinalIgnoreCase) >= 0;
			bool flag2 = text2.IndexOf("rural", StringComparison.OrdinalIgnoreCase) >= 0;
			double num3;
			double num4;
			// Speed bands are up to 40, up to 60, up to 80 and above 80 km/h. Above 80 km/h the
			// minimum radius is 25 m whatever the context. Example: 50 km/h in an urban context
			// gives a recommended 8 m and a minimum 10 m.
			if (num <= 40.0)
			{
				num3 = 6.0;
				num4 = flag ? 8 : 10;
			}
			else if (num <= 60.0)
			{
				num3 = 8.0;
				num4 = flag ? 10 : 15;
			}
			else if (num <= 80.0)
			{
				num3 = 12.0;
				num4 = flag ? 15 : 20;
			}
			else
			{
				num3 = 15.0;
				num4 = 25.0;
			}
			// Rural applies only when the context contains "rural". Any other non-urban context
			// takes the non-rural values here but the non-urban radii above.
			double num5 = flag2 ? 2.0 : 1.5;
			double num6 = (num <= 60.0) ? 4.0 : 5.0;
			double num7 = 0.5;
			double num8 = 0.5;
			double num9 = flag2 ? 3.7 : 3.3;
			double num10 = flag2 ? 3.7 : 3.5;
			double num11 = 3.3;
			// An angle counts as skewed when it is outside 70 to 110 degrees inclusive, matching
			// the island assessment below.
			bool flag3 = num2 < 70.0 || num2 > 110.0;
			double num12 = 7.5;
			int num13 = 2;
			// Storage length is vehicle length times queued vehicles: 7.5 * 2 = 15 m.
			double num14 = num12 * num13;
			double num15 = flag2 ? 30 : 20;
			// A slip lane is always reported as channelized.
			bool b = true;
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			if (num2 < 70.0)
			{
				list.Add(string.Format("Intersection angle {0:F1}┬░ < 70┬░ ΓÇö channelizing island and sight distance check required.", num2));
			}
			if (num > 80.0)
			{
				list.Add("High-speed intersection ΓÇö evaluate free-flow right turn lanes (slip lanes).");
			}
			if (flag2)
			{
				list.Add("Rural context ΓÇö wider lanes, larger radii, flared approaches for trucks.");
			}
			return new
			{
				ok = true,
				tool = "get_intersection_design_standards",
				standard = text.ToUpperInvariant(),
				context = text2,
				designSpeedKmh = num,
				intersectionAngleDeg = num2,
				cornerRadius = new
				{
					recommendedM = num3,
					minimumM = num4,
					note = string.Format("Use {0} m for {1} at {2} km/h. Larger if WB-67 turning movement required.", num4, text2, num)
				},
				stopLine = new
				{
					recommendedWidthM = num5,
					markingLayer = "C-ROAD-MARK",
					placement = "Stop line perpendicular to travel lane, across full approach width."
				},
				crosswalk = new
				{
					recommended = (num <= 80.0),
					recommendedWidthM = num6,
					strokeWidthM = num7,
					gapM = num8,
					recommendedOffsetM = 0.5,
					markingLayer = "C-ROAD-MARK",
					placement = "Place immediately behind (farther from intersection) the stop line."
				},
				turnLane = new
				{
					recommendedWidthM = num9,
					additionalNearstopLineWidthM = num10,
					additionalLaneWidthM = num11,
					storage = new
					{
						storageLengthM = num14,
						vehicleLengthM = num12,
						queuedVehicles = num13,
						note = "Add 15ΓÇô20 m taper at each end. Right-turn bay similar but shorter taper."
					}
				},
				channelizingIsland = new
				{
					recommendedWhenSkewedDeg = flag3,
					minimumEdgeWidthM = 1.2,
					maximumWidthM = 1.5,
					layer = "C-ROAD-ISLAND",
					useWhen = new string[]
					{
						"Two or more exclusive turn lanes on one approach",
						"Intersection angle < 70┬░ or > 110┬░ (skewed)",
						"Free-flow right turn slip lane (always channelized)",
						"High turning volumes requiring physical separation"
					}
				},
				slipLane = new
				{
					radiusM = num15,
					channelized = b,
					note = "Use channelizing island between slip lane and through lane."
				},
				guidance = list,
				surfaceLayers = new
				{
					centerline = "C-ROAD-CL",
					edgePaving = "C-ROAD-EP",
					markings = "C-ROAD-MARK",
					island = "C-ROAD-ISLAND",
					curbLine = "C-ROAD-CURB",
					walkLayer = "C-ROAD-SWLK"
				}
			};
		}

		/// <summary>
		/// Any single condition below is enough to require an island. Every condition that applies
		/// adds its own reason.
		/// </summary>
		public object AssessChannelizingIsland(Newtonsoft.Json.Linq.JObject x)
		{
			double num = JsonArgs.GetDouble(x, "intersectionAngleDeg").GetValueOrDefault(90.0);
			bool flag = JsonArgs.GetBool(x, "hasExclusiveRightTurn", false);
			bool flag2 = JsonArgs.GetBool(x, "hasExclusiveLeftTurn", false);
			// A missing lane count defaults to 0, so this check triggers only when 2 or more lanes
			// are supplied.
			int num2 = JsonArgs.GetInt(x, "exclusiveTurnLaneCount").GetValueOrDefault();
			bool flag3 = JsonArgs.GetBool(x, "hasSlipLane", false);
			bool flag4 = JsonArgs.GetBool(x, "highTurningVolume", false);
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			bool flag5 = false;
			if (num < 70.0 || num > 110.0)
			{
				flag5 = true;
				list.Add(string.Format("Skewed intersection ({0:F1}┬░) ΓÇö island guides turning traffic.", num));
			}
			if (num2 >= 2)
			{
				flag5 = true;
				list.Add(string.Format("{0} exclusive turn lanes require physical separation.", num2));
			}
			if (flag3)
			{
				flag5 = true;
				list.Add("Slip lane requires channelizing island between slip and through lane.");
			}
			// Requires both turn types to be exclusive. Either one alone does not trigger this
			// check.
			if (flag && flag2)
			{
				flag5 = true;
				list.Add("Both left and right turn lanes are exclusive ΓÇö island improves driver path clarity.");
			}
			if (flag4)
			{
				flag5 = true;
				list.Add("High turning volumes benefit from physical channelization.");
			}
			if (!flag5)
			{
				list.Add("No channelizing island required for this configuration.");
			}
			return new
			{
				ok = true,
				tool = "assess_channelizing_island_need",
				needs_island = flag5,
				reasons = list,
				minimumEdgeWidthM = flag5 ? new double?(1.2) : null,
				recommendedTool = (flag5 ? "Use draw_channelizing_island then create_hatch to fill. Ensure kerbed edge is ΓëÑ 1.2 m wide." : "Optional if future traffic growth expected; discuss with user.")
			};
		}
	}
}
