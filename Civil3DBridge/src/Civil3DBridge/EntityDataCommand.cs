using Autodesk.AutoCAD.DatabaseServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace JalraRel.C3D.Automation.Commands.Params
{
    // Generic metadata read/write: reads and stamps category:tag custom data on any entity.
    internal static class EntityDataCommand
    {
        /// <summary>
        /// Read generic custom data (category:tag) from any entity.
        /// </summary>
        public static string Get(Transaction transaction, Database db, PipeRequest? payload)
        {
            // The object id in the payload is required; the null-forgiving operators mean a
            // missing id fails inside the lookup rather than here.
            ObjectId entityId = ParamsHelper.ParseHandle(db, payload!.Handle!);
            DBObject obj = transaction.GetObject(entityId, OpenMode.ForRead);

            // Categories narrows which category:tag entries come back; how a null list is treated
            // is up to GetCustomData.
            var data = ParamsHelper.ReadExtensionData(transaction, obj, payload.Keys);

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "get_entity_data",
                entityId = payload.Handle,
                categories = data
            });
        }

        /// <summary>
        /// Write generic custom data (category:tag) to any entity.
        /// </summary>
        public static string Set(Transaction transaction, Database db, PipeRequest? payload)
        {
            ObjectId entityId = ParamsHelper.ParseHandle(db, payload!.Handle!);
            // Opened for read only; SetCustomData is handed the transaction and must upgrade or
            // reopen the object itself if writing needs it.
            DBObject obj = transaction.GetObject(entityId, OpenMode.ForRead);

            // payload.data is a flat {category:tag: stringValue} map.
            var data = payload.Data!
                .Properties()
                .ToDictionary(p => p.Name, p => p.Value?.ToString() ?? "");

            // A JSON null value was already turned into an empty string above, so every key is
            // written with a string.
            ParamsHelper.WriteExtensionData(transaction, obj, data);

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "set_entity_data",
                entityId = payload.Handle,
                set = data.Keys.ToArray()
            });
        }
    }
}
