#nullable disable

// show_mitigation_options: 002's ClashDrawing (NetworkCatalog.cs), moved here under the name 006 calls;
// NetworkCatalog.cs stays out of the build for its other class, a lesser copy of ListPipeNetworksCommand.
namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using System.Runtime.CompilerServices;

    using Ap = Autodesk.Civil.ApplicationServices;
    using DB = Autodesk.Civil.DatabaseServices;
    using Ed = Autodesk.AutoCAD.EditorInput;
    using Comp = Autodesk.Civil.ApplicationServices;
    using CivObjStat = Autodesk.Civil.DatabaseServices.Styles;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Colors;

    using Autodesk.Civil.ApplicationServices;
    using Autodesk.Civil.Settings;

    public static class ShowMitigationOptionsCommand
    {
        private static readonly Dictionary<string, int> verdictColors = new()
        {
            { "apply", 3 },
            { "review", 2 },
            { "blocked", 1 }
        };

        /// <summary>
        /// Draws clash-fix options directly in the open DWG as colored candidate polylines with labels.
        /// The current position is drawn on the "TT_CLASH_CURRENT" layer; each option gets its own
        /// "TT_CLASH_OPT_{index}" layer.
        /// </summary>
        public static string Run(Transaction transaction, Database database, string networkName, string pipeName, string corridorName, JArray options)
        {
            try
            {
                // The pipe lookup wins over the corridor lookup when both names are given; the
                // corridor is only tried if no matching pipe is found.
                if (!TryGetElementEndpoints(transaction, database, networkName, pipeName, corridorName, out Point3d start, out Point3d end))
                {
                    return Error($"Element not found: network='{networkName}' pipe='{pipeName}' corridor='{corridorName}'");
                }
                // The midpoint anchors the "CURRENT POSITION" note, offset 0.3 upward in Y, and
                // every option's connector and label are placed relative to it.
                Point3d mid = new Point3d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0, (start.Z + end.Z) / 2.0);
                DrawLine(transaction, database, start, end, 4, "TT_CLASH_CURRENT");
                DrawNote(transaction, database, mid + new Vector3d(0.0, 0.3, 0.0), "CURRENT POSITION", 0.4, 4, "TT_CLASH_CURRENT");
                List<object> list = new List<object>();
                foreach (JToken item in options)
                {
                    // Entries that are not JSON objects are skipped silently and do not count
                    // toward drawnCount.
                    if (!(item is JObject option))
                    {
                        continue;
                    }
                    // A missing index defaults to 0, so several options without one share layer
                    // TT_CLASH_OPT_0 and the label "Option 0". Duplicate indices are drawn, not
                    // merged.
                    int index = option["index"]?.Value<int>() ?? 0;
                    string direction = option["direction"]?.Value<string>() ?? "lower_z";
                    double displacement = option["displacementM"]?.Value<double>() ?? 0.0;
                    string verdict = option["verdict"]?.Value<string>() ?? "review";
                    string label = option["label"]?.Value<string>() ?? $"Option {index}";
                    // An unknown verdict falls back to colour 2, the same as "review". The colour
                    // used on first creation of a layer also becomes that layer's colour.
                    int colorIndex = (verdictColors.ContainsKey(verdict) ? verdictColors[verdict] : 2);
                    string layerName = $"TT_CLASH_OPT_{index}";
                    // An unrecognised direction gives a zero vector, so the option is drawn
                    // exactly on the current position. A negative displacement reverses the named
                    // direction, e.g. lower_z with -0.5 raises by 0.5.
                    Vector3d offset = GetDisplacement(direction, displacement);
                    Point3d optionStart = start + offset;
                    Point3d optionEnd = end + offset;
                    Point3d optionMid = mid + offset;
                    string entityHandle = DrawLine(transaction, database, optionStart, optionEnd, colorIndex, layerName);
                    // Only vertical moves get a connector, because in plan a Z shift puts the
                    // candidate line exactly over the current one and the label alone would be
                    // hard to tell apart.
                    if (direction == "lower_z" || direction == "raise_z")
                    {
                        DrawConnector(transaction, database, mid, optionMid, colorIndex, layerName);
                    }
                    string labelHandle = DrawOptionLabel(transaction, database, optionMid, index, label, colorIndex, layerName);
                    list.Add(new
                    {
                        index = index,
                        entityHandle = entityHandle,
                        labelHandle = labelHandle,
                        direction = direction,
                        displacementM = displacement,
                        verdict = verdict,
                        layer = layerName
                    });
                }
                // Entity and label handles are returned as uppercase hex, matching the drawing's
                // handle notation, so a caller can find the drawn objects later.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    drawnCount = list.Count,
                    options = list,
                    summary = ($"Drew {list.Count} option(s) in the drawing. " + $"Green = safe to apply, Yellow = needs review, Red = blocked. " + $"Reply with your chosen option index to apply it.")
                });
            }
            catch (Exception ex)
            {
                // Any exception leaves the transaction's fate to the caller; entities drawn before
                // the failure are only discarded if the caller aborts.
                return Error(ex.Message);
            }
        }

        private static Vector3d GetDisplacement(string direction, double disp)
        {
            return direction switch
            {
                "lower_z" => new Vector3d(0.0, 0.0, 0.0 - disp),
                "raise_z" => new Vector3d(0.0, 0.0, disp),
                "east_x" => new Vector3d(disp, 0.0, 0.0),
                "west_x" => new Vector3d(0.0 - disp, 0.0, 0.0),
                "north_y" => new Vector3d(0.0, disp, 0.0),
                "south_y" => new Vector3d(0.0, 0.0 - disp, 0.0),
                _ => Vector3d.ZAxis * 0.0,
            };
        }

        /// <summary>
        /// Resolves the start/end points of the pipe or corridor to draw.
        /// Priority: named pipe in named network → named corridor (uses first alignment).
        /// </summary>
        private static bool TryGetElementEndpoints(Transaction transaction, Database database, string networkName, string pipeName, string corridorName, out Point3d start, out Point3d end)
        {
            start = Point3d.Origin;
            end = Point3d.Origin;

            // An empty networkName matches every network, so the first pipe with the given name
            // across all networks is used, in the order the IDs are returned.
            if (!string.IsNullOrEmpty(pipeName))
            {
                // This uses the active Civil document rather than the database argument, so both
                // must refer to the same drawing.
                ObjectIdCollection pipeNetworkIds = CivilApplication.ActiveDocument.GetPipeNetworkIds();
                foreach (ObjectId item in pipeNetworkIds)
                {
                    DB.Network network = transaction.GetObject(item, OpenMode.ForRead) as DB.Network;
                    if (network == null) continue;
                    if (!string.IsNullOrEmpty(networkName) && !network.Name.Equals(networkName, StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (ObjectId pid in network.GetPipeIds())
                    {
                        DB.Pipe pipe = transaction.GetObject(pid, OpenMode.ForRead) as DB.Pipe;
                        if (pipe == null) continue;
                        if (!pipe.Name.Equals(pipeName, StringComparison.OrdinalIgnoreCase)) continue;

                        start = pipe.StartPoint;
                        end = pipe.EndPoint;
                        return true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(corridorName))
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId entityId in blockTableRecord)
                {
                    DB.Corridor corridor;
                    // Opening an arbitrary model space entity can throw; such entities are skipped
                    // rather than aborting the search.
                    try
                    {
                        corridor = transaction.GetObject(entityId, OpenMode.ForRead) as DB.Corridor;
                    }
                    catch
                    {
                        continue;
                    }
                    if (corridor == null) continue;
                    if (!corridor.Name.Equals(corridorName, StringComparison.OrdinalIgnoreCase)) continue;

                    foreach (DB.Baseline baseline in corridor.Baselines)
                    {
                        ObjectId alignmentId;
                        try { alignmentId = baseline.AlignmentId; }
                        catch { continue; }
                        if (!alignmentId.IsValid) continue;

                        DB.Alignment alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as DB.Alignment;
                        if (alignment == null) continue;

                        // Baseline and alignment lookups can throw; such a baseline is skipped and
                        // the next one is tried, so the first baseline that resolves decides the
                        // endpoints.
                        double sx = 0, sy = 0, ex = 0, ey = 0;
                        try
                        {
                            // Endpoints sit at offset zero, i.e. on the alignment itself; the Z of
                            // both points is then forced to 0, so corridor candidates carry no
                            // elevation.
                            alignment.PointLocation(alignment.StartingStation, 0, ref sx, ref sy);
                            alignment.PointLocation(alignment.EndingStation, 0, ref ex, ref ey);
                        }
                        catch { continue; }

                        start = new Point3d(sx, sy, 0.0);
                        end = new Point3d(ex, ey, 0.0);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Draws a single colored polyline on the given layer and returns its handle hex string.</summary>
        internal static string DrawLine(Transaction transaction, Database database, Point3d start, Point3d end, int colorIndex, string layerName)
        {
            EnsureLayer(transaction, database, layerName, colorIndex);
            Polyline polyline = new Polyline();
            // A lightweight polyline stores only X and Y, so pipe elevations are dropped here; a
            // lower_z or raise_z option draws over the current line in plan.
            polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0.0, 0.0, 0.0);
            polyline.Layer = layerName;
            polyline.ColorIndex = colorIndex;
            polyline.LineWeight = LineWeight.LineWeight030;
            GetModelSpace(transaction, database).AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            return polyline.Handle.Value.ToString("X");
        }

        /// <summary>Draws a dashed line between the current and candidate positions.</summary>
        private static void DrawConnector(Transaction transaction, Database database, Point3d from, Point3d to, int colorIndex, string layerName)
        {
            EnsureLayer(transaction, database, layerName, colorIndex);
            Line line = new Line(from, to);
            line.Layer = layerName;
            line.ColorIndex = colorIndex;
            // DASHED is loaded from the linetype file when the drawing lacks it; where it cannot be
            // loaded the connector keeps its layer's linetype.
            if (!Roads.RoadGeomHelper.EnsureLinetype(transaction, database, "DASHED").IsNull) line.Linetype = "DASHED";
            GetModelSpace(transaction, database).AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        /// <summary>Draws a text label at the midpoint of the candidate and returns its handle hex.</summary>
        private static string DrawOptionLabel(Transaction transaction, Database database, Point3d position, int index, string label, int colorIndex, string layerName)
        {
            EnsureLayer(transaction, database, layerName, colorIndex);
            string contents = $"[{index}] {label}";
            MText mText = new MText();
            // The label is shifted 0.4 in X and Y from the option midpoint so it does not overlap
            // the candidate line.
            mText.Location = position + new Vector3d(0.4, 0.4, 0.0);
            mText.TextHeight = 0.55;
            mText.Contents = contents;
            mText.Layer = layerName;
            mText.ColorIndex = colorIndex;
            GetModelSpace(transaction, database).AppendEntity(mText);
            transaction.AddNewlyCreatedDBObject(mText, true);
            return mText.Handle.Value.ToString("X");
        }

        /// <summary>Draws a standalone MText note at the given position with the given height and colour.</summary>
        private static void DrawNote(Transaction transaction, Database database, Point3d position, string text, double height, int colorIndex, string layerName)
        {
            EnsureLayer(transaction, database, layerName, colorIndex);
            MText mText = new MText();
            mText.Location = position;
            mText.TextHeight = height;
            mText.Contents = text;
            mText.Layer = layerName;
            mText.ColorIndex = colorIndex;
            GetModelSpace(transaction, database).AppendEntity(mText);
            transaction.AddNewlyCreatedDBObject(mText, true);
        }

        /// <summary>Creates the named layer (with colour) if it does not already exist.</summary>
        private static void EnsureLayer(Transaction transaction, Database database, string layerName, int colorIndex)
        {
            LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // An existing layer keeps its current colour; only a new layer takes colorIndex. Each
            // entity's own ColorIndex still shows the verdict.
            if (!layerTable.Has(layerName))
            {
                // The layer table is opened for write only when a layer has to be added.
                layerTable.UpgradeOpen();
                LayerTableRecord layerTableRecord = new LayerTableRecord();
                layerTableRecord.Name = layerName;
                layerTableRecord.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                layerTable.Add(layerTableRecord);
                transaction.AddNewlyCreatedDBObject(layerTableRecord, true);
            }
        }

        private static BlockTableRecord GetModelSpace(Transaction transaction, Database database)
        {
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write on every call; within one transaction this returns
            // the same object each time.
            return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        /// <summary>
        /// Errors are returned as a single-element array so the result has the same shape as other
        /// error payloads.
        /// </summary>
        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                error = new[] { message }
            });
        }
    }
}
