/*
 * Serves pipe requests that read and write Civil 3D COGO points and point groups, returning
 * results as JSON strings and throwing when required input is missing. The listing, creation and
 * point-group entry points work inside a transaction the caller supplies, while the
 * external-drawing listing and the profile projection open their own. Projection runs in three
 * phases. First, one transaction resolves points, alignments and profile views and snapshots the
 * existing ProfileProjection objects. Next, the native AECCPROJECTOBJECTSTOPROF command runs per
 * alignment while a background watchdog accepts its dialog through Win32 messages and UI
 * Automation; finally, a second transaction diffs the projections to report what was created. Many
 * Civil 3D members are reached by reflection or dynamic calls, and most failures there are
 * swallowed so that defaults apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AlignmentExport;
using AlignmentTools;

namespace ProfileTools
{
    /// <summary>
    /// Has no mutable fields, so each request is served only from its arguments and the drawing.
    /// </summary>
    internal static class CivilPointTools
    {
        /// <summary>
        /// Callback shape for EnumWindows and EnumChildWindows; enumeration continues while the
        /// callback returns true and stops at the first false.
        /// </summary>
        private delegate bool WindowEnumProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Win32 user32 imports used by the dialog watchdog to find the project-objects dialog,
        /// read window titles and class names, and post or send messages to it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowEnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, WindowEnumProc callback, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder sb, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder sb, int maxCount);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Win32 message ids, virtual-key codes and the IDOK command id, posted to dialogs and the
        /// main window when accepting or cancelling the projection dialog.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_COMMAND = 0x0111;
        private const uint WM_KEYDOWN = 0x0100;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_RETURN = 0x0D;
        private const uint BM_CLICK = 0x00F5;
        private const int IDOK = 1;

        /// <summary>
        /// Reads the optional description filter, point group and xref source from req.Data, then
        /// returns up to maxPts serialized points; when xrefSource is given, the work moves to that
        /// DWG and no point in the active drawing is read.
        /// </summary>
        public static string ListCogoPoints(Transaction tr, Database db, PipeRequest req)
        {
            var args = req.Data;
            // The ?. chain lets a missing Data object yield null for every argument instead of
            // throwing. pointGroupName wins over pointGroup when both are present.
            string? descFilter = (string?)args?["descriptionFilter"];
            string? pgName = (string?)args?["pointGroupName"] ?? (string?)args?["pointGroup"];
            string? xrefSrc = (string?)args?["xrefSource"];
            // The limit counts points that passed the description filter, not points examined;
            // with no MaxResults, at most 500 are returned.
            int maxPts = req.MaxResults ?? 500;

            // Cross-drawing path: if xrefSource provided, open the referenced DWG
            // and enumerate COGO points there.
            if (!string.IsNullOrWhiteSpace(xrefSrc))
            {
                return ListCogoPointsFromExternalDwg(xrefSrc!, descFilter, pgName, maxPts);
            }

            var civilDoc = CivilDocument.GetCivilDocument(db);
            var pts = new List<object?>();

            // GetPointGroupMembers is an iterator, so an unknown group name throws only when the
            // foreach below starts enumerating. Because that foreach sits outside the per-point
            // try, the exception leaves this method.
            IEnumerable<ObjectId> pool;
            if (!string.IsNullOrWhiteSpace(pgName))
            {
                pool = GetPointGroupMembers(tr, civilDoc, pgName!);
            }
            else
            {
                pool = civilDoc.CogoPoints;
            }

            foreach (ObjectId id in pool)
            {
                // Checked before the next point is opened, so with maxPts 2 the third matching
                // point is never read.
                if (pts.Count >= maxPts) break;
                // A failing open or cast drops only that point; the rest are still listed.
                try
                {
                    var pt = (CogoPoint)tr.GetObject(id, OpenMode.ForRead);
                    if (!MatchDescription(pt, descFilter)) continue;
                    // Only points passing the filter are serialized and counted.
                    pts.Add(SerializeCogoPoint(pt));
                }
                catch { /* skip unreadable */ }
            }

            // count equals the length of points and is at most limit, so count == limit tells the
            // caller the list may be truncated.
            return Json(new { success = true, command = "list_cogo_points",
                              count = pts.Count, limit = maxPts,
                              descriptionFilter = descFilter,
                              points = pts });
        }

        /// <summary>
        /// Runs the same enumeration as ListCogoPoints against a side database loaded from disk,
        /// with its own transaction. Any failure in loading, group lookup or enumeration becomes a
        /// success=false result rather than an exception.
        /// </summary>
        private static string ListCogoPointsFromExternalDwg(string dwgPath, string? descFilter,
                                                            string? pgName, int maxPts)
        {
            // A missing file returns a failure result before any database is created.
            if (!File.Exists(dwgPath))
                return Json(new { success = false, command = "list_cogo_points",
                                  error = $"File not found: {dwgPath}" });

            var pts = new List<object?>();
            try
            {
                // The database is built without a default drawing and without a document. The
                // using declarations unwind in reverse order, so the transaction is disposed
                // before the database.
                using var xdb = new Database(false, true);
                // The share mode lets other processes keep reading and writing the file while it
                // is loaded here.
                xdb.ReadDwgFile(dwgPath, FileShare.ReadWrite, false, "");
                using var xtr = xdb.TransactionManager.StartTransaction();
                var xCivil = CivilDocument.GetCivilDocument(xdb);

                IEnumerable<ObjectId> pool;
                if (!string.IsNullOrWhiteSpace(pgName))
                    pool = GetPointGroupMembers(xtr, xCivil, pgName!);
                else
                    pool = xCivil.CogoPoints;

                // An unknown group name throws here during enumeration; unlike the active-drawing
                // path, the outer catch turns it into an error result.
                foreach (ObjectId id in pool)
                {
                    // Same limit rule as the active-drawing path: only filtered points count
                    // toward maxPts.
                    if (pts.Count >= maxPts) break;
                    try
                    {
                        var pt = (CogoPoint)xtr.GetObject(id, OpenMode.ForRead);
                        if (!MatchDescription(pt, descFilter)) continue;
                        pts.Add(SerializeCogoPoint(pt));
                    }
                    catch { /* skip unreadable */ }
                }
                // Ends the transaction normally; nothing was opened for write.
                xtr.Commit();
            }
            catch (System.Exception ex)
            {
                // The error text carries both the path and the exception message.
                return Json(new { success = false, command = "list_cogo_points",
                                  error = $"Error reading {dwgPath}: {ex.Message}" });
            }

            // source echoes the path, so the caller can tell these points came from the external
            // drawing.
            return Json(new { success = true, command = "list_cogo_points",
                              source = dwgPath,
                              count = pts.Count, limit = maxPts,
                              descriptionFilter = descFilter,
                              points = pts });
        }

        // ==================== create_cogo_point ====================
        // Batch-creates COGO points in the active Civil drawing.
        // Each request provides `points[]` = [{ x|easting, y|northing, z|elevation?,
        // description|rawDescription?, pointNumber|number? }, ...].
        // `pointNumber` is optional; omitting it lets Civil 3D pick the next
        // free number (Civil will reject manually-set numbers that collide).
        public static string CreateCogoPoint(Transaction tr, Database db, PipeRequest req)
        {
            // Each parsed point becomes one entry in results, in request order: an error entry if
            // creation failed, a warning entry if the number could not be set, or a full entry
            // otherwise.
            var civilDoc = CivilDocument.GetCivilDocument(db);
            // Throws before any point is created when nothing parseable is found, for example a
            // points[] whose entries all lack x/easting.
            var requestedPts = GetCreateCogoPointPoints(req.Data);
            if (requestedPts.Count == 0)
                throw new System.Exception("Provide points[] with { x|easting, y|northing, z|elevation?, " +
                    "description|rawDescription?, pointNumber|number? } or flat x/y " +
                    "(or easting/northing) on the request.");

            // results collects all three entry kinds, and count at the end counts all of them.
            var created = new List<object?>();
            foreach (var item in requestedPts)
            {
                // Z is 0 when no z or elevation was supplied.
                var location = new Point3d(item.X, item.Y, item.Z);
                string rawDescription = item.Description ?? "";
                // The description is passed at creation and set again below through
                // RawDescription, which also covers the creation overload that takes no
                // description.
                ObjectId id = CreateCogoPointObject(civilDoc, location, rawDescription);
                if (id.IsNull)
                {
                    // Failed creations keep their requested coordinates so the caller can match
                    // the error to its input.
                    created.Add(new {
                        error = "Could not create COGO point",
                        x = item.X, y = item.Y, z = item.Z
                    });
                    continue;
                }

                var pt = (CogoPoint)tr.GetObject(id, OpenMode.ForWrite);
                if (!string.IsNullOrWhiteSpace(rawDescription))
                {
                    // If this throws, the point keeps whatever description creation gave it.
                    try { pt.RawDescription = rawDescription; }
                    catch { /* default later */ }
                }

                // A requested number is applied after creation, so the point first gets the number
                // Civil 3D assigns and keeps it if the assignment throws. The warning entry then
                // reports that kept number.
                if (item.PointNumber.HasValue)
                {
                    try { pt.PointNumber = item.PointNumber.Value; }
                    catch (System.Exception setEx)
                    {
                        created.Add(new {
                            warning = $"Created but could not set pointNumber={item.PointNumber}: {setEx.Message}",
                            pointNumber = pt.PointNumber,
                            easting = item.X, northing = item.Y, elevation = item.Z,
                            rawDescription = rawDescription,
                            handle = pt.Handle.ToString()
                        });
                        continue;
                    }
                }

                // x/y/z echo the request, while northing/easting/elevation are read back from the
                // point and rounded to 3 decimals, so 10.12345 is reported as 10.123.
                created.Add(new {
                    pointNumber = pt.PointNumber,
                    x = item.X,
                    y = item.Y,
                    z = item.Z,
                    northing = Math.Round(pt.Northing, 3),
                    easting = Math.Round(pt.Easting, 3),
                    elevation = Math.Round(pt.Elevation, 3),
                    rawDescription = rawDescription,
                    handle = pt.Handle.ToString()
                });
            }

            // success is true even when some entries are errors or warnings, so callers must
            // inspect results.
            return Json(new {
                success = true, command = "create_cogo_point",
                results = created, count = created.Count
            });
        }

        // ==================== project_cogo_to_profile ====================
        // Native Civil 3D Project Objects to Profile View: AECCPROJECTOBJECTSTOPROF on existing
        // COGO selections.
        public static string ProjectCogoToProfile(Autodesk.AutoCAD.ApplicationServices.Document doc, Database db, PipeRequest req)
        {
            // Works in three phases. First it resolves and filters points per alignment inside a
            // locked transaction. Then it runs the native command once per alignment after that
            // transaction is committed and the lock released. Last, it diffs ProfileProjection
            // objects against the earlier snapshot in a second transaction.
            if (doc == null)
                throw new System.Exception("No active document.");

            var args = req.Data ?? new JObject();
            // maxOffsetM wins over offsetTolerance; with neither, points up to 5 drawing units off
            // the alignment are kept.
            double tolerance = (double?)args["maxOffsetM"] ?? (double?)args["offsetTolerance"] ?? 5.0;
            string? profileViewName = (string?)args["profileViewName"];
            string? pointStyleName = (string?)args["markerStyleName"] ?? (string?)args["projectionStyleName"];
            string? pointLabelStyleName = (string?)args["labelStyleName"] ?? (string?)args["projectionLabelStyleName"];

            // An empty name list stops the call before the document is locked.
            var alignmentNames = CollectAlignmentNames(req, args);
            if (alignmentNames.Count == 0)
                throw new System.Exception("'alignmentName' or 'alignmentNames' is required.");

            // Declared outside the lock because later phases use it after the first transaction
            // ends.
            var cogoMeta = new List<ProjectedPoint>();
            var projectionQueue = new List<(string alignmentName, ObjectId profileViewId, string profileName, List<ProjectedPoint> pts)>();
            var skipped = new List<object?>();
            // Snapshot of existing projection ids, taken before any command runs, so the second
            // transaction can tell new projections from old ones.
            HashSet<ObjectId> projectionsBefore;

            using (var docLock = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Points are resolved once and reused for every alignment, so the same point can
                // be queued for several alignments.
                cogoMeta = CollectCogoMeta(tr, db, args);
                if (cogoMeta.Count == 0)
                    throw new System.Exception(
                        "Provide existing COGO pointNumbers[] and/or handles[]. " +
                        "Native projection requires real CogoPoint entities — not ad-hoc XYZ.");

                // Styles are written before any command runs.
                ApplyProjectionStyles(tr, db, pointStyleName, pointLabelStyleName);
                projectionsBefore = CollectProjectionObjectIds(tr, db);

                foreach (var alignmentName in alignmentNames)
                {
                    // An alignment that is not found, or that has no matching profile view, is
                    // recorded in skipped without stopping the others.
                    var alignment = AlignmentCommands.FindAlignmentByName(tr, db, alignmentName);
                    if (alignment == null)
                    {
                        skipped.Add(new { alignmentName, reason = "alignment_not_found" });
                        continue;
                    }

                    var profileView = GetProfileView(tr, db, alignment, alignmentName, profileViewName);
                    if (profileView == null)
                    {
                        skipped.Add(new { alignmentName, reason = "profile_view_not_found" });
                        continue;
                    }

                    var inRange = new List<ProjectedPoint>();
                    foreach (var pt in cogoMeta)
                    {
                        double station = 0, offset = 0;
                        try
                        {
                            // AddCogoMeta stores the point's X in Station and its Y in Northing,
                            // so this call projects the plan position onto the alignment. A
                            // throwing call is reported as station_offset_failed and the loop
                            // moves on.
                            alignment.StationOffset(pt.Station, pt.Northing, ref station, ref offset);
                        }
                        catch (System.Exception stEx)
                        {
                            skipped.Add(new {
                                alignmentName,
                                pointNumber = pt.PointNumber,
                                description = pt.Description,
                                reason = "station_offset_failed",
                                error = stEx.Message
                            });
                            continue;
                        }

                        // The sign of the offset only shows the side, so the test uses its
                        // magnitude: with tolerance 5, an offset of -4.2 is kept and 5.3 is
                        // skipped.
                        if (Math.Abs(offset) > tolerance)
                        {
                            skipped.Add(new {
                                alignmentName,
                                pointNumber = pt.PointNumber,
                                description = pt.Description,
                                station = Math.Round(station, 3),
                                offset = Math.Round(offset, 3),
                                reason = "beyond_maxOffsetM",
                                maxOffsetM = tolerance
                            });
                            continue;
                        }

                        // A 0.01 slack admits points just past the view ends. For a view spanning
                        // 100 to 500, station 500.005 is kept and 500.02 is skipped.
                        if (station < profileView.StationStart - 0.01 ||
                            station > profileView.StationEnd + 0.01)
                        {
                            skipped.Add(new {
                                alignmentName,
                                pointNumber = pt.PointNumber,
                                description = pt.Description,
                                station = Math.Round(station, 3),
                                reason = "outside_profile_view_station_range",
                                profileViewStationStart = profileView.StationStart,
                                profileViewStationEnd = profileView.StationEnd
                            });
                            continue;
                        }

                        // These writes go to the ProjectedPoint object shared by all alignments,
                        // so with several alignments it holds the values from the last alignment
                        // that accepted it.
                        pt.ResultStation = station;
                        pt.ResultOffset = offset;
                        inRange.Add(pt);
                    }

                    // An alignment with no accepted point adds one no_points_in_range entry on top
                    // of the per-point reasons.
                    if (inRange.Count == 0)
                    {
                        skipped.Add(new {
                            alignmentName,
                            profileView = profileView.Name,
                            reason = "no_points_in_range"
                        });
                        continue;
                    }

                    // The queue keeps only ids and names, because objects opened by tr cannot be
                    // used after the transaction ends.
                    projectionQueue.Add((alignment.Name, profileView.ObjectId, profileView.Name, inRange));
                }

                tr.Commit();
            }

            // No alignment has anything to project, so the skips are reported without running the
            // command.
            if (projectionQueue.Count == 0)
            {
                return Json(new { success = false, command = "project_cogo_to_profile",
                                  blockedReason = "No COGO points within maxOffsetM of the requested alignment profile views.",
                                  skipped,
                                  nativeApi = "AECCPROJECTOBJECTSTOPROF" });
            }

            var editor = doc.Editor;
            var applied = new List<object?>();
            var failed = new List<object?>();

            foreach (var (alignmentName, profileViewId, profileName, pts) in projectionQueue)
            {
                // Null and duplicate ids are removed before the selection; pointNumbers and
                // pointHandles in the result still list every queued entry.
                var ids = pts.Select(p => p.PointId)
                    .Where(id => !id.IsNull)
                    .Distinct()
                    .ToArray();
                if (ids.Length == 0) continue;

                try
                {
                    // One command run per alignment, each with its own dialog watchdog; an
                    // exception marks only this alignment as failed.
                    InvokeNativeProjectCommandWithCogoSelection(doc, editor, ids, profileViewId);

                    applied.Add(new {
                        alignmentName,
                        profileViewName = profileName,
                        profileViewHandle = profileViewId.Handle.ToString(),
                        pointNumbers = pts.Select(p => p.PointNumber).ToArray(),
                        pointHandles = pts.Select(p => p.Handle).ToArray(),
                        sourceCogoPointCount = ids.Length,
                        nativeApi = "AECCPROJECTOBJECTSTOPROF"
                    });
                }
                catch (System.Exception ex)
                {
                    failed.Add(new { alignmentName, profileViewName = profileName,
                                     error = ex.Message,
                                     innerError = ex.InnerException?.Message });
                }
            }

            var projectionsAfter = new List<object?>();
            // Second lock and transaction, opened after all command runs have returned, so the new
            // projections can be read.
            using (var docLock = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Any projection id missing from the snapshot was created during this call; 4
                // before and 7 after gives 3 entries.
                foreach (var id in CollectProjectionObjectIds(tr, db))
                {
                    if (projectionsBefore.Contains(id)) continue;
                    try
                    {
                        var obj = tr.GetObject(id, OpenMode.ForRead);
                        string? linkedSource = null;
                        try
                        {
                            // The source link is read by reflection across three property names.
                            // If none exists, or the value is not a non-null ObjectId,
                            // sourceCogoPointHandle stays null.
                            var prop = obj.GetType().GetProperty("SourceId")
                                    ?? obj.GetType().GetProperty("SourceEntityId")
                                    ?? obj.GetType().GetProperty("ProjectionSourceId");
                            var srcObj = prop?.GetValue(obj);
                            if (srcObj is ObjectId srcId && !srcId.IsNull)
                                linkedSource = srcId.Handle.ToString();
                        }
                        catch { }

                        // The label step runs only when a label style name was supplied.
                        if (!string.IsNullOrWhiteSpace(pointLabelStyleName))
                            TryApplyProjectionLabel(tr, db, id, ResolveProjectionLabelStyleId(tr, db, id), pointLabelStyleName!);

                        projectionsAfter.Add(new {
                            handle = id.Handle.ToString(),
                            type = obj.GetType().Name,
                            sourceCogoPointHandle = linkedSource
                        });
                    }
                    catch { }
                }
                tr.Commit();
            }

            // Counts queued point entries per alignment, so a point accepted by two alignments
            // counts twice; projectedCreatedCount is the measured count of new projections.
            int totalProjected = projectionQueue.Sum(w => w.pts.Count);
            // For example, applied 2 and failed 0 gives true. Applied 1 and failed 1 with 3 new
            // projections gives true, but with none new it gives false. Applied 0 always gives
            // false.
            return Json(new {
                success = (applied.Count > 0 && failed.Count == 0) ||
                          (applied.Count > 0 && projectionsAfter.Count > 0),
                command = "project_cogo_to_profile",
                nativeApi = "AECCPROJECTOBJECTSTOPROF",
                sdkWarning = "Native Civil 3D Project Objects to Profile View (ProfileProjection). Not AutoCAD CIRCLE/TEXT.",
                apiLimitations = "No Create API for ProfileProjection. Style dialog auto-dismissed via " +
                                 "Win32 BM_CLICK/IDOK + UI Automation OK; ESC watchdog at 12s prevents pipe hang.",
                applied,
                createdProjections = projectionsAfter,
                skipped,
                failed,
                projectedCount = totalProjected,
                projectedCreatedCount = projectionsAfter.Count,
                maxOffsetM = tolerance,
                pointStyleName,
                pointLabelStyleName
            });
        }

        // ==================== native command helpers ====================

        private sealed class PointRecord
        {
            /// <summary>
            /// One parsed point from a create_cogo_point request. PointNumber null means the point
            /// keeps the number Civil 3D assigns.
            /// </summary>
            public double X;
            public double Y;
            public double Z;
            public string? Description;
            public uint? PointNumber;
        }

        /// <summary>
        /// One resolved COGO point carried through projection. Station holds the point's X and
        /// Northing its Y, as read in AddCogoMeta. ResultStation and ResultOffset are filled once
        /// the point passes the offset and range checks.
        /// </summary>
        private sealed class ProjectedPoint
        {
            public ObjectId PointId;
            public string Handle;
            public double Station;
            public double Northing;
            public double Elevation;
            public string Description;
            public uint? PointNumber;
            public double ResultStation;
            public double ResultOffset;
        }

        /// <summary>
        /// State passed by ref through AddCogoMeta. SeenIds makes each ObjectId appear once, even
        /// when a point is named by number, by handle and in points[] at the same time.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PointCollector
        {
            public HashSet<ObjectId> SeenIds;
            public Transaction Transaction;
            public List<ProjectedPoint> Points;
        }

        /// <summary>
        /// Search state passed by ref through ScanProfileViews. Match is an exact view-name hit;
        /// Fallback is a view bound to the alignment or, failing that, one whose name contains
        /// NameFragment.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ProfileViewSearch
        {
            public Transaction Transaction;
            public string? ViewName;
            public ProfileView? Match;
            public Alignment Alignment;
            public ProfileView? Fallback;
            public string NameFragment;
        }

        /// <summary>
        /// Collects names in order: the request list, then args alignmentNames, then the single
        /// alignmentName. Entries are trimmed and blank ones dropped.
        /// </summary>
        private static List<string> CollectAlignmentNames(PipeRequest req, JObject args)
        {
            var names = new List<string>();
            if (req.AlignmentNames != null)
            {
                foreach (var raw in req.AlignmentNames)
                    if (!string.IsNullOrWhiteSpace(raw)) names.Add(raw.Trim());
            }

            var arr = args["alignmentNames"] as JArray;
            if (arr != null)
            {
                foreach (var token in arr)
                {
                    var raw = token?.Value<string>();
                    // Names from args are added only when not already present, compared without
                    // case, so CL-1 and cl-1 yield one entry.
                    if (!string.IsNullOrWhiteSpace(raw) &&
                        !names.Contains(raw!, StringComparer.OrdinalIgnoreCase))
                        names.Add(raw!.Trim());
                }
            }

            // The typed request field wins over args for the single name.
            var single = req.AlignmentName ?? (string?)args["alignmentName"];
            if (!string.IsNullOrWhiteSpace(single) &&
                !names.Contains(single!, StringComparer.OrdinalIgnoreCase))
                names.Add(single!.Trim());

            return names;
        }

        /// <summary>
        /// Gathers COGO points from three inputs in order: pointNumbers, handles, and points[]
        /// entries carrying a point number. Unknown numbers, bad handles and non-COGO objects are
        /// skipped silently.
        /// </summary>
        private static List<ProjectedPoint> CollectCogoMeta(Transaction tr, Database db, JObject args)
        {
            var state = new PointCollector
            {
                Transaction = tr,
                Points = new List<ProjectedPoint>(),
                SeenIds = new HashSet<ObjectId>()
            };
            var civilDoc = CivilDocument.GetCivilDocument(db);

            // The number lookup is found by reflection. If the collection type lacks
            // GetPointByPointNumber, both number-based inputs are ignored and only handles are
            // used.
            var getByNumber = civilDoc.CogoPoints.GetType().GetMethod("GetPointByPointNumber");
            var pointNumberTokens = args["pointNumbers"] as JArray;
            if (pointNumberTokens != null && getByNumber != null)
            {
                foreach (var token in pointNumberTokens)
                {
                    if (token == null) continue;
                    // Integer tokens go through long, and string tokens are parsed. A string that
                    // fails to parse becomes 0, which the next line skips: "12" gives 12, while
                    // "abc" is skipped.
                    uint num = token.Type == JTokenType.Integer
                        ? (uint)token.Value<long>()
                        : uint.TryParse(token.Value<string>(), out var parsed) ? parsed : 0u;
                    if (num == 0) continue;
                    try
                    {
                        var id = (ObjectId)getByNumber.Invoke(civilDoc.CogoPoints, new object[] { num })!;
                        AddCogoMeta(id, ref state);
                    }
                    catch { /* skip missing number */ }
                }
            }

            // handles takes precedence; pointHandles is read only when handles is missing or not
            // an array.
            var handleTokens = args["handles"] as JArray ?? args["pointHandles"] as JArray;
            if (handleTokens != null)
            {
                foreach (var token in handleTokens)
                {
                    var text = token?.Value<string>();
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    try
                    {
                        // Handles are hexadecimal text, so "1A3F" becomes 6719; a malformed string
                        // throws in Convert and lands in the catch.
                        var handle = new Handle(Convert.ToInt64(text.Trim(), 16));
                        if (db.TryGetObjectId(handle, out var id))
                            AddCogoMeta(id, ref state);
                    }
                    catch { /* bad handle */ }
                }
            }

            var genericPoints = args["points"] as JArray;
            if (genericPoints != null && getByNumber != null)
            {
                foreach (var token in genericPoints)
                {
                    if (token == null) continue;
                    // Only entries with a point number contribute; any coordinates in these
                    // entries are not used.
                    var pt = token as JObject ?? JObject.FromObject(token);
                    var num = TryReadPointNumberUInt(pt);
                    if (num == null) continue;
                    try
                    {
                        var id = (ObjectId)getByNumber.Invoke(civilDoc.CogoPoints, new object[] { num.Value })!;
                        AddCogoMeta(id, ref state);
                    }
                    catch { /* skip */ }
                }
            }

            return state.Points;
        }

        /// <summary>
        /// Walks every block table record, including layouts and block definitions. Keeps entities
        /// whose class name contains ProfileProjection but not Label, reading ObjectClass instead
        /// of opening each entity.
        /// </summary>
        private static HashSet<ObjectId> CollectProjectionObjectIds(Transaction tr, Database db)
        {
            var seen = new HashSet<ObjectId>();
            foreach (ObjectId btrId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead))
                {
                    try
                    {
                        string cls = id.ObjectClass?.Name ?? "";
                        if (cls.IndexOf("ProfileProjection", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            cls.IndexOf("Label", StringComparison.OrdinalIgnoreCase) < 0)
                            seen.Add(id);
                    }
                    catch { }
                }
            }
            return seen;
        }

        /// <summary>
        /// SeenIds.Add returns false for a repeat, so a second mention of a point is dropped before
        /// it is opened. An id that is not a CogoPoint fails the cast and is skipped.
        /// </summary>
        private static void AddCogoMeta(ObjectId id, ref PointCollector state)
        {
            if (id.IsNull || !state.SeenIds.Add(id)) return;
            try
            {
                var pt = (CogoPoint)state.Transaction.GetObject(id, OpenMode.ForRead);
                var loc = pt.Location;
                // The description falls back from raw description, to point name, to P plus the
                // number; point 42 with neither text becomes P42.
                state.Points.Add(new ProjectedPoint
                {
                    PointId = id,
                    Handle = id.Handle.ToString(),
                    Station = loc.X,
                    Northing = loc.Y,
                    Elevation = pt.Elevation,
                    PointNumber = pt.PointNumber,
                    Description = !string.IsNullOrWhiteSpace(pt.RawDescription)
                        ? pt.RawDescription
                        : (!string.IsNullOrWhiteSpace(pt.PointName) ? pt.PointName : $"P{pt.PointNumber}")
                });
            }
            catch { }
        }

        /// <summary>
        /// Examines one entity for GetProfileView; any exception ends the examination of that
        /// entity only.
        /// </summary>
        private static void ScanProfileViews(ObjectId id, ref ProfileViewSearch state)
        {
            try
            {
                // The class-name test avoids opening every entity in the drawing.
                var name = id.ObjectClass?.Name ?? "";
                if (!name.Contains("AeccDbProfileView") && !name.Contains("AeccDbGraphProfile"))
                    return;

                var pv = state.Transaction.GetObject(id, OpenMode.ForRead) as ProfileView;
                if (pv == null) return;

                // Exact name match, compared without case; a later view with the same name
                // replaces an earlier one.
                if (!string.IsNullOrWhiteSpace(state.ViewName) &&
                    string.Equals(pv.Name, state.ViewName, StringComparison.OrdinalIgnoreCase))
                    state.Match = pv;

                try
                {
                    // The first view whose AlignmentId equals the alignment's becomes Fallback,
                    // and later bound views leave it in place.
                    if (pv.AlignmentId == state.Alignment.ObjectId &&
                        (state.Fallback == null || state.Fallback.AlignmentId != state.Alignment.ObjectId))
                        state.Fallback = pv;
                }
                catch { }

                // Matching on a name fragment applies only while no fallback exists, so it never
                // replaces a view bound to the alignment that was found earlier in the scan. A
                // view found later by id replaces a name-matched fallback.
                if (state.Fallback == null && !string.IsNullOrWhiteSpace(state.NameFragment))
                {
                    if ((pv.Name?.IndexOf(state.NameFragment, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                        state.Fallback = pv;
                }
            }
            catch { }
        }

        // Civil 3D project-objects dialog is modal via Editor.Command — a watchdog keeps
        // dismissing it so the command pipe never hangs waiting for a response from AutoCAD.
        private static void RunWithDialogWatchdog(Action work, int timeoutMs = 12000)
        {
            // work runs on the calling thread while a thread-pool item polls every 120 ms for the
            // project-objects dialog. Setting done in finally ends the poll whether work returns
            // or throws. If timeoutMs passes before work finishes, the poller forces ESC and
            // stops, and work still returns on its own.
            int dialogSeen = 0;
            using var done = new ManualResetEventSlim(false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                // Elapsed time is the difference of two TickCount readings, which stays correct
                // across the counter's wrap in unchecked arithmetic.
                int spinStart = Environment.TickCount;
                while (!done.IsSet)
                {
                    // At 12000 ms this allows up to about 100 polls before the forced escape.
                    if (TryDismissEscDialogs()) Interlocked.Exchange(ref dialogSeen, 1);
                    if (Environment.TickCount - spinStart > timeoutMs) { ForceEscapeDialogs(); break; }
                    Thread.Sleep(120);
                }
                }
                catch { /* watchdog must never leak exceptions into UI comms */ }
            });

            try { work(); }
            finally { done.Set(); }
            Thread.Sleep(50);
        }

        private static bool TryDismissEscDialogs()
        {
            // Finds the first visible top-level window whose title looks like the project-objects
            // dialog and tries three ways to accept it. closedAny is captured by both callbacks
            // and returned, true once a dialog was handled.
            bool closedAny = false;
            EnumWindows((h, lParam) =>
            {
                if (!IsWindowVisible(h)) return true;
                var title = GetWindowTitle(h);
                if (string.IsNullOrEmpty(title)) return true;

                // Civil 3D Project Objects dialog titles vary by version/locale:
                // "Project Objects to Profile View", "Project Object(s) to Profile View", etc.
                if (title.IndexOf("Project Object", StringComparison.OrdinalIgnoreCase) < 0 &&
                    title.IndexOf("Project Objects", StringComparison.OrdinalIgnoreCase) < 0 &&
                    !(title.IndexOf("Profile View", StringComparison.OrdinalIgnoreCase) >= 0 &&
                      title.IndexOf("Project", StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;

                try { SetForegroundWindow(h); } catch { }
                // Clicks the first child button whose text is OK once ampersands are removed, so
                // &OK matches. Returning false ends the child scan after one click.
                EnumChildWindows(h, (child, childParam) =>
                {
                    var txt = GetWindowTitle(child);
                    var cls = GetClassName(child);
                    bool isBtn = cls != null && !(cls.IndexOf("Button", StringComparison.OrdinalIgnoreCase) < 0);
                    bool isOk = !string.IsNullOrEmpty(txt) &&
                                (txt.Equals("OK", StringComparison.OrdinalIgnoreCase) ||
                                 txt.Equals("&OK", StringComparison.OrdinalIgnoreCase) ||
                                 txt.Replace("&", "").Equals("OK", StringComparison.OrdinalIgnoreCase));
                    if (isBtn && isOk)
                    {
                        SendMessage(child, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                        closedAny = true;
                        return false; // stop enumeration
                    }
                    return true;
                }, IntPtr.Zero);

                // No OK button was found, so IDOK is posted as WM_COMMAND and an Enter key to the
                // window itself. This counts as handled without confirming that the dialog closed.
                if (!closedAny)
                {
                    PostMessage(h, WM_COMMAND, new IntPtr(IDOK), IntPtr.Zero);
                    PostMessage(h, WM_KEYDOWN, new IntPtr(VK_RETURN), IntPtr.Zero);
                    closedAny = true;
                }

                // The UI Automation invoke runs as well, even after a click or post, and reaches
                // any descendant whose Name property is OK.
                try
                {
                    var okButton = AutomationElement.FromHandle(h)?.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.NameProperty, "OK"));
                    if (okButton != null &&
                        okButton.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) &&
                        pattern is InvokePattern invoke)
                    {
                        invoke.Invoke();
                        closedAny = true;
                    }
                }
                catch { }

                // closedAny is true by now for any matching window, so the top-level scan stops at
                // the first matching dialog.
                return !closedAny;
            }, IntPtr.Zero);

            // When no matching window exists, Enter is posted to the AutoCAD main window, so every
            // poll that sees no dialog sends one Enter keystroke there.
            if (!closedAny)
            {
                try { PostMessage(acadApp.MainWindow.Handle, WM_KEYDOWN, new IntPtr(VK_RETURN), IntPtr.Zero); } catch { }
            }

            return closedAny;
        }

        /// <summary>
        /// Used only on timeout. ESC is posted twice to the main window to cancel a nested prompt,
        /// and every other visible window whose title matches the project-objects dialog receives
        /// ESC and WM_CLOSE.
        /// </summary>
        private static void ForceEscapeDialogs()
        {
            // Stays Zero if the main window cannot be read; the exclusion below then excludes no
            // window.
            IntPtr mainHandle = IntPtr.Zero;
            try
            {
                mainHandle = acadApp.MainWindow.Handle;
                if (mainHandle != IntPtr.Zero)
                {
                    PostMessage(mainHandle, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    PostMessage(mainHandle, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                }
            }
            catch { }

            // Only visible top-level windows other than the main window whose title matches the
            // project-objects dialog are sent WM_CLOSE.
            EnumWindows((h, lParam) =>
            {
                if (!IsWindowVisible(h) || h == mainHandle) return true;
                var title = GetWindowTitle(h);
                if (title != null &&
                    (title.IndexOf("Project Object", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (title.IndexOf("Profile View", StringComparison.OrdinalIgnoreCase) >= 0 &&
                      title.IndexOf("Project", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    PostMessage(h, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Reads up to 511 title characters into a 512-character buffer; a window without text
        /// gives an empty string.
        /// </summary>
        private static string GetWindowTitle(IntPtr h)
        {
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// One-parameter overload of the imported GetClassName. Calls with one argument resolve
        /// here, and this body calls the three-argument import.
        /// </summary>
        private static string GetClassName(IntPtr h)
        {
            var sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static void InvokeNativeProjectCommandWithCogoSelection(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            Editor editor,
            ObjectId[] cogoIds,
            ObjectId targetId)
        {
            // Dialog and echo system variables are saved, set to 0, and restored in finally; a
            // variable whose read failed stays null and is not restored.
            object? prevCmdDia = null;
            object? prevFileDia = null;
            object? prevCmdEcho = null;

            try
            {
                try { prevCmdDia = acadApp.GetSystemVariable("CMDDIA"); } catch { }
                try { prevFileDia = acadApp.GetSystemVariable("FILEDIA"); } catch { }
                try { prevCmdEcho = acadApp.GetSystemVariable("CMDECHO"); } catch { }

                try { acadApp.SetSystemVariable("CMDDIA", 0); } catch { }
                try { acadApp.SetSystemVariable("FILEDIA", 0); } catch { }
                try { acadApp.SetSystemVariable("CMDECHO", 0); } catch { }

                // Three call shapes are tried in order, and the first that completes without
                // throwing ends the method. They are: implied selection plus the target id;
                // explicit selection sets with an empty string ending the object prompt; then one
                // command per point.
                System.Exception? lastError = null;

                try
                {
                    // The points are pre-selected as the implied selection before the command
                    // starts.
                    editor.SetImpliedSelection(cogoIds);
                    RunWithDialogWatchdog(
                        () => editor.Command("_.AECCPROJECTOBJECTSTOPROF", targetId), 12000);
                    return;
                }
                catch (System.Exception ex)
                {
                    lastError = ex;
                }

                try
                {
                    var ss = SelectionSet.FromObjectIds(cogoIds);
                    var targetSs = SelectionSet.FromObjectIds(
                        new[] { targetId });
                    // Clears the implied selection so the first attempt's pre-selection does not
                    // feed into this one.
                    editor.SetImpliedSelection(Array.Empty<ObjectId>());
                    RunWithDialogWatchdog(() =>
                        editor.Command("_.AECCPROJECTOBJECTSTOPROF", ss, "", targetSs), 12000);
                    return;
                }
                catch (System.Exception ex)
                {
                    lastError = ex;
                }

                try
                {
                    // If the command throws for one point, the points before it have already been
                    // processed and the rest are not attempted.
                    foreach (var cogoId in cogoIds)
                    {
                        editor.SetImpliedSelection(Array.Empty<ObjectId>());
                        var cid = cogoId;
                        RunWithDialogWatchdog(() =>
                            editor.Command("_.AECCPROJECTOBJECTSTOPROF", cid, "", targetId), 12000);
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    lastError = ex;
                }

                // Rethrows the last attempt's error, so the caller records it in failed.
                throw lastError ?? new System.Exception(
                    "AECCPROJECTOBJECTSTOPROF failed. If Civil 3D shows a Project Objects dialog, press ESC then retry.");
            }
            finally
            {
                // Runs on both return and throw, so the variables always get back their saved
                // values when those were read.
                try { if (prevCmdDia != null) acadApp.SetSystemVariable("CMDDIA", prevCmdDia); } catch { }
                try { if (prevFileDia != null) acadApp.SetSystemVariable("FILEDIA", prevFileDia); } catch { }
                try { if (prevCmdEcho != null) acadApp.SetSystemVariable("CMDECHO", prevCmdEcho); } catch { }
            }
        }

        /// <summary>
        /// Writes style names into the command settings object fetched through the generic
        /// GetSettings method, with a type found by name among loaded assemblies. Returns silently
        /// when no names are given or any lookup fails.
        /// </summary>
        private static void ApplyProjectionStyles(Transaction tr, Database db,
            string? pointStyleName, string? pointLabelStyleName)
        {
            if (string.IsNullOrWhiteSpace(pointStyleName) && string.IsNullOrWhiteSpace(pointLabelStyleName))
                return;

            try
            {
                var civilDoc = CivilDocument.GetCivilDocument(db);
                var settings = civilDoc.Settings;
                var getSettings = settings.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "GetSettings" && m.IsGenericMethodDefinition);
                if (getSettings == null) return;

                // Generic args are concrete Civil 3D settings types; find via loaded assemblies.
                Type? projType = null;
                // Stops at the first assembly that defines the settings type; assemblies that
                // throw on GetType are skipped.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        projType = asm.GetType("Autodesk.Civil.Settings.SettingsCmdProjectObjectsToProf");
                        if (projType != null) break;
                    }
                    catch { }
                }

                if (projType == null) return;

                // Builds GetSettings<T> at runtime for the type found by name, since the type is
                // not referenced at compile time.
                dynamic? projSettings = getSettings.MakeGenericMethod(projType).Invoke(settings, null);
                if (projSettings == null) return;

                // Style assignment varies by Civil 3D version; failures are non-fatal —
                // default project styles apply.
                try
                {
                    // Each candidate property name is tried on its own, so a missing name does not
                    // stop the others, and several may accept the same value.
                    dynamic stylesObj = projSettings.Styles;
                    if (!string.IsNullOrWhiteSpace(pointStyleName))
                    {
                        try { stylesObj.ProjectionStyle.Value = pointStyleName; } catch { }
                        try { stylesObj.PointStyle.Value = pointStyleName; } catch { }
                        try { stylesObj.MarkerStyle.Value = pointStyleName; } catch { }
                    }
                    if (!string.IsNullOrWhiteSpace(pointLabelStyleName))
                    {
                        try { stylesObj.ProjectionLabelStyle.Value = pointLabelStyleName; } catch { }
                        try { stylesObj.PointLabelStyle.Value = pointLabelStyleName; } catch { }
                        try { stylesObj.ProfileProjectionLabelStyle.Value = pointLabelStyleName; } catch { }
                    }
                }
                catch { }
            }
            catch { /* defaults apply */ }
        }

        private static ObjectId ResolveProjectionLabelStyleId(Transaction tr, Database db, ObjectId projectionId)
        {
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns at once when the projection id, the label style id or the name is empty.
        /// Otherwise it resolves the named style, finds a public static Create(ObjectId, ObjectId,
        /// ObjectId) on ProfileProjectionLabel by reflection, and invokes it with labelStyleId,
        /// projectionId and the resolved id in that order. Every failure is ignored.
        /// </summary>
        private static void TryApplyProjectionLabel(Transaction tr, Database db,
            ObjectId projectionId, ObjectId labelStyleId, string labelStyleName)
        {
            if (projectionId.IsNull || labelStyleId.IsNull || string.IsNullOrWhiteSpace(labelStyleName))
                return;
            try
            {
                var resolvedId = ResolveLabelStyleId(tr, db, labelStyleName);
                if (resolvedId.IsNull) return;
                var createM = typeof(ProfileProjectionLabel).GetMethod(
                    "Create",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(ObjectId), typeof(ObjectId), typeof(ObjectId) },
                    null);
                createM?.Invoke(null, new object[] { labelStyleId, projectionId, resolvedId });
            }
            catch { }
        }

        /// <summary>
        /// Searches three possible style roots by property name, then every enumerable public
        /// property of each root, opening ObjectId items and comparing their Name without case. The
        /// first match wins, and ObjectId.Null means nothing matched.
        /// </summary>
        private static ObjectId ResolveLabelStyleId(
            Transaction tr, Database db, string styleName)
        {
            try
            {
                var civilDoc = CivilDocument.GetCivilDocument(db);
                var stylesRoot = civilDoc.Styles;
                foreach (var rootName in new[] { "LabelStyles", "ProfileViewLabelStyles", "ProjectionLabelStyles" })
                {
                    try
                    {
                        object? labelsRoot = stylesRoot.GetType().GetProperty(rootName)?.GetValue(stylesRoot);
                        if (labelsRoot == null) continue;
                        foreach (var prop in labelsRoot.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        {
                            object? coll = null;
                            try { coll = prop.GetValue(labelsRoot); } catch { continue; }
                            // Strings are enumerable but are not style collections, so they are
                            // excluded.
                            if (!(coll is System.Collections.IEnumerable en) || coll is string) continue;
                            foreach (var item in en)
                            {
                                try
                                {
                                    if (item is ObjectId oid)
                                    {
                                        var obj = tr.GetObject(oid, OpenMode.ForRead);
                                        var nm = obj.GetType().GetProperty("Name")?.GetValue(obj) as string;
                                        if (string.Equals(nm, styleName, StringComparison.OrdinalIgnoreCase))
                                            return oid;
                                    }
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
        /// A non-empty points[] is used exclusively and the flat fields are ignored. Entries
        /// without both coordinates are dropped, so a points[] of only incomplete entries yields an
        /// empty list.
        /// </summary>
        private static List<PointRecord> GetCreateCogoPointPoints(JObject? data)
        {
            var result = new List<PointRecord>();
            if (data == null) return result;

            var points = data["points"] as JArray;
            if (points != null && points.Count > 0)
            {
                foreach (var token in points)
                {
                    if (token == null) continue;
                    var pt = token as JObject ?? JObject.FromObject(token);
                    if (TryReadXyPair(pt, out var x, out var y))
                    {
                        result.Add(new PointRecord
                        {
                            X = x,
                            Y = y,
                            Z = TryReadElevation(pt),
                            Description = TryReadDescription(pt),
                            PointNumber = TryReadPointNumberUInt(pt)
                        });
                    }
                }
                return result;
            }

            // Flat form: one point read from the request object itself.
            if (TryReadXyPair(data, out var flatX, out var flatY))
            {
                result.Add(new PointRecord
                {
                    X = flatX,
                    Y = flatY,
                    Z = TryReadElevation(data),
                    Description = TryReadDescription(data),
                    PointNumber = TryReadPointNumberUInt(data)
                });
            }
            return result;
        }

        /// <summary>
        /// Key precedence is x, easting, Easting for X and y, northing, Northing for Y. A numeric
        /// string such as "12.5" converts, while a non-numeric one throws out of
        /// Value&lt;double&gt; and aborts the whole request.
        /// </summary>
        private static bool TryReadXyPair(JObject? pt, out double x, out double y)
        {
            x = y = 0;
            if (pt == null) return false;
            var xTok = pt["x"] ?? pt["easting"] ?? pt["Easting"];
            var yTok = pt["y"] ?? pt["northing"] ?? pt["Northing"];
            if (xTok == null || yTok == null) return false;
            x = xTok.Value<double>();
            y = yTok.Value<double>();
            return true;
        }

        /// <summary>
        /// A missing z/elevation gives 0, so points without a height land at elevation 0.
        /// </summary>
        private static double TryReadElevation(JObject? pt)
        {
            if (pt == null) return 0;
            var z = pt["z"] ?? pt["elevation"] ?? pt["Elevation"];
            return z != null ? z.Value<double>() : 0;
        }

        /// <summary>
        /// The first key present wins, in the order description, rawDescription, label, name.
        /// </summary>
        private static string? TryReadDescription(JObject? pt)
        {
            if (pt == null) return null;
            return pt["description"]?.Value<string>()
                ?? pt["rawDescription"]?.Value<string>()
                ?? pt["label"]?.Value<string>()
                ?? pt["name"]?.Value<string>();
        }

        /// <summary>
        /// Reads pointNumber, number or point. JSON null yields null, integers pass through long,
        /// and strings must parse as an unsigned integer: "15" gives 15 while "15.0" gives null.
        /// </summary>
        private static uint? TryReadPointNumberUInt(JObject? pt)
        {
            if (pt == null) return null;
            var token = pt["pointNumber"] ?? pt["number"] ?? pt["point"];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer) return (uint)token.Value<long>();
            if (uint.TryParse(token.Value<string>(), out var u)) return u;
            return null;
        }

        /// <summary>
        /// Tries the Add overload with a description first and falls back to the one without only
        /// when the first throws; an empty result from the first is not retried. ObjectId.Null
        /// tells the caller that creation failed.
        /// </summary>
        private static ObjectId CreateCogoPointObject(
            CivilDocument civilDoc, Point3d location, string rawDescription)
        {
            var pts = new Point3dCollection(new Point3d[] { location });
            try
            {
                var idsWithDesc = civilDoc.CogoPoints.Add(pts, rawDescription ?? "", true);
                if (idsWithDesc != null && idsWithDesc.Count > 0) return idsWithDesc[0];
            }
            catch
            {
                try
                {
                    var ids = civilDoc.CogoPoints.Add(pts, true);
                    if (ids != null && ids.Count > 0) return ids[0];
                }
                catch { /* API shape mismatch */ }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Scans every block table record for profile views. An exact profileViewName match is
        /// preferred, then the fallback chosen in ScanProfileViews; null means neither was found.
        /// </summary>
        private static ProfileView? GetProfileView(Transaction tr, Database db,
            Alignment alignment, string alignmentName, string? profileViewName)
        {
            var state = new ProfileViewSearch
            {
                Transaction = tr,
                ViewName = profileViewName,
                Alignment = alignment,
                NameFragment = alignmentName
            };

            foreach (ObjectId btrId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead))
                    ScanProfileViews(id, ref state);
            }

            return state.Match ?? state.Fallback;
        }

        /// <summary>
        /// Reads member numbers through whichever API the group type exposes: a parameterless
        /// GetPointNumbers method, else a PointNumbers or Numbers property. Any failure or absence
        /// yields an empty array, so callers report zero members instead of throwing.
        /// </summary>
        private static uint[] GetPointGroupNumbers(PointGroup pg)
        {
            try
            {
                var m = pg.GetType().GetMethod("GetPointNumbers",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, System.Type.EmptyTypes, null);
                if (m != null)
                    return (uint[])m.Invoke(pg, null)!;

                var p = pg.GetType().GetProperty("PointNumbers")
                     ?? pg.GetType().GetProperty("Numbers");
                if (p != null)
                    return (uint[])p.GetValue(pg)!;
            }
            catch { }
            return Array.Empty<uint>();
        }

        // Finds the group by name, pulls its recorded point numbers, and maps each number
        // back to a live CogoPoint ObjectId via Civil 3D's point-number lookup. If the host
        // Civil version lacks GetPointByPointNumber, fall back to enumerating all CogoPoints.
        private static IEnumerable<ObjectId> GetPointGroupMembers(
            Transaction tr, CivilDocument civilDoc, string pointGroupName)
        {
            // Only the first group with a matching name is used, since yield break ends the
            // iterator after it.
            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                var pg = (PointGroup)tr.GetObject(pgId, OpenMode.ForRead);
                if (!string.Equals(pg.Name, pointGroupName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var numbers = GetPointGroupNumbers(pg);
                var getByNumber = civilDoc.CogoPoints.GetType().GetMethod(
                    "GetPointByPointNumber");

                if (getByNumber != null)
                {
                    foreach (uint num in numbers)
                    {
                        ObjectId memberId = ObjectId.Null;
                        try
                        {
                            memberId = (ObjectId)getByNumber.Invoke(
                                civilDoc.CogoPoints, new object[] { num })!;
                        }
                        catch { /* number no longer exists */ }
                        // Numbers that no longer resolve are dropped, so fewer ids can be yielded
                        // than the group records.
                        if (!memberId.IsNull) yield return memberId;
                    }
                }
                else
                {
                    // No number-based lookup: enumerate all CogoPoints and let
                    // the caller's description filter do the narrowing.
                    foreach (ObjectId ptId in civilDoc.CogoPoints)
                        yield return ptId;
                }
                yield break;
            }

            // Reached only after every group was checked; because this is an iterator, the throw
            // surfaces during the caller's enumeration, not at the call.
            throw new System.Exception($"Point group '{pointGroupName}' not found.");
        }

        public static string CreatePointGroup(Transaction tr, Database db, PipeRequest req)
        {
            // Creates the named group, or reuses one whose name matches without case. Then sets
            // its query to an explicit number list or to description match strings, updates it,
            // and reports the resulting members.
            var args = req.Data;
            string? groupNameArg = (string?)args?["name"] ?? (string?)args?["groupName"];
            if (groupNameArg == null) throw new System.Exception("'name' or 'groupName' is required.");
            var groupName = groupNameArg;
            // query feeds both filters when the specific keys are missing; with none given, both
            // are the * wildcard.
            string fullFilter = (string?)args?["descriptionFilter"] ?? (string?)args?["query"] ?? "*";
            string rawFilter = (string?)args?["rawDescriptionFilter"] ?? (string?)args?["query"] ?? "*";

            var civilDoc = CivilDocument.GetCivilDocument(db);
            ObjectId groupId = ObjectId.Null;
            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                var existing = (PointGroup)tr.GetObject(pgId, OpenMode.ForRead);
                if (string.Equals(existing.Name, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    groupId = pgId;
                    break;
                }
            }
            if (groupId.IsNull)
                groupId = civilDoc.PointGroups.Add(groupName);

            var pg = (PointGroup)tr.GetObject(groupId, OpenMode.ForWrite);
            // Typed PointNumbers on the request win over args pointNumbers.
            int[]? requestedNumbers = req.PointNumbers ?? (args?["pointNumbers"] as JArray)?.ToObject<int[]>();
            bool querySet = false;

            if (requestedNumbers != null && requestedNumbers.Length != 0)
            {
                try
                {
                    var queryProp = pg.GetType().GetProperty("QueryBuilder")
                                 ?? pg.GetType().GetProperty("StandardQuerySettings")
                                 ?? pg.GetType().GetProperty("Query");
                    dynamic? query = queryProp?.GetValue(pg);
                    if (query != null)
                    {
                        // Numbers are joined with commas, so [3, 7, 12] gives "3,7,12". Each of
                        // the three assignment routes is tried, and querySet becomes true when any
                        // of them does not throw.
                        string numberList = string.Join(",", requestedNumbers.Select(n => n.ToString()));
                        try { query.IncludeNumbers = numberList; querySet = true; } catch { }
                        try { query.IncludePointNumbers = numberList; querySet = true; } catch { }
                        try
                        {
                            dynamic? setter = query.GetType().GetMethod("SetIncludeNumbers")
                                           ?? query.GetType().GetMethod("SetIncludePoints");
                            if (setter != null)
                            {
                                setter.Invoke(query, new object[] { numberList });
                                querySet = true;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Description matching is applied only when no number list was set, so a number list
            // and description filters never combine. The lookup order here starts with
            // StandardQuerySettings, unlike the number branch.
            if (!querySet)
            {
                try
                {
                    var queryProp = pg.GetType().GetProperty("StandardQuerySettings")
                                 ?? pg.GetType().GetProperty("QueryBuilder")
                                 ?? pg.GetType().GetProperty("Query");
                    if (queryProp != null)
                    {
                        dynamic? query = queryProp.GetValue(pg);
                        try { query.FullDescriptionMatchString = fullFilter; } catch { }
                        try { query.RawDescriptionMatchString = rawFilter; } catch { }
                        try { query.UseRawDescriptionMatch = true; } catch { }
                        try { query.UseFullDescriptionMatch = true; } catch { }
                        try { query.IncludeRawDescriptionMatch = true; } catch { }
                    }
                }
                catch { }
            }

            // Update is called directly and again through reflection, and both may fail; members
            // are then read back from the group.
            try { pg.Update(); } catch { }
            try { pg.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public)?.Invoke(pg, null); } catch { }

            var numbers = GetPointGroupNumbers(pg);
            return Json(new { success = true, command = "create_point_group",
                name = pg.Name, handle = pg.Handle.ToString(),
                memberCount = numbers.Length,
                pointNumbers = numbers,
                querySet });
        }

        /// <summary>
        /// Returns the first group whose name matches without case. Only the name key is read, and
        /// an unknown name throws.
        /// </summary>
        public static string GetPointGroup(Transaction tr, Database db, PipeRequest req)
        {
            var args = req.Data;
            string? pgNameArg = (string?)args?["name"];
            if (pgNameArg == null) throw new System.Exception("'name' is required.");
            var pgName = pgNameArg;

            var civilDoc = CivilDocument.GetCivilDocument(db);
            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                var pg = (PointGroup)tr.GetObject(pgId, OpenMode.ForRead);
                if (!string.Equals(pg.Name, pgName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var numbers = GetPointGroupNumbers(pg);
                return Json(new { success = true, command = "get_point_group",
                    name = pg.Name, handle = pg.Handle.ToString(),
                    memberCount = numbers.Length,
                    pointNumbers = numbers });
            }

            throw new System.Exception($"Point group '{pgName}' not found.");
        }

        /// <summary>
        /// Groups that cannot be opened are left out, so count can be lower than the number of
        /// groups in the drawing.
        /// </summary>
        public static string ListPointGroups(Transaction tr, Database db, PipeRequest req)
        {
            var civilDoc = CivilDocument.GetCivilDocument(db);
            var groups = new List<object?>();

            foreach (ObjectId pgId in civilDoc.PointGroups)
            {
                try
                {
                    var pg = (PointGroup)tr.GetObject(pgId, OpenMode.ForRead);
                    var numbers = GetPointGroupNumbers(pg);
                    groups.Add(new {
                        name = pg.Name,
                        handle = pg.Handle.ToString(),
                        memberCount = numbers.Length
                    });
                }
                catch { }
            }

            return Json(new { success = true, command = "list_point_groups",
                              count = groups.Count, pointGroups = groups });
        }

        // ==================== COGO point helpers ====================

        private static bool MatchDescription(CogoPoint pt, string? filter)
        {
            // Case-insensitive substring test over raw description, full description and point
            // name, in that order; a blank filter accepts every point. Because it is a substring
            // test, filter EP also matches STEP.
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var raw = pt.RawDescription ?? "";
            if (raw.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var full = pt.FullDescription ?? "";
            if (full.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var name = pt.PointName ?? "";
            return name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Emits both the location x/y/z and northing/easting/elevation, each rounded to 3
        /// decimals, along with all three description fields and the handle.
        /// </summary>
        private static object SerializeCogoPoint(CogoPoint pt)
        {
            var loc = pt.Location;
            return new {
                pointNumber = pt.PointNumber,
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

        // ==================== JSON helper ====================

        private static string Json(object obj)
        {
            // Serializes with default Newtonsoft settings, so anonymous-object property names
            // appear as written and null members are included.
            return JsonConvert.SerializeObject(obj);
        }
    }
}
