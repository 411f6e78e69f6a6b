// Stand-in for the AEC property data .NET API (Autodesk.Aec.PropertyData(.DatabaseServices)): not the
// real product. Property set definitions and the property sets attached to objects, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Integer = 0, Real = 1, Text = 2, TrueFalse = 3 }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public sealed partial class PropertySet : DBObject
    {
    }

    public sealed partial class PropertySetDefinition : DBObject
    {
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public static partial class PropertyDataServices
    {
    }

    public sealed partial class PropertyDefinition
    {
    }

    public sealed partial class DictionaryPropertySetDefinitions
    {
    }
}
