// PHASE A PLACEHOLDER (issue 13): missing in every part; written here only with the members its
// callers call (PipeSession), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    internal static class FlagClashMitigationCommand
    {
        public static string FlagHorizontalDetour(Transaction tr, Database db, string networkName, string pipeName, string axis, double offsetM, string direction, string clashId) => throw new NotImplementedException("phase B, issue 13");
        public static string FlagEscalation(Transaction tr, Database db, string networkName, string pipeName, string clashId, string note) => throw new NotImplementedException("phase B, issue 13");
        public static string FlagCorridorDetour(Transaction tr, Database db, string corridorName, string baselineName, string axis, double offsetM, string direction, string clashId) => throw new NotImplementedException("phase B, issue 13");
    }
}
