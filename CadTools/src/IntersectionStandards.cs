/*
 * Builds intersection design guidance as anonymous objects from JSON arguments, without reading or
 * changing the drawing. BuildIntersectionStandards chooses lane, stop bar, crosswalk, turn lane
 * and median values from design speed bands and an urban or rural context.
 * AssessChannelizingIsland decides from five independent triggers whether a channelizing island is
 * needed. The two methods share no state, and each applies its own defaults when an argument is
 * absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CadTools
{
	internal sealed class IntersectionStandards
	{
		/// <summary>
		/// Defaults are AASHTO, urban, 50 km/h and a 90° angle. The standard name is only
		/// uppercased and echoed back; it does not change any of the values.
		/// </summary>
		public object BuildIntersectionStandards(JObject e)
		{
			string standard = JsonArgs.GetString(e, "standard") ?? "AASHTO";
			string context = JsonArgs.GetString(e, "context") ?? "urban";
			double designSpeed = JsonArgs.GetDouble(e, "designSpeedKmh") ?? 50.0;
			double angle = JsonArgs.GetDouble(e, "intersectionAngleDeg") ?? 90.0;
			// Both flags use substring matching, so "suburban" sets isUrban. A context matching
			// neither word gets the non-urban lane widths and the non-rural values everywhere
			// else.
			bool isUrban = context.IndexOf("urban", StringComparison.OrdinalIgnoreCase) >= 0;
			bool isRural = context.IndexOf("rural", StringComparison.OrdinalIgnoreCase) >= 0;
			double minLaneWidth;
			double recommendedLaneWidth;
			// Speed bands are up to 40, up to 60, up to 80 and above 80. For example, 50 km/h
			// urban gives a minimum of 8 and a recommended value of 10.
			if (designSpeed <= 40.0)
			{
				minLaneWidth = 6.0;
				recommendedLaneWidth = (isUrban ? 8 : 10);
			}
			else if (designSpeed <= 60.0)
			{
				minLaneWidth = 8.0;
				recommendedLaneWidth = (isUrban ? 10 : 15);
			}
			else if (designSpeed <= 80.0)
			{
				minLaneWidth = 12.0;
				recommendedLaneWidth = (isUrban ? 15 : 20);
			}
			else
			{
				minLaneWidth = 15.0;
				// Above 80 km/h the values are the same for every context.
				recommendedLaneWidth = 25.0;
			}
			double stopBarWidth = (isRural ? 2.0 : 1.5);
			double crosswalkWidth = ((designSpeed <= 60.0) ? 4.0 : 5.0);
			double stopBarSetback = 0.5;
			double entryEdgeSetback = 0.5;
			double leftTurnWidth = (isRural ? 3.7 : 3.3);
			double rightTurnWidth = (isRural ? 3.7 : 3.5);
			double throughWidth = 3.3;
			// Skew means outside the 70° to 110° range, in either direction.
			bool isSkewed = angle < 70.0 || angle > 110.0;
			double vehicleLength = 7.5;
			int queuedVehicles = 2;
			// Two queued vehicles of 7.5 m give a 15 m minimum turn length.
			double minTurnLength = vehicleLength * (double)queuedVehicles;
			double medianWidth = (isRural ? 30 : 20);
			bool hasRefuge = true;
			List<string> notes = new List<string>();
			// Only angles below 70° add a note, although angles above 110° still count as skewed.
			if (angle < 70.0)
			{
				notes.Add($"Intersection angle {angle:F1}° < 70° — channelizing island and sight distance check required.");
			}
			if (designSpeed > 80.0)
			{
				notes.Add("High-speed intersection — evaluate free-flow right turn lanes (slip lanes).");
			}
			if (isRural)
			{
				notes.Add("Rural context — wider lanes, larger radii, flared approaches for trucks.");
			}
			return new
			{
				ok = true,
				op = "get_intersection_design_standards",
				standard = standard.ToUpperInvariant(),
				context = context,
				design_speed_kmh = designSpeed,
				intersection_angle_deg = angle,
				lane_width_m = new
				{
					min = minLaneWidth,
					recommended = recommendedLaneWidth,
					note = $"Use {recommendedLaneWidth} m for {context} at {designSpeed} km/h. Larger if WB-67 turning movement required."
				},
				stop_bar = new
				{
					min_width_m = stopBarWidth,
					cad_layer = "C-ROAD-MARK",
					note = "Stop line perpendicular to travel lane, across full approach width."
				},
				crosswalk = new
				{
					parallel_to_intersecting_travel = designSpeed <= 80.0,
					width_m = crosswalkWidth,
					setback_from_stop_bar_m = stopBarSetback,
					setback_from_entry_edge_m = entryEdgeSetback,
					marking_width_m = 0.5,
					cad_layer = "C-ROAD-MARK",
					note = "Place immediately behind (farther from intersection) the stop line."
				},
				turn_lane = new
				{
					left_width_m = leftTurnWidth,
					right_width_m = rightTurnWidth,
					through_width_m = throughWidth,
					taper = new
					{
						min_turn_length_m = minTurnLength,
						vehicle_length_m = vehicleLength,
						branch_lane_count = queuedVehicles,
						note = "Add 15–20 m taper at each end. Right-turn bay similar but shorter taper."
					}
				},
				channelizing_island = new
				{
					required_if_skewed = isSkewed,
					min_width_m = 1.2,
					preferred_width_m = 1.5,
					cad_layer = "C-ROAD-ISLAND",
					required_when = new string[4]
					{
				"Two or more exclusive turn lanes on one approach",
				"Intersection angle < 70° or > 110° (skewed)",
				"Free-flow right turn slip lane (always channelized)",
				"High turning volumes requiring physical separation"
					}
				},
				median_divider = new
				{
					preferred_width_m = medianWidth,
					crossings_have_refuge = hasRefuge,
					note = "Use channelizing island between slip lane and through lane."
				},
				design_notes = notes,
				cad_layers = new
				{
					centerline = "C-ROAD-CL",
					road_edge = "C-ROAD-EP",
					lane_lines = "C-ROAD-MARK",
					island = "C-ROAD-ISLAND",
					curb = "C-ROAD-CURB",
					crosswalk = "C-ROAD-SWLK"
				}
			};
		}

		/// <summary>
		/// Each trigger is checked independently; any one of them makes the island required, and
		/// every trigger that fires adds its own reason.
		/// </summary>
		public object AssessChannelizingIsland(JObject e)
		{
			double angle = JsonArgs.GetDouble(e, "intersectionAngleDeg") ?? 90.0;
			bool hasExclusiveRight = JsonArgs.GetBool(e, "hasExclusiveRightTurn", false);
			bool hasExclusiveLeft = JsonArgs.GetBool(e, "hasExclusiveLeftTurn", false);
			// A missing lane count defaults to 0, so this trigger fires only when a count of two
			// or more is given.
			int turnLaneCount = JsonArgs.GetInt(e, "exclusiveTurnLaneCount") ?? 0;
			bool hasSlipLane = JsonArgs.GetBool(e, "hasSlipLane", false);
			bool highTurningVolume = JsonArgs.GetBool(e, "highTurningVolume", false);
			List<string> reasons = new List<string>();
			bool required = false;
			if (angle < 70.0 || angle > 110.0)
			{
				required = true;
				reasons.Add($"Skewed intersection ({angle:F1}°) — island guides turning traffic.");
			}
			if (turnLaneCount >= 2)
			{
				required = true;
				reasons.Add($"{turnLaneCount} exclusive turn lanes require physical separation.");
			}
			if (hasSlipLane)
			{
				required = true;
				reasons.Add("Slip lane requires channelizing island between slip and through lane.");
			}
			// A single exclusive turn lane on its own does not trigger this rule.
			if (hasExclusiveRight && hasExclusiveLeft)
			{
				required = true;
				reasons.Add("Both left and right turn lanes are exclusive — island improves driver path clarity.");
			}
			if (highTurningVolume)
			{
				required = true;
				reasons.Add("High turning volumes benefit from physical channelization.");
			}
			// This fallback ensures the reasons list is never empty.
			if (!required)
			{
				reasons.Add("No channelizing island required for this configuration.");
			}
			return new
			{
				ok = true,
				op = "assess_channelizing_island_need",
				required = required,
				reasons = reasons,
				min_width_m = ((!required) ? ((double?)null) : new double?(1.2)),
				next_steps = (required ? "Use draw_channelizing_island then create_hatch to fill. Ensure kerbed edge is ≥ 1.2 m wide." : "Optional if future traffic growth expected; discuss with user.")
			};
		}
	}
}
