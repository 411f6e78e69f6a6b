/*
 * Holds one station span with its bounds, signature data, assembly name, station count and left
 * and right component lists, and formats a one-line summary.
 */
using System.Collections.Generic;
using JalraRel.C3D.Automation.Config;
namespace JalraRel.C3D.Automation.Signatures
{
    // ============================================================================
    // 领域数据
    // ============================================================================
    public class StationRegion
    {
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        /// <summary>
        /// Recomputed on every read from the two bounds; for example, 100 to 150.5 gives 50.5.
        /// </summary>
        public double Length { get { return EndStation - StartStation; } }

        public string Signature { get; set; }
        public string SignatureHash { get; set; }
        public string ShortLabel { get; set; }

        public string AssemblyName { get; set; }
        public int StationCount { get; set; }

        /// <summary>
        /// Both lists start empty, so components can be added without a null check.
        /// </summary>
        public List<ComponentSpec> LeftComponents { get; set; } = new List<ComponentSpec>();
        public List<ComponentSpec> RightComponents { get; set; } = new List<ComponentSpec>();

        public override string ToString()
        {
            // Bounds print with two decimals, as in "[100.00–150.50]"; StationCount is printed as
            // set, not derived from Length.
            return string.Format("[{0:F2}–{1:F2}] {2} ({3} stations)",
                StartStation, EndStation, AssemblyName, StationCount);
        }
    }

}
