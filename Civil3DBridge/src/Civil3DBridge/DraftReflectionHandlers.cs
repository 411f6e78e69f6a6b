/*
 * Two pipe command handlers each turn the request's handle string into an ObjectId with
 * ParamsHelper.ParseHandle and open that object in the caller's transaction. The getter opens it
 * for read and returns ParamsHelper's property records for the requested name. The setter opens it
 * for write, uses reflection to find one public, writable, non-indexed property by
 * case-insensitive name, and assigns the converted request value to it. Committing the transaction
 * is left to the caller.
 */
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class GetObjectParametersCommand
    {
        public static string Run(
            Transaction transaction,
            Database db,
            PipeRequest? payload
        )
        {
            ObjectId entityId = ParamsHelper.ParseHandle(db, payload!.Handle!);
            DBObject dbObj = transaction.GetObject(entityId, OpenMode.ForRead);
            var parameters = ParamsHelper.GetPropertyRecords(dbObj, payload.ParamName);

            // objectId echoes the handle text as the request sent it, while handle is recomputed
            // from the opened object rather than copied from the request.
            return ParamsHelper.Ok(
                new
                {
                    success = true,
                    action = "get_object_parameters",
                    objectId = payload.Handle,
                    entityType = dbObj.GetType().Name,
                    handle = ParamsHelper.HandleStr(dbObj.ObjectId),
                    parameters,
                }
            );
        }
    }

    internal static class SetObjectParameterCommand
    {
        public static string Run(
            Transaction transaction,
            Database db,
            PipeRequest? payload
        )
        {
            ObjectId entityId = ParamsHelper.ParseHandle(db, payload!.Handle!);
            // Opened for write because the matched property is assigned below; the change only
            // persists if the caller commits the transaction.
            DBObject dbObj = transaction.GetObject(entityId, OpenMode.ForWrite);
            // Matching ignores case, so a paramName of "layer" finds Layer. Read-only and indexer
            // properties are excluded, and if several candidates remain, the first one returned by
            // reflection wins.
            PropertyInfo? property =
                dbObj.GetType()
                    .GetProperties(
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy
                    )
                    .FirstOrDefault(
                        candidate =>
                            string.Equals(
                                candidate.Name,
                                payload.ParamName,
                                StringComparison.OrdinalIgnoreCase
                            )
                            && candidate.CanWrite
                            && candidate.GetIndexParameters().Length == 0
                    );

            if (property == null)
            {
                throw new ArgumentException(
                    $"Writable property '{payload.ParamName}' not found on {dbObj.GetType().Name}"
                );
            }

            // The value is converted through Json.NET, which handles numbers, strings, bool,
            // enums (by name or number) and nullable types independent of the machine's locale. A
            // missing value becomes null, which fails for value types.
            object? converted = payload.Value == null
                ? null
                : JToken.FromObject(payload.Value).ToObject(property.PropertyType);
            // Reflection wraps any exception thrown by the property setter in a
            // TargetInvocationException, which propagates to the caller.
            property.SetValue(dbObj, converted);

            // value echoes the request's value text, not a fresh read of the property after
            // assignment.
            return ParamsHelper.Ok(
                new
                {
                    success = true,
                    action = "set_object_parameter",
                    objectId = payload.Handle,
                    property = payload.ParamName,
                    value = payload.Value?.ToString(),
                }
            );
        }
    }
}
