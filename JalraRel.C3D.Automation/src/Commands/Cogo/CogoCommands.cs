/*
 * Serves requests that list and create Civil 3D COGO points, create and read named point groups,
 * and project existing COGO points onto profile views; each request is answered with a JSON string
 * built by Ok. Values come from the PipeRequest's typed members and from its Data JObject, usually
 * with several key spellings tried in order. Listing reads the current drawing through the
 * caller's transaction, or opens another DWG file read-only in a side database. Projection runs in
 * three phases: a locked transaction resolves points, alignments and profile views and records the
 * ProfileProjection ids that already exist; the native AECCPROJECTOBJECTSTOPROF command then runs
 * while a thread-pool watchdog presses OK on its dialog; a second locked transaction reports only
 * the projections that were not there before. Many Civil 3D members are reached by reflection or
 * dynamic calls inside try/catch, so a missing member silently leaves that step undone instead of
 * failing the request.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using JalraRel.C3D.Automation.Commands.AlignmentCmds;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

namespace JalraRel.C3D.Automation.Commands.Cogo
{
    /// <summary>
    /// Every public method takes the caller's Database, and all but ProjectToProfile also take the
    /// caller's Transaction. ProjectToProfile takes the Document instead, locks it and opens and
    /// commits its own transactions around the native command call.
    /// </summary>
    internal static class CogoCommands
    {
        // ─── COGO point list / create ────────────────────────────────────────

        public static string ListPoints(Transaction tr, Database db, PipeRequest req)
        {
            // Matched in MatchesDescFilter as a case-insensitive substring; a null or whitespace
            // value turns the filter off.
            string descFilter = req.Data?["descriptionFilter"]?.Value<string>();
            // "pointGroupName" wins over "pointGroup"; the chosen name is compared
            // case-insensitively in GetGroupPointIds.
            string groupFilter = req.Data?["pointGroupName"]?.Value<string>()
                              ?? req.Data?["pointGroup"]?.Value<string>();
            // A path to another DWG file; when it is set, the current drawing and tr are not used
            // at all.
            string xrefSource = req.Data?["xrefSource"]?.Value<string>();
            // Defaults to 500 when the request gives no MaxResults. A cap of 0 or less returns an
            // empty list, because the loop breaks before the first add.
            int maxResults = req.MaxResults ?? 500;

            if (!string.IsNullOrWhiteSpace(xrefSource))
                return ListPointsFromFile(xrefSource, descFilter, groupFilter, maxResults);

            var civDoc = CivilDocument.GetCivilDocument(db);
            var list = new List<object>();
            // With no group name, every COGO point in the drawing is walked. A group name that
            // matches no group makes GetGroupPointIds yield nothing, so the reply is success true
            // with count 0.
            var pointIds = string.IsNullOrWhiteSpace(groupFilter)
                ? civDoc.CogoPoints
                : GetGroupPointIds(tr, civDoc, groupFilter);

            foreach (ObjectId ptId in pointIds)
            {
                // The cap is tested before a point is read, so points rejected by the description
                // filter do not count toward it; at most maxResults matching points are returned.
                if (list.Count >= maxResults) break;
                // A point that fails to open or cast is skipped without notice, so count can be
                // lower than the number of ids walked.
                try
                {
                    var pt = (CogoPoint)tr.GetObject(ptId, OpenMode.ForRead);
                    if (!MatchesDescFilter(pt, descFilter)) continue;
                    list.Add(PointToObject(pt));
                }
                catch { }
            }

            // Ok serializes this anonymous object, so its member names become the JSON keys the
            // client reads.
            return Ok(new { success = true, command = "list_cogo_points",
                count = list.Count, maxResults, descriptionFilter = descFilter, points = list });
        }

        private static string ListPointsFromFile(string dwgPath, string descFilter,
            string groupFilter, int maxResults)
        {
            // A missing file is reported as success false rather than thrown.
            if (!File.Exists(dwgPath))
                return Ok(new { success = false, command = "list_cogo_points", error = $"File not found: {dwgPath}" });

            var list = new List<object>();
            try
            {
                // The side database is built with no default drawing and no document and then
                // filled by ReadDwgFile; the using declarations dispose the transaction and the
                // database whenever the try block is left, including by an exception.
                using var opened = new Database(false, true);
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing; the last argument is an empty password.
                opened.ReadDwgFile(dwgPath, FileShare.ReadWrite, false, "");
                using var openedTr = opened.TransactionManager.StartTransaction();
                var civDoc = CivilDocument.GetCivilDocument(opened);
                // The same group resolution as ListPoints, run inside the side database's own
                // transaction.
                var pointIds = string.IsNullOrWhiteSpace(groupFilter)
                    ? civDoc.CogoPoints
                    : GetGroupPointIds(openedTr, civDoc, groupFilter);

                foreach (ObjectId ptId in pointIds)
                {
                    if (list.Count >= maxResults) break;
                    try
                    {
                        var pt = (CogoPoint)openedTr.GetObject(ptId, OpenMode.ForRead);
                        if (!MatchesDescFilter(pt, descFilter)) continue;
                        list.Add(PointToObject(pt));
                    }
                    catch { }
                }
                // Nothing was opened for write, so the commit only closes the transaction.
                openedTr.Commit();
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading the file becomes success false with the
                // exception message; failures on single points are swallowed inside the loop.
                return Ok(new { success = false, command = "list_cogo_points",
                    error = $"Error reading {dwgPath}: {ex.Message}" });
            }

            // The same reply shape as ListPoints, with dwgPath added.
            return Ok(new { success = true, command = "list_cogo_points", dwgPath,
                count = list.Count, maxResults, descriptionFilter = descFilter, points = list });
        }

        /// <summary>
        /// A point passes when the filter occurs, ignoring case, in its raw description, full
        /// description or point name, and a null field counts as empty; for example the filter "mh"
        /// passes a point whose raw description is "MH-12".
        /// </summary>
        private static bool MatchesDescFilter(CogoPoint pt, string descFilter)
        {
            if (string.IsNullOrWhiteSpace(descFilter)) return true;
            return (pt.RawDescription ?? "").IndexOf(descFilter, StringComparison.OrdinalIgnoreCase) >= 0
                || (pt.FullDescription ?? "").IndexOf(descFilter, StringComparison.OrdinalIgnoreCase) >= 0
                || (pt.PointName ?? "").IndexOf(descFilter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the JSON shape shared by both listing paths. Coordinates and northing, easting
        /// and elevation are rounded to three decimals, so 1234.56789 becomes 1234.568. The handle
        /// is written as a hex string, the form CollectCogoMarkers parses back.
        /// </summary>
        private static object PointToObject(CogoPoint pt)
        {
            var loc = pt.Location;
            return new
            {
                number = pt.PointNumber,
                x = Math.Round(loc.X, 3),
                y = Math.Round(loc.Y, 3),
                z = Math.Round(loc.Z, 3),
                northing = Math.Round(pt.Northing, 3),
                easting = Math.Round(pt.Easting, 3),
                elevation = Math.Round(pt.Elevation, 3),
                rawDescription = pt.RawDescription,
                fullDescription = pt.FullDescription,
                pointName = pt.PointName,
                handle = pt.Handle.ToString()
            };
        }

        /// <summary>
        /// Adds one point for each spec from CollectPointSpecs, then writes the description and the
        /// requested number on the opened point. A failure on one point becomes an error or warning
        /// entry and the loop goes on with the next spec.
        /// </summary>
        public static string CreatePoint(Transaction tr, Database db, PipeRequest req)
        {
            var civDoc = CivilDocument.GetCivilDocument(db);
            var specs = CollectPointSpecs(req.Data);
            // Thrown only when neither a points[] array with usable x/y entries nor flat x/y keys
            // were found.
            if (specs.Count == 0)
                throw new Exception("Provide points[] with { x|easting, y|northing, z|elevation?, description|rawDescription?, pointNumber|number? } or flat x/y (or easting/northing) on the request.");

            var results = new List<object>();
            foreach (var spec in specs)
            {
                // X carries x or easting and Y carries y or northing; Z is 0 when no elevation was
                // given.
                var pt3d = new Point3d(spec.X, spec.Y, spec.Z);
                // A null description becomes an empty string before it reaches AddCogoPoint.
                string desc = spec.Description ?? "";
                ObjectId ptId = AddCogoPoint(civDoc, pt3d, desc);
                // AddCogoPoint returns Null when both of its Add calls fail or return no ids; the
                // spec is reported with an error and the rest still run.
                if (ptId.IsNull)
                {
                    results.Add(new
                    {
                        error = "Could not create COGO point",
                        x = spec.X, y = spec.Y, z = spec.Z
                    });
                    continue;
                }

                // Opened for write because RawDescription and PointNumber are assigned below.
                var pt = (CogoPoint)tr.GetObject(ptId, OpenMode.ForWrite);
                // The description is assigned again on the created point; a failure here is
                // ignored and the point keeps whatever Add gave it.
                if (!string.IsNullOrWhiteSpace(desc))
                {
                    try
                    {
                        pt.RawDescription = desc;
                    }
                    catch { }
                }

                // When the number cannot be assigned, the point stays with the number it was
                // created with and is reported as a warning entry.
                if (spec.PointNumber.HasValue)
                {
                    try
                    {
                        pt.PointNumber = spec.PointNumber.Value;
                    }
                    catch (Exception ex)
                    {
                        results.Add(new
                        {
                            warning = $"Created but could not set pointNumber={spec.PointNumber}: {ex.Message}",
                            number = pt.PointNumber,
                            x = spec.X, y = spec.Y, z = spec.Z,
                            rawDescription = desc,
                            handle = pt.Handle.ToString()
                        });
                        continue;
                    }
                }

                // number is read back after any assignment, so it shows the point's actual number.
                results.Add(new
                {
                    number = pt.PointNumber,
                    x = spec.X, y = spec.Y, z = spec.Z,
                    northing = Math.Round(pt.Northing, 3),
                    easting = Math.Round(pt.Easting, 3),
                    elevation = Math.Round(pt.Elevation, 3),
                    rawDescription = desc,
                    handle = pt.Handle.ToString()
                });
            }

            // created equals results.Count, which includes the error and warning entries as well
            // as the clean ones.
            return Ok(new { success = true, command = "create_cogo_point", points = results, created = results.Count });
        }

        // ─── Point projection onto alignment profile (native Civil 3D) ──────

        /// <summary>
        /// Project EXISTING COGO points onto alignment profile views using Civil 3D native
        /// ProfileProjection entities (Project Objects to Profile View — AECCPROJECTOBJECTSTOPROF).
        /// Points must exist in the drawing. AutoCAD CIRCLE/TEXT are never used.
        /// Optionally applies marker (ProjectionStyle) and label (ProjectionLabelStyle) styles.
        /// </summary>
        public static string ProjectToProfile(Document doc, Database db, PipeRequest req)
        {
            // Needed for LockDocument and for the Editor that runs the native command.
            if (doc == null) throw new Exception("No active document.");
            // An empty JObject stands in for missing Data, so the lookups below return null
            // instead of throwing.
            var data      = req.Data ?? new JObject();
            // Largest absolute perpendicular offset a point may have from an alignment;
            // "maxOffsetM" wins over "offsetTolerance", and 5.0 is used when neither is given.
            double maxOffset = data["maxOffsetM"]?.Value<double?>()
                            ?? data["offsetTolerance"]?.Value<double?>()
                            ?? 5.0;
            // When given, a profile view with this name is chosen before any view found by
            // alignment.
            string profileViewName  = data["profileViewName"]?.Value<string>();
            string markerStyleName  = data["markerStyleName"]?.Value<string>()
                                   ?? data["projectionStyleName"]?.Value<string>();
            string labelStyleName   = data["labelStyleName"]?.Value<string>()
                                   ?? data["projectionLabelStyleName"]?.Value<string>();

            // Names come from the typed members and from Data; an empty list ends the request
            // before any transaction is opened.
            var alignmentNames = CollectAlignmentNames(req, data);
            if (alignmentNames.Count == 0)
                throw new Exception("'alignmentName' or 'alignmentNames' is required.");

            var markers = new List<ProjectMarker>();
            // One entry for each alignment that has a profile view and at least one accepted
            // point. The same ProjectMarker objects are shared by every entry, so Station and
            // Offset are overwritten for each alignment in turn.
            var projectedByView = new List<(string alignmentName, ObjectId profileViewId, string viewName,
                                            List<ProjectMarker> pts)>();
            var skipped = new List<object>();
            // Filled inside the first transaction and read again in the second one, after the
            // command has run.
            HashSet<ObjectId> profBefore;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only existing COGO points found by number, handle or points[] entry are used; a
                // request that resolves none is rejected.
                markers = CollectCogoMarkers(tr, db, data);
                if (markers.Count == 0)
                    throw new Exception(
                        "Provide existing COGO pointNumbers[] and/or handles[]. " +
                        "Native projection requires real CogoPoint entities — not ad-hoc XYZ.");

                // Applied before the command runs, so the command reads the styles from the
                // drawing's settings.
                TryApplyProjectObjectsSettings(tr, db, markerStyleName, labelStyleName);

                // A snapshot of the ProfileProjection ids that exist now; the second pass reports
                // only ids not in this set.
                profBefore = CollectProfileProjectionIds(tr, db);

                foreach (string name in alignmentNames)
                {
                    var align = JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.ResolveAlignment(tr, db, name);
                    // A name that does not resolve is logged in skipped and the next alignment is
                    // tried.
                    if (align == null) { skipped.Add(new { alignmentName = name, reason = "alignment_not_found" }); continue; }

                    // Picks the view by preferred name, then by alignment id, then by a view name
                    // that contains the alignment name.
                    var pv = FindProfileViewForAlignment(tr, db, align, name, profileViewName);
                    if (pv == null) { skipped.Add(new { alignmentName = name, reason = "profile_view_not_found" }); continue; }

                    var rows = new List<ProjectMarker>();
                    foreach (var m in markers)
                    {
                        double station = 0, offset = 0;
                        // StationOffset returns the station along the alignment and the signed
                        // perpendicular offset; when it throws, the point is logged as
                        // station_offset_failed for this alignment only.
                        try { align.StationOffset(m.X, m.Y, ref station, ref offset); }
                        catch (Exception ex)
                        {
                            skipped.Add(new { alignmentName = name, pointNumber = m.Number, label = m.Label,
                                              reason = "station_offset_failed", error = ex.Message });
                            continue;
                        }

                        // The sign is ignored: with a limit of 5.0, offsets of -6.2 and 6.2 are
                        // both skipped and 4.9 is kept.
                        if (Math.Abs(offset) > maxOffset)
                        {
                            skipped.Add(new { alignmentName = name, pointNumber = m.Number, label = m.Label,
                                               station = Math.Round(station, 3), offset = Math.Round(offset, 3),
                                               reason = "beyond_maxOffsetM", maxOffsetM = maxOffset });
                            continue;
                        }

                        // A 0.01 tolerance at both ends: for a view running from station 0 to 500,
                        // station 500.008 is kept and 500.02 is skipped.
                        if (station < pv.StationStart - 0.01 || station > pv.StationEnd + 0.01)
                        {
                            skipped.Add(new { alignmentName = name, pointNumber = m.Number, label = m.Label,
                                               station = Math.Round(station, 3), reason = "outside_profile_view_station_range",
                                               viewStart = pv.StationStart, viewEnd = pv.StationEnd });
                            continue;
                        }

                        m.Station = station;
                        m.Offset  = offset;
                        rows.Add(m);
                    }

                    // An alignment with a view but no accepted points is logged once as
                    // no_points_in_range.
                    if (rows.Count == 0)
                    {
                        skipped.Add(new { alignmentName = name, profileViewName = pv.Name, reason = "no_points_in_range" });
                        continue;
                    }

                    // The alignment's own name is stored, so the reply shows the drawing's
                    // spelling and not the requested one.
                    projectedByView.Add((align.Name, pv.ObjectId, pv.Name, rows));
                }

                // The transaction is committed and the lock released before the native command is
                // run below.
                tr.Commit();
            }

            // When no view got any points, the command is never run and the reply carries only the
            // skip reasons.
            if (projectedByView.Count == 0)
                return Ok(new { success = false, command = "project_cogo_to_profile",
                    error = "No COGO points within maxOffsetM of the requested alignment profile views.",
                    skipped, tool = "AECCPROJECTOBJECTSTOPROF" });

            // ── Native Civil 3D: select COGO points (+ profile view), run AECCPROJECTOBJECTSTOPROF ──
            // Workflow: select COGO points → choose profile view when prompted.
            // Non-interactive pipe: implied selection of COGO points, then optional profile view.
            // Project Objects dialog may appear despite FILEDIA=0; we auto-dismiss via Win32 + UIA OK.
            var ed = doc.Editor;
            var projResults = new List<object>();
            var projErrors  = new List<object>();

            // One command run per alignment and profile view pair; the second tuple item is the
            // profile view's ObjectId.
            foreach (var (alignmentName, projectionId, viewName, pts) in projectedByView)
            {
                // Ids are de-duplicated again before they are handed to the command as a
                // selection.
                var cogoIds = pts
                    .Select(p => p.Id)
                    .Where(id => !id.IsNull)
                    .Distinct()
                    .ToArray();
                if (cogoIds.Length == 0) continue;

                try
                {
                    // A throw fails only this view; it is recorded in projErrors and the loop goes
                    // on with the next view.
                    RunProjectObjectsToProf(doc, ed, cogoIds, projectionId);
                    projResults.Add(new
                    {
                        alignmentName,
                        profileViewName = viewName,
                        profileViewHandle = projectionId.Handle.ToString(),
                        pointNumbers = pts.Select(p => p.Number).ToArray(),
                        handles = pts.Select(p => p.Handle).ToArray(),
                        cogoPointCount = cogoIds.Length,
                        tool = "AECCPROJECTOBJECTSTOPROF"
                    });
                }
                catch (System.Exception cmdEx)
                {
                    projErrors.Add(new
                    {
                        alignmentName,
                        profileViewName = viewName,
                        error = cmdEx.Message,
                        inner = cmdEx.InnerException?.Message
                    });
                }
            }

            // A second locked transaction, opened after every command run, finds the projection
            // entities they produced.
            var projectionIds = new List<object>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The scan is repeated; any ProfileProjection id that was not in the first
                // snapshot is reported, whichever command run made it.
                foreach (var id in CollectProfileProjectionIds(tr, db))
                {
                    if (profBefore.Contains(id)) continue;
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead);
                        string srcHandle = null;
                        try
                        {
                            // The source property name is not known at compile time; the first of
                            // these three names that exists on the entity is read, and the handle
                            // stays null when none exists or none holds a valid id.
                            var prop = ent.GetType().GetProperty("SourceId")
                                    ?? ent.GetType().GetProperty("SourceEntityId")
                                    ?? ent.GetType().GetProperty("ProjectionSourceId");
                            if (prop?.GetValue(ent) is ObjectId src && !src.IsNull) srcHandle = src.Handle.ToString();
                        }
                        catch { }

                        if (!string.IsNullOrWhiteSpace(labelStyleName))
                        {
                            var parentId = FindProfileViewIdForProjection(tr, db, id);
                            TryCreateProjectionLabel(tr, db, id, parentId, labelStyleName);
                        }

                        // objectClass is the managed type name of the opened entity.
                        projectionIds.Add(new
                        {
                            handle = id.Handle.ToString(),
                            objectClass = ent.GetType().Name,
                            sourceEntityHandle = srcHandle
                        });
                    }
                    catch { }
                }
                tr.Commit();
            }

            // Counts accepted points per view and sums them, so a point in range of two alignments
            // counts twice; this is the number of points sent to the command, not of entities
            // found afterwards.
            int totalProjected = projectedByView.Sum(w => w.pts.Count);
            // Success needs at least one view run without a throw, plus either no failed view or
            // at least one new projection entity; for example, one good run, one failed run and
            // three new entities give true, while the same runs with no new entities give false.
            return Ok(new
            {
                success = (projResults.Count > 0 && projErrors.Count == 0)
                          || (projResults.Count > 0 && projectionIds.Count > 0),
                command = "project_cogo_to_profile",
                projectionTool = "AECCPROJECTOBJECTSTOPROF",
                projectionToolNote = "Native Civil 3D Project Objects to Profile View (ProfileProjection). Not AutoCAD CIRCLE/TEXT.",
                insertApi = "No Create API for ProfileProjection. Style dialog auto-dismissed via Win32 BM_CLICK/IDOK + UI Automation OK; ESC watchdog at 12s prevents pipe hang.",
                results = projResults,
                projectionEntities = projectionIds,
                skipped,
                projectionErrors = projErrors,
                totalProjected,
                projectionEntityCount = projectionIds.Count,
                maxOffsetM = maxOffset,
                markerStyleName,
                labelStyleName
            });
        }

        // ─── COGO point group (saved/named, via PointGroup.GetPointNumbers) ─

        /// <summary>
        /// Create or update a named Civil 3D point group. Same name = same group.
        /// Members are set by point numbers when given, otherwise by description match.
        /// </summary>
        public static string CreatePointGroup(Transaction tr, Database db, PipeRequest req)
        {
            // "name" wins over "groupName"; when both are missing, the throw expression ends the
            // request.
            string name = req.Data?["name"]?.Value<string>()
                       ?? req.Data?["groupName"]?.Value<string>()
                       ?? throw new Exception("'name' or 'groupName' is required.");

            // Both match strings fall back to "query" and then to "*", so a single query value
            // fills both.
            string descFilter = req.Data?["descriptionFilter"]?.Value<string>()
                             ?? req.Data?["query"]?.Value<string>() ?? "*";
            string rawFilter = req.Data?["rawDescriptionFilter"]?.Value<string>()
                            ?? req.Data?["query"]?.Value<string>() ?? "*";

            var civDoc = CivilDocument.GetCivilDocument(db);
            ObjectId groupId = ObjectId.Null;
            // Group names are compared ignoring case, and the first match is reused, so sending
            // the same name again updates that group.
            foreach (ObjectId id in civDoc.PointGroups)
            {
                var pg0 = (PointGroup)tr.GetObject(id, OpenMode.ForRead);
                if (string.Equals(pg0.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    groupId = id;
                    break;
                }
            }

            // No match: a new group with this name is added to the drawing.
            if (groupId.IsNull)
                groupId = civDoc.PointGroups.Add(name);

            var pg = (PointGroup)tr.GetObject(groupId, OpenMode.ForWrite);

            // The typed PointNumbers member wins over a pointNumbers array in Data.
            int[] pointNumbers = req.PointNumbers;
            if (pointNumbers == null)
                pointNumbers = (req.Data?["pointNumbers"] as JArray)?.ToObject<int[]>();

            bool included = false;
            if (pointNumbers != null && pointNumbers.Length > 0)
            {
                try
                {
                    // The first of these three properties that exists is read, and its value is
                    // handled as dynamic so member names are resolved only at run time.
                    var qsObj = pg.GetType().GetProperty("QueryBuilder")
                             ?? pg.GetType().GetProperty("StandardQuerySettings")
                             ?? pg.GetType().GetProperty("Query");
                    dynamic qs = qsObj?.GetValue(pg);
                    if (qs != null)
                    {
                        // Numbers are joined into one comma list; for example 3, 7 and 12 become
                        // "3,7,12".
                        string numStr = string.Join(",", pointNumbers.Select(n => n.ToString()));
                        // Each of the three attempts runs on its own; included becomes true once
                        // any of them succeeds, and later attempts still run.
                        try { qs.IncludeNumbers = numStr; included = true; } catch { }
                        try { qs.IncludePointNumbers = numStr; included = true; } catch { }
                        try
                        {
                            // GetType here is resolved at run time on the dynamic value, and the
                            // first method found is called with the same comma list.
                            var mtd = qs.GetType().GetMethod("SetIncludeNumbers") ?? qs.GetType().GetMethod("SetIncludePoints");
                            if (mtd != null)
                            {
                                mtd.Invoke(qs, new object[] { numStr });
                                included = true;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // The description query is applied only when no numbers were given, so the numbers
            // and the description filter are never both applied.
            bool described = false;
            if (pointNumbers == null || pointNumbers.Length == 0)
            {
                try
                {
                    // The same three property names as above, tried in a different order.
                    var settingsObj = pg.GetType().GetProperty("StandardQuerySettings")
                                   ?? pg.GetType().GetProperty("QueryBuilder")
                                   ?? pg.GetType().GetProperty("Query");
                    if (settingsObj != null)
                    {
                        dynamic qs = settingsObj.GetValue(pg);
                        // described becomes true if either match string could be set; the flag
                        // assignments that follow are not counted.
                        try { qs.FullDescriptionMatchString = descFilter; described = true; } catch { }
                        try { qs.RawDescriptionMatchString = rawFilter; described = true; } catch { }
                        try { qs.UseRawDescriptionMatch = true; } catch { }
                        try { qs.UseFullDescriptionMatch = true; } catch { }
                        try { qs.IncludeRawDescriptionMatch = true; } catch { }
                    }
                }
                catch { }
            }
            // Thrown when neither the number path nor the description path took effect. A group
            // added above stays in the caller's transaction, so whether it is kept depends on the
            // caller.
            if (!included && !described)
                throw new Exception($"Point group '{name}': its query could not be set.");

            // Update is called directly and then once more by reflection; failures in either call
            // are ignored.
            try { pg.Update(); } catch { }
            try { pg.GetType().GetMethod("Update", BindingFlags.Public | BindingFlags.Instance)?.Invoke(pg, null); } catch { }

            // Members are read after the update, so the reply reports the group as it now stands.
            var numbers = GetPointNumbers(pg);
            // The includedViaTaskType key carries the included flag from the number path.
            return Ok(new { success = true, command = "create_point_group",
                name = pg.Name, handle = pg.Handle.ToString(),
                pointCount = numbers.Length,
                pointNumbers = numbers,
                includedViaTaskType = included
            });
        }

        /// <summary>
        /// Returns the first group whose name matches ignoring case, with its member numbers; a
        /// missing name or an unknown group throws.
        /// </summary>
        public static string GetPointGroup(Transaction tr, Database db, PipeRequest req)
        {
            string name = req.Data?["name"]?.Value<string>()
                       ?? throw new Exception("'name' is required.");

            var civDoc = CivilDocument.GetCivilDocument(db);
            foreach (ObjectId id in civDoc.PointGroups)
            {
                var pg = (PointGroup)tr.GetObject(id, OpenMode.ForRead);
                if (string.Equals(pg.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    var nums = GetPointNumbers(pg);
                    return Ok(new { success = true, command = "get_point_group",
                        name = pg.Name, handle = pg.Handle.ToString(),
                        pointCount = nums.Length, pointNumbers = nums });
                }
            }
            throw new Exception($"Point group '{name}' not found.");
        }

        /// <summary>
        /// Groups that cannot be read are left out, so count can be less than the number of groups
        /// in the drawing.
        /// </summary>
        public static string ListPointGroups(Transaction tr, Database db, PipeRequest req)
        {
            var civDoc = CivilDocument.GetCivilDocument(db);
            var list = new List<object>();
            foreach (ObjectId id in civDoc.PointGroups)
            {
                try
                {
                    var pg = (PointGroup)tr.GetObject(id, OpenMode.ForRead);
                    var nums = GetPointNumbers(pg);
                    list.Add(new { name = pg.Name, handle = pg.Handle.ToString(), pointCount = nums.Length });
                }
                catch { /* skip unreadable group */ }
            }
            return Ok(new { success = true, command = "list_point_groups", count = list.Count, groups = list });
        }

        // ─── Point specs / alignment markers ───────────────────────────────

        private sealed class PointSpec
        {
            /// <summary>
            /// X is easting and Y northing as read by TryReadXY; Z is 0 when no elevation was
            /// given, and a null PointNumber leaves the number Add assigned.
            /// </summary>
            public double X;
            public double Y;
            public double Z;
            public string Description;
            public uint? PointNumber;
        }

        private sealed class ProjectMarker
        {
            /// <summary>
            /// Id feeds the command selection; Handle is echoed in the reply as the hex string of
            /// the point's handle.
            /// </summary>
            public ObjectId Id;
            public string Handle;
            public double X;
            public double Y;
            public double Z;
            /// <summary>
            /// The raw description, else the point name, else "P" followed by the number, such as
            /// "P42".
            /// </summary>
            public string Label;
            public uint? Number;
            /// <summary>
            /// Set by ProjectToProfile for each alignment the point is accepted on, so they hold
            /// the values of the last such alignment.
            /// </summary>
            public double Station;
            public double Offset;
        }
        /// <summary>
        /// A non-empty points[] array wins: its entries are read and the flat keys are ignored,
        /// even when every entry lacks x/y and the list ends up empty. An empty or missing array
        /// falls through to the flat form.
        /// </summary>
        private static List<PointSpec> CollectPointSpecs(JObject data)
        {
            var specs = new List<PointSpec>();
            if (data == null) return specs;

            var arr = data["points"] as JArray;
            if (arr != null && arr.Count > 0)
            {
                foreach (var token in arr)
                {
                    if (token == null) continue;
                    var jo = token as JObject ?? JObject.FromObject(token);
                    // An entry without both an x and a y value is skipped silently.
                    if (!TryReadXY(jo, out var x, out var y)) continue;
                    specs.Add(new PointSpec
                    {
                        X = x, Y = y,
                        Z = ReadElev(jo),
                        Description = ReadDesc(jo),
                        PointNumber = ReadPointNumber(jo),
                    });
                }
                return specs;
            }

            // The flat form yields at most one spec.
            if (TryReadXY(data, out var fx, out var fy))
            {
                specs.Add(new PointSpec
                {
                    X = fx, Y = fy,
                    Z = ReadElev(data),
                    Description = ReadDesc(data),
                    PointNumber = ReadPointNumber(data),
                });
            }
            return specs;
        }

        /// <summary>
        /// The order of the result is the order alignments are processed in: the typed list first,
        /// then Data's alignmentNames array, then the single name. The later two sources skip names
        /// already present, ignoring case, and whitespace-only names are dropped.
        /// </summary>
        private static List<string> CollectAlignmentNames(PipeRequest req, JObject data)
        {
            var names = new List<string>();
            if (req.AlignmentNames != null)
                foreach (var n in req.AlignmentNames)
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim());

            var arr = data["alignmentNames"] as JArray;
            if (arr != null)
            {
                foreach (var t in arr)
                {
                    var n = t?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(n) && !names.Contains(n, StringComparer.OrdinalIgnoreCase))
                        names.Add(n.Trim());
                }
            }

            var single = req.AlignmentName ?? data["alignmentName"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(single) && !names.Contains(single, StringComparer.OrdinalIgnoreCase))
                names.Add(single.Trim());

            return names;
        }

        /// <summary>Existing COGO points only — by pointNumber, handle, or explicit points with pointNumber.</summary>
        private static List<ProjectMarker> CollectCogoMarkers(Transaction tr, Database db, JObject data)
        {
            // seen is shared by all three sources below, so a point named both by number and by
            // handle yields one marker.
            var markers = new List<ProjectMarker>();
            var seen = new HashSet<ObjectId>();

            void AddPt(ObjectId ptId)
            {
                // A null id or one already seen is ignored; a point that fails to open or cast is
                // dropped silently.
                if (ptId.IsNull || !seen.Add(ptId)) return;
                try
                {
                    var p = (CogoPoint)tr.GetObject(ptId, OpenMode.ForRead);
                    // X and Y come from Location; Z comes from the point's Elevation.
                    var loc = p.Location;
                    markers.Add(new ProjectMarker
                    {
                        Id = ptId,
                        Handle = ptId.Handle.ToString(),
                        X = loc.X,
                        Y = loc.Y,
                        Z = p.Elevation,
                        Number = p.PointNumber,
                        Label = !string.IsNullOrWhiteSpace(p.RawDescription)
                               ? p.RawDescription
                               : !string.IsNullOrWhiteSpace(p.PointName)
                                   ? p.PointName
                                   : $"P{p.PointNumber}",
                    });
                }
                catch { }
            }

            var civDoc = CivilDocument.GetCivilDocument(db);

            var nums = data["pointNumbers"] as JArray;
            if (nums != null)
            {
                // The lookup method is found by reflection; when it does not exist, the
                // pointNumbers array is ignored.
                var m = civDoc.CogoPoints.GetType().GetMethod("GetPointByPointNumber");
                if (m != null)
                {
                    foreach (var t in nums)
                    {
                        if (t == null) continue;
                        // Integer tokens are converted from long and string tokens are parsed;
                        // anything else, or a value of 0, is skipped because 0 marks "no number"
                        // here.
                        uint pn = t.Type == JTokenType.Integer ? (uint)t.Value<long>()
                                : uint.TryParse(t.Value<string>(), out var u) ? u : 0;
                        if (pn == 0) continue;
                        try { AddPt((ObjectId)m.Invoke(civDoc.CogoPoints, new object[] { pn })); }
                        catch { }
                    }
                }
            }

            // "handles" is read first and "pointHandles" only when it is absent.
            var handles = data["handles"] as JArray ?? data["pointHandles"] as JArray;
            if (handles != null)
            {
                foreach (var t in handles)
                {
                    var h = t?.Value<string>();
                    if (string.IsNullOrWhiteSpace(h)) continue;
                    try
                    {
                        // Handles are parsed as hex, so "2A3F" becomes 10815. A handle unknown to
                        // the database is skipped; an object that is not a COGO point fails the
                        // cast in AddPt and is dropped.
                        var handle = new Handle(Convert.ToInt64(h.Trim(), 16));
                        if (db.TryGetObjectId(handle, out var oid)) AddPt(oid);
                    }
                    catch { }
                }
            }

            // Entries of points[] count only through their point number; their coordinates are not
            // used here.
            var points = data["points"] as JArray;
            if (points != null)
            {
                var m = civDoc.CogoPoints.GetType().GetMethod("GetPointByPointNumber");
                if (m != null)
                {
                    foreach (var t in points)
                    {
                        if (t == null) continue;
                        uint? pn = ReadPointNumber(t as JObject ?? JObject.FromObject(t));
                        if (pn == null) continue;
                        try { AddPt((ObjectId)m.Invoke(civDoc.CogoPoints, new object[] { pn.Value })); }
                        catch { }
                    }
                }
            }

            // Markers are in the order found: numbers, then handles, then points[] entries.
            return markers;
        }

        /// <summary>
        /// Walks every block table record and keeps ids whose runtime class name contains
        /// "ProfileProjection" but not "Label", without opening the objects.
        /// </summary>
        private static HashSet<ObjectId> CollectProfileProjectionIds(Transaction tr, Database db)
        {
            var set = new HashSet<ObjectId>();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    try
                    {
                        var cls = id.ObjectClass?.Name ?? "";
                        if (cls.IndexOf("ProfileProjection", StringComparison.OrdinalIgnoreCase) >= 0
                            && cls.IndexOf("Label", StringComparison.OrdinalIgnoreCase) < 0)
                            set.Add(id);
                    }
                    catch { }
                }
            }
            return set;
        }
        /// <summary>
        /// Run a native Civil 3D command block while a background watchdog auto-dismisses the
        /// AECCPROJECTOBJECTSTOPROF Project Objects dialog (Win32 WM_COMMAND IDOK, BM_CLICK on OK button,
        /// UI Automation Invoke). After timeoutMs, if still running, posts ESC to AutoCAD to dismiss native UI.
        /// </summary>
        private static void RunWithProjectDialogDismiss(Action commandBody, int timeoutMs = 12000)
        {
            // Set by the finally below; the watchdog loop stops when it sees it set.
            var finished = new ManualResetEventSlim(false);
            int dismissed = 0;

            // The watchdog polls every 120 ms on a thread-pool thread while the command body runs
            // on the calling thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    int start = Environment.TickCount;
                    while (!finished.IsSet)
                    {
                        if (TryDismissProjectObjectsDialog())
                            Interlocked.Exchange(ref dismissed, 1);
                        // Once timeoutMs has passed while the body is still running, ESC is posted
                        // a single time and the watchdog ends; with the default of 12000 this
                        // happens after about 12 seconds.
                        if (Environment.TickCount - start > timeoutMs)
                        {
                            PostEscapeToAcad();
                            break;
                        }
                        Thread.Sleep(120);
                    }
                }
                catch { }
            });

            try
            {
                // Editor.Command runs synchronously, so the body returns only when the command
                // ends, and the watchdog presses OK on the dialog in the meantime.
                commandBody();
            }
            finally
            {
                // Stops the watchdog even when the body throws; the exception still reaches
                // RunProjectObjectsToProf, which then tries its next form.
                finished.Set();
            }

            Thread.Sleep(50);
        }

        /// <summary>
        /// Returns true when a matching dialog was found and an OK was sent to it; enumeration
        /// stops at the first such dialog.
        /// </summary>
        private static bool TryDismissProjectObjectsDialog()
        {
            bool clicked = false;
            EnumWindows((hWnd, _) =>
            {
                // The callback returns true to go on to the next top-level window.
                if (!IsWindowVisible(hWnd)) return true;
                string title = GetWindowTitle(hWnd);
                if (string.IsNullOrEmpty(title)) return true;
                bool isProjectDlg =
                    title.IndexOf("Project Object", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("Project Objects", StringComparison.OrdinalIgnoreCase) >= 0
                    || (title.IndexOf("Profile View", StringComparison.OrdinalIgnoreCase) >= 0
                        && title.IndexOf("Project", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!isProjectDlg) return true;

                try { SetForegroundWindow(hWnd); } catch { }

                // Looks for a child whose class contains "Button" and whose caption is OK with any
                // ampersand removed, so "&OK" also matches; SendMessage delivers BM_CLICK and
                // waits, and returning false stops the child search.
                EnumChildWindows(hWnd, (child, __) =>
                {
                    string ct = GetWindowTitle(child);
                    string cls = GetWindowClass(child);
                    bool isBtn = cls != null && cls.IndexOf("Button", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isOk = !string.IsNullOrEmpty(ct)
                        && (ct.Equals("OK", StringComparison.OrdinalIgnoreCase)
                            || ct.Equals("&OK", StringComparison.OrdinalIgnoreCase)
                            || ct.Replace("&", "").Equals("OK", StringComparison.OrdinalIgnoreCase));
                    if (isBtn && isOk)
                    {
                        SendMessage(child, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                        clicked = true;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);

                // No OK button child was found: the OK command id and an Enter key press are
                // posted to the dialog instead.
                if (!clicked)
                {
                    PostMessage(hWnd, WM_COMMAND, new IntPtr(IDOK), IntPtr.Zero);
                    PostMessage(hWnd, WM_KEYDOWN, new IntPtr(VK_RETURN), IntPtr.Zero);
                    clicked = true;
                }

                // UI Automation fallback — invoke OK by name on dialog subtree
                try
                {
                    // Runs even after a click was already sent; the first descendant whose
                    // automation name is "OK" is invoked if it supports the Invoke pattern.
                    var root = AutomationElement.FromHandle(hWnd);
                    var okBtn = root?.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.NameProperty, "OK"));
                    if (okBtn != null && okBtn.TryGetCurrentPattern(InvokePattern.Pattern, out var pat))
                    {
                        if (pat is InvokePattern ip) { ip.Invoke(); clicked = true; }
                    }
                }
                catch { }
                // clicked is true at this point whenever a dialog matched, so returning its
                // negation ends the enumeration after the first matching dialog.
                return !clicked;
            }, IntPtr.Zero);

            // When no dialog matched, nothing is posted to the AutoCAD main window, so the active
            // prompt is left alone.
            return clicked;
        }

        /// <summary>
        /// Called once at the timeout: two ESC keys go to the main window to back out of nested
        /// prompts, then ESC and WM_CLOSE go to every visible window, other than the main window,
        /// whose title looks like the Project Objects dialog.
        /// </summary>
        private static void PostEscapeToAcad()
        {
            IntPtr acadHwnd = IntPtr.Zero;
            try
            {
                // If reading the main window fails, acadHwnd stays zero and no window is excluded
                // from the title scan below.
                var mainHwnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                acadHwnd = mainHwnd;
                if (mainHwnd != IntPtr.Zero)
                {
                    PostMessage(mainHwnd, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    PostMessage(mainHwnd, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                }
            }
            catch { }

            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                string title = GetWindowTitle(hWnd);
                // This title test matches the dismiss test, and the AutoCAD main window is never
                // closed.
                if (title != null && hWnd != acadHwnd
                    && (title.IndexOf("Project Object", StringComparison.OrdinalIgnoreCase) >= 0
                        || (title.IndexOf("Profile View", StringComparison.OrdinalIgnoreCase) >= 0
                            && title.IndexOf("Project", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    PostMessage(hWnd, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Reads up to 511 characters of the window text; a window with no text gives an empty
        /// string, not null.
        /// </summary>
        private static string GetWindowTitle(IntPtr hWnd)
        {
            var sb = new StringBuilder(512);
            GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// Reads the window class name into a 256-character buffer.
        /// </summary>
        private static string GetWindowClass(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// Native AECCPROJECTOBJECTSTOPROF. Tries implied selection of the COGO points first,
        /// then explicit selection sets, then one point at a time.
        /// </summary>
        private static void RunProjectObjectsToProf(Document doc, Editor ed, ObjectId[] cogoIds, ObjectId profileViewId)
        {
            // Only the values that could be read are restored in the finally, so a variable whose
            // read failed keeps the 0 set below.
            object oldCmddia = null, oldFiledia = null, oldCmdEcho = null;
            try
            {
                try { oldCmddia = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDDIA"); } catch { }
                try { oldFiledia = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("FILEDIA"); } catch { }
                try { oldCmdEcho = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDECHO"); } catch { }
                // Dialogs and command echo are turned off for the whole fallback chain.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDDIA", 0); } catch { }
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FILEDIA", 0); } catch { }
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDECHO", 0); } catch { }

                Exception lastEx = null;

                // 1) Preload COGO points as command-selection while running AECCPROJECTOBJECTSTOPROF
                // 2) If rejected, pass explicit selection set as object 1
                // 3) Fallback: one point at a time (still native AECCPROJECTOBJECTSTOPROF)
                try
                {
                    // First form: the COGO points are put in the implied selection and the profile
                    // view id is the command's only argument.
                    ed.SetImpliedSelection(cogoIds);
                    RunWithProjectDialogDismiss(() =>
                    {
                        ed.Command("_.AECCPROJECTOBJECTSTOPROF", profileViewId);
                    }, 12000);
                    // Returning from inside the try still runs the finally, which restores the
                    // system variables.
                    return;
                }
                catch (System.Exception ex1) { lastEx = ex1; }

                try
                {
                    // Second form: the implied selection is cleared, the points go in as a
                    // selection set, an empty string ends that selection, and the view follows as
                    // its own selection set.
                    var cogoSs = SelectionSet.FromObjectIds(cogoIds);
                    var pvSs = SelectionSet.FromObjectIds(new[] { profileViewId });
                    ed.SetImpliedSelection(Array.Empty<ObjectId>());
                    RunWithProjectDialogDismiss(() =>
                    {
                        ed.Command("_.AECCPROJECTOBJECTSTOPROF", cogoSs, "", pvSs);
                    }, 12000);
                    return;
                }
                catch (System.Exception ex2) { lastEx = ex2; }

                try
                {
                    // Third form: one command run per point. A throw on any point abandons the
                    // rest, and points already projected by earlier runs stay in the drawing.
                    foreach (var one in cogoIds)
                    {
                        ed.SetImpliedSelection(Array.Empty<ObjectId>());
                        RunWithProjectDialogDismiss(() =>
                        {
                            ed.Command("_.AECCPROJECTOBJECTSTOPROF", one, "", profileViewId);
                        }, 12000);
                    }
                    return;
                }
                catch (System.Exception ex3) { lastEx = ex3; }

                // The exception of the last form tried is rethrown, and ProjectToProfile records
                // it for this view.
                throw lastEx ?? new Exception(
                    "AECCPROJECTOBJECTSTOPROF failed. If Civil 3D shows a Project Objects dialog, press ESC then retry.");
            }
            finally
            {
                try { if (oldCmddia != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDDIA", oldCmddia); } catch { }
                try { if (oldFiledia != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FILEDIA", oldFiledia); } catch { }
                try { if (oldCmdEcho != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDECHO", oldCmdEcho); } catch { }
            }
        }

        /// <summary>Best-effort apply named marker + label styles on Project Objects to Profile View.</summary>
        private static void TryApplyProjectObjectsSettings(Transaction tr, Database db,
            string markerStyleName, string labelStyleName)
        {
            // Nothing is changed when both style names are blank.
            if (string.IsNullOrWhiteSpace(markerStyleName) && string.IsNullOrWhiteSpace(labelStyleName))
                return;
            try
            {
                var root = CivilDocument.GetCivilDocument(db).Settings;
                // Finds the open generic GetSettings method on the settings root, to be closed
                // over the settings type found below.
                var miGeneric = root.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "GetSettings" && m.IsGenericMethodDefinition);
                if (miGeneric == null) return;

                Type settingsType = null;
                // The settings type is searched by full name in every loaded assembly, and the
                // first assembly that has it is used.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        settingsType = asm.GetType("Autodesk.Civil.Settings.SettingsCmdProjectObjectsToProf");
                        if (settingsType != null) break;
                    }
                    catch { }
                }
                if (settingsType == null) return;

                var generic = miGeneric.MakeGenericMethod(settingsType);
                dynamic settings = generic.Invoke(root, null);
                if (settings == null) return;

                try
                {
                    // Three property names are tried for each style kind, each on its own; a name
                    // that does not exist throws inside the dynamic call and is ignored, so the
                    // method never reports which names took effect.
                    var styles = settings.Styles;
                    if (!string.IsNullOrWhiteSpace(markerStyleName))
                    {
                        try { styles.ProjectionStyle.Value = markerStyleName; } catch { }
                        try { styles.PointStyle.Value = markerStyleName; } catch { }
                        try { styles.MarkerStyle.Value = markerStyleName; } catch { }
                    }
                    if (!string.IsNullOrWhiteSpace(labelStyleName))
                    {
                        try { styles.ProjectionLabelStyle.Value = labelStyleName; } catch { }
                        try { styles.PointLabelStyle.Value = labelStyleName; } catch { }
                        try { styles.ProfileProjectionLabelStyle.Value = labelStyleName; } catch { }
                    }
                }
                catch { }
            }
            catch { /* settings best-effort */ }
        }

        private static ObjectId FindProfileViewIdForProjection(Transaction tr, Database db, ObjectId projectionId)
        {
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns at once when either id is null or no label style name is given.
        /// </summary>
        private static void TryCreateProjectionLabel(Transaction tr, Database db,
            ObjectId projectionId, ObjectId profileViewId, string labelStyleName)
        {
            if (projectionId.IsNull || profileViewId.IsNull || string.IsNullOrWhiteSpace(labelStyleName))
                return;
            try
            {
                var labelStyleId = FindLabelStyleId(tr, db, labelStyleName);
                if (labelStyleId.IsNull) return;

                // A public static Create taking three ObjectIds is looked up by reflection; when
                // no such overload exists, nothing is invoked.
                var createM = typeof(ProfileProjectionLabel).GetMethod(
                    "Create",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(ObjectId), typeof(ObjectId), typeof(ObjectId) },
                    null);
                createM?.Invoke(null, new object[] { profileViewId, projectionId, labelStyleId });
            }
            catch { }
        }

        /// <summary>
        /// Searches three style containers on the Styles root. For each container, every public
        /// property whose value is a non-string sequence is walked, each ObjectId in it is opened,
        /// and its Name is compared with styleName ignoring case; the first match wins and Null
        /// means none was found.
        /// </summary>
        private static ObjectId FindLabelStyleId(Transaction tr, Database db, string styleName)
        {
            try
            {
                var root = CivilDocument.GetCivilDocument(db).Styles;
                foreach (var containerName in new[] { "LabelStyles", "ProfileViewLabelStyles", "ProjectionLabelStyles" })
                {
                    try
                    {
                        var container = root.GetType().GetProperty(containerName)?.GetValue(root);
                        if (container == null) continue;

                        foreach (var prop in container.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        {
                            object val = null;
                            try { val = prop.GetValue(container); } catch { continue; }

                            // Strings are excluded because a string is itself a sequence of
                            // characters.
                            if (val is not IEnumerable enumerable || val is string) continue;
                            foreach (var item in enumerable)
                            {
                                try
                                {
                                    if (item is not ObjectId oid) continue;
                                    var obj = tr.GetObject(oid, OpenMode.ForRead);
                                    string n = obj.GetType().GetProperty("Name")?.GetValue(obj) as string;
                                    if (string.Equals(n, styleName, StringComparison.OrdinalIgnoreCase))
                                        return oid;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Both values are required, and the keys may be mixed, such as x with northing. The
        /// JObject indexer is case-sensitive, so both spellings are listed; a value that cannot
        /// convert to double throws out of this method.
        /// </summary>
        private static bool TryReadXY(JObject jo, out double x, out double y)
        {
            x = y = 0;
            if (jo == null) return false;
            var jx = jo["x"] ?? jo["easting"] ?? jo["Easting"];
            var jy = jo["y"] ?? jo["northing"] ?? jo["Northing"];
            if (jx == null || jy == null) return false;
            x = jx.Value<double>();
            y = jy.Value<double>();
            return true;
        }

        /// <summary>
        /// Defaults to 0 when none of the elevation keys is present.
        /// </summary>
        private static double ReadElev(JObject jo)
        {
            if (jo == null) return 0;
            var jz = jo["z"] ?? jo["elevation"] ?? jo["Elevation"];
            return jz == null ? 0 : jz.Value<double>();
        }

        /// <summary>
        /// Keys are tried in order: description, rawDescription, label, then name; null when none
        /// is present.
        /// </summary>
        private static string ReadDesc(JObject jo)
        {
            if (jo == null) return null;
            return jo["description"]?.Value<string>()
                ?? jo["rawDescription"]?.Value<string>()
                ?? jo["label"]?.Value<string>()
                ?? jo["name"]?.Value<string>();
        }

        /// <summary>
        /// Keys are tried in order: pointNumber, number, point. An explicit JSON null gives null,
        /// an integer is converted, and a string is parsed, so "12" gives 12 while "abc" or 12.5
        /// give null.
        /// </summary>
        private static uint? ReadPointNumber(JObject jo)
        {
            if (jo == null) return null;
            var jn = jo["pointNumber"] ?? jo["number"] ?? jo["point"];
            if (jn == null || jn.Type == JTokenType.Null) return null;
            if (jn.Type == JTokenType.Integer) return (uint)jn.Value<long>();
            if (uint.TryParse(jn.Value<string>(), out var u)) return u;
            return null;
        }
        /// <summary>
        /// Adds the point with a description first; if that call throws, it retries with the
        /// overload that takes no description. The first created id is returned, or Null when
        /// neither call produced one.
        /// </summary>
        private static ObjectId AddCogoPoint(CivilDocument civDoc, Point3d pt3d, string desc)
        {
            var pts = new Point3dCollection(new[] { pt3d });
            try
            {
                var ids = civDoc.CogoPoints.Add(pts, desc ?? "", true);
                if (ids != null && ids.Count > 0) return ids[0];
            }
            catch
            {
                try
                {
                    var ids = civDoc.CogoPoints.Add(pts, true);
                    if (ids != null && ids.Count > 0) return ids[0];
                }
                catch { }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Walks every block table record for profile view entities, found by class name and then
        /// by cast. The preferred name wins, then the first view whose AlignmentId equals this
        /// alignment, then the first view whose name contains the alignment name; a view picked by
        /// the preferred name is used even when it belongs to another alignment.
        /// </summary>
        private static ProfileView FindProfileViewForAlignment(Transaction tr, Database db,
            Autodesk.Civil.DatabaseServices.Alignment align, string alignName, string preferredName)
        {
            ProfileView named = null;
            ProfileView byAlign = null;
            ProfileView byName = null;

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    try
                    {
                        string cls = id.ObjectClass?.Name ?? "";
                        if (!cls.Contains("AeccDbProfileView") && !cls.Contains("AeccDbGraphProfile")) continue;

                        if (tr.GetObject(id, OpenMode.ForRead) is not ProfileView pv) continue;

                        // Every view with the preferred name overwrites named, so the last one
                        // walked is kept.
                        if (!string.IsNullOrWhiteSpace(preferredName)
                            && string.Equals(pv.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                        {
                            named = pv;
                        }

                        try
                        {
                            if (pv.AlignmentId == align.ObjectId)
                                byAlign = byAlign ?? pv;
                        }
                        catch { }

                        if (byName == null && !string.IsNullOrWhiteSpace(alignName)
                            && pv.Name?.IndexOf(alignName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            byName = pv;
                        }
                    }
                    catch { }
                }
            }

            return named ?? byAlign ?? byName;
        }

        /// <summary>
        /// Tries a parameterless GetPointNumbers method, then a PointNumbers or Numbers property,
        /// all by reflection; any failure gives an empty array, so an unreadable group reports zero
        /// points.
        /// </summary>
        private static uint[] GetPointNumbers(PointGroup pg)
        {
            try
            {
                var m = pg.GetType().GetMethod("GetPointNumbers", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m != null) return (uint[])m.Invoke(pg, null);

                var p = pg.GetType().GetProperty("PointNumbers") ?? pg.GetType().GetProperty("Numbers");
                if (p != null) return (uint[])p.GetValue(pg);
            }
            catch { }
            return Array.Empty<uint>();
        }

        /// <summary>Resolves CogoPoint ObjectIds for a named point group.</summary>
        private static IEnumerable<ObjectId> GetGroupPointIds(Transaction tr, CivilDocument civDoc, string groupName)
        {
            foreach (ObjectId id in civDoc.PointGroups)
            {
                var pg = (PointGroup)tr.GetObject(id, OpenMode.ForRead);
                if (!string.Equals(pg.Name, groupName, StringComparison.OrdinalIgnoreCase)) continue;

                var getM = civDoc.CogoPoints.GetType().GetMethod("GetPointByPointNumber");
                foreach (uint pn in GetPointNumbers(pg))
                {
                    ObjectId ptId = ObjectId.Null;
                    if (getM != null)
                    {
                        try { ptId = (ObjectId)getM.Invoke(civDoc.CogoPoints, new object[] { pn }); }
                        catch { }
                    }
                    if (!ptId.IsNull) yield return ptId;
                }
                break;
            }
        }

        // ─── JSON helper ─────────────────────────────────────────────────────

        private static string Ok(object data) => JsonConvert.SerializeObject(data);

        // ─── Win32 dialog auto-dismiss (Project Objects after native command) ─

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Each callback returns true to go on to the next window and false to stop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// CharSet.Unicode makes the call fill the StringBuilder with wide characters.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// PostMessage queues the message and returns at once; SendMessage below waits until the
        /// target window has handled it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The standard Win32 values for these window messages, the Escape and Enter virtual keys,
        /// and the OK command id.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_COMMAND = 0x0111;
        private const uint BM_CLICK = 0x00F5;
        private const uint WM_KEYDOWN = 0x0100;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_RETURN = 0x0D;
        private const int IDOK = 1;
    }
}
