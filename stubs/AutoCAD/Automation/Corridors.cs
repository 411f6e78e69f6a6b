// Stand-in for the Civil 3D .NET API (corridors, baselines, regions, targets, assemblies and
// subassemblies): not the real product. Corridors are not solved: the stand-in keeps what is set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class Corridor : Entity
    {
    }

    public sealed partial class Baseline
    {
    }

    public sealed partial class BaselineRegion
    {
    }

    public sealed partial class SubassemblyTargetInfo
    {
    }

    public sealed partial class Assembly : Entity
    {
    }
}

namespace Autodesk.Civil
{
    public enum AssemblyType { Undivided = 1, Divided = 2 }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class Site : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed partial class SubassemblyTargetInfoCollection : IEnumerable
    {
        private readonly List<SubassemblyTargetInfo> _items = new List<SubassemblyTargetInfo>();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public sealed partial class AssemblyGroup : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
    }

    public sealed partial class AssemblyGroupCollection : IEnumerable
    {
        private readonly List<AssemblyGroup> _items = new List<AssemblyGroup>();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
