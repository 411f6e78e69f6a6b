// PHASE A PLACEHOLDER (issue 15): missing in every part; written here only with the members its
// callers call (PipeSession, AutomationDirectDispatch), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class ListSurfacesCommand
    {
        public static string Run(Transaction tr, Database db) => throw new NotImplementedException("phase B, issue 15");
    }
}
