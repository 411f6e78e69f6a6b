// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api.Timeliner): not the real product.
// The document's task tree, as read from the scene file.
using System;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api.Timeliner
{
    public static class TimelinerDocumentExtensions
    {
        public static DocumentTimeliner GetTimeliner(this Document document) => document.Timeliner;
    }

    public class DocumentTimeliner
    {
        internal List<TimelinerTask> TaskList { get; } = new List<TimelinerTask>();
        public IReadOnlyList<TimelinerTask> Tasks => TaskList;
    }

    public enum TimelinerTaskStatus { NotStarted, InProgress, Complete }

    public class TimelinerTask
    {
        internal List<TimelinerTask> ChildList { get; } = new List<TimelinerTask>();
        public string DisplayName { get; internal set; } = "";
        public string SimulationTaskTypeName { get; internal set; } = "";
        public DateTime? PlannedStartDate { get; internal set; }
        public DateTime? PlannedEndDate { get; internal set; }
        public DateTime? ActualStartDate { get; internal set; }
        public DateTime? ActualEndDate { get; internal set; }
        public IReadOnlyList<TimelinerTask> Children => ChildList;

        /// <summary>From the actual dates: none yet, started, or finished.</summary>
        public TimelinerTaskStatus TaskStatus
            => ActualEndDate.HasValue ? TimelinerTaskStatus.Complete
             : ActualStartDate.HasValue ? TimelinerTaskStatus.InProgress
             : TimelinerTaskStatus.NotStarted;
    }
}
