// Stand-in for the Civil 3D .NET API (creating an assembly, as the corridor engine of
// TT_CORRIDOR_AUTO / TT_CORRIDOR_AUTOCFG calls it, and the drawing's corridors as analyze_drawing
// reads them): not the real product. A created assembly is a new, empty model-space assembly with the
// given name (its subassemblies: CorridorsAssemblies.cs; corridors: Corridors.cs).
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        /// <summary>The ids of the drawing's corridors.</summary>
        public ObjectIdCollection Corridors => new ObjectIdCollection(ModelSpace(Database).Entities.OfType<DatabaseServices.Corridor>().Select(c => c.ObjectId).ToArray());
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed partial class Assembly
    {
        /// <summary>A new, empty assembly named assemblyName with its base point at location.</summary>
        public static ObjectId Create(Database database, string assemblyName, Point3d location) =>
            ApplicationServices.CivilDocument.ModelSpace(database).AppendEntity(new Assembly { Name = assemblyName, Location = location });
    }
}
