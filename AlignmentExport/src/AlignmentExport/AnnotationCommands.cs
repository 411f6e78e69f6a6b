/*
 * Turns one annotation request into a single AutoCAD entity: single-line or multiline text, a
 * linear, aligned, radial or diametric dimension, a leader with optional text, or an associative
 * hatch. Run reads the request's JSON and opens the target model or layout space under a document
 * lock and one transaction. For the first six actions a builder returns a detached entity, which
 * Run appends and commits. For leaders and hatches Run hands over the transaction and target, and
 * those routines append and commit on their own. Validation and build failures come back as error
 * JSON strings, and a return before a commit disposes the transaction uncommitted, so no partial
 * entities remain. Successful results are JSON envelopes carrying the new handle and a pointer to
 * the scene validation tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Roads;
namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Executors for text, dimension, leader and hatch annotation actions.
    /// </summary>
    internal static class AnnotationCommands
    {
        // ----------------------------------------------------- entity dispatch

        public static string Run(Document document, Database database, PipeRequest p)
        {
            // Uses the already-parsed Data when present and otherwise parses RawJson; a null raw
            // body becomes an empty object, so missing fields later surface as "is required"
            // errors.
            var v = p.Data ?? JObject.Parse(p.RawJson ?? "{}");
            string action = p.Action;
            // The trimmed layout name is also passed to the Ok envelope, where a blank value is
            // reported as model space.
            string space = v["layout"]?.ToString()?.Trim();

            // The document lock spans the transaction, the commit and the graphics refresh.
            using (document.LockDocument())
            using (var tr = database.TransactionManager.StartTransaction())
            {
                BlockTableRecord target;
                // An unknown layout name is reported before any entity is built, and returning
                // here disposes the transaction without committing.
                try { target = GetTargetSpace(tr, database, space); }
                catch (Exception ex) { return Err(ex.Message); }

                string layer = v["layer"]?.ToString();
                // The layer is prepared first because it is assigned later in this same
                // transaction, to the built entity or to the leader, its text or the hatch.
                if (!string.IsNullOrWhiteSpace(layer))
                    RoadGeomHelper.EnsureLayer(tr, database, layer, 7);

                Entity ent;
                var extra = new Dictionary<string, object>();
                // Missing or malformed fields throw from the builders and come back as an error
                // prefixed with the action name, for example "dim_radius: Handle 2A is not a
                // curve."
                try
                {
                    // The first six cases only build a detached entity and fall through to the
                    // shared append below. Leader and hatch need several entities or a resolved
                    // boundary, so they take the transaction and target and return their own
                    // result.
                    switch (action)
                    {
                        case "add_text":
                            ent = BuildDBText(database, v);
                            break;
                        case "add_mtext":
                            ent = BuildMText(database, v);
                            break;
                        case "dim_linear":
                            ent = BuildRotatedDimension(database, v);
                            break;
                        case "dim_aligned":
                            ent = BuildAlignedDimension(database, v);
                            break;
                        case "dim_radius":
                            ent = BuildRadialDimension(tr, database, v);
                            break;
                        case "dim_diameter":
                            ent = BuildDiametricDimension(tr, database, v);
                            break;
                        case "add_leader":
                            return DoAddLeader(tr, database, target, v, space);
                        case "create_hatch":
                            return DoCreateHatch(tr, database, target, v, space);
                        default:
                            return Err($"'{action}' is not an annotation action.");
                    }
                }
                catch (Exception ex) { return Err(action + ": " + ex.Message); }

                // The layer is set after building, so the builders' SetDatabaseDefaults calls
                // cannot replace it with the current layer.
                if (!string.IsNullOrWhiteSpace(layer))
                    ent.Layer = layer;

                var id = AppendTo(tr, target, ent);
                tr.Commit();

                // Reached only after a successful commit.
                GraphicsRefresh.AfterEntityEdit(document, p);
                return Ok(action, id.Handle.ToString(), space, extra);
            }
        }

        /// <summary>
        /// Model space is used when no layout is named; otherwise the layout is looked up through
        /// the current layout manager and its block record is used. The record is opened for write
        /// so entities can be appended, and an unknown name throws, which Run turns into an error.
        /// </summary>
        private static BlockTableRecord GetTargetSpace(Transaction tr, Database db, string layout)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (string.IsNullOrWhiteSpace(layout))
                return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var layoutId = LayoutManager.Current.GetLayoutId(layout);
            if (layoutId.IsNull)
                throw new InvalidOperationException(
                    $"Layout '{layout}' not found. Use list_layouts to see available sheets.");
            var lay = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
        }

        /// <summary>
        /// Appending places the entity in the space, and registering it with the transaction lets
        /// it be saved on commit; the returned id supplies the handle for the result.
        /// </summary>
        private static ObjectId AppendTo(Transaction tr, BlockTableRecord btr, Entity ent)
        {
            var id = btr.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            return id;
        }

        // ----------------------------------------------------- entity builders

        private static Entity BuildDBText(Database db, JObject v)
        {
            var insertion = GetPoint(v, "insertion");
            string text = Required(v, "text");
            double height = RequiredDouble(v, "height");
            var t = new DBText();
            t.SetDatabaseDefaults(db);      // BEFORE any property — resets everything
            t.Position = insertion;
            t.TextString = text;
            t.Height = height;
            // Rotation arrives in degrees and is stored in radians, so 90 becomes about 1.5708; it
            // defaults to 0 when absent.
            t.Rotation = Rad(v["rotation"] != null ? v["rotation"].Value<double>() : 0.0);
            WithTextStyle(db, v, id => t.TextStyleId = id);
            return t;
        }

        private static Entity BuildMText(Database db, JObject v)
        {
            var insertion = GetPoint(v, "insertion");
            string text = Required(v, "text");
            double height = RequiredDouble(v, "height");
            // Unlike single-line text, multiline text needs a width, which sets where the contents
            // wrap.
            double width = RequiredDouble(v, "width");
            var m = new MText();
            m.SetDatabaseDefaults(db);
            m.Location = insertion;
            m.Contents = text;
            m.TextHeight = height;
            m.Width = width;
            m.Rotation = Rad(v["rotation"] != null ? v["rotation"].Value<double>() : 0.0);
            WithTextStyle(db, v, id => m.TextStyleId = id);
            return m;
        }

        /// <summary>
        /// The style name is looked up in its own open-close transaction, and the setter runs only
        /// if the table has that name. A blank or unknown name is silently ignored, leaving the
        /// default style from SetDatabaseDefaults.
        /// </summary>
        private static void WithTextStyle(Database db, JObject v, Action<ObjectId> set)
        {
            string style = v["textStyle"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(style)) return;
            using (var otr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (TextStyleTable)otr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (table.Has(style))
                    set(table[style]);
                otr.Commit();
            }
        }

        private static Entity BuildRotatedDimension(Database db, JObject v)
        {
            var p1 = GetPoint(v, "point1");
            var p2 = GetPoint(v, "point2");
            var dimLine = GetPoint(v, "dimLineLocation");
            // Without an explicit rotation the dimension measures along the line through the two
            // points. For example, point1 (0,0) and point2 (10,10) give atan2(10,10) = π/4, so it
            // reads the full 14.14 length rather than a horizontal 10.
            double rotation = v["rotation"] != null
                ? Rad(v["rotation"].Value<double>())
                : Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            // If given, the "text" field is passed as the dimension text; otherwise null is
            // passed.
            var d = new RotatedDimension(rotation, p1, p2, dimLine, v["text"]?.ToString(), db.Dimstyle);
            d.SetDatabaseDefaults(db);      // BEFORE style/layer
            // The style is assigned again after SetDatabaseDefaults so that the database's current
            // dimension style is the one kept.
            d.DimensionStyle = db.Dimstyle;
            return d;
        }

        private static Entity BuildAlignedDimension(Database db, JObject v)
        {
            var p1 = GetPoint(v, "point1");
            var p2 = GetPoint(v, "point2");
            var dimLine = GetPoint(v, "dimLineLocation");
            var d = new AlignedDimension(p1, p2, dimLine, v["text"]?.ToString(), db.Dimstyle);
            d.SetDatabaseDefaults(db);
            d.DimensionStyle = db.Dimstyle;
            return d;
        }

        private static Entity BuildRadialDimension(Transaction tr, Database db, JObject v)
        {
            var curve = ResolveCurve(tr, db, Required(v, "handle"));
            var leader = GetPoint(v, "leaderLocation");
            GetCircleLike(curve, out var center, out var radius);
            // The leader location is projected onto the circle to get the chord point. For center
            // (0,0), radius 5 and leader (6,8), onCurve is (3,4).
            var onCurve = ClosestOnCurve(center, radius, leader);
            // The leader length is the distance from the chord point to the requested location,
            // but never less than a quarter of the radius. In the example it is 5, while a leader
            // placed at (3,4) itself gives 0, which is raised to 1.25.
            double chord = Math.Max(onCurve.DistanceTo(leader), radius * 0.25);
            var d = new RadialDimension(center, onCurve, chord, v["text"]?.ToString(), db.Dimstyle);
            d.SetDatabaseDefaults(db);
            d.DimensionStyle = db.Dimstyle;
            return d;
        }

        private static Entity BuildDiametricDimension(Transaction tr, Database db, JObject v)
        {
            var curve = ResolveCurve(tr, db, Required(v, "handle"));
            var leader = GetPoint(v, "leaderLocation");
            GetCircleLike(curve, out var center, out var radius);
            var onCurve = ClosestOnCurve(center, radius, leader);
            // farChordPoint lands on the circle, ON the opposite side of center
            var far = new Point3d(2 * center.X - onCurve.X, 2 * center.Y - onCurve.Y, onCurve.Z);
            double chord = Math.Max(onCurve.DistanceTo(leader), radius * 0.25);
            // The dimension spans onCurve to far, for example (3,4) to (-3,-4) around center
            // (0,0), a full diameter of 10. The leader length uses the same quarter-radius floor
            // as the radial case.
            var d = new DiametricDimension(onCurve, far, chord, v["text"]?.ToString(), db.Dimstyle);
            d.SetDatabaseDefaults(db);
            d.DimensionStyle = db.Dimstyle;
            return d;
        }

        /// <summary>
        /// Only Circle and Arc supply a center and radius; any other curve, such as a polyline,
        /// throws a message naming both radius actions.
        /// </summary>
        private static void GetCircleLike(Curve curve, out Point3d center, out double radius)
        {
            if (curve is Circle c) { center = c.Center; radius = c.Radius; return; }
            if (curve is Arc a) { center = a.Center; radius = a.Radius; return; }
            throw new InvalidOperationException(
                curve.GetType().Name + " has no radius — dim_radius/dim_diameter need an Arc or Circle.");
        }

        /// <summary>
        /// Projects a point onto the circle in the XY plane by normalizing the direction from the
        /// center and scaling it by the radius, with Z taken from the center. A point at the center
        /// has no direction, so the +X direction is used: radius 5 at center (0,0) then gives
        /// (5,0).
        /// </summary>
        private static Point3d ClosestOnCurve(Point3d center, double radius, Point3d toward)
        {
            var dir = new Vector3d(toward.X - center.X, toward.Y - center.Y, 0);
            if (dir.Length < 1e-9)
                dir = new Vector3d(1, 0, 0);
            dir = dir.GetNormal();
            return new Point3d(center.X + dir.X * radius, center.Y + dir.Y * radius, center.Z);
        }

        // ----------------------------------------------------- leader

        private static string DoAddLeader(Transaction tr, Database db,
            BlockTableRecord target, JObject v, string space)
        {
            // Requires an array of at least two point objects; the arrowhead sits at the first and
            // the text attaches beyond the last.
            var pts = v["points"] as JArray;
            if (pts == null || pts.Count < 2)
                return Err("points[] with at least 2 vertices is required (arrow at the first point).");

            var vertices = new List<Point3d>();
            foreach (var pt in pts)
                vertices.Add(ParsePoint(pt as JObject, "points[]"));

            string layer = v["layer"]?.ToString();
            string text = v["text"]?.ToString();

            var leader = new Leader();
            leader.SetDatabaseDefaults(db);
            foreach (var pt in vertices)
                leader.AppendVertex(pt);
            // The arrowhead is shown unless arrowHead is explicitly false.
            leader.HasArrowHead = v["arrowHead"] != null ? v["arrowHead"].Value<bool>() : true;
            leader.DimensionStyle = db.Dimstyle;
            if (!string.IsNullOrWhiteSpace(layer))
                leader.Layer = layer;
            // The leader is appended before its text, so both are in the drawing when the
            // annotation link is made.
            var leaderId = AppendTo(tr, target, leader);

            string textHandle = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Text height defaults to 2.5 when absent.
                double height = v["height"] != null ? v["height"].Value<double>() : 2.5;
                var tip = vertices[vertices.Count - 1];
                var mtext = new MText();
                mtext.SetDatabaseDefaults(db);
                mtext.Contents = text;
                mtext.TextHeight = height;
                // The text starts half a text height to the right of the last vertex, so tip
                // (100,50) with height 2.5 gives (101.25,50).
                mtext.Location = new Point3d(tip.X + height * 0.5, tip.Y, tip.Z);
                if (!string.IsNullOrWhiteSpace(layer))
                    mtext.Layer = layer;
                var mtextId = AppendTo(tr, target, mtext);
                textHandle = mtextId.Handle.ToString();

                // The MText is linked as the annotation and the leader is re-evaluated to fit it.
                // An evaluation failure is ignored, so the leader and its text are still
                // committed.
                leader.Annotation = mtextId;
                try { leader.EvaluateLeader(); }
                catch { }
            }

            // This path commits its own transaction, and Run returns its result directly.
            tr.Commit();
            var extra = new Dictionary<string, object>();
            if (textHandle != null)
                extra["textHandle"] = textHandle;
            // The leader's handle is the main result; the text handle is added only when text was
            // created.
            var result = Ok("add_leader", leaderId.Handle.ToString(), space, extra);
            return result;
        }

        // ----------------------------------------------------- hatch

        private static string DoCreateHatch(Transaction tr, Database db,
            BlockTableRecord target, JObject v, string space)
        {
            string boundaryHandle = v["boundaryHandle"]?.ToString()?.Trim();
            // A missing boundary is rejected before anything is added to the drawing.
            if (string.IsNullOrWhiteSpace(boundaryHandle))
                return Err("boundaryHandle is required (closed polyline or circle).");

            Curve boundary;
            try { boundary = ResolveCurve(tr, db, boundaryHandle); }
            catch (Exception ex) { return Err(ex.Message); }
            // Only closed curves are accepted, so an open polyline or an arc returns an error.
            if (!boundary.Closed)
                return Err($"Boundary {boundaryHandle} is not closed — hatch needs a closed loop.");

            // The pattern defaults to ANSI31 and the scale to 1.0. The pattern is set as a
            // predefined type, so a name the pattern setup rejects fails inside the try below.
            string pattern = v["pattern"]?.ToString() ?? "ANSI31";
            double scale = v["scale"] != null ? v["scale"].Value<double>() : 1.0;
            string layer = v["layer"]?.ToString();

            var hatch = new Hatch();
            hatch.SetDatabaseDefaults(db);
            if (!string.IsNullOrWhiteSpace(layer))
                hatch.Layer = layer;
            hatch.PatternScale = scale;
            // The hatch is appended first so it already has an ObjectId when it becomes
            // associative with the boundary.
            var hatchId = AppendTo(tr, target, hatch);
            try
            {
                // pattern and scale go BEFORE AppendLoop
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                hatch.PatternScale = scale;
                hatch.Associative = true;
                // The boundary is added by ObjectId as the outermost loop, tying the hatch to it,
                // and EvaluateHatch then computes the fill.
                hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { boundary.ObjectId });
                hatch.EvaluateHatch(true);
            }
            catch (Exception ex)
            {
                // Returning here leaves the transaction uncommitted, so the hatch appended above
                // is discarded.
                return Err("create_hatch: " + ex.Message +
                    " (the boundary must live in the same space as the hatch).");
            }

            tr.Commit();
            // The result echoes the pattern and scale actually used, including defaults.
            return Ok("create_hatch", hatchId.Handle.ToString(), space,
                new Dictionary<string, object> { ["pattern"] = pattern, ["scale"] = scale });
        }

        // ----------------------------------------------------- shared helpers

        private static Curve ResolveCurve(Transaction tr, Database db, string hexHandle)
        {
            // Handles are read as hexadecimal, so "2A" becomes 42; non-hex text throws before the
            // database is touched.
            long raw;
            if (!long.TryParse(hexHandle, System.Globalization.NumberStyles.HexNumber, null, out raw))
                throw new InvalidOperationException($"'{hexHandle}' is not a valid hex handle.");
            ObjectId id;
            // The lookup is told not to create anything. A failed lookup is rethrown with the
            // drawing's file name, so the caller can tell which drawing was searched.
            try { id = db.GetObjectId(false, new Handle(raw), 0); }
            catch
            {
                throw new InvalidOperationException(
                    $"Handle {hexHandle} does not exist in the active drawing " +
                    $"('{Path.GetFileName(db.Filename ?? "")}').");
            }
            // An id that comes back but is not valid is also reported as not found.
            if (!id.IsValid)
                throw new InvalidOperationException($"Handle {hexHandle} was not found.");
            // The object is opened for read only, and anything that is not a Curve, such as text
            // or a block reference, is rejected.
            var obj = tr.GetObject(id, OpenMode.ForRead) as Curve;
            if (obj == null)
                throw new InvalidOperationException($"Handle {hexHandle} is not a curve.");
            return obj;
        }

        private static Point3d GetPoint(JObject v, string key)
        {
            // A missing key or a non-object value, such as a number or an array, is reported as
            // needing {x, y}.
            var obj = v[key] as JObject;
            if (obj == null)
                throw new InvalidOperationException($"'{key}' is required as {{x, y}}.");
            return ParsePoint(obj, key);
        }

        private static Point3d ParsePoint(JObject obj, string key)
        {
            if (obj == null || obj["x"] == null || obj["y"] == null)
                throw new InvalidOperationException($"'{key}' needs numeric x and y.");
            double x = obj["x"].Value<double>();
            double y = obj["y"].Value<double>();
            // Z is optional and defaults to 0, so 2D input lands in the XY plane.
            double z = obj["z"] != null ? obj["z"].Value<double>() : 0.0;
            return new Point3d(x, y, z);
        }

        private static string Required(JObject v, string key)
        {
            string value = v[key]?.ToString();
            // Empty and missing values both count as absent, but whitespace-only text passes.
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException($"'{key}' is required.");
            return value;
        }

        private static double RequiredDouble(JObject v, string key)
        {
            if (v[key] == null)
                throw new InvalidOperationException($"'{key}' is required.");
            // A non-numeric value throws from the JSON conversion, and the caller's error handling
            // reports it.
            return v[key].Value<double>();
        }

        private static double Rad(double degrees) { return degrees * Math.PI / 180.0; }

        // ----------------------------------------------------- json envelopes

        private static string Ok(string action, string handle, string space, Dictionary<string, object> extra)
        {
            // A blank space is reported as "model" in the success envelope.
            var dict = new Dictionary<string, object>
            {
                ["success"] = true,
                ["action"] = action,
                ["handle"] = handle,
                ["space"] = string.IsNullOrWhiteSpace(space) ? "model" : space,
                // A newly placed dimension/leader could overlap existing text
                // the same way a fresh label can — check before wrapping up.
                ["recommendedNextTool"] = "c3d.scene.validate",
                ["nextStep"] = "Newly placed annotation is not checked for overlap with existing text/dimensions until you call " +
                               "c3d.scene.validate — it catches text collisions a visual glance can miss."
            };
            // Extra entries are merged after the fixed keys, so an extra with the same name
            // replaces the fixed value.
            if (extra != null)
                foreach (var kv in extra)
                    dict[kv.Key] = kv.Value;
            return JsonConvert.SerializeObject(dict);
        }

        private static string Err(string message)
        {
            // Errors carry the same success flag plus a one-element errors array, for example
            // {"success":false,"errors":["'text' is required."]}.
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { message } });
        }
    }
}
