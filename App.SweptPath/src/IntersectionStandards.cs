/*
 * Returns fixed intersection design values chosen from design speed, context text and intersection
 * angle. It also decides from a checklist whether a channelizing island is needed. Both methods
 * read only the JSON arguments and build anonymous response objects; they share no state and touch
 * no drawing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace App.SweptPath
{
    internal sealed class IntersectionStandards
    {
        /// <summary>
        /// The standard argument is only upper-cased and echoed; no value below depends on it.
        /// </summary>
        public object GetDesignStandards(JObject args)
        {
            string standard = JsonArgs.GetString(args, "standard") ?? "AASHTO";
            string context  = JsonArgs.GetString(args, "context")  ?? "urban";
            double speed    = JsonArgs.GetDouble(args, "designSpeedKmh") ?? 50;
            double angle    = JsonArgs.GetDouble(args, "intersectionAngleDeg") ?? 90;

            // These are substring matches, so "suburban" counts as urban, and a context can be
            // both or neither. A context with neither gets the non-urban deflection maximum and
            // the non-rural lane and stop-line values.
            bool isUrban = context.IndexOf("urban", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isRural = context.IndexOf("rural", StringComparison.OrdinalIgnoreCase) >= 0;

            double deflectionMin, deflectionMax;
            // Speed bands are inclusive at 40, 60 and 80 km/h. For example, 50 km/h urban gives 8
            // to 10 degrees and 70 km/h rural gives 12 to 20; above 80, both contexts get 15 to
            // 25.
            if (speed <= 40) { deflectionMin = 6; deflectionMax = isUrban ? 8 : 10; }
            else if (speed <= 60) { deflectionMin = 8; deflectionMax = isUrban ? 10 : 15; }
            else if (speed <= 80) { deflectionMin = 12; deflectionMax = isUrban ? 15 : 20; }
            else { deflectionMin = 15; deflectionMax = 25; }

            // A rural context raises lane width, stop-line width, taper coding and minimum curb
            // radius; the stop offsets and bay length are constants.
            double laneMin = isRural ? 3.7 : 3.3;
            double stopLineWidth = isRural ? 2.0 : 1.5;
            // Crosswalk width switches at 60 km/h, and the crosswalk is reported as marked only up
            // to 80 km/h.
            double crosswalkWidth = speed <= 60 ? 4.0 : 5.0;
            double stopToSideStreet = 0.5;
            double stopToNearestPoint = 0.5;
            double taperRateCoding = isRural ? 3.7 : 3.5;
            double bayTotalLength = 3.3;

            // Angles of exactly 70° or 110° are not skewed.
            bool isSkewed = angle < 70 || angle > 110;

            double vehicleLength = 7.5;
            int vehicleCount = 2;
            // Storage for two 7.5 m vehicles is 15 m, whatever the speed or context.
            double bayStorage = vehicleLength * vehicleCount;
            double minCurbRadius = isRural ? 30 : 20;
            bool islandForSlipLane = true;

            var notes = new System.Collections.Generic.List<string>();
            // Only the acute side gets a note; an angle above 110 still sets
            // channelizingIsland.required through isSkewed.
            if (angle < 70) notes.Add($"Intersection angle {angle:F1}° < 70° — channelizing island and sight distance check required.");
            if (speed > 80) notes.Add("High-speed intersection — evaluate free-flow right turn lanes (slip lanes).");
            if (isRural) notes.Add("Rural context — wider lanes, larger radii, flared approaches for trucks.");

            // Layer names are fixed strings, the same ones listed again under acadLayers.
            return new
            {
                success = true,
                action = "get_intersection_design_standards",
                standard = standard.ToUpperInvariant(),
                context,
                designSpeedKmh = speed,
                intersectionAngleDeg = angle,
                deflectionAngle = new
                {
                    minDeg = deflectionMin,
                    maxDeg = deflectionMax,
                    note = $"Use {deflectionMax} m for {context} at {speed} km/h. Larger if WB-67 turning movement required."
                },
                stopLine = new
                {
                    width = stopLineWidth,
                    layer = "C-ROAD-MARK",
                    placement = "Stop line perpendicular to travel lane, across full approach width."
                },
                crosswalk = new
                {
                    marked = speed <= 80,
                    widthMarked = crosswalkWidth,
                    stopToSideStreetEdge = stopToSideStreet,
                    stopToNearestPoint = stopToNearestPoint,
                    stopToNearestCrosswalkLine = 0.5,
                    layer = "C-ROAD-MARK",
                    placement = "Place immediately behind (farther from intersection) the stop line."
                },
                laneGeometry = new
                {
                    minLaneWidthM = laneMin,
                    taperRateCoding = taperRateCoding,
                    bayTotalLength = bayTotalLength,
                    turnBay = new
                    {
                        storageLengthM = bayStorage,
                        vehicleLengthM = vehicleLength,
                        vehicleCount = vehicleCount,
                        note = "Add 15–20 m taper at each end. Right-turn bay similar but shorter taper."
                    }
                },
                channelizingIsland = new
                {
                    required = isSkewed,
                    minWidthWithinCrosswalk = 1.2,
                    minWidthM = 1.5,
                    layer = "C-ROAD-ISLAND",
                    requiredWhen = new[]
                    {
                        "Two or more exclusive turn lanes on one approach",
                        "Intersection angle < 70° or > 110° (skewed)",
                        "Free-flow right turn slip lane (always channelized)",
                        "High turning volumes requiring physical separation"
                    }
                },
                curbRadius = new
                {
                    residualRadiusMinM = minCurbRadius,
                    islandForSlipLane = islandForSlipLane,
                    note = "Use channelizing island between slip lane and through lane."
                },
                notes,
                acadLayers = new
                {
                    centerline = "C-ROAD-CL",
                    edgeOfPavement = "C-ROAD-EP",
                    markings = "C-ROAD-MARK",
                    islands = "C-ROAD-ISLAND",
                    curbLines = "C-ROAD-CURB",
                    sidewalks = "C-ROAD-SWLK"
                }
            };
        }

        /// <summary>
        /// Each condition is checked on its own, so several can add reasons, and the island is
        /// required if any one holds. For example, 60° with a slip lane yields two reasons.
        /// </summary>
        public object AssessChannelizingIsland(JObject args)
        {
            // A missing angle defaults to 90°, which is never skewed.
            double angle = JsonArgs.GetDouble(args, "intersectionAngleDeg") ?? 90;
            bool hasExclusiveRight = JsonArgs.GetBool(args, "hasExclusiveRightTurn", false);
            bool hasExclusiveLeft = JsonArgs.GetBool(args, "hasExclusiveLeftTurn", false);
            int exclusiveTurnCount = JsonArgs.GetInt(args, "exclusiveTurnLaneCount") ?? 0;
            bool hasSlip = JsonArgs.GetBool(args, "hasSlipLane", false);
            bool highVolume = JsonArgs.GetBool(args, "highTurningVolume", false);

            var reasons = new System.Collections.Generic.List<string>();
            bool isRequired = false;

            if (angle < 70 || angle > 110) { isRequired = true; reasons.Add($"Skewed intersection ({angle:F1}°) — island guides turning traffic."); }
            // One exclusive lane does not trigger this; the pair of left and right flags is
            // checked separately below.
            if (exclusiveTurnCount >= 2) { isRequired = true; reasons.Add($"{exclusiveTurnCount} exclusive turn lanes require physical separation."); }
            if (hasSlip) { isRequired = true; reasons.Add("Slip lane requires channelizing island between slip and through lane."); }
            if (hasExclusiveRight && hasExclusiveLeft) { isRequired = true; reasons.Add("Both left and right turn lanes are exclusive — island improves driver path clarity."); }
            if (highVolume) { isRequired = true; reasons.Add("High turning volumes benefit from physical channelization."); }

            // The reason list is never empty: when nothing triggers, it carries one explanatory
            // entry.
            if (!isRequired) reasons.Add("No channelizing island required for this configuration.");

            // The recommended minimum width is 1.2 m when an island is required and null
            // otherwise.
            return new
            {
                success = true,
                action = "assess_channelizing_island_need",
                channelizingIslandRequired = isRequired,
                reasons,
                recommendedMinWidthM = isRequired ? (double?)1.2 : null,
                nextSteps = isRequired
                    ? "Use draw_channelizing_island then create_hatch to fill. Ensure kerbed edge is ≥ 1.2 m wide."
                    : "Optional if future traffic growth expected; discuss with user."
            };
        }
    }
}
