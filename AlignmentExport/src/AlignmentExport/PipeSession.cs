/*
 * Serves one named-pipe client connection from start to finish. It sends a READY frame, reads one
 * length-prefixed UTF-8 JSON request, picks a handler, and writes the reply from a finally block.
 * Requests are tried in a fixed order: hot reload, then the direct dispatcher for handoff actions,
 * then the PipeRequest flags, then the ActionRequest flags, then corridor handoff actions, and
 * finally a CorridorConfig export. Nearly every handler blocks on Control.Invoke to run on the
 * thread that owns the control, reads the document in _doc that HandleRequest refreshed for this
 * request, and returns JSON. Failures are turned into SerializeError replies rather than being
 * thrown back to the caller.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProfileTools;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AlignmentExport
{
    /// <summary>
    /// Handles one client connection: read request, run on main thread (marshaled), write response.
    /// </summary>
    public class PipeSession
    {
        /// <summary>
        /// The pipe and the control are fixed for the session. _doc is not readonly because each
        /// request reassigns it to the active document.
        /// </summary>
        private readonly NamedPipeServerStream _pipe;
        /// <summary>
        /// Every handler reads this field inside its UI-thread delegate. HandleRequest refreshes it
        /// before any handler runs, so all work for one request targets the same document.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Calling Invoke on this control is how the session moves each handler's work onto the
        /// thread that owns the control. The worker thread waits there until that work finishes.
        /// </summary>
        private readonly System.Windows.Forms.Control _mainThreadControl;

        /// <summary>
        /// All three dependencies are required. A null argument fails here instead of later on the
        /// main thread.
        /// </summary>
        public PipeSession(NamedPipeServerStream pipe, Document doc, System.Windows.Forms.Control mainThreadControl)
        {
            // The throw expressions run in field order, so when several arguments are null, the
            // first null one (pipe, then doc, then control) is the one named in the exception.
            _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
            // The document given here is only a starting value. GetActiveOrSessionDocument
            // replaces it with the active document whenever one can be found.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _mainThreadControl = mainThreadControl ?? throw new ArgumentNullException(nameof(mainThreadControl));
        }

        /// <summary>
        /// Handles a single request per call, using a fixed frame order on the pipe: READY out,
        /// request in, reply out. Every return inside the try still passes through finally, which
        /// writes whatever is in response. If response is still null by then, the "No response
        /// generated." error is written instead.
        /// </summary>
        public void HandleRequest(CancellationToken cancellationToken)
        {
            // response is how routing hands its reply to the finally block. Each branch sets it
            // and returns rather than writing to the pipe itself.
            string response = null;
            try
            {
                // Log calls mark each stage of the exchange. The last entry written shows how far
                // a stalled request got.
                PipeListener.Log("Handle() entered. Sending READY...");
                // The READY handshake goes out before anything is read. The client must read this
                // frame first, before it sends its request.
                WriteMessage(_pipe, "{\"ready\":true}");
                PipeListener.Log("READY sent. Waiting for request (ReadMessage)...");
                // This can throw OperationCanceledException, EndOfStreamException or
                // InvalidDataException. The catch blocks below turn each of these into a JSON
                // error reply.
                string json = ReadMessage(_pipe, cancellationToken);
                // Only the length of the request is logged, not its content. A null is logged as
                // the word "null".
                PipeListener.Log("ReadMessage returned: " + (json == null ? "null" : json.Length + " chars"));
                // ReadMessage already rejects a zero length, but a body made only of spaces or
                // newlines can still arrive. That body is refused here, and the return still goes
                // through finally, which writes this error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    // Setting response and returning lets the finally block do the write, as the
                    // other early exits do.
                    response = SerializeError("Empty request received.");
                    return;
                }

                // The active document is looked up again for each request, so commands act on
                // whichever drawing is current. If that lookup fails or finds nothing, the
                // constructor's document is used.
                _doc = GetActiveOrSessionDocument();
                if (_doc == null)
                {
                    // The error text is the bare code eNoDocument, not a sentence, so clients have
                    // to match that exact string.
                    response = SerializeError("eNoDocument");
                    WriteMessage(_pipe, response);
                    return;
                }

                // Hot reload gets the raw JSON first. Any non-null reply from it takes the place
                // of all the routing below.
                var hotReloadReply = AutomationHotReload.HandleRequest(_doc, json, _mainThreadControl);
                // Only null means hot reload passed on the request. An empty string is not null
                // and would be sent to the client as the reply.
                if (hotReloadReply != null)
                {
                    response = hotReloadReply;
                    return;
                }

                // The direct dispatcher is tried before normal parsing, but only for the handoff
                // actions and for project_pipes_in_profile and draw_in_profile. If it fails or
                // returns nothing, the request falls through to the routing below.
                if (TryEmitAlignmentHandoffForStationLabelCommand(_doc, json, cancellationToken, out string alignmentHudReply))
                {
                    // The dispatcher's reply is sent as is. The PipeRequest and ActionRequest
                    // parsing below never runs for this request.
                    response = alignmentHudReply;
                    return;
                }

                // Routing checks the PipeRequest flags first, in this order. A request
                // matching more than one flag is handled by the first branch that matches.
                var request = PipeRequest.FromJson(json);
                // If PipeRequest.FromJson throws, control jumps to the general catch. The client
                // then gets "Unhandled session error:" followed by the parser's message, and the
                // ActionRequest and CorridorConfig fallbacks are not tried.
                PipeListener.Log($"Parsed request: IsPing={request.IsPing}, IsListAlignments={request.IsListAlignments}");

                // Ping is checked first, so a request that also sets another flag is answered with
                // pong and nothing else runs.
                if (request.IsPing)
                {
                    // The same label is both reported as git_commit and passed to
                    // IsNonCurrentYear. Ping does not touch the drawing or the main thread.
                    var git = AutoCadVersion.GetYearLabel();
                    // The ping reply carries a fixed version string, the year label from
                    // AutoCadVersion, and whether that label is a non-current year.
                    response = JsonConvert.SerializeObject(new { success = true, message = "pong", version = "2025", git_commit = git, git_verified = AutoCadVersion.IsNonCurrentYear(git) });
                }
                else if (request.IsListAlignments)
                    response = SerializeListAlignmentsResult(cancellationToken);
                else if (request.IsListSurfaces)
                    response = SerializeListSurfacesResult(cancellationToken);
                else if (request.IsCreateProfiles)
                    response = SerializeCreateProfilesResult(request.AlignmentNames, request.LayoutName, cancellationToken);
                else if (request.IsAddSurfacesToProfileView)
                    response = SerializeAddSurfacesToProfileViewResult(request.AlignmentNames, request.SurfaceNames, request.ReplaceExisting, cancellationToken);
                else if (request.IsCreateProposedProfile)
                    response = SerializeCreateProposedProfileResult(request, cancellationToken);
                else if (request.IsFixProfileViewElevationRange)
                    response = SerializeFixProfileViewElevationRangeResult(request.AlignmentNames, cancellationToken);
                else if (request.IsListProfileStyles)
                    response = SerializeListProfileStylesResult(cancellationToken);
                else if (request.IsSetProfileViewStyle)
                    response = SerializeSetProfileViewStyleResult(request, cancellationToken);
                else if (request.IsApplyProfileViewBandSet)
                    response = SerializeApplyProfileViewBandSetResult(request, cancellationToken);
                else if (request.IsSetProfileViewStationLimits)
                    response = SerializeSetProfileViewStationLimitsResult(request, cancellationToken);
                else if (request.IsSetProfileViewGrid)
                    response = SerializeSetProfileViewGridResult(request, cancellationToken);
                else if (request.IsAddVerticalCurves)
                    response = SerializeAddVerticalCurvesResult(request, cancellationToken);
                else if (request.IsEditProfile)
                    response = SerializeEditProfileResult(request, cancellationToken);
                else if (request.IsSetProfileStyle)
                    response = SerializeSetProfileStyleResult(request, cancellationToken);
                else if (request.IsSetProfileLabelSetStyle)
                    response = SerializeSetProfileLabelSetStyleResult(request, cancellationToken);
                else if (request.IsConsolidateProfiles)
                    response = SerializeConsolidateProfilesResult(request, cancellationToken);
                else if (request.IsManageSubassemblies)
                    response = SerializeManageSubassembliesResult(request, cancellationToken);
                else if (request.IsCorridorWizard)
                    response = SerializeCorridorWizardResult(request, cancellationToken);
                else if (request.IsListProfiles)
                    response = SerializeListProfilesResult(request, cancellationToken);
                else if (request.IsCheckProfileTieins)
                    response = SerializeCheckProfileTieinsResult(request, cancellationToken);
                else
                {
                    // The same JSON is parsed a second time as an ActionRequest, but only when no
                    // PipeRequest flag matched.
                    var pipeRequest = ActionRequest.FromJson(json);
                    // Nine network flags share this branch. pipeRequest is the ActionRequest and
                    // request is the earlier PipeRequest, and both were parsed from the same JSON
                    // text.
                    if (pipeRequest.IsListNetworks || pipeRequest.IsListParts || pipeRequest.IsGetNetworkParts
                        || pipeRequest.IsCreateNetwork || pipeRequest.IsCreateNetworkFromObject || pipeRequest.IsAddStructure
                        || pipeRequest.IsAddPipe || pipeRequest.IsAddPipeBetweenStructures || pipeRequest.IsSetNetworkSurface)
                    {
                        // All of these network commands get the same fixed failure reply from
                        // SerializePipeNetworkResult.
                        response = SerializePipeNetworkResult();
                    }
                    else if (pipeRequest.IsProjectPipesInProfile)
                    {
                        // project_pipes_in_profile reaches this branch only when the direct
                        // dispatcher failed, declined it or returned an empty reply. In that case
                        // this handler runs it inside a transaction.
                        response = SerializeProjectPipesInProfileResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsNoOp || pipeRequest.IsCreateProfileFromNetwork)
                    {
                        // NoOp and CreateProfileFromNetwork get the same fixed success-false reply
                        // as the network commands, so even a no-op request reports failure.
                        response = SerializePipeNetworkResult();
                    }
                    else if (pipeRequest.IsGetPipeAtLocation)
                    {
                        // Finds pipes near a point. The coordinates and search radius come from
                        // the ActionRequest, with the defaults applied inside the handler.
                        response = SerializeGetPipeAtLocationResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsFlagHorizontalDetour)
                    {
                        // Marks a horizontal detour on a pipe. The handler fills in axis, offset
                        // and direction when they are absent.
                        response = SerializeFlagHorizontalDetourResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsFlagClashEscalation)
                    {
                        // Marks a clash escalation. Network, pipe, clash id and note are passed
                        // through with no defaults.
                        response = SerializeFlagClashEscalationResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsGetCorridorAtLocation)
                    {
                        // The corridor lookup mirrors the pipe lookup but uses a larger default
                        // radius inside the handler.
                        response = SerializeGetCorridorAtLocationResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsFlagCorridorDetour)
                    {
                        // Marks a detour on a corridor baseline, using the same defaults as the
                        // pipe detour.
                        response = SerializeFlagCorridorDetourResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsGetDrawingCoordinateInfo)
                    {
                        // This is the only ActionRequest handler that takes no request fields. It
                        // describes the drawing's coordinates and nothing else.
                        response = SerializeGetDrawingCoordinateInfoResult(cancellationToken);
                    }
                    else if (pipeRequest.IsShowMitigationOptions)
                    {
                        // Draws the mitigation options carried in the request. The handler
                        // regenerates the view afterwards.
                        response = SerializeShowMitigationOptionsResult(pipeRequest, cancellationToken);
                    }
                    else if (pipeRequest.IsClearMitigationOptions)
                    {
                        // Removes option markers. The chosen index defaults to 1 inside the
                        // handler when the request omits it.
                        response = SerializeClearMitigationOptionsResult(pipeRequest, cancellationToken);
                    }
                    else if (IsAlignmentHandoffActionAutomation(pipeRequest.Action ?? request.Action))
                    {
                        // action prefers the ActionRequest value and falls back to the PipeRequest
                        // value, the same choice made in the condition above. For example, if
                        // ActionRequest.Action is null and PipeRequest.Action is list_corridors,
                        // action becomes list_corridors.
                        string action = pipeRequest.Action ?? request.Action;
                        // IsAlignmentHandoffActionAutomation matches case-sensitively, so these
                        // ignore-case comparisons only ever see names already in exact lower case.
                        if (string.Equals(action, "apply_corridor_targets", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(action, "assign_corridor_targets", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(action, "resolve_corridor_targets", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(action, "list_corridor_regions", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(action, "list_corridor_region_targets", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(action, "list_corridors", StringComparison.OrdinalIgnoreCase))
                        {
                            // CorridorAction is filled in only when the caller left it blank. An
                            // explicit CorridorAction from the client always wins over the
                            // mapping.
                            if (string.IsNullOrWhiteSpace(request.CorridorAction))
                            {
                                // Canonicalize corridor routing-only actions
                                var canonicalCorridorAction = action switch
                                {
                                    "apply_corridor_targets" => "create_corridor",
                                    "assign_corridor_targets" => "assign_targets",
                                    "resolve_corridor_targets" => "resolve_targets",
                                    "list_corridor_regions" => "list_corridor_regions",
                                    "list_corridor_region_targets" => "list_region_targets",
                                    "list_corridors" => "list_corridors",
                                    _ => request.CorridorAction
                                };
                                // This changes the PipeRequest object that
                                // SerializeCorridorWizardResult then passes to CorridorActions.
                                // For example, apply_corridor_targets with a blank CorridorAction
                                // runs as create_corridor, and list_corridor_region_targets runs
                                // as list_region_targets. The default arm keeps the blank value,
                                // but each of the six names allowed in here has its own arm.
                                request.CorridorAction = canonicalCorridorAction;
                            }
                            // Corridor handoff actions reuse the corridor wizard handler, so an
                            // empty result comes back as "No result from corridor_wizard.".
                            response = SerializeCorridorWizardResult(request, cancellationToken);
                        }
                        else
                        {
                            // This is reached for draw_in_profile and project_pipes_in_profile
                            // when they arrive here, because they are handoff actions but not
                            // corridor actions.
                            response = SerializeError("Action '" + action + "' is not handled by the loaded automation build. Run plugins\\civil3d-unified-mcp\\build-automation.ps1 — hot reload picks it up on the next call.");
                        }
                    }
                    else
                    {
                        // Any request that matched nothing above is treated as a corridor
                        // configuration. Parse failures are reported with the parser's message.
                        CorridorConfig config;
                        // CorridorConfig is the last parser tried. Any JSON that matched no flag
                        // and no handoff action ends up here, including requests with an unknown
                        // action.
                        try
                        {
                            // A request that parses here runs the full alignment export, so a
                            // mistyped action name can start an export instead of failing.
                            config = CorridorConfig.FromJson(json);
                        }
                        catch (Exception parseEx)
                        {
                            // The parser's exception message is the only detail the client
                            // receives about why its request was not understood.
                            response = SerializeError("Failed to parse AutomationConfig: " + parseEx.Message);
                            WriteMessage(_pipe, response);
                            return;
                        }
                        // DryRun inside the config decides whether the export's drawing changes
                        // are kept.
                        response = SerializeResult(config, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ReadExactly throws this when the token is cancelled between reads. It is
                // reported to the client as an ordinary JSON error, not rethrown.
                PipeListener.Log("Handle() OperationCanceledException");
                response = SerializeError("Operation cancelled.");
            }
            catch (Exception ex)
            {
                // The log keeps the exception type, message and stack trace, but the client
                // receives only the message.
                PipeListener.Log($"Handle() EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                response = SerializeError("Unhandled session error: " + ex.Message);
            }
            finally
            {
                // Every path through HandleRequest arrives here, whether it returned normally,
                // returned early or was caught.
                PipeListener.Log("Handle() finally: writing response (" + (response == null ? "null" : response.Length + " chars") + ")...");
                // A failed write is logged and swallowed, so a client that has already
                // disconnected does not make HandleRequest throw to its caller.
                try
                {
                    // WriteMessage calls Encoding.UTF8.GetBytes, which throws on null. The ??
                    // substitute keeps a null response from reaching it.
                    WriteMessage(_pipe, response ?? SerializeError("No response generated."));
                }
                catch (Exception writeEx)
                {
                    // Only the message is logged here. Nothing more can be sent to the client once
                    // the write has failed.
                    PipeListener.Log("Handle() finally WriteMessage failed: " + writeEx.Message);
                }
            }
        }

        /// <summary>
        /// Control.Invoke blocks this worker thread until the delegate finishes on the UI thread.
        /// Exceptions are caught inside the delegate, so the outer catch only sees marshaling
        /// failures, such as a control without a handle. The two cases give different error
        /// messages.
        /// </summary>
        private string SerializeResult(CorridorConfig config, CancellationToken cancellationToken)
        {
            // result and exception are captured locals. The UI-thread delegate sets them, and this
            // thread reads them after Invoke returns.
            string result = null;
            Exception exception = null;
            try
            {
                // Invoke does not return until DoAutomationOnMainThread has finished, so result
                // and exception are settled by the time the checks below run.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        // DoAutomationOnMainThread catches its own engine exceptions and returns
                        // them as error JSON. exception is set here only if something fails
                        // outside that inner try, such as opening the document lock.
                        result = DoAutomationOnMainThread(config);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                // This covers failures in Invoke itself. The delegate has not run, so nothing was
                // locked or changed.
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError("Execution error: " + exception.Message);
            // A null result from the engine becomes an error, so the caller never gets a null
            // reply.
            return result ?? SerializeError("No result from engine.");
        }

        /// <summary>
        /// This is the same pattern used by every handler below. It invokes on the main thread,
        /// locks the document, opens a transaction, calls the service, and commits only if the call
        /// returns. An exception skips Commit, and disposing an uncommitted transaction aborts it.
        /// </summary>
        private string SerializeListAlignmentsResult(CancellationToken cancellationToken)
        {
            // The same pair of captured locals is used here as in SerializeResult. The
            // cancellation token is accepted but not passed on to the main-thread work.
            string result = null;
            Exception exception = null;
            try
            {
                // Every handler below blocks the pipe thread for as long as its main-thread work
                // takes.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        // The lock is taken before the transaction starts and released after it is
                        // disposed, because the using blocks nest in that order.
                        using (_doc.LockDocument())
                        {
                            // One transaction covers the whole service call, so every read it
                            // makes sees a single consistent view of the database.
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The exporter builds the reply JSON while the transaction is
                                // still open, before any objects it reads go out of scope.
                                result = AlignmentNameExporter.ListAlignmentNames(tr, db);
                                // Commit runs even for this read-only listing. If
                                // ListAlignmentNames throws, this line is skipped and the
                                // transaction is aborted when it is disposed.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Capturing the exception here keeps it from crossing Invoke, so the
                        // worker thread can turn it into a plain error reply.
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                // The "Main thread invoke failed:" prefix lets a client tell a marshaling problem
                // apart from a failure inside the service.
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            // Here the exception message is returned unprefixed, unlike "Execution error:" in
            // SerializeResult.
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names the command, so a client can tell which service returned null.
            return result ?? SerializeError("No result from list_alignments.");
        }

        /// <summary>
        /// Creates profiles and their profile views for the named alignments on the given layout,
        /// all within one transaction.
        /// </summary>
        private string SerializeCreateProfilesResult(string[] alignmentNames, string layoutName, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The parameters are captured by the lambda, so the UI thread reads the same
                // arrays and layout name that the router passed in.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // alignmentNames and layoutName are passed on exactly as parsed.
                                // This layer does not check them for null or for empty arrays.
                                result = ProfileViewBuilder.CreateProfilesAndViews(tr, db, alignmentNames, layoutName);
                                // The profiles and views are committed together. If either builder
                                // step throws, nothing is kept.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A builder exception ends up as the reply text, with no prefix added.
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // A null from ProfileViewBuilder becomes this named error rather than an empty reply.
            return result ?? SerializeError("No result from create_profiles.");
        }

        /// <summary>
        /// Adds surface profiles to the views of the named alignments. replaceExisting is taken
        /// directly from the request flag.
        /// </summary>
        private string SerializeAddSurfacesToProfileViewResult(string[] alignmentNames, string[] surfaceNames, bool replaceExisting, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This uses the same marshal, lock and transaction sequence as the handlers above
                // it.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // Both name arrays and the replace flag go to
                                // ProfileFromSurfaceBuilder unchanged. Matching names to drawing
                                // objects happens there.
                                result = ProfileFromSurfaceBuilder.CreateSurfaceProfiles(tr, db, alignmentNames, surfaceNames, replaceExisting);
                                // The new surface profiles are committed only after
                                // CreateSurfaceProfiles returns without throwing.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names the add_surfaces_to_profile_view command.
            return result ?? SerializeError("No result from add_surfaces_to_profile_view.");
        }

        /// <summary>
        /// Unlike the two handlers above, this one passes the whole PipeRequest on to the builder.
        /// </summary>
        private string SerializeCreateProposedProfileResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The request object is captured by the lambda and read on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // BuildProfilesJson reads whatever request fields it needs. It
                                // both builds the profiles and returns the reply JSON.
                                result = ProfileLayoutBuilder.BuildProfilesJson(tr, db, request);
                                // Profiles built by the call are kept only if this commit runs.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names create_proposed_profile.
            return result ?? SerializeError("No result from create_proposed_profile.");
        }

        /// <summary>
        /// Runs fix_profile_view_elevation_range on the main thread and returns JSON.
        /// </summary>
        private string SerializeFixProfileViewElevationRangeResult(string[] alignmentNames, CancellationToken cancellationToken)
        {
            // This handler follows the same captured-local pattern as the others.
            string result = null;
            Exception exception = null;
            try
            {
                // The work runs on the UI thread under a lock, even though only alignment names
                // are passed in.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The service called is
                                // ProfileViewElevations.GetElevationRangesJson, and it receives
                                // only the alignment names. The transaction is committed after it
                                // returns.
                                result = ProfileViewElevations.GetElevationRangesJson(tr, db, alignmentNames);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names fix_profile_view_elevation_range.
            return result ?? SerializeError("No result from fix_profile_view_elevation_range.");
        }

        /// <summary>
        /// Lists the profile styles. Like list_alignments and list_surfaces, it takes no request
        /// fields.
        /// </summary>
        private string SerializeListProfileStylesResult(CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The listing runs on the UI thread under the document lock.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The style names are read and serialized within one transaction.
                                result = ProfileStyleLister.ListProfileStylesJson(tr, db);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names list_profile_styles.
            return result ?? SerializeError("No result from list_profile_styles.");
        }

        /// <summary>
        /// Adds vertical curves to the proposed profile of each named alignment. Several numeric
        /// parameters have defaults supplied below.
        /// </summary>
        private string SerializeAddVerticalCurvesResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The request values, including the nullable numbers, are read inside the lambda
                // on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // These defaults apply when the request omits a value: profile
                                // "FG", K crest 11.0, K sag 13.0, minimum curve length 20.0 m and
                                // minimum grade change 0.3 percent.
                                result = ProfileCurveHelper.AddCurvesToProfiles(tr, db, request.AlignmentNames, request.ProposedProfileName ?? "FG",
                                    request.KCrest ?? 11.0, request.KSag ?? 13.0, request.MinCurveLengthM ?? 20.0, request.MinGradeChangePercent ?? 0.3);
                                // Curves already added in this call are kept only if
                                // AddCurvesToProfiles returns. If it throws partway, the disposed
                                // transaction aborts every curve it added.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names add_vertical_curves.
            return result ?? SerializeError("No result from add_vertical_curves.");
        }

        /// <summary>
        /// Applies profile view styles. The whole request is handed to ProfileViewStyleService.
        /// </summary>
        private string SerializeSetProfileViewStyleResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This uses the same blocking marshal, lock and transaction steps as the other
                // handlers.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // Which views and styles are affected is decided inside
                                // ApplyProfileViewStyles from the request fields.
                                result = ProfileViewStyleService.ApplyProfileViewStyles(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names set_profile_view_style.
            return result ?? SerializeError("No result from set_profile_view_style.");
        }

        /// <summary>
        /// Assigns a band set style to profile views, following the same pattern.
        /// </summary>
        private string SerializeApplyProfileViewBandSetResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The work runs on the UI thread, and the pipe thread waits for it.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // AssignBandSetStyle receives the whole PipeRequest and returns
                                // the reply JSON.
                                result = ProfileViewBandSetAssigner.AssignBandSetStyle(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names apply_profile_view_band_set.
            return result ?? SerializeError("No result from apply_profile_view_band_set.");
        }

        /// <summary>
        /// Sets the station limits of profile views for the alignments named in the request.
        /// </summary>
        private string SerializeSetProfileViewStationLimitsResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The work is marshaled and blocked on in the same way as the other handlers.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // StationRangeService picks the alignments and station values out
                                // of the request.
                                result = StationRangeService.SetStationRangeForAlignments(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names set_profile_view_station_limits.
            return result ?? SerializeError("No result from set_profile_view_station_limits.");
        }

        /// <summary>
        /// Applies grid settings to profile views.
        /// </summary>
        private string SerializeSetProfileViewGridResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The lambda captures request and runs on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // ApplyGridSettings takes the whole request. The transaction
                                // commits once it returns.
                                result = ProfileViewGrids.ApplyGridSettings(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names set_profile_view_grid.
            return result ?? SerializeError("No result from set_profile_view_grid.");
        }

        /// <summary>
        /// Edits a profile, and unlike the listing handlers it also regenerates the editor view
        /// afterwards.
        /// </summary>
        private string SerializeEditProfileResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // Regen must also run on the UI thread, so it sits inside the same delegate.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // RunProfileEdit makes the edits and returns the reply JSON in one
                                // call.
                                result = ProfileEditor.RunProfileEdit(tr, db, request);
                                // If this commit does not run, Regen below is skipped as well,
                                // because the exception jumps straight to the catch.
                                tr.Commit();
                            }
                        }
                        // Regen runs after the transaction has committed and the lock is released,
                        // so it redraws the committed state. Any failure is swallowed so that the
                        // edit's result is still returned.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names edit_profile.
            return result ?? SerializeError("No result from edit_profile.");
        }

        /// <summary>
        /// Applies a profile style, following the standard handler pattern.
        /// </summary>
        private string SerializeSetProfileStyleResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // Marshaled and blocked on like the other handlers.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // ProfileStyleApplier reads the target profiles and the style from
                                // the request.
                                result = ProfileStyleApplier.ApplyProfileStyle(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names set_profile_style.
            return result ?? SerializeError("No result from set_profile_style.");
        }


        /// <summary>
        /// Routed from IsConsolidateProfiles, but the work is done by AlignmentProfilePruner.
        /// </summary>
        private string SerializeConsolidateProfilesResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This runs on the UI thread under a lock because the call can remove profiles
                // from the drawing.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // PruneAlignmentProfiles receives the whole request. Any profiles
                                // it removes are kept removed only when the commit below runs.
                                result = AlignmentProfilePruner.PruneAlignmentProfiles(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names consolidate_profiles.
            return result ?? SerializeError("No result from consolidate_profiles.");
        }

        /// <summary>
        /// Assigns a label set style to profiles.
        /// </summary>
        private string SerializeSetProfileLabelSetStyleResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // Marshaled and blocked on in the same way.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // AssignLabelSetToProfiles reads its inputs from the request.
                                result = ProfileLabelSetAssigner.AssignLabelSetToProfiles(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names set_profile_label_set_style.
            return result ?? SerializeError("No result from set_profile_label_set_style.");
        }

        /// <summary>
        /// Manages subassemblies. SubassemblyActions picks the operation from the request.
        /// </summary>
        private string SerializeManageSubassembliesResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The work runs on the UI thread, with a lock and a transaction opened below.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // HandleAction gets the whole PipeRequest. Which subassembly
                                // operation runs is decided there.
                                result = SubassemblyActions.HandleAction(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names manage_subassemblies.
            return result ?? SerializeError("No result from manage_subassemblies.");
        }

        /// <summary>
        /// Serves both IsCorridorWizard requests and the corridor handoff actions, whose
        /// CorridorAction may have been filled in by the router.
        /// </summary>
        private string SerializeCorridorWizardResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // request may have been changed before this call, so the UI thread sees the
                // canonical CorridorAction.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // ExecuteCorridorAction branches on the request's fields. Listing
                                // and creating both go through this one call and one commit.
                                result = CorridorActions.ExecuteCorridorAction(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names corridor_wizard even when the request came in as a handoff
            // action.
            return result ?? SerializeError("No result from corridor_wizard.");
        }


        /// <summary>
        /// Looks up pipes near a 3D point, using ActionRequest fields.
        /// </summary>
        private string SerializeGetPipeAtLocationResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This is marshaled like the other handlers, although the lookup only reads the
                // drawing.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // Extract x, y, z from the location field.
                                double testX = request.Location?.Value<double>("x") ?? 0.0;
                                double testY = request.Location?.Value<double>("y") ?? 0.0;
                                double testZ = request.Location?.Value<double>("z") ?? 0.0;
                                // The pipe search radius defaults to 2.0 when the request omits
                                // it.
                                double radius = request.SearchRadiusM ?? 2.0;
                                // NetworkName is passed through as given, including null. Any
                                // narrowing it causes happens inside PipeProximity.
                                result = PipeProximity.FindPipesNear(tr, db, testX, testY, testZ, radius, request.NetworkName);
                                // The search results are already serialized into result by the
                                // time this commit runs.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names get_pipe_at_location.
            return result ?? SerializeError("No result from get_pipe_at_location.");
        }

        /// <summary>
        /// Records a horizontal detour marker for a pipe, then regenerates the view.
        /// </summary>
        private string SerializeFlagHorizontalDetourResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The markup and Regen run together on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // Without explicit values, the detour is flagged along the X axis
                                // with a zero offset in the "+" direction.
                                result = ClashMarkup.FlagHorizontalDetour(tr, db, request.NetworkName, request.PipeName, request.Axis ?? "X", request.OffsetM ?? 0.0, request.Direction ?? "+", request.ClashId);
                                // The markup is kept only if FlagHorizontalDetour returns without
                                // throwing.
                                tr.Commit();
                            }
                        }
                        // Force viewport redraw so the new markup renders.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names flag_horizontal_detour.
            return result ?? SerializeError("No result from flag_horizontal_detour.");
        }

        /// <summary>
        /// Records an escalation marker for a pipe clash.
        /// </summary>
        private string SerializeFlagClashEscalationResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // Marshaled and blocked on like the other markup handlers.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // ClashId and Note are passed through unchanged, with no defaults.
                                // Null values reach FlagEscalation as null.
                                result = ClashMarkup.FlagEscalation(tr, db, request.NetworkName, request.PipeName, request.ClashId, request.Note);
                                // Commit comes before Regen, so the redraw shows the saved markup.
                                tr.Commit();
                            }
                        }
                        // Force viewport redraw so the new markup renders.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names flag_clash_escalation.
            return result ?? SerializeError("No result from flag_clash_escalation.");
        }

        /// <summary>
        /// Finds corridor baselines near a point, reading Location in the same way as the pipe
        /// lookup.
        /// </summary>
        private string SerializeGetCorridorAtLocationResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This is marshaled like the pipe lookup.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // A missing Location centers the search on 0,0,0, as it does for
                                // pipes.
                                double testX = request.Location?.Value<double>("x") ?? 0.0;
                                double testY = request.Location?.Value<double>("y") ?? 0.0;
                                double testZ = request.Location?.Value<double>("z") ?? 0.0;
                                // The corridor search uses a wider default radius of 5.0, compared
                                // with 2.0 for pipes.
                                double radius = request.SearchRadiusM ?? 5.0;
                                // CorridorName is passed through as given, including null.
                                result = CorridorBaselines.FindCorridorBaselines(tr, db, testX, testY, testZ, radius, request.CorridorName);
                                // The lookup result is serialized before this commit.
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names get_corridor_at_location.
            return result ?? SerializeError("No result from get_corridor_at_location.");
        }

        /// <summary>
        /// Records a detour marker on a corridor baseline and then regenerates the view.
        /// </summary>
        private string SerializeFlagCorridorDetourResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // Marshaled and blocked on like the pipe detour handler.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // This uses the same defaults as the pipe detour: axis "X", offset
                                // 0.0 and direction "+".
                                result = ClashMarkup.FlagCorridorDetour(tr, db, request.CorridorName, request.BaselineName, request.Axis ?? "X", request.OffsetM ?? 0.0, request.Direction ?? "+", request.ClashId);
                                // The marker is kept only if FlagCorridorDetour returns.
                                tr.Commit();
                            }
                        }
                        // The redraw runs after commit and outside the lock. A failed Regen leaves
                        // the result in place.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names flag_corridor_detour.
            return result ?? SerializeError("No result from flag_corridor_detour.");
        }

        /// <summary>
        /// Describes the drawing's coordinate setup. No request fields are used.
        /// </summary>
        private string SerializeGetDrawingCoordinateInfoResult(CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The call still runs on the UI thread even though it opens no lock or
                // transaction.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        // Read-only database access — no LockDocument or transaction needed.
                        var db = _doc.Database;
                        // Coordinate info is read without a document lock or a transaction.
                        result = CoordinateInspector.DescribeCoordinates(db);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names get_drawing_coordinate_info.
            return result ?? SerializeError("No result from get_drawing_coordinate_info.");
        }

        /// <summary>
        /// Draws mitigation options for a pipe or corridor clash.
        /// </summary>
        private string SerializeShowMitigationOptionsResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The drawing and the Regen run together on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The options come from the request unchanged. What gets drawn
                                // depends on which of the network, pipe and corridor names are
                                // set.
                                result = ClashDrawing.DrawClashOptions(tr, db, request.NetworkName, request.PipeName, request.CorridorName, request.Options);
                                // The drawn options are kept only if this commit runs. An
                                // exception leaves the drawing unchanged.
                                tr.Commit();
                            }
                        }
                        // Force viewport redraw so the new mitigation options layer renders geometry.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names show_mitigation_options.
            return result ?? SerializeError("No result from show_mitigation_options.");
        }

        /// <summary>
        /// Removes mitigation option markers. The request's Handles are passed along with the
        /// chosen index.
        /// </summary>
        private string SerializeClearMitigationOptionsResult(ActionRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The work is marshaled so that removal and redraw happen on the UI thread.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // When the request omits the chosen index, it defaults to 1.
                                result = ClashOptionCleaner.RemoveOptionMarkers(tr, db, request.ChosenIndex ?? 1, request.Handles);
                                // Marker removal is saved only when RemoveOptionMarkers returns.
                                tr.Commit();
                            }
                        }
                        // Regen makes the removed markers disappear from the view. A failed Regen
                        // is ignored.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names clear_mitigation_options.
            return result ?? SerializeError("No result from clear_mitigation_options.");
        }

        /// <summary>
        /// Routed from IsListProfiles, but the work is done by ProfileExport.ExportProfileData.
        /// </summary>
        private string SerializeListProfilesResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This is marshaled and locked even though the call exports data.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // Only the alignment names are passed on, not the whole request.
                                result = ProfileExport.ExportProfileData(tr, db, request.AlignmentNames);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names list_profiles.
            return result ?? SerializeError("No result from list_profiles.");
        }

        /// <summary>
        /// Routed from IsCheckProfileTieins, and the work is done by JunctionAnalyzer.
        /// </summary>
        private string SerializeCheckProfileTieinsResult(PipeRequest request, CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // This uses the same marshal, lock and transaction steps.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // AnalyzeJunctionsJson reads what it needs from the whole request.
                                result = JunctionAnalyzer.AnalyzeJunctionsJson(tr, db, request);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names check_profile_tieins.
            return result ?? SerializeError("No result from check_profile_tieins.");
        }

        /// <summary>
        /// Lists surface names. It takes no request fields.
        /// </summary>
        private string SerializeListSurfacesResult(CancellationToken cancellationToken)
        {
            string result = null;
            Exception exception = null;
            try
            {
                // The listing runs on the UI thread under the document lock.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The surface names are read and serialized in one transaction.
                                result = SurfaceNameExporter.GetSurfaceNamesJson(tr, db);
                                tr.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names list_surfaces.
            return result ?? SerializeError("No result from list_surfaces.");
        }

        /// <summary>
        /// Projects pipe network parts into profile views (project_pipes_in_profile).
        /// </summary>
        private string SerializeProjectPipesInProfileResult(ActionRequest request, CancellationToken cancellationToken)
        {
            // This handler is reached only when the direct dispatcher did not produce a reply for
            // project_pipes_in_profile.
            string result = null;
            Exception exception = null;
            try
            {
                // The projection and the redraw both run inside this one delegate.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // ProjectStormParts receives the whole ActionRequest and returns
                                // the reply JSON.
                                result = ProfileProjector.ProjectStormParts(tr, db, request);
                                // Projected parts are kept only if this commit runs.
                                tr.Commit();
                            }
                        }
                        // Redraw so that the newly projected parts appear in the profile views. A
                        // failed regen does not affect the reply.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                return SerializeError("Main thread invoke failed: " + ex.Message);
            }
            if (exception != null)
                return SerializeError(exception.Message);
            // The fallback names project_pipes_in_profile.
            return result ?? SerializeError("No result from project_pipes_in_profile.");
        }

        /// <summary>
        /// This runs on the main thread, under the document lock and inside one transaction, so
        /// every change from the export commits or aborts together.
        /// </summary>
        private string DoAutomationOnMainThread(CorridorConfig config)
        {
            // _doc is read on the UI thread here, after HandleRequest has refreshed it for this
            // request.
            var db = _doc.Database;
            using (_doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // A new AlignmentExporter is built from the parsed config on every call,
                        // so no exporter state carries over from one request to the next.
                        var exporter = new AlignmentExporter(config);
                        // ExportAlignment does the work and returns the JSON, all inside this one
                        // transaction.
                        string result = exporter.ExportAlignment(tr, db);
                        // A dry run aborts the transaction, which discards all drawing changes
                        // while still returning the export's JSON result.
                        if (!config.DryRun)
                            tr.Commit();
                        else
                            tr.Abort();
                        // The result is returned after Commit or Abort. The using blocks then
                        // dispose the transaction and release the lock.
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // On failure the transaction is aborted and an error JSON is returned
                        // instead of a thrown exception. SerializeResult therefore receives it as
                        // a normal result.
                        tr.Abort();
                        // The "Engine exception:" prefix lets a client tell this apart from the
                        // "Execution error:" that SerializeResult reports.
                        return SerializeError("Engine exception: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one frame: a 4-byte length followed by exactly that many bytes of UTF-8 JSON.
        /// </summary>
        private static string ReadMessage(Stream stream, CancellationToken cancellationToken)
        {
            var lenBytes = new byte[4];
            // ReadExactly is used because a single pipe Read can return fewer bytes than
            // requested.
            ReadExactly(stream, lenBytes, 0, 4, cancellationToken);
            // BitConverter reads the prefix in the machine's byte order, which is little-endian on
            // Windows. The client must send the 4-byte length in that same order.
            int len = BitConverter.ToInt32(lenBytes, 0);
            // A length of zero or below is rejected, so a message with an empty body is never
            // valid on this channel. The upper bound is 10 * 1024 * 1024 = 10,485,760 bytes, which
            // keeps a corrupt prefix from causing a huge allocation.
            if (len <= 0 || len > 10 * 1024 * 1024)
                throw new InvalidDataException($"Invalid message length: {len}");
            // For example, the prefix bytes 0C 00 00 00 give len 12, so a 12-byte buffer is
            // allocated and filled.
            var buffer = new byte[len];
            // The body read uses the same token, so cancellation can also stop a partly received
            // body between reads.
            ReadExactly(stream, buffer, 0, len, cancellationToken);
            // The whole body is decoded as UTF-8, which matches WriteMessage's encoding on the
            // reply side.
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Writes one frame in the same layout that ReadMessage expects: a 4-byte length, then the
        /// UTF-8 body.
        /// </summary>
        private static void WriteMessage(Stream stream, string json)
        {
            // Encoding.UTF8.GetBytes adds no byte-order mark, so the body starts directly with the
            // JSON text. It throws if json is null.
            byte[] body = Encoding.UTF8.GetBytes(json);
            // The prefix counts UTF-8 bytes, not characters. For example, "é" is one char but two
            // bytes, so the length of the string "é" goes out as 2.
            byte[] lenBytes = BitConverter.GetBytes(body.Length);
            // The prefix is written before the body, and the body follows with no separator. The
            // reader on the other end relies on this order.
            stream.Write(lenBytes, 0, 4);
            // The body is written in one call of exactly body.Length bytes, which matches the
            // prefix.
            stream.Write(body, 0, body.Length);
            // Flush so the client can read a complete reply without waiting for more data.
            stream.Flush();
        }

        /// <summary>
        /// Fills count bytes starting at offset. It returns only when all of them have arrived, and
        /// otherwise throws.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // remaining counts down to zero. count minus remaining is the number of bytes already
            // stored.
            int remaining = count;
            while (remaining > 0)
            {
                // Cancellation is checked only between reads. A Read that is already blocked
                // waiting for data is not interrupted by the token.
                cancellationToken.ThrowIfCancellationRequested();
                // The destination offset is offset plus the bytes already read. For example, with
                // count 100 and a first read returning 60, the next read fills from offset+60 and
                // asks for the remaining 40.
                int read = stream.Read(buffer, offset + (count - remaining), remaining);
                // A zero-byte read means the client closed the pipe. Looping again would spin
                // forever, so this throws instead.
                if (read == 0)
                    throw new EndOfStreamException("Pipe closed before full message was received.");
                // Subtracting what was read moves the next read further into the buffer. The loop
                // ends once remaining reaches 0.
                remaining -= read;
            }
        }

        /// <summary>
        /// Returns the same fixed JSON on every call. It is used for the nine network flags and for
        /// NoOp and CreateProfileFromNetwork.
        /// </summary>
        private static string SerializePipeNetworkResult()
        {
            // This is a fixed reply with success false, shared by every pipe-network command
            // routed here.
            return JsonConvert.SerializeObject(new { success = false, message = "Pipe network commands not available in this build (C3D API differs)." });
        }

        /// <summary>
        /// This returns the MDI active document when there is one and also stores it in _doc. If
        /// the document manager throws, the previous _doc stays.
        /// </summary>
        private Document GetActiveOrSessionDocument()
        {
            // Any exception from the document manager is swallowed, so this method never throws.
            try
            {
                // The ?. guards against a null DocumentManager. A null MdiActiveDocument leaves
                // _doc as it was.
                var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                if (active != null)
                    _doc = active;
            }
            catch
            {
                // Fallback to session document when accessing MdiActiveDocument fails
            }
            // Returns the refreshed field. HandleRequest assigns it back to _doc, which gives the
            // same value.
            return _doc;
        }

        /// <summary>
        /// This returns true only when the direct dispatcher produced a non-empty reply. Parse
        /// failures, non-matching actions, dispatcher exceptions and empty results all return
        /// false, so normal routing takes over.
        /// </summary>
        private bool TryEmitAlignmentHandoffForStationLabelCommand(Document doc, string requestJson, CancellationToken cancellationToken, out string response)
        {
            // response must be assigned on every path because it is an out parameter, including
            // each early return of false.
            response = null;

            try
            {
                // This parses the request separately from the later PipeRequest.FromJson in
                // HandleRequest, so the same JSON is parsed more than once.
                PipeRequest request;
                try
                {
                    // A request that cannot be parsed here is not an error. It just means this
                    // path does not apply.
                    request = PipeRequest.FromJson(requestJson);
                }
                catch
                {
                    return false;
                }

                // Only PipeRequest.Action is checked here. The ActionRequest fallback used later
                // by the router is not consulted.
                var action = request.Action;
                // A blank action cannot be a handoff action, so the normal routing handles the
                // request.
                if (string.IsNullOrWhiteSpace(action))
                {
                    return false;
                }

                // Besides the handoff actions, project_pipes_in_profile and draw_in_profile also
                // go through the direct dispatcher first.
                if (!IsAlignmentHandoffActionAutomation(action) && action != "project_pipes_in_profile" && action != "draw_in_profile")
                {
                    // Other actions return false without touching the main thread.
                    return false;
                }

                // These captured locals follow the same pattern as the handlers.
                string result = null;
                Exception exception = null;
                // The dispatcher runs on the main thread, but it takes no lock or transaction
                // here. It receives the raw JSON and the document.
                _mainThreadControl.Invoke(new MethodInvoker(() =>
                {
                    try
                    {
                        // doc is the refreshed _doc passed in by HandleRequest. The dispatcher
                        // gets the untouched request text, not the parsed object.
                        result = DirectDispatcher.Dispatch(doc, requestJson);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }));
                // A dispatcher exception is discarded, and the request continues through normal
                // routing instead of returning an error.
                if (exception != null)
                {
                    // Returning false here means project_pipes_in_profile falls back to its own
                    // handler, and the corridor actions fall back to the corridor wizard.
                    return false;
                }

                // An empty string counts as no reply here. The hot reload check only rejects null.
                if (!string.IsNullOrEmpty(result))
                {
                    response = result;
                    // Returning true makes HandleRequest send this reply and skip all further
                    // routing.
                    return true;
                }
            }
            catch
            {
                // Keep command execution deterministic even if direct dispatch fails.
            }

            // This is reached when the dispatcher returned null or empty, or when Invoke itself
            // threw and was caught above.
            return false;
        }

        /// <summary>
        /// Shared by TryEmitAlignmentHandoffForStationLabelCommand and the corridor branch of
        /// HandleRequest, so a name added here changes both paths.
        /// </summary>
        private static bool IsAlignmentHandoffActionAutomation(string action)
        {
            // Null, empty and whitespace-only names are all rejected before the comparisons run.
            if (string.IsNullOrWhiteSpace(action))
            {
                return false;
            }

            // This is an exact, case-sensitive match on the action name. It is used both for the
            // early dispatch check and for the corridor routing branch.
            return action == "list_corridors"
                || action == "project_pipes_in_profile"
                || action == "draw_in_profile"
                || action == "resolve_corridor_targets"
                || action == "assign_corridor_targets"
                || action == "apply_corridor_targets"
                || action == "list_corridor_regions"
                || action == "list_corridor_region_targets";
        }

        /// <summary>
        /// Every error reply has the same shape: success set to false and a single-item errors
        /// array.
        /// </summary>
        private static string SerializeError(string message)
        {
            // For example, SerializeError("eNoDocument") gives
            // {"success":false,"errors":["eNoDocument"]}. Json.NET's default compact formatting
            // keeps the reply on one line.
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { message } });
        }
    }
}
