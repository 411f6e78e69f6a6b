/*
 * Routes a wall command to one of two handlers, which either create one straight wall or list
 * every wall in the target document. Each handler first resolves the target document and returns a
 * JSON message string instead of throwing when input or lookup fails. CreateWall reads a level,
 * two plan points through ReadPoint, an optional wall type and an optional height, then creates
 * the wall inside a single transaction that is rolled back on failure.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace App.SheetManagement
{
    /// <summary>Walls: the hosts that wall foundations, doors and windows need.</summary>
    internal sealed class ElementCommands
    {
        public string Dispatch(JObject data, string command, UIApplication uiapp)
        {
            // Matching ignores case, so "CreateWall" and "createwall" reach the same handler; any
            // other name gets a JSON error rather than an exception.
            switch (command.ToLowerInvariant())
            {
                case "createwall": return CreateWall(data, uiapp);
                case "listwalls": return ListWalls(uiapp);
                default: return JsonHelper.SerializeResult("Unknown element command: " + command + StringTable.GetString286());
            }
        }

        private static string CreateWall(JObject data, UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? levelId = data[StringTable.GetString298()]?.ToObject<long?>();
            // The id must resolve to a Level; an id naming some other kind of element is rejected
            // the same way as a missing one.
            if (!(levelId.HasValue && doc.GetElement(new ElementId(levelId.Value)) is Level level))
                return JsonHelper.SerializeResult("A valid level id is required.");
            // A point without z takes the level's elevation, so {x:0, y:0} on a level at 12.0
            // becomes (0, 0, 12).
            XYZ start = ReadPoint(data[StringTable.GetString302()], level.Elevation);
            XYZ end = ReadPoint(data[StringTable.GetString303()], level.Elevation);
            if (start == null || end == null) return JsonHelper.SerializeResult("start and end points are required.");
            long? typeId = data["wallTypeId"]?.ToObject<long?>();
            // Without a type id the first wall type of the document is used.
            WallType wallType = typeId.HasValue
                ? doc.GetElement(new ElementId(typeId.Value)) as WallType
                : new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault();
            // A given type id that does not resolve to a WallType ends here as null, with no
            // fallback to the first type.
            if (wallType == null) return JsonHelper.SerializeResult("No wall type found.");
            // With no height in the request, the wall is 10.0 internal units high.
            double height = data["height"]?.ToObject<double>() ?? 10.0;

            Wall wall;
            using (var transaction = new Transaction(doc, "Create wall"))
            {
                transaction.Start();
                // Failure handling is attached before Wall.Create so it is in place for anything
                // the creation raises.
                TransactionFailures.ApplyFailureHandling(transaction);
                // The arguments are offset 0, not flipped and not structural; a segment too short
                // for Line.CreateBound throws, lands in the catch and rolls the transaction back.
                try { wall = Wall.Create(doc, Line.CreateBound(start, end), wallType.Id, level.Id, height, 0, false, false); }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult("Failed to create the wall: " + ex.Message); }
                transaction.Commit();
            }
            // Length is the straight distance between the two read points, so (0,0) to (3,4)
            // reports 5.
            return JsonHelper.SerializeObject(new { success = true, wallId = wall.Id.Value, typeName = wallType.Name, levelId = level.Id.Value, length = start.DistanceTo(end), height });
        }

        private static string ListWalls(UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Select(w =>
                {
                    // Height is the vertical extent of the model bounding box, not a parameter
                    // value; a wall with no box reports 0, and a wall with no curve location
                    // reports length 0.
                    BoundingBoxXYZ box = w.get_BoundingBox(null);
                    return new
                    {
                        id = w.Id.Value,
                        typeName = w.WallType?.Name,
                        kind = w.WallType?.Kind.ToString(),
                        levelId = w.LevelId.Value,
                        levelName = (doc.GetElement(w.LevelId) as Level)?.Name,
                        length = (w.Location as LocationCurve)?.Curve?.Length ?? 0d,
                        height = box != null ? box.Max.Z - box.Min.Z : 0d
                    };
                })
                .ToList();
            return JsonHelper.SerializeObject(new { success = true, count = walls.Count, walls });
        }

        /// <summary>A plan point: x and y are required, z defaults to the level's elevation.</summary>
        private static XYZ ReadPoint(JToken token, double z)
        {
            // A missing token or a token that is not an object yields null, which CreateWall
            // reports as missing start or end points.
            if (!(token is JObject point)) return null;
            double? x = point[StringTable.GetString380()]?.ToObject<double?>();
            double? y = point[StringTable.GetString381()]?.ToObject<double?>();
            if (!x.HasValue || !y.HasValue) return null;
            return new XYZ(x.Value, y.Value, point[StringTable.GetString382()]?.ToObject<double?>() ?? z);
        }
    }
}
