// Stand-in for the Civil 3D .NET API (alignments, profiles, profile views and their styles): not the
// real product. What the automation assembly reads and writes on them, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class ProfileView : Entity
    {
    }

    public partial class AlignmentEntity
    {
    }

    public partial class AlignmentSubEntity
    {
    }

    public partial class ProfileEntity
    {
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>Every Civil style: a named object of the drawing.</summary>
    public abstract partial class StyleBase : Autodesk.AutoCAD.DatabaseServices.DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed partial class AxisStyle
    {
    }
}


