/*
 * Looks up corridors across all geometric model scopes of a session, either by case-insensitive
 * name or by reference identity, and resolves a corridor's baseline alignment through
 * GeometricModelCatalog. CorridorScope pairs a found corridor with the scope that holds it.
 */
using System;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class CorridorQuery
    {
        private readonly OrdSession _session = new OrdSession();

        /// <summary>
        /// Returns the first case-insensitive name match in scope order. A blank name, or no match
        /// at all, throws rather than returning null.
        /// </summary>
        public Corridor FindByName(string corridorName, bool includeReferences = true)
        {
            if (string.IsNullOrWhiteSpace(corridorName))
                throw new ArgumentException("corridorName is required");

            foreach (var scope in _session.GetAllGeometricModelScopes(includeReferences))
            foreach (var c in scope.Model.Corridors)
                if (string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase))
                    return c;

            throw new InvalidOperationException($"Corridor not found: '{corridorName}'");
        }
        /// <summary>
        /// Matches by reference, so only the very same Corridor object enumerated from a scope
        /// counts. Returns null for a null corridor or when there is no match.
        /// </summary>
        public CorridorScope FindScope(Corridor corridor, bool includeReferences = true)
        {
            if (corridor == null) return null;
            foreach (var scope in _session.GetAllGeometricModelScopes(includeReferences))
                foreach (var c in scope.Model.Corridors)
                    if (object.ReferenceEquals(c, corridor))
                        return new CorridorScope { Corridor = c, Scope = scope };
            return null;
        }
        
        public AlignmentReference ResolveBaseline(Corridor corridor, string corridorSourceFile = null)
        {
            // A null corridor yields an unlinked reference rather than null, so callers can still
            // read its fields.
            if (corridor == null) return new AlignmentReference { IsLinked = false };
            return GeometricModelCatalog.InferCorridorBaseline(corridor, _session, corridorSourceFile);
        }

        public static int CountTemplateDrops(Corridor corridor)
        {
            int count = 0;
            if (corridor == null) return 0;
            foreach (var drop in corridor.TemplateDrops) count++;
            return count;
        }
    }

    internal sealed class CorridorScope
    {
        public Corridor Corridor { get; set; }
        public GeometricModelScope Scope { get; set; }
    }
}
