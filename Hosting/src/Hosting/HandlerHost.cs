/*
 * Loads a handler assembly from a "handler" folder next to this plugin's own assembly, finds a
 * public static Handle(string) method in it, and calls that method with each request's JSON to get
 * the reply string. Initialize loads the handler once and starts a FileSystemWatcher. Watcher
 * events queue a debounced reload on the thread pool, and InvokeHandler tries a load itself
 * whenever no method is loaded yet. The loaded path and its last write time are kept, so an
 * unchanged file is not loaded again. Calls into the handler run one at a time under a lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Hosting
{
    // Hot-reloadable action dispatcher.
    // Watches  <plugin-dir>\handler\  for JalraRel.Tekla.Handler.dll.
    // Drop a new build there and actions update instantly — no Tekla restart needed.
    internal static class HandlerHost
    {
        private  const string HandlerFile  = "JalraRel.Tekla.Handler.dll";
        private  const string HandlerType  = "JalraRel.Tekla.Handler.HandlerEntry";
        private  const string HandlerMethod= "Handle";
        /// <summary>
        /// Wait after the first change event before reloading, so a build that writes the file in
        /// several steps gives one load instead of several.
        /// </summary>
        private const int    DebounceMs   = 1_000;

        private static readonly object _invokeLock = new object();

        /// <summary>
        /// Replaced as a whole by TryLoad; readers copy it into a local first, so a reload during a
        /// call does not change the method that call uses.
        /// </summary>
        private static volatile MethodInfo? _handleMethod;
        private static volatile string?     _loadedHandlerPath;
        /// <summary>
        /// Together with _loadedHandlerPath this identifies the exact build in memory; both reload
        /// paths compare against the pair.
        /// </summary>
        private static DateTime             _loadedHandlerMtime;
        private static FileSystemWatcher?   _watcher;
        /// <summary>
        /// True while a reload is queued; events arriving meanwhile do not queue another one.
        /// </summary>
        private static volatile bool        _reloadPending;
        private static long                 _lastEventTicks;

        public static void Initialize()
        {
            string? dir = ResolveDir();
            if (dir == null) { PipeServer.AppendLog("HandlerHost: could not resolve handler directory."); return; }

            // Created up front so the watcher has a folder to watch before any build exists; a
            // failure here is ignored and surfaces as a watcher start error instead.
            try { Directory.CreateDirectory(dir); } catch { }

            TryLoad(dir);
            StartWatcher(dir);

            PipeServer.AppendLog(_handleMethod != null
                ? $"HandlerHost: loaded from [{dir}]"
                : $"HandlerHost: watching [{dir}] — run build-handler.ps1 first.");
        }

        public static string InvokeHandler(string json)
        {
            // Lazy reload fallback: catches drives where the background watcher events don't fire.
            if (_handleMethod == null)
            {
                string? dir = ResolveDir();
                if (dir != null)
                {
                    try { Directory.CreateDirectory(dir); } catch { }
                    if (TryLoad(dir))
                    {
                        StartWatcher(dir);
                        PipeServer.AppendLog("HandlerHost: lazy-loaded handler.");
                    }
                }
            }

            // Read once, so the null check and the Invoke below use the same method even if a
            // reload swaps _handleMethod in between.
            var method = _handleMethod;
            if (method == null)
                return "{\"success\":false,\"error\":\"Handler not loaded. Run build-handler.ps1 first.\"}";

            // Serialise all handler invocations.
            lock (_invokeLock)
            {
                try
                {
                    // The target is null because Handle is static; a null return from the handler
                    // is turned into a failure reply rather than returned.
                    return (string?)method.Invoke(null, new object[] { json })
                        ?? "{\"success\":false,\"error\":\"Handler returned null.\"}";
                }
                catch (TargetInvocationException tie)
                {
                    // Reflection wraps anything the handler throws in TargetInvocationException,
                    // so the inner message is the useful one. Double quotes become single quotes
                    // so the message cannot close the JSON string early.
                    var inner = tie.InnerException?.Message ?? tie.Message;
                    return $"{{\"success\":false,\"error\":\"Handler threw: {inner.Replace("\"", "'")}\"}}";
                }
                catch (Exception ex)
                {
                    return $"{{\"success\":false,\"error\":\"{ex.Message.Replace("\"", "'")}\"}}";
                }
            }
        }

        // ── watcher ───────────────────────────────────────────────────────────

        private static void StartWatcher(string dir)
        {
            try
            {
                // Filtered to the handler file name only, so other files in the folder raise no
                // events.
                _watcher = new FileSystemWatcher(dir, HandlerFile)
                {
                    NotifyFilter        = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };
                _watcher.Created += (_, _) => ScheduleReload(dir);
                _watcher.Changed += (_, _) => ScheduleReload(dir);
                PipeServer.AppendLog($"HandlerHost: watching {dir} for new {HandlerFile}");
            }
            catch (Exception ex) { PipeServer.AppendLog($"HandlerHost: watcher failed to start: {ex.Message}"); }
        }

        private static void ScheduleReload(string dir)
        {
            Interlocked.Exchange(ref _lastEventTicks, DateTime.UtcNow.Ticks);
            // Only the first event of a burst queues work; later ones in the same second fall
            // through here.
            if (_reloadPending) return;
            _reloadPending = true;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(DebounceMs);
                // Cleared before the load runs, so a change made during the load queues a fresh
                // reload.
                _reloadPending = false;

                string dllPath = Path.Combine(dir, HandlerFile);
                if (!File.Exists(dllPath)) return;

                DateTime mtime = File.GetLastWriteTimeUtc(dllPath);
                if (string.Equals(dllPath, _loadedHandlerPath, StringComparison.OrdinalIgnoreCase) && mtime == _loadedHandlerMtime)
                    return;  // Already loaded this exact file+write, skip redundant reload

                PipeServer.AppendLog("HandlerHost: new build detected — hot-reloading...");
                if (TryLoad(dir)) PipeServer.AppendLog("HandlerHost: hot-reload complete.");
                else              PipeServer.AppendLog("HandlerHost: hot-reload FAILED.");
            });
        }

        // ── loader ────────────────────────────────────────────────────────────

        private static bool TryLoad(string dir)
        {
            try
            {
                string dllPath = Path.Combine(dir, HandlerFile);
                if (!File.Exists(dllPath)) { PipeServer.AppendLog($"HandlerHost: {HandlerFile} not found in {dir}"); return false; }

                DateTime mtime = File.GetLastWriteTimeUtc(dllPath);
                if (string.Equals(dllPath, _loadedHandlerPath, StringComparison.OrdinalIgnoreCase) && mtime == _loadedHandlerMtime)
                    return true;  // Already loaded this exact file+write, avoid redundant IO

                // Loading from a byte array leaves the file on disk unlocked, so a new build can
                // overwrite it while the old one is still in use.
                byte[] raw = File.ReadAllBytes(dllPath);
                Assembly asm = Assembly.Load(raw);

                // throwOnError is false so a missing type gives null and the single log line
                // below, instead of an exception; the lookup requires exactly one string
                // parameter.
                MethodInfo? method = asm.GetType(HandlerType, throwOnError: false)
                                   ?.GetMethod(HandlerMethod,
                                       BindingFlags.Public | BindingFlags.Static,
                                       null, new[] { typeof(string) }, null);

                if (method == null) { PipeServer.AppendLog($"HandlerHost: {HandlerType}.{HandlerMethod}(string) not found in {dllPath}"); return false; }

                _handleMethod       = method;
                _loadedHandlerPath  = dllPath;
                _loadedHandlerMtime = mtime;
                return true;
            }
            catch (Exception ex) { PipeServer.AppendLog($"HandlerHost: load failed — {ex.Message}"); return false; }
        }

        private static string? ResolveDir()
        {
            // Null when the assembly location has no directory part, which Initialize logs and
            // InvokeHandler silently skips.
            string? pluginDir = Path.GetDirectoryName(typeof(HandlerHost).Assembly.Location);
            return pluginDir == null ? null : Path.Combine(pluginDir, "handler");
        }
    }
}
