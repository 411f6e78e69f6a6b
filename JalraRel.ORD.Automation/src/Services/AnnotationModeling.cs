/*
 * Exposes three read-only queries, each returning an anonymous result object with ok set to true,
 * the echoed filter or topic, a list of records and that list's count. The two listing methods
 * fetch the geometric model from the session on every call and keep annotation definitions or
 * groups whose names contain the filter text, ignoring case. The guidance method never reads the
 * model; it picks fixed records by topic keyword. The session field is the only state, created
 * once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class AnnotationModeling
    {
        /// <summary>
        /// One session per instance; each listing call asks it for the model afresh, so results
        /// reflect the model at call time.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();

        public object ListAnnotationDefinitions(string nameFilter)
        {
            var model = _session.GetGeometricModel();
            var rows = new List<object>();
            foreach (AnnotationDefinition definition in model.AnnotationDefinitions)
            {
                var className = definition.AnnotationClassName;
                var schemaName = definition.AnnotationSchemaName;
                // Definitions with neither a class nor a schema name are dropped, which guarantees
                // displayName below is never blank.
                if (string.IsNullOrWhiteSpace(className) && string.IsNullOrWhiteSpace(schemaName))
                    continue;
                // Class name wins, schema name is the fallback: class "" with schema "Abc" gives
                // name "Abc".
                var displayName = !string.IsNullOrWhiteSpace(className) ? className : schemaName;
                // A blank filter keeps every row; otherwise a row stays if the filter occurs in
                // the display name or the schema name, so "road" matches "RoadLabel" in any letter
                // case.
                if (!string.IsNullOrWhiteSpace(nameFilter) &&
                    displayName.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (schemaName ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                rows.Add(new
                {
                    name = displayName,
                    annotation_class_name = className,
                    annotation_schema_name = schemaName
                });
            }

            // A null filter is echoed as "" so callers always get a string.
            return new
            {
                ok = true,
                name_filter = nameFilter ?? "",
                definitions = rows,
                count = rows.Count
            };
        }

        public object ListAnnotationGroups(string nameFilter)
        {
            var model = _session.GetGeometricModel();
            var groups = new List<object>();
            foreach (AnnotationGroup group in model.AnnotationGroups)
            {
                // Unnamed groups are skipped before filtering, so the filter is only ever tested
                // against a non-blank name.
                var name = ((NamedModelEntity)group).Name;
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (!string.IsNullOrWhiteSpace(nameFilter) &&
                    name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var definitionNames = new List<string>();
                // Same class-then-schema fallback as above; definitions with no usable name are
                // left out, so annotation_count counts named definitions only and can be lower
                // than the group's real size.
                foreach (AnnotationDefinition def in group.AnnotationDefinitions)
                {
                    var defName = def.AnnotationClassName;
                    if (string.IsNullOrWhiteSpace(defName))
                        defName = def.AnnotationSchemaName;
                    if (!string.IsNullOrWhiteSpace(defName))
                        definitionNames.Add(defName);
                }

                groups.Add(new
                {
                    name,
                    annotation_count = definitionNames.Count,
                    definition_names = definitionNames
                });
            }

            return new
            {
                ok = true,
                name_filter = nameFilter ?? "",
                groups,
                count = groups.Count
            };
        }

        public object GetDrawingProductionGuidance(string topic)
        {
            // Topic is trimmed and lower-cased, and blank means "all": " XS " becomes "xs".
            var t = string.IsNullOrWhiteSpace(topic) ? "all" : topic.Trim().ToLowerInvariant();
            var records = new List<object>();
            // Each block is tested on its own, so "all" yields four records, a single alias yields
            // one, and an unknown topic yields an empty list while ok stays true.
            if (t == "all" || t == "cross_section" || t == "xs")
            {
                records.Add(new
                {
                    task = "cross_section_drawings",
                    ord_path = "Home → Corridor → Create Cross Section Drawing",
                    mcp_coverage = "ui_only",
                    mcp_region_hints = new[] { "ord.get_cross_section_cut_points", "ord.list_cross_section_stations" }
                });
            }

            if (t == "all" || t == "sheet" || t == "plan" || t == "profile")
            {
                records.Add(new
                {
                    task = "plan_profile_sheets",
                    ord_path = "OpenRoads Drawing → Create Drawing → Plan/Profile/Sheet",
                    mcp_coverage = "ui_only",
                    note = "Civil 3D c3d.sheet.* has no ORD equivalent in MCP yet."
                });
            }

            if (t == "all" || t == "hydraulics" || t == "drainage")
            {
                records.Add(new
                {
                    task = "hydraulics_sizing",
                    ord_path = "Drainage & Utilities → Analyze / OpenFlows",
                    mcp_coverage = "ui_only",
                    mcp_region_hints = new[] { "ord.list_drainage_nodes", "ord.list_drainage_conduits", "ord.list_drainage_reaches" }
                });
            }

            if (t == "all" || t == "quantities" || t == "earthwork")
            {
                records.Add(new
                {
                    task = "quantities_earthwork",
                    ord_path = "Corridor → Process → Quantities Report",
                    mcp_coverage = "partial",
                    mcp_region_hints = new[] { "ord.get_corridor_volumes", "ord.list_corridor_surfaces" }
                });
            }

            // The normalized topic is echoed, not the raw input.
            return new
            {
                ok = true,
                topic = t,
                guidance = records,
                count = records.Count
            };
        }
    }
}
