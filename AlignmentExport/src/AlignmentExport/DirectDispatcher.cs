/*
 * Routes one JSON request from the pipe listener to a drawing handler and returns that handler's
 * JSON string. Dispatch parses the text into a PipeRequest, stores it in a thread-static slot,
 * then walks a long chain of action tests in a fixed order, and the first match returns. Most
 * branches pass a callback to RunInTransaction, which locks the document and commits a transaction
 * around it, or to RunAndRegen or RunAndRegenIfNeeded, which also regenerate the view using the
 * stored request. Other branches pass the document straight to a handler that opens its own
 * transactions. A missing document, a parse error, a malformed corridor encoding, an unmatched
 * action or a handler exception all come back in the single ok=false shape built by Fail.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Pipes;
using System.Security.Cryptography;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using acad_core = global::Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlignmentExport
{
    /// <summary>
    /// Direct-dispatch command router.
    /// </summary>
    public static class DirectDispatcher
    {
        // Thread-static: each concurrent worker has its own parsed request.
        [ThreadStatic]
        static PipeRequest _commandData;

        /// <summary>
        /// Returns a JSON string in every handled case: either the reply produced by the matching
        /// handler, passed through unchanged, or an ok=false object from Fail. Some branches
        /// rewrite fields of requestData before calling their handler, so a handler may see values
        /// the caller never sent, such as a filled-in alignment list or a translated edit action.
        /// </summary>
        public static string Dispatch(Document doc, string jsonParams)
        {
            // Without an active document there is no database to work on, so the request fails
            // before parsing.
            if (doc == null) return Fail("No active document.");

            // Only the payload length is logged, not its text. With a null payload, the ?.
            // operator yields null, which concatenates as an empty string, so the log line then
            // shows " chars" with no count.
            PipeListener.Log("DirectDispatch: " + jsonParams?.Length + " chars");

            // Declared outside the try block so the parsed request stays in scope for the routing
            // chain that follows.
            PipeRequest requestData;
            try
            {
                // Parsing is the only step before routing that rejects bad input. Everything after
                // it works on the typed request, not on the raw text, except the few branches that
                // re-read the raw JSON themselves.
                requestData = PipeRequest.FromJson(jsonParams);
            }
            catch (System.Exception ex)
            {
                // Malformed JSON is reported as an ok=false reply instead of an exception, and no
                // transaction is opened.
                return Fail("Parse error: " + ex.Message);
            }
            // Stored before any handler runs because RunAndRegen and RunAndRegenIfNeeded read it
            // to pass the request to the regen helpers. A parse failure returns earlier and leaves
            // the previous value in place on this thread.
            _commandData = requestData;

            // The database is read once from the passed document, and this same instance goes to
            // every handler and to the transaction wrappers.
            Database db = doc.Database;

            // Branch order is part of the behaviour: each test returns on its first match, so
            // where two tests could accept the same request the earlier one wins. The Is...()
            // helpers keep their matching rules in PipeRequest, so a new branch placed below one
            // of them can be shadowed without any visible sign here.
            try
            {
                // These two actions are tested before ping and every other branch, so they take
                // priority. scene_probe only reports which assembly answered and where it was
                // loaded from, and it opens no lock or transaction.
                if (requestData.Action == "read_scene" || requestData.Action == "scene_probe")
                {
                    // A literal read_scene never reaches the later IsReadScene test because this
                    // branch returns first. Both paths call the same exporter through the same
                    // locked, committed transaction, so the order does not change the reply.
                    return requestData.Action == "scene_probe" ? Newtonsoft.Json.JsonConvert.SerializeObject(new { ok = true, steps = "scene_probe_ok", handler = typeof(DirectDispatcher).Assembly.GetName().Name, handlerPath = typeof(DirectDispatcher).Assembly.Location }) : RunInTransaction(doc, db, tr => SceneExporter.ExportScene(tr, db, requestData));
                }
                // ping — lightweight health check.
                if (requestData.IsPing())
                {
                    // The ping reply is built with no lock and no transaction. Its only drawing
                    // reads are the length-unit name and the unit description that UnitDetector
                    // gets from db. The handler field is a fixed string, unlike scene_probe, which
                    // reports the assembly name through reflection.
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new { ok = true, steps = "pong", handler = "JalraRel.C3D.Automation", drawingPath = UnitDetector.UnitName(UnitDetector.GetLengthUnit(db)), drawingName = UnitDetector.GetUnitDescription(db) });
                }
                // get_drawing_info reads only the database filename and system variables, so it
                // takes no document lock and opens no transaction.
                if (requestData.Action == "get_drawing_info")
                {
                    // An unsaved drawing may have no filename, so each path piece is guarded with
                    // ?? to keep the JSON fields as strings.
                    string filename = db.Filename ?? "";
                    // Path.GetFileName on an empty string returns an empty string, so an unsaved
                    // drawing reports an empty drawingName.
                    string name = System.IO.Path.GetFileName(filename);
                    string dir = System.IO.Path.GetDirectoryName(filename) ?? "";
                    // A null version object gives an empty string through the ?. and ?? chain, so
                    // the JSON field is never null.
                    string version = acad_core.Version?.ToString() ?? "";
                    // CTAB holds the name of the current layout tab, for example Model when model
                    // space is active.
                    string tab = "";
                    // If the system variable cannot be read, the tab stays empty instead of
                    // failing the whole request.
                    try { tab = acad_core.GetSystemVariable("CTAB")?.ToString() ?? ""; } catch { }
                    // DBMOD is AutoCAD's own "this drawing has unsaved changes" flag.
                    int dbmod = 0;
                    // If reading DBMOD fails, dbmod stays 0 and the drawing is reported as not
                    // dirty.
                    try { dbmod = Convert.ToInt32(acad_core.GetSystemVariable("DBMOD")); } catch { }
                    // DBMOD is a bit field, so any non-zero value counts as dirty, whichever bits
                    // are set.
                    bool isDirty = dbmod != 0;
                    // drawingPath carries the full filename and folderPath its directory, so a
                    // caller gets both the file and the folder without splitting the path itself.
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new { ok = true, drawingName = name, drawingPath = filename, folderPath = dir, dirty = isDirty, layout = tab, version = version });
                }
                if (requestData.IsListAlignments())
                {
                    // Listing actions only read the drawing but still go through RunInTransaction,
                    // so their transaction is committed even though nothing was changed.
                    return RunInTransaction(doc, db, tr => AlignmentNameExporter.ListAlignmentNames(tr, db));
                }
                if (requestData.IsListSurfaces())
                {
                    // Surface names are read inside the same locked, committed transaction and are
                    // not followed by a regen.
                    return RunInTransaction(doc, db, tr => ProfileTools.SurfaceNameExporter.GetSurfaceNamesJson(tr, db));
                }
                if (requestData.IsListProfileStyles())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileStyleLister.ListProfileStyles(tr, db));
                }
                if (requestData.IsListProfiles())
                {
                    // When both layout names are supplied, clone the layout without a transaction.
                    if (!string.IsNullOrWhiteSpace(requestData.CloneToLayoutName) && !string.IsNullOrWhiteSpace(requestData.LayoutName))
                    {
                        // Cloning runs outside any document lock or transaction here. Any locking
                        // it needs is left to LayoutCloner.
                        return ProfileTools.LayoutCloner.CloneLayout(requestData.LayoutName, requestData.CloneToLayoutName);
                    }
                    // Without both layout names, list_profiles exports profile data for
                    // requestData.AlignmentNames as received. The single-name fallback that
                    // edit_profile and delete_profile apply is not applied here.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileExport.ExportProfileData(tr, db, requestData.AlignmentNames));
                }
                if (requestData.IsCheckProfileTieins())
                {
                    // The tie-in check receives the whole request, so any options it uses are read
                    // from requestData inside the analyzer.
                    return RunInTransaction(doc, db, tr => ProfileTools.JunctionAnalyzer.AnalyzeJunctionsJson(tr, db, requestData));
                }
                if (requestData.Action == "project_pipes_in_profile" || requestData.Action == "draw_in_profile")
                {
                    // This re-parses the original JSON into ProfileTools.ActionRequest rather than
                    // reusing requestData, so the projector sees the raw fields in its own request
                    // shape.
                    ProfileTools.ActionRequest nativeProfileRef = ProfileTools.ActionRequest.FromJson(jsonParams);
                    // Both action names reach the same projector. The re-parse above runs before
                    // RunAndRegen, so if ActionRequest.FromJson throws, the outer catch turns the
                    // error into an ok=false reply before any lock or transaction is taken.
                    return RunAndRegen(doc, db, tr => ProfileTools.ProfileProjector.ProjectStormParts(tr, db, nativeProfileRef));
                }
                if (requestData.IsCreateProfiles())
                {
                    // Profiles and views are created inside a committed transaction without a
                    // regen. create_profile_view, further down, goes through RunAndRegen instead.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileViewBuilder.CreateProfilesAndViews(tr, db, requestData.AlignmentNames, requestData.LayoutName));
                }
                if (requestData.IsAddSurfacesToProfileView())
                {
                    // Alignment names, surface names and ReplaceExisting are passed through as
                    // received. How profiles that already exist are treated is decided by the
                    // builder.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileFromSurfaceBuilder.CreateSurfaceProfiles(tr, db, requestData.AlignmentNames, requestData.SurfaceNames, requestData.ReplaceExisting));
                }
                if (requestData.IsCreateProposedProfile())
                {
                    // The proposed-profile builder receives the whole request and returns its own
                    // JSON string, which is passed back unchanged.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileLayoutBuilder.BuildProfilesJson(tr, db, requestData));
                }
                if (requestData.IsFixProfileViewElevationRange())
                {
                    // Only AlignmentNames is passed on from the request. Any other fields the
                    // caller sends for this action are not forwarded.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileViewElevations.GetElevationRangesJson(tr, db, requestData.AlignmentNames));
                }
                if (requestData.IsSetProfileViewStyle())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileViewStyleService.ApplyProfileViewStyles(tr, db, requestData));
                }
                if (requestData.IsApplyProfileViewBandSet())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileViewBandSetAssigner.AssignBandSetStyle(tr, db, requestData));
                }
                if (requestData.IsSetProfileViewStationLimits())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.StationRangeService.SetStationRangeForAlignments(tr, db, requestData));
                }
                if (requestData.IsSetProfileViewGrid())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileViewGrids.ApplyGridSettings(tr, db, requestData));
                }
                if (requestData.IsAddVerticalCurves())
                {
                    // Unset values fall back to profile "FG", crest K 11, sag K 13, a minimum
                    // curve length of 20 m and a minimum grade change of 0.3 percent.
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileCurveHelper.AddCurvesToProfiles(tr, db, requestData.AlignmentNames, requestData.ProposedProfileName ?? "FG", requestData.KCrest ?? 11.0, requestData.KSag ?? 13.0, requestData.MinCurveLengthM ?? 20.0, requestData.MinGradeChangePercent ?? 0.3));
                }
                // These normalisations write into requestData before ProfileEditor runs, so the
                // editor sees the filled-in alignment list, profile name and edit action rather
                // than the fields the caller sent.
                if (requestData.IsEditProfile())
                {
                    // Fall back to the single alignment name when no alignment list was given.
                    if ((requestData.AlignmentNames == null || requestData.AlignmentNames.Length == 0) && !string.IsNullOrWhiteSpace(requestData.AlignmentName))
                        requestData.AlignmentNames = new[] { requestData.AlignmentName };

                    // Fall back to the profile name when no proposed profile name was given.
                    if (string.IsNullOrWhiteSpace(requestData.ProposedProfileName) && !string.IsNullOrWhiteSpace(requestData.ProfileName))
                        requestData.ProposedProfileName = requestData.ProfileName;

                    // Translate a move/add/delete PVI object into an edit action when none was named.
                    if (string.IsNullOrWhiteSpace(requestData.EditAction))
                    {
                        // Only one PVI object is used, in the order move, add, delete. An explicit
                        // EditAction skips this translation entirely.
                        if (requestData.MovePVI != null)
                        {
                            // The translated names are move_pvi, add_pvi and remove_pvi. The
                            // editor receives them in EditAction together with StationAt and, for
                            // move and add, ElevationAt.
                            requestData.EditAction = "move_pvi";
                            // The metre-suffixed key wins over the plain key. If neither key is
                            // present, StationAt becomes null, and the same holds for the
                            // elevation.
                            requestData.StationAt = requestData.MovePVI.Value<double?>("stationM") ?? requestData.MovePVI.Value<double?>("station");
                            // The move object reads newElevM before elevation, while the add
                            // object reads elevM. For example, a MovePVI object with station 120
                            // and elevation 45.2 and no metre keys gives StationAt 120 and
                            // ElevationAt 45.2.
                            requestData.ElevationAt = requestData.MovePVI.Value<double?>("newElevM") ?? requestData.MovePVI.Value<double?>("elevation");
                        }
                        else if (requestData.AddPVI != null)
                        {
                            // Example: an AddPVI object with stationM 250 and elevM 101.5 sets
                            // EditAction to add_pvi, StationAt to 250 and ElevationAt to 101.5.
                            requestData.EditAction = "add_pvi";
                            requestData.StationAt = requestData.AddPVI.Value<double?>("stationM") ?? requestData.AddPVI.Value<double?>("station");
                            requestData.ElevationAt = requestData.AddPVI.Value<double?>("elevM") ?? requestData.AddPVI.Value<double?>("elevation");
                        }
                        else if (requestData.DeletePVI != null)
                        {
                            // Removing a PVI sets only the station, so ElevationAt keeps whatever
                            // value the request itself carried.
                            requestData.EditAction = "remove_pvi";
                            // A DeletePVI object that has neither stationM nor station leaves
                            // StationAt null while EditAction is still set to remove_pvi.
                            requestData.StationAt = requestData.DeletePVI.Value<double?>("stationM") ?? requestData.DeletePVI.Value<double?>("station");
                        }
                    }
                    // The edit is followed by a regen after the commit. If the editor throws, the
                    // whole edit is rolled back and the outer catch turns it into an ok=false
                    // reply.
                    return RunAndRegen(doc, db, tr => ProfileTools.ProfileEditor.RunProfileEdit(tr, db, requestData));
                }
                if (requestData.IsSetProfileStyle())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileStyleApplier.ApplyProfileStyle(tr, db, requestData));
                }
                if (requestData.IsSetProfileLabelSetStyle())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileLabelSetAssigner.AssignLabelSetToProfiles(tr, db, requestData));
                }
                if (requestData.IsConsolidateProfiles())
                {
                    // Profile pruning commits its changes but runs no regen.
                    return RunInTransaction(doc, db, tr => ProfileTools.AlignmentProfilePruner.PruneAlignmentProfiles(tr, db, requestData));
                }
                if (requestData.IsManageSubassemblies())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.SubassemblyActions.HandleAction(tr, db, requestData));
                }
                if (requestData.IsCorridorWizard())
                {
                    // The corridor wizard goes straight to CorridorActions with no CorridorAction
                    // mapping, unlike the corridor-target branches further down.
                    return RunInTransaction(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData));
                }
                if (requestData.IsCreatePointGroups())
                {
                    // This branch passes only GroupByField to a report method, inside a committed
                    // transaction without a regen.
                    return RunInTransaction(doc, db, tr => CogoPointGroupSync.GetCogoPointReport(tr, db, requestData.GroupByField));
                }
                if (requestData.IsRotatePointLabels())
                {
                    // Label rotation is followed by a regen after the commit.
                    return RunAndRegen(doc, db, tr => ProfileTools.PointLabelRotation.ApplyLabelRotations(tr, db, requestData));
                }
                if (requestData.IsDeleteProfile())
                {
                    // Fall back to the single alignment name when no alignment list was given.
                    if ((requestData.AlignmentNames == null || requestData.AlignmentNames.Length == 0) && !string.IsNullOrWhiteSpace(requestData.AlignmentName))
                        requestData.AlignmentNames = new[] { requestData.AlignmentName };

                    // Delete uses the same alignment-name fallback as edit_profile but no
                    // profile-name fallback, and it regenerates after the commit.
                    return RunAndRegen(doc, db, tr => ProfileTools.ProfileDeleteTool.DeleteLayoutProfile(tr, db, requestData));
                }
                if (requestData.IsCopyProfile())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ProfileCopier.CopyProfile(tr, db, requestData));
                }
                if (requestData.IsDesignProfile())
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.ProfileDesigner.CreateProfileDesign(tr, db, requestData));
                }
                // clone_layout passes both names straight to LayoutCloner. The blank-name checks
                // used on the list_profiles path are not applied here, so empty or whitespace
                // names reach the cloner unchanged.
                if (requestData.IsCloneLayout())
                {
                    // As above, the clone is called without a lock or transaction from this
                    // method.
                    return ProfileTools.LayoutCloner.CloneLayout(requestData.LayoutName, requestData.CloneToLayoutName);
                }
                if (requestData.IsUpdateBlockAttributes())
                {
                    return RunInTransaction(doc, db, tr => BlockAttributeUpdater.UpdateBlockAttributes(tr, db, requestData));
                }
                if (requestData.Action == "viewport_capture")
                {
                    // Handlers that receive doc rather than a transaction open and commit their
                    // own transactions. None of them gets the lock or regen used by the wrappers.
                    return ProfileTools.ViewportCapture.CaptureViewport(doc, db, requestData);
                }
                if (requestData.Action == "overlay_attach")
                {
                    // The underlay attacher, like the viewport handlers below, receives doc and db
                    // directly rather than a transaction from this method.
                    return ProfileTools.UnderlayAttacher.AttachImageUnderlay(doc, db, requestData);
                }
                if (requestData.IsSetViewportView())
                {
                    return AlignmentViewportCommands.SetViewportView(doc, db, requestData);
                }
                if (requestData.IsZoomViewportToBox())
                {
                    return ViewportBoxCommands.ZoomViewportToBox(doc, db, requestData);
                }
                if (requestData.IsSetViewportDirect())
                {
                    // SetViewportDirect returns an object rather than a string, so this branch
                    // serializes whatever it returns, whether success or failure, as JSON.
                    return Newtonsoft.Json.JsonConvert.SerializeObject(SheetViewportSetter.SetViewportDirect(doc, db, requestData));
                }
                if (requestData.IsAnnotatePpSheet())
                {
                    // Sheet annotation receives the document and returns its own JSON string,
                    // which is passed back as is.
                    return PlanAnnotator.AnnotateSheet(doc, db, requestData);
                }
                if (requestData.IsReadViewFrames())
                {
                    // View frames are only read here, so this branch commits without a regen.
                    return RunInTransaction(doc, db, tr => ViewFrameReader.ReadViewFrames(tr, db));
                }
                if (requestData.IsCreatePpLayout())
                {
                    return SheetLayoutBuilder.CreateLayoutSheet(doc, db, requestData);
                }
                if (requestData.IsCreateProfileView())
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.ProfileViewCreator.CreateProfileViewFromRequest(tr, db, requestData));
                }
                if (requestData.IsFixProfileElevationRange())
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.SurfaceClearanceAdjuster.AdjustProfileToSurface(tr, db, requestData));
                }
                if (requestData.IsAnalyzeDrawing())
                {
                    return RunInTransaction(doc, db, tr => RoadDesignAnalyzer.AnalyzeDrawing(tr, db));
                }
                if (requestData.IsReadScene())
                {
                    return RunInTransaction(doc, db, tr => SceneExporter.ExportScene(tr, db, requestData));
                }
                // Road layout, intersection, fillet, curb-ramp, junction and driveway tools all
                // receive doc and db and return their own JSON. None of them is wrapped in a lock,
                // transaction or regen by this method.
                if (requestData.IsDrawRoadLayout())
                {
                    return RoadLayoutTool.HandleRequest(doc, db, requestData);
                }
                if (requestData.IsDrawIntersection())
                {
                    return IntersectionDrawer.RunFromRequest(doc, db, requestData);
                }
                if (requestData.IsDrawDetailedTIntersection())
                {
                    return ApproachFillets.RunStep(doc, db, requestData);
                }
                if (requestData.IsDrawCurbRamps())
                {
                    return CurbRampDrawer.DrawCurbRamps(doc, db, requestData);
                }
                if (requestData.IsJunctionScene())
                {
                    return ProfileTools.JunctionCommands.Run(doc, db, requestData);
                }
                if (requestData.IsDrawDriveway())
                {
                    return DrivewayBuilder.ExecuteFromRequest(doc, db, requestData);
                }
                if (requestData.Action == "erase_entities")
                {
                    // Erase and fillet commands also take the document directly, so any locking
                    // and regeneration they need happens inside them.
                    return ProfileTools.EraseEntitiesCommand.Execute(doc, db, requestData);
                }
                if (requestData.Action == "fillet_entities")
                {
                    return ProfileTools.FilletCommands.FilletFromJson(doc, db, requestData);
                }
                if (requestData.Action == "solve_curb_return")
                {
                    // solve_curb_return receives neither document nor database. Its handler works
                    // only from the request, and no lock or transaction is taken here.
                    return ProfileTools.CurbReturnHandler.SolveCurbReturnJson(requestData);
                }
                if (requestData.IsGetC3dActiveSelection())
                {
                    // Only doc and db are passed to the selection collector; no transaction is
                    // opened by this method.
                    return ProfileTools.GetC3dActiveSelection.CollectSelection(doc, db);
                }
                if (requestData.IsFindObjects())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ObjectFinder.FindObjects(tr, db, requestData));
                }
                if (requestData.IsGetObjectParameters())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ObjectParameterReader.GetObjectParameters(tr, db, requestData));
                }
                if (requestData.IsSetObjectParameter())
                {
                    // Writing an object parameter is followed by a regen. The property-set writes
                    // below commit without one.
                    return RunAndRegen(doc, db, tr => ProfileTools.ObjectParameterWriter.SetObjectParameter(tr, db, requestData));
                }
                if (requestData.IsGetPropertySets())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.ListPropertySets.Query(tr, db, requestData));
                }
                if (requestData.IsSetPropertySetValue())
                {
                    // The property-set branches from here to set_entity_data each run in a plain
                    // locked, committed transaction without a regen.
                    return RunInTransaction(doc, db, tr => ProfileTools.SetPropertySetValue.WriteValue(tr, db, requestData, null));
                }
                if (requestData.IsCreatePropertySetDefinition())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.CreatePropertySetDefinition.CreateDefinition(tr, db, requestData));
                }
                if (requestData.IsAttachPropertySet())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.AttachPropertySet.AttachToEntities(tr, db, requestData));
                }
                if (requestData.IsDetachPropertySet())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.DetachPropertySet.DetachFromEntities(tr, db, requestData));
                }
                if (requestData.IsBulkSetPropertySetValue())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.BulkSetPropertySetValue.ApplyUpdates(tr, db, requestData));
                }
                if (requestData.IsPopulatePropertySets())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.PopulatePropertySets.PopulateValues(tr, db, requestData));
                }
                if (requestData.IsGetEntityData())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.EntityDataCommands.GetEntityData(tr, db, requestData));
                }
                if (requestData.IsSetEntityData())
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.EntityDataCommands.SetEntityData(tr, db, requestData));
                }
                // ---- Surfaces ----
                if (requestData.Action == "get_surface_elevation")
                {
                    // Surface queries commit without a regen. The three surface-changing actions
                    // below add a regen after the commit.
                    return RunInTransaction(doc, db, tr => ProfileTools.SurfaceCommands.GetSurfaceElevation(tr, db, requestData));
                }
                if (requestData.Action == "get_surface_stats")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.SurfaceCommands.GetSurfaceStats(tr, db, requestData));
                }
                if (requestData.Action == "list_surfaces_detail")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.SurfaceCommands.ListSurfaces(tr, db, requestData));
                }
                if (requestData.Action == "create_tin_surface")
                {
                    // TIN creation, breakline additions and volume computation all use
                    // RunAndRegen, so each redraws after its commit.
                    return RunAndRegen(doc, db, tr => ProfileTools.SurfaceCommands.CreateTinSurface(tr, db, requestData));
                }
                if (requestData.Action == "add_surface_breaklines")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.SurfaceCommands.AddSurfaceBreaklines(tr, db, requestData));
                }
                if (requestData.Action == "compute_volume_between_surfaces")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.SurfaceCommands.ComputeVolumeBetweenSurfaces(tr, db, requestData));
                }

                // ---- Alignments ----
                if (requestData.Action == "create_alignment_from_polyline")
                {
                    // Alignment creation and geometry edits use RunAndRegen. Geometry listing,
                    // centreline extraction and the station and point lookups use a plain
                    // transaction.
                    return RunAndRegen(doc, db, tr => AlignmentTools.AlignmentCommands.CreateAlignmentFromPolyline(tr, db, requestData));
                }
                if (requestData.Action == "create_alignment_from_cogo_points")
                {
                    return RunAndRegen(doc, db, tr => AlignmentTools.AlignmentCommands.CreateAlignmentFromCogoPoints(tr, db, requestData));
                }
                if (requestData.Action == "list_alignment_geometry")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.AlignmentCommands.GetAlignmentGeometry(tr, db, requestData));
                }
                if (requestData.Action == "create_alignment_best_fit")
                {
                    return RunAndRegen(doc, db, tr => AlignmentTools.AlignmentCommands.CreateBestFitAlignment(tr, db, requestData));
                }
                if (requestData.Action == "simplify_alignment_geometry")
                {
                    return RunAndRegen(doc, db, tr => AlignmentTools.AlignmentCommands.SimplifyAlignmentGeometry(tr, db, requestData));
                }
                if (requestData.Action == "extract_centerline_polyline")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.AlignmentCommands.ExtractCenterlinePolyline(tr, db, requestData));
                }

                // ---- Road-section geometry ----
                if (requestData.Action == "draw_road_bands")
                {
                    // The road-section branches, including turn pockets and islands, commit
                    // without a regen, unlike the alignment-creating branches above.
                    return RunInTransaction(doc, db, tr => AlignmentTools.RoadSectionOffsets.DrawRoadBands(tr, db, requestData));
                }
                if (requestData.Action == "draw_section_offsets")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RoadSectionOffsets.DrawSectionOffsets(tr, db, requestData));
                }
                if (requestData.Action == "draw_offsets_from_polyline")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RoadSectionOffsets.DrawOffsetsFromPolyline(tr, db, requestData));
                }
                if (requestData.Action == "draw_left_turn_pocket")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.LeftTurnPocketBuilder.BuildPocketJson(tr, db, requestData));
                }
                // Both right-turn action names reach the same builder, and the two island names
                // below likewise share one tool.
                if (requestData.Action == "draw_right_turn_pocket" || requestData.Action == "draw_right_turn_lane")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RightTurnBuilder.BuildRightTurnPocket(tr, db, requestData));
                }
                if (requestData.Action == "draw_channelized_island" || requestData.Action == "draw_channelizing_island_fhwa")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.ChannelizedIslandTool.DrawChannelizedIsland(tr, db, requestData));
                }
                if (requestData.Action == "get_station_offset")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.AlignmentCommands.GetStationOffsets(tr, db, requestData));
                }
                if (requestData.Action == "get_point_at_station")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.AlignmentCommands.GetPointsAtStations(tr, db, requestData));
                }
                if (requestData.Action == "list_alignments_detail")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.AlignmentCommands.ListAlignments(tr, db, requestData));
                }
                if (requestData.Action == "find_plan_junctions")
                {
                    // find_plan_junctions sits in the alignment group but calls the junction
                    // report builder from ProfileTools.
                    return RunInTransaction(doc, db, tr => ProfileTools.JunctionFinder.BuildJunctionReport(tr, db, requestData));
                }

                // ---- COGO points and point groups ----
                if (requestData.Action == "list_cogo_points")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.CivilPointTools.ListCogoPoints(tr, db, requestData));
                }
                if (requestData.Action == "create_cogo_point")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CivilPointTools.CreateCogoPoints(tr, db, requestData));
                }
                if (requestData.Action == "project_cogo_to_profile")
                {
                    // Projecting COGO points to a profile takes the document and handles its own
                    // transactions, unlike the other point actions in this group.
                    return ProfileTools.CivilPointTools.ProjectCogoToProfile(doc, db, requestData);
                }
                if (requestData.Action == "create_point_group")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CivilPointTools.CreatePointGroup(tr, db, requestData));
                }
                if (requestData.Action == "get_point_group")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.CivilPointTools.GetPointGroup(tr, db, requestData));
                }
                if (requestData.Action == "list_point_groups")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.CivilPointTools.ListPointGroups(tr, db, requestData));
                }

                // ---- Corridors ----
                // A corridor creation may arrive encoded in the alignment name.
                if (requestData.Action == "list_corridors" && !string.IsNullOrWhiteSpace(requestData.AlignmentName) && requestData.AlignmentName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase))
                {
                    // The tag is split on '|' and fields are read by position. For example,
                    // "__CREATE_CORRIDOR__|C1|Main|Asm1|FG" gives corridor C1, alignment Main,
                    // assembly Asm1 and profile FG. Segments past the fifth are ignored, and blank
                    // segments pass through as empty strings after Trim.
                    string[] parts = requestData.AlignmentName.Split('|');
                    // Fewer than five segments means the positional reads below would be out of
                    // range, so the request is rejected first.
                    if (parts.Length < 5)
                    {
                        return Fail("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                    }
                    // Setting CorridorAction tells CorridorActions which operation to run.
                    // requestData.Action itself stays list_corridors.
                    requestData.CorridorAction = "create_corridor";
                    requestData.CorridorName = parts[1].Trim();
                    // AlignmentName is overwritten here, so the encoded string no longer exists
                    // once the corridor action runs.
                    requestData.AlignmentName = parts[2].Trim();
                    // The single assembly becomes a one-element array that replaces any
                    // AssemblyNames the request carried, and ProfileName is overwritten in the
                    // same way on the next line.
                    requestData.AssemblyNames = new[] { parts[3].Trim() };
                    requestData.ProfileName = parts[4].Trim();
                    // A corridor created this way is followed by a regen, while a plain
                    // list_corridors request below is not.
                    return RunAndRegen(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData));
                }
                // This must stay below the encoded-creation branch. Otherwise an encoded
                // list_corridors request would only list corridors instead of creating one.
                if (requestData.Action == "list_corridors")
                {
                    // A plain list_corridors request is served by ProfileTools.CorridorCommands,
                    // not by CorridorActions, inside a committed transaction without a regen.
                    return RunInTransaction(doc, db, tr => ProfileTools.CorridorCommands.ListCorridors(tr, db, requestData));
                }
                // Corridor rebuilds, surface creation, feature-line extraction and region edits
                // all regenerate after their commit.
                if (requestData.Action == "rebuild_corridor")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.RebuildCorridor(tr, db, requestData));
                }
                if (requestData.Action == "create_corridor_surface")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.CreateCorridorSurface(tr, db, requestData));
                }
                if (requestData.Action == "get_corridor_codes")
                {
                    return RunInTransaction(doc, db, tr => ProfileTools.CorridorCommands.GetCorridorCodes(tr, db, requestData));
                }
                if (requestData.Action == "extract_corridor_feature_lines")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.ExtractCorridorFeatureLines(tr, db, requestData));
                }
                if (requestData.Action == "set_corridor_regions")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.SetCorridorRegions(tr, db, requestData));
                }
                if (requestData.Action == "split_corridor_region")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.SplitCorridorRegion(tr, db, requestData));
                }
                if (requestData.Action == "set_corridor_region_frequency")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.CorridorCommands.SetCorridorRegionFrequency(tr, db, requestData));
                }
                if (requestData.Action == "join_target_polylines")
                {
                    // Joining and filleting target polylines go through RunAndRegenIfNeeded, so
                    // whether to redraw depends on the stored request.
                    return RunAndRegenIfNeeded(doc, db, tr => ProfileTools.JoinPolylinesCommand.Execute(tr, db, requestData));
                }
                if (requestData.Action == "fillet_target_polylines")
                {
                    return RunAndRegenIfNeeded(doc, db, tr => ProfileTools.TargetPolylineFillet.Execute(tr, db, requestData));
                }
                if (requestData.Action == "resolve_corridor_targets" || requestData.Action == "assign_corridor_targets" || requestData.Action == "list_corridor_region_targets" || requestData.Action == "list_corridor_regions" || requestData.Action == "audit_corridor_target_geometry")
                {
                    // The five public action names are mapped to the shorter verbs passed to
                    // CorridorActions. For example, resolve_corridor_targets becomes
                    // resolve_targets, while list_corridor_regions keeps its own name.
                    string corridorAction;
                    switch (requestData.Action)
                    {
                        case "resolve_corridor_targets":
                            corridorAction = "resolve_targets";
                            break;
                        case "assign_corridor_targets":
                            corridorAction = "assign_targets";
                            break;
                        case "list_corridor_region_targets":
                            corridorAction = "list_region_targets";
                            break;
                        case "list_corridor_regions":
                            corridorAction = "list_corridor_regions";
                            break;
                        case "audit_corridor_target_geometry":
                            corridorAction = "audit_target_geometry";
                            break;
                        default:
                            // The enclosing condition admits only the five names above, so this
                            // branch keeps the incoming CorridorAction unchanged.
                            corridorAction = requestData.CorridorAction;
                            break;
                    }
                    // The mapped verb replaces any CorridorAction the caller sent, so for these
                    // five actions the request's own CorridorAction field has no effect on the
                    // outcome. Because the five names map only to resolve_targets, assign_targets,
                    // list_region_targets, list_corridor_regions and audit_target_geometry, the
                    // create_corridor test below matches none of them.
                    requestData.CorridorAction = corridorAction;
                    // Only assign_targets and create_corridor modify the drawing. Those two are
                    // followed by a regen, and the read-only actions skip it.
                    return requestData.CorridorAction == "assign_targets" || requestData.CorridorAction == "create_corridor"
                        ? RunAndRegen(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData))
                        : RunInTransaction(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData));
                }

                // ---- Cross sections and region inspection ----
                if (requestData.Action == "list_layer_element_map")
                {
                    // The cross-section and region-inspection branches all commit without a regen.
                    // compare_region_layout is the only one that also receives the document.
                    return RunInTransaction(doc, db, tr => AlignmentTools.CrossSectionCommands.ListLayerElementMap(tr, db, requestData));
                }
                if (requestData.Action == "sample_cross_section")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.CrossSectionCommands.SampleCrossSection(tr, db, requestData));
                }
                if (requestData.Action == "scan_cross_sections")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.CrossSectionCommands.ScanCrossSections(tr, db, requestData));
                }
                if (requestData.Action == "infer_assembly_signature")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.CrossSectionCommands.InferAssemblySignature(tr, db, requestData));
                }
                if (requestData.Action == "compare_region_layout")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RegionLayoutInspector.CompareRegionLayout(tr, db, doc, requestData));
                }
                if (requestData.Action == "inspect_road_layout")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RegionLayoutInspector.InspectRoadLayout(tr, db, requestData));
                }
                if (requestData.Action == "inspect_region_assembly")
                {
                    return RunInTransaction(doc, db, tr => AlignmentTools.RegionLayoutInspector.InspectRegionAssembly(tr, db, requestData));
                }

                // ---- Assemblies ----
                if (requestData.Action == "create_assembly" || requestData.Action == "create_assembly_from_signature")
                {
                    // A corridor creation may arrive encoded in the assembly name.
                    string assemblyName = null;
                    // Any failure reading or parsing the raw JSON is swallowed, and the request
                    // falls through to ordinary assembly creation.
                    try
                    {
                        // When GetRawJson yields null or an empty string, args stays null, and the
                        // ?. chain below leaves assemblyName null as well.
                        string rawJson = requestData.GetRawJson();
                        JObject args = string.IsNullOrEmpty(rawJson) ? null : JObject.Parse(rawJson);
                        // A missing assemblyName key gives null through the ?. chain, so the
                        // request goes on to ordinary assembly creation.
                        assemblyName = args?["assemblyName"]?.Value<string>();
                    }
                    catch { }
                    // The same positional encoding is accepted through the assembly name, so a
                    // corridor can be created from an assembly action.
                    if (!string.IsNullOrWhiteSpace(assemblyName) && assemblyName.StartsWith("__CREATE_CORRIDOR__", StringComparison.OrdinalIgnoreCase))
                    {
                        // The parsing matches the list_corridors encoding: segment 1 is the
                        // corridor, 2 the alignment, 3 the assembly and 4 the profile, and the
                        // prefix test ignores case.
                        string[] parts = assemblyName.Split('|');
                        if (parts.Length < 5)
                        {
                            return Fail("CREATE_CORRIDOR encoding requires __CREATE_CORRIDOR__|corridor|alignment|assembly|profile");
                        }
                        requestData.CorridorAction = "create_corridor";
                        requestData.CorridorName = parts[1].Trim();
                        requestData.AlignmentName = parts[2].Trim();
                        requestData.AssemblyNames = new[] { parts[3].Trim() };
                        requestData.ProfileName = parts[4].Trim();
                        return RunAndRegen(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData));
                    }
                    // Without an encoded name, both create_assembly actions go to the same
                    // builder, followed by a regen.
                    return RunAndRegen(doc, db, tr => ProfileTools.AssemblyBuilder.CreateAssemblyJson(tr, db, requestData));
                }
                if (requestData.Action == "list_assembly_subassemblies" || requestData.Action == "add_subassembly" || requestData.Action == "remove_subassembly" || requestData.Action == "set_subassembly_param")
                {
                    // list_assembly_subassemblies goes through the same RunAndRegen path as the
                    // three editing actions, so it also commits and regenerates.
                    return RunAndRegen(doc, db, tr => ProfileTools.AssemblyEditor.ExecuteAction(tr, db, requestData));
                }
                if (requestData.Action == "apply_corridor_targets")
                {
                    // With no corridor action named, apply_corridor_targets defaults to creating a
                    // corridor.
                    if (string.IsNullOrWhiteSpace(requestData.CorridorAction))
                    {
                        requestData.CorridorAction = "create_corridor";
                    }
                    // Unlike the corridor-target branch above, this branch keeps the caller's
                    // CorridorAction. For example, assign_targets regenerates, while
                    // resolve_targets runs in a plain transaction.
                    return requestData.CorridorAction == "create_corridor" || requestData.CorridorAction == "assign_targets"
                        ? RunAndRegen(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData))
                        : RunInTransaction(doc, db, tr => CorridorActions.ExecuteCorridorAction(tr, db, requestData));
                }

                // ---- Feature lines ----
                if (requestData.Action == "list_feature_lines")
                {
                    // Listing feature lines commits without a regen. The three creating or editing
                    // actions below regenerate after their commit.
                    return RunInTransaction(doc, db, tr => ProfileTools.FeatureLineCommands.ListFeatureLines(tr, db, requestData));
                }
                if (requestData.Action == "create_feature_line")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.FeatureLineCommands.CreateFeatureLine(tr, db, requestData));
                }
                if (requestData.Action == "create_feature_line_from_polyline")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.FeatureLineCommands.CreateFeatureLineFromPolyline(tr, db, requestData));
                }
                if (requestData.Action == "set_feature_line_elevations")
                {
                    return RunAndRegen(doc, db, tr => ProfileTools.FeatureLineCommands.SetFeatureLineElevations(tr, db, requestData));
                }

                // ---- Annotation ----
                if (requestData.Action == "add_text" || requestData.Action == "add_mtext" || requestData.Action == "add_leader" || requestData.Action == "create_hatch" || requestData.Action == "dim_linear" || requestData.Action == "dim_aligned" || requestData.Action == "dim_radius" || requestData.Action == "dim_diameter")
                {
                    // All eight annotation actions go to one handler that receives the document
                    // and does its own transaction work.
                    return AnnotationTools.ExecuteAnnotation(doc, db, requestData);
                }

                // ---- Layouts and sheets ----
                if (requestData.Action == "list_layouts" || requestData.Action == "list_sheets" || requestData.Action == "create_sheet" || requestData.Action == "delete_sheet" || requestData.Action == "create_sheet_set" || requestData.Action == "list_viewports" || requestData.Action == "add_viewport")
                {
                    // The sheet handler takes its own request type. When no raw JSON was kept, it
                    // falls back to the original parameter string.
                    ActionRequest layoutRequest = ActionRequest.Parse(requestData.GetRawJson() ?? jsonParams);
                    // Every layout and sheet action, the list ones included, uses RunAndRegen.
                    // This handler takes the request first and the transaction second, the reverse
                    // of the other handlers.
                    return RunAndRegen(doc, db, tr => SheetCommands.HandleRequest(layoutRequest, tr, db));
                }
                // Any action not matched above ends here as an ok=false reply that echoes the
                // action name.
                return Fail("DISPATCH-20260806 no handler for '" + requestData.Action + "'.");
            }
            catch (System.Exception ex)
            {
                // Every handler exception becomes an ok=false reply. A transaction left
                // uncommitted by the throw is disposed and its changes are discarded.
                PipeListener.Log("DirectDispatch ERROR: " + ex.Message);
                // Only the exception's own message is returned. Inner exceptions and the stack
                // trace appear neither in the reply nor in the log line above.
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// The document lock is taken before the transaction and released after it. Commit runs
        /// only when the work returns normally, so a throw inside the work rolls everything back.
        /// The string the work returns is passed through unchanged.
        /// </summary>
        private static string RunInTransaction(Document doc, Database db, Func<Transaction, string> work)
        {
            // Disposing the lock at the end of the using block releases it even when the work
            // throws, so a failed request does not leave the document locked.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The work runs while both the lock and the transaction are held. Its string
                    // is kept so Commit can run before that string is returned.
                    string result = work(tr);
                    tr.Commit();
                    return result;
                }
            }
        }

        // Runs the work in a committed transaction, then regenerates the view.
        private static string RunAndRegen(Document doc, Database db, Func<Transaction, string> work)
        {
            // Regen runs after the commit and after the lock is released, so it sees the committed
            // state. A throw from the work skips the regen.
            string result = RunInTransaction(doc, db, work);
            // _commandData is the request Dispatch stored on this thread, so the regen helper
            // receives the same request the handler just processed.
            ProfileTools.ViewRegen.RegenByDefault(doc, _commandData);
            return result;
        }

        private static string RunAndRegenIfNeeded(Document doc, Database db, Func<Transaction, string> work)
        {
            // The work still runs inside the ordinary locked, committed transaction. Only the
            // regen step differs from RunAndRegen.
            string result = RunInTransaction(doc, db, work);
            // Unlike RunAndRegen, the decision whether to regenerate is left to RegenIfNeeded,
            // based on the stored request.
            ProfileTools.ViewRegen.RegenIfNeeded(doc, _commandData);
            return result;
        }

        /// <summary>
        /// Fail serves parse errors, a missing document, a malformed corridor encoding, unmatched
        /// actions and handler exceptions. Callers can therefore test ok and read the first results
        /// element for every kind of failure.
        /// </summary>
        private static string Fail(string message)
        {
            // Every failure has the same shape: ok false and a one-element results array holding
            // the message.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { ok = false, results = new[] { message } });
        }
    }
}
