// Stand-in for the AutoCAD .NET API (layouts, the layout manager, paper space viewports, views,
// annotation scales): not the real product. Plotting and view display are not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Viewport : Entity
    {
    }

    public sealed partial class ViewTableRecord
    {
    }

    public partial class Layout : DBObject
    {
    }
}
