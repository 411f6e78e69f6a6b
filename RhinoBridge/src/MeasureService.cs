/*
 * Answers measurement requests against objects in the active Rhino document. Execute picks one of
 * six static handlers from the action name. Each handler reads its inputs from the command JSON
 * through ResultFactory, resolves object ids to document objects through FindObj, and computes the
 * value with RhinoCommon geometry or mass-property calls. It returns either a Normalize-d success
 * object or an Error string. No state is kept between calls, because the document is read again on
 * each access.
 */
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge;

/// <summary>
/// Service for measurements: distance, length, area, volume, bounding box and centroid.
/// </summary>
internal sealed class MeasureService
{
    /// <summary>
    /// The action is lower-cased before matching, so "Bounding_Box" works like "bounding_box";
    /// action must not be null. An unknown action returns an error string and does not throw.
    /// </summary>
    public string Execute(JObject command, string action)
    {
        switch (action.ToLowerInvariant())
        {
            case "distance": return Distance(command);
            case "length": return Length(command);
            case "area": return Area(command);
            case "volume": return Volume(command);
            case "bounding_box": return BoundingBox(command);
            case "centroid": return Centroid(command);
            default: return ResultFactory.Error($"MeasureService: unknown action '{action}'.");
        }
    }

    /// <summary>
    /// Re-read on every access, so each request measures whichever document is active at that
    /// moment; null when there is none.
    /// </summary>
    private static RhinoDoc? Doc => RhinoDoc.ActiveDoc;

    /// <summary>
    /// Returns null both for text that is not a GUID and when there is no active document, so
    /// callers cannot tell those cases apart from an id that is simply missing.
    /// </summary>
    private static RhinoObject? FindObj(string id)
    {
        if (!System.Guid.TryParse(id, out var guid)) return null;
        return Doc?.Objects.FindId(guid);
    }

    /// <summary>
    /// Point inputs fall back to the default(Point3d) passed in, the origin. Object ids override
    /// the points only when both are given; with just one id the points are used. Example: pointA
    /// (0,0,0) and pointB (3,4,0) give distance 5 and display "Distance: 5.0000".
    /// </summary>
    private static string Distance(JObject command)
    {
        var pA = ResultFactory.Optional(command, "pointA", default(Point3d));
        var pB = ResultFactory.Optional(command, "pointB", default(Point3d));

        // If GUIDs given, use the bounding box center of each object
        string? gA = ResultFactory.Optional(command, "objectIdA");
        string? gB = ResultFactory.Optional(command, "objectIdB");
        if (!string.IsNullOrEmpty(gA) && !string.IsNullOrEmpty(gB))
        {
            var oA = FindObj(gA);
            var oB = FindObj(gB);
            if (oA?.Geometry == null || oB?.Geometry == null)
                return ResultFactory.Error("Both objectIdA and objectIdB must be valid objects.");

            // The accurate (true) bounding box is used, and its center stands in for each object's
            // position, so this is box-center distance, not closest-point or mass-centroid
            // distance.
            var bboxA = oA.Geometry.GetBoundingBox(true);
            var bboxB = oB.Geometry.GetBoundingBox(true);
            pA = bboxA.Center;
            pB = bboxB.Center;
        }

        double dist = pA.DistanceTo(pB);
        return ResultFactory.Normalize(new
        {
            success = true,
            distance = dist,
            pointA = new { x = pA.X, y = pA.Y, z = pA.Z },
            pointB = new { x = pB.X, y = pB.Y, z = pB.Z },
            display = $"Distance: {dist:F4}"
        });
    }

