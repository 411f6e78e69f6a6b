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

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1 }

    public sealed partial class LayoutManager
    {
    }

    public partial class PlotSettings : DBObject
    {
    }

    public sealed partial class PlotSettingsValidator
    {
    }

    public sealed partial class RasterImage : Entity
    {
    }

    public sealed partial class RasterImageDef : DBObject
    {
    }
}
