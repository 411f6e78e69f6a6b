// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): not the real product.
// The runtime class of a managed type, and the class hierarchy test.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class RXClass
    {
        internal Type Type { get; private set; }

        /// <summary>True for the class itself and for every class derived from it.</summary>
        public bool IsDerivedFrom(RXClass other) =>
            other != null && (Name == other.Name || Type != null && other.Type != null && other.Type.IsAssignableFrom(Type));
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public abstract partial class RXObject
    {
        public static RXClass GetClass(Type type) => RXClass.Of(type);
    }
}
