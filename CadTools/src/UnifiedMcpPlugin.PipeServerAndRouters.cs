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
                ?? DefaultPipeName;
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
                    "draw_line" => _draw.DrawLine(payload),
                    "draw_polyline" => _draw.DrawPolyline(payload),
                    "draw_circle" => _draw.DrawCircle(payload),
                    "draw_arc" => _draw.DrawArc(payload),
                    "draw_rectangle" => _draw.DrawRectangle(payload),
                    "draw_ellipse" => _draw.DrawEllipse(payload),
                    "draw_spline" => _draw.DrawSpline(payload),
                    "draw_xline" => _draw.DrawXline(payload),
                    "draw_ray" => _draw.DrawRay(payload),
                    "draw_point" => _draw.DrawPoint(payload),
                    "move" => _modify.Move(payload),
                    "copy" => _modify.Copy(payload),
                    "rotate" => _modify.Rotate(payload),
                    "scale" => _modify.Scale(payload),
                    "mirror" => _modify.Mirror(payload),
                    "offset" => _modify.Offset(payload),
                    "array_rect" => _modify.ArrayRectangular(payload),
                    "array_polar" => _modify.ArrayPolar(payload),
                    "stretch" => _modify.Stretch(payload),
                    "erase" => _modify.Erase(payload),
                    "explode" => _modify.Explode(payload),
                    "trim" => _edit.Trim(payload),
                    "extend" => _edit.Extend(payload),
                    "fillet" => _edit.Fillet(payload),
                    "chamfer" => _edit.Chamfer(payload),
                    "break" => _edit.Break(payload),
                    "join" => _edit.Join(payload),
                    "lengthen" => _edit.Lengthen(payload),
                    "pedit" => _edit.EditPolyline(payload),
                    "match_properties" => _edit.MatchProperties(payload),
                    "list_layers" => _layers.ListLayers(),
                    "create_layer" => _layers.CreateLayer(payload),
                    "set_current_layer" => _layers.SetCurrentLayer(payload),
                    "set_layer_on_off" => _layers.SetLayerOnOff(payload),
                    "freeze_layer" => _layers.FreezeLayer(payload),
                    "lock_layer" => _layers.LockLayer(payload),
                    "list_linetypes" => _layers.ListLinetypes(),
                    "set_linetype" => _layers.SetLinetype(payload),
                    "measure_distance" => _measure.MeasureDistance(payload),
                    "measure_area" => _measure.MeasureArea(payload),
                    "list_objects" => _measure.ListObjects(payload),
                    "identify_point" => _measure.IdentifyPoint(payload),
                    "set_ltscale" => _measure.SetLtscale(payload),
                    "scan_model_space" => _queries.ScanModelSpace(payload),
                    "get_object_geometry" => _queries.GetObjectGeometry(payload),
                    "find_entities" => _queries.FindEntities(payload),
                    "add_text" => _annotations.AddText(payload),
                    "add_mtext" => _annotations.AddMText(payload),
                    "create_hatch" => _annotations.CreateHatch(payload),
                    "dim_linear" => _annotations.DimLinear(payload),
                    "dim_aligned" => _annotations.DimAligned(payload),
                    "dim_radius" => _annotations.DimRadius(payload),
                    "dim_diameter" => _annotations.DimDiameter(payload),
                    "add_leader" => _annotations.AddLeader(payload),
                    "align_text_to_curve" => _annotations.AlignTextToCurve(payload),
                    "analyze_layout_sample" => _layoutSample.AnalyzeLayoutSample(payload),
                    "import_layout_sample" => _layoutSample.ImportLayoutSample(payload),
                    "list_alignments" => _civilLanes.ListAlignments(),
                    "draw_lane_polylines" => _civilLanes.DrawLanePolylines(payload),
                    "find_alignment_intersection" => _intersectionDrawer.FindAlignmentIntersection(payload),
                    "draw_approach_lane_edges" => _intersectionDrawer.DrawApproachLegHandler(payload),
                    "draw_approach_leg" => _intersectionDrawer.DrawApproachLeg(payload),
                    "draw_tapered_leg" => _intersectionDrawer.DrawTaperedLeg(payload),
                    "draw_curb_return" => _intersectionDrawer.DrawCurbReturn(payload),
                    "draw_stop_line" => _intersectionDrawer.DrawStopLine(payload),
                    "draw_pedestrian_crossing" => _intersectionDrawer.DrawPedestrianCrossing(payload),
                    "analyze_lane_balance" => _intersectionDrawer.AnalyzeLaneBalance(payload),
                    "draw_channelizing_island" => _intersectionDrawer.DrawChannelizingIsland(payload),
                    "setup_intersection" => _intersectionDesign.SetupIntersection(payload),
                    "define_approach" => _intersectionDesign.DefineApproach(payload),
                    "draw_intersection" => _intersectionDesign.DrawIntersection(payload),
                    "draw_channelizing_island_v2" => _intersectionDesign.DrawChannelizingIsland(payload),
                    "fillet_corner" => _intersectionDesign.FilletCorner(payload),
                    "get_intersection_design_standards" => _standards.BuildIntersectionStandards(payload),
                    "assess_channelizing_island_need" => _standards.AssessChannelizingIsland(payload),
                    "attach_xref" => _xrefs.AttachXref(payload),
                    "list_xrefs" => _xrefs.ListXrefs(payload),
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

        private readonly DrawCommands _draw = new DrawCommands();
        private readonly LayerCommands _layers = new LayerCommands();
        private readonly IntersectionTools _intersectionDesign = new IntersectionTools();
        private readonly IntersectionDrawer _intersectionDrawer = new IntersectionDrawer();
        private readonly CivilLaneCommands _civilLanes = new CivilLaneCommands();
        private readonly DrawingCommands _annotations = new DrawingCommands();
        private readonly GeometryCommands _measure = new GeometryCommands();
        private readonly EntityEditor _modify = new EntityEditor();
        private readonly EntityQueries _queries = new EntityQueries();
        private readonly EditOperations _edit = new EditOperations();
        private readonly SampleLayoutService _layoutSample = new SampleLayoutService();
        private readonly IntersectionStandards _standards = new IntersectionStandards();
        private readonly XrefCommands _xrefs = new XrefCommands();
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
