using Autodesk.AutoCAD.DatabaseServices;
using CommandDispatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace Civil3DBridge
{
    internal static class ObjectParameterCommands
    {
        public static string GetObjectParameters(
            Transaction transaction,
            Database doc,
            CommandRequest? payload
        )
        {
            ObjectId entityId = CommandResult.GetObjectId(doc, payload!.ObjectId!);
            DBObject dbObj = transaction.GetObject(entityId, OpenMode.ForRead);
            // PropertyName is passed through as given; GetParameters decides how a null name is
            // handled.
            var parameters = CommandResult.GetParameters(dbObj, payload.PropertyName);

            return CommandResult.SerializePayload(
                new
                {
                    success = true,
                    action = "get_object_parameters",
                    objectId = payload.ObjectId,
                    entityType = dbObj.GetType().Name,
                    handle = CommandResult.GetHandle(dbObj),
                    parameters,
                }
            );
        }
    }

    internal static class SetParameterCommand
    {
        public static string SetObjectParameter(
            Transaction transaction,
            Database doc,
            CommandRequest? payload
        )
        {
            ObjectId entityId = CommandResult.GetObjectId(doc, payload!.ObjectId!);
            // Opened for write before the property is found, so an unknown property still needs a
            // writable object and fails through the exception below.
            DBObject dbObj = transaction.GetObject(entityId, OpenMode.ForWrite);
            // Names match without regard to case; only settable, non-indexed public instance
            // properties qualify. If several match, the first one reflection returns wins.
            PropertyInfo? property =
                dbObj.GetType()
                    .GetProperties(
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy
                    )
                    .FirstOrDefault(
                        candidate =>
                            string.Equals(
                                candidate.Name,
                                payload.PropertyName,
                                StringComparison.OrdinalIgnoreCase
                            )
                            && candidate.CanWrite
                            && candidate.GetIndexParameters().Length == 0
                    );

            if (property == null)
            {
                // Thrown rather than returned as JSON, so the dispatcher's error handling produces
                // the reply.
                throw new ArgumentException(
                    $"Writable property '{payload.PropertyName}' not found on {dbObj.GetType().Name}"
                );
            }

            // Convert.ChangeType only converts to IConvertible types such as numbers, strings,
            // bool and DateTime. Enums, structs like Point3d and nullable types throw here. A
            // missing value becomes null, which fails for value types. It parses with the current
            // culture, so "1,5" and "1.5" depend on the machine's locale.
            object converted = Convert.ChangeType(payload.Value?.ToString(), property.PropertyType);
            property.SetValue(dbObj, converted);

            // Reports the raw string from the request, not the value read back after conversion.
            return CommandResult.SerializePayload(
                new
                {
                    success = true,
                    action = "set_object_parameter",
                    objectId = payload.ObjectId,
                    property = payload.PropertyName,
                    value = payload.Value?.ToString(),
                }
            );
        }
    }
}
