/*
 * Loads a public static Handle(string) method from a handler assembly in the Dependencies folder
 * purely by reflection, and calls it for each request. LoadHandler does the first load and starts
 * a file watcher. InvokeHandler checks the DLL's last-write time on every call and lazily loads if
 * nothing is loaded yet. Watcher events trigger a debounced reload on a thread-pool thread. All
 * three paths share the recorded method, path and timestamp, which only TryLoadHandler replaces.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace Support
{
    /// <summary>
    /// Loads the handler (JalraRel.Navisworks.Handler.dll in the Dependencies folder) via
    /// reflection only — no compile-time reference to the handler assembly.
    /// Hot-reload: watches for a newer DLL and reloads it.
    /// </summary>
    internal static class HandlerHost
    {
        private const string HandlerDll = "JalraRel.Navisworks.Handler.dll";
        private const string EntryType = "JalraRel.Navisworks.Handler.HandlerEntry";
        private const string HandleMethod = "Handle";
        /// <summary>
        /// Milliseconds the watcher waits after the first change event before reloading, giving a
        /// build time to finish writing the DLL.
        /// </summary>
        private const int ReloadDebounceMs = 1000;

        private static readonly object Gate = new object();
        /// <summary>
        /// Null until a load succeeds; readers copy it to a local before use.
        /// </summary>
        private static volatile System.Reflection.MethodInfo _handleMethod;
        private static volatile string _loadedPath;
        /// <summary>
        /// Last-write time of the loaded DLL, compared with the file's current time to decide
        /// whether to reload.
        /// </summary>
        private static DateTime _loadedDllTimeUtc;
        private static volatile FileSystemWatcher _watcher;

        // Debounce state for watcher events
        private static volatile bool _reloadScheduled;
        private static long _reloadStartTicks;

        #region Init

        public static void LoadHandler()
        {
            var handlerDir = ResolveHandlerDirectory();
            if (handlerDir == null)
            {
                PipeServer.AppendLog("HandlerHost: could not resolve handler directory.");
                return;
            }

            try
            {
                // FileSystemWatcher throws for a missing directory, so the folder is created even
                // when no DLL exists yet.
                Directory.CreateDirectory(handlerDir);
            }
            catch { }

            TryLoadHandler(handlerDir);
            // The watcher starts even if loading failed, so a build dropped into the folder later
            // is still picked up.
            StartWatcher(handlerDir);

            PipeServer.AppendLog(_handleMethod != null
                ? $"HandlerHost: loaded from [{handlerDir}]"
                : $"HandlerHost: watching [{handlerDir}] — run build-handler.ps1 first.");
        }

        #endregion

        #region Invoke

        /// <summary>Passes a request to the handler and returns its JSON response.</summary>
        public static string InvokeHandler(string requestJson)
        {
            // Check for new DLL on every call — enables hot-reload without Navisworks restart
            ReloadIfChanged();
            // Copied once so a concurrent reload can't swap the method between the null check and
            // the call.
            var method = _handleMethod;
            if (method == null)
            {
                var dir = ResolveHandlerDirectory();
                if (dir != null)
                {
                    try { Directory.CreateDirectory(dir); } catch { }
                    // Retries on demand, covering the case where the DLL was absent or invalid at
                    // startup.
                    if (TryLoadHandler(dir))
                    {
                        StartWatcher(dir);
                        PipeServer.AppendLog("HandlerHost: lazy-loaded handler.");
                    }
                }
                method = _handleMethod;
            }
            if (method == null)
                return "{\"success\":false,\"error\":\"Handler not loaded. Run build-handler.ps1 first.\"}";

            // The lock serializes handler calls, so at most one request runs inside the handler at
            // a time.
            lock (Gate)
            {
                try
                {
                    return (string)method.Invoke(null, new object[] { requestJson })
                           ?? "{\"success\":false,\"error\":\"Handler returned null.\"}";
                }
                catch (TargetInvocationException tex)
                {
                    // Reflection wraps the handler's exception, so its inner message is used.
                    // Double quotes become single quotes, and JsonConvert.ToString adds the JSON
                    // string quoting. For example, an inner message bad "x" yields
                    // {"success":false,"error":"Handler threw: bad 'x'"}.
                    var msg = tex.InnerException?.Message ?? tex.Message;
                    return "{\"success\":false,\"error\":" + JsonConvert.ToString("Handler threw: " + msg.Replace("\"", "'")) + "}";
                }
                catch (Exception ex)
                {
                    return "{\"success\":false,\"error\":" + JsonConvert.ToString(ex.Message.Replace("\"", "'")) + "}";
                }
            }
        }

        #endregion

        #region Hot-Reload

        private static void ReloadIfChanged()
        {
            try
            {
                var handlerDir = _loadedPath != null ? Path.GetDirectoryName(_loadedPath) : ResolveHandlerDirectory();
                if (handlerDir == null) return;

                var dllPath = Path.Combine(handlerDir, HandlerDll);
                if (!File.Exists(dllPath)) return;

                var currentTime = File.GetLastWriteTimeUtc(dllPath);
                // Any timestamp difference, older or newer, counts as a change; only an identical
                // time skips the reload.
                if (currentTime == _loadedDllTimeUtc)
                    return; // No change detected

                PipeServer.AppendLog($"HandlerHost: new build detected — reloading...");
                if (TryLoadHandler(handlerDir))
                    PipeServer.AppendLog("HandlerHost: hot-reload complete.");
                else
                    PipeServer.AppendLog("HandlerHost: hot-reload FAILED.");
            }
            catch { }
        }

        private static void StartWatcher(string handlerDir)
        {
            try
            {
                // Filters on the exact DLL name and on write or rename changes; Created and
                // Changed both route to the debounced reload.
                _watcher = new FileSystemWatcher(handlerDir, HandlerDll)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                _watcher.Created += (s, e) => OnFileChanged(handlerDir);
                _watcher.Changed += (s, e) => OnFileChanged(handlerDir);
                PipeServer.AppendLog($"HandlerHost: watching {handlerDir} for new {HandlerDll}");
            }
            catch (Exception ex)
            {
                PipeServer.AppendLog($"HandlerHost: watcher failed to start: {ex.Message}");
            }
        }

        private static void OnFileChanged(string handlerDir)
        {
            Interlocked.Exchange(ref _reloadStartTicks, DateTime.UtcNow.Ticks);
            // Saving one file can raise several events; only the first schedules a reload, and
            // later ones within the wait are absorbed.
            if (_reloadScheduled) return;
            _reloadScheduled = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(ReloadDebounceMs);
                // Cleared before loading, so an event arriving during the load schedules another
                // pass.
                _reloadScheduled = false;

                var dllPath = Path.Combine(handlerDir, HandlerDll);
                if (!File.Exists(dllPath)) return;

                var currentTime = File.GetLastWriteTimeUtc(dllPath);
                // Skips the work if InvokeHandler's own check already loaded this exact file and
                // timestamp in the meantime.
                if (string.Equals(dllPath, _loadedPath, StringComparison.OrdinalIgnoreCase)
                    && currentTime == _loadedDllTimeUtc) return;

                PipeServer.AppendLog("HandlerHost: watcher detected new build — hot-reloading...");
                if (TryLoadHandler(handlerDir))
                    PipeServer.AppendLog("HandlerHost: hot-reload complete.");
                else
                    PipeServer.AppendLog("HandlerHost: hot-reload FAILED.");
            });
        }

        private static bool TryLoadHandler(string handlerDir)
        {
            try
            {
                var dllPath = Path.Combine(handlerDir, HandlerDll);
                if (!File.Exists(dllPath))
                {
                    PipeServer.AppendLog($"HandlerHost: {HandlerDll} not found in {handlerDir}");
                    return false;
                }

                var currentTime = File.GetLastWriteTimeUtc(dllPath);
                // The same path with the same timestamp means the current method is already the
                // latest, so this returns true without loading again.
                if (string.Equals(dllPath, _loadedPath, StringComparison.OrdinalIgnoreCase)
                    && currentTime == _loadedDllTimeUtc)
                {
                    return true; // Already on latest
                }

                // Loading from bytes leaves the DLL file unlocked, so a new build can overwrite it
                // while Navisworks runs.
                var dllBytes = File.ReadAllBytes(dllPath);
                var asm = Assembly.Load(dllBytes);
                var entry = asm.GetType(EntryType, throwOnError: false);
                var method = entry?.GetMethod(HandleMethod,
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);

                if (method == null)
                {
                    PipeServer.AppendLog($"HandlerHost: {EntryType}.{HandleMethod}(string) not found in {dllPath}");
                    return false;
                }

                // The fields change only after the entry method is found, so a build without it
                // leaves the previous handler active.
                _handleMethod = method;
                _loadedPath = dllPath;
                _loadedDllTimeUtc = currentTime;
                return true;
            }
            catch (Exception ex)
            {
                PipeServer.AppendLog($"HandlerHost: load failed — {ex.Message}");
                return false;
            }
        }

        private static string ResolveHandlerDirectory()
        {
            var pluginDir = Path.GetDirectoryName(typeof(HandlerHost).Assembly.Location);
            // The handler folder is the Dependencies subfolder of the folder this assembly was
            // loaded from.
            return pluginDir != null ? Path.Combine(pluginDir, "Dependencies") : null;
        }

        #endregion
    }
}
