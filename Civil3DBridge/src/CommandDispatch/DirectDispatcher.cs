/*
 * Routes one JSON request to a handler chosen by its method name and returns that handler's JSON
 * string. Dispatch parses the text into a DrawingRequest, keeps it in a per-thread field, then
 * tests method names and request predicates in a fixed order, so the first match wins. Most
 * handlers run through RunInTransaction, which locks the document and commits one transaction
 * around the call. Editing handlers go through RunAndRefresh or RunAndRefreshTargets, which run
 * the same transaction and then pass the stored request to DrawingRefresh. Some handlers receive
 * the document and database directly, with no lock or transaction opened here, and exceptions from
 * parsing or from any handler come back as error JSON built by Error.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Civil3DBridge;
using PipeNetworkTools;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CommandDispatch
{
    /// <summary>
    /// Request/response dispatcher. Picks a handler based on method name.
    /// </summary>
    public static class DirectDispatcher
    {
        /// <summary>
        /// Each thread gets its own copy of this field. Dispatch sets it before any branch runs,
        /// and the refresh helpers read it because they take no request parameter. It is never
        /// cleared, so after a call it still holds the last request handled on that thread.
        /// </summary>
        [ThreadStatic]
        private static DrawingRequest currentRequest;
        /// <summary>
        /// Takes the active document and the raw request text and returns reply JSON. Parse
        /// failures and exceptions thrown inside the handler chain are turned into error JSON by
        /// the two catch blocks rather than escaping to the caller.
        /// </summary>
        public static string Dispatch(Document doc, string json)
        {
            // The null-document check comes before logging and parsing, so a request with no open
            // drawing gets an error reply even if its text is malformed.
            if ((doc == null))
            {
                return Error("No active document.");
            }

            // Only the payload size is logged, never its content. A 120-character payload logs
            // "DirectDispatch: 120 chars". For null json the null-conditional yields null, so the
            // line reads "DirectDispatch:  chars".
            Log.Write((("DirectDispatch: " + (json?.Length.ToString() + " chars"))));
            DrawingRequest req;
            try
            {
                // Any exception from parsing is reported with a "Parse error: " prefix, and no
                // handler runs.
                req = DrawingRequest.Parse(json);
            }
            catch (Exception ex)
            {
                return Error(("Parse error: " + ex.Message));
            }
            // The field is stored before the branches below run. RunAndRefresh and
            // RunAndRefreshTargets therefore see the request for this call and not an earlier one
            // on the same thread.
            DirectDispatcher.currentRequest = req;
            Database db = doc.Database;
            try
            {
                // Both method names share this branch. scene_probe answers without opening a
                // transaction and reports the dispatcher assembly's name and file location.
                // read_scene reads the scene inside a locked transaction.
                if (((req.Method == "read_scene") || (req.Method == "scene_probe")))
                {
                    return ((req.Method == "scene_probe")
                                ? JsonConvert.SerializeObject(new ProbeReply<bool, string, string, string>(true, "scene_probe_ok", typeof(DirectDispatcher).Assembly.GetName().Name, typeof(DirectDispatcher).Assembly.Location))
                                : RunInTransaction(doc, db, tr => SceneReader.Read(tr, db, req)));
                }

                // Ping is answered without a lock or transaction and reports descriptive data
                // taken from the database.
                if (req.IsPing())
                {
                    return JsonConvert.SerializeObject(new PongReply<bool, string, string, string, string>(true, "pong", "JalraRel.C3D.Automation", Civil3DInfo.Describe(Civil3DInfo.Describe(db)), Civil3DInfo.DrawingLabel(db)));
                }

                if ((req.Method == "get_drawing_info"))
                {
                    // No document lock: only drawing metadata and system variables are read.
                    string full = (db.Filename ?? "");
                    // CTAB holds the name of the current layout tab.
                    string tab = "";
                    // If reading CTAB throws, the exception is swallowed and the empty-string
                    // default is kept, so one failing variable does not fail the whole reply.
                    try { tab = (Convert.ToString(AcadApp.GetSystemVariable("CTAB")) ?? ""); } catch { }
                    int mod = 0;
                    // DBMOD is nonzero when the drawing has unsaved changes. The reply turns it
                    // into a bool, so 4 gives true and 0 gives false. A failed read leaves 0,
                    // which reports the drawing as unmodified.
                    try { mod = Convert.ToInt32(AcadApp.GetSystemVariable("DBMOD")); } catch { }
                    // The file name and directory are split from db.Filename. A null directory and
                    // a null version both become empty strings.
                    return JsonConvert.SerializeObject(new DrawingInfoReply<bool, string, string, string, bool, string, string>(true, System.IO.Path.GetFileName(full), full, (System.IO.Path.GetDirectoryName(full) ?? ""), (mod != 0), tab, (AcadApp.Version?.ToString() ?? "")));
                }

                // From here on, many branches use Is* predicates on the request instead of
                // comparing method strings. Because matching stops at the first hit, this order
                // decides the winner whenever two tests accept the same request.
                if (req.IsDrawingSummary())
                {
                    return RunInTransaction(doc, db, tr => DrawingSummary.Build(tr, db));
                }

                if (req.IsProfileList())
                {
                    return RunInTransaction(doc, db, tr => ProfileList.Build(tr, db));
                }

                if (req.IsSurfaceList())
                {
                    return RunInTransaction(doc, db, tr => SurfaceList.Build(tr, db));
                }

                if (req.IsProfileViewList())
                {
                    // When both TargetName and TargetPath are non-blank, the list request acts as
                    // an export. The export runs without the lock or transaction opened here.
                    // Otherwise the views are listed, filtered by req.Names.
                    if (!(string.IsNullOrWhiteSpace(req.TargetPath) || string.IsNullOrWhiteSpace(req.TargetName)))
                    {
                        return ProfileViewExport.Export(req.TargetName, req.TargetPath);
                    }

                    return RunInTransaction(doc, db, tr => ProfileViewList.Build(tr, db, req.Names));
                }

                if (req.IsSampleLineList())
                {
                    return RunInTransaction(doc, db, tr => SampleLineList.Build(tr, db, req));
                }

                if (((req.Method == "project_pipes_in_profile")
                            || (req.Method == "draw_in_profile")))
                {
                    // Pipe-network methods parse the raw json a second time into NetworkRequest,
                    // so their parameters come from the original text and not from the fields of
                    // req.
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    // Projecting pipes into a profile changes the drawing, so it uses the
                    // refreshing variant.
                    return RunAndRefresh(doc, db, tr => ProfilePipeProjector.ProjectPipes(tr, db, networkRequest));
                }

                if ((req.Method == "get_parts_list_catalog"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    return RunInTransaction(doc, db, tr => PartsListExporter.ExportPartsLists(tr, db, networkRequest));
                }

                if ((req.Method == "list_networks"))
                {
                    return RunInTransaction(doc, db, tr => NetworkCatalog.ListAllNetworks(tr, db));
                }

                if ((req.Method == "list_parts"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    return RunInTransaction(doc, db, tr => PipeNetworkCatalog.GetPipeNetworkParts(tr, db, networkRequest));
                }

                if ((req.Method == "get_network_parts"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    return RunInTransaction(doc, db, tr => NetworkExporter.SerializeNetworkByName(tr, db, networkRequest));
                }

                if ((req.Method == "get_pipe_at_location"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    // When Location() returns null, each coordinate falls back to 0. Location() is
                    // called once for every coordinate.
                    double x = (networkRequest.Location()?.Value<double>("x") ?? 0d);
                    double y = (networkRequest.Location()?.Value<double>("y") ?? 0d);
                    double z = (networkRequest.Location()?.Value<double>("z") ?? 0d);
                    // The search radius defaults to 2 when the request gives none. The optional
                    // network name is passed on to narrow the search.
                    double radius = (networkRequest.SearchRadiusM() ?? 2d);
                    return RunInTransaction(doc, db, tr => PipeProximityFinder.FindPipesNearPoint(tr, db, x, y, z, radius, networkRequest.NetworkName()));
                }

                if ((req.Method == "shift_pipe_run"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    // shift_pipe_run and shift_gravity_run, further down, look alike but go to
                    // different adjuster classes. Both refresh the drawing afterwards.
                    return RunAndRefresh(doc, db, tr => PipeSpanElevator.AdjustPipeSpan(tr, db, networkRequest));
                }

                if ((req.Method == "add_pressure_parts_to_profile_view"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    return RunAndRefresh(doc, db, tr => PipeProfileViewTools.AddPipesToProfileView(tr, db, networkRequest));
                }

                if ((req.Method == "set_invert_elevations"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    // Setting invert elevations is handled by the slope adjuster and refreshes the
                    // drawing.
                    return RunAndRefresh(doc, db, tr => PipeSlopeAdjuster.SetPipeSlope(tr, db, networkRequest));
                }

                if ((req.Method == "shift_gravity_run"))
                {
                    NetworkRequest networkRequest = NetworkRequest.FromJson(json);
                    return RunAndRefresh(doc, db, tr => PipeSpanAdjuster.AdjustPipeSpan(tr, db, networkRequest));
                }

                if (req.IsProfileData())
                {
                    return RunInTransaction(doc, db, tr => ProfileData.Get(tr, db, req.Names, req.TargetName));
                }

                if (req.IsPropertyEdit())
                {
                    // The property edit runs through the plain transaction helper, so no
                    // DrawingRefresh call follows it even though it applies changes.
                    return RunInTransaction(doc, db, tr => PropertyEditor.Apply(tr, db, req.Names, req.PropertyName, req.PropertyValue));
                }

                if (req.IsProfileLabel())
                {
                    return RunInTransaction(doc, db, tr => ProfileLabeler.Run(tr, db, req));
                }

                if (req.IsProfileViewUpdate())
                {
                    return RunInTransaction(doc, db, tr => ProfileViewUpdater.Update(tr, db, req.Names));
                }

                if (req.IsProfileCheck())
                {
                    return RunInTransaction(doc, db, tr => ProfileChecker.Check(tr, db, req));
                }

                if (req.IsProfileCreate())
                {
                    return RunInTransaction(doc, db, tr => ProfileBuilder.Create(tr, db, req));
                }

                if (req.IsProfileViewCreate())
                {
                    return RunInTransaction(doc, db, tr => ProfileViewBuilder.Create(tr, db, req));
                }

                if (req.IsSurfaceSample())
                {
                    return RunInTransaction(doc, db, tr => SurfaceSampler.Run(tr, db, req));
                }

                if (req.IsProfileDesign())
                {
                    // Missing values fall back to fixed defaults: profile "FG" and the numbers 11,
                    // 13, 20 and 0.3, passed in the order A, B, C, D.
                    return RunInTransaction(doc, db, tr => ProfileDesigner.Design(tr, db, req.Names, (req.Profile ?? "FG"), (req.NumberA ?? 11d), (req.NumberB ?? 13d), (req.NumberC ?? 20d), (req.NumberD ?? 0.3d)));
                }

                if (req.IsPviEdit())
                {
                    // When no names are given, the single alignment name becomes the target list,
                    // so a request naming only an alignment still reaches PviEditor with a list of
                    // names.
                    if (((req.Names == null) || (req.Names.Length == 0)))
                    {
                        if ((string.IsNullOrWhiteSpace(req.AlignmentName) == false))
                        {
                            req.Names = new[] { req.AlignmentName };
                        }

                    }

                    // Profile is filled from ProfileName only when Profile itself is blank. An
                    // explicit Profile always wins.
                    if ((string.IsNullOrWhiteSpace(req.Profile) && (string.IsNullOrWhiteSpace(req.ProfileName) == false)))
                    {
                        req.Profile = req.ProfileName;
                    }

                    // The action is inferred only when PviAction is blank. An explicit action
                    // skips this block, and Station and Elevation then keep their parsed values.
                    if (string.IsNullOrWhiteSpace(req.PviAction))
                    {
                        // The first non-null of MovePvi, AddPvi and RemovePvi decides the action,
                        // checked in that order. For example, MovePvi
                        // {"station":120,"elevation":45.5} sets action "move_pvi", Station 120 and
                        // Elevation 45.5.
                        if ((null != req.MovePvi))
                        {
                            req.PviAction = "move_pvi";
                            // "stationM" is preferred over "station" when both keys are present.
                            // If neither is present, Station becomes null.
                            req.Station = (req.MovePvi.Value<double?>("stationM") ?? req.MovePvi.Value<double?>("station"));
                            req.Elevation = (req.MovePvi.Value<double?>("newElevM") ?? req.MovePvi.Value<double?>("elevation"));
                        }
                        else if ((null != req.AddPvi))
                        {
                            req.PviAction = "add_pvi";
                            req.Station = (req.AddPvi.Value<double?>("stationM") ?? req.AddPvi.Value<double?>("station"));
                            // The add form reads its elevation from "elevM", while the move form
                            // reads "newElevM". Both fall back to "elevation".
                            req.Elevation = (req.AddPvi.Value<double?>("elevM") ?? req.AddPvi.Value<double?>("elevation"));
                        }
                        else if ((null != req.RemovePvi))
                        {
                            req.PviAction = "remove_pvi";
                            // Removal sets only the station, so any Elevation already on the
                            // request stays as parsed.
                            req.Station = (req.RemovePvi.Value<double?>("stationM") ?? req.RemovePvi.Value<double?>("station"));
                        }

                    }

                    // PVI edits refresh the drawing after commit, using the request as changed
                    // above.
                    return RunAndRefresh(doc, db, tr => PviEditor.Edit(tr, db, req));
                }

                if (req.IsAlignmentEdit())
                {
                    return RunInTransaction(doc, db, tr => AlignmentEditor.Edit(tr, db, req));
                }

                if (req.IsProfileStyle())
                {
                    return RunInTransaction(doc, db, tr => ProfileStyler.Apply(tr, db, req));
                }

                if (req.IsProfileLayout())
                {
                    return RunInTransaction(doc, db, tr => ProfileLayout.Run(tr, db, req));
                }

                if (req.IsProfileReport())
                {
                    return RunInTransaction(doc, db, tr => ProfileReport.Build(tr, db, req));
                }

                if (req.IsCorridorOperation())
                {
                    // Corridor operations sent through this predicate run without a refresh. The
                    // create_corridor paths further down use RunAndRefresh instead.
                    return RunInTransaction(doc, db, tr => CorridorOperations.Run(tr, db, req));
                }

                if (req.IsObjectSelect())
                {
                    return RunInTransaction(doc, db, tr => ObjectSelector.Select(tr, db, req.Filter));
                }

                if (req.IsSampleLineCreate())
                {
                    // Creating sample lines changes the drawing, so this branch refreshes
                    // afterwards, unlike the sample-line list above.
                    return RunAndRefresh(doc, db, tr => SampleLineBuilder.Create(tr, db, req));
                }

                if (req.IsSectionViewCreate())
                {
                    // The same alignment-name fallback used for PVI edits, applied before section
                    // views are built.
                    if (((req.Names == null) || (req.Names.Length == 0)))
                    {
                        if ((string.IsNullOrWhiteSpace(req.AlignmentName) == false))
                        {
                            req.Names = new[] { req.AlignmentName };
                        }

                    }

                    return RunAndRefresh(doc, db, tr => SectionViewBuilder.Create(tr, db, req));
                }

                if (req.IsSurfaceProfile())
                {
                    return RunInTransaction(doc, db, tr => SurfaceProfileBuilder.Build(tr, db, req));
                }

                if (req.IsSectionEdit())
                {
                    return RunAndRefresh(doc, db, tr => SectionEditor.Edit(tr, db, req));
                }

                if (req.IsProfileViewExport())
                {
                    // Export is called without the lock or transaction opened here.
                    return ProfileViewExport.Export(req.TargetName, req.TargetPath);
                }

                if (req.IsGeometryDraw())
                {
                    return RunInTransaction(doc, db, tr => GeometryWriter.Draw(tr, db, req));
                }

                if ((req.Method == "viewport_capture"))
                {
                    // This handler and those that follow receive the document itself and get no
                    // lock or transaction from the dispatcher.
                    return ViewportCapture.Capture(doc, db, req);
                }

                if ((req.Method == "overlay_attach"))
                {
                    return OverlayAttacher.Attach(doc, db, req);
                }

                if (req.IsViewZoom())
                {
                    return ViewZoom.Run(doc, db, req);
                }

                if (req.IsViewCapture())
                {
                    return ViewCapture.Run(doc, db, req);
                }

                if (req.IsSelectionInfo())
                {
                    // This is the only handler here whose result is an object serialized by the
                    // dispatcher. The others return finished strings.
                    return JsonConvert.SerializeObject(SelectionInfo.Collect(doc, db, req));
                }

                if (req.IsCommandRun())
                {
                    return CommandRunner.Run(doc, db, req);
                }

                if (req.IsLayerList())
                {
                    return RunInTransaction(doc, db, tr => LayerList.Build(tr, db));
                }

                if (req.IsPlot())
                {
                    return PlotRunner.Run(doc, db, req);
                }

                if (req.IsLabelCreate())
                {
                    return RunAndRefresh(doc, db, tr => LabelBuilder.Create(tr, db, req));
                }

                if (req.IsGradingCreate())
                {
                    return RunAndRefresh(doc, db, tr => GradingBuilder.Create(tr, db, req));
                }

                if (req.IsEntityList())
                {
                    return RunInTransaction(doc, db, tr => EntityList.Build(tr, db));
                }

                if (req.IsSceneSummary())
                {
                    // The scene summary predicate calls the same reader as the read_scene method
                    // at the top.
                    return RunInTransaction(doc, db, tr => SceneReader.Read(tr, db, req));
                }

                if (req.IsPolylineDraw())
                {
                    return PolylineDrawer.Draw(doc, db, req);
                }

                if (req.IsLineDraw())
                {
                    return LineDrawer.Draw(doc, db, req);
                }

                if (req.IsCurbReturnPlan())
                {
                    return CurbReturnPlanner.Plan(doc, db, req);
                }

                if (req.IsCurbRampDraw())
                {
                    return CurbRampDrawer.DrawCurbRamps(doc, db, req);
                }

                if (req.IsEntityOffset())
                {
                    return EntityOffsetter.Offset(doc, db, req);
                }

                if (req.IsEntityMove())
                {
                    return EntityMover.Move(doc, db, req);
                }

                if ((req.Method == "erase_entities"))
                {
                    return EntityEraser.Erase(doc, db, req);
                }

                if ((req.Method == "fillet_entities"))
                {
                    return EntityFilleter.Fillet(doc, db, req);
                }

                if ((req.Method == "solve_curb_return"))
                {
                    // The curb-return solver receives only the request, with no document or
                    // database.
                    return CurbReturnSolver.Solve(req);
                }

                if (req.IsSelectionExport())
                {
                    // Export works from the active selection. The request's fields are not passed
                    // on.
                    return SelectionExporter.ExportActiveSelection(doc, db);
                }

                if (req.IsEntityProbe())
                {
                    return EntityProbe.FindEntitiesAtPoint(doc, db, req);
                }

                if (req.IsXrefPathFix())
                {
                    return XrefPathCommands.FixXrefPaths(doc, db, req);
                }

                if ((req.Method == "list_underlays"))
                {
                    // Underlays are listed by method name inside a plain transaction.
                    return RunInTransaction(doc, db, tr => UnderlayList.Build(tr, db, req));
                }

                if (req.IsDgnImport())
                {
                    return DgnImporter.ImportDgn(doc, db, req);
                }

                if (req.IsTableCreate())
                {
                    return RunInTransaction(doc, db, tr => TableWriter.Create(tr, db, req));
                }

                if (req.IsObjectSearch())
                {
                    return RunInTransaction(doc, db, tr => ObjectSearchCommands.FindObjects(tr, db, req));
                }

                if (req.IsObjectParameterQuery())
                {
                    return RunInTransaction(doc, db, tr => ObjectParameterCommands.GetObjectParameters(tr, db, req));
                }

                if (req.IsObjectParameterSet())
                {
                    return RunAndRefresh(doc, db, tr => SetParameterCommand.SetObjectParameter(tr, db, req));
                }

                if (req.IsStyleList())
                {
                    return RunInTransaction(doc, db, tr => StyleList.Build(tr, db, req));
                }

                if (req.IsPropertySetList())
                {
                    // The fourth argument is passed as its type's default value.
                    return RunInTransaction(doc, db, tr => PropertySetList.Build(tr, db, req, default!));
                }

                if (req.IsBlockList())
                {
                    return RunInTransaction(doc, db, tr => BlockList.Build(tr, db, req));
                }

                if (req.IsXrefList())
                {
                    return RunInTransaction(doc, db, tr => XrefList.Build(tr, db, req));
                }

                if (req.IsParcelList())
                {
                    return RunInTransaction(doc, db, tr => ParcelList.Build(tr, db, req));
                }

                if (req.IsGroupList())
                {
                    return RunInTransaction(doc, db, tr => GroupList.Build(tr, db, req));
                }

                if (req.IsLabelList())
                {
                    return RunInTransaction(doc, db, tr => LabelList.Build(tr, db, req));
                }

                if (req.IsEntityDataGet())
                {
                    return RunInTransaction(doc, db, tr => EntityDataCommands.GetEntityData(tr, db, req));
                }

                if (req.IsEntityDataSet())
                {
                    // Setting entity data runs through the plain transaction helper, so no refresh
                    // follows it.
                    return RunInTransaction(doc, db, tr => EntityDataCommands.SetEntityData(tr, db, req));
                }

                if ((req.Method == "get_surface_elevation"))
                {
                    return RunInTransaction(doc, db, tr => SurfaceLookup.GetSurfaceElevation(tr, db, req));
                }

                if ((req.Method == "get_surface_stats"))
                {
                    return RunInTransaction(doc, db, tr => SurfaceLookup.GetSurfaceStats(tr, db, req));
                }

                if ((req.Method == "list_surfaces_detail"))
                {
                    return RunInTransaction(doc, db, tr => SurfaceLookup.ListSurfacesDetail(tr, db, req));
                }

                if ((req.Method == "create_tin_surface"))
                {
                    // Surface creation, breakline addition and volume computation all refresh
                    // afterwards, while the three lookups above do not.
                    return RunAndRefresh(doc, db, tr => SurfaceLookup.CreateTinSurface(tr, db, req));
                }

                if ((req.Method == "add_surface_breaklines"))
                {
                    return RunAndRefresh(doc, db, tr => SurfaceLookup.AddSurfaceBreaklines(tr, db, req));
                }

                if ((req.Method == "compute_volume_between_surfaces"))
                {
                    return RunAndRefresh(doc, db, tr => SurfaceLookup.ComputeVolumeBetweenSurfaces(tr, db, req));
                }

                if ((req.Method == "create_alignment_from_polyline"))
                {
                    return RunAndRefresh(doc, db, tr => AlignmentTools.CreateFromPolyline(tr, db, req));
                }

                if ((req.Method == "create_alignment_from_cogo_points"))
                {
                    return RunAndRefresh(doc, db, tr => AlignmentTools.CreateFromCogoPoints(tr, db, req));
                }

                if ((req.Method == "list_alignment_geometry"))
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.ListGeometry(tr, db, req));
                }

                if ((req.Method == "create_alignment_best_fit"))
                {
                    return RunAndRefresh(doc, db, tr => AlignmentTools.CreateBestFit(tr, db, req));
                }

                if ((req.Method == "simplify_alignment_geometry"))
                {
                    return RunAndRefresh(doc, db, tr => AlignmentTools.SimplifyGeometry(tr, db, req));
                }

                if ((req.Method == "extract_centerline_polyline"))
                {
                    // Extracting the centerline polyline uses the plain helper, so no refresh
                    // follows.
                    return RunInTransaction(doc, db, tr => AlignmentTools.ExtractCenterlinePolyline(tr, db, req));
                }

                if ((req.Method == "draw_road_bands"))
                {
                    // The road band, offset and turn-pocket drawing methods run in a plain
                    // transaction without refresh.
                    return RunInTransaction(doc, db, tr => RoadBandDrawer.DrawRoadBands(tr, db, req));
                }

                if ((req.Method == "draw_section_offsets"))
                {
                    return RunInTransaction(doc, db, tr => RoadBandDrawer.DrawSectionOffsets(tr, db, req));
                }

                if ((req.Method == "draw_offsets_from_polyline"))
                {
                    return RunInTransaction(doc, db, tr => RoadBandDrawer.DrawOffsetsFromPolyline(tr, db, req));
                }

                if ((req.Method == "draw_left_turn_pocket"))
                {
                    return RunInTransaction(doc, db, tr => LeftTurnPocketBuilder.BuildLeftTurnPocket(tr, db, req));
                }

                // Two method names map to the same right-turn builder.
                if (((req.Method == "draw_right_turn_pocket")
                            || (req.Method == "draw_right_turn_lane")))
                {
                    return RunInTransaction(doc, db, tr => RightTurnPocketBuilder.BuildRightTurnPocket(tr, db, req));
                }

                // Two method names map to the same island builder.
                if (((req.Method == "draw_channelized_island")
                            || (req.Method == "draw_channelizing_island_fhwa")))
                {
                    return RunInTransaction(doc, db, tr => ChannelizedIslandBuilder.BuildIsland(tr, db, req));
                }

                if ((req.Method == "get_station_offset"))
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.GetStationOffset(tr, db, req));
                }

                if ((req.Method == "get_point_at_station"))
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.GetPointAtStation(tr, db, req));
                }

                if ((req.Method == "list_alignments_detail"))
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.ListAlignmentsDetail(tr, db, req));
                }

                if ((req.Method == "find_plan_junctions"))
                {
                    return RunInTransaction(doc, db, tr => JunctionFinder.FindPlanJunctions(tr, db, req));
                }

                if ((req.Method == "list_cogo_points"))
                {
                    return RunInTransaction(doc, db, tr => CogoPointTools.ListCogoPoints(tr, db, req));
                }

                if ((req.Method == "create_cogo_point"))
                {
                    return RunAndRefresh(doc, db, tr => CogoPointTools.CreateCogoPoint(tr, db, req));
                }

                if ((req.Method == "project_cogo_to_profile"))
                {
                    // Projection to a profile receives the document and is not wrapped in a lock
                    // or transaction here.
                    return CogoPointTools.ProjectCogoToProfile(doc, db, req);
                }

                if ((req.Method == "create_point_group"))
                {
                    return RunAndRefresh(doc, db, tr => CogoPointTools.CreatePointGroup(tr, db, req));
                }

                if ((req.Method == "get_point_group"))
                {
                    return RunInTransaction(doc, db, tr => CogoPointTools.GetPointGroup(tr, db, req));
                }

                if ((req.Method == "list_point_groups"))
                {
                    return RunInTransaction(doc, db, tr => CogoPointTools.ListPointGroups(tr, db, req));
                }

                // A corridor creation can arrive encoded in the alignment name of a list_corridors
                // call. The prefix is matched case-insensitively. This branch must stay before the
                // plain list_corridors branch, or the encoded request would only be listed.
                if ((((req.Method == "list_corridors")
                            && ((string.IsNullOrWhiteSpace(req.AlignmentName) == false)
                            && req.AlignmentName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase)))))
                {
                    // Split keeps empty fields, so "__CREATE_CORRIDOR__||CL1|Asm|FG" still has 5
                    // parts and yields an empty corridor name.
                    string[] parts = req.AlignmentName.Split('|');
                    // Fewer than five pipe-separated fields is rejected. Fields after the fifth
                    // are ignored.
                    if ((parts.Length < 5))
                    {
                        return Error("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                    }

                    req.Operation = "create_corridor";
                    // Each field is trimmed. "__create_corridor__| Main | CL1 | Asm | FG " gives
                    // corridor "Main", alignment "CL1", assembly list ["Asm"] and profile "FG".
                    req.CorridorName = parts[1].Trim();
                    req.AlignmentName = parts[2].Trim();
                    req.AssemblyNames = new[] { parts[3].Trim() };
                    req.ProfileName = parts[4].Trim();
                    return RunAndRefresh(doc, db, tr => CorridorOperations.Run(tr, db, req));
                }

                if ((req.Method == "list_corridors"))
                {
                    return RunInTransaction(doc, db, tr => CorridorTools.ListCorridors(tr, db, req));
                }

                if ((req.Method == "rebuild_corridor"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.RebuildCorridor(tr, db, req));
                }

                if ((req.Method == "create_corridor_surface"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.CreateCorridorSurface(tr, db, req));
                }

                if ((req.Method == "get_corridor_codes"))
                {
                    return RunInTransaction(doc, db, tr => CorridorTools.GetCorridorCodes(tr, db, req));
                }

                if ((req.Method == "extract_corridor_feature_lines"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.ExtractFeatureLines(tr, db, req));
                }

                if ((req.Method == "set_corridor_regions"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.SetRegions(tr, db, req));
                }

                if ((req.Method == "split_corridor_region"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.SplitRegion(tr, db, req));
                }

                if ((req.Method == "set_corridor_region_frequency"))
                {
                    return RunAndRefresh(doc, db, tr => CorridorTools.SetRegionFrequency(tr, db, req));
                }

                if ((req.Method == "join_target_polylines"))
                {
                    // Joining target polylines refreshes through AfterTargetEdit and not the
                    // general AfterEdit.
                    return RunAndRefreshTargets(doc, db, tr => PolylineJoiner.JoinTargetPolylines(tr, db, req));
                }

                if ((req.Method == "fillet_target_polylines"))
                {
                    return RunAndRefreshTargets(doc, db, tr => PolylineFilleter.FilletTargetPolylines(tr, db, req));
                }

                if (((req.Method == "resolve_corridor_targets")
                            || ((req.Method == "assign_corridor_targets")
                            || ((req.Method == "list_corridor_region_targets")
                            || ((req.Method == "list_corridor_regions")
                            || ((req.Method == "audit_corridor_target_geometry")))))))
                {
                    // Each of the five method names is translated into the operation string that
                    // CorridorOperations expects. For example, list_corridor_region_targets
                    // becomes "list_region_targets".
                    req.Operation = ((req.Method == "resolve_corridor_targets")
                                ? "resolve_targets"
                                : ((req.Method == "assign_corridor_targets")
                                ? "assign_targets"
                                : ((req.Method == "list_corridor_region_targets")
                                ? "list_region_targets"
                                : ((req.Method == "list_corridor_regions")
                                ? "list_corridor_regions"
                                : ((req.Method == "audit_corridor_target_geometry")
                                ? "audit_target_geometry"
                                : req.Operation)))));
                    // Only an assign or create operation refreshes the drawing. Resolve, list and
                    // audit run in a plain transaction.
                    return ((req.Operation == "assign_targets")
                                || (req.Operation == "create_corridor"))
                                ? RunAndRefresh(doc, db, tr => CorridorOperations.Run(tr, db, req))
                                : RunInTransaction(doc, db, tr => CorridorOperations.Run(tr, db, req));
                }

                if ((req.Method == "list_layer_element_map"))
                {
                    return RunInTransaction(doc, db, tr => CrossSectionTools.ListLayerElementMap(tr, db, req));
                }

                if ((req.Method == "sample_cross_section"))
                {
                    return RunInTransaction(doc, db, tr => CrossSectionTools.SampleCrossSection(tr, db, req));
                }

                if ((req.Method == "scan_cross_sections"))
                {
                    return RunInTransaction(doc, db, tr => CrossSectionTools.ScanCrossSections(tr, db, req));
                }

                if ((req.Method == "infer_assembly_signature"))
                {
                    return RunInTransaction(doc, db, tr => CrossSectionTools.InferAssemblySignature(tr, db, req));
                }

                if ((req.Method == "compare_region_layout"))
                {
                    return RunInTransaction(doc, db, tr => RegionLayoutTools.CompareRegionLayout(tr, db, doc, req));
                }

                if ((req.Method == "inspect_road_layout"))
                {
                    return RunInTransaction(doc, db, tr => RegionLayoutTools.InspectRoadLayout(tr, db, req));
                }

                if ((req.Method == "inspect_region_assembly"))
                {
                    return RunInTransaction(doc, db, tr => RegionLayoutTools.InspectRegionAssembly(tr, db, req));
                }

                if (((req.Method == "create_assembly")
                            || (req.Method == "create_assembly_from_signature")))
                {
                    // The assembly name is read from the params JSON. A null params string is
                    // treated as "{}", and a parse failure is swallowed, leaving the name null so
                    // the call falls through to normal assembly creation.
                    string assemblyName = null;
                    try
                    {
                        assemblyName = JObject.Parse(req.ParamsJson() ?? "{}")["assemblyName"]?.Value<string>();
                    }
                    catch { }
                    // The same corridor encoding as in the list_corridors branch is accepted here
                    // in the assembly name, and it creates a corridor instead of an assembly.
                    if ((!string.IsNullOrWhiteSpace(assemblyName) && assemblyName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase)))
                    {
                        string[] parts = assemblyName.Split('|');
                        if ((parts.Length < 5))
                            return Error("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                        req.Operation = "create_corridor";
                        req.CorridorName = parts[1].Trim();
                        req.AlignmentName = parts[2].Trim();
                        req.AssemblyNames = new[] { parts[3].Trim() };
                        req.ProfileName = parts[4].Trim();
                        return RunAndRefresh(doc, db, tr => CorridorOperations.Run(tr, db, req));
                    }

                    // Without the encoded prefix, the assembly builder runs and the drawing is
                    // refreshed.
                    return RunAndRefresh(doc, db, tr => AssemblyBuilder.CreateAssembly(tr, db, req));
                }

                if (((req.Method == "list_assembly_subassemblies")
                            || ((req.Method == "add_subassembly")
                            || ((req.Method == "remove_subassembly")
                            || (req.Method == "set_subassembly_param")))))
                {
                    // All four subassembly methods refresh, including the list method, which comes
                    // from sharing one Manage entry point.
                    return RunAndRefresh(doc, db, tr => SubassemblyTools.Manage(tr, db, req));
                }

                if ((req.Method == "apply_corridor_targets"))
                {
                    // A blank operation defaults to create_corridor, so a bare
                    // apply_corridor_targets request creates a corridor.
                    if (string.IsNullOrWhiteSpace(req.Operation))
                    {
                        req.Operation = "create_corridor";
                    }

                    // Only create and assign refresh the drawing. Any other operation supplied by
                    // the caller runs in a plain transaction.
                    return ((req.Operation == "create_corridor")
                                || (req.Operation == "assign_targets"))
                                ? RunAndRefresh(doc, db, tr => CorridorOperations.Run(tr, db, req))
                                : RunInTransaction(doc, db, tr => CorridorOperations.Run(tr, db, req));
                }

                if ((req.Method == "list_feature_lines"))
                {
                    return RunInTransaction(doc, db, tr => FeatureLineTools.List(tr, db, req));
                }

                if ((req.Method == "create_feature_line"))
                {
                    return RunAndRefresh(doc, db, tr => FeatureLineTools.Create(tr, db, req));
                }

                if ((req.Method == "create_feature_line_from_polyline"))
                {
                    return RunAndRefresh(doc, db, tr => FeatureLineTools.CreateFromPolyline(tr, db, req));
                }

                if ((req.Method == "set_feature_line_elevations"))
                {
                    return RunAndRefresh(doc, db, tr => FeatureLineTools.SetElevations(tr, db, req));
                }

                if (((req.Method == "add_text")
                            || ((req.Method == "add_mtext")
                            || ((req.Method == "add_leader")
                            || ((req.Method == "create_hatch")
                            || ((req.Method == "dim_linear")
                            || ((req.Method == "dim_aligned")
                            || ((req.Method == "dim_radius")
                            || (req.Method == "dim_diameter")))))))))
                {
                    // All eight annotation methods are passed on together with the request, and no
                    // lock or transaction is opened here.
                    return AnnotationCommands.Run(doc, db, req);
                }

                if (((req.Method == "list_layouts")
                            || ((req.Method == "list_sheets")
                            || ((req.Method == "create_sheet")
                            || ((req.Method == "delete_sheet")
                            || ((req.Method == "create_sheet_set")
                            || ((req.Method == "list_viewports")
                            || (req.Method == "add_viewport"))))))))
                {
                    // Sheet parameters come from the params JSON, or from the whole raw text when
                    // the request has no params.
                    SheetRequest sheetRequest = SheetRequest.Parse((req.ParamsJson() ?? json));
                    // Every sheet method refreshes the drawing, including the list methods.
                    return RunAndRefresh(doc, db, tr => SheetCommands.Run(sheetRequest, tr, db));
                }

                // Reached only when no branch matched. The message ends with the unmatched method
                // name in quotes.
                return Error(("DISPATCH-20260806 no handler for '"
                                + (req.Method + "'.")));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and returned. The stack trace is dropped.
                Log.Write(("DirectDispatch ERROR: " + ex.Message));
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// Opens the document lock first and the transaction inside it, so the transaction is
        /// disposed before the lock is released. Commit runs only if work returns. An exception
        /// skips Commit, and disposing an uncommitted transaction aborts it. Read-only handlers are
        /// committed as well.
        /// </summary>
        private static string RunInTransaction(Document doc, Database db, Func<Transaction, string> work)
        {
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    string result = work(tr);
                    tr.Commit();
                    return result;
                }
            }
        }

        /// <summary>
        /// The refresh runs after the commit and after the lock is released, and only if work did
        /// not throw. It reads the stored per-thread request rather than a parameter.
        /// </summary>
        private static string RunAndRefresh(Document doc, Database db, Func<Transaction, string> work)
        {
            string result = RunInTransaction(doc, db, work);
            DrawingRefresh.AfterEdit(doc, DirectDispatcher.currentRequest);
            return result;
        }

        /// <summary>
        /// Same sequence as RunAndRefresh, but it calls the target-specific refresh, which is used
        /// by the target polyline join and fillet methods.
        /// </summary>
        private static string RunAndRefreshTargets(Document doc, Database db, Func<Transaction, string> work)
        {
            string result = RunInTransaction(doc, db, work);
            DrawingRefresh.AfterTargetEdit(doc, DirectDispatcher.currentRequest);
            return result;
        }

        /// <summary>
        /// Every failure reply has the same shape: a false flag and a one-element message array.
        /// Error("No active document.") yields false with ["No active document."].
        /// </summary>
        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(new ErrorReport<bool, string[]>(false, new[] { message }));
        }
    }
}
