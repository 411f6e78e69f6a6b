/*
 * Lays out a rectangular street grid and lot subdivision inside a site boundary in the active
 * drawing, then turns the street centerlines into Civil 3D alignments. Each public entry point
 * reads its settings from a JSON object and returns an anonymous result object. AnalyzeBoundary
 * and CreateGridSubdivision both reduce the boundary to an axis-aligned box through
 * ResolveBoundary. The first only estimates counts; the second draws the boundary, centerlines,
 * ROW strips, parcels and labels on fixed layers and tags each entity with layout XData.
 * CreateAlignmentsFromStreets can find those centerlines again through that XData when it is given
 * no handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using AcadGeom = Autodesk.AutoCAD.Geometry;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace App.SweptPath
{
    internal sealed class SiteLayoutGenerator
    {
        /// <summary>
        /// Registered application name for the XData (layout name plus per-entity tag) stored on
        /// every generated entity and later searched.
        /// </summary>
        private const string XAppName = "TT_SITE_LAYOUT";

        /// <summary>
        /// Estimates the grid without touching the drawing: one block plus one ROW width forms a
        /// repeat, and one ROW width is taken off the site before dividing. Example with defaults
        /// on a 500 x 1000 site: columns = floor(480/80) = 6, rows = floor(980/140) = 7, lots per
        /// block = 4 x 4 = 16, so 672 parcels. CreateGridSubdivision places its lines with its own
        /// spacing routine, so its block count can differ from this estimate.
        /// </summary>
        public object AnalyzeBoundary(JObject p)
        {
            var b = ResolveBoundary(p);
            double area = b.Width * b.Depth;
            double blockW = JsonArgs.Double(p, "blockWidthM") ?? 60;
            double blockH = JsonArgs.Double(p, "blockDepthM") ?? 120;
            double row = JsonArgs.Double(p, "rowWidthM") ?? 20;
            double by = blockH + row;
            double bx = blockW + row;
            // Math.Max keeps at least one column or row even when the site is narrower than one
            // block plus ROW. A repeat that is zero or negative gives 0 instead.
            int cols = bx > 0 ? Math.Max(1, (int)Math.Floor((b.Width - row) / bx)) : 0;
            int rows = by > 0 ? Math.Max(1, (int)Math.Floor((b.Depth - row) / by)) : 0;
            double lotFrontage = JsonArgs.Double(p, "lotFrontageM") ?? 15;
            double lotDepth = JsonArgs.Double(p, "lotDepthM") ?? 30;
            // Lots across the frontage times lots down the depth, each floor-divided. The inner
            // Max keeps at least one lot row and the outer Max keeps at least one lot overall,
            // e.g. 60/15 = 4 by 120/30 = 4 gives 16.
            int lotsPerBlock = lotFrontage > 0 && lotDepth > 0
                ? Math.Max(1, (int)Math.Floor(blockW / lotFrontage) * Math.Max(1, (int)Math.Floor(blockH / lotDepth)))
                : 0;
            return new
            {
                ok = true,
                action = "analyze_site_boundary",
                min_x = b.MinX,
                min_y = b.MinY,
                max_x = b.MaxX,
                max_y = b.MaxY,
                width_m = Math.Round(b.Width, 3),
                height_m = Math.Round(b.Depth, 3),
                area_m2 = Math.Round(area, 2),
                area_ha = Math.Round(area / 10000, 4),
                grid = new { columns = cols, rows = rows, blocks = cols * rows },
                estimated_parcels = cols * rows * lotsPerBlock,
                next_step = "Use create_grid_subdivision to generate ROW, street CL, and parcel linework."
            };
        }

        /// <summary>
        /// Draws the full grid in one transaction. Inputs are validated first, so nothing is
        /// written on bad sizes. Then layers are ensured, and the optional boundary, vertical
        /// streets, horizontal streets and finally parcels and labels are added and committed
        /// together. Each entity's XData holds the layout name and a tag such as ST-V-1, ROW-H-2 or
        /// SITE-1-L001. The result lists every street and ROW handle but caps parcel detail at 100
        /// entries and the handle sample at 20.
        /// </summary>
        public object CreateGridSubdivision(JObject p)
        {
            var b = ResolveBoundary(p);
            string layoutName = JsonArgs.String(p, "layoutName") ?? "SITE-1";
            double blockW = JsonArgs.Double(p, "blockWidthM") ?? 60;
            double blockH = JsonArgs.Double(p, "blockDepthM") ?? 120;
            double row = JsonArgs.Double(p, "rowWidthM") ?? 20;
            double lotW = JsonArgs.Double(p, "lotFrontageM") ?? 15;
            double lotH = JsonArgs.Double(p, "lotDepthM") ?? 30;
            bool labelParcels = JsonArgs.Bool(p, "labelParcels", true);
            bool drawBoundary = JsonArgs.Bool(p, "drawBoundary", true);
            if (blockW <= 0 || blockH <= 0 || row <= 0)
                throw new ArgumentException("blockWidthM, blockDepthM, rowWidthM must be > 0.");
            if (lotW <= 0 || lotH <= 0)
                throw new ArgumentException("lotFrontageM and lotDepthM must be > 0.");

            // Filled during drawing and reported in the result; streetHandles holds the name,
            // handle and axis of each centerline.
            var rowHandles = new List<string>();
            var streetHandles = new List<object>();
            var parcelHandles = new List<string>();
            var parcelList = new List<object>();
            int parcelNo = 1;

            Database db = DrawingContext.GetDatabase();
            using (var t = db.TransactionManager.StartTransaction())
            {
                // Layers must exist before any entity is placed on them, so this runs before the
                // first append.
                EnsureLayers(t);

                if (drawBoundary)
                {
                    AcadGeom.Point2d[] sitePts =
                    {
                        new AcadGeom.Point2d(b.MinX, b.MinY),
                        new AcadGeom.Point2d(b.MaxX, b.MinY),
                        new AcadGeom.Point2d(b.MaxX, b.MaxY),
                        new AcadGeom.Point2d(b.MinX, b.MaxY)
                    };
                    AddClosedPolyline(t, sitePts, "C-SITE-BND", layoutName, "BOUNDARY");
                }

                // Both axes use the same spacing routine: x lines divide the width by block width,
                // and y lines divide the depth by block depth.
                var xLines = FrangeXPositions(b.MinX, b.MaxX, blockW, row);
                var yLines = FrangeXPositions(b.MinY, b.MaxY, blockH, row);

                int streetNo = 0;
                foreach (double xv in xLines)
                {
                    streetNo++;
                    var clPts = new[]
                    {
                        new AcadGeom.Point2d(xv, b.MinY),
                        new AcadGeom.Point2d(xv, b.MaxY)
                    };
                    ObjectId clId = AddPolylineInternal(t, clPts, false, "C-ROAD-CL", layoutName, $"ST-V-{streetNo}");
                    streetHandles.Add(new { name = $"{layoutName}-ST-V-{streetNo}", handle = DrawingContext.ToHandleString(clId), axis = "vertical" });

                    // Each ROW strip is a closed rectangle reaching half a ROW width either side
                    // of the centerline over the full boundary height, so vertical and horizontal
                    // strips overlap at every crossing.
                    var rowPts = RectPolyline(xv - row / 2, b.MinY, xv + row / 2, b.MaxY);
                    ObjectId rId = AddClosedPolyline(t, rowPts, "C-ROW", layoutName, $"ROW-V-{streetNo}");
                    rowHandles.Add(DrawingContext.ToHandleString(rId));
                }

                // Numbering restarts so horizontal streets are tagged ST-H-1, ST-H-2 and so on,
                // independently of the vertical ones.
                streetNo = 0;
                foreach (double yv in yLines)
                {
                    streetNo++;
                    var clPts = new[]
                    {
                        new AcadGeom.Point2d(b.MinX, yv),
                        new AcadGeom.Point2d(b.MaxX, yv)
                    };
                    ObjectId clId = AddPolylineInternal(t, clPts, false, "C-ROAD-CL", layoutName, $"ST-H-{streetNo}");
                    streetHandles.Add(new { name = $"{layoutName}-ST-H-{streetNo}", handle = DrawingContext.ToHandleString(clId), axis = "horizontal" });

                    var rowPts = RectPolyline(b.MinX, yv - row / 2, b.MaxX, yv + row / 2);
                    ObjectId rId = AddClosedPolyline(t, rowPts, "C-ROW", layoutName, $"ROW-H-{streetNo}");
                    rowHandles.Add(DrawingContext.ToHandleString(rId));
                }

                // Blocks are the gaps between adjacent centerlines, so n lines give n-1 blocks per
                // axis. With a single line on an axis, no parcels are drawn.
                for (int ix = 0; ix < xLines.Count - 1; ix++)
                {
                    for (int iy = 0; iy < yLines.Count - 1; iy++)
                    {
                        // The block interior starts half a ROW in from each bounding centerline,
                        // at the ROW edges. Example: lines at 10 and 90 with a 20 m ROW give x0 =
                        // 20 and x1 = 80, a 60 m block.
                        double x0 = xLines[ix] + row / 2;
                        double x1 = xLines[ix + 1] - row / 2;
                        double y0 = yLines[iy] + row / 2;
                        double y1 = yLines[iy + 1] - row / 2;
                        // Blocks too small for one lot are skipped, including the zero-width gap
                        // left when the spacing routine adds a closing line only one ROW width
                        // past the previous one.
                        if (x1 - x0 < lotW || y1 - y0 < lotH)
                            continue;
                        // Lots are packed from the block's lower-left corner, and any leftover
                        // strip on the right or top narrower than a lot stays undivided. Example:
                        // a 70 x 120 interior with 15 x 30 lots gives 4 columns and 4 rows,
                        // leaving a 10 m strip.
                        int cols = (int)Math.Floor((x1 - x0) / lotW);
                        int rowsLocal = (int)Math.Floor((y1 - y0) / lotH);
                        for (int j = 0; j < rowsLocal; j++)
                        {
                            for (int i = 0; i < cols; i++)
                            {
                                double ax0 = x0 + i * lotW;
                                double ay0 = y0 + j * lotH;
                                double ax1 = ax0 + lotW;
                                double ay1 = ay0 + lotH;
                                // parcelNo runs across all blocks, so names are unique within the
                                // layout; D3 pads to three digits (L001) and grows to four digits
                                // past L999.
                                string pName = $"{layoutName}-L{parcelNo:D3}";
                                var ptsParcel = RectPolyline(ax0, ay0, ax1, ay1);
                                ObjectId pid = AddClosedPolyline(t, ptsParcel, "C-PARCEL", layoutName, pName);
                                parcelHandles.Add(DrawingContext.ToHandleString(pid));
                                // Every lot has the full nominal size, so its area is simply
                                // frontage times depth.
                                double area = lotW * lotH;
                                parcelList.Add(new
                                {
                                    index = pName,
                                    handle = DrawingContext.ToHandleString(pid),
                                    block = $"B{ix + 1}-{iy + 1}",
                                    width_m = lotW,
                                    depth_m = lotH,
                                    area_m2 = Math.Round(area, 2)
                                });

                                if (labelParcels)
                                {
                                    double cx = (ax0 + ax1) / 2;
                                    double cy = (ay0 + ay1) / 2;
                                    AddText(t, pName, cx, cy, "C-PARCEL-TXT", layoutName, pName);
                                }

                                parcelNo++;
                            }
                        }
                    }
                }

                // Commits before the result is built; an exception earlier leaves the transaction
                // uncommitted, so none of the new entities are kept.
                t.Commit();

                return new
                {
                    ok = true,
                    action = "create_grid_subdivision",
                    layout_name = layoutName,
                    boundary = new { min_x = b.MinX, min_y = b.MinY, max_x = b.MaxX, max_y = b.MaxY, width_m = b.Width, depth_m = b.Depth },
                    grid = new { block_width_m = blockW, block_depth_m = blockH, row_width_m = row, blocks_x = xLines.Count - 1, blocks_y = yLines.Count - 1 },
                    lots = new { frontage_m = lotW, depth_m = lotH },
                    counts = new { street_centerlines = streetHandles.Count, row_polygons = rowHandles.Count, parcels = parcelHandles.Count },
                    street_centerlines = streetHandles,
                    row_handles = rowHandles,
                    parcels = parcelList.Count > 100 ? parcelList.GetRange(0, 100) : parcelList,
                    parcel_handles_sample = parcelHandles.GetRange(0, Math.Min(20, parcelHandles.Count)),
                    next_steps = new[]
                    {
                        "Review ROW and parcel geometry on layers C-ROW / C-PARCEL",
                        "Adjust lot sizes or boundary, then c3d.site.create_alignments_from_streets with streetCenterline handles",
                        "Use c3d.draft.draw_lane_polylines or corridor workflow on created alignments"
                    },
                    note = parcelList.Count > 100 ? $"Showing first 100 of {parcelList.Count} parcels." : null
                };
            }
        }

        /// <summary>
        /// Converts street centerlines into Civil 3D alignments, one per handle, inside a single
        /// transaction. Handles come from centerlineHandles; when that is empty and a layout name
        /// is given, they come from a model space scan for C-ROAD-CL entities carrying that layout
        /// in XData. Failures are recorded per handle and the loop moves on. Successful alignments
        /// are still committed, and ok is true only if no handle failed.
        /// </summary>
        public object CreateAlignmentsFromStreets(JObject p)
        {
            string layoutName = JsonArgs.String(p, "layoutName");
            // The name prefix falls back to the layout name, then to ST, giving names such as
            // SITE-1-1 and SITE-1-2.
            string namePrefix = JsonArgs.String(p, "alignmentNamePrefix") ?? layoutName ?? "ST";
            string[] clHandles = JsonArgs.StringArray(p, "centerlineHandles");
            if (clHandles.Length == 0 && !string.IsNullOrWhiteSpace(layoutName))
                clHandles = FindStreetCenterlinesByLayoutXData(layoutName);
            if (clHandles.Length == 0)
                throw new ArgumentException("centerlineHandles required (hex handles from create_grid_subdivision), or layoutName to scan C-ROAD-CL.");

            CivilDocument doc = CivilApplication.ActiveDocument;
            var created = new List<object>();
            var errors = new List<string>();

            using (var t = DrawingContext.GetDatabase().TransactionManager.StartTransaction())
            {
                int idx = 1;
                foreach (string h in clHandles)
                {
                    try
                    {
                        ObjectId plId = DrawingContext.FromHandle(h);
                        Entity lineEnt = t.GetObject(plId, OpenMode.ForRead) as Entity;
                        if (lineEnt == null)
                        {
                            errors.Add($"{h}: not an entity");
                            continue;
                        }

                        // A Line is copied into a new two-vertex polyline because the alignment is
                        // built from a polyline id; an existing polyline is used as it is.
                        ObjectId polyId = EnsurePolyline(t, lineEnt);
                        // idx advances only after a successful creation, so failed handles leave
                        // no gaps in the numbering.
                        string aliName = SafeAlignmentName($"{namePrefix}-{idx}");
                        // Tangents are joined without inserted curves, and the source polyline
                        // stays in the drawing.
                        var plops = new PolylineOptions
                        {
                            PlineId = polyId,
                            AddCurvesBetweenTangents = false,
                            EraseExistingEntities = false
                        };
                        ObjectId alId = Alignment.Create(doc, plops, aliName, ObjectId.Null, ObjectId.Null,
                            ObjectId.Null, ObjectId.Null);
                        Alignment ali = (Alignment)t.GetObject(alId, OpenMode.ForRead);
                        created.Add(new
                        {
                            name = ali.Name,
                            handle = DrawingContext.ToHandleString(alId),
                            source_centerline = h,
                            length_m = Math.Round(ali.Length, 3)
                        });
                        idx++;
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps one bad handle from stopping the others, and its
                        // message is reported together with the handle.
                        errors.Add($"{h}: {ex.Message}");
                    }
                }
                t.Commit();
            }

            return new
            {
                ok = errors.Count == 0,
                action = "create_alignments_from_streets",
                layout_name = layoutName,
                created = created,
                errors = errors,
                note = created.Count > 0
                    ? $"Created {created.Count} alignment(s). Use c3d.create_profiles / c3d.draft.draw_lane_polylines next."
                    : "No alignments created."
            };
        }

        /// <summary>
        /// Reduces the boundary to an axis-aligned box, taking the first source present in this
        /// order: an entity handle, two corners, then a vertex list. A curved or skewed boundary
        /// becomes its bounding rectangle, so the grid fills that rectangle rather than the shape
        /// itself.
        /// </summary>
        private static SiteBounds ResolveBoundary(JObject p)
        {
            string bh = JsonArgs.String(p, "boundaryHandle");
            if (!string.IsNullOrWhiteSpace(bh))
            {
                using (var t = DrawingContext.GetDatabase().TransactionManager.StartTransaction())
                {
                    Entity e = t.GetObject(DrawingContext.FromHandle(bh), OpenMode.ForRead) as Entity;
                    if (e == null)
                        throw new InvalidOperationException("Handle '" + bh + "' is not an entity.");
                    // GeometricExtents gives the entity's bounding box, of which only X and Y are
                    // used.
                    Extents3d ext = e.GeometricExtents;
                    t.Commit();
                    return new SiteBounds(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y);
                }
            }

            var c1 = JsonArgs.Point(p, "corner1");
            var c2 = JsonArgs.Point(p, "corner2");
            if (c1.HasValue && c2.HasValue)
            {
                CoordinatePoint a = c1.Value;
                CoordinatePoint d = c2.Value;
                // Min and Max make the corners order-free: (100,0) and (0,50) give the box 0..100
                // by 0..50.
                return new SiteBounds(
                    Math.Min(a.X, d.X), Math.Min(a.Y, d.Y),
                    Math.Max(a.X, d.X), Math.Max(a.Y, d.Y));
            }

            var verts = JsonArgs.PointArray(p, "boundaryVertices");
            // Fewer than three vertices cannot enclose an area, so such lists fall through to the
            // error.
            if (verts.Length >= 3)
            {
                double minX = verts.Min(v => v.X), minY = verts.Min(v => v.Y);
                double maxX = verts.Max(v => v.X), maxY = verts.Max(v => v.Y);
                return new SiteBounds(minX, minY, maxX, maxY);
            }

            throw new ArgumentException("Provide boundaryHandle, corner1+corner2, or boundaryVertices (3+ points).");
        }

        /// <summary>
        /// Places centerline positions along one axis. The first sits half a ROW in from min. Later
        /// ones step by block length plus ROW while their ROW edge stays within max, with a 0.001
        /// tolerance. A closing line half a ROW in from max is appended when the last step ends
        /// more than 0.5 short of it. Example: 0..500 with block 60 and ROW 20 gives 10, 90, ...,
        /// 490 with no extra line, while 0..520 adds 510 after 490.
        /// </summary>
        private static List<double> FrangeXPositions(double min, double max, double blockLen, double rowW)
        {
            var positions = new List<double>();
            double step = blockLen + rowW;
            // An empty list means no streets and no blocks on this axis.
            if (step <= 0 || max - min < rowW)
                return positions;
            double x = min + rowW / 2;
            positions.Add(x);
            while (true)
            {
                double nextX = x + step;
                if (nextX + rowW / 2 > max + 0.001)
                    break;
                x = nextX;
                positions.Add(x);
            }
            double last = max - rowW / 2;
            if (positions.Count == 0 || Math.Abs(positions[positions.Count - 1] - last) > 0.5)
            {
                // The closing line is added only if its whole ROW fits inside the range.
                if (last - rowW / 2 >= min && last <= max)
                    positions.Add(last);
            }
            return positions;
        }

        /// <summary>
        /// Corners run counter-clockwise from the lower-left, which forms the rectangle once the
        /// polyline is closed.
        /// </summary>
        private static AcadGeom.Point2d[] RectPolyline(double x0, double y0, double x1, double y1)
        {
            return new[]
            {
                new AcadGeom.Point2d(x0, y0),
                new AcadGeom.Point2d(x1, y0),
                new AcadGeom.Point2d(x1, y1),
                new AcadGeom.Point2d(x0, y1)
            };
        }

        /// <summary>
        /// Creates each missing layer with its ACI color, while existing layers keep their current
        /// settings. The table is opened for write only when a layer is actually added.
        /// </summary>
        private static void EnsureLayers(Transaction t)
        {
            LayerTable lt = (LayerTable)t.GetObject(DrawingContext.GetDatabase().LayerTableId, OpenMode.ForRead);
            var needed = new (string Name, short Color)[]
            {
                ("C-SITE-BND", 8),
                ("C-ROW", 3),
                ("C-ROAD-CL", 1),
                ("C-PARCEL", 4),
                ("C-PARCEL-TXT", 7)
            };
            foreach (var spec in needed)
            {
                if (lt.Has(spec.Name))
                    continue;
                lt.UpgradeOpen();
                var rec = new LayerTableRecord
                {
                    Name = spec.Name,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, spec.Color)
                };
                lt.Add(rec);
                t.AddNewlyCreatedDBObject(rec, true);
                lt = (LayerTable)t.GetObject(DrawingContext.GetDatabase().LayerTableId, OpenMode.ForRead);
            }
        }

        private static ObjectId AddClosedPolyline(
            Transaction t, AcadGeom.Point2d[] pts,
            string layer, string layoutName, string handle)
        {
            return AddPolylineInternal(t, pts, true, layer, layoutName, handle);
        }

        /// <summary>
        /// Builds a lightweight polyline with zero bulge and width on every vertex, tags it, then
        /// appends it. The XData is attached before the entity joins the database.
        /// </summary>
        private static ObjectId AddPolylineInternal(
            Transaction t, AcadGeom.Point2d[] pts, bool closed,
            string layer, string layoutName, string handle)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Length; i++)
                pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = closed;
            SetLayoutXData(pl, layoutName, handle);
            return AppendEntity(t, pl, layer);
        }

        private static void AddText(
            Transaction t, string text, double x, double y,
            string layer, string layoutName, string handle)
        {
            // Text height is 1.5 for names longer than eight characters (e.g. SITE-1-L001) and 2.5
            // otherwise; the clamp to 1..3 leaves both values unchanged. Centred justification
            // places text at AlignmentPoint, so it is set to the same parcel centre as Position.
            var txt = new DBText
            {
                Position = new Point3d(x, y, 0),
                Height = Math.Max(1, Math.Min(3, text.Length > 8 ? 1.5 : 2.5)),
                TextString = text,
                HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter,
                VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid,
                AlignmentPoint = new Point3d(x, y, 0)
            };
            SetLayoutXData(txt, layoutName, handle);
            AppendEntity(t, txt, layer);
        }

        /// <summary>
        /// Opens model space for write on every call and returns the new entity's id, which callers
        /// turn into handle strings.
        /// </summary>
        private static ObjectId AppendEntity(Transaction t, Entity ent, string layer)
        {
            Database db = DrawingContext.GetDatabase();
            BlockTable bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            DrawingContext.AssignLayer(ent, layer, t);
            ObjectId id = btr.AppendEntity(ent);
            t.AddNewlyCreatedDBObject(ent, true);
            return id;
        }

        /// <summary>
        /// Writes the XData as the app name (1001) followed by two strings (1000): the layout name
        /// and the tag passed in. Any exception is swallowed, so an entity can end up without XData
        /// and is then not found by the layout scan.
        /// </summary>
        private static void SetLayoutXData(Entity ent, string layoutName, string handle)
        {
            try
            {
                EnsureRegApp();
                ent.XData = new ResultBuffer(
                    new TypedValue(1001, XAppName),
                    new TypedValue(1000, layoutName),
                    new TypedValue(1000, handle));
            }
            catch { }
        }

        /// <summary>
        /// Uses its own transaction, committed at once, so the app name is registered before any
        /// XData that refers to it is assigned. The check repeats for every tagged entity.
        /// </summary>
        private static void EnsureRegApp()
        {
            using (var t = DrawingContext.GetDatabase().TransactionManager.StartTransaction())
            {
                RegAppTable rat = (RegAppTable)t.GetObject(DrawingContext.GetDatabase().RegAppTableId, OpenMode.ForRead);
                if (!rat.Has(XAppName))
                {
                    rat.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = XAppName };
                    rat.Add(rec);
                    t.AddNewlyCreatedDBObject(rec, true);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Walks all of model space and keeps entities on C-ROAD-CL, in any letter case, whose
        /// XData names the layout. Handles come back in model space order, and that order sets the
        /// alignment numbering.
        /// </summary>
        private static string[] FindStreetCenterlinesByLayoutXData(string layoutName)
        {
            var handles = new List<string>();
            using (var t = DrawingContext.GetDatabase().TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)t.GetObject(DrawingContext.GetDatabase().BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId oid in btr)
                {
                    Entity e = t.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (e == null || !string.Equals(e.Layer, "C-ROAD-CL", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!HasLayoutXData(e, layoutName))
                        continue;
                    handles.Add(DrawingContext.ToHandleString(oid));
                }
                t.Commit();
            }
            return handles.ToArray();
        }

        private static bool HasLayoutXData(Entity e, string layoutName)
        {
            try
            {
                // A missing XData block becomes an empty buffer, so the loop finds nothing. Any
                // string value matches without regard to case, the tag included.
                foreach (TypedValue tv in e.GetXDataForApplication(XAppName) ?? new ResultBuffer())
                {
                    if (tv.TypeCode == 1000 && string.Equals(tv.Value?.ToString(), layoutName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static ObjectId EnsurePolyline(Transaction t, Entity lineEnt)
        {
            // A polyline needs at least two vertices to define a path; a shorter one falls through
            // to the error.
            if (lineEnt is Polyline pl && pl.NumberOfVertices >= 2)
                return lineEnt.ObjectId;

            if (lineEnt is Line ln)
            {
                var conv = new Polyline();
                conv.AddVertexAt(0, new AcadGeom.Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, 0, 0);
                conv.AddVertexAt(1, new AcadGeom.Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, 0, 0);
                // The converted copy goes on the source line's layer, and the original line is
                // left in place.
                return AppendEntity(t, conv, lineEnt.Layer);
            }

            throw new InvalidOperationException("Entity type '" + lineEnt.GetType().Name +
                "' — use line or polyline centerlines.");
        }

        /// <summary>
        /// Appends -2, -3 and so on until no alignment in the document uses the name, compared
        /// without case. Example: if ST-1 and ST-1-2 exist, ST-1-3 is returned.
        /// </summary>
        private static string SafeAlignmentName(string baseName)
        {
            var doc = CivilApplication.ActiveDocument;
            string name = baseName;
            int n = 1;
            using (var t = DrawingContext.GetDatabase().TransactionManager.StartTransaction())
            {
                while (AlignmentNameTaken(doc, name, t))
                {
                    n++;
                    name = $"{baseName}-{n}";
                }
                t.Commit();
            }
            return name;
        }

        private static bool AlignmentNameTaken(CivilDocument doc, string name, Transaction t)
        {
            foreach (ObjectId id in doc.GetAlignmentIds())
            {
                Alignment ali = t.GetObject(id, OpenMode.ForRead) as Alignment;
                if (ali != null && string.Equals(ali.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Immutable axis-aligned box whose Width and Depth are derived. They are non-negative
        /// whenever min is not above max, which each ResolveBoundary path ensures.
        /// </summary>
        private sealed class SiteBounds
        {
            public SiteBounds(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }
            public double Width => MaxX - MinX;
            public double Depth => MaxY - MinY;
        }
    }
}
