/*
 * Reads and changes the construction plane of the active viewport in response to string actions,
 * and returns every outcome as a ResultFactory JSON string. Execute lowercases the action and
 * routes it to one private static handler. Unknown actions come back as an error string rather
 * than an exception. The handlers that change the plane go through SetCPlane, which rewrites the
 * viewport's current construction plane in place, and then redraw the views so the change shows.
 * Named planes live in the document's named construction plane table: save_named copies the active
 * viewport plane into that table, and set_named copies an entry back onto the viewport.
 */
using System;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Service for construction-plane operations.
    ///
    /// Actions:
    ///   get_cplane, set_world, set_3point, set_object, restore_previous,
    ///   list_named, save_named, set_named
    /// </summary>
    internal sealed class CPlaneService
    {
        /// <summary>
        /// Matching is case-insensitive, so "Get_CPlane" and "get_cplane" reach the same handler;
        /// args is passed only to the handlers that read it.
        /// </summary>
        public string Execute(JObject args, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "get_cplane":       return GetCPlane();
                case "set_world":        return SetWorld(args);
                case "set_3point":       return Set3Point(args);
                case "set_object":       return SetObject(args);
                case "restore_previous": return RestorePrevious();
                case "list_named":       return ListNamed();
                case "save_named":       return SaveNamed(args);
                case "set_named":        return SetNamed(args);
                default:
                    return ResultFactory.Err($"CPlaneService: unknown action '{action}'.");
            }
        }

        /// <summary>
        /// Each access re-reads RhinoDoc.ActiveDoc, so the result reflects whichever document is
        /// active at call time and may be null.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// Evaluates to null when there is no active document or no active view, so a single null
        /// check on the viewport also covers a missing document.
        /// </summary>
        private static RhinoViewport ActiveViewport => Doc?.Views.ActiveView?.ActiveViewport;

        /// <summary>
        /// Fetches the viewport's current ConstructionPlane and overwrites only its Plane and Name
        /// before writing it back, so the object's other settings are kept. The name is what
        /// GetCPlane reports and what ListNamed compares against to mark the active entry.
        /// </summary>
        private static void SetCPlane(RhinoViewport vp, Plane plane, string name)
        {
            Rhino.DocObjects.ConstructionPlane cp = vp.GetConstructionPlane();
            cp.Plane = plane;
            cp.Name = name;
            vp.SetConstructionPlane(cp);
        }

        // ------------------------------------------------------------------ //

        private static string GetCPlane()
        {
            // Only the viewport is checked here, because ActiveViewport already yields null when
            // no document is open.
            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            Rhino.DocObjects.ConstructionPlane ncp = vp.GetConstructionPlane();
            Plane pln = ncp.Plane;

            // The plane is flattened into an origin and three axis vectors, each given as plain
            // x/y/z numbers, alongside the plane's current name.
            return ResultFactory.Ok(new
            {
                ok = true,
                name = ncp.Name,
                origin = new { x = pln.Origin.X, y = pln.Origin.Y, z = pln.Origin.Z },
                xAxis = new { x = pln.XAxis.X, y = pln.XAxis.Y, z = pln.XAxis.Z },
                yAxis = new { x = pln.YAxis.X, y = pln.YAxis.Y, z = pln.YAxis.Z },
                zAxis = new { x = pln.ZAxis.X, y = pln.ZAxis.Y, z = pln.ZAxis.Z },
            });
        }

        private static string SetWorld(JObject args)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            // A missing 'view' defaults to Top. Matching below ignores case, but the six known
            // views store their capitalised name.
            string view = ResultFactory.Str(args, "view") ?? "Top";

            Plane worldPlane;
            string planeName;
            switch (view.ToLowerInvariant())
            {
                case "top":
                    worldPlane = Plane.WorldXY;     planeName = "Top";    break;
                case "front":
                    // Plane(origin, x, y) takes its normal from x cross y, so the normal here is X
                    // cross Z = -Y. By the same rule, Right gives +X, Back +Y, Left -X and Bottom
                    // -Z.
                    worldPlane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis); planeName = "Front"; break;
                case "right":
                    worldPlane = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis); planeName = "Right"; break;
                case "back":
                    worldPlane = new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.ZAxis); planeName = "Back"; break;
                case "left":
                    worldPlane = new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis); planeName = "Left"; break;
                case "bottom":
                    worldPlane = new Plane(Point3d.Origin, Vector3d.XAxis, -Vector3d.YAxis); planeName = "Bottom"; break;
                default:
                    // Any other view name still sets the World XY plane but keeps the caller's
                    // text as the plane name. For example, view "iso" yields World XY named "iso",
                    // and the reply says "World iso".
                    worldPlane = Plane.WorldXY;     planeName = view; break;
            }

            SetCPlane(vp, worldPlane, planeName);
            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, cplane = planeName, message = $"CPlane set to World {planeName}." });
        }

        private static string Set3Point(JObject args)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            Point3d origin = ResultFactory.Pt3(args, "origin");
            Point3d xPoint = ResultFactory.Pt3(args, "xPoint");
            Point3d yPoint = ResultFactory.Pt3(args, "yPoint");

            // Both axis directions are measured from origin. For example, origin (1,1,0), xPoint
            // (3,1,0) and yPoint (1,4,0) give xVec (2,0,0) and yVec (0,3,0), which unitize to
            // (1,0,0) and (0,1,0).
            Vector3d xVec = xPoint - origin;
            Vector3d yVec = yPoint - origin;

            // Unitize returns false for a zero-length vector, which rejects an xPoint or yPoint
            // that coincides with origin. Either failure returns before any plane is built.
            if (!xVec.Unitize() || !yVec.Unitize())
                return ResultFactory.Err("Origin, xPoint, and yPoint must define a valid plane.");
            // IsParallelTo returns 1 for parallel and -1 for antiparallel vectors, so any nonzero
            // result means the three points are collinear and cannot span a plane.
            if (xVec.IsParallelTo(yVec) != 0)
                return ResultFactory.Err("Origin, xPoint, and yPoint must define a valid plane.");

            Plane pln = new Plane(origin, xVec, yVec);
            // The plane is always named "3Point". As a result, ListNamed only flags a saved entry
            // as active if one carries that name.
            SetCPlane(vp, pln, "3Point");
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, message = "CPlane set from 3 points." });
        }

        private static string SetObject(JObject args)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            string objectId = ResultFactory.Str(args, "objectId");
            if (string.IsNullOrEmpty(objectId))
                return ResultFactory.Err("'objectId' is required.");

            // The id must parse as a GUID before lookup. A well-formed GUID that matches no
            // object, or an object with null geometry, gives the not-found error.
            if (!Guid.TryParse(objectId, out Guid guid))
                return ResultFactory.Err($"Invalid GUID: '{objectId}'.");

            Rhino.DocObjects.RhinoObject obj = doc.Objects.FindId(guid);
            if (obj?.Geometry == null)
                return ResultFactory.Err($"Object '{objectId}' not found.");

            // For breps: use the plane of the first face.
            Plane targetPlane;
            bool planar;
            // Type tests run in order, so a Brep with at least one face uses its first face, while
            // a Brep with no faces falls through to the later tests.
            if (obj.Geometry is Brep brep && brep.Faces.Count > 0)
            {
                planar = brep.Faces[0].TryGetPlane(out targetPlane);
            }
            else if (obj.Geometry is Surface srf)
            {
                planar = srf.TryGetPlane(out targetPlane);
            }
            else if (obj.Geometry is Extrusion ext)
            {
                planar = ext.TryGetPlane(out targetPlane);
            }
            else
            {
                return ResultFactory.Err("Object must be a planar surface or brep face.");
            }

            // TryGetPlane reports false for curved geometry, so a non-planar face or surface is
            // refused with the same message as an unsupported type.
            if (!planar)
                return ResultFactory.Err("Object must be a planar surface or brep face.");

            // The plane's origin and axes are taken exactly as TryGetPlane produced them.
            SetCPlane(vp, targetPlane, "Object");
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, objectId, message = "CPlane aligned to object." });
        }

        private static string RestorePrevious()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            // Runs Rhino's CPlane Previous command as a script, with the false argument keeping it
            // from being echoed. No viewport is looked up in this handler.
            Rhino.RhinoApp.RunScript("_CPlane _Previous", false);
            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, message = "Restored previous CPlane." });
        }

        private static string ListNamed()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            // The active viewport plane's name is the key for each entry's isActive flag.
            string activeName = vp.GetConstructionPlane().Name;

            System.Collections.Generic.List<object> results = new System.Collections.Generic.List<object>();
            var table = doc.NamedConstructionPlanes;
            for (int i = 0; i < table.Count; i++)
            {
                Rhino.DocObjects.ConstructionPlane ncp = table[i];
                Plane pln = ncp.Plane;
                // The name comparison ignores case, so a saved "Deck" is marked active when the
                // viewport plane is named "deck".
                results.Add(new
                {
                    index = i,
                    name = ncp.Name,
                    isActive = string.Equals(ncp.Name, activeName, StringComparison.OrdinalIgnoreCase),
                    origin = new { x = pln.Origin.X, y = pln.Origin.Y, z = pln.Origin.Z },
                });
            }

            // With no saved planes, the list still gets one entry describing the active plane. In
            // that case count is 1, not 0, and the entry has no index or origin.
            if (results.Count == 0)
            {
                results.Add(new
                {
                    name = activeName,
                    isActive = true,
                    note = "No saved named CPlanes — only active plane.",
                });
            }

            return ResultFactory.Ok(new { ok = true, count = results.Count, cplanes = results });
        }

        private static string SaveNamed(JObject args)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            string name = ResultFactory.Str(args, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // Only the Plane of the active viewport is stored; the saved entry takes the caller's
            // name, not the viewport plane's own name.
            Rhino.DocObjects.ConstructionPlane ncp = vp.GetConstructionPlane();

            // Overwrite if a CPlane with this name already exists.
            int existing = doc.NamedConstructionPlanes.Find(name);
            // Find gives a negative index when the name is absent. When the name is present, the
            // old entry is deleted first so the Add below replaces it instead of creating a second
            // plane with the same name.
            if (existing >= 0)
                doc.NamedConstructionPlanes.Delete(existing);

            doc.NamedConstructionPlanes.Add(name, ncp.Plane);
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, name, message = $"Saved CPlane as '{name}'." });
        }

        private static string SetNamed(JObject args)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            RhinoViewport vp = ActiveViewport;
            if (vp == null) return ResultFactory.Err("No active viewport.");

            string name = ResultFactory.Str(args, "name");
            if (string.IsNullOrEmpty(name))
                return ResultFactory.Err("'name' is required.");

            // A negative index means no saved plane has this name, and the viewport is left
            // unchanged.
            int idx = doc.NamedConstructionPlanes.Find(name);
            if (idx < 0)
                return ResultFactory.Err($"Named CPlane '{name}' not found. Save it first with rhino.cplane.save_named.");

            Rhino.DocObjects.ConstructionPlane ncp = doc.NamedConstructionPlanes[idx];
            // The stored name is applied along with the plane, so a later get_cplane reports it
            // and list_named flags this entry as active.
            SetCPlane(vp, ncp.Plane, ncp.Name);
            doc.Views.Redraw();

            return ResultFactory.Ok(new { ok = true, name, message = $"CPlane set to named '{name}'." });
        }
    }
}
