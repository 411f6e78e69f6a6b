/*
 * Lays out a rectangular site as a street grid with right-of-way strips and rectangular lots,
 * draws the result into the active AutoCAD drawing, and turns street centerlines into Civil 3D
 * alignments. Both layout calls first reduce their input to an axis-aligned bounding box, taken
 * from an entity handle, two corners or a vertex list. The analysis call only computes counts from
 * that box. The subdivision call draws the boundary, centerlines, ROW rectangles, lots and labels
 * inside one transaction, placing each on a fixed layer and tagging it with XData that holds the
 * layout name and an element tag. The alignment call takes centerline handles, or recovers them by
 * scanning model space for that tag on the centerline layer, so it depends on entities drawn
 * earlier by the subdivision call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json.Linq;

namespace CadTools;

/// <summary>Site boundary analysis, grid subdivision into blocks/ROW/parcels, and alignments from street centerlines.</summary>
internal sealed class SiteLayoutTools
{
    /// <summary>
    /// Registered application name under which every drawn entity gets its XData; HasLayoutTag
    /// reads the same name back, so changing it leaves earlier tagged entities unfindable by layout
    /// name.
    /// </summary>
    private const string XDataAppName = "TT_SITE_LAYOUT";

    /// <summary>
    /// Layers the tool draws on, with AutoCAD Color Index values; EnsureLayers applies a color only
    /// when it creates a layer, so an existing layer keeps its own color.
    /// </summary>
    private static readonly (string Name, short Color)[] LayerColors =
    {
        ("C-SITE-BND", 8),
        ("C-ROW", 3),
        ("C-ROAD-CL", 1),
        ("C-PARCEL", 4),
        ("C-PARCEL-TXT", 7),
    };

    /// <summary>
    /// Computes counts only, without touching the drawing; unlike CreateGridSubdivision it does not
    /// reject zero or negative sizes, and non-positive pitches or lot sizes give zero counts
    /// instead.
    /// </summary>
    public object AnalyzeSiteBoundary(JObject e)
    {
        SiteBounds bounds = ResolveBounds(e);
        double area = bounds.Width * bounds.Height;
        double blockWidth = JsonArgs.AsDouble(e, "blockWidthM") ?? 60d;
        double blockDepth = JsonArgs.AsDouble(e, "blockDepthM") ?? 120d;
        double rowWidth = JsonArgs.AsDouble(e, "rowWidthM") ?? 20d;
        double lotFrontage = JsonArgs.AsDouble(e, "lotFrontageM") ?? 15d;
        double lotDepth = JsonArgs.AsDouble(e, "lotDepthM") ?? 30d;

        double pitchX = blockWidth + rowWidth;
        double pitchY = blockDepth + rowWidth;
        // Columns are one leading ROW plus repeated block-plus-ROW pitches, floored, with at least
        // one. With the defaults and a 500 m width, (500 - 20) / 80 = 6. This formula is
        // independent of ComputeCenterlines, so the drawn grid can report a different count, for
        // example 7 block columns for a 520 m width.
        int columns = pitchX > 0d ? Math.Max(1, (int)Math.Floor((bounds.Width - rowWidth) / pitchX)) : 0;
        int rows = pitchY > 0d ? Math.Max(1, (int)Math.Floor((bounds.Height - rowWidth) / pitchY)) : 0;
        // Lots per block multiply floored frontage fits by floored depth fits; the defaults give
        // 60 / 15 = 4 across by 120 / 30 = 4 deep, which is 16 lots.
        int lotsPerBlock = lotFrontage > 0d && lotDepth > 0d
            ? Math.Max(1, (int)Math.Floor(blockWidth / lotFrontage) * Math.Max(1, (int)Math.Floor(blockDepth / lotDepth)))
            : 0;

        return new
        {
            ok = true,
            operation = "analyze_site_boundary",
            minX = bounds.MinX,
            minY = bounds.MinY,
            maxX = bounds.MaxX,
            maxY = bounds.MaxY,
            widthM = Math.Round(bounds.Width, 3),
            heightM = Math.Round(bounds.Height, 3),
            areaSqM = Math.Round(area, 2),
            areaHa = Math.Round(area / 10000d, 4),
            blockEstimate = new { columns, rows, total = columns * rows },
            estimatedLots = columns * rows * lotsPerBlock,
            hint = "Use create_grid_subdivision to generate ROW, street CL, and parcel linework."
        };
    }

    /// <summary>
    /// Draws the whole grid in one outer transaction that commits only after every street, ROW, lot
    /// and label has been added, then reports the handles and counts.
    /// </summary>
    public object CreateGridSubdivision(JObject e)
    {
        SiteBounds bounds = ResolveBounds(e);
        string layoutName = JsonArgs.AsString(e, "layoutName") ?? "SITE-1";
        double blockWidth = JsonArgs.AsDouble(e, "blockWidthM") ?? 60d;
        double blockDepth = JsonArgs.AsDouble(e, "blockDepthM") ?? 120d;
        double rowWidth = JsonArgs.AsDouble(e, "rowWidthM") ?? 20d;
        double lotFrontage = JsonArgs.AsDouble(e, "lotFrontageM") ?? 15d;
        double lotDepth = JsonArgs.AsDouble(e, "lotDepthM") ?? 30d;
        bool labelParcels = JsonArgs.AsBool(e, "labelParcels", true);
        bool drawBoundary = JsonArgs.AsBool(e, "drawBoundary", true);

        // Non-positive sizes are rejected up front because the grid steps by block plus ROW width
        // and the lot counts below divide by the lot sizes.
        if (blockWidth <= 0d || blockDepth <= 0d || rowWidth <= 0d)
            throw new ArgumentException("blockWidthM, blockDepthM, rowWidthM must be > 0.");
        if (lotFrontage <= 0d || lotDepth <= 0d)
            throw new ArgumentException("lotFrontageM and lotDepthM must be > 0.");

        var rowHandles = new List<string>();
        var streets = new List<object>();
        var parcelHandles = new List<string>();
        var parcels = new List<object>();
        // Lot numbers run on across all blocks, so lot names stay unique within one layout.
        int lotNumber = 1;

        using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
        {
            EnsureLayers(tr);
            // The boundary drawn is the bounding box from ResolveBounds, not the original shape.
            if (drawBoundary)
            {
                Point2d[] boundary = Rectangle(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
                AddPolyline(tr, boundary, "C-SITE-BND", layoutName, "BOUNDARY");
            }

            List<double> verticals = ComputeCenterlines(bounds.MinX, bounds.MaxX, blockWidth, rowWidth);
            List<double> horizontals = ComputeCenterlines(bounds.MinY, bounds.MaxY, blockDepth, rowWidth);

            // Each vertical street spans the full site height and gets an open two-point
            // centerline plus a closed ROW rectangle centered on it, extending half a ROW to each
            // side.
            int index = 0;
            foreach (double x in verticals)
            {
                index++;
                var cl = new[] { new Point2d(x, bounds.MinY), new Point2d(x, bounds.MaxY) };
                ObjectId clId = AddPolyline(tr, cl, false, "C-ROAD-CL", layoutName, $"ST-V-{index}");
                streets.Add(new { name = $"{layoutName}-ST-V-{index}", handle = AcadHelpers.HandleFromId(clId), orientation = "vertical" });
                Point2d[] row = Rectangle(x - rowWidth / 2d, bounds.MinY, x + rowWidth / 2d, bounds.MaxY);
                rowHandles.Add(AcadHelpers.HandleFromId(AddPolyline(tr, row, "C-ROW", layoutName, $"ROW-V-{index}")));
            }

            index = 0;
            // Horizontal streets span the full site width; their ROW rectangles overlap the
            // vertical ones where streets cross.
            foreach (double y in horizontals)
            {
                index++;
                var cl = new[] { new Point2d(bounds.MinX, y), new Point2d(bounds.MaxX, y) };
                ObjectId clId = AddPolyline(tr, cl, false, "C-ROAD-CL", layoutName, $"ST-H-{index}");
                streets.Add(new { name = $"{layoutName}-ST-H-{index}", handle = AcadHelpers.HandleFromId(clId), orientation = "horizontal" });
                Point2d[] row = Rectangle(bounds.MinX, y - rowWidth / 2d, bounds.MaxX, y + rowWidth / 2d);
                rowHandles.Add(AcadHelpers.HandleFromId(AddPolyline(tr, row, "C-ROW", layoutName, $"ROW-H-{index}")));
            }

            // Each block lies between two adjacent centerlines, inset by half a ROW on every side.
            // With the defaults and centerlines at x = 10 and 90, the block runs from x 20 to 80,
            // which is 60 m wide.
            for (int col = 0; col < verticals.Count - 1; col++)
            {
                for (int rowIndex = 0; rowIndex < horizontals.Count - 1; rowIndex++)
                {
                    double blockMinX = verticals[col] + rowWidth / 2d;
                    double blockMaxX = verticals[col + 1] - rowWidth / 2d;
                    double blockMinY = horizontals[rowIndex] + rowWidth / 2d;
                    double blockMaxY = horizontals[rowIndex + 1] - rowWidth / 2d;
                    // Blocks narrower than one frontage or shallower than one lot depth get no
                    // lots, including the thin or empty strips ComputeCenterlines can leave at the
                    // far edge, yet they still count in blockColumns and blockRows.
                    if (blockMaxX - blockMinX < lotFrontage || blockMaxY - blockMinY < lotDepth)
                        continue;

                    // Lots tile from the block's lower-left corner; the remainder of the floor,
                    // such as 5 m of a 65 m block with 15 m frontage, stays undrawn on the high
                    // side.
                    int lotsAcross = (int)Math.Floor((blockMaxX - blockMinX) / lotFrontage);
                    int lotsUp = (int)Math.Floor((blockMaxY - blockMinY) / lotDepth);
                    for (int j = 0; j < lotsUp; j++)
                    {
                        for (int i = 0; i < lotsAcross; i++)
                        {
                            double x0 = blockMinX + i * lotFrontage;
                            double y0 = blockMinY + j * lotDepth;
                            double x1 = x0 + lotFrontage;
                            double y1 = y0 + lotDepth;
                            // D3 pads the number to three digits, as in L001; numbers past 999
                            // simply grow wider.
                            string lotName = $"{layoutName}-L{lotNumber:D3}";
                            ObjectId lotId = AddPolyline(tr, Rectangle(x0, y0, x1, y1), "C-PARCEL", layoutName, lotName);
                            parcelHandles.Add(AcadHelpers.HandleFromId(lotId));
                            // Every lot has the full nominal size, so its area is frontage times
                            // depth rather than a measured polygon area.
                            double lotArea = lotFrontage * lotDepth;
                            parcels.Add(new
                            {
                                name = lotName,
                                handle = AcadHelpers.HandleFromId(lotId),
                                block = $"B{col + 1}-{rowIndex + 1}",
                                frontageM = lotFrontage,
                                depthM = lotDepth,
                                areaSqM = Math.Round(lotArea, 2)
                            });
                            if (labelParcels)
                            {
                                double cx = (x0 + x1) / 2d;
                                double cy = (y0 + y1) / 2d;
                                // The label sits at the lot's center point and carries the same
                                // XData tag as its lot.
                                AddLabel(tr, lotName, cx, cy, "C-PARCEL-TXT", layoutName, lotName);
                            }
                            lotNumber++;
                        }
                    }
                }
            }

            tr.Commit();

            // Street and ROW lists are returned in full, but parcels are capped at 100 and the
            // handle sample at 20, while counts and note still report the full total.
            return new
            {
                ok = true,
                operation = "create_grid_subdivision",
                layoutName,
                bounds = new { minX = bounds.MinX, minY = bounds.MinY, maxX = bounds.MaxX, maxY = bounds.MaxY, width = bounds.Width, height = bounds.Height },
                grid = new { blockWidthM = blockWidth, blockDepthM = blockDepth, rowWidthM = rowWidth, blockColumns = verticals.Count - 1, blockRows = horizontals.Count - 1 },
                lot = new { frontageM = lotFrontage, depthM = lotDepth },
                counts = new { streetCenterlines = streets.Count, rowPolygons = rowHandles.Count, parcels = parcelHandles.Count },
                streetCenterlines = streets,
                rowHandles,
                parcels = parcels.Take(100).ToList(),
                parcelHandlesSample = parcelHandles.Take(20).ToList(),
                nextSteps = new[]
                {
                    "Review ROW and parcel geometry on layers C-ROW / C-PARCEL",
                    "Adjust lot sizes or boundary, then c3d.site.create_alignments_from_streets with streetCenterline handles",
                    "Use c3d.draft.draw_lane_polylines or corridor workflow on created alignments"
                },
                note = parcels.Count > 100 ? $"Showing first 100 of {parcels.Count} parcels." : null
            };
        }
    }

    /// <summary>
    /// Converts centerlines one handle at a time. A failing handle only adds an error and the loop
    /// moves on; the transaction still commits, so alignments from good handles are kept while ok
    /// reports false.
    /// </summary>
    public object CreateAlignmentsFromStreets(JObject e)
    {
        string layoutName = JsonArgs.AsString(e, "layoutName");
        // The name prefix falls back to the layout name, then to "ST".
        string prefix = JsonArgs.AsString(e, "alignmentNamePrefix") ?? layoutName ?? "ST";
        string[] handles = JsonArgs.AsStringArray(e, "centerlineHandles");
        // Explicit handles take precedence; only when none are given does a layoutName trigger the
        // model-space scan.
        if (handles.Length == 0 && !string.IsNullOrWhiteSpace(layoutName))
            handles = FindCenterlineHandles(layoutName);
        if (handles.Length == 0)
            throw new ArgumentException("centerlineHandles required (hex handles from create_grid_subdivision), or layoutName to scan C-ROAD-CL.");

        CivilDocument civilDoc = CivilApplication.ActiveDocument;
        var alignments = new List<object>();
        var errors = new List<string>();
        using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
        {
            // The index advances only after a success, so names stay consecutive: handles A, a bad
            // one, and C give ST-1 and ST-2.
            int index = 1;
            foreach (string handle in handles)
            {
                try
                {
                    ObjectId id = AcadHelpers.IdFromHandle(handle);
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent)
                    {
                        errors.Add(handle + ": not an entity");
                        continue;
                    }
                    // A Line is first copied into a new polyline; the source entity is kept
                    // because EraseExistingEntities is false.
                    ObjectId plineId = EnsurePolyline(tr, ent);
                    string name = UniqueAlignmentName($"{prefix}-{index}");
                    // AddCurvesBetweenTangents false keeps the alignment as straight tangents
                    // through the polyline vertices.
                    var plineOptions = new Autodesk.Civil.DatabaseServices.PolylineOptions { PlineId = plineId, AddCurvesBetweenTangents = false, EraseExistingEntities = false };
                    ObjectId alignmentId = Autodesk.Civil.DatabaseServices.Alignment.Create(civilDoc, plineOptions, name, ObjectId.Null, ObjectId.Null, ObjectId.Null, ObjectId.Null);
                    var alignment = (Autodesk.Civil.DatabaseServices.Alignment)tr.GetObject(alignmentId, OpenMode.ForRead);
                    alignments.Add(new
                    {
                        name = alignment.Name,
                        handle = AcadHelpers.HandleFromId(alignmentId),
                        sourceHandle = handle,
                        length = Math.Round(alignment.Length, 3)
                    });
                    index++;
                }
                catch (Exception ex)
                {
                    errors.Add(handle + ": " + ex.Message);
                }
            }
            tr.Commit();

            return new
            {
                ok = errors.Count == 0,
                operation = "create_alignments_from_streets",
                layoutName,
                alignments,
                errors,
                message = alignments.Count > 0
                    ? $"Created {alignments.Count} alignment(s). Use c3d.create_profiles / c3d.draft.draw_lane_polylines next."
                    : "No alignments created."
            };
        }
    }

    /// <summary>
    /// Input precedence is boundaryHandle, then both corners, then at least three vertices, and
    /// only the first one present is used. Every path yields a minimum no greater than its maximum.
    /// </summary>
    private static SiteBounds ResolveBounds(JObject e)
    {
        string boundaryHandle = JsonArgs.AsString(e, "boundaryHandle");
        if (!string.IsNullOrWhiteSpace(boundaryHandle))
        {
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                if (tr.GetObject(AcadHelpers.IdFromHandle(boundaryHandle), OpenMode.ForRead) is not Entity ent)
                    throw new InvalidOperationException("Handle '" + boundaryHandle + "' is not an entity.");
                // GeometricExtents is an axis-aligned box, so for a rotated or irregular boundary
                // the grid covers its whole enclosing box.
                Extents3d extents = ent.GeometricExtents;
                tr.Commit();
                return new SiteBounds(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
            }
        }

        JsonPoint? corner1 = JsonArgs.AsPoint(e, "corner1");
        JsonPoint? corner2 = JsonArgs.AsPoint(e, "corner2");
        if (corner1.HasValue && corner2.HasValue)
        {
            JsonPoint a = corner1.Value;
            JsonPoint b = corner2.Value;
            // The two corners may be any opposite pair in any order, because min and max sort
            // them.
            return new SiteBounds(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        JsonPoint[] vertices = JsonArgs.AsPointArray(e, "boundaryVertices");
        // Vertices contribute only their min and max; fewer than three fall through to the
        // exception.
        if (vertices.Length >= 3)
        {
            IEnumerable<double> xs = vertices.Select(v => v.X);
            IEnumerable<double> ys = vertices.Select(v => v.Y);
            return new SiteBounds(xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }

        throw new ArgumentException("Provide boundaryHandle, corner1+corner2, or boundaryVertices (3+ points).");
    }

    /// <summary>Street centerline positions along one axis: first and last half a ROW inside the boundary.</summary>
    private static List<double> ComputeCenterlines(double min, double max, double blockSize, double rowWidth)
    {
        var result = new List<double>();
        double pitch = blockSize + rowWidth;
        // Returns an empty list when the span is narrower than one ROW; the subdivision then draws
        // no streets or lots along that axis.
        if (pitch <= 0d || max - min < rowWidth)
            return result;

        // The first centerline sits half a ROW inside min. With the defaults on 0 to 500 the steps
        // give 10, 90, and so on up to 490, then stop because 570 + 10 exceeds 500.001.
        double current = min + rowWidth / 2d;
        result.Add(current);
        while (true)
        {
            double next = current + pitch;
            // The 0.001 tolerance keeps a centerline whose ROW ends exactly on the edge despite
            // rounding.
            if (next + rowWidth / 2d > max + 0.001)
                break;
            current = next;
            result.Add(current);
        }

        // Adds a closing centerline half a ROW inside max when the regular steps stop more than
        // 0.5 m short. On 0 to 520 the steps end at 490, so 510 is added, and the block between
        // them spans 500 to 500 with zero width.
        double last = max - rowWidth / 2d;
        if (result.Count == 0 || Math.Abs(result[result.Count - 1] - last) > 0.5)
        {
            if (last - rowWidth / 2d >= min && last <= max)
                result.Add(last);
        }
        return result;
    }

    /// <summary>
    /// Corners run counter-clockwise from the lower-left; AddPolyline closes the shape.
    /// </summary>
    private static Point2d[] Rectangle(double minX, double minY, double maxX, double maxY)
    {
        return new[]
        {
            new Point2d(minX, minY),
            new Point2d(maxX, minY),
            new Point2d(maxX, maxY),
            new Point2d(minX, maxY)
        };
    }

    /// <summary>
    /// Creates only the layers that are missing; existing layers are left untouched.
    /// </summary>
    private static void EnsureLayers(Transaction tr)
    {
        var layerTable = (LayerTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead);
        foreach (var (name, color) in LayerColors)
        {
            if (layerTable.Has(name))
                continue;
            // UpgradeOpen switches the table to write mode, which Add requires.
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, color)
            };
            layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            layerTable = (LayerTable)tr.GetObject(AcadHelpers.ActiveDatabase().LayerTableId, OpenMode.ForRead);
        }
    }

    /// <summary>
    /// Overload for closed shapes; centerlines call the other overload with closed set to false.
    /// </summary>
    private static ObjectId AddPolyline(Transaction tr, Point2d[] points, string layer, string layoutName, string tag)
    {
        return AddPolyline(tr, points, true, layer, layoutName, tag);
    }

    private static ObjectId AddPolyline(Transaction tr, Point2d[] points, bool closed, string layer, string layoutName, string tag)
    {
        // Zero bulge and zero widths give straight, zero-width segments.
        var pline = new Polyline();
        for (int i = 0; i < points.Length; i++)
            pline.AddVertexAt(i, points[i], 0d, 0d, 0d);
        pline.Closed = closed;
        TagEntity(pline, layoutName, tag);
        return AppendToModelSpace(tr, pline, layer);
    }

    private static void AddLabel(Transaction tr, string text, double x, double y, string layer, string layoutName, string tag)
    {
        var label = new DBText
        {
            Position = new Point3d(x, y, 0d),
            Height = Math.Max(1d, Math.Min(3d, text.Length > 8 ? 1.5 : 2.5)),
            TextString = text,
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = new Point3d(x, y, 0d)
        };
        TagEntity(label, layoutName, tag);
        AppendToModelSpace(tr, label, layer);
    }

    /// <summary>
    /// Opens model space for write and appends the entity; AddNewlyCreatedDBObject hands the new
    /// entity to the transaction, so it is saved or discarded together with it.
    /// </summary>
    private static ObjectId AppendToModelSpace(Transaction tr, Entity entity, string layer)
    {
        Database db = AcadHelpers.ActiveDatabase();
        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        AcadHelpers.AssignLayer(entity, layer, tr);
        ObjectId id = modelSpace.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
        return id;
    }

    /// <summary>
    /// The XData holds the app name as code 1001, then the layout name and tag as 1000 strings, and
    /// the name must be registered first. Any failure is swallowed, so the entity is still drawn
    /// untagged, and an untagged centerline is not found by FindCenterlineHandles.
    /// </summary>
    private static void TagEntity(Entity entity, string layoutName, string tag)
    {
        try
        {
            EnsureRegApp();
            entity.XData = new ResultBuffer(
                new TypedValue(1001, XDataAppName),
                new TypedValue(1000, layoutName),
                new TypedValue(1000, tag));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs once per tagged entity in its own short transaction nested in the caller's, registering
    /// the application name only if it is missing.
    /// </summary>
    private static void EnsureRegApp()
    {
        using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
        {
            var regAppTable = (RegAppTable)tr.GetObject(AcadHelpers.ActiveDatabase().RegAppTableId, OpenMode.ForRead);
            if (!regAppTable.Has(XDataAppName))
            {
                regAppTable.UpgradeOpen();
                var record = new RegAppTableRecord { Name = XDataAppName };
                regAppTable.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            tr.Commit();
        }
    }

    /// <summary>
    /// Collects every model-space entity on C-ROAD-CL that carries this layout's tag, vertical and
    /// horizontal alike, in model-space order. Each entity is opened, so the cost grows with
    /// drawing size.
    /// </summary>
    private static string[] FindCenterlineHandles(string layoutName)
    {
        var handles = new List<string>();
        using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)tr.GetObject(AcadHelpers.ActiveDatabase().BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Entity ent &&
                    string.Equals(ent.Layer, "C-ROAD-CL", StringComparison.OrdinalIgnoreCase) &&
                    HasLayoutTag(ent, layoutName))
                {
                    handles.Add(AcadHelpers.HandleFromId(id));
                }
            }
            tr.Commit();
            return handles.ToArray();
        }
    }

    /// <summary>
    /// Matches any 1000 string in the tool's XData, which includes the element tag as well as the
    /// layout name; missing XData or any read error gives false.
    /// </summary>
    private static bool HasLayoutTag(Entity entity, string layoutName)
    {
        try
        {
            foreach (TypedValue tv in entity.GetXDataForApplication(XDataAppName))
            {
                if (tv.TypeCode == 1000 &&
                    string.Equals(tv.Value?.ToString(), layoutName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// A polyline with at least two vertices is used in place. A Line becomes a new untagged open
    /// polyline on the same layer, left in the drawing even if alignment creation then fails.
    /// Anything else, including a shorter polyline, throws, and the caller records the throw as
    /// that handle's error.
    /// </summary>
    private static ObjectId EnsurePolyline(Transaction tr, Entity entity)
    {
        if (entity is Polyline pline && pline.NumberOfVertices >= 2)
            return entity.ObjectId;

        if (entity is Line line)
        {
            var converted = new Polyline();
            converted.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0d, 0d, 0d);
            converted.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0d, 0d, 0d);
            return AppendToModelSpace(tr, converted, entity.Layer);
        }

        throw new InvalidOperationException("Entity type '" + entity.GetType().Name + "' — use line or polyline centerlines.");
    }

    /// <summary>
    /// Tries the base name, then adds -2, -3 and so on, so a taken ST-1 becomes ST-1-2. The check
    /// is case-insensitive against every alignment in the document.
    /// </summary>
    private static string UniqueAlignmentName(string baseName)
    {
        CivilDocument civilDoc = CivilApplication.ActiveDocument;
        string name = baseName;
        int suffix = 1;
        using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
        {
            while (AlignmentNameExists(civilDoc, name, tr))
            {
                suffix++;
                name = $"{baseName}-{suffix}";
            }
            tr.Commit();
            return name;
        }
    }

    /// <summary>
    /// Opens every alignment in the document on each call, so the cost is linear in the alignment
    /// count.
    /// </summary>
    private static bool AlignmentNameExists(CivilDocument civilDoc, string name, Transaction tr)
    {
        foreach (ObjectId id in civilDoc.GetAlignmentIds())
        {
            if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Alignment alignment &&
                string.Equals(alignment.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// An immutable box whose Width and Height are derived from the stored corners rather than kept
    /// separately.
    /// </summary>
    private sealed class SiteBounds
    {
        private readonly double _minX;
        private readonly double _minY;
        private readonly double _maxX;
        private readonly double _maxY;

        public SiteBounds(double minX, double minY, double maxX, double maxY)
        {
            _minX = minX;
            _minY = minY;
            _maxX = maxX;
            _maxY = maxY;
        }

        public double MinX => _minX;
        public double MinY => _minY;
        public double MaxX => _maxX;
        public double MaxY => _maxY;
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
    }
}
