using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json.Linq;

#pragma warning disable CA1416

namespace CadTools
{
    // =====================================================================
    // PipeServer — tolerant NamedPipeServerStream wrapper
    // =====================================================================
    internal sealed class PipeServer : IDisposable
    {
        private const long MaxLogBytes = 8388608L;
        private const int MaxServerInstances = -1;

        public static readonly string LogFilePath = ResolveLogPath();

        public PipeServer(string pipeName, string threadLabel, Func<string, string> dispatcher)
        {
            _pipeName = pipeName;
            _threadLabel = threadLabel;
            _dispatcher = dispatcher;
        }

        public string PipePath() => "\\\\.\\pipe\\" + _pipeName;
        public bool IsRunning() => _listening && (_thread?.IsAlive ?? false);

        public void Start()
        {
            if (IsRunning()) return;
            _cts = new System.Threading.CancellationTokenSource();
            _thread = new System.Threading.Thread(ListenLoop) { IsBackground = true, Name = _threadLabel };
            _thread.Start();
            WriteLog(_threadLabel + ": Start() thread launched for " + _pipeName);
        }

        public void Stop()
        {
            _listening = false;
            _cts?.Cancel();
            PokePipe();
            _thread?.Join(TimeSpan.FromSeconds(3));
            _thread = null;
            _cts = null;
        }

        private void PokePipe()
        {
            try
            {
                using var probe = new System.IO.Pipes.NamedPipeClientStream(
                    ".", _pipeName, System.IO.Pipes.PipeDirection.InOut);
                probe.Connect(100);
            }
            catch { }
        }

        private System.IO.Pipes.NamedPipeServerStream CreateServer() =>
            new(_pipeName,
                System.IO.Pipes.PipeDirection.InOut,
                MaxServerInstances,
                System.IO.Pipes.PipeTransmissionMode.Byte,
                System.IO.Pipes.PipeOptions.None,
                65536,
                65536);

        private void ListenLoop()
        {
            _listening = true;
            var token = _cts.Token;
            WriteLog($"{_threadLabel}: ListenLoop started on {_pipeName} " +
                $"(instances={MaxServerInstances}, verbose={VerboseLog}, timing={TimingLog})");

            System.IO.Pipes.NamedPipeServerStream? prearmed = null;

            try
            {
                for (int retries = 0; retries < 10; retries++)
                {
                    try { prearmed = CreateServer(); break; }
                    catch (System.IO.IOException) when (!token.IsCancellationRequested)
                    {
                        WriteLog($"{_threadLabel}: CreateServer attempt {retries + 1} failed (pipe busy) — retrying in 500ms");
                        System.Threading.Thread.Sleep(500);
                    }
                    catch (System.IO.IOException) { break; }
                }
                if (prearmed == null)
                {
                    WriteLog(_threadLabel + ": Could not create server after retries — giving up");
                    return;
                }

                while (!token.IsCancellationRequested)
                {
                    var server = prearmed;
                    prearmed = null;
                    try
                    {
                        LogVerbose($"{_threadLabel}: waiting for connection on {_pipeName}...");
                        server.WaitForConnection();
                        if (token.IsCancellationRequested) break;

                        try { prearmed = CreateServer(); }
                        catch (Exception ex) { WriteLog($"{_threadLabel}: pre-create failed: {ex.Message}"); }

                        LogVerbose($"{_threadLabel}: client connected on {_pipeName}");
                        HandleClient(server);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        WriteLog($"{_threadLabel}: ERROR {_pipeName}: {ex.Message}");
                        System.Threading.Thread.Sleep(250);
                    }
                    finally
                    {
                        try { if (server.IsConnected) server.Disconnect(); } catch { }
                        try { server.Dispose(); } catch { }
                    }

                    if (prearmed == null && !token.IsCancellationRequested)
                    {
                        try { prearmed = CreateServer(); }
                        catch (Exception ex)
                        {
                            WriteLog($"{_threadLabel}: re-arm failed: {ex.Message}");
                            System.Threading.Thread.Sleep(250);
                        }
                    }
                }
            }
            finally
            {
                try { prearmed?.Dispose(); } catch { }
            }
            _listening = false;
            WriteLog($"{_threadLabel}: ListenLoop exited for {_pipeName}");
        }

