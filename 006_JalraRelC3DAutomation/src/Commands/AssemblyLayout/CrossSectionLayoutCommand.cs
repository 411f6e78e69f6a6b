// PHASE A PLACEHOLDER (issue 11): missing in every part; written here only with the members its
// callers call (AutomationDirectDispatch), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    internal static class CrossSectionLayoutCommand
    {
        public static string ListLayerElementMap(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string SampleCrossSection(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string ScanCrossSections(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
        public static string InferAssemblySignature(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 11");
    }
}