    /// <summary>
    /// Only curve geometry is accepted; a missing object and a non-curve object both get the same
    /// "must be a curve" error.
    /// </summary>
    private static string Length(JObject command)
    {
        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid))
            return ResultFactory.Error("'objectId' is required.");

        var obj = FindObj(gid);
        if (obj?.Geometry is not Curve curve)
            return ResultFactory.Error("Object must be a curve.");

        double len = curve.GetLength();
        return ResultFactory.Normalize(new
        {
            success = true,
            length = len,
            objectId = gid,
            display = $"Length: {len:F4}"
        });
    }

    private static string Area(JObject command)
    {
        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid))
            return ResultFactory.Error("'objectId' is required.");

        var obj = FindObj(gid);
        if (obj?.Geometry == null)
            return ResultFactory.Error($"Object '{gid}' not found.");

        AreaMassProperties? amp = null;
        // The branches are tried in order. An open curve matches none of them, because it is a
        // Curve and not a Brep, Mesh or Surface, so amp stays null and the error below is
        // returned.
        if (obj.Geometry is Curve c && c.IsClosed)
            amp = AreaMassProperties.Compute(c);
        else if (obj.Geometry is Brep b)
            amp = AreaMassProperties.Compute(b);
        else if (obj.Geometry is Mesh m)
            amp = AreaMassProperties.Compute(m);
        else if (obj.Geometry is Surface s)
            amp = AreaMassProperties.Compute(s);

        // Also reached when a Compute call itself returns null for geometry of an accepted type.
        if (amp == null)
            return ResultFactory.Error("Could not compute area — object must be closed curve, brep, surface, or mesh.");

        return ResultFactory.Normalize(new
        {
            success = true,
            area = amp.Area,
            objectId = gid,
            display = $"Area: {amp.Area:F4}"
        });
    }

    private static string Volume(JObject command)
    {
        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid))
            return ResultFactory.Error("'objectId' is required.");

        var obj = FindObj(gid);
        if (obj?.Geometry == null)
            return ResultFactory.Error($"Object '{gid}' not found.");

        VolumeMassProperties? vmp = null;
        // Each branch requires closed geometry (IsSolid or IsClosed). An open brep, open mesh or
        // any other type leaves vmp null and gets the error below.
        if (obj.Geometry is Brep b && b.IsSolid)
            vmp = VolumeMassProperties.Compute(b);
        else if (obj.Geometry is Mesh m && m.IsClosed)
            vmp = VolumeMassProperties.Compute(m);
        else if (obj.Geometry is Extrusion ex && ex.IsSolid)
            vmp = VolumeMassProperties.Compute(ex);

        if (vmp == null)
            return ResultFactory.Error("Could not compute volume — object must be a closed solid brep, mesh, or extrusion.");

        return ResultFactory.Normalize(new
        {
            success = true,
            volume = vmp.Volume,
            objectId = gid,
            display = $"Volume: {vmp.Volume:F4}"
        });
    }

    private static string BoundingBox(JObject command)
    {
        // Checked up front because an absent document would otherwise make every id miss and
        // surface only as "No valid objects found".
        if (Doc == null) return ResultFactory.Error("No active Rhino document.");

        var gidsArr = ResultFactory.OptionalStringArray(command, "objectIds");
        if (gidsArr == null || gidsArr.Length == 0)
            return ResultFactory.Error("'objectIds' is required.");

        var bbAll = global::Rhino.Geometry.BoundingBox.Empty;
        int count = 0;
        // Ids that do not parse or are not found are skipped, so objectCount reports only the
        // objects that contributed. The first box is taken as-is instead of being unioned with the
        // Empty box. Example: boxes [0,1]^3 and [2,3]^3 give min (0,0,0), max (3,3,3), center
        // (1.5,1.5,1.5) and diagonal √27 ≈ 5.196.
        foreach (var gid in gidsArr)
        {
            var o = FindObj(gid);
            if (o?.Geometry == null) continue;
            var bbox = o.Geometry.GetBoundingBox(true);
            bbAll = count == 0 ? bbox : global::Rhino.Geometry.BoundingBox.Union(bbAll, bbox);
            count++;
        }
        if (count == 0) return ResultFactory.Error("No valid objects found.");

        return ResultFactory.Normalize(new
        {
            success = true,
            min = new { x = bbAll.Min.X, y = bbAll.Min.Y, z = bbAll.Min.Z },
            max = new { x = bbAll.Max.X, y = bbAll.Max.Y, z = bbAll.Max.Z },
            center = new { x = bbAll.Center.X, y = bbAll.Center.Y, z = bbAll.Center.Z },
            diagonal = bbAll.Diagonal.Length,
            objectCount = count
        });
    }

    /// <summary>
    /// Closed curves use the area centroid, solid breps the volume centroid and any mesh (open or
    /// closed) the area centroid. Every other case, such as an open curve, open brep or extrusion,
    /// falls back to the bounding-box center. The response does not say which method produced the
    /// point.
    /// </summary>
    private static string Centroid(JObject command)
    {
        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid))
            return ResultFactory.Error("'objectId' is required.");

        var obj = FindObj(gid);
        if (obj?.Geometry == null)
            return ResultFactory.Error($"Object '{gid}' not found.");

        Point3d centroid;
        if (obj.Geometry is Curve c && c.IsClosed)
        {
            var amp = AreaMassProperties.Compute(c);
            if (amp == null) return ResultFactory.Error("Could not compute centroid.");
            centroid = amp.Centroid;
        }
        else if (obj.Geometry is Brep b && b.IsSolid)
        {
            var vmp = VolumeMassProperties.Compute(b);
            if (vmp == null) return ResultFactory.Error("Could not compute centroid.");
            centroid = vmp.Centroid;
        }
        else if (obj.Geometry is Mesh m)
        {
            var amp = AreaMassProperties.Compute(m);
            if (amp == null) return ResultFactory.Error("Could not compute centroid.");
            centroid = amp.Centroid;
        }
        else
        {
            // Fallback: bounding box center
            centroid = obj.Geometry.GetBoundingBox(true).Center;
        }

        return ResultFactory.Normalize(new
        {
            success = true,
            centroid = new { x = centroid.X, y = centroid.Y, z = centroid.Z },
            objectId = gid
        });
    }
}