        private static bool IsPingRequest(string request)
        {
            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(request);
                var action = JsonArgs.TryGet(obj, "action");
                return string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string? ResolveSessionToken()
        {
            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dpapi = System.IO.Path.Combine(local, "JalraRel", "pipe-session.tmp");
                if (System.IO.File.Exists(dpapi))
                {
                    var cipher = System.IO.File.ReadAllBytes(dpapi);
                    try
                    {
                        var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                            cipher, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        return System.Text.Encoding.UTF8.GetString(plain).Trim();
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        var legacy = System.Text.Encoding.UTF8.GetString(cipher).Trim();
                        if (legacy.Length == 64 && IsHexString(legacy))
                            return legacy;
                        return null;
                    }
                }
                var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalrarel-pipe-session.tmp");
                if (System.IO.File.Exists(temp))
                    return System.IO.File.ReadAllText(temp).Trim();
                return null;
            }
            catch { return null; }
        }

        private static bool IsHexString(string s)
        {
            foreach (var c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        private void HandleClient(System.IO.Pipes.NamedPipeServerStream server)
        {
            try
            {
                PipeMessenger.Write(server, PipeMessenger.Ready());
                LogVerbose(_threadLabel + ": ready handshake sent");

                string? sessionToken = ResolveSessionToken();
                bool devBypass = ReadEnvFlag("JALRAREL_PIPE_DEV");

                int requestCount = 0;
                while (server.IsConnected)
                {
                    var sw = TimingLog ? System.Diagnostics.Stopwatch.StartNew() : null;
                    string request;
                    try { request = PipeMessenger.Read(server); }
                    catch (System.IO.EndOfStreamException) { break; }
                    if (string.IsNullOrWhiteSpace(request)) break;

                    requestCount++;
                    LogVerbose($"{_threadLabel}: request received ({request.Length} chars)");

                    long tRead = sw?.ElapsedMilliseconds ?? 0;

                    if (!IsPingRequest(request))
                    {
                        string? clientToken = null;
                        try { clientToken = JsonArgs.TryGet(
                                Newtonsoft.Json.Linq.JObject.Parse(request), "sessionToken"); }
                        catch { }

                        if (sessionToken != null)
                        {
                            if (!string.Equals(clientToken, sessionToken, StringComparison.Ordinal))
                            {
                                WriteLog($"{_threadLabel}: rejected req#{requestCount} — sessionToken mismatch");
                                break;
                            }
                        }
                        else if (!devBypass)
                        {
                            WriteLog($"{_threadLabel}: rejected req#{requestCount} — pipe-session.tmp missing (set JALRAREL_PIPE_DEV=1 to bypass)");
                            break;
                        }
                    }

                    string response = DispatchMarshalled(request);

                    long tDispatch = sw?.ElapsedMilliseconds ?? 0;
                    PipeMessenger.Write(server, response);
                    LogVerbose($"{_threadLabel}: response sent");

                    if (sw != null)
                    {
                        WriteLog($"{_threadLabel}: TIMING req#{requestCount} " +
                            $"read={tRead}ms dispatch={tDispatch - tRead}ms " +
                            $"write={sw.ElapsedMilliseconds - tDispatch}ms " +
                            $"total={sw.ElapsedMilliseconds}ms " +
                            $"action={PeekAction(request)}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(_threadLabel + ": HandleClient error: " + ex.Message);
                try { PipeMessenger.Write(server, JsonArgs.Error(ex.Message, null)); } catch { }
            }
        }

        private string DispatchMarshalled(string request)
        {
            if (IsPingRequest(request))
                return _dispatcher(request);

            return MainThreadHost.RunOnMainThread(() =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return JsonArgs.Error("No active Civil 3D drawing.", null);

                using (doc.LockDocument())
                    return _dispatcher(request);
            });
        }

        private static string PeekAction(string json)
        {
            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                return JsonArgs.TryGet(obj, "action") ?? "?";
            }
            catch { return "?"; }
        }

        public void Dispose() => Stop();

        private static readonly bool VerboseLog =
            ReadEnvFlag("JALRAREL_C3D_LOG_VERBOSE");

        private static readonly bool TimingLog =
            ReadEnvFlag("JALRAREL_C3D_TIMING");

        private static string ResolveLogPath()
        {
            var envPath = Environment.GetEnvironmentVariable("JALRAREL_C3D_LOG");
            if (!string.IsNullOrWhiteSpace(envPath))
                return envPath;
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraRel", "logs", "UnifiedMcpPipe.log");
        }

        private static bool ReadEnvFlag(string name)
        {
            var raw = Environment.GetEnvironmentVariable(name);
            return !string.IsNullOrEmpty(raw) && raw != "0";
        }

        public static void WriteLog(string msg)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                var info = new System.IO.FileInfo(LogFilePath);
                if (info.Exists && info.Length > MaxLogBytes)
                {
                    var rotated = LogFilePath + ".1";
                    try { System.IO.File.Delete(rotated); } catch { }
                    try { System.IO.File.Move(LogFilePath, rotated); } catch { }
                }
                System.IO.File.AppendAllText(LogFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        private static void LogVerbose(string msg)
        {
            if (VerboseLog) WriteLog(msg);
        }

        private readonly string _pipeName;
        private readonly string _threadLabel;
        private readonly Func<string, string> _dispatcher;
        private System.Threading.CancellationTokenSource? _cts;
        private System.Threading.Thread? _thread;
        private volatile bool _listening;
    }

    // =====================================================================
    // PipeHost — simple one-request-per-connection pipe listener
    // =====================================================================
    internal sealed class PipeHost : IDisposable
    {
        public const string DefaultPipeName = "JalraRel_C3D";

        public PipeHost(DomainRouter core, string? pipeName = null)
        {
            _core = core;
            _pipeName = pipeName
                ?? Environment.GetEnvironmentVariable("C3D_PIPE_NAME")
                ?? "JalraRel_C3D";
        }

        public string GetPipePath() => "\\\\.\\pipe\\" + _pipeName;

        public void Start()
        {
            _cts = new System.Threading.CancellationTokenSource();
            _thread = new System.Threading.Thread(ListenLoop) { IsBackground = true, Name = PipeThreadLabel };
            _thread.Start();
        }

        public void Stop()
        {
            _cts?.Cancel();
            _thread?.Join(TimeSpan.FromSeconds(3));
        }

        private void ListenLoop()
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new System.IO.Pipes.NamedPipeServerStream(_pipeName, System.IO.Pipes.PipeDirection.InOut,
                        System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous);
                    server.WaitForConnection();
                    HandleClient(server);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        private void HandleClient(System.IO.Pipes.NamedPipeServerStream server)
        {
            try
            {
                PipeMessenger.Write(server, PipeMessenger.Ready());
                string request = PipeMessenger.Read(server);
                if (string.IsNullOrWhiteSpace(request)) return;

                string response = MainThreadHost.RunOnMainThread(() =>
                {
                    var doc = AcApp.DocumentManager.MdiActiveDocument;
                    if (doc == null) { return JsonArgs.Error("No active Civil 3D drawing.", null); }

                    using (doc.LockDocument())
                        return _core.Route(request);
                });

                PipeMessenger.Write(server, response);
            }
            catch (Exception ex)
            {
                try { PipeMessenger.Write(server, JsonArgs.Error(ex.Message, null)); } catch { }
            }
        }

        public void Dispose() => Stop();

        private readonly DomainRouter _core;
        private readonly string _pipeName;
        private System.Threading.CancellationTokenSource? _cts;
        private System.Threading.Thread? _thread;

        private const string PipeThreadLabel = "C3D-Unified-MCP";
    }

    // =====================================================================
    // DraftingRouter — drafting domain actions
    // =====================================================================
    public sealed class DraftingRouter
    {
        public string Execute(string requestJson)
        {
            JObject payload;
            string action;
            try
            {
                payload = JObject.Parse(requestJson);
                action = JsonArgs.TryGet(payload, "action");
                if (string.IsNullOrWhiteSpace(action))
                    return JsonArgs.Error("Missing 'action' field", null);
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }

            try
            {
                object result = action switch
                {
                    "draw_line" => _drafting.DrawLine(payload),
                    "draw_polyline" => _drafting.DrawPolyline(payload),
                    "draw_circle" => _drafting.DrawCircle(payload),
                    "draw_arc" => _drafting.DrawArc(payload),
                    "draw_rectangle" => _drafting.DrawRectangle(payload),
                    "draw_ellipse" => _drafting.DrawEllipse(payload),
                    "draw_spline" => _drafting.DrawSpline(payload),
                    "draw_xline" => _drafting.DrawXline(payload),
                    "draw_ray" => _drafting.DrawRay(payload),
                    "draw_point" => _drafting.DrawPoint(payload),
                    "move" => _draftingMod.Move(payload),
                    "copy" => _draftingMod.Copy(payload),
                    "rotate" => _draftingMod.Rotate(payload),
                    "scale" => _draftingMod.Scale(payload),
                    "mirror" => _draftingMod.Mirror(payload),
                    "offset" => _draftingMod.Offset(payload),
                    "array_rect" => _draftingMod.ArrayRectangular(payload),
                    "array_polar" => _draftingMod.ArrayPolar(payload),
                    "stretch" => _draftingMod.Stretch(payload),
                    "erase" => _draftingMod.Erase2(payload),
                    "explode" => _draftingMod.Explode(payload),
                    "trim" => _draftingEdit.Trim(payload),
                    "extend" => _draftingEdit.Extend(payload),
                    "fillet" => _draftingEdit.Fillet(payload),
                    "chamfer" => _draftingEdit.Chamfer(payload),
                    "break" => _draftingEdit.Break(payload),
                    "join" => _draftingEdit.Join(payload),
                    "lengthen" => _draftingEdit.Lengthen(payload),
                    "pedit" => _draftingEdit.EditPolyline(payload),
                    "match_properties" => _draftingEdit.MatchProperties(payload),
                    "list_layers" => _drafting2.ListLayers(),
                    "create_layer" => _drafting2.CreateLayer(payload),
                    "set_current_layer" => _drafting2.SetCurrentLayer(payload),
                    "set_layer_on_off" => _drafting2.SetLayerOnOff(payload),
                    "freeze_layer" => _drafting2.FreezeLayer(payload),
                    "lock_layer" => _drafting2.LockLayer(payload),
                    "list_linetypes" => _drafting2.ListLinetypes(),
                    "set_linetype" => _drafting2.SetLinetype(payload),
                    "measure_distance" => _drafting7.MeasureDistance(payload),
                    "measure_area" => _drafting7.MeasureArea(payload),
                    "list_objects" => _drafting7.ListObjects(payload),
                    "identify_point" => _drafting7.IdentifyPoint(payload),
                    "set_ltscale" => _drafting7.SetLtscale(payload),
                    "scan_model_space" => _draftingMod2.ScanModelSpace(payload),
                    "get_object_geometry" => _draftingMod2.GetObjectGeometry(payload),
                    "find_entities" => _draftingMod2.FindEntities(payload),
                    "add_text" => _drafting6.AddText(payload),
                    "add_mtext" => _drafting6.AddMText(payload),
                    "create_hatch" => _drafting6.CreateHatch(payload),
                    "dim_linear" => _drafting6.DimLinear(payload),
                    "dim_aligned" => _drafting6.DimAligned(payload),
                    "dim_radius" => _drafting6.DimRadius(payload),
                    "dim_diameter" => _drafting6.DimDiameter(payload),
                    "add_leader" => _drafting6.AddLeader(payload),
                    "align_text_to_curve" => _drafting6.AlignTextToCurve(payload),
                    "analyze_layout_sample" => _drafting8.AnalyzeLayoutSample(payload),
                    "import_layout_sample" => _drafting8.ImportLayoutSample(payload),
                    "list_alignments" => _drafting5.ListAlignments(),
                    "draw_lane_polylines" => _drafting5.DrawLanePolylines(payload),
                    "find_alignment_intersection" => _drafting4.FindAlignmentIntersection(payload),
                    "draw_approach_lane_edges" => _drafting4.DrawApproachLegHandler(payload),
                    "draw_approach_leg" => _drafting4.DrawApproachLeg(payload),
                    "draw_tapered_leg" => _drafting4.DrawTaperedLeg(payload),
                    "draw_curb_return" => _drafting4.DrawCurbReturn(payload),
                    "draw_stop_line" => _drafting4.DrawStopLine(payload),
                    "draw_pedestrian_crossing" => _drafting4.DrawPedestrianCrossing(payload),
                    "analyze_lane_balance" => _drafting4.AnalyzeLaneBalance(payload),
                    "draw_channelizing_island" => _drafting4.DrawChannelizingIsland(payload),
                    "setup_intersection" => _drafting3.SetupIntersection(payload),
                    "define_approach" => _drafting3.DefineApproach(payload),
                    "draw_intersection" => _drafting3.DrawIntersection(payload),
                    "draw_channelizing_island_v2" => _drafting3.DrawChannelizingIsland(payload),
                    "fillet_corner" => _drafting3.FilletCorner(payload),
                    "get_intersection_design_standards" => _drafting9.BuildIntersectionStandards(payload),
                    "assess_channelizing_island_need" => _drafting9.AssessChannelizingIsland(payload),
                    "attach_xref" => _drafting10.AttachXref(payload),
                    "list_xrefs" => _drafting10.ListXrefs(payload),
                    "ping" => new
                    {
                        ping = true,
                        action = "ping",
                        server = "JalraRel_C3D",
                        drivingPipe = "PELVOVEL_C3D",
                        route = "JalraRel-C3D"
                    },
                    _ => throw new UnknownActionException(action, "drafting")
                };
                return JsonArgs.Ok(result);
            }
            catch (UnknownActionException) { throw; }
            catch (Exception ex) { return JsonArgs.Error(ex.Message, null); }
        }

        private readonly DrawCommands _drafting = new DrawCommands();
        private readonly LayerCommands _drafting2 = new LayerCommands();
        private readonly IntersectionTools _drafting3 = new IntersectionTools();
        private readonly IntersectionDrawer _drafting4 = new IntersectionDrawer();
        private readonly CivilLaneCommands _drafting5 = new CivilLaneCommands();
        private readonly DrawingCommands _drafting6 = new DrawingCommands();
        private readonly GeometryCommands _drafting7 = new GeometryCommands();
        private readonly EntityEditor _draftingMod = new EntityEditor();
        private readonly EntityQueries _draftingMod2 = new EntityQueries();
        private readonly EditOperations _draftingEdit = new EditOperations();
        private readonly SampleLayoutService _drafting8 = new SampleLayoutService();
        private readonly IntersectionStandards _drafting9 = new IntersectionStandards();
        private readonly XrefCommands _drafting10 = new XrefCommands();
    }

    // =====================================================================
    // GradingRouter
    // =====================================================================
    public sealed class GradingRouter
    {
        public string Execute(string requestJson)
        {
            JObject payload;
            string action;
            try
            {
                payload = JObject.Parse(requestJson);
                action = JsonArgs.TryGet(payload, "action");
                if (string.IsNullOrWhiteSpace(action))
                    return JsonArgs.Error("Missing 'action' field", null);
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }

            try
            {
                object result = action switch
                {
                    "analyze_cut_fill" => _grading.BuildCutFillReport(payload),
                    "optimize_grading" => _grading.BuildOptimizeGradingReport(payload),
                    _ => throw new UnknownActionException(action, "grading")
                };
                return JsonArgs.Ok(result);
            }
            catch (UnknownActionException) { throw; }
            catch (Exception ex) { return JsonArgs.Error(ex.Message, null); }
        }

        private readonly GradingCommands _grading = new GradingCommands();
    }

    // =====================================================================
    // SiteRouter
    // =====================================================================
    public sealed class SiteRouter
    {
        public string Execute(string requestJson)
        {
            JObject payload;
            string action;
            try
            {
                payload = JObject.Parse(requestJson);
                action = JsonArgs.TryGet(payload, "action");
                if (string.IsNullOrWhiteSpace(action))
                    return JsonArgs.Error("Missing 'action' field", null);
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }

            try
            {
                object result = action switch
                {
                    "analyze_site_boundary" => _site.AnalyzeSiteBoundary(payload),
                    "create_grid_subdivision" => _site.CreateGridSubdivision(payload),
                    "create_alignments_from_streets" => _site.CreateAlignmentsFromStreets(payload),
                    _ => throw new UnknownActionException(action, "site")
                };
                return JsonArgs.Ok(result);
            }
            catch (UnknownActionException) { throw; }
            catch (Exception ex) { return JsonArgs.Error(ex.Message, null); }
        }

        private readonly SiteLayoutTools _site = new SiteLayoutTools();
    }

    // =====================================================================
    // DomainRouter — shell router
    // =====================================================================
    public sealed class DomainRouter
    {
        private readonly DraftingRouter _drafting = new();
        private readonly VehicleRouter _vehicle = new();
        private readonly GradingRouter _grading = new();
        private readonly SiteRouter _site = new();

        public string Route(string requestJson)
        {
            try
            {
                JObject payload = JObject.Parse(requestJson);
                var action = JsonArgs.TryGet(payload, "action");

                if (string.IsNullOrWhiteSpace(action))
                    return JsonArgs.Error("Missing 'action' field", null);

                if (action == "__shell_diag__")
                {
                    var asmDir = System.IO.Path.GetDirectoryName(
                        typeof(JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin).Assembly.Location) ?? "";
                    return JsonArgs.Ok(new
                    {
                        shellLoaded = true,
                        asmPath = typeof(JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin).Assembly.Location,
                        asmDir,
                        asmName = typeof(JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin).Assembly.GetName().Name
                    });
                }

                if (action == "__shutdown__")
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        System.Threading.Thread.Sleep(150);
                        JalraRel.C3D.UnifiedMcp.UnifiedMcpPlugin.RequestShutdown();
                    });
                    return JsonArgs.Ok(new { shuttingDown = true, action = "__shutdown__" });
                }

                var doc = AcApp.DocumentManager?.MdiActiveDocument;
                var domain = JsonArgs.TryGet(payload, "domain");

                // Actions without a domain, and ping, go straight to the automation DLL.
                if (string.IsNullOrWhiteSpace(domain) || action == "ping")
                    return AutomationLoader.DispatchRequest(doc, requestJson);

                var router = ResolveDomainRouter(domain);
                if (router == null)
                {
                    var outcome = AutomationLoader.DispatchRequest(doc, requestJson);
                    return IsUnknownActionOutcome(outcome)
                        ? UnknownDomainError(action, domain, usedRouter: false)
                        : outcome;
                }

                try
                {
                    return router(requestJson);
                }
                catch (UnknownActionException)
                {
                    var outcome = AutomationLoader.DispatchRequest(doc, requestJson);
                    return IsUnknownActionOutcome(outcome)
                        ? UnknownDomainError(action, domain, usedRouter: true)
                        : outcome;
                }
            }
            catch (Exception ex)
            {
                return JsonArgs.Error(ex.Message, null);
            }
        }

        private Func<string, string>? ResolveDomainRouter(string domain) => domain.ToLowerInvariant() switch
        {
            "drafting" => _drafting.Execute,
            "vehicle" => _vehicle.Execute,
            "grading" => _grading.Execute,
            "site" => _site.Execute,
            _ => null
        };

        private static bool IsUnknownActionOutcome(string result) =>
            result != null && result.IndexOf("Unknown automation action", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string UnknownDomainError(string action, string domain, bool usedRouter)
        {
            var routed = usedRouter
                ? $"the shell '{domain}' domain router and the automation DLL"
                : $"the automation DLL (domain '{domain}' has no shell router)";
            var message =
                $"Unknown action '{action}' for domain '{domain}': " +
                $"no handler found in {routed}. " +
                "Either the MCP tool declares the wrong domain, or no handler is deployed for it.";
            return JsonArgs.Error(message, action);
        }
    }

    // =====================================================================
    // UnknownActionException
    // =====================================================================
    internal sealed class UnknownActionException : Exception
    {
        public UnknownActionException(string action, string domain)
            : base($"Unknown action '{action}' in domain '{domain}'.") { _action = action; _domain = domain; }

        public string GetActionName() => _action;
        public string GetDomainName() => _domain;

        private readonly string _action;
        private readonly string _domain;
    }
}
