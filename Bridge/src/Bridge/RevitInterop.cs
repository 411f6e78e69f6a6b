/*
 * Loads a handler assembly from a plugin subfolder, caches its static two-parameter entry method,
 * and runs requests through it on Revit's main thread. Requests wait in ExternalRequestHandler's
 * queue until Revit raises the external event; Execute then calls PluginLoader.InvokeHandler for
 * each job and completes its task. The handler is refreshed in two ways: InvokeHandler compares
 * the file's write time before every call, and a file watcher schedules a debounced reload during
 * Revit's Idling event. AssemblyResolver lets dependencies be found in the plugin folder or beside
 * this assembly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;
using Resources;

namespace Bridge
{
    /// <summary>动态加载 Handler.dll 并路由请求到 Executor（统一编译时业务核心在 Handler 层）。</summary>
    internal static class PluginLoader
    {
        private const string HandlerAssemblyFile = "JalraRel.Revit.Handler.dll";
        private const string EntryHostType = "JalraRel.Revit.Handler.HandlerEntry";
        private const string EntryHandle = "Handle";
        /// <summary>
        /// Quiet period, in milliseconds, that must pass after the latest file event before an
        /// Idling reload runs.
        /// </summary>
        private const int HandlerReloadCooldownMs = 1000;

        /// <summary>
        /// Cached entry point plus the path and write time it was loaded from; together these
        /// decide whether a reload is needed.
        /// </summary>
        private static volatile MethodInfo _cachedHandleMethod;
        private static volatile string _cachedHandlerPath;
        private static DateTime _cachedHandlerLastWriteUtc;
        private static FileSystemWatcher _handlerWatcher;
        /// <summary>
        /// Set while an Idling subscription is pending, so a burst of watcher events adds only one
        /// subscription.
        /// </summary>
        private static volatile bool _reloadScheduled;
        /// <summary>
        /// Ticks of the most recent watcher event, read and written through Interlocked because
        /// watcher events arrive on other threads.
        /// </summary>
        private static long _lastReloadRequestTicks;
        /// <summary>
        /// Set in Initialize and used to attach and detach the Idling reload handler.
        /// </summary>
        private static UIApplication _uiApplication;

        public static void Initialize(UIApplication uiApplication)
        {
            _uiApplication = uiApplication;
            string pluginDir = GetPluginDirectory();
            if (pluginDir == null)
            {
                PipeServer.Log(StringTable.GetString3());
                return;
            }
            try
            {
                // Failure to create the folder is ignored; TryLoadHandle then finds no file and
                // logs that.
                Directory.CreateDirectory(pluginDir);
            }
            catch { }
            TryLoadHandle(pluginDir);
            // The watcher is started even when loading failed, so a handler copied in later is
            // still picked up.
            StartHandlerWatcher(pluginDir, uiApplication);
            PipeServer.Log(_cachedHandleMethod != null
                ? StringTable.GetString6() + pluginDir + StringTable.GetString7()
                : StringTable.GetString4() + pluginDir + StringTable.GetString5());
        }

        public static string InvokeHandler(string request, UIApplication uiApplication)
        {
            // Picks up a rebuilt handler file before dispatching, independently of the watcher.
            EnsureHandlerCurrent();

            var method = _cachedHandleMethod;
            if (method == null)
            {
                // No handler is loaded yet, so the load is retried here; a file added after
                // startup then works without a restart, and on success a watcher is started for
                // the folder.
                string pluginDir = GetPluginDirectory();
                if (pluginDir != null)
                {
                    try { Directory.CreateDirectory(pluginDir); }
                    catch { }
                    if (TryLoadHandle(pluginDir))
                    {
                        StartHandlerWatcher(pluginDir, uiApplication);
                        PipeServer.Log(StringTable.GetString8() + pluginDir + StringTable.GetString7());
                    }
                }
                method = _cachedHandleMethod;
                if (method == null)
                    return StringTable.GetString9();
            }
            try
            {
                // The entry method is static, so the target is null; a null reply is replaced by a
                // fixed string table value, so callers always receive a string.
                return (string)method.Invoke(null, new object[] { request, uiApplication }) ?? StringTable.GetString10();
            }
            catch (TargetInvocationException tie)
            {
                // Exceptions thrown inside the handler arrive wrapped, and the inner message is
                // reported when there is one. The message goes through a string table substitution
                // before it is placed between fixed prefix and suffix strings.
                string detail = tie.InnerException?.Message ?? tie.Message;
                return StringTable.GetString11() + detail.Replace(StringTable.GetString12(), StringTable.GetString13()) + StringTable.GetString14();
            }
            catch (Exception ex)
            {
                // Failures of the call itself, such as a parameter mismatch or a non-string
                // return, get a different prefix but the same substitution and suffix.
                return StringTable.GetString15() + ex.Message.Replace(StringTable.GetString12(), StringTable.GetString13()) + StringTable.GetString14();
            }
        }

        /// <summary>发现并加载 Handler 程序集内的入口方法。返回是否成功。</summary>
        private static bool TryLoadHandle(string pluginDir)
        {
            try
            {
                string handlerPath = GetHandlerAssemblyPath(pluginDir);
                if (handlerPath == null)
                {
                    PipeServer.Log(StringTable.GetString27() + pluginDir);
                    return false;
                }

                var lastWrite = File.GetLastWriteTimeUtc(handlerPath);
                // The same path, compared case-insensitively, with the same write time means the
                // cached method is already current, so no assembly is loaded.
                if (string.Equals(handlerPath, _cachedHandlerPath, StringComparison.OrdinalIgnoreCase)
                    && lastWrite == _cachedHandlerLastWriteUtc)
                    return true;

                // Assembly.Load(byte[]) works from an in-memory copy, so the file on disk stays
                // unlocked and can be overwritten while Revit runs.
                var bytes = File.ReadAllBytes(handlerPath);
                var asm = Assembly.Load(bytes);
                // The entry is the first public static method named Handle with exactly two
                // parameters on the host type. A missing type or method is logged and leaves the
                // previous cache untouched.
                var method = asm.GetType(EntryHostType, false)
                    ?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == EntryHandle && m.GetParameters().Length == 2);
                if (method == null)
                {
                    PipeServer.Log(StringTable.GetString29() + EntryHostType + StringTable.GetString30() +
                        EntryHandle + StringTable.GetString32() + handlerPath);
                    return false;
                }
                _cachedHandleMethod = method;
                _cachedHandlerPath = handlerPath;
                _cachedHandlerLastWriteUtc = File.GetLastWriteTimeUtc(handlerPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O or load error is logged and reported as false, leaving the earlier
                // cached method in place.
                PipeServer.Log(StringTable.GetString33() + ex.Message);
                return false;
            }
        }

        private static string GetHandlerAssemblyPath(string pluginDir)
        {
            string candidate = Path.Combine(pluginDir, HandlerAssemblyFile);
            return File.Exists(candidate) ? candidate : null;
        }

        private static void EnsureHandlerCurrent()
        {
            // Every error in this check is swallowed, so the request still proceeds with whatever
            // method is cached.
            try
            {
                // Prefers the folder of the currently loaded file and falls back to the plugin
                // folder when nothing has loaded yet.
                string pluginDir = _cachedHandlerPath != null
                    ? Path.GetDirectoryName(_cachedHandlerPath)
                    : GetPluginDirectory();
                if (pluginDir == null) return;

                string handlerPath = GetHandlerAssemblyPath(pluginDir);
                if (handlerPath == null) return;

                // Only the write time is compared here; if it is equal, the reload is skipped.
                if (File.GetLastWriteTimeUtc(handlerPath) == _cachedHandlerLastWriteUtc)
                    return;

                PipeServer.Log(StringTable.GetString16());
                if (TryLoadHandle(pluginDir))
                {
                    PipeServer.Log(StringTable.GetString17() + GetAssemblyVersion(_cachedHandlerPath));
                }
                else
                {
                    PipeServer.Log(StringTable.GetString18());
                }
            }
            catch { }
        }

        private static void StartHandlerWatcher(string pluginDir, UIApplication uiApplication)
        {
            try
            {
                // Watches only the handler file name in the plugin folder. Each call creates a new
                // watcher and replaces the field.
                _handlerWatcher = new FileSystemWatcher(pluginDir, HandlerAssemblyFile)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                // Creation and modification both feed the same debounced reload, since a single
                // file copy can raise several events.
                _handlerWatcher.Created += (_, __) => RequestHandlerReload();
                _handlerWatcher.Changed += (_, __) => RequestHandlerReload();
                PipeServer.Log(StringTable.GetString20() + pluginDir + StringTable.GetString21());
            }
            catch (Exception ex)
            {
                PipeServer.Log(StringTable.GetString22() + ex.Message);
            }
        }

        private static void RequestHandlerReload()
        {
            // The timestamp is updated on every event, even when a reload is already scheduled, so
            // each new event pushes the cooldown forward.
            Interlocked.Exchange(ref _lastReloadRequestTicks, DateTime.UtcNow.Ticks);
            if (_reloadScheduled)
                return;

            _reloadScheduled = true;
            try
            {
                // The reload is moved to Revit's Idling event, which runs on the main thread,
                // instead of happening on the watcher thread.
                _uiApplication.Idling += OnRevitIdlingForHandlerReload;
            }
            catch { }
        }

        private static void OnRevitIdlingForHandlerReload(object sender, IdlingEventArgs args)
        {
            if (!_reloadScheduled)
                return;

            // Example: events arrive at 0 ms and 400 ms. At an Idling call at 900 ms the elapsed
            // time is 500, below 1000, so the handler waits. At 1450 ms the elapsed time is 1050
            // and the reload proceeds.
            long elapsedMs = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastReloadRequestTicks)) / TimeSpan.TicksPerMillisecond;
            if (elapsedMs < HandlerReloadCooldownMs)
                return;

            try
            {
                // Unsubscribing first makes each scheduled pass run once; clearing the flag
                // afterwards lets any later file event schedule a fresh pass.
                _uiApplication.Idling -= OnRevitIdlingForHandlerReload;
            }
            catch { }

            _reloadScheduled = false;
            string pluginDir = GetPluginDirectory();
            if (pluginDir == null)
                return;

            string handlerPath = GetHandlerAssemblyPath(pluginDir);
            if (handlerPath == null)
                return;

            var lastWrite = File.GetLastWriteTimeUtc(handlerPath);
            // An event that left the path and write time unchanged, or a change InvokeHandler
            // already loaded, ends here without loading.
            if (string.Equals(handlerPath, _cachedHandlerPath, StringComparison.OrdinalIgnoreCase)
                && lastWrite == _cachedHandlerLastWriteUtc)
                return;

            PipeServer.Log(StringTable.GetString23() + Path.GetFileName(pluginDir) + StringTable.GetString24());
            if (TryLoadHandle(pluginDir))
            {
                PipeServer.Log(StringTable.GetString25() + GetAssemblyVersion(_cachedHandlerPath));
                return;
            }
            PipeServer.Log(StringTable.GetString26());
        }

        private static string GetPluginDirectory()
        {
            // The plugin folder is a fixed-name subfolder, named in the string table, next to this
            // bridge assembly; the result is null when the location has no directory part.
            string assemblyDir = Path.GetDirectoryName(typeof(PluginLoader).Assembly.Location);
            return assemblyDir != null ? Path.Combine(assemblyDir, StringTable.GetString34()) : null;
        }

        private static bool IsSameDirectory(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
                return false;
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAssemblyVersion(string path)
        {
            try
            {
                // AssemblyName.GetAssemblyName reads the version from file metadata without
                // loading the assembly; a missing version or read failure returns a fixed string
                // table value.
                return AssemblyName.GetAssemblyName(path).Version?.ToString() ?? StringTable.GetString35();
            }
            catch
            {
                return StringTable.GetString35();
            }
        }
    }

    /// <summary>
    /// 命名管道主线程调度者。持有 Revit IExternalEventHandler 与 External Event；
    /// Execute() 在 Revit 主线程把队列中所有作业按 FIFO 出队 → 反射调用 Handler.dll → TrySetResult。
    /// </summary>
    internal sealed partial class ExternalRequestHandler : IExternalEventHandler, IDisposable
    {
        /// <summary>IDisposable.Dispose 显式实现。</summary>
        void IDisposable.Dispose()
        {
            ReleaseExternalEvent();
        }

        /// <summary>
        /// Jobs waiting for the main thread; ConcurrentQueue lets other threads enqueue while
        /// Execute dequeues, without a lock.
        /// </summary>
        private readonly ConcurrentQueue<PendingRequest> _queue = new ConcurrentQueue<PendingRequest>();
        private static readonly object _initLock = new object();
        /// <summary>
        /// The single handler instance and its ExternalEvent are created together under _initLock
        /// and cleared together on release.
        /// </summary>
        private static ExternalRequestHandler _instance;
        private static readonly TimeSpan TaskTimeout = TimeSpan.FromSeconds(45);
        private static ExternalEvent _externalEvent;

        /// <summary>外部事件处理器名称，由 Revit API 内部调用。</summary>
        public string GetName()
        {
            return StringTable.GetString36();
        }

        /// <summary>Revit External Event 回调，在 Revit 主线程执行待处理的作业。</summary>
        public void Execute(UIApplication app)
        {
            // Drains both the jobs queued before the raise and any added while draining, oldest
            // first, so one raise can serve several requests.
            while (_queue.TryDequeue(out var job))
            {
                string result;
                try
                {
                    // 以当前 External Event 的 UIApplication 执行
                    result = PluginLoader.InvokeHandler(job.Payload, app);
                }
                catch (Exception ex)
                {
                    // 主线程 fallback 捕获，避免单个请求异常导致 Revit 宿主崩溃退出。
                    result = StringTable.GetString37() + ex.Message.Replace(StringTable.GetString12(), StringTable.GetString13()) + StringTable.GetString14();
                }
                // TrySetResult does not throw if the task has already been completed.
                job.Completion.TrySetResult(result);
            }
        }

        /// <summary>启动监听前调用，注册外部事件宿主。</summary>
        public static void EnsureHandlerCreated()
        {
            lock (_initLock)
            {
                // A second call returns early, so only one ExternalEvent exists until
                // ReleaseExternalEvent clears it.
                if (_instance != null)
                    return;
                _instance = new ExternalRequestHandler();
                _externalEvent = ExternalEvent.Create(_instance);
            }
        }

        private static string GetRequestIdSafe(string requestJson)
        {
            try
            {
                // Reads one property of the request for identification; malformed JSON or a
                // missing property yields a fixed fallback string instead of an exception.
                return JObject.Parse(requestJson)[StringTable.GetString49()]?.ToString() ?? StringTable.GetString50();
            }
            catch
            {
                return StringTable.GetString50();
            }
        }

        /// <summary>Revit 插件卸载时释放 ExternalEvent 事件通道（防止 Revit/内存资源泄露）。</summary>
        public static void ReleaseExternalEvent()
        {
            lock (_initLock)
            {
                // A repeated call finds _externalEvent null and only resets the fields; a later
                // EnsureHandlerCreated builds a fresh pair.
                _externalEvent?.Dispose();
                _externalEvent = null;
                _instance = null;
            }
        }

        /// <summary>待主线程执行的作业：携带原始 JSON 请求与结果回写用 TCS。</summary>
        private sealed class PendingRequest
        {
            public string Payload = string.Empty;
            /// <summary>
            /// RunContinuationsAsynchronously keeps code awaiting this task from running inline
            /// inside Execute on Revit's main thread.
            /// </summary>
            public readonly TaskCompletionSource<string> Completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>从插件目录解析依赖程序集。</summary>
    internal static class AssemblyResolver
    {
        private static bool _registered;

        public static void HookAssemblyResolve()
        {
            // Prevents attaching the handler twice, which would make every resolve run twice.
            if (_registered)
                return;
            _registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used; the requested version, culture and public key token
            // are ignored, so any file with that name matches.
            string assemblyName = new AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(assemblyName))
                return null;
            string dir = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            if (dir == null)
                return null;
            // Checks the plugin subfolder first, then the bridge's own folder; the file extension
            // comes from the string table.
            var candidates = new[]
            {
                Path.Combine(dir, StringTable.GetString34(), assemblyName + StringTable.GetString51()),
                Path.Combine(dir, assemblyName + StringTable.GetString51()),
            };
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                    continue;
                try
                {
                    // LoadFrom loads by path; a file that fails to load is skipped and the next
                    // candidate is tried.
                    return Assembly.LoadFrom(candidate);
                }
                catch
                {
                    // 忽略异常并尝试下一个候选路径
                }
            }
            // Returning null tells the runtime that this handler could not supply the assembly.
            return null;
        }
    }
}
