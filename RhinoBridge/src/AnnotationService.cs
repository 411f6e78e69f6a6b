/*
 * Creates annotation objects in the active Rhino document from JSON parameters. Execute lowercases
 * the action name and hands off to one creator each for text, linear dimensions, radial
 * dimensions, leaders and hatches. Each creator reads its inputs through the ResultFactory
 * getters, builds the RhinoCommon object on the world XY plane and adds it with attributes from
 * RhinoObjectUtilities.CreateAttributes. It then redraws the views and returns a JSON string.
 * Failures the code detects come back as ResultFactory.Err results, and successful results list
 * the new object ids under created.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>Text, dimensions, leaders, and hatches. Routes by "action".</summary>
    internal sealed class AnnotationService
    {
        /// <summary>
        /// Action matching ignores case, so "Create_Text" and "create_text" reach the same creator;
        /// an unknown name returns an error that echoes the action as it was passed.
        /// </summary>
        public string Execute(JObject p, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "create_text":             return CreateText(p);
                case "create_linear_dimension": return CreateLinearDimension(p);
                case "create_radial_dimension": return CreateRadialDimension(p);
                case "create_leader":           return CreateLeader(p);
                case "create_hatch":            return CreateHatch(p);
                default:
                    return ResultFactory.Err("AnnotationService: unknown action '" + action + "'.");
            }
        }

        /// <summary>
        /// Read on every access, so each operation targets whichever document is active at that
        /// moment; every creator copies it into a local once and stops with an error when it is
        /// null.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        private static string CreateText(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var text = ResultFactory.GetString(p, "text");
            if (string.IsNullOrEmpty(text)) return ResultFactory.Err("'text' is required.");
            var point = ResultFactory.GetPoint3d(p, "point");
            // When GetDouble yields null for height, the text height falls back to 1.0.
            var height = ResultFactory.GetDouble(p, "height") ?? 1.0;
            // Plane is a struct, so setting Origin changes only this local copy; the text sits on
            // a world-XY-aligned plane anchored at the given point.
            var plane = Plane.WorldXY; plane.Origin = point;
            var style = doc.DimStyles.Current;
            // The entity is built from the current dimension style, and TextHeight is assigned
            // afterwards so the requested height applies to this entity.
            var entity = TextEntity.Create(text, plane, style, false, 0, 0);
            if (entity == null) return ResultFactory.Err("Failed to create text entity.");
            entity.TextHeight = height;
            var attr = RhinoObjectUtilities.CreateAttributes(p, doc);
            var id = doc.Objects.AddText(entity, attr);
            // Guid.Empty means the object was not added, so this path returns before any redraw.
            if (id == Guid.Empty) return ResultFactory.Err("Failed to add text to the document.");
            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created = new[] { id.ToString() }, message = "Text created." });
        }

        private static string CreateLinearDimension(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var start = ResultFactory.GetPoint3d(p, "start");
            var end = ResultFactory.GetPoint3d(p, "end");
            var offset = ResultFactory.GetPoint3d(p, "offsetPoint");
            var plane = Plane.WorldXY;
            // All three points are flattened into the plane's 2D coordinates before the dimension
            // is built, so any Z value is dropped; for example, a start of (3,4,9) becomes (3,4).
            var dim = new LinearDimension(plane, Project(plane, start), Project(plane, end), Project(plane, offset));
            var attr = RhinoObjectUtilities.CreateAttributes(p, doc);
            var id = doc.Objects.AddLinearDimension(dim, attr);
            if (id == Guid.Empty) return ResultFactory.Err("Failed to add linear dimension.");
            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created = new[] { id.ToString() }, message = "Linear dimension created." });
        }

        private static string CreateRadialDimension(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var center = ResultFactory.GetPoint3d(p, "center");
            var radius = ResultFactory.GetDouble(p, "radius") ?? 1.0;
            var offset = ResultFactory.GetPoint3d(p, "offsetPoint");
            // The point on the radius is placed along +X from the center: a center of (5,5,0) with
            // radius 2 gives (7,5,0). A missing radius falls back to 1.0.
            var farPoint = new Point3d(center.X + radius, center.Y, center.Z);
            var dim = new RadialDimension(AnnotationType.Radius, Plane.WorldXY, center, farPoint, offset);
            var attr = RhinoObjectUtilities.CreateAttributes(p, doc);
            var id = doc.Objects.AddRadialDimension(dim, attr);
            if (id == Guid.Empty) return ResultFactory.Err("Failed to add radial dimension.");
            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created = new[] { id.ToString() }, message = "Radial dimension created." });
        }

        private static string CreateLeader(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var text = ResultFactory.GetString(p, "text") ?? string.Empty;
            var pts = ResultFactory.GetPoint3dArray(p, "points");
            // Fewer than two points is rejected before any geometry is built.
            if (pts.Length < 2) return ResultFactory.Err("'points' requires at least 2 points (arrow tip + text location).");
            // The last point in the list anchors the text plane, so the order of the points
            // decides where the text sits.
            var plane = Plane.WorldXY; plane.Origin = pts[pts.Length - 1];
            var leader = Leader.Create(text, plane, doc.DimStyles.Current, pts);
            if (leader == null) return ResultFactory.Err("Failed to create leader.");
            var attr = RhinoObjectUtilities.CreateAttributes(p, doc);
            var id = doc.Objects.AddLeader(leader, attr);
            if (id == Guid.Empty) return ResultFactory.Err("Failed to add leader to the document.");
            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created = new[] { id.ToString() }, message = "Leader created." });
        }

        private static string CreateHatch(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var ids = ResultFactory.GetStringArray(p, "objectIds");
            if (ids.Length == 0) return ResultFactory.Err("'objectIds' (closed boundary curves) is required.");
            var curves = new List<Curve>();
            // Ids that fail to parse, do not resolve, are not curves or are not closed are skipped
            // without error; the call fails only when none are left.
            foreach (var s in ids)
            {
                if (Guid.TryParse(s, out var g))
                {
                    var crv = doc.Objects.FindId(g)?.Geometry as Curve;
                    if (crv != null && crv.IsClosed) curves.Add(crv);
                }
            }
            if (curves.Count == 0) return ResultFactory.Err("No closed curve boundaries found in objectIds.");

            // An unknown pattern name falls back to "Solid", and an error is returned only if that
            // fallback is also missing from the document.
            var patternName = ResultFactory.GetString(p, "pattern") ?? "Solid";
            var pattern = doc.HatchPatterns.FindName(patternName);
            if (pattern == null) pattern = doc.HatchPatterns.FindName("Solid");
            if (pattern == null) return ResultFactory.Err("No hatch pattern found.");

            // Rotation arrives in degrees and is converted to radians, so 90 becomes about 1.5708;
            // scale falls back to 1.0.
            var rotation = RhinoMath.ToRadians(ResultFactory.GetDouble(p, "rotationDegrees") ?? 0.0);
            var scale = ResultFactory.GetDouble(p, "scale") ?? 1.0;

            // One boundary set can yield several hatches, which is why the result is an array; the
            // document's absolute tolerance is passed for building them.
            var hatches = Hatch.Create(curves, pattern.Index, rotation, scale, doc.ModelAbsoluteTolerance);
            if (hatches == null || hatches.Length == 0) return ResultFactory.Err("Failed to create hatch from boundaries.");

            var attr = RhinoObjectUtilities.CreateAttributes(p, doc);
            var created = new List<string>();
            // Every hatch gets the same attributes, and any hatch that fails to add is left out of
            // created. The call still succeeds when at least one hatch was added.
            foreach (var h in hatches)
            {
                var id = doc.Objects.AddHatch(h, attr);
                if (id != Guid.Empty) created.Add(id.ToString());
            }
            if (created.Count == 0) return ResultFactory.Err("Failed to add hatch to the document.");
            doc.Views.Redraw();
            return ResultFactory.ToJson(new { ok = true, created, message = "Hatch created." });
        }

        /// <summary>
        /// Converts a world point into the plane's own X/Y coordinates; because Plane is passed by
        /// value, the caller's plane is untouched. For WorldXY the result is simply the point's X
        /// and Y.
        /// </summary>
        private static Point2d Project(Plane plane, Point3d pt)
        {
            plane.RemapToPlaneSpace(pt, out Point3d local);
            return new Point2d(local.X, local.Y);
        }
    }
}
