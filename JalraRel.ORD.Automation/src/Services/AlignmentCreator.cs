/*
 * Builds a new alignment in the active geometric model from a list of coordinate arrays. The input
 * is validated and converted to 3D points before the model is touched. Then, inside one OrdSession
 * transient run, the points become an open linear curve vector, an alignment is created from it,
 * and its feature definition and name are set. Changes are persisted only if every step succeeds,
 * and the caller gets a plain summary object back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class AlignmentCreator
    {
        private readonly OrdSession _session = new();

        public object CreateFromPolyline(string name, IReadOnlyList<double[]> points, string featureDefinition)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new System.ArgumentException("name is required");
            }
            if (points is null || points.Count < 2)
            {
                throw new System.ArgumentException("At least 2 points required to create an alignment.");
            }

            var pts = new List<DPoint3d>();
            foreach (var p in points)
            {
                if (p == null || p.Length < 2)
                {
                    throw new System.ArgumentException("Each point must have at least [x, y].");
                }
                // A missing third coordinate becomes z = 0, so [10, 20] yields (10, 20, 0); any
                // values past the third are ignored.
                pts.Add(new DPoint3d(p[0], p[1], p.Length > 2 ? p[2] : 0));
            }

            Alignment? created = null;
            _session.RunTransient(con =>
            {
                var model = con.GetActiveGeometricModel();
                if (model == null)
                {
                    throw new System.InvalidOperationException("No active geometric model.");
                }

                var cv = CurveVector.CreateLinear(pts, CurveVector.BoundaryType.Open, false);
                if (cv == null)
                {
                    throw new System.InvalidOperationException("Failed to create curve vector from points.");
                }

                created = model.CreateAlignmentByCurveVector(cv);
                if (created == null)
                {
                    throw new System.InvalidOperationException("Failed to create alignment.");
                }

                // A blank featureDefinition falls back to the baseline definition shown here. The
                // returned summary repeats the same fallback so the reported value matches what
                // was applied.
                var fd = string.IsNullOrWhiteSpace(featureDefinition) ? "Alignment\\Geom_Baseline" : featureDefinition;
                created.SetFeatureDefinition(fd, name);
            });

            return new
            {
                ok = true,
                name,
                pointCount = pts.Count,
                featureDefinition = string.IsNullOrWhiteSpace(featureDefinition) ? "Alignment\\Geom_Baseline" : featureDefinition
            };
        }
    }
}
