/*
 * Reads drainage and utility data from the active geometric model. It lists subsurface nodes,
 * conduits (links) and reaches, and lists feature definitions whose names look drainage-related.
 * Each list method resolves the subsurface model anew through GetSubsurfaceModel, which depends on
 * the shared OrdSession's geometric model. Each returns an anonymous object with success, the
 * items and their count. Node and conduit placement are not carried out; those two methods throw
 * NotSupportedException with a message telling the user how to do the step by hand.
 */
using System;
using System.Collections.Generic;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;
using Bentley.Civil.Subsurface.SDKNet;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class DrainageModeling
    {
        /// <summary>
        /// One session per instance supplies the geometric model that every query in this class
        /// starts from.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();

        /// <summary>
        /// Wraps the session's geometric model in a subsurface view. When that yields null, an
        /// InvalidOperationException with guidance is thrown, so the list calls never run against a
        /// missing model.
        /// </summary>
        private SubsurfaceModel GetSubsurfaceModel()
        {
            SubsurfaceModel model = SubsurfaceModel.Create(_session.GetGeometricModel());
            if (model == null)
            {
                throw new InvalidOperationException(
                    "No drainage/subsurface model in this DGN. Activate Drainage & Utilities workflow in ORD first.");
            }

            return model;
        }

        public object ListDrainageNodes()
        {
            SubsurfaceModel sub = GetSubsurfaceModel();
            var list = new List<object>();
            // Each node is reduced to name, feature name and definition name. The null-conditional
            // leaves featureDefinitionName null for a node without a definition instead of
            // throwing.
            foreach (Node node in sub.GetNodes())
            {
                list.Add(new
                {
                    name = node.Name,
                    featureName = node.FeatureName,
                    featureDefinitionName = node.FeatureDefinition?.Name
                });
            }

            return new { success = true, nodes = list, count = list.Count };
        }

        public object ListDrainageConduits()
        {
            SubsurfaceModel sub = GetSubsurfaceModel();
            var list = new List<object>();
            // Conduits are the subsurface model's links and are reported with the same three
            // fields as nodes.
            foreach (Link link in sub.GetLinks())
            {
                list.Add(new
                {
                    name = link.Name,
                    featureName = link.FeatureName,
                    featureDefinitionName = link.FeatureDefinition?.Name
                });
            }

            return new { success = true, conduits = list, count = list.Count };
        }

        public object ListDrainageReaches()
        {
            SubsurfaceModel sub = GetSubsurfaceModel();
            var list = new List<object>();
            // Reaches are reported with name and feature name only; no definition name is read for
            // them.
            foreach (Reach reach in sub.GetReachs())
            {
                list.Add(new
                {
                    name = reach.Name,
                    featureName = reach.FeatureName
                });
            }

            return new { success = true, reaches = list, count = list.Count };
        }

        public object ListDrainageFeatureDefinitions(string categoryHint)
        {
            GeometricModel gm = _session.GetGeometricModel();
            var list = new List<object>();
            // A null definition or a blank name is skipped before any matching, so neither can
            // throw in the IndexOf checks.
            foreach (FeatureDefinition fd in gm.FeatureDefinitions)
            {
                string name = fd != null ? fd.Name : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // A definition counts as drainage-related when its name contains any of these
                // keywords, ignoring case. For example, 'Storm Manhole' and 'Sanitary Pipe'
                // qualify and 'Curb' does not.
                bool utility = name.IndexOf("Drainage", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Conduit", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Node", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Sanitary", StringComparison.OrdinalIgnoreCase) >= 0;

                // With a hint, a name passes if it contains the hint or is drainage-related. With
                // hint 'Pipe', 'Pipe Rack' and 'Storm Inlet' are kept and 'Curb' is dropped.
                if (!string.IsNullOrWhiteSpace(categoryHint)
                    && name.IndexOf(categoryHint, StringComparison.OrdinalIgnoreCase) < 0
                    && !utility)
                {
                    continue;
                }

                // Without a hint only drainage-related names pass, so 'Pipe Rack' would be dropped
                // here.
                if (string.IsNullOrWhiteSpace(categoryHint) && !utility)
                {
                    continue;
                }

                list.Add(new { name = name, description = fd.Description });
            }

            if (list.Count == 0 && !string.IsNullOrWhiteSpace(categoryHint))
            {
                // Fallback: show all definitions matching hint
                foreach (FeatureDefinition fd in gm.FeatureDefinitions)
                {
                    string name = fd != null ? fd.Name : null;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    if (name.IndexOf(categoryHint, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    list.Add(new { name = name, description = fd.Description });
                }
            }

            return new { success = true, featureDefinitions = list, count = list.Count };
        }

        public object PlaceDrainageNode(string featureDefinition, double x, double y, double? z, string namePrefix)
        {
            // Always throws. The message carries the feature definition and coordinates so the
            // user can place the node by hand and then list nodes to confirm it.
            throw new NotSupportedException(
                "ORD 2023 Subsurface SDK supports browse (list nodes/conduits) but not programmatic Place Node. "
                    + "In ORD use Drainage & Utilities → Place Node with feature definition '"
                    + featureDefinition
                    + "' at (" + x + ", " + y + "). Then use ord.list_drainage_nodes to verify.");
        }

        public object PlaceDrainageConduit(
            string featureDefinition,
            string startNodeName,
            string endNodeName,
            string description,
            string namePrefix)
        {
            // Always throws as well. The message names both end nodes and the feature definition
            // so the conduit can be drawn by hand from upstream to downstream.
            throw new NotSupportedException(
                "ORD 2023 Subsurface SDK supports browse but not programmatic Place Conduit. "
                    + "In ORD connect '" + startNodeName + "' → '" + endNodeName + "' with Place Conduit "
                    + "(feature definition: " + featureDefinition + "). Connect upstream to downstream.");
        }
    }
}
