/*
 * Routes one JSON automation request to the command that serves it and returns that command's JSON
 * reply as a string. Handle parses the text into a PipeRequest, keeps it in a per-thread field,
 * and tests a fixed chain of action checks where the first match wins, so branch order decides
 * which command runs. Most commands run inside InTx, which locks the document and opens one
 * committed transaction; InTxRegen and InTxDraw add a graphics refresh after the commit. Other
 * commands receive the document directly and get no lock or transaction from this class. Every
 * failure, from a missing document through parse errors to exceptions thrown by commands, comes
 * back as the same JSON error shape.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Stateless apart from the per-thread request field, so any thread may call Handle, and each
    /// thread's refresh sees only the request that thread parsed.
    /// </summary>
    public static class AutomationDirectDispatch
    {
        /// <summary>
        /// Holds the most recently parsed request of the calling thread until the next Handle call
        /// on that thread replaces it. InTxRegen and InTxDraw read it to pass to GraphicsRefresh,
        /// so it must be set before either helper runs, which Handle does right after a successful
        /// parse.
        /// </summary>
        [System.ThreadStatic]
        static PipeRequest s_currentRequest;

        #region DispatchDrawing
        /// <summary>
        /// Takes the document lock first and then opens the transaction, so fn runs with both held
        /// and its result string is returned after Commit. If fn throws, Commit is skipped and the
        /// using block disposes the transaction uncommitted, which discards its changes in AutoCAD;
        /// the lock is released either way. Read-only commands are committed too, which leaves the
        /// drawing unchanged.
        /// </summary>
        static string InTx(Document doc, Database db, Func<Transaction, string> fn)
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var result = fn(tr);
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Runs the refresh only after InTx has committed and released the lock, so the refresh
        /// sees the saved state. If fn throws, the exception propagates past this method and no
        /// refresh happens.
        /// </summary>
        static string InTxRegen(Document doc, Database db, Func<Transaction, string> fn)
        {
            var result = InTx(doc, db, fn);
            GraphicsRefresh.AfterDerivedEdit(doc, s_currentRequest);
            return result;
        }

        /// <summary>
        /// Same sequence as InTxRegen but calls the entity-edit refresh, which the polyline join
        /// and fillet branches use instead of the derived-object refresh.
        /// </summary>
        static string InTxDraw(Document doc, Database db, Func<Transaction, string> fn)
        {
            var result = InTx(doc, db, fn);
            GraphicsRefresh.AfterEntityEdit(doc, s_currentRequest);
            return result;
        }
        #endregion

        /// <summary>
        /// Returns the reply JSON for one request. A null document returns an error at once, before
        /// logging or parsing. A parse failure returns "Parse error: " followed by the exception
        /// message, and s_currentRequest keeps its previous value. After that, every path ends in a
        /// command's reply, the no-handler error, or the catch block's error.
        /// </summary>
        public static string Handle(Document doc, string requestJson)
        {
            if (doc == null) return Error("No active document.");

            // A null requestJson logs as " chars" with no number, because the null-conditional
            // yields null and interpolation prints it as empty text.
            PipeServer.Log($"DirectDispatch: {requestJson?.Length} chars");
            PipeRequest req;
            try { req = PipeRequest.Parse(requestJson); }
            catch (Exception ex) { return Error("Parse error: " + ex.Message); }
            // Stored before any branch runs, so refresh helpers called from any later branch
            // receive this request.
            s_currentRequest = req;

            var db = doc.Database;

            try
            {
                #region Scene & inventory
                // scene_probe never opens a transaction or reads the database; it only reports the
                // name and location of the assembly holding this class. read_scene runs the scene
                // reader inside a transaction. Both are answered here, ahead of every other check
                // in the chain.
                if ((req.Action == "read_scene" || req.Action == "scene_probe"))
                {
                    return req.Action == "scene_probe"
                        ? JsonConvert.SerializeObject(new
                        {
                            success = true,
                            message = "scene_probe_ok",
                            assemblyName = typeof(AutomationDirectDispatch).Assembly.GetName().Name,
                            assemblyPath = typeof(AutomationDirectDispatch).Assembly.Location,
                        })
                        : InTx(doc, db, tr => JalraRel.C3D.Automation.Intelligence.ReadSceneCommand.Run(tr, db, req));
                }

                // Ping touches the database only to read its units, with no lock or transaction;
                // the reply's version field holds a fixed name string, not a number.
                if (req.IsPing)
                    return JsonConvert.SerializeObject(new
                    {
                        success = true,
                        message = "pong",
                        version = "JalraRel.C3D.Automation",
                        drawingUnits = DrawingUnitsHelper.Label(DrawingUnitsHelper.GetUnitType(db)),
                        unitsDiagnostics = DrawingUnitsHelper.Diagnose(db),
                    });

                if (req.Action == "get_drawing_info")
                {
                    // An unsaved or nameless drawing gives an empty filename, so drawingName and
                    // drawingPath come back empty rather than null.
                    var filename = db.Filename ?? "";
                    var filenameOnly = System.IO.Path.GetFileName(filename);
                    var dir = System.IO.Path.GetDirectoryName(filename) ?? "";
                    var version = Application.Version?.ToString() ?? "";
                    // Expose the active layout name so MCP callers can
                    // tell "Model" space apart from a paper tab without
                    // climbing through system variables (CTAB etc).
                    string layoutName = "";
                    try
                    {
                        var ctab = Application.GetSystemVariable("CTAB");
                        layoutName = ctab?.ToString() ?? "";
                    }
                    catch { /* CTAB unavailable in some host configs */ }
                    // DBMOD is nonzero when the drawing has unsaved changes. If reading or
                    // converting it fails, dbmod stays 0 and the reply reports isDirty false.
                    int dbmod = 0;
                    try
                    {
                        var val = Application.GetSystemVariable("DBMOD");
                        dbmod = Convert.ToInt32(val);
                    }
                    catch { }
                    // Built from host values alone, with no lock or transaction.
                    return JsonConvert.SerializeObject(new
                    {
                        success = true,
                        drawingName = filenameOnly,
                        drawingPath = filename,
                        drawingDirectory = dir,
                        isDirty = dbmod != 0,
                        layoutName = layoutName,
                        acadVersion = version,
                    });
                }

                // The three list commands take only the transaction and database; none reads
                // request fields.
                if (req.IsListAlignments)
                    return InTx(doc, db, tr => ListAlignmentsCommand.Run(tr, db));

                if (req.IsListSurfaces)
                    return InTx(doc, db, tr => ListSurfacesCommand.Run(tr, db));

                if (req.IsListProfileStyles)
                    return InTx(doc, db, tr => ListProfileStylesCommand.Run(tr, db));

                if (req.IsListProfiles)
                {
                    // A list-profiles request that names both a source and a target layout is
                    // turned into a layout clone, run without a transaction from here. Both names
                    // must be non-blank, otherwise the profile list is returned.
                    if (!string.IsNullOrWhiteSpace(req.CloneToLayoutName) && !string.IsNullOrWhiteSpace(req.LayoutName))
                        return CloneLayoutCommand.Run(req.LayoutName, req.CloneToLayoutName);
                    return InTx(doc, db, tr => ListProfilesCommand.Run(tr, db, req.AlignmentNames));
                }

                if (req.IsCheckProfileTieIns)
                    return InTx(doc, db, tr => CheckProfileTieInsCommand.Run(tr, db, req));

                // Pipe-network actions parse the original text a second time into
                // PipeNetworkRequest, because their fields live on that type rather than on
                // PipeRequest. That parse runs inside the outer try, so a failure there becomes
                // the catch block's error reply.
                if (req.Action == "project_pipes_in_profile" || req.Action == "draw_in_profile")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.PipeNetwork.DrawInProfileCommand.Run(tr, db, pipeReq));
                }

                // Catalog, network and part listings only read, so they use the plain transaction
                // with no refresh.
                if (req.Action == "get_parts_list_catalog")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.PipeNetwork.GetPartsListCatalogCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "list_networks")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.PipeNetwork.ListPipeNetworksCommand.Run(tr, db));

                if (req.Action == "list_parts")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.PipeNetwork.ListPipePartsCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "get_network_parts")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.PipeNetwork.GetNetworkPartsCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "get_pipe_at_location")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    // Coordinates and radius are read into locals before the lambda. A missing
                    // location object gives 0 for each axis, and a missing search radius gives
                    // 2.0.
                    double gx = pipeReq.Location?.Value<double>("x") ?? 0;
                    double gy = pipeReq.Location?.Value<double>("y") ?? 0;
                    double gz = pipeReq.Location?.Value<double>("z") ?? 0;
                    double gRadius = pipeReq.SearchRadiusM ?? 2.0;
                    return InTx(doc, db, tr =>
                        JalraRel.C3D.Automation.Commands.PipeNetwork.GetPipeAtLocationCommand.Run(tr, db, gx, gy, gz, gRadius, pipeReq.NetworkName));
                }

                // Shifting runs, placing pressure parts and setting inverts change derived Civil
                // 3D objects, so they go through InTxRegen to refresh views after the commit.
                if (req.Action == "shift_pipe_run")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTxRegen(doc, db, tr =>
                        JalraRel.C3D.Automation.Commands.PipeNetwork.ShiftPipeRunCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "add_pressure_parts_to_profile_view")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTxRegen(doc, db, tr =>
                        JalraRel.C3D.Automation.Commands.PipeNetwork.AddPressurePartsToProfileViewCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "set_invert_elevations")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTxRegen(doc, db, tr =>
                        JalraRel.C3D.Automation.Commands.PipeNetwork.SetInvertElevationsCommand.Run(tr, db, pipeReq));
                }

                if (req.Action == "shift_gravity_run")
                {
                    var pipeReq = JalraRel.C3D.Automation.Commands.PipeNetwork.PipeNetworkRequest.Parse(requestJson);
                    return InTxRegen(doc, db, tr =>
                        JalraRel.C3D.Automation.Commands.PipeNetwork.ShiftGravityRunCommand.Run(tr, db, pipeReq));
                }
                #endregion

                #region Alignments, profiles & styles
                // Profile creation and the profile-view edits from here to consolidation use the
                // plain transaction with no refresh, unlike edit, delete and design of profiles
                // below.
                if (req.IsCreateProfiles)
                    return InTx(doc, db, tr => CreateProfilesCommand.Run(tr, db, req.AlignmentNames, req.LayoutName));

                if (req.IsAddSurfacesToProfileView)
                    return InTx(doc, db, tr => AddSurfacesToProfileViewCommand.Run(tr, db, req.AlignmentNames, req.SurfaceNames, req.ReplaceExisting));

                if (req.IsCreateProposedProfile)
                    return InTx(doc, db, tr => CreateProposedProfileCommand.Run(tr, db, req));

                if (req.IsFixProfileViewElevationRange)
                    return InTx(doc, db, tr => FixProfileViewElevationRangeCommand.Run(tr, db, req.AlignmentNames));

                if (req.IsSetProfileViewStyle)
                    return InTx(doc, db, tr => SetProfileViewStyleCommand.Run(tr, db, req));

                if (req.IsApplyProfileViewBandSet)
                    return InTx(doc, db, tr => ApplyProfileViewBandSetCommand.Run(tr, db, req));

                if (req.IsSetProfileViewStationLimits)
                    return InTx(doc, db, tr => SetProfileViewStationLimitsCommand.Run(tr, db, req));

                if (req.IsSetProfileViewGrid)
                    return InTx(doc, db, tr => SetProfileViewGridCommand.Run(tr, db, req));

                // Missing values are defaulted here, not in the command: profile name "FG", KCrest
                // 11, KSag 13, MinCurveLengthM 20 and MinGradeChangePercent 0.30. A request that
                // sets only KCrest to 15 therefore runs with 15, 13, 20 and 0.30.
                if (req.IsAddVerticalCurves)
                    return InTx(doc, db, tr => AddVerticalCurvesCommand.Run(tr, db, req.AlignmentNames, req.ProposedProfileName ?? "FG", req.KCrest ?? 11, req.KSag ?? 13, req.MinCurveLengthM ?? 20, req.MinGradeChangePercent ?? 0.30));

                // The edits below change req in place before EditProfileCommand reads it, so the
                // command sees normalized fields whatever form the caller used.
                if (req.IsEditProfile)
                {
                    // Normalize single alignmentName into alignmentNames list
                    if (req.AlignmentNames == null || req.AlignmentNames.Length == 0)
                    {
                        // A blank alignmentName leaves AlignmentNames null or empty, and the
                        // command receives it that way.
                        if (!string.IsNullOrWhiteSpace(req.AlignmentName))
                            req.AlignmentNames = new[] { req.AlignmentName };
                    }
                    // Bridge raw JSON profileName → proposedProfileName if not already set (Parse
                    // fills "FG" when the key is absent, so the raw key is what tells)
                    if (string.IsNullOrWhiteSpace((string)JObject.Parse(req.RawJson)["proposedProfileName"]) && !string.IsNullOrWhiteSpace(req.ProfileName))
                        req.ProposedProfileName = req.ProfileName;
                    // Normalize MCP-style flat params into EditProfileCommand fields
                    if (string.IsNullOrWhiteSpace(req.EditAction))
                    {
                        // Only one PVI object is used, checked in the order move, add, delete, and
                        // an explicit editAction skips all three. Each coordinate prefers the
                        // metric key over the plain one. Example: movePvi
                        // {"stationM":120,"newElevM":45.2} sets EditAction "move_pvi", StationAt
                        // 120 and ElevationAt 45.2; with only "station":120 present, StationAt is
                        // still 120.
                        if (req.MovePvi != null)
                        {
                            req.EditAction = "move_pvi";
                            req.StationAt = req.MovePvi.Value<double?>("stationM") ?? req.MovePvi.Value<double?>("station");
                            req.ElevationAt = req.MovePvi.Value<double?>("newElevM") ?? req.MovePvi.Value<double?>("elevation");
                        }
                        else if (req.AddPvi != null)
                        {
                            req.EditAction = "add_pvi";
                            req.StationAt = req.AddPvi.Value<double?>("stationM") ?? req.AddPvi.Value<double?>("station");
                            req.ElevationAt = req.AddPvi.Value<double?>("elevM") ?? req.AddPvi.Value<double?>("elevation");
                        }
                        else if (req.DeletePvi != null)
                        {
                            // Removal needs only a station, so ElevationAt is left as it was.
                            req.EditAction = "remove_pvi";
                            req.StationAt = req.DeletePvi.Value<double?>("stationM") ?? req.DeletePvi.Value<double?>("station");
                        }
                    }
                    return InTxRegen(doc, db, tr => EditProfileCommand.Run(tr, db, req));
                }

                if (req.IsSetProfileStyle)
                    return InTx(doc, db, tr => SetProfileStyleCommand.Run(tr, db, req));

                if (req.IsSetProfileLabelSetStyle)
                    return InTx(doc, db, tr => SetProfileLabelSetStyleCommand.Run(tr, db, req));

                if (req.IsConsolidateProfiles)
                    return InTx(doc, db, tr => ConsolidateProfilesCommand.Run(tr, db, req));

                #endregion

                #region Corridors & assemblies
                // Subassembly management and the corridor wizard here use the plain transaction;
                // the wizard is routed again further down with refresh for the actions that change
                // target links.
                if (req.IsManageSubassemblies)
                    return InTx(doc, db, tr => ManageSubassembliesCommand.Run(tr, db, req));

                if (req.IsCorridorWizard)
                    return InTx(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));

                if (req.IsCreatePointGroups)
                    return InTx(doc, db, tr => CreatePointGroupsCommand.Run(tr, db, req.GroupByField));

                // Label rotation changes what is drawn, so it refreshes after commit even though
                // the point group creation just above does not.
                if (req.IsRotatePointLabels)
                    return InTxRegen(doc, db, tr => RotatePointLabelsCommand.Run(tr, db, req));

                if (req.IsDeleteProfile)
                {
                    // Same single-name normalization as the edit-profile branch, so a request with
                    // only alignmentName still names one alignment for deletion.
                    if (req.AlignmentNames == null || req.AlignmentNames.Length == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(req.AlignmentName))
                            req.AlignmentNames = new[] { req.AlignmentName };
                    }
                    return InTxRegen(doc, db, tr => DeleteProfileCommand.Run(tr, db, req));
                }

                if (req.IsCopyProfile)
                    return InTx(doc, db, tr => CopyProfileCommand.Run(tr, db, req));

                if (req.IsDesignProfile)
                    return InTxRegen(doc, db, tr => DesignProfileCommand.Run(tr, db, req));
                #endregion

                #region Layout, viewports & overlays
                // Layout cloning receives only the two names and runs with no document, lock or
                // transaction from here.
                if (req.IsCloneLayout)
                    return CloneLayoutCommand.Run(req.LayoutName, req.CloneToLayoutName);

                if (req.IsUpdateBlockAttributes)
                    return InTx(doc, db, tr => UpdateBlockAttributesCommand.Run(tr, db, req));

                // Viewport capture, underlay attach and the viewport and sheet commands below
                // receive the document itself and manage any locking or transactions on their own.
                if (req.Action == "viewport_capture")
                    return ViewportCaptureCommand.Run(doc, db, req);

                if (req.Action == "overlay_attach")
                    return ImageUnderlayAttachCommand.Run(doc, db, req);

                if (req.IsSetViewportView)
                    return JalraRel.C3D.Automation.Sheets.SetViewportViewCommand.Run(doc, db, req);

                if (req.IsZoomViewportToBox)
                    return JalraRel.C3D.Automation.Sheets.ZoomViewportToBoxCommand.Run(doc, db, req);

                // Unlike its neighbours, this command's result is an object, so it is serialized
                // to JSON here before returning.
                if (req.IsSetViewportDirect)
                    return JsonConvert.SerializeObject(JalraRel.C3D.Automation.Sheets.ViewportDirectCommand.Run(doc, db, req));

                if (req.IsAnnotatePpSheet)
                    return JalraRel.C3D.Automation.Sheets.PpSheetAnnotationCommand.Run(doc, db, req);

                // Reading view frames only queries, so it shares the plain transaction path.
                if (req.IsReadViewFrames)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Sheets.ReadViewFramesCommand.Run(tr, db));

                if (req.IsCreatePPLayout)
                    return JalraRel.C3D.Automation.Sheets.CreatePPLayoutCommand.Run(doc, db, req);

                // Creating a profile view and fixing a profile's elevation range both refresh
                // after commit.
                if (req.IsCreateProfileView)
                    return InTxRegen(doc, db, tr => CreateProfileViewCommand.Run(tr, db, req));

                if (req.IsFixProfileElevationRange)
                    return InTxRegen(doc, db, tr => FixProfileElevationRangeCommand.Run(tr, db, req));
                #endregion

                #region Drawing AI toolkit
                // Drawing scan and scene read take only the transaction and database.
                if (req.IsAnalyzeDrawing)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Intelligence.ScanDrawingCommand.Run(tr, db));

                if (req.IsReadScene)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Intelligence.ReadSceneCommand.Run(tr, db, req));

                // The road drawing, intersection, curb ramp, junction and driveway commands get
                // the document directly and no transaction from this method.
                if (req.IsDrawRoadLayout)
                    return JalraRel.C3D.Automation.Roads.DrawRoadLayoutCommand.Run(doc, db, req);

                if (req.IsDrawIntersection)
                    return JalraRel.C3D.Automation.Roads.DrawIntersectionCommand.Run(doc, db, req);

                if (req.IsDrawDetailedTIntersection)
                    return DrawDetailedTIntersectionCommand.Run(doc, db, req);

                if (req.IsDrawCurbRamps)
                    return DrawCurbRampsCommand.Run(doc, db, req);

                if (req.IsJunctionScene)
                    return JunctionMutateCommand.Run(doc, db, req);

                if (req.IsDrawDriveway)
                    return JalraRel.C3D.Automation.Roads.DrawDrivewayCommand.Run(doc, db, req);

                // Entity erasing is served by a method on the curb return placement command, not
                // by a separate command.
                if (req.Action == "erase_entities")
                    return IntersectionCurbReturnPlaceCommand.EraseEntities(doc, db, req);

                if (req.Action == "fillet_entities")
                    return FilletEntitiesCommand.Run(doc, db, req);

                // Solving a curb return takes only the request, with no document or database, so
                // it can run even when the drawing holds none of the named objects.
                if (req.Action == "solve_curb_return")
                    return SolveCurbReturnCommand.Run(req);

                // Selection lookup gets the document and database but no transaction from here.
                if (req.IsGetActiveSelection)
                    return JalraRel.C3D.Automation.Commands.Params.GetActiveSelectionCommand.Run(doc, db);

                // The branches only 005's router held, in its order: point probe, xref repath (own
                // lock and transaction), underlay list, DGN import (own lock and transactions).
                if (req.Action == "select_at_point")
                    return EntityProbe.FindEntitiesAtPoint(doc, db, req);

                if (req.Action == "fix_xref_paths")
                    return XrefPathCommands.FixXrefPaths(doc, db, req);

                // Of the four branches named above, only the underlay list runs inside InTx.
                if (req.Action == "list_underlays")
                    return InTx(doc, db, tr => UnderlayList.Build(tr, db, req));

                if (req.Action == "dgn_import")
                    return DgnImporter.ImportDgn(doc, db, req);

                // Finding objects and reading parameters only query, while setting a parameter
                // refreshes after commit.
                if (req.IsFindObjects)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.FindObjectsCommand.Run(tr, db, req));

                if (req.IsGetObjectParameters)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.GetObjectParametersCommand.Run(tr, db, req));

                if (req.IsSetObjectParameter)
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.SetObjectParameterCommand.Run(tr, db, req));

                // ── Civil 3D Property Sets ────────────────────────────
                if (req.IsGetPropertySets)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.GetPropertySetsCommand.Run(tr, db, req));

                // The fourth argument to the property-set value setter is passed as null on this
                // route.
                if (req.IsSetPropertySetValue)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.SetPropertySetValueCommand.Run(tr, db, req, null));

                if (req.IsCreatePropertySetDefinition)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.CreatePropertySetDefinitionCommand.Run(tr, db, req));

                if (req.IsAttachPropertySet)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.AttachPropertySetCommand.Run(tr, db, req));

                if (req.IsDetachPropertySet)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.DetachPropertySetCommand.Run(tr, db, req));

                // All property-set branches, including definition creation and bulk writes, use
                // the plain transaction with no refresh.
                if (req.IsBulkSetPropertySetValue)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.BulkSetPropertySetValueCommand.Run(tr, db, req));

                if (req.IsPopulatePropertySets)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.PopulatePropertySetsCommand.Run(tr, db, req));

                /* Generic AutoCAD data — distinct from Civil 3D property sets above */
                if (req.IsGetEntityData)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.EntityDataCommand.Get(tr, db, req));

                if (req.IsSetEntityData)
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Params.EntityDataCommand.Set(tr, db, req));

                // Surface reads use the plain transaction; creating surfaces, adding breaklines
                // and the volume computation use InTxRegen.
                if (req.Action == "get_surface_elevation")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.GetElevation(tr, db, req));

                if (req.Action == "get_surface_stats")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.GetStats(tr, db, req));

                if (req.Action == "list_surfaces_detail")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.ListSurfaces(tr, db, req));

                if (req.Action == "create_tin_surface")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.CreateTinSurface(tr, db, req));

                if (req.Action == "add_surface_breaklines")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.AddBreaklines(tr, db, req));

                if (req.Action == "compute_volume_between_surfaces")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands.ComputeVolume(tr, db, req));

                // Alignment creation, best fit and simplification refresh after commit; geometry
                // listing and centerline extraction do not.
                if (req.Action == "create_alignment_from_polyline")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.CreateFromPolyline(tr, db, req));

                if (req.Action == "create_alignment_from_cogo_points")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.CreateFromCogoPoints(tr, db, req));

                if (req.Action == "list_alignment_geometry")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.ListAlignmentGeometry(tr, db, req));

                if (req.Action == "create_alignment_best_fit")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.CreateAlignmentBestFit(tr, db, req));

                if (req.Action == "simplify_alignment_geometry")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.SimplifyAlignmentGeometry(tr, db, req));

                if (req.Action == "extract_centerline_polyline")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.ExtractCenterlinePolyline(tr, db, req));

                // Band, offset and turn-pocket drawing commit through the plain transaction with
                // no refresh call.
                if (req.Action == "draw_road_bands")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.SectionOffsetCommands.DrawRoadBands(tr, db, req));

                if (req.Action == "draw_section_offsets")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.SectionOffsetCommands.DrawSectionOffsets(tr, db, req));

                if (req.Action == "draw_offsets_from_polyline")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.SectionOffsetCommands.DrawOffsetsFromPolyline(tr, db, req));

                if (req.Action == "draw_left_turn_pocket")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.DrawLeftTurnPocketCommand.DrawLeftTurnPocket(tr, db, req));

                // Both action names reach the same right-turn pocket method, and the two island
                // names below likewise share one method.
                if (req.Action == "draw_right_turn_pocket" || req.Action == "draw_right_turn_lane")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.DrawRightTurnPocketCommand.DrawRightTurnPocket(tr, db, req));

                if (req.Action == "draw_channelized_island" ||
                    req.Action == "draw_channelizing_island_fhwa")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.DrawChannelizedIslandCommand.DrawChannelizedIsland(tr, db, req));

                // Station-offset and point-at-station queries read one alignment each and change
                // nothing.
                if (req.Action == "get_station_offset")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.GetStationOffset(tr, db, req));

                if (req.Action == "get_point_at_station")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.GetPointAtStation(tr, db, req));

                if (req.Action == "list_alignments_detail")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AlignmentCmds.AlignmentCommands.ListAlignments(tr, db, req));

                if (req.Action == "find_plan_junctions")
                    return InTx(doc, db, tr => FindPlanJunctionsCommand.Run(tr, db, req));

                // COGO point and group creation refresh after commit, while listing and group
                // reads do not.
                if (req.Action == "list_cogo_points")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.ListPoints(tr, db, req));

                if (req.Action == "create_cogo_point")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.CreatePoint(tr, db, req));

                // Projection to a profile receives the document and runs without a transaction
                // from here.
                if (req.Action == "project_cogo_to_profile")
                    return JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.ProjectToProfile(doc, db, req);

                if (req.Action == "create_point_group")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.CreatePointGroup(tr, db, req));

                if (req.Action == "get_point_group")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.GetPointGroup(tr, db, req));

                if (req.Action == "list_point_groups")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.Cogo.CogoCommands.ListPointGroups(tr, db, req));

                // Backward-compat: create_corridor attempted via list_corridors bridge
                if (req.Action == "list_corridors" && !string.IsNullOrWhiteSpace(req.AlignmentName) &&
                    req.AlignmentName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase))
                {
                    // The name is split on '|' and needs at least five parts; extra parts are
                    // ignored. Example: "__CREATE_CORRIDOR__|C1|CL|Asm|FG" sets CorridorName "C1",
                    // AlignmentName "CL", AssemblyNames ["Asm"] and ProfileName "FG". The prefix
                    // check ignores case. This branch must stay ahead of the plain list_corridors
                    // branch, which would otherwise take the request.
                    var parts = req.AlignmentName.Split('|');
                    if (parts.Length < 5)
                        return Error("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                    req.CorridorAction = "create_corridor";
                    req.CorridorName = parts[1].Trim();
                    req.AlignmentName = parts[2].Trim();
                    req.AssemblyNames = new[] { parts[3].Trim() };
                    req.ProfileName = parts[4].Trim();
                    return InTxRegen(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));
                }

                // Any list_corridors request without the prefixed alignment name reaches the
                // listing here.
                if (req.Action == "list_corridors")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.ListCorridors(tr, db, req));

                // Rebuilds, corridor surfaces, feature line extraction and region changes all
                // refresh after commit; code listing does not.
                if (req.Action == "rebuild_corridor")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.RebuildCorridor(tr, db, req));

                if (req.Action == "create_corridor_surface")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.CreateCorridorSurface(tr, db, req));

                if (req.Action == "get_corridor_codes")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.GetCorridorCodes(tr, db, req));

                if (req.Action == "extract_corridor_feature_lines")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.ExtractFeatureLines(tr, db, req));

                if (req.Action == "set_corridor_regions")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.SetCorridorRegions(tr, db, req));

                if (req.Action == "split_corridor_region")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.SplitCorridorRegion(tr, db, req));

                if (req.Action == "set_corridor_region_frequency")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.SetCorridorRegionFrequency(tr, db, req));

                // Joining and filleting target polylines edit plain entities, so they use the
                // entity-edit refresh rather than the derived-object one.
                if (req.Action == "join_target_polylines")
                    return InTxDraw(doc, db, tr => JoinTargetPolylinesCommand.Run(tr, db, req));

                if (req.Action == "fillet_target_polylines")
                    return InTxDraw(doc, db, tr => FilletTargetPolylinesCommand.Run(tr, db, req));

                // ── Corridor target assignment (resolve / assign) ─────────────

                if (req.Action == "resolve_corridor_targets" ||
                    req.Action == "assign_corridor_targets" ||
                    req.Action == "list_corridor_region_targets" ||
                    req.Action == "list_corridor_regions" ||
                    req.Action == "audit_corridor_target_geometry")
                {
                    // Normalise action → corridorAction for the CorridorWizard
                    req.CorridorAction = req.Action switch
                    {
                        "resolve_corridor_targets"    => "resolve_targets",
                        "assign_corridor_targets"     => "assign_targets",
                        "list_corridor_region_targets" => "list_region_targets",
                        "list_corridor_regions"       => "list_corridor_regions",
                        "audit_corridor_target_geometry" => "audit_target_geometry",
                        _                             => req.CorridorAction,
                    };
                    // assign_targets mutates corridor-stored target links — needs regenPath
                    return req.CorridorAction == "assign_targets" || req.CorridorAction == "create_corridor"
                        ? InTxRegen(doc, db, tr => CorridorWizardCommand.Run(tr, db, req))
                        : InTx(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));
                }

                // The cross-section and region layout inspections only read. compare_region_layout
                // also receives the document alongside the transaction.
                if (req.Action == "list_layer_element_map")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.CrossSectionLayoutCommand.ListLayerElementMap(tr, db, req));

                if (req.Action == "sample_cross_section")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.CrossSectionLayoutCommand.SampleCrossSection(tr, db, req));

                if (req.Action == "scan_cross_sections")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.CrossSectionLayoutCommand.ScanCrossSections(tr, db, req));

                if (req.Action == "infer_assembly_signature")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.CrossSectionLayoutCommand.InferAssemblySignature(tr, db, req));

                if (req.Action == "compare_region_layout")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.RegionLayoutCompareCommand.CompareRegionLayout(tr, db, doc, req));

                if (req.Action == "inspect_road_layout")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.RegionLayoutCompareCommand.InspectRoadLayout(tr, db, req));

                if (req.Action == "inspect_region_assembly")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyLayout.RegionLayoutCompareCommand.InspectRegionAssembly(tr, db, req));

                // ── Assembly authoring (create / edit / list subassemblies) ───

                if (req.Action == "create_assembly")
                {
                    // Parse raw JSON to detect legacy create_corridor sentinel embedded in assemblyName.
                    // PipeRequest.Parse does not map assemblyName, so we re-parse from RawJson.
                    string rawAssemblyName = null;
                    // Any parse failure is swallowed and leaves rawAssemblyName null, so the
                    // request falls through to normal assembly creation.
                    try
                    {
                        var raw = string.IsNullOrEmpty(req.RawJson) ? null : Newtonsoft.Json.Linq.JObject.Parse(req.RawJson);
                        rawAssemblyName = raw?["assemblyName"]?.Value<string>();
                    }
                    catch { }

                    if (!string.IsNullOrWhiteSpace(rawAssemblyName) &&
                        rawAssemblyName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase))
                    {
                        // Uses the same five-part layout and part-to-field mapping as the
                        // list_corridors bridge above.
                        var parts = rawAssemblyName.Split('|');
                        if (parts.Length < 5)
                            return Error("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                        req.CorridorAction = "create_corridor";
                        req.CorridorName = parts[1].Trim();
                        req.AlignmentName = parts[2].Trim();
                        req.AssemblyNames = new[] { parts[3].Trim() };
                        req.ProfileName = parts[4].Trim();
                        return InTxRegen(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));
                    }

                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyCmds.AssemblyCommand.CreateAssembly(tr, db, req));
                }

                // All four subassembly actions, including the list action, go through InTxRegen to
                // the same command.
                if (req.Action == "list_assembly_subassemblies" ||
                    req.Action == "add_subassembly" ||
                    req.Action == "remove_subassembly" ||
                    req.Action == "set_subassembly_param")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyCmds.EditAssemblyCommand.Run(tr, db, req));

                // Apart from its sentinel check, this action ends in the same CreateAssembly call
                // as create_assembly.
                if (req.Action == "create_assembly_from_signature")
                {
                    // Re-parse raw JSON to detect legacy create_corridor sentinel embedded in assemblyName
                    string rawAssemblyNameSig = null;
                    try
                    {
                        var rawSig = string.IsNullOrEmpty(req.RawJson) ? null : Newtonsoft.Json.Linq.JObject.Parse(req.RawJson);
                        rawAssemblyNameSig = rawSig?["assemblyName"]?.Value<string>();
                    }
                    catch { }

                    if (!string.IsNullOrWhiteSpace(rawAssemblyNameSig) &&
                        rawAssemblyNameSig.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = rawAssemblyNameSig.Split('|');
                        if (parts.Length < 5)
                            return Error("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                        req.CorridorAction = "create_corridor";
                        req.CorridorName = parts[1].Trim();
                        req.AlignmentName = parts[2].Trim();
                        req.AssemblyNames = new[] { parts[3].Trim() };
                        req.ProfileName = parts[4].Trim();
                        return InTxRegen(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));
                    }

                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.AssemblyCmds.AssemblyCommand.CreateAssembly(tr, db, req));
                }

                if (req.Action == "apply_corridor_targets")
                {
                    // Default to create_corridor when no corridor action is given.
                    if (string.IsNullOrWhiteSpace(req.CorridorAction))
                        req.CorridorAction = "create_corridor";
                    // Corridor creation and target assignment refresh after commit; any other
                    // corridor action given here uses the plain transaction.
                    return req.CorridorAction == "create_corridor" || req.CorridorAction == "assign_targets"
                        ? InTxRegen(doc, db, tr => CorridorWizardCommand.Run(tr, db, req))
                        : InTx(doc, db, tr => CorridorWizardCommand.Run(tr, db, req));
                }
                #endregion

                #region Feature lines
                // Feature line listing only reads; creation and elevation edits refresh after
                // commit.
                if (req.Action == "list_feature_lines")
                    return InTx(doc, db, tr => JalraRel.C3D.Automation.Commands.FeatureLine.FeatureLineCommands.List(tr, db, req));

                if (req.Action == "create_feature_line")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.FeatureLine.FeatureLineCommands.Create(tr, db, req));

                if (req.Action == "create_feature_line_from_polyline")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.FeatureLine.FeatureLineCommands.CreateFromPolyline(tr, db, req));

                if (req.Action == "set_feature_line_elevations")
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Commands.FeatureLine.FeatureLineCommands.SetElevations(tr, db, req));
                #endregion

                // The eight annotation actions share one entry point that receives the document
                // and gets no lock or transaction from this method.
                if (req.Action == "add_text" || req.Action == "add_mtext" ||
                    req.Action == "add_leader" || req.Action == "create_hatch" ||
                    req.Action == "dim_linear" || req.Action == "dim_aligned" ||
                    req.Action == "dim_radius" || req.Action == "dim_diameter")
                    return AnnotationCommands.Run(doc, db, req);

                if (req.Action == "list_layouts" || req.Action == "list_sheets" ||
                    req.Action == "create_sheet" || req.Action == "delete_sheet" ||
                    req.Action == "create_sheet_set" ||
                    req.Action == "list_viewports" || req.Action == "add_viewport")
                {
                    // Sheet actions parse the stored raw JSON into SheetRequest, falling back to
                    // the original text when RawJson is null, and all seven, including the list
                    // actions, run inside InTxRegen.
                    var sheetReq = JalraRel.C3D.Automation.Sheets.SheetRequest.Parse(req.RawJson ?? requestJson);
                    return InTxRegen(doc, db, tr => JalraRel.C3D.Automation.Sheets.SheetHandler.Execute(sheetReq, tr, db));
                }

                // Reached only when no branch above matched the request; the reply quotes the
                // action name given.
                return Error($"DISPATCH-20260806 no handler for '{req.Action}'.");
            }
            catch (Exception ex)
            {
                // Any exception thrown by a parse or command in the chain lands here; a
                // transaction opened by InTx has already been disposed uncommitted on the way out.
                // Only the message is logged and returned, not the stack.
                PipeServer.Log("DirectDispatch ERROR: " + ex.Message);
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Every error reply has this shape: success false and an errors array holding one message.
        /// </summary>
        static string Error(string msg) =>
            JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
