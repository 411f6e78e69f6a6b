/*
 * Provides two mesh actions on the active Rhino document. MeshFromBrep resolves a brep, meshes it
 * with a preset chosen by the "quality" string, and appends the resulting meshes into one. It adds
 * that mesh as a new object with attributes built from the command, then redraws. GetStats looks
 * up an existing mesh object by GUID and reports its counts, closed and manifold flags, normals
 * and bounding box. Each call reads RhinoDoc.ActiveDoc afresh and returns a Normalize-d or Error
 * string.
 */
using System;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace RhinoBridge;

/// <summary>
/// Service for mesh operations: create from Brep, get statistics.
/// </summary>
internal sealed class MeshService
{
    /// <summary>
    /// Matching is case-insensitive; an unknown action yields an error string, not an exception.
    /// </summary>
    public string Execute(JObject command, string action)
    {
        switch (action.ToLowerInvariant())
        {
            case "from_brep": return MeshFromBrep(command);
            case "get_stats": return GetStats(command);
            default: return ResultFactory.Error($"MeshService: unknown action '{action}'.");
        }
    }

    private static RhinoDoc? Doc => RhinoDoc.ActiveDoc;

    private static string MeshFromBrep(JObject command)
    {
        var doc = Doc;
        if (doc == null)
            return ResultFactory.Error("No active Rhino document.");

        var gid = ResultFactory.Optional(command, "objectId");
        // gid is passed on even when absent; the error below then shows whatever value was read.
        var brep = RhinoObjectUtilities.FindBrep(doc, gid);
        if (brep == null)
            return ResultFactory.Error($"Solid/surface object '{gid}' not found.");

        // Case-insensitive. A missing or unrecognised quality, for example "fine", falls through
        // to MeshingParameters.Default.
        var quality = ResultFactory.Optional(command, "quality")?.ToLowerInvariant() ?? "default";
        var meshParams = quality switch
        {
            "coarse" => MeshingParameters.Coarse,
            "smooth" => MeshingParameters.Smooth,
            "minimal" => MeshingParameters.Minimal,
            _ => MeshingParameters.Default
        };

        // A null or empty result is treated as a meshing failure before anything is added to the
        // document.
        var meshes = global::Rhino.Geometry.Mesh.CreateFromBrep(brep, meshParams);
        if (meshes == null || meshes.Length == 0)
            return ResultFactory.Error("Meshing failed.");

        // The pieces are appended into one new mesh so the document gets a single object. The
        // message reports meshes.Length, the number of pieces, while faceCount reports the faces
        // of the combined mesh.
        var combined = new global::Rhino.Geometry.Mesh();
        foreach (var m in meshes)
            combined.Append(m);

        var attrs = RhinoObjectUtilities.CreateAttributes(command, doc);
        var id = doc.Objects.AddMesh(combined, attrs);

        // AddMesh signals failure with Guid.Empty, not with an exception.
        if (id == Guid.Empty)
            return ResultFactory.Error("Failed to add mesh to the document.");

        doc.Views.Redraw();
        return ResultFactory.Normalize(new
        {
            success = true,
            objectIds = new[] { id.ToString() },
            faceCount = combined.Faces.Count,
            message = $"Mesh created from {meshes.Length} face(s)."
        });
    }

    private static string GetStats(JObject command)
    {
        var doc = Doc;
        if (doc == null)
            return ResultFactory.Error("No active Rhino document.");

        var gid = ResultFactory.Optional(command, "objectId");
        if (string.IsNullOrEmpty(gid))
            return ResultFactory.Error("'objectId' is required.");
        // An empty id and a malformed id get different errors here, unlike the measure actions,
        // which fold both into "not found".
        if (!Guid.TryParse(gid, out var guid))
            return ResultFactory.Error($"Invalid GUID: '{gid}'.");

        var obj = doc.Objects.FindId(guid);
        if (obj?.Geometry is not global::Rhino.Geometry.Mesh mesh)
            return ResultFactory.Error("Object is not a mesh.");

        // Normals are computed before the counts are read, so hasNormals reports on the mesh after
        // this step.
        mesh.FaceNormals.ComputeFaceNormals();
        mesh.Normals.ComputeNormals();

        // The fast (false) box is used. An invalid box, for instance from a mesh with no vertices,
        // is reported as a null boundingBox.
        var bb = mesh.GetBoundingBox(false);
        // The topological (true) manifold test is used; the extra out results are discarded.
        bool isMan = mesh.IsManifold(true, out _, out _);

        return ResultFactory.Normalize(new
        {
            success = true,
            objectId = gid,
            vertexCount = mesh.Vertices.Count,
            faceCount = mesh.Faces.Count,
            triangleCount = mesh.Faces.TriangleCount,
            quadCount = mesh.Faces.QuadCount,
            isClosed = mesh.IsClosed,
            isManifold = isMan,
            hasNormals = mesh.Normals.Count > 0,
            boundingBox = bb.IsValid ? new
            {
                min = new { x = bb.Min.X, y = bb.Min.Y, z = bb.Min.Z },
                max = new { x = bb.Max.X, y = bb.Max.Y, z = bb.Max.Z }
            } : null
        });
    }
}
