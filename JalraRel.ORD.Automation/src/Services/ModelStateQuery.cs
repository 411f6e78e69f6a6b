/*
 * Summarises the open DGN by combining an alignment listing and a terrain listing, both including
 * referenced models. It splits alignments into active and referenced counts. It adds a warning
 * with a matching recommendation when every alignment is referenced or when there is no terrain.
 * The returned ModelStateResult trims its lists to maxItems while the counts stay complete, and
 * its corridor fields are always empty and zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class ModelStateQuery
    {
        private readonly AlignmentQuery _alignments = new();
        private readonly TerrainQuery _terrains = new();

        public ModelStateResult BuildModelState(int maxItems = 100)
        {
            var alignmentsResult = _alignments.ListAlignments(includeReferences: true);
            var terrains = _terrains.ListTerrains(includeReferences: true);

            var warnings = new List<string>();
            var recommendations = new List<string>();

            var activeAlignments = 0;
            var referencedAlignments = 0;
            // Rows are anonymous objects typed as object, so the isReference flag is read by
            // reflection; a row lacking it counts as active.
            foreach (var row in alignmentsResult.Alignments)
            {
                if (GetBool(row, "isReference"))
                {
                    referencedAlignments++;
                }
                else
                {
                    activeAlignments++;
                }
            }

            // Fires only when some alignments exist and none live in the active model; an empty
            // model produces no alignment warning.
            if (alignmentsResult.Alignments.Count > 0 && activeAlignments == 0)
            {
                warnings.Add($"{alignmentsResult.Alignments.Count} alignment(s) exist only in referenced DGNs.");
                recommendations.Add("Use qualifiedName from ord.list_alignments.");
            }

            if (terrains.Terrains.Count == 0)
            {
                warnings.Add("No terrain models found.");
                recommendations.Add("Reference or create EG terrain in ORD.");
            }

            // Take truncates only the returned lists: 250 alignments with maxItems 100 give 100
            // rows but an AlignmentCount of 250. A maxItems of zero or less yields empty lists.
            return new ModelStateResult
            {
                Alignments = alignmentsResult.Alignments.Take(maxItems).ToList(),
                AlignmentCount = alignmentsResult.Alignments.Count,
                ActiveAlignmentCount = activeAlignments,
                ReferencedAlignmentCount = referencedAlignments,
                Terrains = terrains.Terrains.Take(maxItems).ToList(),
                TerrainCount = terrains.Terrains.Count,
                Corridors = Array.Empty<object>(),
                CorridorCount = 0,
                Warnings = warnings,
                Recommendations = recommendations,
                ReferenceModelsScanned = alignmentsResult.ReferenceModelsScanned,
                GeometricModelsScanned = alignmentsResult.GeometricModelsScanned
            };
        }

        /// <summary>
        /// Returns true only when the property exists and holds a boxed true; null rows, missing
        /// properties and non-bool values all give false.
        /// </summary>
        private static bool GetBool(object row, string property)
        {
            if (row == null)
            {
                return false;
            }
            var pi = row.GetType().GetProperty(property);
            if (pi == null)
            {
                return false;
            }
            var val = pi.GetValue(row);
            return val is bool b && b;
        }
    }

    internal sealed class ModelStateResult
    {
        public IReadOnlyList<object> Alignments { get; set; }
        public int AlignmentCount { get; set; }
        public int ActiveAlignmentCount { get; set; }
        public int ReferencedAlignmentCount { get; set; }
        public IReadOnlyList<object> Terrains { get; set; }
        public int TerrainCount { get; set; }
        public IReadOnlyList<object> Corridors { get; set; }
        public int CorridorCount { get; set; }
        public IReadOnlyList<string> Warnings { get; set; }
        public IReadOnlyList<string> Recommendations { get; set; }
        public int ReferenceModelsScanned { get; set; }
        public int GeometricModelsScanned { get; set; }
    }
}
