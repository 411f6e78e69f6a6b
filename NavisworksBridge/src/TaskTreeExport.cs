/*
 * Serializes the active document's Timeliner task tree to a JSON string. ExportTasksJson reads the
 * top-level tasks and CollectTasks walks them depth-first. Each task becomes one entry in a flat
 * list, and isGroup and childCount are the only record of the hierarchy left in the output.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Timeliner;

namespace NavisworksBridge
{
    internal static class TaskTreeExport
    {
        public static string ExportTasksJson()
        {
            var timeliner = Autodesk.Navisworks.Api.Timeliner.TimelinerDocumentExtensions.GetTimeliner(DocumentAccess.Active());
            var tasks = new System.Collections.Generic.List<object>();
            // If Tasks is null, an empty sequence is walked instead, so the response still reports
            // found=true with count 0.
            CollectTasks(timeliner.Tasks?.Cast<TimelinerTask>() ?? Enumerable.Empty<TimelinerTask>(), tasks);
            return JsonConvert.SerializeObject(new
            {
                found = true,
                count = tasks.Count,
                tasks = tasks
            });
        }

        private static void CollectTasks(System.Collections.Generic.IEnumerable<TimelinerTask> nodes, System.Collections.Generic.List<object> acc)
        {
            foreach (TimelinerTask node in nodes)
            {
                // Children are materialized once so that the count fields and the recursive walk
                // use the same list; a null Children collection counts as zero.
                var children = node.Children?.Cast<TimelinerTask>().ToList() ?? new System.Collections.Generic.List<TimelinerTask>();
                // Dates use the round-trip "o" format and become null when unset. Each entry is
                // added before its children are visited.
                acc.Add(new
                {
                    name = node.DisplayName,
                    status = node.TaskStatus.ToString(),
                    taskType = node.SimulationTaskTypeName,
                    plannedStart = node.PlannedStartDate.HasValue ? node.PlannedStartDate.Value.ToString("o") : null,
                    plannedEnd = node.PlannedEndDate.HasValue ? node.PlannedEndDate.Value.ToString("o") : null,
                    actualStart = node.ActualStartDate.HasValue ? node.ActualStartDate.Value.ToString("o") : null,
                    actualEnd = node.ActualEndDate.HasValue ? node.ActualEndDate.Value.ToString("o") : null,
                    isGroup = children.Count > 0,
                    childCount = children.Count
                });
                // Recursing right after the parent gives pre-order output: a group A holding B
                // (with child D) and C comes out as A, B, D, C.
                if (children.Count > 0) CollectTasks(children, acc);
            }
        }
    }
}
