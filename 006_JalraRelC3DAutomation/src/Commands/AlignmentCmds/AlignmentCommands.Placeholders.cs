// PHASE A PLACEHOLDER (issue 10): members of AlignmentCommands that both copies call and neither
// defines (006 TryCreateAlignment / ExtractPolylineVerts; 002 CreateEmptyAlignment /
// ReadPolylineVertices, repointed here), written only with the signatures their callers use so the
// assembly compiles whole. Each body throws until phase B writes it. Never merged to main in this form.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        static ObjectId TryCreateAlignment(Database db, CivilDocument doc, string name, string layer, ObjectId styleId, ObjectId labelSetId, List<string> notes) => throw new NotImplementedException("phase B, issue 10");
        static List<(double x, double y, double z)> ExtractPolylineVerts(Transaction tr, Database db, string handle) => throw new NotImplementedException("phase B, issue 10");
    }
}
