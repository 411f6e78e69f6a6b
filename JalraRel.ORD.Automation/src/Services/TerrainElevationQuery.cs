/*
 * Returns the elevation of a terrain surface at an X/Y point. When no terrain name is given, the
 * first name from ListTerrainNames(true) is used, and an empty list throws. A point outside the
 * surface is not an error: the elevation is null and inside is false.
 */
using System;
using System.Collections.Generic;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Query terrain elevation at an X/Y point via OpenRoads terrain service.
    /// </summary>
    internal sealed class TerrainElevationQuery
    {
        private readonly TerrainQuery _terrains = new TerrainQuery();

        public object GetElevationAtPoint(string terrainName, double x, double y)
        {
            if (string.IsNullOrWhiteSpace(terrainName))
            {
                IReadOnlyList<string> names = _terrains.ListTerrainNames(true);
                if (names.Count == 0)
                    throw new InvalidOperationException("No terrain surfaces in the DGN.");
                // Chooses the same terrain that the cut/fill methods in ProfileQuery pick when
                // their terrain name is blank.
                terrainName = names[0];
            }

            TerrainSurface terrain = _terrains.FindByName(terrainName, null);
            // Z is set to 0 because the request carries only X and Y.
            DPoint3d pt = new DPoint3d(x, y, 0);
            double? z = _terrains.GetElevationAt(terrain, pt);

            return new
            {
                ok = true,
                terrain = terrainName,
                x = Math.Round(x, 3),
                y = Math.Round(y, 3),
                elevation = z.HasValue ? (object)Math.Round(z.Value, 3) : null,
                inside = z.HasValue
            };
        }
    }
}
