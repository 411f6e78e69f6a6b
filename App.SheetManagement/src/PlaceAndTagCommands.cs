/*
 * Serves two element requests given as JSON: placing a family instance of a given type at a point,
 * either hosted by an element or free on a level, and tagging an element in a view. Each path
 * resolves the target document and checks every id and point before it opens a transaction. It
 * then makes one edit under the shared failure handling. On an exception it rolls back and replies
 * with the exception's message. ReadPoint is used by both paths to turn an x/y/z object into an
 * XYZ, or null.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;

namespace App.SheetManagement
{
    /// <summary>Family instances by type id, hosted in a wall or free on a level, and tags of elements in a view.</summary>
    internal sealed class PlaceAndTagCommands
    {
        public string Dispatch(JObject data, string command, UIApplication uiapp)
        {
            switch (command.ToLowerInvariant())
            {
                case "placeinstance": return PlaceInstance(data, uiapp);
                case "tagelement": return TagElement(data, uiapp);
                default: return JsonHelper.SerializeResult("Unknown element command: " + command + StringTable.GetString286());
            }
        }

        private static string PlaceInstance(JObject data, UIApplication uiapp)
        {
            Document doc = DocumentResolver.FindTargetDocument(uiapp);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? symbolId = data[StringTable.GetString387()]?.ToObject<long?>();
            // The pattern match checks both that the id exists and that it names a FamilySymbol.
            // An id that names some other kind of element fails with the same message as a missing
            // id.
            if (!(symbolId.HasValue && doc.GetElement(new ElementId(symbolId.Value)) is FamilySymbol symbol))
                return JsonHelper.SerializeResult("A valid family type id is required.");
            XYZ point = ReadPoint(data[StringTable.GetString370()]);
            if (point == null) return JsonHelper.SerializeResult("position with x, y and z is required.");

            // A host wall gives the level when none is sent.
            long? hostId = data["hostId"]?.ToObject<long?>();
            // Any element id is accepted as a host, not only a wall. A hostId that is sent but not
            // found stops the request here instead of falling back to an unhosted placement.
            Element host = hostId.HasValue ? doc.GetElement(new ElementId(hostId.Value)) : null;
            if (hostId.HasValue && host == null) return JsonHelper.SerializeResult("Host " + hostId + " not found.");
            long? levelId = data[StringTable.GetString298()]?.ToObject<long?>();
            // Precedence is the explicit level id first, then the host's LevelId, then
            // InvalidElementId, which finds nothing. For example, a request with hostId 123 and no
            // level id uses that host's level. A level id that names a non-level element also ends
            // as null and gets the error below.
            Level level = doc.GetElement(levelId.HasValue ? new ElementId(levelId.Value) : host?.LevelId ?? ElementId.InvalidElementId) as Level;
            if (level == null) return JsonHelper.SerializeResult("A valid level id is required.");

            FamilyInstance instance;
            using (var transaction = new Transaction(doc, "Place " + symbol.Name))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    // An inactive type must be activated before an instance of it can be created.
                    // Activation changes the document, so it has to happen inside the open
                    // transaction.
                    if (!symbol.IsActive) symbol.Activate();
                    instance = host != null
                        ? doc.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural);
                }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult("Failed to place " + symbol.Name + ": " + ex.Message); }
                transaction.Commit();
            }
            // When the new instance's location is not a LocationPoint, the reply falls back to the
            // requested point.
            XYZ placed = (instance.Location as LocationPoint)?.Point ?? point;
            return JsonHelper.SerializeObject(new
            {
                success = true,
                elementId = instance.Id.Value,
                familyName = symbol.FamilyName,
                typeName = symbol.Name,
                category = instance.Category?.Name,
                hostId = instance.Host?.Id.Value,
                levelId = level.Id.Value,
                position = new { x = placed.X, y = placed.Y, z = placed.Z }
            });
        }

        private static string TagElement(JObject data, UIApplication uiapp)
        {
            var (uiDoc, doc) = DocumentResolver.FindTargetUIDocument(uiapp);
            if (doc == null || uiDoc == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = data[StringTable.GetString519()]?.ToObject<long?>();
            // When a viewId is sent but does not resolve to a View, the request fails. It does not
            // fall back to the active view; that fallback applies only when no viewId is sent.
            View view = viewId.HasValue ? doc.GetElement(new ElementId(viewId.Value)) as View : uiDoc.ActiveView;
            if (view == null) return JsonHelper.SerializeResult("View not found.");
            long? elementId = data[StringTable.GetString516()]?.ToObject<long?>();
            Element element = elementId.HasValue ? doc.GetElement(new ElementId(elementId.Value)) : null;
            if (element == null) return JsonHelper.SerializeResult("Element to tag not found.");
            bool leader = data["leader"]?.ToObject<bool>() ?? false;
            // Without a head position the tag sits on the element's location.
            XYZ head = ReadPoint(data[StringTable.GetString370()]) ?? (element.Location as LocationPoint)?.Point
                ?? (element.Location as LocationCurve)?.Curve.Evaluate(0.5, true) ?? XYZ.Zero;

            IndependentTag tag;
            using (var transaction = new Transaction(doc, "Tag element"))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                // TM_ADDBY_CATEGORY picks the tag from the element's category, with horizontal
                // text at the head point. Any refusal from Revit lands in the catch and is rolled
                // back.
                try { tag = IndependentTag.Create(doc, view.Id, new Reference(element), leader, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, head); }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult("Failed to tag the element: " + ex.Message); }
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, tagId = tag.Id.Value, viewId = view.Id.Value, elementId = element.Id.Value, hasLeader = tag.HasLeader });
        }

        private static XYZ ReadPoint(JToken token)
        {
            // A token that is not an object, and an object that lacks any one of the three
            // coordinates, both give null, so a partial point is rejected instead of filled with
            // zero. For example, an object with only x 1 and y 2 returns null.
            if (!(token is JObject point)) return null;
            double? x = point[StringTable.GetString380()]?.ToObject<double?>();
            double? y = point[StringTable.GetString381()]?.ToObject<double?>();
            double? z = point[StringTable.GetString382()]?.ToObject<double?>();
            return x.HasValue && y.HasValue && z.HasValue ? new XYZ(x.Value, y.Value, z.Value) : null;
        }
    }
}
