/*
 * Attaches a named property set definition to each entity in a list of hex handles and reports
 * every handle as attached, already attached, or failed. A missing setName, an empty handles list
 * or an unknown definition returns early, before any entity is opened. Each handle runs in its own
 * try block, so a bad handle only adds an error entry. The final JSON reports success true even
 * when every handle failed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using CommandDispatch;
using System;
using System.Collections.Generic;

namespace Civil3DBridge
{
    internal static class PropertySetAttacher
    {
        public static string AttachPropertySet(Transaction transaction, Database database, CommandRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.SetName))
            {
                return CommandResult.SerializeStringResult("'setName' is required.");
            }
            if (request.Handles == null || request.Handles.Length == 0)
            {
                return CommandResult.SerializeStringResult("'handles' array is required.");
            }
            DictionaryPropertySetDefinitions definitions = new DictionaryPropertySetDefinitions(database);
            if (!definitions.Has(request.SetName, transaction))
            {
                return CommandResult.SerializeStringResult("Property set definition '" + request.SetName + "' not found. Use create_property_set_definition first.");
            }
            // This id is compared against each existing set's definition so the same definition is
            // never attached twice.
            ObjectId definitionId = definitions.GetAt(request.SetName);
            List<string> attached = new List<string>();
            List<string> alreadyHad = new List<string>();
            List<string> errors = new List<string>();
            foreach (string handle in request.Handles)
            {
                try
                {
                    ObjectId objectId = CommandResult.GetObjectIdByHandle(database, handle);
                    // Opened for write up front because AddPropertySet modifies the entity.
                    // Objects that are not entities are reported as "handle:not an entity".
                    Entity entity = transaction.GetObject(objectId, OpenMode.ForWrite) as Entity;
                    if (entity == null)
                    {
                        errors.Add(handle + ":not an entity");
                        continue;
                    }
                    bool hasDefinition = false;
                    // Property sets that cannot be opened are ignored during this duplicate check
                    // rather than failing the handle.
                    foreach (ObjectId propertySetId in PropertyDataServices.GetPropertySets(entity))
                    {
                        try
                        {
                            if (((PropertySet)transaction.GetObject(propertySetId, OpenMode.ForRead)).PropertySetDefinition == definitionId)
                            {
                                hasDefinition = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (hasDefinition)
                    {
                        alreadyHad.Add(handle);
                        continue;
                    }
                    PropertyDataServices.AddPropertySet(entity, definitionId);
                    attached.Add(handle);
                }
                catch (Exception ex)
                {
                    // Errors are recorded as the handle, a colon and the exception message, and
                    // the loop moves on to the next handle.
                    errors.Add(handle + ":" + ex.Message);
                }
            }
            return CommandResult.SerializeToJson(
                new
                {
                    success = true,
                    action = "attach_property_set",
                    definitionName = request.SetName,
                    attached = attached,
                    alreadyHad = alreadyHad,
                    errors = errors
                }
            );
        }
    }
}
