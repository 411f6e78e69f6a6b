// Stand-in for the Civil 3D .NET API (COGO points, point groups, feature lines, TIN surface edits):
// not the real product. Points and groups are kept in memory; elevations come from the surfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class CogoPoint : Entity
    {
    }

    public sealed partial class PointGroup : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
    }

    public sealed partial class FeatureLine : Entity
    {
    }
}

namespace Autodesk.Civil.Settings
{
    /// <summary>The settings of the "project objects to profile" command (looked up by name).</summary>
    public sealed partial class SettingsCmdProjectObjectsToProf
    {
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class TinVolumeSurface : Surface
    {
        public override double FindElevationAtXY(double x, double y) => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.PointNotOnEntity);
    }
}
