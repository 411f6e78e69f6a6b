// PHASE A PLACEHOLDER (issue 11): missing in every part; written here only with the members its
// callers call (AutomationDirectDispatch), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Autodesk.AutoCAD.ApplicationServices;

namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    internal static class RegionLayoutCompareCommand
    {
        public static string CompareRegionLayout(Transaction tr, Database db, Document doc, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string InspectRoadLayout(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string InspectRegionAssembly(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
    }
}
