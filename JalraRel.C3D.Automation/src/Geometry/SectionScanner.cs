using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Config;

namespace JalraRel.C3D.Automation.Geometry
{
    /// <summary>
    /// For each SectionSample, fires scan rays left and right and collects
    /// which layer rules matched.
    /// </summary>
    public class SectionScanner
    {
        private readonly Transaction _tr;
        private readonly Autodesk.AutoCAD.DatabaseServices.Database _db;
        private readonly AutomationConfig _config;
        private readonly List<string> _globalWarnings = new();

        public SectionScanner(
            Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db,
            AutomationConfig config)
        {
            _tr = tr ?? throw new ArgumentNullException(nameof(tr));
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Scanner-wide warnings.
        /// </summary>
        public IReadOnlyList<string> GlobalWarnings => _globalWarnings.AsReadOnly();

        /// <summary>
        /// Processes all sample stations and returns a full result set.
        /// </summary>
        public List<StationComponentResult> ScanAll(List<SectionSample> samples)
        {
            var results = new List<StationComponentResult>();

            foreach (var sample in samples)
            {
                // Results map one to one onto the samples, in the same order.
                var result = ScanStation(sample);
                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// Scans both sides of a single station and returns the ordered list of
        /// ComponentSpecs for this section.
        /// </summary>
        private StationComponentResult ScanStation(SectionSample sample)
        {
            var leftComponents = new List<ComponentSpec>();
            var rightComponents = new List<ComponentSpec>();
            var warnings = new List<string>();

            // Left side — rules ordered by Priority ascending
            var leftRules = GetRulesForSide("Left");
            foreach (var rule in leftRules)
            {
                var component = ProcessRule(rule, sample, leftSide: true, warnings);
                if (component != null) leftComponents.Add(component);
            }

            // Right side — same ordering
            var rightRules = GetRulesForSide("Right");
            foreach (var rule in rightRules)
            {
                var component = ProcessRule(rule, sample, leftSide: false, warnings);
                if (component != null) rightComponents.Add(component);
            }

            return new StationComponentResult
            {
                Station = sample.Station,
                LeftComponents = leftComponents,
                RightComponents = rightComponents,
                Warnings = warnings,
            };
        }

        /// <summary>
        /// Finds intersections for a single rule on one side and builds a ComponentSpec.
        /// Returns null when no intersection is found.
        /// </summary>
        private ComponentSpec ProcessRule(
            LayerRule rule,
            SectionSample sample,
            bool leftSide,
            List<string> warnings)
        {
            // Every rule scans the full ScanRadius from the centreline, so widths are distances
            // from the centreline and are not measured from the previous component.
            var (start, end) = sample.GetSectionRay(leftSide, _config.ScanRadius);

            var intersections = TargetFinder.FindIntersections(
                _tr, _db, start, end, rule.Layer);

            // Persist intersection lists on the sample
            var dict = leftSide ? sample.LeftIntersections : sample.RightIntersections;
            // Intersections accumulate under each rule. If the same rule were scanned twice on one
            // side, its points would be appended, not replaced.
            if (!dict.ContainsKey(rule))
                dict[rule] = new List<Point3d>();
            dict[rule].AddRange(intersections);

            // Resolve width
            if (intersections.Count == 0)
            {
                string sideLabel = leftSide ? "Left" : "Right";
                string warning = $"[Station {sample.Station:F2}] No intersection found on layer '{rule.Layer}' ({sideLabel})";
                warnings.Add(warning);

                // A rule that is not Optional still yields null after its warning, because control
                // falls through to the final return null.
                if (rule.Optional) return null;
            }
            else
            {
                // The nearest hit decides the width, since TargetFinder returns the points sorted
                // nearest first.
                var first = intersections.First();
                double measuredWidth = start.DistanceTo(first);

                // Use FixedWidth when specified, otherwise use the measured distance
                double width = rule.FixedWidth.HasValue
                    ? rule.FixedWidth.Value
                    : measuredWidth;

                return new ComponentSpec
                {
                    Type = rule.ComponentType,
                    SubassemblyName = null,
                    Width = width,
                    Parameters = new Dictionary<string, string>(rule.Parameters),
                };
            }

            return null;
        }

        /// <summary>
        /// Returns rules applicable to the requested side, sorted by priority (ascending).
        /// "Both" rules are included for every side query.
        /// </summary>
        private IEnumerable<LayerRule> GetRulesForSide(string side)
        {
            // Side matching ignores case. A rule whose Side is neither "Both" nor one of the two
            // sides is never scanned.
            return _config.LayerRules
                .Where(r =>
                    string.Equals(r.Side, "Both", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Side, side, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Priority);
        }
    }

    /// <summary>
    /// Holds the scanning result for one station along the alignment.
    /// </summary>
    public class StationComponentResult
    {
        public double Station { get; set; }

        /// <summary>Component specs for the left side, in rule priority order.</summary>
        public List<ComponentSpec> LeftComponents { get; set; } = new();

        /// <summary>Component specs for the right side, in rule priority order.</summary>
        public List<ComponentSpec> RightComponents { get; set; } = new();

        /// <summary>Non-fatal warnings raised during scanning at this station.</summary>
        public List<string> Warnings { get; set; } = new();
    }
}
