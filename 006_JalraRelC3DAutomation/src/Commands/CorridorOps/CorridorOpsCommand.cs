// PHASE A PLACEHOLDER (issue 11): missing in every part; written here only with the members its
// callers call (AutomationDirectDispatch, CorridorWizardCommand), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.CorridorOps
{
    internal static class CorridorOpsCommand
    {
        public static string ListCorridors(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string RebuildCorridor(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string CreateCorridorSurface(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string GetCorridorCodes(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string ExtractFeatureLines(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string SetCorridorRegions(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string SplitCorridorRegion(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string SetCorridorRegionFrequency(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
    }
}
