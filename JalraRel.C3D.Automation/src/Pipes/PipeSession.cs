/*
 * Serves one JSON request per named-pipe connection and runs the matching drawing command on the
 * UI thread. Handle writes a ready frame, reads one length-prefixed request through ReadMessage
 * and ReadExact, and points _doc at the active drawing. It then offers the request to hot reload,
 * direct dispatch, the profile and corridor flags, the pipe-network flags and finally the engine
 * config, and uses the first one that answers. Each RunOnMainThread* helper blocks the pipe thread
 * in Invoke while the UI thread locks _doc, runs one command in a transaction and hands back JSON
 * or an exception. Handle's finally block then writes the single reply frame.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using JalraRel.C3D.Automation.Commands;
using JalraRel.C3D.Automation.Commands.PipeNetwork;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Engine;
using Exception = System.Exception;

namespace JalraRel.C3D.Automation.Pipes
{
    /// <summary>
    /// One instance is created per accepted connection and used for a single Handle call. It reads
    /// and writes the pipe but never disconnects or disposes it; the accept loop in PipeServer does
    /// that after Handle returns.
    /// </summary>
    public class PipeSession
    {
        /// <summary>
        /// Carries both directions of the exchange. The ready frame and the reply go out on it and
        /// the request comes in on it, all with the same 4-byte length framing.
        /// </summary>
        private readonly NamedPipeServerStream _pipe;
        /// <summary>
        /// Not readonly because ResolveActiveDocument replaces it at the start of each request. The
        /// UI-thread helpers read it when their delegate runs, so they act on the drawing that was
        /// resolved, not necessarily the one the server was built with.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Every call into the drawing goes through this control's Invoke, including the direct
        /// dispatch handler, so the work runs on the thread that owns the control.
        /// </summary>
        private readonly Control _mainThreadControl;
        /// <summary>
        /// All three arguments are required. A null one throws ArgumentNullException before any
        /// frame is written, so the client gets no ready frame, and the PipeServer loop logs the
        /// error and releases the pipe.
        /// </summary>
        public PipeSession(NamedPipeServerStream pipe,
                   Document doc,
                   Control mainThreadControl)
        {
            _pipe = pipe ?? throw new ArgumentNullException("pipe");
            _doc = doc ?? throw new ArgumentNullException("doc");
            _mainThreadControl = mainThreadControl ?? throw new ArgumentNullException("mainThreadControl");
        }

        /// <summary>
        /// Serves exactly one request per session. It sends a ready frame, reads one request,
        /// dispatches it, and writes one reply. The finally block guarantees the client always gets
        /// a reply frame, even after a parse failure, cancellation or an early return.
        /// </summary>
        public void Handle(CancellationToken ct)
        {
            // Holds the one reply for this request. The branches below only assign it, and the
            // reply frame is written only in finally, so an early return never produces a second
            // frame.
            string response = null;
            try
            {
                PipeServer.Log("Handle() entered. Sending READY...");
                // The ready frame goes out before reading, so the client knows the server side is
                // connected and will accept its request.
                WriteMessage(_pipe, "{\"ready\":true}");
                PipeServer.Log("READY sent. Waiting for request (ReadMessage)...");
                // Blocks until the client has sent a whole frame. A bad length header throws
                // InvalidDataException and a pipe closed mid-frame throws EndOfStreamException.
                // Both land in the general catch below and become an unhandled-session error
                // reply.
                var json = ReadMessage(_pipe, ct);
                // The logged figure is the character count of the decoded string. It can be
                // smaller than the byte length given in the frame header.
                PipeServer.Log("ReadMessage returned: " + (json == null ? "null" : json.Length + " chars"));

                // An empty or whitespace-only body is answered with an error rather than sent to
                // any parser.
                if (string.IsNullOrWhiteSpace(json))
                {
                    // For example, a body of three spaces decodes to a whitespace-only string and
                    // gets this reply. A zero-length body never gets this far, because ReadMessage
                    // rejects length 0.
                    response = ErrorResponse("Empty request received.");
                }
                else
                {
                    // Resolve the active document fresh
                    var liveDoc = this.ResolveActiveDocument();
                    // No drawing is open. The early return still goes through finally, which
                    // writes this error back.
                    if (liveDoc == null)
                    {
                        // This reply holds a short error code instead of a sentence, in the same
                        // errors-array shape as the other failures.
                        response = ErrorResponse("eNoDocument");
                        return;
                    }

                    // Hot reload gets the first look at every request. A reply from it ends dispatch,
                    // unless its dispatcher has no handler for the action: the typed dispatch below
                    // still serves the actions only it routes.
                    var reload = Commands.AutomationHotReload.TryHandle(liveDoc, json, _mainThreadControl);
                    // A null from TryHandle means it declined the request. The marker test is a
                    // case-sensitive substring search over the whole reply, so any reply that
                    // contains that marker text is treated as having no handler and falls through.
                    if (reload != null && !reload.Contains("DISPATCH-20260806 no handler"))
                    {
                        // The reload reply is sent as it is, so its JSON shape is whatever that
                        // handler produced.
                        response = reload;
                    }
                    else
                    {
                    // Starts as null. TryDirectDispatch assigns the out parameter on every path
                    // anyway.
                    var directReply = default(string);
                    // Direct dispatch comes next, and only for the actions it accepts. If it fails
                    // or returns nothing, the request falls through to the typed dispatch below.
                    if (TryDirectDispatch(liveDoc, json, ct, out directReply))
                    {
                        // Only a non-empty reply reaches this point, because TryDirectDispatch
                        // returns true for nothing else.
                        response = directReply;
                    }
                    else
                    {
                    // The request is parsed into boolean flags. The first flag that is set, in
                    // this order, decides the handler, so the order of these branches matters if
                    // more than one flag can be true.
                    var rq = PipeRequest.Parse(json);
                    // Only two of the many flags are logged, so the log alone does not show which
                    // later branch was taken.
                    PipeServer.Log($"Parsed request: IsPing={rq.IsPing}, IsListAlignments={rq.IsListAlignments}");

                    // Ping is answered on the pipe thread itself, without Invoke, a document lock
                    // or a transaction.
                    if (rq.IsPing)
                    {
                        // The detected year is passed to IsMismatch. The year and the result of
                        // that comparison both go into the pong reply next to the fixed plugin
                        // year.
                        string drawingYear = AutomationVersionInfo.DetectLiveYear();
                        // pluginYear is the fixed string "2024". versionMismatch compares the
                        // running product year against the plugin's own year.
                        response = JsonConvert.SerializeObject(new { ok = true, message = "pong", pluginYear = "2024", drawingYear = drawingYear, versionMismatch = AutomationVersionInfo.IsMismatch(drawingYear) });
                    }
                    else if (rq.IsListAlignments)
                    {
                        // No request fields are passed here; the command receives only the
                        // transaction and the database.
                        response = this.RunOnMainThreadListAlignments(ct);
                    }
                    else if (rq.IsListSurfaces)
                    {
                        // As with alignments, nothing from the request reaches the surface listing
                        // command.
                        response = this.RunOnMainThreadListSurfaces(ct);
                    }
                    else if (rq.IsCreateProfiles)
                    {
                        // Only the alignment names and the layout name are taken from the request.
                        // The command does not see any other field of rq.
                        response = this.RunOnMainThreadCreateProfiles(rq.AlignmentNames, rq.LayoutName, ct);
                    }
                    else if (rq.IsAddSurfacesToProfileView)
                    {
                        // Both name lists and the client's ReplaceExisting flag are forwarded.
                        // This branch adds no default for the flag.
                        response = this.RunOnMainThreadAddSurfacesToProfileView(rq.AlignmentNames, rq.SurfaceNames, rq.ReplaceExisting, ct);
                    }
                    else if (rq.IsCreateProposedProfile)
                    {
                        // The whole parsed request is passed on, so the command reads the fields
                        // it needs from rq itself.
                        response = this.RunOnMainThreadCreateProposedProfile(rq, ct);
                    }
                    else if (rq.IsFixProfileViewElevationRange)
                    {
                        // Only the alignment names are forwarded for the elevation range fix.
                        response = this.RunOnMainThreadFixProfileViewElevationRange(rq.AlignmentNames, ct);
                    }
                    else if (rq.IsListProfileStyles)
                    {
                        // Takes no request fields, like the other listing branches.
                        response = this.RunOnMainThreadListProfileStyles(ct);
                    }
                    else if (rq.IsSetProfileViewStyle)
                    {
                        // Receives the whole request, as most of the profile-view branches below
                        // do.
                        response = this.RunOnMainThreadSetProfileViewStyle(rq, ct);
                    }
                    else if (rq.IsApplyProfileViewBandSet)
                    {
                        response = this.RunOnMainThreadApplyProfileViewBandSet(rq, ct);
                    }
                    else if (rq.IsSetProfileViewStationLimits)
                    {
                        response = this.RunOnMainThreadSetProfileViewStationLimits(rq, ct);
                    }
                    else if (rq.IsSetProfileViewGrid)
                    {
                        response = this.RunOnMainThreadSetProfileViewGrid(rq, ct);
                    }
                    else if (rq.IsAddVerticalCurves)
                    {
                        // The helper fills in defaults for curve parameters the request leaves out
                        // before calling the command.
                        response = this.RunOnMainThreadAddVerticalCurves(rq, ct);
                    }
                    else if (rq.IsEditProfile)
                    {
                        // This branch and several network branches regenerate the display after
                        // committing; most profile branches do not.
                        response = this.RunOnMainThreadEditProfile(rq, ct);
                    }
                    else if (rq.IsSetProfileStyle)
                    {
                        response = this.RunOnMainThreadSetProfileStyle(rq, ct);
                    }
                    else if (rq.IsSetProfileLabelSetStyle)
                    {
                        response = this.RunOnMainThreadSetProfileLabelSetStyle(rq, ct);
                    }
                    else if (rq.IsConsolidateProfiles)
                    {
                        // Receives the whole request; the helper adds nothing to it.
                        response = this.RunOnMainThreadConsolidateProfiles(rq, ct);
                    }
                    else if (rq.IsManageSubassemblies)
                    {
                        response = this.RunOnMainThreadManageSubassemblies(rq, ct);
                    }
                    else if (rq.IsCorridorWizard)
                    {
                        // The corridor-wizard flag lands here. The known corridor action names
                        // further down also end in this same helper, after CorridorAction has been
                        // filled in.
                        response = this.RunOnMainThreadCorridorWizard(rq, ct);
                    }
                    else if (rq.IsListProfiles)
                    {
                        // The helper receives the whole request but forwards only AlignmentNames
                        // to the command.
                        response = this.RunOnMainThreadListProfiles(rq, ct);
                    }
                    else if (rq.IsCheckProfileTieIns)
                    {
                        // The last profile flag. If none of them is set, the same JSON is reparsed
                        // below as a pipe-network request.
                        response = this.RunOnMainThreadCheckProfileTieIns(rq, ct);
                    }
                    else
                    {
                        // Anything the profile and corridor flags did not claim is reparsed as a
                        // pipe-network request from the same JSON.
                        var nq = Commands.PipeNetwork.PipeNetworkRequest.Parse(json);
                        // The pipe-network flags are tested in this fixed order and the first true
                        // one wins, the same rule as for the profile flags above.
                        if (nq.IsListNetworks)
                        {
                            // Like the profile listing commands, the network listing receives no
                            // request fields.
                            response = this.RunOnMainThreadListNetworks(ct);
                        }
                        else if (nq.IsListParts)
                        {
                            // The parts listing receives the whole network request.
                            response = this.RunOnMainThreadListPipeParts(nq, ct);
                        }
                        else if (nq.IsGetNetworkParts)
                        {
                            response = this.RunOnMainThreadGetNetworkParts(nq, ct);
                        }
                        else if (nq.IsGetPartsListCatalog)
                        {
                            // Receives the whole network request, like the other catalog and parts
                            // lookups.
                            response = this.RunOnMainThreadGetPartsListCatalog(nq, ct);
                        }
                        else if (nq.IsCreateNetwork)
                        {
                            // Creating a network passes the whole request. The helper does not
                            // regenerate the display afterwards, unlike the structure and pipe
                            // additions.
                            response = this.RunOnMainThreadCreatePipeNetwork(nq, ct);
                        }
                        else if (nq.IsCreateNetworkFromObject)
                        {
                            response = this.RunOnMainThreadCreateNetworkFromObject(nq, ct);
                        }
                        else if (nq.IsAddStructure)
                        {
                            // The helper regenerates the display after the commit so the new
                            // structure is drawn.
                            response = this.RunOnMainThreadAddStructure(nq, ct);
                        }
                        else if (nq.IsAddPipe)
                        {
                            // Also followed by a regen in its helper, like adding a structure.
                            response = this.RunOnMainThreadAddPipe(nq, ct);
                        }
                        else if (nq.IsAddPipeBetweenStructures)
                        {
                            // These actions are recognised but answered with a fixed ok=false
                            // message instead of running any command.
                            response = PipeNetworkNotAvailable();
                        }
                        else if (nq.IsSetNetworkSurface)
                        {
                            // Gives the same fixed reply as the branch above. Nothing further is
                            // read from the request.
                            response = PipeNetworkNotAvailable();
                        }
                        else if (nq.IsProjectPipesInProfile)
                        {
                            // Pipe projection into a profile does run here, through the same
                            // UI-thread pattern as the other network commands.
                            response = this.RunOnMainThreadProjectPipesInProfile(nq, ct);
                        }
                        else if (nq.IsDrawInProfile)
                        {
                            // Same fixed not-available reply.
                            response = PipeNetworkNotAvailable();
                        }
                        else if (nq.IsCreateProfileFromNetwork)
                        {
                            // Same fixed not-available reply; no command is called.
                            response = PipeNetworkNotAvailable();
                        }
                        else if (nq.IsGetPipeAtLocation)
                        {
                            // The helper turns the request's location object into x, y and z and
                            // picks a default search radius before calling the command.
                            response = this.RunOnMainThreadGetPipeAtLocation(nq, ct);
                        }
                        else if (nq.IsFlagHorizontalDetour)
                        {
                            // The helper fills in axis, offset and direction defaults before
                            // flagging the detour.
                            response = this.RunOnMainThreadFlagHorizontalDetour(nq, ct);
                        }
                        else if (nq.IsFlagClashEscalation)
                        {
                            // The escalation helper applies no defaults and passes the names,
                            // clash id and note as given.
                            response = this.RunOnMainThreadFlagClashEscalation(nq, ct);
                        }
                        else if (nq.IsGetCorridorAtLocation)
                        {
                            // Uses the same location parsing as the pipe lookup, but with a wider
                            // default radius.
                            response = this.RunOnMainThreadGetCorridorAtLocation(nq, ct);
                        }
                        else if (nq.IsFlagCorridorDetour)
                        {
                            // Shares the axis, offset and direction defaults used for pipe
                            // detours.
                            response = this.RunOnMainThreadFlagCorridorDetour(nq, ct);
                        }
                        else if (nq.IsGetDrawingCoordinateInfo)
                        {
                            // The only network branch whose helper takes no request object; it
                            // needs nothing but the drawing.
                            response = this.RunOnMainThreadGetDrawingCoordinateInfo(ct);
                        }
                        else if (nq.IsShowMitigationOptions)
                        {
                            // Passes network, pipe and corridor names together with the request's
                            // options to the command.
                            response = this.RunOnMainThreadShowMitigationOptions(nq, ct);
                        }
                        else if (nq.IsClearMitigationOptions)
                        {
                            // The helper supplies a default chosen index when the request gives
                            // none.
                            response = this.RunOnMainThreadClearMitigationOptions(nq, ct);
                        }
                        else if (IsKnownNonCorridorAction(nq.Action ?? rq.Action))
                        {
                            // Same expression as the test above, so knownAction is always one of
                            // the eight names IsKnownNonCorridorAction accepts. The network
                            // parser's action is preferred, and the profile parser's is used only
                            // when that one is null.
                            var knownAction = nq.Action ?? rq.Action;
                            // These six corridor actions are routed into the corridor wizard, with
                            // the action name translated into the wizard's own sub-action name.
                            if (string.Equals(knownAction, "apply_corridor_targets", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(knownAction, "assign_corridor_targets", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(knownAction, "resolve_corridor_targets", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(knownAction, "list_corridor_regions", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(knownAction, "list_corridor_region_targets", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(knownAction, "list_corridors", StringComparison.OrdinalIgnoreCase))
                            {
                                // The translation only happens when the request did not set a
                                // corridor action itself. An explicit corridor action in the JSON
                                // always wins.
                                if (string.IsNullOrWhiteSpace(rq.CorridorAction))
                                {
                                    // Worked mapping: apply_corridor_targets becomes
                                    // create_corridor, assign_corridor_targets becomes
                                    // assign_targets, resolve_corridor_targets becomes
                                    // resolve_targets, and list_corridor_region_targets becomes
                                    // list_region_targets. The two listing names, list_corridors
                                    // and list_corridor_regions, keep their own text. These
                                    // comparisons are exact ordinal matches.
                                    rq.CorridorAction = knownAction == "apply_corridor_targets"
                                        ? "create_corridor"
                                        : knownAction == "assign_corridor_targets" ? "assign_targets"
                                        : knownAction == "resolve_corridor_targets" ? "resolve_targets"
                                        : knownAction == "list_corridor_regions" ? "list_corridor_regions"
                                        : knownAction == "list_corridor_region_targets" ? "list_region_targets"
                                        : knownAction == "list_corridors" ? "list_corridors"
                                        : rq.CorridorAction;
                                }
                                // The wizard receives rq with CorridorAction either as the client
                                // sent it or as translated above. It is the same helper used for
                                // the corridor-wizard flag.
                                response = this.RunOnMainThreadCorridorWizard(rq, ct);
                            }
                            else
                            {
                                // The remaining known actions, project_pipes_in_profile and
                                // draw_in_profile, only reach this point when direct dispatch did
                                // not handle them. They then get this error instead of running.
                                response = ErrorResponse("Action '" + knownAction + "' is not handled by the loaded automation build. Run plugins\\civil3d-unified-mcp\\build-automation.ps1 — hot reload picks it up on the next call.");
                            }
                        }
                        else
                        {
                            // The last resort: the whole request is treated as an AutomationConfig
                            // and run through the engine. A named action the dispatcher already
                            // refused keeps that reply.
                            if (reload != null && !string.IsNullOrWhiteSpace(rq.Action)) { response = reload; return; }
                            // Reached only when no flag and no known action matched, and when hot
                            // reload either returned null or the request named no action.
                            AutomationConfig config;
                            try
                            {
                                // FromJson reads the same raw JSON a third time. Any exception it
                                // throws, not only a JSON syntax error, becomes the parse-failure
                                // reply below.
                                config = AutomationConfig.FromJson(json);
                            }
                            catch (Exception ex)
                            {
                                // The exception text is appended after a fixed prefix, so the
                                // client sees why the config was rejected.
                                response = ErrorResponse("Failed to parse AutomationConfig: " + ex.Message);
                                // As with the other early returns, finally still writes this parse
                                // error back to the client.
                                return;
                            }

                            // The engine path is the only one that aborts its transaction on
                            // purpose, when the config asks for a dry run.
                            response = this.RunOnMainThread(config, ct);
                        }
                    }
                    }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised by ReadExact, or by anything else in the session, becomes an
                // ordinary error reply.
                PipeServer.Log("Handle() OperationCanceledException");
                // The reply only says the operation was cancelled; the exception's own message is
                // not included.
                response = ErrorResponse("Operation cancelled.");
            }
            catch (Exception ex)
            {
                // Type name, message and stack trace go to the log.
                PipeServer.Log("Handle() EXCEPTION: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                // Only the exception message reaches the client, after a fixed prefix.
                response = ErrorResponse("Unhandled session error: " + ex.Message);
            }
            finally
            {
                // The logged length is in characters, measured before the reply is encoded to
                // UTF-8.
                PipeServer.Log("Handle() finally: writing response (" + (response == null ? "null" : response.Length + " chars") + ")...");
                // The reply is written in its own try block. A client that has already
                // disconnected only produces a log line, and the exception does not escape Handle.
                try
                {
                    // This fallback covers any path that finishes without setting a response.
                    WriteMessage(_pipe, response ?? ErrorResponse("No response generated."));
                }
                catch (Exception fex)
                {
                    // The reply is lost at this point. Handle still returns normally, and the
                    // server loop then disconnects and disposes the pipe.
                    PipeServer.Log("Handle() finally WriteMessage failed: " + fex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the engine path on the UI thread. Invoke is synchronous, so the pipe thread waits
        /// until the work is done. Exceptions are caught inside the delegate and handed back
        /// through the error variable, so they surface here as JSON rather than being raised on the
        /// UI thread. The token is not checked once the work has been handed to the UI thread.
        /// </summary>
        private string RunOnMainThread(AutomationConfig config, CancellationToken ct)
        {
            // Both locals are captured by the delegate. Invoke waits for the delegate to finish,
            // so they are set before this method reads them.
            string result = null;
            Exception error = null;

            try
            {
                // Control.Invoke runs the delegate on the control's thread and returns only after
                // it completes, so the pipe thread is blocked for the whole engine run.
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        // ExecuteInTransaction takes its own document lock and transaction, unlike
                        // the inline pattern in the other helpers.
                        result = ExecuteInTransaction(config);
                    }
                    catch (Exception ex)
                    {
                        // Reached only for exceptions that escape ExecuteInTransaction, for
                        // example while taking the lock or starting the transaction, because
                        // engine failures are already turned into JSON there.
                        error = ex;
                    }
                }));
            }
            catch (Exception ex)
            {
                // Invoke itself failed, for example because the control has no window handle or
                // has been disposed, so the delegate did not run.
                return ErrorResponse("Main thread invoke failed: " + ex.Message);
            }

            // The error check comes before the result check, so a failure is reported even if
            // result was also set.
            if (error != null)
            {
                // This prefix differs from the Engine exception text that ExecuteInTransaction
                // uses, so the reply shows which layer caught the failure.
                return ErrorResponse("Execution error: " + error.Message);
            }

            // When ExecuteInTransaction catches an engine exception, it returns its own error
            // JSON. So in that case result is set and error stays null.
            return result ?? ErrorResponse("No result from engine.");
        }
        /// <summary>
        /// This method and the RunOnMainThread* methods that follow share one shape. On the UI
        /// thread they lock the document, open a transaction, run one command, and commit. Any
        /// exception skips the commit, and disposing the transaction then rolls it back. The
        /// command's JSON is returned unchanged; an exception or a null result becomes an error
        /// reply.
        /// </summary>
        private string RunOnMainThreadListAlignments(CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        // The database is read from _doc inside the delegate, so it belongs to the
                        // document that ResolveActiveDocument picked for this request.
                        var db = _doc.Database;
                        // Writes from a thread that did not start a command need the document
                        // lock. The lock is taken before the transaction and released after the
                        // transaction is disposed.
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The command builds the whole JSON reply, and this helper returns it
                            // without inspecting it.
                            result = Commands.ListAlignmentsCommand.Run(tr, db);
                            // Even a read-only listing commits. Committing ends the transaction
                            // normally instead of leaving it to be rolled back on disposal.
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            // Unlike RunOnMainThread, the exception message is passed without a prefix, so the
            // client sees only the exception text.
            if (error != null) return ErrorResponse(error.Message);
            // The fallback message names the action, so a null command result can be traced to
            // this helper.
            return result ?? ErrorResponse("No result from list_alignments.");
        }

        /// <summary>
        /// The names and layout are passed straight to the command. Null arrays or a null layout
        /// name are passed through unchanged.
        /// </summary>
        private string RunOnMainThreadCreateProfiles(string[] alignmentNames, string layoutName, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        // The lock is taken on the UI thread, inside the delegate, so the pipe
                        // thread never holds it.
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // If the command throws, the commit below is skipped and anything it
                            // created is discarded along with the transaction.
                            result = Commands.CreateProfilesCommand.Run(tr, db, alignmentNames, layoutName);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            // Same null-result fallback shape, naming create_profiles.
            return result ?? ErrorResponse("No result from create_profiles.");
        }

        /// <summary>
        /// Chosen by the project-pipes-in-profile flag. The work is done by DrawInProfileCommand,
        /// which receives the whole network request.
        /// </summary>
        private string RunOnMainThreadProjectPipesInProfile(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // DrawInProfileCommand receives the transaction, the database and the
                            // request.
                            result = Commands.PipeNetwork.DrawInProfileCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                        // Regen runs after the commit so the redraw shows the committed state. A
                        // failed regen is ignored, so the command still reports success.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            // A regen failure never reaches here, because it is swallowed inside the delegate, so
            // error reflects only the command and the transaction.
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from project_pipes_in_profile.");
        }

        /// <summary>
        /// Same shape as the alignment listing, with no request fields.
        /// </summary>
        private string RunOnMainThreadListSurfaces(CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The surface listing is committed like a write, for the same reason
                            // as the alignment listing.
                            result = Commands.ListSurfacesCommand.Run(tr, db);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from list_surfaces.");
        }

        /// <summary>
        /// replaceExisting comes from the client; this helper adds no default of its own.
        /// </summary>
        private string RunOnMainThreadAddSurfacesToProfileView(string[] alignmentNames, string[] surfaceNames, bool replaceExisting, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // Both name arrays are passed in the order alignments first, then
                            // surfaces.
                            result = Commands.AddSurfacesToProfileViewCommand.Run(tr, db, alignmentNames, surfaceNames, replaceExisting);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from add_surfaces_to_profile_view.");
        }

        /// <summary>
        /// The whole request is handed on, so the command decides which fields it needs.
        /// </summary>
        private string RunOnMainThreadCreateProposedProfile(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.CreateProposedProfileCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            // The fallback names create_proposed_profile.
            return result ?? ErrorResponse("No result from create_proposed_profile.");
        }

        /// <summary>
        /// Only the alignment names are passed to the command.
        /// </summary>
        private string RunOnMainThreadFixProfileViewElevationRange(string[] alignmentNames, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The command receives the names array as it came from the request,
                            // null included.
                            result = Commands.FixProfileViewElevationRangeCommand.Run(tr, db, alignmentNames);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from fix_profile_view_elevation_range.");
        }

        /// <summary>
        /// Lists profile styles with no request fields.
        /// </summary>
        private string RunOnMainThreadListProfileStyles(CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.ListProfileStylesCommand.Run(tr, db);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from list_profile_styles.");
        }

        /// <summary>
        /// Example: a request with alignment names and only KSag 15 calls the command with profile
        /// FG, crest K 11.0, sag K 15.0, minimum curve length 20.0 and minimum grade change 0.30.
        /// </summary>
        private string RunOnMainThreadAddVerticalCurves(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // Defaults when the request leaves a value out: profile "FG", crest K
                            // 11.0, sag K 13.0, minimum curve length 20.0 m, minimum grade change
                            // 0.30 percent.
                            result = Commands.AddVerticalCurvesCommand.Run(tr, db, req.AlignmentNames, req.ProposedProfileName ?? "FG", req.KCrest ?? 11.0, req.KSag ?? 13.0, req.MinCurveLengthM ?? 20.0, req.MinGradeChangePercent ?? 0.30);
                            // The commit keeps any curves added. An exception from the command
                            // skips it.
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from add_vertical_curves.");
        }

        /// <summary>
        /// Passes the whole request to the style command.
        /// </summary>
        private string RunOnMainThreadSetProfileViewStyle(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.SetProfileViewStyleCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from set_profile_view_style.");
        }

        /// <summary>
        /// Passes the whole request to the band set command.
        /// </summary>
        private string RunOnMainThreadApplyProfileViewBandSet(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.ApplyProfileViewBandSetCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from apply_profile_view_band_set.");
        }

        /// <summary>
        /// Passes the whole request to the station limits command.
        /// </summary>
        private string RunOnMainThreadSetProfileViewStationLimits(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.SetProfileViewStationLimitsCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from set_profile_view_station_limits.");
        }

        /// <summary>
        /// Passes the whole request to the grid command.
        /// </summary>
        private string RunOnMainThreadSetProfileViewGrid(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.SetProfileViewGridCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from set_profile_view_grid.");
        }

        /// <summary>
        /// One of the profile helpers that regenerates the display after the commit.
        /// </summary>
        private string RunOnMainThreadEditProfile(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.EditProfileCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                        // The regen runs after both using blocks have closed, so the document lock
                        // is already released. A regen failure leaves error unset.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from edit_profile.");
        }

        /// <summary>
        /// Passes the whole request to the profile style command, with no regen afterwards.
        /// </summary>
        private string RunOnMainThreadSetProfileStyle(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.SetProfileStyleCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from set_profile_style.");
        }

        /// <summary>
        /// Passes the whole request to the consolidation command.
        /// </summary>
        private string RunOnMainThreadConsolidateProfiles(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.ConsolidateProfilesCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from consolidate_profiles.");
        }

        /// <summary>
        /// Passes the whole request to the label set style command.
        /// </summary>
        private string RunOnMainThreadSetProfileLabelSetStyle(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.SetProfileLabelSetStyleCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from set_profile_label_set_style.");
        }

        /// <summary>
        /// Passes the whole request to the subassembly command.
        /// </summary>
        private string RunOnMainThreadManageSubassemblies(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.ManageSubassembliesCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from manage_subassemblies.");
        }

        /// <summary>
        /// Shared by the corridor-wizard flag and the translated corridor action names in Handle.
        /// </summary>
        private string RunOnMainThreadCorridorWizard(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The request may carry a CorridorAction that Handle filled in from
                            // the action name.
                            result = Commands.CorridorWizardCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from corridor_wizard.");
        }

        /// <summary>
        /// Example: a location of x 100 and y 50 with no radius searches at (100, 50, 0) with a
        /// radius of 2.0.
        /// </summary>
        private string RunOnMainThreadGetPipeAtLocation(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // A missing location, or a missing coordinate in it, becomes 0, so an
                            // omitted point searches around the drawing origin.
                            double x = req.Location?.Value<double>("x") ?? 0;
                            // Same parsing as x. The null-coalescing step only applies when the
                            // whole location object is absent.
                            double y = req.Location?.Value<double>("y") ?? 0;
                            double z = req.Location?.Value<double>("z") ?? 0;
                            // The default search radius here is 2.0 m. The corridor lookup below
                            // uses 5.0 m.
                            double radius = req.SearchRadiusM ?? 2.0;
                            // NetworkName is passed as given and may be null.
                            result = Commands.PipeNetwork.GetPipeAtLocationCommand.Run(tr, db, x, y, z, radius, req.NetworkName);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from get_pipe_at_location.");
        }

        /// <summary>
        /// Lists pipe networks with no request fields.
        /// </summary>
        private string RunOnMainThreadListNetworks(CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.ListPipeNetworksCommand.Run(tr, db);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from list_networks.");
        }

        /// <summary>
        /// Passes the whole network request to the parts command.
        /// </summary>
        private string RunOnMainThreadListPipeParts(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.ListPipePartsCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from list_parts.");
        }

        /// <summary>
        /// Passes the whole network request to the catalog command.
        /// </summary>
        private string RunOnMainThreadGetPartsListCatalog(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.GetPartsListCatalogCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from get_parts_list_catalog.");
        }

        /// <summary>
        /// Passes the whole network request to the network parts command.
        /// </summary>
        private string RunOnMainThreadGetNetworkParts(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.GetNetworkPartsCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from get_network_parts.");
        }

        /// <summary>
        /// Passes the whole request; this helper does not regenerate the display.
        /// </summary>
        private string RunOnMainThreadCreatePipeNetwork(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.CreatePipeNetworkCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from create_network.");
        }

        /// <summary>
        /// Passes the whole request to the command that builds a network from an object.
        /// </summary>
        private string RunOnMainThreadCreateNetworkFromObject(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.CreateNetworkFromObjectCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from create_network_from_object.");
        }

        /// <summary>
        /// Adds a structure, then regenerates the display outside the lock.
        /// </summary>
        private string RunOnMainThreadAddStructure(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.AddStructureCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                        // Swallowed like the other regens, so a failed redraw still returns the
                        // command's result.
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from add_structure.");
        }

        /// <summary>
        /// Adds a pipe, with the same regen step afterwards as adding a structure.
        /// </summary>
        private string RunOnMainThreadAddPipe(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.PipeNetwork.AddPipeCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from add_pipe.");
        }

        /// <summary>
        /// ClashId is passed as given and may be null; only axis, offset and direction get
        /// defaults.
        /// </summary>
        private string RunOnMainThreadFlagHorizontalDetour(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // Defaults: axis "X", offset 0 and direction "+". With an offset of 0,
                            // the detour request carries no shift unless the request supplies one.
                            result = Commands.PipeNetwork.FlagClashMitigationCommand.FlagHorizontalDetour(tr, db, req.NetworkName, req.PipeName, req.Axis ?? "X", req.OffsetM ?? 0, req.Direction ?? "+", req.ClashId);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from flag_horizontal_detour.");
        }

        /// <summary>
        /// Flags an escalation, with no defaults applied to any field.
        /// </summary>
        private string RunOnMainThreadFlagClashEscalation(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // ClashId and Note are passed exactly as the request carries them,
                            // null included.
                            result = Commands.PipeNetwork.FlagClashMitigationCommand.FlagEscalation(tr, db, req.NetworkName, req.PipeName, req.ClashId, req.Note);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from flag_clash_escalation.");
        }

        /// <summary>
        /// The same location parsing as the pipe lookup, with a default radius of 5.0 instead of
        /// 2.0.
        /// </summary>
        private string RunOnMainThreadGetCorridorAtLocation(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            double x = req.Location?.Value<double>("x") ?? 0;
                            double y = req.Location?.Value<double>("y") ?? 0;
                            double z = req.Location?.Value<double>("z") ?? 0;
                            // The corridor search defaults to a 5.0 m radius, wider than the 2.0 m
                            // used for pipes.
                            double radius = req.SearchRadiusM ?? 5.0;
                            // CorridorName is passed as given and may be null.
                            result = Commands.PipeNetwork.GetCorridorAtLocationCommand.Run(tr, db, x, y, z, radius, req.CorridorName);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from get_corridor_at_location.");
        }

        /// <summary>
        /// The corridor detour shares the pipe detour's defaults: axis X, offset 0 and direction
        /// plus.
        /// </summary>
        private string RunOnMainThreadFlagCorridorDetour(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // CorridorName and BaselineName are passed unchanged; only the three
                            // mitigation parameters are defaulted.
                            result = Commands.PipeNetwork.FlagClashMitigationCommand.FlagCorridorDetour(tr, db, req.CorridorName, req.BaselineName, req.Axis ?? "X", req.OffsetM ?? 0, req.Direction ?? "+", req.ClashId);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from flag_corridor_detour.");
        }

        /// <summary>
        /// Takes no request; the command reads only the drawing database.
        /// </summary>
        private string RunOnMainThreadGetDrawingCoordinateInfo(CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        // This command runs without a document lock or a transaction. It receives
                        // only the database.
                        var db = _doc.Database;
                        // Any exception here is still caught and reported as error, even without a
                        // transaction.
                        result = Commands.PipeNetwork.GetDrawingCoordinateInfoCommand.Run(db);
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from get_drawing_coordinate_info.");
        }

        /// <summary>
        /// Draws the mitigation options for the named network, pipe and corridor, then regenerates.
        /// </summary>
        private string RunOnMainThreadShowMitigationOptions(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The Options value is passed through as the request carries it.
                            result = Commands.PipeNetwork.ShowMitigationOptionsCommand.Run(tr, db, req.NetworkName, req.PipeName, req.CorridorName, req.Options);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from show_mitigation_options.");
        }

        /// <summary>
        /// Example: a request with handles but no chosen index calls the command with index 1 and
        /// those handles.
        /// </summary>
        private string RunOnMainThreadClearMitigationOptions(Commands.PipeNetwork.PipeNetworkRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // If no option is chosen, index 1 is passed.
                            result = Commands.PipeNetwork.ClearMitigationOptionsCommand.Run(tr, db, req.ChosenIndex ?? 1, req.Handles);
                            tr.Commit();
                        }
                        try { _doc.Editor.Regen(); } catch { }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from clear_mitigation_options.");
        }

        /// <summary>
        /// Receives the whole request but forwards only its alignment names.
        /// </summary>
        private string RunOnMainThreadListProfiles(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.ListProfilesCommand.Run(tr, db, req.AlignmentNames);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from list_profiles.");
        }

        /// <summary>
        /// Passes the whole request to the tie-in check command.
        /// </summary>
        private string RunOnMainThreadCheckProfileTieIns(PipeRequest req, CancellationToken ct)
        {
            string result = null;
            Exception error = null;
            try
            {
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        var db = _doc.Database;
                        using (_doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            result = Commands.CheckProfileTieInsCommand.Run(tr, db, req);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                }));
            }
            catch (Exception ex) { return ErrorResponse("Main thread invoke failed: " + ex.Message); }
            if (error != null) return ErrorResponse(error.Message);
            return result ?? ErrorResponse("No result from check_profile_tieins.");
        }

        /// <summary>
        /// Engine path. When DryRun is set, the run happens inside the transaction but is then
        /// aborted, so nothing is saved and the result still reports what would have happened.
        /// </summary>
        private string ExecuteInTransaction(AutomationConfig config)
        {
            // Called only from RunOnMainThread's delegate, so it always runs on the UI thread.
            var db = _doc.Database;

            // The lock is taken here because RunOnMainThread's delegate does not take one itself.
            using (_doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // A new engine is built for each request from the parsed config.
                    var engine = new AutomationEngine(config);
                    // The result is captured before the commit-or-abort decision, so a dry run
                    // still returns the engine's full report.
                    string result = engine.Run(tr, db);

                    if (!config.DryRun)
                    {
                        // Only a non-dry run keeps its changes.
                        tr.Commit();
                    }
                    else
                    {
                        // Rolls back everything engine.Run did. Disposal would do the same, but
                        // the explicit call ends the transaction before the result is returned.
                        tr.Abort();
                    }

                    // Returned after the transaction has ended, and before the lock is released by
                    // the outer using.
                    return result;
                }
                catch (Exception ex)
                {
                    // Explicit abort before the reply is built. Because the exception becomes JSON
                    // here, RunOnMainThread sees a result rather than an error.
                    tr.Abort();
                    // The exception message follows a fixed prefix, the same shape as every other
                    // ErrorResponse.
                    return ErrorResponse("Engine exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads one framed message: a 4-byte length prefix followed by that many bytes of UTF-8
        /// JSON. The byte order of the prefix is whatever BitConverter uses on this machine, so
        /// both ends must agree on it.
        /// </summary>
        internal static string ReadMessage(Stream stream, CancellationToken ct)
        {
            // Four bytes hold one Int32 length.
            byte[] header = new byte[4];
            // Example: on a little-endian machine a 300-byte body has the header bytes 2C 01 00
            // 00. If the client closes before four bytes arrive, EndOfStreamException is thrown.
            ReadExact(stream, header, 0, 4, ct);
            // The length is a signed 32-bit value. A corrupted header can come out negative or
            // very large, so it is range-checked before any buffer is allocated.
            int len = BitConverter.ToInt32(header, 0);

            // Zero and negative lengths are rejected, and so is anything above 10 * 1024 * 1024 =
            // 10,485,760 bytes. An oversized or garbled header therefore throws instead of
            // allocating a huge array. Handle catches the throw and turns it into an error reply.
            if (len <= 0 || len > 10 * 1024 * 1024)
                throw new InvalidDataException($"Invalid message length: {len}");

            // Allocated only after the range check, so the largest possible buffer is 10,485,760
            // bytes.
            byte[] body = new byte[len];
            // The body is read with the same loop, so a large body sent in several chunks is still
            // assembled in order.
            ReadExact(stream, body, 0, len, ct);
            // Encoding.UTF8 does not throw on invalid byte sequences; it replaces them with the
            // replacement character.
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// Writes the same framing that ReadMessage expects: a 4-byte length, then the UTF-8 bytes.
        /// The length is the byte count, not the character count. Those differ for non-ASCII text.
        /// </summary>
        internal static void WriteMessage(Stream stream, string json)
        {
            // Example: the ready frame {"ready":true} is 14 characters and 14 bytes, while a text
            // containing é needs one more byte than it has characters.
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // Produces the four header bytes in this machine's byte order, matching what
            // ReadMessage decodes on the same kind of machine.
            byte[] len = BitConverter.GetBytes(bytes.Length);

            // Header first, then body, as two separate writes on the same stream. Only the
            // session's one thread writes to it.
            stream.Write(len, 0, 4);
            // The whole byte array is written at once; nothing splits it into smaller pieces.
            stream.Write(bytes, 0, bytes.Length);
            // Flush so the client sees the whole frame now, not when the stream is disposed.
            stream.Flush();
        }
        /// <summary>
        /// Fills exactly count bytes, because a single pipe Read may return fewer than asked for.
        /// For example, a 9,000-byte body can arrive as 4,096 + 4,096 + 808.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int offset, int count, CancellationToken ct)
        {
            // Example: with count 4, a first Read returning 3 leaves remaining 1. The next Read
            // writes one byte at offset + 3, remaining reaches 0 and the loop ends.
            int remaining = count;
            while (remaining > 0)
            {
                // Cancellation is only checked between reads. A Read that is already blocked
                // waiting for data is not interrupted by the token.
                ct.ThrowIfCancellationRequested();
                // The write position moves forward by the bytes already received (count -
                // remaining), so partial reads are appended rather than overwriting each other.
                int n = s.Read(buf, offset + (count - remaining), remaining);
                // A zero-byte read means the client closed the pipe. Throwing here stops the loop
                // from spinning forever on a dead stream.
                if (n == 0)
                    throw new EndOfStreamException("Pipe closed before full message was received.");
                // n is at least 1 here, so remaining always shrinks and the loop ends once count
                // bytes are in.
                remaining -= n;
            }
        }
        /// <summary>
        /// This uses a message field, while ErrorResponse uses an errors array. Clients have to
        /// handle both shapes for ok=false.
        /// </summary>
        private static string PipeNetworkNotAvailable()
        {
            // The reply has two fields, ok false and this fixed message. The same text is returned
            // for every pipe-network action that routes here.
            return JsonConvert.SerializeObject(new { ok = false, message = "Pipe network commands not available in this build (C3D API differs)." });
        }

        /// <summary>
        /// Prefers whichever drawing is active at the moment of the request and stores it in _doc.
        /// Every later RunOnMainThread* call in this session then works on that drawing. If the
        /// lookup throws or finds nothing, the document given to the constructor, or the last one
        /// resolved, is kept.
        /// </summary>
        private Document ResolveActiveDocument()
        {
            // Any exception from the lookup is swallowed, and the current _doc is kept.
            try
            {
                // The null-conditional covers a missing document manager. When no drawing is
                // active, MdiActiveDocument is null and _doc stays as it was.
                var live = AppServices.DocumentManager?.MdiActiveDocument;
                if (live != null)
                {
                    // Assigning the field rather than a local is what makes every later helper in
                    // this session use the live drawing.
                    _doc = live;
                }
            }
            catch
            {
            }
            // Returns the field itself, whether or not it changed.
            return _doc;
        }

        /// <summary>
        /// Returns true only when the direct handler produced a non-empty reply. A parse failure, a
        /// missing or unlisted action, an exception in the handler, or an empty reply all return
        /// false, so Handle falls back to the typed dispatch instead of failing the request.
        /// </summary>
        private bool TryDirectDispatch(Document doc, string requestJson, CancellationToken ct, out string result)
        {
            // Set first, so every false return leaves the out parameter null.
            result = null;
            try
            {
                PipeRequest probe;
                try
                {
                    // The same Parse that Handle uses later. A failure here is silent, and Handle
                    // parses again on its own path.
                    probe = PipeRequest.Parse(requestJson);
                }
                catch
                {
                    // A request that cannot be parsed is left to the typed dispatch, which reports
                    // its own errors.
                    return false;
                }

                var action = probe.Action;
                // Direct dispatch needs an explicit action name; flag-only requests skip it.
                if (string.IsNullOrWhiteSpace(action))
                {
                    return false;
                }

                // Only the corridor and profile-projection action names are sent here. Everything
                // else returns at once.
                if (!IsKnownNonCorridorAction(action)
                    && action != "project_pipes_in_profile"
                    && action != "draw_in_profile")
                {
                    // Example: the action list_alignments returns false here without touching the
                    // UI thread.
                    return false;
                }

                // Captured by the delegate and read after Invoke returns.
                string marshalled = null;
                Exception error = null;
                // The handler runs on the UI thread. Its exceptions are caught and only make this
                // method return false; they are never reported to the client.
                _mainThreadControl.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        // The handler receives the document Handle resolved and the raw JSON, not
                        // the parsed probe.
                        marshalled = JalraRel.C3D.Automation.Commands.AutomationDirectDispatch.Handle(doc, requestJson);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }));

                if (error != null)
                {
                    // The exception is dropped, and the request moves on to the typed dispatch.
                    return false;
                }

                // A null or empty reply counts as not handled, so Handle moves on to the typed
                // dispatch.
                if (!string.IsNullOrEmpty(marshalled))
                {
                    result = marshalled;
                    // A true return is the only way result leaves this method non-null.
                    return true;
                }
            }
            catch
            {
            }

            // Also reached when Invoke itself throws, since the empty catch above swallows that
            // failure.
            return false;
        }

        /// <summary>
        /// An exact, case-sensitive match on the action name. Null or blank never matches.
        /// </summary>
        private static bool IsKnownNonCorridorAction(string action)
        {
            // Null, empty and whitespace-only names are rejected before any comparison.
            if (string.IsNullOrWhiteSpace(action))
            {
                return false;
            }

            // Eight names in all: six corridor names and the two profile-projection names. The
            // match is case-sensitive, so List_Corridors with a capital L does not match.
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
        /// The standard failure reply: ok=false with a single-element errors array holding the
        /// message.
        /// </summary>
        private static string ErrorResponse(string message)
        {
            // Example: ErrorResponse("Empty request received.") serializes to
            // {"ok":false,"errors":["Empty request received."]}.
            return JsonConvert.SerializeObject(new { ok = false, errors = new[] { message } });
        }
    }
}
