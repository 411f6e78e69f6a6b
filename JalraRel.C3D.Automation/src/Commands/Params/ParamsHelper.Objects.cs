using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.Params
{
    /// <summary>
    /// What find_objects reports of each object beside its type and layer: an id the client can send
    /// back, and how the object was made and may be edited.
    /// </summary>
    internal static partial class ParamsHelper
    {
        /// <summary>
        /// Each flag stays null on objects that do not expose that property as a bool.
        /// </summary>
        public static ConstructionFlags GetConstructionFlags(DBObject obj)
        {
            return new ConstructionFlags
            {
                AutoDefined = GetBoolProperty(obj, "AutoDefined"),
                IsEditable = GetBoolProperty(obj, "IsEditable"),
                IsGeometryEditable = GetBoolProperty(obj, "IsGeometryEditable"),
                AllowsSmartRegen = GetBoolProperty(obj, "AllowsSmartRegen")
            };
        }

        /// <summary>
        /// The id a client sends back to name the object (the handle, as every request of these
        /// commands takes it).
        /// </summary>
        public static string GetId(ObjectId id) => HandleStr(id);

        /// <summary>
        /// A null field means the object does not expose that property as a bool, or reading it
        /// failed.
        /// </summary>
        public sealed class ConstructionFlags
        {
            public bool? AutoDefined;
            public bool? IsEditable;
            public bool? IsGeometryEditable;
            public bool? AllowsSmartRegen;
        }
    }
}
