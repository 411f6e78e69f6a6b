/*
 * Turns JSON action payloads into geometry in the active Rhino document and answers each call with
 * a serialized JSON string. RunAction lowercases the action name and hands the payload to one
 * private handler. Each handler checks for an open document and reads its inputs through
 * ResultFactory. It then builds geometry with RhinoCommon, adds the results with attributes built
 * from the same payload, redraws the views and serializes an ok object holding the new ids.
 * Detected failures return a ResultFactory error string. Boolean and FilletEdges also delete their
 * input objects, but only after the new results have been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Deterministic 3D modeling primitives: solid primitives (box/sphere/cylinder),
    /// 2D planar geometry (rectangle/ellipse/circle/polyline), plane_surface, and
    /// boolean union/difference/intersection.
    /// </summary>
    internal sealed class GeometryService
    {
        /// <summary>
        /// Read afresh on every access, so it follows whichever document is active. Each handler
        /// copies it into a local once, so all of its steps work on the same document and the null
        /// check stays valid.
        /// </summary>
        private static RhinoDoc Doc { get { return RhinoDoc.ActiveDoc; } }

        /// <summary>
        /// Matching ignores case because the action is lowercased first, so "Sweep1" and "SWEEP1"
        /// both reach Sweep1. Any name not listed yields an error result that quotes the action as
        /// it was given, not the lowercased form.
        /// </summary>
        public string RunAction(JObject payload, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "create":
                    return Create(payload);
                case "boolean":
                    return Boolean(payload);
                case "extrude":
                    return Extrude(payload);
                case "loft":
                    return Loft(payload);
                case "sweep1":
                    return Sweep1(payload);
                case "sweep2":
                    return Sweep2(payload);
                case "revolve":
                    return Revolve(payload);
                case "fillet_edges":
                    return FilletEdges(payload);
                default:
                    return ResultFactory.Error("GeometryService: unknown action '" + action + "'.");
            }
        }

        // ---------------- Create ----------------
        private static string Create(JObject x)
        {
            // Builds a single object of the requested kind on a world-XY-aligned plane moved to
            // the given point, then reports the ids that were added.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            // A missing type becomes an empty string, which falls to the default case and yields
            // the error that lists the accepted names.
            string type = (ResultFactory.GetString(x, "type") ?? "").ToLowerInvariant();
            // Attributes are built once from the whole payload and shared by whichever case runs.
            // The layer value is read separately only to echo it back in the result.
            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            string layer = ResultFactory.GetString(x, "layer");
            // Each case adds at most one object, so this list ends with zero or one id. An id of
            // Guid.Empty means the add failed and is left out.
            var createdIds = new List<Guid>();

            switch (type)
            {
                case "point":
                {
                    Point3d p = ResultFactory.GetPoint3d(x, "point");
                    Guid id = doc.Objects.AddPoint(p, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "line":
                {
                    Point3d a = ResultFactory.GetPoint3d(x, "start");
                    Point3d b = ResultFactory.GetPoint3d(x, "end");
                    var line = new LineCurve(a, b);
                    Guid id = doc.Objects.AddCurve(line, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "polyline":
                {
                    List<Point3d> pts = ResultFactory.GetPoint3dList(x, "points");
                    var polyline = new Polyline(pts);
                    Guid id = doc.Objects.AddCurve(polyline.ToNurbsCurve(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "circle":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    double radius = ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    // Plane is a value type, so this copies WorldXY. Moving the copy's origin
                    // places the circle at the centre, in a plane parallel to world XY, without
                    // changing Plane.WorldXY itself.
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    var circle = new Circle(plane, radius);
                    Guid id = doc.Objects.AddCurve(circle.ToNurbsCurve(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "arc":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    double radius = ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    double startAngle = ResultFactory.GetDouble(x, "startAngle") ?? 0.0;
                    // With no angles given the arc runs from 0 to 90 degrees, a quarter circle
                    // starting on the +X side of the centre.
                    double endAngle = ResultFactory.GetDouble(x, "endAngle") ?? 90.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    // Angles are measured from the plane's X axis, so an arc from 30 to 120
                    // degrees starts at 30 degrees and sweeps 90 degrees.
                    var arc = new Arc(new Circle(plane, radius),
                        new Interval(Rhino.RhinoMath.ToRadians(startAngle), Rhino.RhinoMath.ToRadians(endAngle)));
                    Guid id = doc.Objects.AddCurve(arc.ToNurbsCurve(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "rectangle":
                {
                    Point3d corner = ResultFactory.GetPoint3d(x, "corner");
                    double width = ResultFactory.GetDouble(x, "width") ?? 1.0;
                    double depth = ResultFactory.GetDouble(x, "depth") ?? 1.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = corner;
                    // A Rectangle3d built from a plane and two sizes starts at the plane origin,
                    // so 'corner' is one corner. For example, corner (1,2,0) with width 3 and
                    // depth 2 spans x 1..4 and y 2..4 at z 0.
                    var rect = new Rectangle3d(plane, width, depth);
                    Guid id = doc.Objects.AddCurve(rect.ToNurbsCurve(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "box":
                {
                    Point3d corner = ResultFactory.GetPoint3d(x, "corner");
                    double width = ResultFactory.GetDouble(x, "width") ?? 1.0;
                    double depth = ResultFactory.GetDouble(x, "depth") ?? 1.0;
                    double height = ResultFactory.GetDouble(x, "height") ?? 1.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = corner;
                    // Each interval starts at 0 in the shifted plane, so the box grows from the
                    // corner along +X, +Y and +Z. Corner (0,0,0) with the defaults gives a unit
                    // cube from the origin to (1,1,1).
                    var box = new Box(plane,
                        new Interval(0, width),
                        new Interval(0, depth),
                        new Interval(0, height));
                    Brep brep = box.ToBrep();
                    Guid id = doc.Objects.AddBrep(brep, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "sphere":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    double radius = ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    var sphere = new Sphere(center, radius);
                    Brep brep = sphere.ToBrep();
                    Guid id = doc.Objects.AddBrep(brep, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "cylinder":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    double radius = ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    double height = ResultFactory.GetDouble(x, "height") ?? 1.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    var circle = new Circle(plane, radius);
                    // The cylinder rises from the base circle along the plane normal, which is
                    // world +Z here. 'center' is therefore the centre of the bottom face, and the
                    // top lies at center.Z + height.
                    var cylinder = new Cylinder(circle, height);
                    // Both flags cap the ends, giving a closed solid rather than an open tube. The
                    // boolean operations below expect closed solids.
                    Brep brep = cylinder.ToBrep(true, true);
                    Guid id = doc.Objects.AddBrep(brep, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "plane_surface":
                {
                    Point3d corner = ResultFactory.GetPoint3d(x, "corner");
                    double width = ResultFactory.GetDouble(x, "width") ?? 1.0;
                    double depth = ResultFactory.GetDouble(x, "depth") ?? 1.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = corner;
                    // Unlike rectangle, which adds only a curve, this adds an untrimmed planar
                    // surface over the same corner-based width-by-depth footprint.
                    var surface = new PlaneSurface(plane,
                        new Interval(0, width),
                        new Interval(0, depth));
                    Guid id = doc.Objects.AddSurface(surface, attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "ellipse":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    // Radii fall back in a chain: radiusX, then radius, then 1.0, and radiusY
                    // defaults to whatever radiusX became. So {radius: 3} gives a 3 by 3 ellipse,
                    // {radiusX: 4, radiusY: 2} gives a 4 by 2 one, and no radii gives a unit
                    // circle.
                    double radiusX = ResultFactory.GetDouble(x, "radiusX")
                        ?? ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    double radiusY = ResultFactory.GetDouble(x, "radiusY") ?? radiusX;
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    var ellipse = new Ellipse(plane, radiusX, radiusY);
                    Guid id = doc.Objects.AddCurve(ellipse.ToNurbsCurve(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "cone":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    double radius = ResultFactory.GetDouble(x, "radius") ?? 1.0;
                    double height = ResultFactory.GetDouble(x, "height") ?? 1.0;
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    // RhinoCommon's Cone places its apex at the plane origin and its base circle
                    // at height along the plane normal. So 'center' here positions the apex, and
                    // the base lies at center.Z + height.
                    var cone = new Cone(plane, height, radius);
                    // ToBrep(true) caps the base, so the cone is closed.
                    Guid id = doc.Objects.AddBrep(cone.ToBrep(true), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                case "torus":
                {
                    Point3d center = ResultFactory.GetPoint3d(x, "center");
                    // The defaults of 2 and 0.5 keep the tube radius smaller than the ring radius,
                    // so the default torus has an open hole in its middle.
                    double majorRadius = ResultFactory.GetDouble(x, "majorRadius") ?? 2.0;
                    double minorRadius = ResultFactory.GetDouble(x, "minorRadius") ?? 0.5;
                    var plane = Plane.WorldXY;
                    plane.Origin = center;
                    var torus = new Torus(plane, majorRadius, minorRadius);
                    Guid id = doc.Objects.AddBrep(torus.ToBrep(), attrs);
                    if (id != Guid.Empty) { createdIds.Add(id); }
                    break;
                }
                default:
                    return ResultFactory.Error(
                        "Unknown geometry type '" + type + "'. Supported: point, line, polyline, circle, arc, rectangle, box, sphere, cylinder, plane_surface, ellipse, cone, torus.");
            }

            // Redraw runs once after whichever case ran, including when the add returned
            // Guid.Empty and nothing was added.
            doc.Views.Redraw();

            // The message counts the collected ids, so a failed add reads "Created box — 0
            // object(s)." while ok is still true.
            return ResultFactory.Serialize(new
            {
                ok = true,
                type = type,
                ids = createdIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                layer = layer,
                message = string.Format("Created {0} — {1} object(s).", type, createdIds.Count),
            });
        }

        // ---------------- Boolean ----------------
        private static string Boolean(JObject x)
        {
            // Combines solids already in the document by id, adds the results and then deletes the
            // inputs, in that order. Every error return comes before the add, so those paths leave
            // the document unchanged.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            // With no operation given it defaults to union. The name is lowercased, so matching
            // ignores case, and the lowercased form is echoed in the result.
            string op = (ResultFactory.GetString(x, "operation") ?? "union").ToLowerInvariant();
            // The document's absolute model tolerance is used for all three operations, so results
            // depend on that document setting.
            double tolerance = doc.ModelAbsoluteTolerance;
            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);

            Brep[] resultBreps = null;
            List<string> consumedIds;

            if (op == "union")
            {
                // Union reads its ids only from 'objectIds'; the A/B keys are not consulted on
                // this path.
                string[] ids = ResultFactory.GetStringArray(x, "objectIds");
                // Two checks are needed: first the number of ids, then the number that resolve to
                // breps, because some ids may not name a solid or surface.
                if (ids.Length < 2)
                {
                    return ResultFactory.Error("Boolean union needs at least 2 object IDs in 'objectIds'.");
                }
                List<Brep> breps = RhinoObjectUtilities.FindBreps(doc, ids);
                if (breps.Count < 2)
                {
                    return ResultFactory.Error("Could not resolve at least 2 solid/surface objects from 'objectIds'.");
                }
                resultBreps = Brep.CreateBooleanUnion(breps, tolerance);
                // For a union only the listed ids that resolve to a brep are consumed. Ids that
                // do not resolve are left in the document.
                consumedIds = ids.Where(s => RhinoObjectUtilities.FindBrep(doc, s) != null).ToList();
            }
            else if (op == "difference" || op == "intersection")
            {
                // Difference takes the B group away from the A group, and intersection keeps the
                // volume common to both, so each group needs at least one id.
                string[] aIds = ResultFactory.GetStringArray(x, "objectIdsA");
                string[] bIds = ResultFactory.GetStringArray(x, "objectIdsB");
                if (aIds.Length == 0 || bIds.Length == 0)
                {
                    return ResultFactory.Error("Boolean difference/intersection needs 'objectIdsA' and 'objectIdsB' (each at least 1 object).");
                }
                List<Brep> breA = RhinoObjectUtilities.FindBreps(doc, aIds);
                List<Brep> breB = RhinoObjectUtilities.FindBreps(doc, bIds);
                if (breA.Count == 0 || breB.Count == 0)
                {
                    return ResultFactory.Error("Could not resolve solid/surface objects from 'objectIdsA'/'objectIdsB'.");
                }
                resultBreps = op == "difference"
                    ? Brep.CreateBooleanDifference(breA, breB, tolerance)
                    : Brep.CreateBooleanIntersection(breA, breB, tolerance);
                consumedIds = new List<string>(aIds);
                consumedIds.AddRange(bIds);
            }
            else
            {
                return ResultFactory.Error("Unknown boolean operation '" + op + "'. Supported: union, difference, intersection.");
            }

            // A null or empty array is the only failure signal checked, and both give the same
            // message.
            if (resultBreps == null || resultBreps.Length == 0)
            {
                return ResultFactory.Error("Boolean " + op + " failed — objects may not be valid closed solids, or may not overlap/touch.");
            }

            // Results are added with the payload's attributes before any input is deleted.
            List<Guid> newIds = RhinoObjectUtilities.AddBreps(doc, resultBreps, attrs);
            // Every consumed id is deleted. For difference and intersection this includes ids
            // that did not resolve to a brep, so the consumed count there reflects the ids
            // supplied, not the breps used.
            RhinoObjectUtilities.DeleteObjects(doc, consumedIds);
            doc.Views.Redraw();

            // The message reports new and consumed counts. For example, three resolved solids that
            // merge into one report 1 object produced and 3 consumed.
            return ResultFactory.Serialize(new
            {
                ok = true,
                operation = op,
                ids = newIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                message = string.Format("Boolean {0} produced {1} object(s); {2} input object(s) consumed.",
                    op, newIds.Count, consumedIds.Count),
            });
        }

        // ---------------- Extrude ----------------
        private static string Extrude(JObject x)
        {
            // Extrudes one existing curve into a single brep, along either an explicit vector or a
            // height along the curve's plane normal. The source curve is left in the document.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            string objectId = ResultFactory.GetString(x, "objectId");
            Curve curve = RhinoObjectUtilities.FindCurve(doc, objectId);
            if (curve == null)
            {
                return ResultFactory.Error("Curve object '" + objectId + "' not found.");
            }

            Vector3d direction;
            // The explicit vector wins only when 'vector' is a JSON object; any other form, or
            // none, falls back to 'height'. The vector is read with the point reader, and its
            // coordinates are reused as a direction.
            if (x["vector"] is JObject)
            {
                Point3d v = ResultFactory.GetPoint3d(x, "vector");
                direction = new Vector3d(v.X, v.Y, v.Z);
            }
            else
            {
                double height = ResultFactory.GetDouble(x, "height") ?? 1.0;
                // For a planar curve, TryGetPlane gives the plane it lies in; otherwise world XY
                // is used, so the extrusion goes along world Z. A curve in the XY plane with
                // height 5 gives a direction of length 5 along that plane's normal, and a negative
                // height points the other way.
                Plane plane;
                if (!curve.TryGetPlane(out plane))
                {
                    plane = Plane.WorldXY;
                }
                direction = plane.Normal * height;
            }

            // Catches a zero vector or a height of 0 before calling RhinoCommon.
            if (direction.IsZero)
            {
                return ResultFactory.Error("Extrusion direction/height is zero — provide a non-zero 'vector' or 'height'.");
            }

            Surface surface = Surface.CreateExtrusion(curve, direction);
            if (surface == null)
            {
                return ResultFactory.Error("Extrusion failed — curve may be degenerate or unsupported for this operation.");
            }

            Brep brep = surface.ToBrep();
            // Capping defaults to on but is tried only for closed curves, because an open curve
            // leaves no planar hole to fill.
            bool cap = ResultFactory.GetBool(x, "cap", true);
            if (cap && curve.IsClosed)
            {
                // CapPlanarHoles returns null when it cannot cap. The uncapped brep is then kept
                // rather than failing the whole call.
                Brep capped = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (capped != null)
                {
                    brep = capped;
                }
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            Guid id = doc.Objects.AddBrep(brep, attrs);
            // Unlike Create, a failed add here is returned as an error rather than as an ok result
            // with no ids.
            if (id == Guid.Empty)
            {
                return ResultFactory.Error("Failed to add extrusion result to the document.");
            }
            doc.Views.Redraw();

            return ResultFactory.Serialize(new
            {
                ok = true,
                ids = new[] { id.ToString() },
                message = "Extrusion created."
            });
        }

        // ---------------- Loft ----------------
        private static string Loft(JObject x)
        {
            // Lofts through two or more existing curves in the order their ids resolve and adds
            // every resulting brep, leaving the curves in place.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            // Both the raw id count and the resolved curve count must reach 2, because ids that do
            // not name a curve are dropped.
            string[] ids = ResultFactory.GetStringArray(x, "objectIds");
            if (ids.Length < 2)
            {
                return ResultFactory.Error("Loft needs at least 2 curve object IDs in 'objectIds'.");
            }

            List<Curve> curves = RhinoObjectUtilities.FindCurves(doc, ids);
            if (curves.Count < 2)
            {
                return ResultFactory.Error("Could not resolve at least 2 curve objects from 'objectIds'.");
            }

            // 'closed' asks the loft to continue from the last curve back to the first.
            bool closed = ResultFactory.GetBool(x, "closed", false);
            string loftType = (ResultFactory.GetString(x, "loftType") ?? "normal").ToLowerInvariant();
            LoftType type;
            // Unrecognised names, and "normal" itself, fall to LoftType.Normal, so a misspelt type
            // gives a normal loft rather than an error.
            switch (loftType)
            {
                case "loose": type = LoftType.Loose; break;
                case "tight": type = LoftType.Tight; break;
                case "straight": type = LoftType.Straight; break;
                case "developable": type = LoftType.Developable; break;
                case "uniform": type = LoftType.Uniform; break;
                default: type = LoftType.Normal; break;
            }

            // Point3d.Unset for both end points means the loft neither starts nor ends at a point
            // and spans only the given curves.
            Brep[] result = Brep.CreateFromLoft(
                curves,
                Point3d.Unset,
                Point3d.Unset,
                type,
                closed);

            if (result == null || result.Length == 0)
            {
                return ResultFactory.Error("Loft failed — curves may be incompatible (different closed/open state, degenerate, or self-intersecting order).");
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            List<Guid> newIds = RhinoObjectUtilities.AddBreps(doc, result, attrs);
            doc.Views.Redraw();

            return ResultFactory.Serialize(new
            {
                ok = true,
                ids = newIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                message = string.Format("Loft created {0} object(s).", newIds.Count)
            });
        }

        // ---------------- Sweep1 ----------------
        private static string Sweep1(JObject x)
        {
            // Sweeps one or more profile curves along a single rail and adds every resulting brep,
            // leaving the rail and profiles in place.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            string railId = ResultFactory.GetString(x, "railObjectId");
            Curve rail = RhinoObjectUtilities.FindCurve(doc, railId);
            if (rail == null)
            {
                return ResultFactory.Error("Rail curve '" + railId + "' not found.");
            }

            // Profile ids that do not resolve are dropped. Only an empty list is an error, so one
            // valid profile is enough.
            string[] profileIds = ResultFactory.GetStringArray(x, "profileObjectIds");
            List<Curve> profiles = RhinoObjectUtilities.FindCurves(doc, profileIds);
            if (profiles.Count == 0)
            {
                return ResultFactory.Error("Could not resolve any profile curves from 'profileObjectIds'.");
            }

            bool closed = ResultFactory.GetBool(x, "closed", false);
            // 'closed' is passed straight to the sweep, and the document's absolute tolerance is
            // used as the sweep tolerance.
            Brep[] result = Brep.CreateFromSweep(rail, profiles, closed, doc.ModelAbsoluteTolerance);

            if (result == null || result.Length == 0)
            {
                return ResultFactory.Error("Sweep1 failed — rail/profile combination may be incompatible.");
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            List<Guid> newIds = RhinoObjectUtilities.AddBreps(doc, result, attrs);
            doc.Views.Redraw();

            return ResultFactory.Serialize(new
            {
                ok = true,
                ids = newIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                message = string.Format("Sweep1 created {0} object(s).", newIds.Count)
            });
        }

        // ---------------- Sweep2 ----------------
        private static string Sweep2(JObject x)
        {
            // Follows the same flow as Sweep1 but with two rails, which are passed to the two-rail
            // overload of CreateFromSweep.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            string rail1Id = ResultFactory.GetString(x, "rail1ObjectId");
            string rail2Id = ResultFactory.GetString(x, "rail2ObjectId");
            // Both rails are looked up before either is checked, so when both are missing only
            // rail 1 is reported.
            Curve rail1 = RhinoObjectUtilities.FindCurve(doc, rail1Id);
            Curve rail2 = RhinoObjectUtilities.FindCurve(doc, rail2Id);
            if (rail1 == null)
            {
                return ResultFactory.Error("Rail curve 1 '" + rail1Id + "' not found.");
            }
            if (rail2 == null)
            {
                return ResultFactory.Error("Rail curve 2 '" + rail2Id + "' not found.");
            }

            string[] profileIds = ResultFactory.GetStringArray(x, "profileObjectIds");
            List<Curve> profiles = RhinoObjectUtilities.FindCurves(doc, profileIds);
            if (profiles.Count == 0)
            {
                return ResultFactory.Error("Could not resolve any profile curves from 'profileObjectIds'.");
            }

            bool closed = ResultFactory.GetBool(x, "closed", false);
            Brep[] result = Brep.CreateFromSweep(rail1, rail2, profiles, closed, doc.ModelAbsoluteTolerance);

            if (result == null || result.Length == 0)
            {
                return ResultFactory.Error("Sweep2 failed — rail/profile combination may be incompatible.");
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            List<Guid> newIds = RhinoObjectUtilities.AddBreps(doc, result, attrs);
            doc.Views.Redraw();

            return ResultFactory.Serialize(new
            {
                ok = true,
                ids = newIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                message = string.Format("Sweep2 created {0} object(s).", newIds.Count)
            });
        }

        // ---------------- Revolve ----------------
        private static string Revolve(JObject x)
        {
            // Revolves one profile curve about an axis given by two points and adds a single brep.
            // The result is capped when a closed profile makes a full turn.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            string objectId = ResultFactory.GetString(x, "objectId");
            Curve profile = RhinoObjectUtilities.FindCurve(doc, objectId);
            if (profile == null)
            {
                return ResultFactory.Error("Profile curve '" + objectId + "' not found.");
            }

            Point3d axisStart = ResultFactory.GetPoint3d(x, "axisStart");
            Point3d axisEnd = ResultFactory.GetPoint3d(x, "axisEnd");
            // The axis points must be farther apart than a tiny fixed distance, because equal or
            // nearly equal points give no usable axis direction.
            if (axisStart.DistanceTo(axisEnd) < 2.3283064365386963e-10)
            {
                return ResultFactory.Error("'axisStart' and 'axisEnd' must be two distinct points defining the revolve axis.");
            }

            var axis = new Line(axisStart, axisEnd);
            double startAngle = ResultFactory.GetDouble(x, "startAngle") ?? 0.0;
            // Angles are in degrees and default to a full 0 to 360 turn. They are converted to
            // radians for RevSurface.Create.
            double endAngle = ResultFactory.GetDouble(x, "endAngle") ?? 360.0;

            RevSurface revSurface = RevSurface.Create(
                profile,
                axis,
                RhinoMath.ToRadians(startAngle),
                RhinoMath.ToRadians(endAngle));

            if (revSurface == null)
            {
                return ResultFactory.Error("Revolve failed — profile curve/axis combination may be invalid.");
            }

            // The surface is wrapped in a brep so it can be capped and added like the results of
            // the other handlers.
            Brep brep = Brep.CreateFromSurface(revSurface);
            if (brep == null)
            {
                return ResultFactory.Error("Revolve succeeded but could not be converted to a solid/surface object.");
            }
            bool cap = ResultFactory.GetBool(x, "cap", true);
            // Capping is tried only for a closed profile swept at least 359.999 degrees, so a full
            // turn still counts despite small rounding. Math.Abs lets 360 to 0 count as well,
            // while 0 to 180 is left open.
            if (cap && profile.IsClosed && Math.Abs(endAngle - startAngle) >= 359.999)
            {
                // As in Extrude, a null cap result keeps the uncapped brep.
                Brep capped = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (capped != null)
                {
                    brep = capped;
                }
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            Guid id = doc.Objects.AddBrep(brep, attrs);
            if (id == Guid.Empty)
            {
                return ResultFactory.Error("Failed to add revolve result to the document.");
            }
            doc.Views.Redraw();

            return ResultFactory.Serialize(new
            {
                ok = true,
                ids = new[] { id.ToString() },
                message = "Revolve created."
            });
        }

        // ---------------- FilletEdges ----------------
        private static string FilletEdges(JObject x)
        {
            // Rounds or bevels edges of one brep in the document and replaces that object with the
            // result breps.
            var doc = Doc;
            if (doc == null)
            {
                return ResultFactory.Error("No active Rhino document.");
            }

            string objectId = ResultFactory.GetString(x, "objectId");
            Brep brep = RhinoObjectUtilities.FindBrep(doc, objectId);
            if (brep == null)
            {
                return ResultFactory.Error("Solid/surface object '" + objectId + "' not found.");
            }

            // A missing radius becomes 0 and is rejected along with negative values, so a positive
            // radius must be supplied.
            double radius = ResultFactory.GetDouble(x, "radius") ?? 0.0;
            if (radius <= 0)
            {
                return ResultFactory.Error("'radius' must be a positive number.");
            }

            string mode = (ResultFactory.GetString(x, "mode") ?? "fillet").ToLowerInvariant();
            // Only "chamfer" selects a chamfer; every other mode string gives a fillet. The mode
            // echoed in the result is still the lowercased string as given.
            BlendType blendType = mode == "chamfer" ? BlendType.Chamfer : BlendType.Fillet;

            List<int> edgeIndices;
            // A non-empty 'edgeIndices' array selects the edges. A missing or empty array, or a
            // value that is not an array, selects every edge of the brep; for a box that means all
            // 12 edges.
            JArray edgeIndicesArray = x["edgeIndices"] as JArray;
            if (edgeIndicesArray != null && edgeIndicesArray.Count > 0)
            {
                edgeIndices = new List<int>();
                foreach (JToken t in edgeIndicesArray)
                {
                    // Each token is converted to an int index into brep.Edges, in the order given.
                    edgeIndices.Add(t.Value<int>());
                }
            }
            else
            {
                edgeIndices = new List<int>(brep.Edges.Count);
                for (int i = 0; i < brep.Edges.Count; i++)
                {
                    edgeIndices.Add(i);
                }
            }

            // There is one radius per selected edge, matching edgeIndices in length; three edges
            // with radius 0.5 give {0.5, 0.5, 0.5}.
            var radii = new double[edgeIndices.Count];
            for (int i = 0; i < radii.Length; i++)
            {
                radii[i] = radius;
            }

            // The same array is passed as both start and end radii, so each blend keeps a constant
            // size along its edge. The rolling-ball rail and the document tolerance are fixed
            // rather than taken from the payload.
            Brep[] result = Brep.CreateFilletEdges(
                brep,
                edgeIndices,
                radii,
                radii,
                blendType,
                RailType.RollingBall,
                doc.ModelAbsoluteTolerance);

            if (result == null || result.Length == 0)
            {
                return ResultFactory.Error((blendType == BlendType.Chamfer ? "Chamfer" : "Fillet") +
                    " failed — radius may be too large for the given edges, or edges are unsupported for this operation.");
            }

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(x, doc);
            List<Guid> newIds = RhinoObjectUtilities.AddBreps(doc, result, attrs);
            // The source object is deleted only after the results are added, so the error paths
            // above return before this and leave the original in place.
            RhinoObjectUtilities.DeleteObjects(doc, new[] { objectId });
            doc.Views.Redraw();

            // The edge count in the message is the number of requested indices, not a count
            // reported back by RhinoCommon.
            return ResultFactory.Serialize(new
            {
                ok = true,
                mode = mode,
                ids = newIds.ConvertAll(delegate(Guid g) { return g.ToString(); }),
                message = string.Format("{0} applied to {1} edge(s).",
                    blendType == BlendType.Chamfer ? "Chamfer" : "Fillet", edgeIndices.Count)
            });
        }
    }
}
