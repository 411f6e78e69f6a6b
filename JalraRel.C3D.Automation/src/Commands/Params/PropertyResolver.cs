using System;
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Commands.Params
{
    /// <summary>
    /// Reads a value off an object by a dotted path of public property names, e.g. "Structure.Northing"
    /// or "Pipe.StartStructureId.Name". A first part that names the object's class (or a class it
    /// derives from) only says which kind of object the rule is meant for; an object of another
    /// kind does not resolve. An ObjectId met before the end of the path is opened and the path goes
    /// on through that object.
    /// </summary>
    internal class PropertyResolver
    {
        /// <summary>
        /// The value as text: numbers with numberFormat in the invariant culture, an ObjectId as its
        /// handle, anything else by ToString. Null when any part of the path cannot be read.
        /// </summary>
        public string ResolveAsString(Entity entity, string objectPath, Transaction tr, string numberFormat)
        {
            if (entity == null || string.IsNullOrWhiteSpace(objectPath)) return null;
            var parts = objectPath.Split('.');
            int start = 0;
            if (parts.Length > 1 && FindProperty(entity, parts[0]) == null)
            {
                if (!IsOfClass(entity.GetType(), parts[0].Trim())) return null;
                start = 1;
            }

            object current = entity;
            try
            {
                for (int i = start; i < parts.Length; i++)
                {
                    if (current is ObjectId id)
                    {
                        if (id.IsNull) return null;
                        current = tr.GetObject(id, OpenMode.ForRead);
                    }
                    var property = FindProperty(current, parts[i]);
                    if (property == null) return null;
                    current = property.GetValue(current);
                    if (current == null) return null;
                }
            }
            catch
            {
                return null;
            }

            switch (current)
            {
                case double d: return d.ToString(numberFormat, CultureInfo.InvariantCulture);
                case float f: return f.ToString(numberFormat, CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(numberFormat, CultureInfo.InvariantCulture);
                case ObjectId oid: return oid.IsNull ? null : ParamsHelper.HandleStr(oid);
                case IFormattable other: return other.ToString(null, CultureInfo.InvariantCulture);
                default: return current.ToString();
            }
        }

        private static PropertyInfo FindProperty(object target, string name)
        {
            name = name.Trim();
            foreach (var p in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.CanRead && p.GetIndexParameters().Length == 0)
                    return p;
            return null;
        }

        private static bool IsOfClass(Type type, string className)
        {
            for (; type != null; type = type.BaseType)
                if (string.Equals(type.Name, className, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
