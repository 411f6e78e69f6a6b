// PHASE A PLACEHOLDER (issue 15): missing in every part; written here only with the members its
// callers call (PopulatePropertySetsCommand), so the assembly compiles whole. Each body throws until phase B writes
// it from its callers. Never merged to main in this form.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal class PropertyResolver
    {
        public string ResolveAsString(Entity entity, string objectPath, Transaction tr, string numberFormat) => throw new NotImplementedException("phase B, issue 15");
    }
}
