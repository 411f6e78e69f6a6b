/*
 * Reads superelevation and cant data from a named alignment and shapes it into anonymous objects
 * for serialization, each marked success = true. Every public method first resolves the alignment
 * by name through the AlignmentQuery field, so an unknown name fails in that call before any data
 * is read. Distances and constants are rounded to 4 decimals. Slopes stored as decimals are
 * multiplied by 100 so they can be reported as percents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class SuperelevationModeling
    {
        private readonly OrdSession _session = new OrdSession();
        private readonly AlignmentQuery _alignments = new AlignmentQuery();

        /// <summary>
        /// A null or blank sectionName returns every section. Otherwise only sections whose name
        /// matches exactly, ignoring case, are kept. A name that matches nothing is not an error:
        /// it returns an empty list with sectionCount 0, and a null section name is echoed as an
        /// empty string.
        /// </summary>
        public object ListSuperelevation(string alignmentName, string sectionName)
        {
            Alignment alignment = _alignments.FindByName(alignmentName);
            var sections = new List<object>();

            foreach (SuperElevationSection section in alignment.SuperElevationSections)
            {
                if (!string.IsNullOrWhiteSpace(sectionName)
                    && !string.Equals(section.Name, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var lanes = new List<object>();
                // Each lane is flattened by SuperElevationDto, which also gathers that lane's
                // transitions.
                foreach (SuperElevation se in section.SuperElevations)
                {
                    lanes.Add(SuperElevationDto(se));
                }

                sections.Add(new
                {
                    name = section.Name,
                    startStation = Math.Round(section.StartDistance, 4),
                    endStation = Math.Round(section.EndDistance, 4),
                    designSpeed = section.DesignSpeed,
                    pivotMethod = section.PivotMethod,
                    ruleFile = section.RuleFile,
                    lanes = lanes,
                    laneCount = lanes.Count,
                });
            }

            return new
            {
                success = true,
                alignment = alignmentName,
                section = sectionName ?? "",
                sections = sections,
                sectionCount = sections.Count,
            };
        }

        /// <summary>
        /// The search walks sections and then lanes in enumeration order and stops at the first
        /// match. Duplicate lane names therefore resolve to the earliest one, and a blank name
        /// simply takes the very first lane.
        /// </summary>
        public object ComputeSuperelevationAtStation(string alignmentName, string superElevationName, double station)
        {
            Alignment alignment = _alignments.FindByName(alignmentName);

            // If a specific superelevation name is given, find that one.
            // Otherwise, take the first superelevation lane on the alignment.
            SuperElevation lane = null;
            foreach (SuperElevationSection section in alignment.SuperElevationSections)
            {
                foreach (SuperElevation se in section.SuperElevations)
                {
                    if (!string.IsNullOrWhiteSpace(superElevationName)
                        && !string.Equals(se.Name, superElevationName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    lane = se;
                    break;
                }
                // The break above only leaves the inner loop, so this check is what stops the
                // outer scan once a lane is found.
                if (lane != null) break;
            }

            if (lane == null)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(superElevationName)
                        ? "No superelevation lanes found on alignment '" + alignmentName + "'."
                        : "Superelevation lane not found: '" + superElevationName + "' on alignment '" + alignmentName + "'.");
            }

            // slopeOut is handed to the SDK by reference. Its starting value of 0 is what gets
            // reported if the call does not write to it. The returned bool is passed through
            // unchanged as applies.
            double slopeOut = 0;
            bool applies = lane.ComputeSuperelevationAtStation(station, ref slopeOut);

            // One slope is given two ways. For example, slopeOut -0.02 becomes crossSlopePercent
            // -2 (4 decimals) and crossSlopeDecimal -0.02 (6 decimals).
            return new
            {
                success = true,
                alignment = alignmentName,
                superElevationName = lane.Name,
                station = station,
                applies = applies,
                crossSlopePercent = Math.Round(slopeOut * 100.0, 4),
                crossSlopeDecimal = Math.Round(slopeOut, 6),
                normalCrossSlopePercent = Math.Round(lane.NormalCrossSlope * 100.0, 4),
                sideOfCenterline = lane.SideOfCenterline.ToString(),
                laneStartStation = Math.Round(lane.StartDistance, 4),
                laneEndStation = Math.Round(lane.EndDistance, 4),
            };
        }

        public object ListCant(string alignmentName)
        {
            Alignment alignment = _alignments.FindByName(alignmentName);
            var cants = new List<object>();

            // Cants are read directly from the alignment, not per section, so CantDto gets a null
            // section name and every entry's section field is null.
            foreach (Cant cant in alignment.Cants)
            {
                cants.Add(CantDto(cant, null));
            }

            return new
            {
                success = true,
                alignment = alignmentName,
                cants = cants,
                cantCount = cants.Count,
            };
        }

        /// <summary>
        /// The constants and the centre-to-centre value are only rounded, never scaled, unlike the
        /// slope values elsewhere in this class.
        /// </summary>
        private static object CantDto(Cant cant, string sectionName)
        {
            return new
            {
                name = cant.Name,
                section = sectionName,
                startStation = Math.Round(cant.StartStation, 4),
                stopStation = Math.Round(cant.StopStation, 4),
                appliedConstant = Math.Round(cant.AppliedConstant, 4),
                equilibriumConstant = Math.Round(cant.EquilibriumConstant, 4),
                centerToCenter = Math.Round(cant.CenterToCenter, 4),
                rotateAbout = cant.RotateAbout.ToString(),
                designSpeedIndex = cant.DesignSpeedIndex,
            };
        }

        /// <summary>
        /// Each transition's crossSlope is multiplied by 100, so it is a percent even though the
        /// field name lacks the suffix. For example, 0.025 becomes 2.5.
        /// </summary>
        private static object SuperElevationDto(SuperElevation se)
        {
            var transitions = new List<object>();
            foreach (SuperElevationTransition transition in se.SuperElevationTransitions)
            {
                transitions.Add(new
                {
                    distance = Math.Round(transition.Distance, 4),
                    crossSlope = Math.Round(transition.CrossSlope * 100.0, 4),
                    transitionType = transition.TransitionType.ToString(),
                    pivotEdge = transition.PivotEdge.ToString(),
                });
            }

            // Width and edge offsets are rounded but keep the SDK's units.
            return new
            {
                name = se.Name,
                superType = se.SuperType.ToString(),
                sideOfCenterline = se.SideOfCenterline.ToString(),
                startStation = Math.Round(se.StartDistance, 4),
                endStation = Math.Round(se.EndDistance, 4),
                normalCrossSlopePercent = Math.Round(se.NormalCrossSlope * 100.0, 4),
                width = Math.Round(se.Width, 4),
                insideEdgeOffset = Math.Round(se.InsideEdgeOffset, 4),
                outsideEdgeOffset = Math.Round(se.OutsideEdgeOffset, 4),
                transitions = transitions,
            };
        }
    }
}
