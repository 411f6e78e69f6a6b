using Autodesk.AutoCAD.DatabaseServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using CommandDispatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Civil3DBridge
{
    // Generic metadata read/write: reads and stamps category:tag custom data on any entity.
    internal static class EntityDataCommands
    {
        /// <summary>
        /// Read generic custom data (category:tag) from any entity.
        /// </summary>
        public static string GetEntityData(Transaction transaction, Database doc, CommandRequest? payload)
        {
            // The object id in the payload is required; the null-forgiving operators mean a
            // missing id fails inside the lookup rather than here.
            ObjectId entityId = CommandResult.GetObjectId(doc, payload!.ObjectId!);
            DBObject obj = transaction.GetObject(entityId, OpenMode.ForRead);

            // Categories narrows which category:tag entries come back; how a null list is treated
            // is up to GetCustomData.
            var data = CommandResult.GetCustomData(transaction, obj, payload.Categories);

            return CommandResult.SerializePayload(new
            {
                success = true,
                action = "get_entity_data",
                entityId = payload.ObjectId,
                categories = data
            });
        }

        /// <summary>
        /// Write generic custom data (category:tag) to any entity.
        /// </summary>
        public static string SetEntityData(Transaction transaction, Database doc, CommandRequest? payload)
        {
            ObjectId entityId = CommandResult.GetObjectId(doc, payload!.ObjectId!);
            // Opened for read only; SetCustomData is handed the transaction and must upgrade or
            // reopen the object itself if writing needs it.
            DBObject obj = transaction.GetObject(entityId, OpenMode.ForRead);

            // payload.data is a flat {category:tag: stringValue} map.
            var data = payload.Data!
                .Properties()
                .ToDictionary(p => p.Name, p => p.Value?.ToString() ?? "");

            // A JSON null value was already turned into an empty string above, so every key is
            // written with a string.
            CommandResult.SetCustomData(transaction, obj, data);

            return CommandResult.SerializePayload(new
            {
                success = true,
                action = "set_entity_data",
                entityId = payload.ObjectId,
                set = data.Keys.ToArray()
            });
        }
    }
}
