/*
 * Lists, inspects, edits, deletes and selects objects in the active Rhino document. Execute routes
 * a lower-cased action to one static handler. GetObjects and GetGeometry only read: they enumerate
 * or look up objects and turn their geometry into plain anonymous objects built from x/y/z points.
 * SetName, SetLayer and SetColor change attributes and call CommitChanges on each object. The
 * edit, delete and select handlers then redraw the views. The batch handlers skip ids that do not
 * parse or are not found and report a count instead of failing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RhinoBridge;

/// <summary>
/// Service for document object operations: list, geometry, name, layer, color, delete, select.
/// </summary>
internal sealed class ObjectService
{
    /// <summary>
    /// An unknown action returns an error string; action must be non-null because it is lower-cased
    /// first.
    /// </summary>
    public string Execute(JObject command, string action)
    {
        switch (action.ToLowerInvariant())
        {
            case "get_objects": return GetObjects(command);
            case "get_geometry": return GetGeometry(command);
            case "set_name": return SetName(command);
            case "set_layer": return SetLayer(command);
            case "set_color": return SetColor(command);
            case "delete": return Delete(command);
            case "select": return Select(command);
            default: return ResultFactory.Error($"ObjectService: unknown action '{action}'.");
        }
    }

    private static RhinoDoc? Doc => RhinoDoc.ActiveDoc;

    private static string GetObjects(JObject command)
    {
        var doc = Doc;
        if (doc == null)
            return ResultFactory.Error("No active Rhino document.");

        var layer = ResultFactory.Optional(command, "layer");
        var name = ResultFactory.Optional(command, "name");
        // Defaults: every geometry type, selection ignored, and at most 100 results.
        var geoType = ResultFactory.Optional(command, "geoType") ?? "Any";
        var selectedOnly = ResultFactory.Optional(command, "selected", false);
        var maxResults = ResultFactory.OptionalInt(command, "maxResults") ?? 100;

        // Locked objects are listed but hidden objects, lights and grips are not; with "selected"
        // true only selected objects are enumerated.
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            LockedObjects = true,
            HiddenObjects = false,
            IncludeLights = false,
            IncludeGrips = false,
            SelectedObjectsFilter = selectedOnly
        };

        var objects = doc.Objects.GetObjectList(settings)
            .Where(obj =>
            {
                // Layer filter is a case-insensitive substring of the full layer path, so "wall"
                // matches "Building::Walls". Objects whose layer index resolves to no layer are
                // dropped.
                if (!string.IsNullOrEmpty(layer))
                {
                    var lay = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
                    if (lay == null || lay.FullPath.IndexOf(layer, System.StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }
                if (!string.IsNullOrEmpty(name))
                {
                    // An unnamed object is treated as having an empty name, so it fails any
                    // non-empty name filter.
                    var attrName = obj.Attributes.Name ?? string.Empty;
                    if (attrName.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }
                if (!string.Equals(geoType, "Any", System.StringComparison.OrdinalIgnoreCase))
                {
                    var geo = obj.Geometry;
                    // This switch has no default branch, so an unrecognised geoType such as "text"
                    // filters nothing out and every object passes.
                    switch (geoType.ToLowerInvariant())
                    {
                        case "curve": if (!(geo is global::Rhino.Geometry.Curve)) return false; break;
                        case "surface": if (!(geo is global::Rhino.Geometry.Surface)) return false; break;
                        case "brep": if (!(geo is global::Rhino.Geometry.Brep)) return false; break;
                        case "mesh": if (!(geo is global::Rhino.Geometry.Mesh)) return false; break;
                        case "point": if (!(geo is global::Rhino.Geometry.Point)) return false; break;
                        case "extrusion": if (!(geo is global::Rhino.Geometry.Extrusion)) return false; break;
                    }
                }
                return true;
            })
            .Take(maxResults)
            .Select(obj =>
            {
                var lay = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
                var bbox = obj.Geometry?.GetBoundingBox(false);

                object? coords = null;
                object? startPt = null;
                object? endPt = null;

                if (obj.Geometry is global::Rhino.Geometry.Curve curve)
                {
                    // Polylines of three or more points are returned as a vertex list. For a
                    // closed one the repeated end point is dropped. Example: a closed square
                    // stored as 5 points yields 4 coordinates. A 2-point line fails this test and
                    // is reported through the linear branch below as start and end points.
                    if (curve.TryGetPolyline(out var pl) && pl.Count >= 3)
                    {
                        var ptList = new List<object>();
                        int n = pl.IsClosed ? pl.Count - 1 : pl.Count;
                        for (int i = 0; i < n; i++)
                        {
                            var p = pl[i];
                            ptList.Add(new { x = p.X, y = p.Y, z = p.Z });
                        }
                        if (ptList.Count >= 3) coords = ptList;
                    }
                    else if (curve.IsLinear())
                    {
                        var s = curve.PointAtStart;
                        var e = curve.PointAtEnd;
                        startPt = new { x = s.X, y = s.Y, z = s.Z };
                        endPt = new { x = e.X, y = e.Y, z = e.Z };
                    }
                }

                // The "centroid" here is the fast bounding-box center, not a mass centroid.
                // Non-curve objects leave startPoint, endPoint and coordinates null.
                return new
                {
                    id = obj.Id.ToString(),
                    name = obj.Attributes.Name,
                    layer = lay?.FullPath,
                    geoType = obj.Geometry?.GetType().Name,
                    centroid = bbox.HasValue
                        ? new { x = bbox.Value.Center.X, y = bbox.Value.Center.Y, z = bbox.Value.Center.Z }
                        : null,
                    startPoint = startPt,
                    endPoint = endPt,
                    coordinates = coords
                };
            })
            .ToList();

        return ResultFactory.Normalize(new { success = true, count = objects.Count, objects });
    }

    private static string GetGeometry(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid)) return ResultFactory.Error("'objectId' is required.");
        if (!System.Guid.TryParse(gid, out var id)) return ResultFactory.Error($"Invalid GUID: '{gid}'.");

        var obj = doc.Objects.FindId(id);
        if (obj?.Geometry == null) return ResultFactory.Error($"Object '{gid}' not found.");

        var geo = obj.Geometry;
        object? geoData;

        // Case order matters: a geometry object takes the first matching type pattern, and
        // anything unmatched reports only its runtime type name.
        switch (geo)
        {
            case global::Rhino.Geometry.Curve c:
                {
                    var len = c.GetLength(); var closed = c.IsClosed; var linear = c.IsLinear();
                    var startP = Pt(c.PointAtStart); var endP = Pt(c.PointAtEnd);
                    System.Collections.Generic.List<object>? coords;
                    // For curves that are not polylines the coordinates are NURBS control points,
                    // which generally do not lie on the curve. If conversion returns null the list
                    // is empty.
                    if (c.TryGetPolyline(out var pl))
                        coords = pl.Select(Pt).ToList();
                    else
                    {
                        var nurbs = c.ToNurbsCurve();
                        coords = nurbs?.Points.Select(p => Pt(p.Location)).ToList() ?? new System.Collections.Generic.List<object>();
                    }
                    geoData = new { type = "curve", length = len, isClosed = closed, isLinear = linear, start = startP, end = endP, coordinates = coords };
                    break;
                }
            case global::Rhino.Geometry.Brep b:
                {
                    var fc = b.Faces.Count; var ec = b.Edges.Count; var solid = b.IsSolid;
                    // Volume is computed only for solid breps and is null otherwise; area is
                    // always computed.
                    var vol = b.IsSolid ? (double?)b.GetVolume() : null; var area = b.GetArea();
                    geoData = new { type = "brep", faceCount = fc, edgeCount = ec, isSolid = solid, volume = vol, area = area };
                    break;
                }
            case global::Rhino.Geometry.Mesh m:
                {
                    var vc = m.Vertices.Count; var fc = m.Faces.Count; var closed = m.IsClosed;
                    bool man = IsManifold(m);
                    geoData = new { type = "mesh", vertexCount = vc, faceCount = fc, isClosed = closed, isManifold = man, hasNormals = m.Normals.Count > 0 };
                    break;
                }
            case global::Rhino.Geometry.Surface s:
                {
                    var planar = s.IsPlanar();
                    geoData = new { type = "surface", isPlanar = planar, uDomain = new { min = s.Domain(0).Min, max = s.Domain(0).Max }, vDomain = new { min = s.Domain(1).Min, max = s.Domain(1).Max } };
                    break;
                }
            case global::Rhino.Geometry.Point p:
                { geoData = new { type = "point", location = Pt(p.Location) }; break; }
            default:
                { geoData = new { type = geo.GetType().Name }; break; }
        }

        // The fast (false) bounding box is used; an invalid box is reported as null instead of
        // min/max/center values.
        var bb = geo.GetBoundingBox(false);
        return ResultFactory.Normalize(new
        {
            success = true, objectId = gid, geoType = geo.GetType().Name,
            boundingBox = bb.IsValid ? new { min = Pt(bb.Min), max = Pt(bb.Max), center = Pt(bb.Center) } : null,
            geometry = geoData
        });
    }

    private static object Pt(global::Rhino.Geometry.Point3d p) => new { x = p.X, y = p.Y, z = p.Z };
    private static bool IsManifold(global::Rhino.Geometry.Mesh m) { return m.IsManifold(true, out _, out _); }

    private static string SetName(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        // A missing name becomes the empty string, which is written to every listed object. A
        // missing id list gives count 0 but still success.
        var ids = ResultFactory.OptionalStringArray(command, "objectIds") ?? new string[0];
        var name = ResultFactory.Optional(command, "name") ?? string.Empty;
        int count = 0;
        foreach (var gid in ids) { if (System.Guid.TryParse(gid, out var id) && doc.Objects.FindId(id) is { } obj) { obj.Attributes.Name = name; obj.CommitChanges(); count++; } }
        doc.Views.Redraw();
        return ResultFactory.Normalize(new { success = true, count = count, message = $"Renamed {count} object(s) to '{name}'." });
    }

    private static string SetLayer(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        var ids = ResultFactory.OptionalStringArray(command, "objectIds") ?? new string[0];
        var layerName = ResultFactory.Optional(command, "layer");
        if (string.IsNullOrEmpty(layerName)) return ResultFactory.Error("'layer' is required.");

        // The layer is resolved once before the loop, so it happens even when none of the ids
        // match an object.
        var layerIdx = LayerService.EnsureLayerPath(doc, layerName!);
        int count = 0;
        foreach (var gid in ids) { if (System.Guid.TryParse(gid, out var id) && doc.Objects.FindId(id) is { } obj) { obj.Attributes.LayerIndex = layerIdx; obj.CommitChanges(); count++; } }
        doc.Views.Redraw();
        return ResultFactory.Normalize(new { success = true, count = count, layer = layerName, message = $"Moved {count} object(s) to layer '{layerName}'." });
    }

    private static string SetColor(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        var ids = ResultFactory.OptionalStringArray(command, "objectIds") ?? new string[0];
        // An absent or empty color switches the objects back to their layer's color. Otherwise the
        // string is parsed with ColorTranslator.FromHtml, for example "#FF0000", and set as the
        // object's own color.
        var hexStr = ResultFactory.Optional(command, "color");
        int count = 0;
        foreach (var gid in ids) { if (System.Guid.TryParse(gid, out var id) && doc.Objects.FindId(id) is { } obj)
        { if (string.IsNullOrEmpty(hexStr)) obj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer; else { obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject; obj.Attributes.ObjectColor = System.Drawing.ColorTranslator.FromHtml(hexStr); } obj.CommitChanges(); count++; } }
        doc.Views.Redraw();
        return ResultFactory.Normalize(new { success = true, count = count, message = $"Color updated on {count} object(s)." });
    }

    private static string Delete(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        var ids = ResultFactory.OptionalStringArray(command, "objectIds") ?? new string[0];
        var deleted = new System.Collections.Generic.List<System.Guid>();
        // Only ids for which Delete reports success are counted; the second argument is the quiet
        // flag.
        foreach (var gid in ids) { if (System.Guid.TryParse(gid, out var id) && doc.Objects.Delete(id, true)) deleted.Add(id); }
        doc.Views.Redraw();
        return ResultFactory.Normalize(new { success = true, deletedCount = deleted.Count, message = $"Deleted {deleted.Count} object(s)." });
    }

    private static string Select(JObject command)
    {
        var doc = Doc;
        if (doc == null) return ResultFactory.Error("No active Rhino document.");

        var ids = ResultFactory.OptionalStringArray(command, "objectIds") ?? new string[0];
        var add = ResultFactory.Optional(command, "add", false);
        var deselect = ResultFactory.Optional(command, "deselect", false);

        // With neither flag the current selection is cleared first, so the listed ids replace it.
        // "add" keeps the existing selection, and "deselect" takes priority over "add".
        if (!add && !deselect) doc.Objects.UnselectAll();

        int count = 0;
        // count increases for every parseable id, whatever Select returns. In deselect mode the
        // message instead reports ids.Length, which includes ids that did not parse.
        foreach (var gid in ids) { if (System.Guid.TryParse(gid, out var id)) { if (deselect) doc.Objects.Select(id, false); else { doc.Objects.Select(id); count++; } } }
        doc.Views.Redraw();
        return ResultFactory.Normalize(new { success = true, selectedCount = count, message = $"{(deselect ? "Deselected" : "Selected")} {(deselect ? ids.Length : count)} object(s)." });
    }
}
