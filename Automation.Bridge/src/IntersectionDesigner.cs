/*
 * Returns rule-of-thumb intersection geometry and a channelizing-island check from JSON arguments,
 * using fixed thresholds and no drawing access. GetDesignStandards picks corner radii by
 * design-speed band and widths by context, then bundles marking, turn-lane, island and slip-lane
 * values with layer names. AssessChannelizingIsland applies independent triggers and lists a
 * reason for each one met. The two methods share no state.
 */
using System;

namespace Automation.Bridge
{
	internal sealed class IntersectionDesigner
	{
		public object GetDesignStandards(Newtonsoft.Json.Linq.JObject x)
		{
			// The standard is only uppercased and echoed back; no value below depends on it.
			string standard = JsonArgs.GetString(x, "standard") ?? "AASHTO";
			string context = JsonArgs.GetString(x, "context") ?? "urban";
			double designSpeed = JsonArgs.GetDouble(x, "designSpeedKmh").GetValueOrDefault(50.0);
			double angle = JsonArgs.GetDouble(x, "intersectionAngleDeg").GetValueOrDefault(90.0);
			// Context is matched by substring, so "suburban" counts as urban. A context containing
			// neither word gets the non-urban radii but the non-rural widths.
			bool isUrban = context.IndexOf("urban", StringComparison.OrdinalIgnoreCase) >= 0;
			bool isRural = context.IndexOf("rural", StringComparison.OrdinalIgnoreCase) >= 0;
			double recommendedRadius;
			double minimumRadius;
			// Example: 50 km/h falls in the second band, giving 8 and 10 when urban and 8 and 15
			// otherwise.
			if (designSpeed <= 40.0)
			{
				recommendedRadius = 6.0;
				minimumRadius = isUrban ? 8 : 10;
			}
			else if (designSpeed <= 60.0)
			{
				recommendedRadius = 8.0;
				minimumRadius = isUrban ? 10 : 15;
			}
			else if (designSpeed <= 80.0)
			{
				recommendedRadius = 12.0;
				minimumRadius = isUrban ? 15 : 20;
			}
			else
			{
				// Above 80 km/h the radii ignore context.
				recommendedRadius = 15.0;
				minimumRadius = 25.0;
			}
			double stopLineWidth = isRural ? 2.0 : 1.5;
			double crosswalkWidth = (designSpeed <= 60.0) ? 4.0 : 5.0;
			double strokeWidth = 0.5;
			double gap = 0.5;
			double turnLaneWidth = isRural ? 3.7 : 3.3;
			double nearStopLineWidth = isRural ? 3.7 : 3.5;
			double additionalLaneWidth = 3.3;
			// Angles outside the 70 to 110 degree range count as skewed.
			bool isSkewed = angle < 70.0 || angle > 110.0;
			double vehicleLength = 7.5;
			int queuedVehicles = 2;
			// Storage is 7.5 * 2 = 15 m.
			double storageLength = vehicleLength * queuedVehicles;
			double slipLaneRadius = isRural ? 30 : 20;
			bool slipLaneChannelized = true;
			System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
			// Only angles below 70 add a note here, while isSkewed also covers angles above 110.
			if (angle < 70.0)
			{
				notes.Add(string.Format("Intersection angle {0:F1}┬░ < 70┬░ ΓÇö channelizing island and sight distance check required.", angle));
			}
			if (designSpeed > 80.0)
			{
				notes.Add("High-speed intersection ΓÇö evaluate free-flow right turn lanes (slip lanes).");
			}
			if (isRural)
			{
				notes.Add("Rural context ΓÇö wider lanes, larger radii, flared approaches for trucks.");
			}
			// A crosswalk is recommended only at 80 km/h or below. Its width is 4 m up to 60 km/h
			// and 5 m above.
			return new
			{
				ok = true,
				tool = "get_intersection_design_standards",
				standard = standard.ToUpperInvariant(),
				context = context,
				designSpeedKmh = designSpeed,
				intersectionAngleDeg = angle,
				cornerRadius = new
				{
					recommendedM = recommendedRadius,
					minimumM = minimumRadius,
					note = string.Format("Use {0} m for {1} at {2} km/h. Larger if WB-67 turning movement required.", minimumRadius, context, designSpeed)
				},
				stopLine = new
				{
					recommendedWidthM = stopLineWidth,
					markingLayer = "C-ROAD-MARK",
					placement = "Stop line perpendicular to travel lane, across full approach width."
				},
				crosswalk = new
				{
					recommended = (designSpeed <= 80.0),
					recommendedWidthM = crosswalkWidth,
					strokeWidthM = strokeWidth,
					gapM = gap,
					recommendedOffsetM = 0.5,
					markingLayer = "C-ROAD-MARK",
					placement = "Place immediately behind (farther from intersection) the stop line."
				},
				turnLane = new
				{
					recommendedWidthM = turnLaneWidth,
					additionalNearstopLineWidthM = nearStopLineWidth,
					additionalLaneWidthM = additionalLaneWidth,
					storage = new
					{
						storageLengthM = storageLength,
						vehicleLengthM = vehicleLength,
						queuedVehicles = queuedVehicles,
						note = "Add 15ΓÇô20 m taper at each end. Right-turn bay similar but shorter taper."
					}
				},
				channelizingIsland = new
				{
					recommendedWhenSkewedDeg = isSkewed,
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
					radiusM = slipLaneRadius,
					channelized = slipLaneChannelized,
					note = "Use channelizing island between slip lane and through lane."
				},
				guidance = notes,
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
		/// Each trigger is tested on its own, so several reasons can be listed at once, in a fixed
		/// order.
		/// </summary>
		public object AssessChannelizingIsland(Newtonsoft.Json.Linq.JObject x)
		{
			double angle = JsonArgs.GetDouble(x, "intersectionAngleDeg").GetValueOrDefault(90.0);
			bool hasExclusiveRight = JsonArgs.GetBool(x, "hasExclusiveRightTurn", false);
			bool hasExclusiveLeft = JsonArgs.GetBool(x, "hasExclusiveLeftTurn", false);
			// A missing lane count reads as 0, which never meets the two-lane trigger.
			int turnLaneCount = JsonArgs.GetInt(x, "exclusiveTurnLaneCount").GetValueOrDefault();
			bool hasSlipLane = JsonArgs.GetBool(x, "hasSlipLane", false);
			bool highTurningVolume = JsonArgs.GetBool(x, "highTurningVolume", false);
			System.Collections.Generic.List<string> reasons = new System.Collections.Generic.List<string>();
			bool required = false;
			if (angle < 70.0 || angle > 110.0)
			{
				required = true;
				reasons.Add(string.Format("Skewed intersection ({0:F1}┬░) ΓÇö island guides turning traffic.", angle));
			}
			if (turnLaneCount >= 2)
			{
				required = true;
				reasons.Add(string.Format("{0} exclusive turn lanes require physical separation.", turnLaneCount));
			}
			if (hasSlipLane)
			{
				required = true;
				reasons.Add("Slip lane requires channelizing island between slip and through lane.");
			}
			// Only both exclusive turns together count; one alone is not a trigger.
			if (hasExclusiveRight && hasExclusiveLeft)
			{
				required = true;
				reasons.Add("Both left and right turn lanes are exclusive ΓÇö island improves driver path clarity.");
			}
			if (highTurningVolume)
			{
				required = true;
				reasons.Add("High turning volumes benefit from physical channelization.");
			}
			// The fallback reason means the reasons list is never empty.
			if (!required)
			{
				reasons.Add("No channelizing island required for this configuration.");
			}
			// minimumEdgeWidthM is null unless an island is required.
			return new
			{
				ok = true,
				tool = "assess_channelizing_island_need",
				needs_island = required,
				reasons = reasons,
				minimumEdgeWidthM = required ? new double?(1.2) : null,
				recommendedTool = (required ? "Use draw_channelizing_island then create_hatch to fill. Ensure kerbed edge is ΓëÑ 1.2 m wide." : "Optional if future traffic growth expected; discuss with user.")
			};
		}
	}
}
