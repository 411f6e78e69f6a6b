// PHASE A PLACEHOLDER (issue 10): missing in every part; written here only with the members its
// callers call (AutomationDirectDispatch), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class DeleteProfileCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req) => throw new NotImplementedException("phase B, issue 10");
    }
}
