/*
 * Gathers terrain surfaces from the geometric model scopes the session reports, names them through
 * GeometricModelCatalog, and returns them as a typed result or an anonymous response object.
 * ListTerrains and FindByName walk scopes and surfaces the same way, counting an index per scope,
 * so a name shown by a listing resolves back to the same surface. GetElevationAt then samples a
 * chosen surface's DTM at a plan point. Each call asks the session for scopes again rather than
 * keeping earlier results.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Carries one ListTerrains pass: TerrainNames is sorted and deduplicated, while Terrains keeps
    /// one row per surface in scan order.
    /// </summary>
    internal sealed class TerrainListResult
    {
        public bool IncludeReferences { get; set; }
        public IReadOnlyList<string> TerrainNames { get; set; }
        public IReadOnlyList<object> Terrains { get; set; }
        public int ReferenceModelsScanned { get; set; }
        public int GeometricModelsScanned { get; set; }
    }

    /// <summary>
    /// Lists and resolves terrain surfaces across the active model and its references, following
    /// the same rules as AlignmentQuery.
    /// </summary>
    internal sealed class TerrainQuery
    {
        /// <summary>
        /// One session per query instance, shared by every method here.
        /// </summary>
        private readonly OrdSession _session = new();

        public IReadOnlyList<string> ListTerrainNames(bool includeReferences = true)
        {
            return ListTerrains(includeReferences).TerrainNames;
        }

        public TerrainListResult ListTerrains(bool includeReferences = true)
        {
            var rows = new List<object>();
            var qualifiedNames = new List<string>();
            // Used three times below: for the walk, for the reference count and for the total
            // count.
            var scopes = _session.GetAllGeometricModelScopes(includeReferences);

            foreach (var scope in scopes)
            {
                // The index counts every terrain in the scope and gives unnamed surfaces distinct
                // display names.
                var index = 0;
                foreach (var terrain in scope.Model.TerrainSurfaces)
                {
                    var displayName = GeometricModelCatalog.ResolveTerrainDisplayName(terrain, index, scope);
                    var qualifiedName = GeometricModelCatalog.BuildQualifiedName(displayName, scope);

                    // Null names become empty strings, so each row field is a string.
                    rows.Add(new
                    {
                        name = terrain.Name ?? "",
                        featureName = terrain.FeatureName ?? "",
                        featureDescription = terrain.FeatureDescription ?? "",
                        displayName,
                        qualifiedName,
                        modelName = scope.ModelName,
                        fileName = scope.FileName,
                        fileBaseName = scope.FileBaseName,
                        isReference = scope.IsReference,
                        isActive = scope.IsActive
                    });
                    qualifiedNames.Add(qualifiedName);
                    index++;
                }
            }

            // Unlike rows, these names are deduplicated case-insensitively, so count can exceed
            // the number of names.
            var uniqueNames = qualifiedNames
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // GeometricModelsScanned counts every scope, including scopes that hold no terrains;
            // ReferenceModelsScanned counts only those flagged IsReference.
            return new TerrainListResult
            {
                IncludeReferences = includeReferences,
                TerrainNames = uniqueNames,
                Terrains = rows,
                ReferenceModelsScanned = scopes.Count(s => s.IsReference),
                GeometricModelsScanned = scopes.Count
            };
        }

        /// <summary>
        /// ok is always true in this object; failures come out as exceptions from ListTerrains
        /// instead.
        /// </summary>
        public object ListTerrainsResponse(bool includeReferences = true)
        {
            var result = ListTerrains(includeReferences);
            return new
            {
                ok = true,
                includeReferences = result.IncludeReferences,
                terrains = result.TerrainNames,
                terrainRows = result.Terrains,
                count = result.Terrains.Count,
                referenceModelsScanned = result.ReferenceModelsScanned,
                geometricModelsScanned = result.GeometricModelsScanned
            };
        }

        /// <summary>
        /// An explicit referenceFile takes precedence over a hint parsed from the name. The lookup
        /// throws unless exactly one terrain matches, listing the qualified options when more than
        /// one does.
        /// </summary>
        public TerrainSurface FindByName(string terrainName, string? referenceFile = null)
        {
            if (string.IsNullOrWhiteSpace(terrainName))
            {
                throw new System.ArgumentException("terrainName is required");
            }

            // The bare target is compared with surface names, and the parsed hint picks the model
            // file.
            var (target, parsedHint) = GeometricModelCatalog.ParseQualifiedName(terrainName);
            // The ?? operator only replaces null, so an empty referenceFile still overrides the
            // parsed hint, and then the whitespace check below turns off scope filtering entirely.
            var effectiveHint = referenceFile ?? parsedHint;
            var matches = new List<(GeometricModelScope Scope, TerrainSurface Terrain, string DisplayName)>();

            foreach (var scope in _session.GetAllGeometricModelScopes(includeReferences: true))
            {
                if (!string.IsNullOrWhiteSpace(effectiveHint) && !scope.MatchesReferenceHint(effectiveHint))
                {
                    continue;
                }

                // Counted exactly as in ListTerrains and advanced for non-matching surfaces too,
                // so generated display names agree between the two methods.
                var index = 0;
                foreach (var terrain in scope.Model.TerrainSurfaces)
                {
                    var displayName = GeometricModelCatalog.ResolveTerrainDisplayName(terrain, index, scope);
                    var qualifiedName = GeometricModelCatalog.BuildQualifiedName(displayName, scope);
                    // A surface matches if one of its candidate names fits the bare target, its
                    // display name equals the target, or its qualified name equals the whole input
                    // string.
                    if (GeometricModelCatalog.NameMatches(target, GeometricModelCatalog.TerrainNameCandidates(terrain))
                        || string.Equals(displayName, target, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(qualifiedName, terrainName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // One surface is added at most once per scope; the same name in two scopes
                        // gives two matches.
                        matches.Add((scope, terrain, displayName));
                    }

                    index++;
                }
            }

            if (matches.Count == 0)
            {
                // Without a hint, the message points to the listing tools; with a hint, it names
                // the reference that was searched.
                var hintHelp = string.IsNullOrWhiteSpace(effectiveHint)
                    ? " Try ord.list_geometric_models and ord.list_terrains with includeReferences=true."
                    : $" No match in reference '{effectiveHint}'.";
                throw new System.InvalidOperationException($"Terrain not found: '{terrainName}'.{hintHelp}");
            }

            if (matches.Count > 1)
            {
                // Qualified names are built as in ListTerrains, so any of these options can be
                // passed back in.
                var options = string.Join(", ", matches.Select(m => GeometricModelCatalog.BuildQualifiedName(m.DisplayName, m.Scope)));
                throw new System.InvalidOperationException(
                    $"Multiple terrains match '{terrainName}'. Use a qualified name: {options}");
            }

            // Reached only with exactly one match.
            return matches[0].Terrain;
        }

        /// <summary>
        /// Returns null when there is no DTM, no drape result, or the point falls in a void or outside the terrain. Only
        /// the plan X and Y of the input point matter, and the Z of the draped point is returned.
        /// </summary>
        public double? GetElevationAt(TerrainSurface terrain, Bentley.GeometryNET.DPoint3d planXY)
        {
            var dtm = terrain.DTM;
            if (dtm == null)
            {
                return null;
            }

            // The input Z plays no part; the DTM drapes the plan position onto its surface.
            var result = dtm.DrapePoint(planXY);
            if (result == null)
            {
                return null;
            }
            // Void and External mean the position has no surface below it, so no height is given.
            if (result.Code == Bentley.TerrainModelNET.DTMDrapedPointCode.Void
                || result.Code == Bentley.TerrainModelNET.DTMDrapedPointCode.External)
            {
                return null;
            }

            return result.Coordinates.Z;
        }
    }
}
