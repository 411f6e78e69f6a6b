/*
 * Builds a Civil 3D alignment from a JSON point list carried in a PipeRequest. The points are
 * ordered in one of three ways: by station along an optional reference alignment, in input order,
 * or by SortByPrincipalDirection. With a reference, points sampled along it before and after the
 * survey stretch are added around the ordered points. The combined list becomes a model-space
 * polyline, from which TryCreateAlignmentFromPolyline makes the alignment. If that returns a null
 * id, TryCreateAlignment makes one and straight fixed lines between consecutive points are added
 * by reflection. All work runs in the caller's transaction, and the outcome and collected warnings
 * are returned through Ok.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        /// <summary>
        /// Throws when the name or points are missing or fewer than two points are given; if both
        /// creation paths fail, it returns a result with success false instead of throwing.
        /// </summary>
        public static string CreateFromCogoPoints(
            Transaction tr, Database db, PipeRequest req)
        {
            string name        = req.Data?["alignmentName"]?.Value<string>()
                                 ?? throw new Exception("'alignmentName' is required.");
            string refLayer_key = req.Data?["referenceAlignment"]?.Value<string>();
            string layer       = req.Data?["layer"]?.Value<string>() ?? "C-ROAD-CNTR";
            bool   keepPline   = req.Data?["keepPolyline"]?.Value<bool>()     ?? false;
            bool   preserveOrder = req.Data?["preservePointOrder"]?.Value<bool>() ?? false;
            // A zero or negative step is replaced with 20, because the sampling loops below
            // advance by step and would never end at zero.
            double step        = req.Data?["sampleStep"]?.Value<double>() ?? 20.0;
            if (step <= 0) step = 20.0;

            var pts_raw = req.Data?["points"] as JArray
                ?? throw new Exception("'points' array [{x,y,z?},...] is required.");

            // Parse input points — accept x/y or easting/northing, z/elevation optional
            var inputPts = new List<(double E, double N, double Z)>();
            foreach (JToken pt in pts_raw)
            {
                // When both are present, "x" wins over "easting" (and "y" over "northing"); a
                // point with neither key throws and aborts the whole request.
                double E = (double)(pt["x"] ?? pt["easting"]
                    ?? throw new Exception("Each point needs 'x' (or 'easting')."));
                double N = (double)(pt["y"] ?? pt["northing"]
                    ?? throw new Exception("Each point needs 'y' (or 'northing')."));
                // Elevation defaults to 0 and is carried along, but only E and N reach the
                // polyline and alignment geometry.
                double Z = (double?)(pt["z"] ?? pt["elevation"]) ?? 0.0;
                inputPts.Add((E, N, Z));
            }
            // Checked before any sorting, so at least two parsed points always enter the ordering
            // step.
            if (inputPts.Count < 2) throw new Exception("Need at least 2 points.");

            var warnings = new List<string>();

            // ---- Step 1: look up reference alignment for survey section + sort --
            Alignment refAl = null;
            List<(double, double, double)> sortedPts;
            double surveyStartSta = 0, surveyEndSta = 0;

            if (!string.IsNullOrWhiteSpace(refLayer_key))
            {
                refAl = ResolveAlignment(tr, db, refLayer_key)
                    ?? throw new Exception($"Reference alignment '{refLayer_key}' not found.");

                // Sort input points by station along reference
                var stationPairs = new List<(double sta, double E, double N, double Z)>();
                foreach (var (E, N, Z) in inputPts)
                {
                    double sta = 0, off = 0;
                    // A point the reference cannot station gets double.MaxValue, so it sorts last
                    // and is dropped by the RemoveAll below.
                    try { refAl.StationOffset(E, N, ref sta, ref off); }
                    catch { sta = double.MaxValue; }
                    stationPairs.Add((sta, E, N, Z));
                }
                stationPairs.Sort((a, b) => a.sta.CompareTo(b.sta));
                stationPairs.RemoveAll(t => t.sta >= double.MaxValue);
                sortedPts    = stationPairs.ConvertAll(t => (t.E, t.N, t.Z));
                // The survey stretch runs from the lowest to the highest station among the kept
                // points.
                surveyStartSta = stationPairs.First().sta;
                surveyEndSta   = stationPairs.Last().sta;
                warnings.Add($"Survey section: sta {surveyStartSta:F1} → {surveyEndSta:F1} on {refLayer_key}");
            }
            else if (preserveOrder)
            {
                sortedPts = inputPts;
                warnings.Add("preservePointOrder=true — using input points[] order.");
            }
            else
            {
                // Used only when no reference is named and input order is not requested.
                sortedPts = SortByPrincipalDirection(inputPts);
            }

            // ---- Step 2: sample prefix points from reference ---------------------
            var combinedPts = new List<(double E, double N, double Z)>();

            if (refAl != null)
            {
                double refStart = refAl.StartingStation;
                // Stops a full step short of the survey start, so the last sample lies at least
                // one step before it. Example: start 0, step 20, survey start 95 gives samples 0,
                // 20, 40, 60, and 80 is rejected because 80 is not below 75.
                for (double s = refStart; s < surveyStartSta - step; s += step)
                {
                    double E = 0, N = 0;
                    // Samples the reference's centreline (offset 0) with elevation 0; a station
                    // that throws is skipped silently.
                    try { refAl.PointLocation(s, 0.0, ref E, ref N); combinedPts.Add((E, N, 0)); }
                    catch { }
                }
                double peE = 0, peN = 0;
                // Adds the exact reference point at the survey start so the prefix meets the
                // survey points there.
                try { refAl.PointLocation(surveyStartSta, 0, ref peE, ref peN); combinedPts.Add((peE, peN, 0)); }
                catch { }
                warnings.Add($"Prefix: {combinedPts.Count} points from sta {refStart:F1}");
            }

            // Index of the first survey point, used at the end to count suffix points.
            int surveyStart2 = combinedPts.Count;
            combinedPts.AddRange(sortedPts);
            warnings.Add($"Survey: {sortedPts.Count} CL points added");

            if (refAl != null)
            {
                double pmE = 0, pmN = 0;
                try { refAl.PointLocation(surveyEndSta, 0, ref pmE, ref pmN); combinedPts.Add((pmE, pmN, 0)); }
                catch { }
                double refEnd = refAl.EndingStation;
                // Resumes one step past the survey end and includes the ending station when it
                // falls on a step. Example: end 300, step 20, reference end 400 gives samples 320
                // through 400.
                for (double s = surveyEndSta + step; s <= refEnd; s += step)
                {
                    double E = 0, N = 0;
                    try { refAl.PointLocation(s, 0.0, ref E, ref N); combinedPts.Add((E, N, 0)); }
                    catch { }
                }
                // The count includes the point added at the survey end station as well as the
                // sampled points.
                warnings.Add($"Suffix: {combinedPts.Count - surveyStart2 - sortedPts.Count} points to sta {refEnd:F1}");
            }

            // Ensures the polyline gets at least two vertices.
            if (combinedPts.Count < 2) throw new Exception("Combined point list is empty.");

            // Called before the polyline is created with this layer name.
            EnsureLayer(db, tr, layer);

            // ---- Step 3: create construction-line Polyline -----------------------
            var pline = new Polyline { Layer = layer };
            for (int i = 0; i < combinedPts.Count; i++)
                pline.AddVertexAt(i, new Point2d(combinedPts[i].E, combinedPts[i].N), 0, 0, 0);

            // Model space is reached through the block table and opened for write to append the
            // polyline.
            var ms = (BlockTableRecord)tr.GetObject(
                ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);
            ms.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);

            // Captured after the polyline joins the database, so both refer to the stored entity;
            // the handle is reported only when the polyline is kept.
            ObjectId plineId     = pline.ObjectId;
            string   plineHandle = pline.Handle.ToString();

            // ---- Step 4: gather C3D styles and create Alignment from polyline ----
            var doc       = CivilDocument.GetCivilDocument(db);
            // Both ids stay null when a style collection is empty or reading them throws, and are
            // passed on as they are.
            ObjectId styleId = ObjectId.Null, lsId = ObjectId.Null;
            try
            {
                if (doc.Styles.AlignmentStyles.Count > 0)
                    styleId = doc.Styles.AlignmentStyles[0];
                var lblSets = doc.Styles.LabelSetStyles.AlignmentLabelSetStyles;
                if (lblSets.Count > 0)
                    lsId = lblSets[0];
            }
            catch { }

            // ---- Step 4a: try creating the alignment from the polyline -----------
            var alId = TryCreateAlignmentFromPolyline(doc, plineId, name, layer, styleId, lsId, warnings);

            // ---- Step 4b: if that failed, create the alignment directly + rebuild entities --
            if (alId.IsNull)
            {
                // Fallback path, taken only when creating the alignment from the polyline produced
                // no id.
                alId = TryCreateAlignment(db, doc, name, layer, styleId, lsId, warnings);

                // If alignment was created, rebuild entities from the polyline points
                // with a fixed line per segment.
                if (!alId.IsNull)
                {
                    var alObj = (Alignment)tr.GetObject(alId, OpenMode.ForWrite);
                    var entities = alObj.Entities;

                    // Enumerate AlignmentEntityCollection methods for diagnostic
                    var eType    = entities.GetType();
                    // Lists every public AddFixed or AddLine method and its parameter types in the
                    // warnings, so the caller can see which overloads exist.
                    var addMethods = eType.GetMethods(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Where(m => m.Name.Contains("AddFixed") || m.Name.Contains("AddLine"))
                        .ToArray();
                    warnings.Add("AlignmentEntityCollection.AddFixed* methods: " +
                        string.Join(" | ", addMethods.Select(m =>
                            $"{m.Name}({string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name))})")));

                    // Try AddFixedLine with (Point3d,Point3d) or (Point2d,Point2d) or (double x4)
                    var addLine = eType.GetMethod("AddFixedLine",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, new[] { typeof(Autodesk.AutoCAD.Geometry.Point3d),
                                      typeof(Autodesk.AutoCAD.Geometry.Point3d) }, null)
                        ?? eType.GetMethod("AddFixedLine",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                            null, new[] { typeof(Autodesk.AutoCAD.Geometry.Point2d),
                                          typeof(Autodesk.AutoCAD.Geometry.Point2d) }, null)
                        ?? eType.GetMethod("AddFixedLine",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                            null, new[] { typeof(double), typeof(double), typeof(double), typeof(double) }, null);

                    // With no exact AddFixedLine overload, the first listed method is used; unless
                    // its parameters match one of the three shapes handled below, the segment loop
                    // exits at once with nothing added.
                    if (addLine == null)
                    {
                        warnings.Add("AddFixedLine(Point2d,Point2d) and (double×4) not found — trying first available overload.");
                        addLine = addMethods.FirstOrDefault();
                    }

                    if (addLine == null)
                    {
                        warnings.Add("No AddLine method found on AlignmentEntityCollection.");
                    }
                    else
                    {
                        warnings.Add($"Using: {addLine.Name}({string.Join(",", addLine.GetParameters().Select(p => p.ParameterType.Name))})");
                        int added = 0, errs = 0;
                        var lp = addLine.GetParameters();

                        // One segment per consecutive pair, so n combined points give n-1
                        // segments, in list order.
                        for (int i = 0; i < combinedPts.Count - 1; i++)
                        {
                            var p0 = combinedPts[i];
                            var p1 = combinedPts[i + 1];
                            try
                            {
                                object[] args;
                                // The argument form follows the chosen method's first parameter
                                // type or parameter count; Point3d arguments get Z 0.
                                if (lp.Length == 2 && lp[0].ParameterType == typeof(Autodesk.AutoCAD.Geometry.Point3d))
                                    args = new object[] { new Autodesk.AutoCAD.Geometry.Point3d(p0.E, p0.N, 0),
                                                          new Autodesk.AutoCAD.Geometry.Point3d(p1.E, p1.N, 0) };
                                else if (lp.Length == 2 && lp[0].ParameterType == typeof(Autodesk.AutoCAD.Geometry.Point2d))
                                    args = new object[] { new Autodesk.AutoCAD.Geometry.Point2d(p0.E, p0.N),
                                                          new Autodesk.AutoCAD.Geometry.Point2d(p1.E, p1.N) };
                                else if (lp.Length == 4)
                                    args = new object[] { p0.E, p0.N, p1.E, p1.N };
                                else break;

                                addLine.Invoke(entities, args);
                                added++;
                            }
                            catch (Exception lineEx)
                            {
                                errs++;
                                // Invoke wraps the method's own exception, so the inner message is
                                // preferred; only the first failure is recorded.
                                if (errs == 1) warnings.Add($"AddFixedLine[{i}] first error: {lineEx.InnerException?.Message ?? lineEx.Message}");
                                // After the sixth failure the remaining segments are not tried.
                                if (errs > 5) break;  // stop flooding warnings
                            }
                        }
                        warnings.Add($"AddFixedLine result: {added} added, {errs} failed of {combinedPts.Count - 1} segments.");
                    }
                }
            }

            // Reached when both the polyline path and the fallback returned a null id.
            if (alId.IsNull)
                return Ok(new
                {
                    success  = false,
                    action   = "create_alignment_from_cogo_points",
                    reason   = "Alignment.Create failed",
                    warnings
                });

            // The polyline is erased unless keepPolyline is set; it is opened for write first if
            // needed, and any failure to erase is ignored.
            if (!keepPline)
            {
                try { if (!pline.IsWriteEnabled) pline.UpgradeOpen(); pline.Erase(); } catch { }
            }

            // In the result, "handle" carries the alignment name and "dbHandle" the database
            // handle; survey stations stay 0 when no reference was used.
            var al = (Alignment)tr.GetObject(alId, OpenMode.ForRead);
            return Ok(new
            {
                success            = true,
                action             = "create_alignment_from_cogo_points",
                handle             = al.Name,
                dbHandle           = al.Handle.ToString(),
                totalLength_m      = System.Math.Round(al.Length, 3),
                startingStation    = al.StartingStation,
                endingStation      = al.EndingStation,
                pointsUsed         = combinedPts.Count,
                principalPoints    = sortedPts.Count,
                surveyStartStation = System.Math.Round(surveyStartSta, 2),
                surveyEndStation   = System.Math.Round(surveyEndSta, 2),
                sortMethod         = refLayer_key ?? "principal_direction",
                polylineHandle     = keepPline ? plineHandle : null,
                warnings
            });
        }
    }
}
