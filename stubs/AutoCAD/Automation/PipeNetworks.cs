// Stand-in for the Civil 3D .NET API (gravity and pressure pipe networks, parts lists): not the real
// product. Networks hold their parts in memory; pipes and structures keep their geometry as set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum DomainType { Pipe = 1, Structure = 2 }

    public sealed partial class Network : Entity
    {
    }

    public abstract partial class Part : Entity
    {
    }

    public sealed partial class Pipe : Part
    {
    }

    public sealed partial class Structure : Part
    {
    }

    public sealed partial class PressurePipeNetwork : Entity
    {
    }

    public abstract partial class PressurePart : Entity
    {
    }

    public sealed partial class PressurePipe : PressurePart
    {
    }

    public sealed partial class PressurePartConnection
    {
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class PressureFitting : PressurePart { }
    public sealed partial class PressureAppurtenance : PressurePart { }

    public sealed partial class PartFamily : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
    }

    public sealed partial class PartsList : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
    }

    public static partial class CivilDocumentPressurePipesExtension
    {
    }
}
