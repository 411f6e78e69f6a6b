/*
 * Lists and looks up alignments across the active DGN and, optionally, its referenced models. Both
 * listing and lookup walk the scopes from OrdSession.GetAllGeometricModelScopes. They rely on
 * GeometricModelCatalog to derive each alignment's display name and scope-qualified name, so a
 * name printed by the listing can be passed back to FindByName. Listing yields one anonymous row
 * per design alignment plus a sorted name list with case-insensitive duplicates removed.
 * ListAlignmentNames and ListAlignmentsResponse are thin projections of that same result.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Carries one listing pass. AlignmentNames holds the deduplicated, sorted qualified names,
    /// while Alignments keeps one row per alignment found, so the two lists can differ in length.
    /// </summary>
    internal sealed class AlignmentListResult
    {
        public bool IncludeReferences { get; set; }
        public IReadOnlyList<string> AlignmentNames { get; set; }
        public IReadOnlyList<object> Alignments { get; set; }
        /// <summary>
        /// Number of scanned scopes flagged as references; GeometricModelsScanned counts every
        /// scanned scope, active ones included.
        /// </summary>
        public int ReferenceModelsScanned { get; set; }
        public int GeometricModelsScanned { get; set; }
    }

    internal sealed class AlignmentQuery
    {
        private readonly OrdSession _session = new();

        public IReadOnlyList<string> ListAlignmentNames(bool includeReferences = true)
        {
            return ListAlignments(includeReferences).AlignmentNames;
        }

        public AlignmentListResult ListAlignments(bool includeReferences = true)
        {
            var rows = new List<object>();
            var qualifiedNames = new List<string>();
            var scopes = _session.GetAllGeometricModelScopes(includeReferences);

            foreach (var scope in scopes)
            {
                // Here the index counts only alignments that pass the design filter, and it is
                // handed to ResolveAlignmentDisplayName together with the scope.
                var index = 0;
                foreach (var alignment in scope.Model.Alignments)
                {
                    if (!GeometricModelCatalog.IsDesignAlignment(alignment))
                    {
                        continue;
                    }

                    var displayName = GeometricModelCatalog.ResolveAlignmentDisplayName(alignment, index, scope);
                    var qualifiedName = GeometricModelCatalog.BuildQualifiedName(displayName, scope);
                    var leaf = GeometricModelCatalog.GetFeatureDefinitionLeaf(alignment);

                    rows.Add(new
                    {
                        name = alignment.Name ?? "",
                        featureDefinition = leaf,
                        featureName = alignment.FeatureName ?? "",
                        featureDescription = alignment.FeatureDescription ?? "",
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

            // Names that differ only in letter case collapse to one entry, and the ordering
            // ignores case as well.
            var uniqueNames = qualifiedNames
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new AlignmentListResult
            {
                IncludeReferences = includeReferences,
                AlignmentNames = uniqueNames,
                Alignments = rows,
                ReferenceModelsScanned = scopes.Count(s => s.IsReference),
                GeometricModelsScanned = scopes.Count
            };
        }

        public object ListAlignmentsResponse(bool includeReferences = true)
        {
            var result = ListAlignments(includeReferences);
            // count reports the number of rows, which can exceed the length of alignments when
            // qualified names repeat.
            return new
            {
                ok = true,
                includeReferences = result.IncludeReferences,
                alignments = result.AlignmentNames,
                alignmentRows = result.Alignments,
                count = result.Alignments.Count,
                referenceModelsScanned = result.ReferenceModelsScanned,
                geometricModelsScanned = result.GeometricModelsScanned
            };
        }

        /// <summary>
        /// Resolves a name to exactly one final alignment across all scopes, always including
        /// references. A qualified name is split into a target name and a reference hint, and an
        /// explicit referenceFile replaces the parsed hint; when a hint is present, only scopes
        /// matching it are searched. An alignment matches, case-insensitively, when the target
        /// equals one of its name candidates or its display name, or when the full input equals its
        /// qualified name. Zero matches throws InvalidOperationException, and so do several
        /// matches, listing the qualified names to choose from.
        /// </summary>
        public Alignment FindByName(string alignmentName, string? referenceFile = null)
        {
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                throw new System.ArgumentException("alignmentName is required");
            }

            var (target, parsedHint) = GeometricModelCatalog.ParseQualifiedName(alignmentName);
            var effectiveHint = referenceFile ?? parsedHint;
            var matches = new List<(GeometricModelScope Scope, Alignment Alignment, string DisplayName)>();

            foreach (var scope in _session.GetAllGeometricModelScopes(includeReferences: true))
            {
                if (!string.IsNullOrWhiteSpace(effectiveHint) && !scope.MatchesReferenceHint(effectiveHint))
                {
                    continue;
                }

                var index = 0;
                foreach (var alignment in scope.Model.Alignments)
                {
                    // Non-final elements are skipped but the index still advances, so here it
                    // counts every alignment in the scope, not only the ones compared.
                    if (!alignment.IsFinalElement)
                    {
                        index++;
                        continue;
                    }

                    var displayName = GeometricModelCatalog.ResolveAlignmentDisplayName(alignment, index, scope);
                    var qualifiedName = GeometricModelCatalog.BuildQualifiedName(displayName, scope);
                    if (GeometricModelCatalog.NameMatches(target, GeometricModelCatalog.AlignmentNameCandidates(alignment))
                        || string.Equals(displayName, target, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(qualifiedName, alignmentName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add((scope, alignment, displayName));
                    }

                    index++;
                }
            }

            if (matches.Count == 0)
            {
                var hintHelp = string.IsNullOrWhiteSpace(effectiveHint)
                    ? " Try ord.list_geometric_models and ord.list_alignments with includeReferences=true."
                    : $" No match in reference '{effectiveHint}'.";
                throw new System.InvalidOperationException($"Alignment not found: '{alignmentName}'.{hintHelp}");
            }

            if (matches.Count > 1)
            {
                var options = string.Join(", ", matches.Select(m => GeometricModelCatalog.BuildQualifiedName(m.DisplayName, m.Scope)));
                throw new System.InvalidOperationException(
                    $"Multiple alignments match '{alignmentName}'. Use a qualified name: {options}");
            }

            return matches[0].Alignment;
        }

        /// <summary>
        /// Returns the length of the alignment's linear geometry, or 0 when it has none.
        /// </summary>
        public double GetAlignmentEndStation(Alignment alignment)
        {
            var le = alignment.LinearGeometry;
            if (le == null)
            {
                return 0;
            }
            return le.Length;
        }
    }
}
