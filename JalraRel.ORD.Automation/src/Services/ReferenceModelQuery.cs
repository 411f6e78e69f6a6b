/*
 * Lists the geometric model scopes of the edit connection, optionally leaving out references. Each
 * scope is reported with its file and attachment details, a count of alignments that
 * GeometricModelCatalog.IsDesignAlignment accepts, and a count of all its terrain surfaces.
 */
using System;
using System.Collections.Generic;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// List design / reference geometric models loaded in the ORD session.
    /// </summary>
    internal sealed class ReferenceModelQuery
    {
        private readonly OrdSession _session = new OrdSession();

        public object ListGeometricModels(bool includeReferences)
        {
            IReadOnlyList<GeometricModelScope> scopes = GeometricModelCatalog.GetAllScopes(_session.GetEditConnection());
            var items = new List<object>();
            foreach (GeometricModelScope scope in scopes)
            {
                // References are dropped only when includeReferences is false; active and
                // non-reference scopes are always listed.
                if (!includeReferences && scope.IsReference)
                    continue;

                int alignmentCount = 0;
                int terrainCount = 0;
                foreach (Alignment al in scope.Model.Alignments)
                {
                    if (GeometricModelCatalog.IsDesignAlignment(al))
                        alignmentCount++;
                }
                // The surfaces are enumerated only to count them, because the count is not read
                // from a property.
                foreach (TerrainSurface _ in scope.Model.TerrainSurfaces)
                    terrainCount++;

                items.Add(new
                {
                    model = scope.ModelName,
                    file = scope.FileName,
                    referenceBase = scope.FileBaseName,
                    isReference = scope.IsReference,
                    isActive = scope.IsActive,
                    attachment = scope.AttachmentDescription,
                    alignments = alignmentCount,
                    terrains = terrainCount
                });
            }
            // The count is the number of scopes left after filtering, not the number found.
            return new
            {
                ok = true,
                includeReferences,
                models = items,
                count = items.Count,
                hint = "Use qualified names from ord.list_alignments (e.g. 'Road A@design.dgn') when the same name exists in multiple references."
            };
        }
    }
}
