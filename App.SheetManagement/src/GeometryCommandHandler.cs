/*
 * Turns JSON requests into Revit queries and actions on a single element or a set of elements, and
 * returns JSON results. Execute lower-cases the command name and dispatches to one handler, and
 * each handler resolves the target document and element before doing any geometry work. Several
 * handlers build an axis-aligned search box from an element's bounding box or from request
 * coordinates, then collect the model elements that intersect it. Other handlers extract curve and
 * mesh geometry, or change the user's selection and view. Every handler returns a serialized
 * string, including on failure, and never throws for a missing document or element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace App.SheetManagement;

internal sealed class GeometryCommandHandler
{
    /// <summary>
    /// Matching is case-insensitive because only the lower-cased name is compared. Two commands are
    /// checked against table strings before the switch. Any name that matches nothing returns an
    /// error result quoting the original, un-lowered name.
    /// </summary>
    public string Execute(JObject request, string commandName, UIApplication uiApplication)
    {
        string command = commandName.ToLowerInvariant();
        if (command == StringTable.GetString493()) return HandleGetElement(request, uiApplication);
        if (command == StringTable.GetString494()) return HandleGetElementsBelow(request, uiApplication);

        return command switch
        {
            "getviewelements" => HandleGetViewElements(request, uiApplication),
            "getelementgeometry" => HandleGetElementGeometry(request, uiApplication),
            "selectelement" => HandleSelectElement(request, uiApplication),
            "highlighelement" => HandleHighlightElement(request, uiApplication),
            _ => JsonHelper.SerializeResult("Unknown Handler command: " + commandName + StringTable.GetString286())
        };
    }

    /// <summary>
    /// Looks an element up by id or unique id and returns its identity plus world bounds. Elements
    /// without a model bounding box are reported as an error rather than returned without bounds.
    /// </summary>
    private static string HandleGetElement(JObject request, UIApplication uiApp)
    {
        Document doc = ResolveDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var element = ResolveElement(doc, request);
        if (element == null) return JsonHelper.SerializeResult("Element not found.");

        var bbox = element.get_BoundingBox(null);
        if (bbox == null) return JsonHelper.SerializeResult("Element has no bounding box (may be invisible or not geometry-based).");

        return JsonHelper.SerializeObject(new
        {
            Found = true,
            Id = element.Id.Value,
            UniqueId = element.UniqueId,
            Name = element.Name,
            Category = element.Category?.Name,
            Bounds = BuildBoundsObject(bbox)
        });
    }

    /// <summary>
    /// Finds model elements that lie a given distance below an element by moving its box straight
    /// down and widening it in X and Y. For example, with a box of Z 10..20, distance 3 and the
    /// default padding 0.5, the search box is Z 7..17 and half a unit wider on every horizontal
    /// side.
    /// </summary>
    private static string HandleGetElementsBelow(JObject request, UIApplication uiApp)
    {
        Document doc = ResolveDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var element = ResolveElement(doc, request);
        if (element == null) return JsonHelper.SerializeResult(StringTable.GetString502());

        JToken distanceToken = request[StringTable.GetString503()];
        // A missing distance defaults to 0, which the next check rejects, so callers must supply a
        // positive value.
        double distance = distanceToken != null ? distanceToken.Value<double>() : 0.0;
        if (distance <= 0.0) return JsonHelper.SerializeResult(StringTable.GetString504());

        JToken limitToken = request["limit"];
        // Without a limit, at most 25 matches are returned. Padding defaults to 0.5 model units on
        // each horizontal side.
        int limit = limitToken != null ? limitToken.Value<int>() : 25;
        JToken paddingToken = request["padding"];
        double pad = paddingToken != null ? paddingToken.Value<double>() : 0.5;

        var elemBbox = element.get_BoundingBox(null);
        if (elemBbox == null) return JsonHelper.SerializeResult("Element has no bounding box.");

        // Shift the element's box down by the distance, then pad it horizontally
        BoundingBoxXYZ shifted = OffsetBounds(elemBbox, -distance);
        BoundingBoxXYZ searchBox = ExpandBounds(shifted, pad);
        // The source element's own id is excluded so it never appears among its own neighbours.
        var elementsBelow = GetElementsInBoundingBox(doc, searchBox, element.Id, limit);

        return JsonHelper.SerializeObject(new
        {
            Success = true,
            Element = BuildElementSummary(element, elemBbox),
            Distance = distance,
            Direction = StringTable.GetString508(),
            ElementBounds = BuildBoundsObject(elemBbox),
            ShiftedBounds = BuildBoundsObject(shifted),
            SearchBounds = BuildBoundsObject(searchBox),
            Count = elementsBelow.Count,
            Elements = elementsBelow,
            Note = StringTable.GetString509()
        });
    }

    /// <summary>
    /// Builds a search volume in one of two ways. If an element resolves, the volume hangs beneath
    /// it. Otherwise it is a box centred horizontally on a point given by minX, minY and minZ that
    /// reaches downward from that point.
    /// </summary>
    private static string HandleGetViewElements(JObject request, UIApplication uiApp)
    {
        Document doc = ResolveDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        // Determine the bounding box: use provided bbox, or auto-expand from element
        BoundingBoxXYZ bbox;
        // Stays null when no element is given; the collector call then receives InvalidElementId,
        // so nothing real is excluded.
        ElementId excludeId = null;

        var element = ResolveElement(doc, request);
        if (element != null)
        {
            excludeId = element.Id;
            var elemBbox = element.get_BoundingBox(null);
            if (elemBbox == null) return JsonHelper.SerializeResult("Element has no bounding box.");
            JToken offsetToken = request["offset"];
            // For an element spanning Z 0..10 with no offset given, the offset is 15, so the box
            // runs from Z -15 up to the element's bottom at Z 0.
            double offset = offsetToken != null
                ? offsetToken.Value<double>()
                : (elemBbox.Max.Z - elemBbox.Min.Z) + 5.0; // Default: element height + 5 feet
            JToken padding3D = request["padding"];
            double pad = padding3D != null ? padding3D.Value<double>() : 0.5;
            // Add horizontal padding around the element's bbox and extend it vertically
            bbox = new BoundingBoxXYZ
            {
                Min = new XYZ(elemBbox.Min.X - pad, elemBbox.Min.Y - pad, elemBbox.Min.Z - offset),
                Max = new XYZ(elemBbox.Max.X + pad, elemBbox.Max.Y + pad, elemBbox.Min.Z)
            };
        }
        else
        {
            JToken minXToken = request["minX"];
            JToken minYToken = request["minY"];
            JToken minZToken = request["minZ"];
            double? bMinX = minXToken?.Value<double>();
            double? bMinY = minYToken?.Value<double>();
            double? bMinZ = minZToken?.Value<double>();
            // All three coordinates are required. A partial point is rejected instead of being
            // filled with defaults.
            if (bMinX == null || bMinY == null || bMinZ == null)
                return JsonHelper.SerializeResult("Provide either elementId/uniqueId or minX/minY/minZ to define elements in view.");
            JToken maxXHToken = request[StringTable.GetString512()];
            JToken maxZHToken = request["offset"];
            // For example, minX 5 with the default half-width of 2 gives X 3..7. Z runs from minZ
            // minus 10 (the default offset) up to minZ.
            double maxXH = maxXHToken != null ? maxXHToken.Value<double>() : 2.0;
            double maxZH = maxZHToken != null ? maxZHToken.Value<double>() : 10.0; // Extended vertical range
            bbox = new BoundingBoxXYZ
            {
                Min = new XYZ(bMinX.Value - maxXH, bMinY.Value - maxXH, bMinZ.Value - maxZH),
                Max = new XYZ(bMinX.Value + maxXH, bMinY.Value + maxXH, bMinZ.Value)
            };
        }

        JToken limitToken = request["limit"];
        int limit = limitToken != null ? limitToken.Value<int>() : 25;

        var elementsInView = GetElementsInBoundingBox(doc, bbox, excludeId ?? ElementId.InvalidElementId, limit);

        return JsonHelper.SerializeObject(new
        {
            Success = true,
            BoundingBox = BuildBoundsObject(bbox),
            Count = elementsInView.Count,
            Elements = elementsInView
        });
    }

    /// <summary>
    /// Collects non-type elements whose bounds intersect the box, keeps only those whose category
    /// is a model category and that have a bounding box, and stops once the limit is reached.
    /// Because the limit is checked after an add, a limit of zero or less still yields one element
    /// when any qualifies.
    /// </summary>
    private static List<object> GetElementsInBoundingBox(Document doc, BoundingBoxXYZ bbox, ElementId excludeId, int limit)
    {
        var filter = new BoundingBoxIntersectsFilter(new Outline(bbox.Min, bbox.Max));
        var result = new List<object>();
        var collector = new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType();
        var excluded = new List<ElementId> { excludeId };

        foreach (Element element in collector.Excluding(excluded))
        {
            // Skipping uncategorised and non-model categories drops annotations, views and similar
            // elements that still intersect the box.
            if (element.Category == null || element.Category.CategoryType != CategoryType.Model)
                continue;

            var elemBbox = element.get_BoundingBox(null);
            if (elemBbox == null) continue;

            result.Add(new
            {
                Id = element.Id.Value,
                UniqueId = element.UniqueId,
                Name = element.Name,
                Category = element.Category?.Name,
                Bounds = BuildBoundsObject(elemBbox),
                Tags = new[] { StringTable.GetString515() }
            });

            // The count is checked only after adding, so elements skipped by the filters above do
            // not use up the limit.
            if (result.Count >= limit) break;
        }

        return result;
    }

    /// <summary>
    /// Gives the same identity and bounds shape as the get-element result, so callers can read
    /// either response the same way.
    /// </summary>
    private static object BuildElementSummary(Element element, BoundingBoxXYZ bbox)
    {
        return new
        {
            Id = element.Id.Value,
            UniqueId = element.UniqueId,
            Name = element.Name,
            Category = element.Category?.Name,
            Bounds = BuildBoundsObject(bbox)
        };
    }

    /// <summary>
    /// Extract geometry details from an element: lines, arcs, polylines, solids, and meshes.
    /// Supports both 3D solid elements (walls, floors) and 2D annotation elements (door swing arcs, fan lines).
    /// </summary>
    private static string HandleGetElementGeometry(JObject request, UIApplication uiApp)
    {
        // The UI document is needed here, not just the document, because the active view is the
        // fallback view for geometry options.
        UIDocument uiDoc;
        Document doc;
        (uiDoc, doc) = DocumentResolver.FindTargetUIDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        Element element = ResolveElement(doc, request);
        if (element == null) return JsonHelper.SerializeResult("Element not found.");

        // Parse filtering parameters
        View view = null;
        // A viewId that does not name a view falls back to the active view in the same way as a
        // missing viewId. With no UI document either, the view stays null.
        long? viewIdVal = (long?)request["viewId"]?.ToObject<long?>();
        if (viewIdVal != null) view = doc.GetElement(new ElementId(viewIdVal.Value)) as View;
        if (view == null) view = uiDoc?.ActiveView;

        // These caps bound the response size. Once a cap is reached, further items of that kind
        // are dropped and Truncated is set.
        int maxPrimitives = request["maxPrimitives"]?.ToObject<int>() ?? 200;
        int maxMeshes = request["maxMeshes"]?.ToObject<int>() ?? 50;
        bool includeReferences = request["includeReferences"]?.ToObject<bool>() ?? false;

        // Setting View means DetailLevel is taken from the view instead; DetailLevel is set only
        // when there is no view.
        var geoOptions = new Options
        {
            ComputeReferences = includeReferences,
            IncludeNonVisibleObjects = false
        };
        if (view != null) geoOptions.View = view;
        else geoOptions.DetailLevel = ViewDetailLevel.Medium;

        GeometryElement geomElem;
        try
        {
            // Geometry retrieval can throw for some element and view combinations. The message is
            // returned instead of letting the exception escape the handler.
            geomElem = element.get_Geometry(geoOptions);
        }
        catch (Exception ex)
        {
            return JsonHelper.SerializeResult("Failed to get geometry: " + ex.Message);
        }

        if (geomElem == null)
            return JsonHelper.SerializeResult("Element has no geometry (may be hidden in view).");

        var primitives = new List<object>();
        var meshes = new List<object>();
        int solidCount = 0;
        bool truncated = false;

        // Recursively extract all geometry objects from GeometryElement
        ExtractGeometry(geomElem, primitives, meshes, ref solidCount, ref truncated, maxPrimitives, maxMeshes);

        // Unlike the other handlers, this passes the chosen view, so the bounds may be
        // view-specific and can be null. BoundingBox is then null in the result.
        var bbox = element.get_BoundingBox(view);

        string summary = $"{StringTable.GetString525()}{primitives.Count}{StringTable.GetString526()}{meshes.Count}{StringTable.GetString527()}{solidCount}{StringTable.GetString528()}";

        return JsonHelper.SerializeObject(new
        {
            Success = true,
            ElementId = element.Id.Value,
            Category = element.Category?.Name,
            BoundingBox = bbox != null ? BuildBoundsObject(bbox) : null,
            SolidCount = solidCount,
            Primitives = primitives,
            Meshes = meshes,
            Truncated = truncated,
            Summary = summary
        });
    }

    /// <summary>
    /// Serializes a box as Min, Max and a midpoint Center. For example, Min (0,0,0) and Max (4,2,6)
    /// give Center (2,1,3).
    /// </summary>
    private static object BuildBoundsObject(BoundingBoxXYZ bbox)
    {
        return new
        {
            Min = new { X = bbox.Min.X, Y = bbox.Min.Y, Z = bbox.Min.Z },
            Max = new { X = bbox.Max.X, Y = bbox.Max.Y, Z = bbox.Max.Z },
            Center = new
            {
                X = (bbox.Min.X + bbox.Max.X) / 2,
                Y = (bbox.Min.Y + bbox.Max.Y) / 2,
                Z = (bbox.Min.Z + bbox.Max.Z) / 2
            }
        };
    }

    /// <summary>
    /// Moves the box only along Z and keeps its size. A negative dz moves it down.
    /// </summary>
    private static BoundingBoxXYZ OffsetBounds(BoundingBoxXYZ bbox, double dz)
    {
        return new BoundingBoxXYZ
        {
            Min = new XYZ(bbox.Min.X, bbox.Min.Y, bbox.Min.Z + dz),
            Max = new XYZ(bbox.Max.X, bbox.Max.Y, bbox.Max.Z + dz)
        };
    }

    /// <summary>
    /// Widens the box by the same amount on all four horizontal sides and leaves Z unchanged.
    /// </summary>
    private static BoundingBoxXYZ ExpandBounds(BoundingBoxXYZ bbox, double horiz)
    {
        return new BoundingBoxXYZ
        {
            Min = new XYZ(bbox.Min.X - horiz, bbox.Min.Y - horiz, bbox.Min.Z),
            Max = new XYZ(bbox.Max.X + horiz, bbox.Max.Y + horiz, bbox.Max.Z)
        };
    }

    /// <summary>
    /// A numeric elementId is tried first. If it names no element, lookup falls through to
    /// uniqueId, so a stale id with a valid unique id still resolves. Null means neither key
    /// matched.
    /// </summary>
    private static Element ResolveElement(Document doc, JObject request)
    {
        long? elementId = request["elementId"]?.Value<long>();
        if (elementId != null)
        {
            var el = doc.GetElement(new ElementId(elementId.Value));
            if (el != null) return el;
        }

        string uniqueId = request["uniqueId"]?.ToString();
        if (!string.IsNullOrWhiteSpace(uniqueId))
        {
            return doc.GetElement(uniqueId);
        }

        return null;
    }

    /// <summary>
    /// An elementIds array takes precedence over a single elementId, and uniqueId is not considered
    /// here. Ids that name no element in the document are filtered out, so the list can be empty
    /// even when ids were supplied.
    /// </summary>
    private static List<ElementId> ResolveElementIds(Document doc, JObject request)
    {
        var ids = new List<ElementId>();
        var idsArray = request["elementIds"] as JArray;
        if (idsArray != null)
        {
            foreach (var token in idsArray)
            {
                long val = token.Value<long>();
                ids.Add(new ElementId(val));
            }
        }
        else
        {
            var singleId = request["elementId"]?.Value<long>();
            if (singleId != null)
                ids.Add(new ElementId(singleId.Value));
        }

        return ids.Where(id => doc.GetElement(id) != null).ToList();
    }

    /// <summary>
    /// All handlers except the geometry one obtain their document through this shared lookup.
    /// </summary>
    private static Document ResolveDocument(UIApplication uiApp)
    {
        return DocumentResolver.FindTargetDocument(uiApp);
    }

    /// <summary>
    /// Recursively extract geometry objects from a GeometryElement, supporting
    /// annotation geometry (Lines, Arcs, PolyLines) used by door swings and
    /// solid/mesh geometry used by walls and floors.
    /// </summary>
    private static void ExtractGeometry(GeometryElement geomElem, List<object> primitives, List<object> meshes,
        ref int solidCount, ref bool truncated, int maxPrimitives, int maxMeshes)
    {
        // Lines, arcs and polylines share the primitive cap, and meshes have their own. Solids are
        // only counted, never capped. After a cap is hit, the loop keeps going so that other kinds
        // and nested instances are still processed.
        foreach (GeometryObject go in geomElem)
        {
            if (go is Line line)
            {
                if (primitives.Count >= maxPrimitives) { truncated = true; continue; }
                primitives.Add(new
                {
                    Type = "Line",
                    Start = VecToObj(line.GetEndPoint(0)),
                    End = VecToObj(line.GetEndPoint(1))
                });
            }
            else if (go is Arc arc)
            {
                if (primitives.Count >= maxPrimitives) { truncated = true; continue; }
                primitives.Add(new
                {
                    Type = "Arc",
                    Center = VecToObj(arc.Center),
                    Radius = arc.Radius,
                    StartAngle = arc.GetEndParameter(0) * 180.0 / Math.PI,
                    EndAngle = arc.GetEndParameter(1) * 180.0 / Math.PI
                });
            }
            else if (go is PolyLine poly)
            {
                if (primitives.Count >= maxPrimitives) { truncated = true; continue; }
                var coords = poly.GetCoordinates();
                primitives.Add(new
                {
                    Type = "PolyLine",
                    Coordinates = coords.Select(VecToObj).ToList()
                });
            }
            else if (go is Solid solid && solid.Volume > 1e-9)
            {
                solidCount++;
            }
            else if (go is Mesh mesh)
            {
                if (meshes.Count >= maxMeshes) { truncated = true; continue; }
                meshes.Add(new
                {
                    VertexCount = mesh.Vertices.Count,
                    TriangleCount = mesh.NumTriangles,
                    MaterialId = mesh.MaterialElementId?.Value
                });
            }
            else if (go is GeometryInstance instance)
            {
                // Traverse nested instances (e.g. FamilyInstance sub-geometry)
                GeometryElement subGeom = instance.GetInstanceGeometry();
                if (subGeom != null)
                {
                    ExtractGeometry(subGeom, primitives, meshes, ref solidCount, ref truncated, maxPrimitives, maxMeshes);
                }
            }
        }
    }

    /// <summary>
    /// Gives points the same X, Y, Z shape that BuildBoundsObject uses for its corners.
    /// </summary>
    private static object VecToObj(XYZ v)
    {
        return new { X = v.X, Y = v.Y, Z = v.Z };
    }

    /// <summary>
    /// Replaces the current selection in the active UI document with the resolved ids. It does not
    /// change the view.
    /// </summary>
    private static string HandleSelectElement(JObject request, UIApplication uiApp)
    {
        Document doc = ResolveDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var ids = ResolveElementIds(doc, request);
        if (ids.Count == 0) return JsonHelper.SerializeResult("No valid elements found. Provide 'elementId' or 'elementIds' array.");

        // SetElementIds replaces any existing selection instead of adding to it.
        uiApp.ActiveUIDocument.Selection.SetElementIds(ids);
        return JsonHelper.SerializeObject(new
        {
            Selected = true,
            Count = ids.Count,
            ElementIds = ids.Select(id => id.Value).ToList(),
            Note = "Elements selected in the active view. Open Properties Palette in Revit to see the selection details."
        });
    }

    /// <summary>
    /// Selects the elements, asks Revit to show them, then runs zoom-to-fit on every open UI view.
    /// </summary>
    private static string HandleHighlightElement(JObject request, UIApplication uiApp)
    {

        Document doc = ResolveDocument(uiApp);
        if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var ids = ResolveElementIds(doc, request);
        if (ids.Count == 0) return JsonHelper.SerializeResult("No valid elements found. Provide 'elementId' or 'elementIds' array.");

        UIDocument uiDoc = uiApp.ActiveUIDocument;
        uiDoc.Selection.SetElementIds(ids);
        uiDoc.ShowElements(ids);

        // Zoom to fit on all open views
        foreach (var view in uiDoc.GetOpenUIViews())
        {
            // A failure in one view is ignored so that the remaining views are still zoomed.
            try { view.ZoomToFit(); } catch { }
        }

        return JsonHelper.SerializeObject(new
        {
            Selected = true,
            Count = ids.Count,
            ElementIds = ids.Select(id => id.Value).ToList()
        });
    }

}
