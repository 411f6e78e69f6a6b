/*
 * Locates a stamped automation assembly near the plugin, loads it, starts its profile pipe server
 * and forwards requests to its HandleRequestDirect method, all through reflection. Candidate
 * folders are searched in order: the deploy variable, the plugin folder, then its parent. In each
 * folder a pointer file is checked before a newest-timestamp scan. StartProfilePipe records which
 * assembly path is loaded. DispatchRequest compares the cached resolved path with that record,
 * restarts when they differ, and caches the handler per path. StopProfilePipe clears all of that
 * state together with the resolve cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using JalraRel.C3D.UnifiedMcp;

namespace CadTools
{
    /// <summary>
    /// Finds the newest stamped automation assembly beside the plugin and drives it through reflection.
    /// </summary>
    internal static class AutomationLoader
    {
        /// <summary>
        /// Assembly and path whose server was last started by StartProfilePipe; null means nothing
        /// is recorded as loaded.
        /// </summary>
        private static Assembly s_loadedAssembly;
        private static string s_loadedPath;
        /// <summary>
        /// Last ResolveAutomationDll result and the tick it was taken at, where -1 means expired.
        /// Guarded by s_cacheLock; only DispatchRequest reads through it.
        /// </summary>
        private static (string DllPath, string AssemblyName) s_cachedDll;
        private static string s_handlePath;
        private static MethodInfo s_handleMethod;
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly object s_cacheLock = new object();
        private static int s_cacheTick = -1;
        private static readonly int s_cacheTtlMs = ReadCacheTtl();

        private static int ReadCacheTtl()
        {
            // A missing, non-numeric or negative value gives 1000 ms. A value of 0 is accepted and
            // makes every lookup resolve again.
            if (!int.TryParse(Environment.GetEnvironmentVariable("JALRAREL_C3D_HOTRELOAD_TTL_MS"), out int ttl) || ttl < 0)
                return 1000;
            return ttl;
        }

        private static (string DllPath, string AssemblyName) ResolveCached(string pluginFolder)
        {
            lock (s_cacheLock)
            {
                int now = Environment.TickCount;
                // Example with a 1000 ms TTL: resolved at tick 5000, a call at 5600 reuses the
                // result and one at 6000 resolves again. A failed resolve (null path) is never
                // served from the cache.
                if (s_cacheTick >= 0 && s_cachedDll.DllPath != null && now - s_cacheTick < s_cacheTtlMs)
                    return s_cachedDll;
                s_cachedDll = ResolveAutomationDll(pluginFolder);
                s_cacheTick = now;
                return s_cachedDll;
            }
        }

        private static void InvalidateCache()
        {
            lock (s_cacheLock)
            {
                s_cacheTick = -1;
            }
        }

        private static Type FindServerType(Assembly assembly)
        {
            // The known type name is tried first; otherwise the first type exposing a qualifying
            // HandleRequestDirect is used.
            Type type = assembly.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", false);
            if (type != null) return type;
            try
            {
                // GetTypes can throw when some types fail to load; that exception ends the scan
                // and the method returns null.
                foreach (Type candidate in assembly.GetTypes())
                {
                    if (FindHandleMethod(candidate) != null)
                        return candidate;
                }
            }
            catch { }
            return null;
        }

        private static MethodInfo FindHandleMethod(Type type)
        {
            try
            {
                foreach (MethodInfo method in type.GetMethods(StaticFlags))
                {
                    if (!string.Equals(method.Name, "HandleRequestDirect", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    // Only a two-parameter method whose second parameter is a string qualifies;
                    // DispatchRequest passes the document as the first argument.
                    if (parameters.Length == 2 && parameters[1].ParameterType == typeof(string))
                        return method;
                }
            }
            catch { }
            return null;
        }

        public static string StartProfilePipe(Document doc)
        {
            if (doc == null)
                return "Profiles: skipped (no active drawing).";
            try
            {
                string pluginFolder = Path.GetDirectoryName(typeof(UnifiedMcpPlugin).Assembly.Location);
                if (string.IsNullOrEmpty(pluginFolder))
                    return "Profiles: plugin folder unknown.";

                // Resolves without the TTL cache, so a newly stamped build is picked up at once.
                string dllPath = ResolveAutomationDll(pluginFolder).DllPath;
                if (dllPath == null)
                    return "Profiles: JalraRel.C3D.Automation.dll not found — run build-automation.ps1.";

                // Same path already loaded: report UP without touching the running server.
                if (s_loadedAssembly != null && string.Equals(s_loadedPath, dllPath, StringComparison.OrdinalIgnoreCase))
                    return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";

                // A different build was loaded earlier; its servers are stopped before the new
                // assembly starts its own.
                if (s_loadedAssembly != null)
                    StopProfilePipe();

                // LoadFrom adds a separate assembly for each distinct path, and earlier builds
                // stay in the domain. For this reason StopLoadedServers scans every loaded
                // assembly.
                Assembly assembly = Assembly.LoadFrom(dllPath);
                Type serverType = FindServerType(assembly);
                if (serverType == null)
                    return "Profiles: McpServerCommand not found in " + Path.GetFileName(dllPath) + ".";

                MethodInfo start = FindStartMethod(serverType);
                if (start == null)
                    return "Profiles: start method not found — rebuild Automation.dll.";

                // A static start method is given the document, with any further parameters left at
                // their defaults. The instance StartServer fallback takes no arguments.
                if (start.IsStatic)
                    start.Invoke(null, start.GetParameters()
                        .Select((p, i) => i == 0 ? (object)doc : (p.HasDefaultValue ? p.DefaultValue : null))
                        .ToArray());
                else
                    start.Invoke(Activator.CreateInstance(serverType), null);

                // Recorded only after the start call returns, so a throwing start leaves nothing
                // recorded and the next call tries again.
                s_loadedAssembly = assembly;
                s_loadedPath = dllPath;
                return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";
            }
            catch (Exception ex)
            {
                // Reflection wraps the target's exception in TargetInvocationException, so the
                // inner message is the informative one.
                string message = ex.InnerException?.Message ?? ex.Message;
                return "Profiles: failed to start — " + message;
            }
        }

        /// <summary>
        /// The reset happens in finally, so even a failing stop leaves the loader in its not-loaded
        /// state with both the handler cache and the resolve cache cleared.
        /// </summary>
        public static void StopProfilePipe()
        {
            try
            {
                StopLoadedServers();
            }
            catch { }
            finally
            {
                s_loadedAssembly = null;
                s_loadedPath = null;
                s_handlePath = null;
                s_handleMethod = null;
                InvalidateCache();
            }
        }

        private static void StopLoadedServers()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Matches by name prefix, so every stamped variant whose name starts with the
                    // base name is stopped, not only the one in s_loadedPath.
                    if (!(assembly.GetName().Name ?? string.Empty).StartsWith("JalraRel.C3D.Automation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Type serverType = FindServerType(assembly);
                    if (serverType == null)
                        continue;
                    // The profile-pipe stop method is preferred, with StopServerInternal as the
                    // fallback. Either is called with no arguments, and a failure on one assembly
                    // does not end the loop.
                    MethodInfo stop = serverType.GetMethod("AgentOsStopProfilePipe", StaticFlags)
                                      ?? serverType.GetMethod("StopServerInternal", StaticFlags);
                    stop?.Invoke(null, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Always returns a JSON string, either the handler's reply or a success:false object;
        /// exceptions are caught and turned into that object.
        /// </summary>
        public static string DispatchRequest(Document doc, string request)
        {
            try
            {
                // An unknown plugin folder becomes an empty string, which contributes no candidate
                // folders, leaving only the deploy variable.
                string dllPath = ResolveCached(Path.GetDirectoryName(typeof(UnifiedMcpPlugin).Assembly.Location) ?? "").DllPath;
                if (dllPath == null)
                    return "{\"success\":false,\"message\":\"Run build-automation.ps1 — no stamped JalraRel.C3D.Automation.*.dll found.\"}";

                // Runs when nothing is loaded yet or a different build is now resolved. The status
                // text is discarded, and the handler lookup proceeds regardless.
                if (!string.Equals(s_loadedPath, dllPath, StringComparison.OrdinalIgnoreCase))
                    StartProfilePipe(doc);

                MethodInfo handler = GetHandleMethod(dllPath);
                if (handler == null)
                    return "{\"success\":false,\"message\":\"HandleRequestDirect entry point not found in stamped automation DLL. Re-run build-automation.ps1.\"}";

                return handler.Invoke(null, new object[] { doc, request }) as string
                       ?? "{\"success\":false,\"message\":\"HandleRequestDirect returned null.\"}";
            }
            catch (Exception ex)
            {
                string message = ex.InnerException?.Message ?? ex.Message;
                // Backslashes are doubled and double quotes become single quotes so the message
                // can sit inside the JSON string literal.
                return "{\"success\":false,\"message\":\"Automation dispatch error: " + message.Replace("\\", "\\\\").Replace("\"", "'") + "\"}";
            }
        }

        private static MethodInfo GetHandleMethod(string dllPath)
        {
            // The handler is cached per DLL path; a path change forces a new lookup.
            if (s_handleMethod != null && string.Equals(s_handlePath, dllPath, StringComparison.OrdinalIgnoreCase))
                return s_handleMethod;

            // LoadFrom on an already loaded path returns that same assembly, so this normally
            // reuses the one StartProfilePipe loaded.
            Type serverType = FindServerType(Assembly.LoadFrom(dllPath));
            if (serverType == null)
                return null;

            MethodInfo handler = FindHandleMethod(serverType);
            if (handler != null)
            {
                s_handlePath = dllPath;
                s_handleMethod = handler;
            }
            return handler;
        }

        /// <summary>
        /// Search order: a static AgentOsStartProfilePipe with one parameter, then a static
        /// StartServerCore with two, then a public parameterless instance StartServer.
        /// StartProfilePipe builds its arguments to suit whichever is found.
        /// </summary>
        private static MethodInfo FindStartMethod(Type type)
        {
            foreach (MethodInfo method in type.GetMethods(StaticFlags))
            {
                if (method.Name == "AgentOsStartProfilePipe" && method.GetParameters().Length == 1)
                    return method;
            }
            foreach (MethodInfo method in type.GetMethods(StaticFlags))
            {
                if (method.Name == "StartServerCore" && method.GetParameters().Length == 2)
                    return method;
            }
            return type.GetMethod("StartServer", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// The first folder that yields a DLL wins; the result is (null, null) when none does.
        /// </summary>
        private static (string DllPath, string AssemblyName) ResolveAutomationDll(string pluginFolder)
        {
            foreach (string folder in CandidateFolders(pluginFolder))
            {
                var found = ResolveInFolder(folder);
                if (found.DllPath != null)
                    return found;
            }
            return (null, null);
        }

        /// <summary>
        /// Order is JALRAREL_C3D_DEPLOY, the plugin folder, then its parent. Case-insensitive
        /// duplicates are dropped.
        /// </summary>
        private static string[] CandidateFolders(string pluginFolder)
        {
            var folders = new List<string>();
            string deploy = Environment.GetEnvironmentVariable("JALRAREL_C3D_DEPLOY");
            if (!string.IsNullOrWhiteSpace(deploy))
                folders.Add(deploy);
            if (!string.IsNullOrWhiteSpace(pluginFolder))
            {
                folders.Add(pluginFolder);
                string parent = Path.GetDirectoryName(pluginFolder);
                if (!string.IsNullOrWhiteSpace(parent))
                    folders.Add(parent);
            }
            return folders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static (string DllPath, string AssemblyName) ResolveInFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return (null, null);

            // automation-latest.txt names the build to load and is checked before any directory
            // scan.
            string pointerFile = Path.Combine(folder, "automation-latest.txt");
            if (File.Exists(pointerFile))
            {
                string pointer = File.ReadAllText(pointerFile).Trim();
                string[] parts = pointer.Split(new[] { '|' }, StringSplitOptions.None);
                // Two '|'-separated fields are a stamp and an assembly name, so "A|B" resolves to
                // folder\automation-A\B.dll. Any other field count treats the whole text as a
                // stamp with the default assembly name.
                if (parts.Length == 2)
                {
                    string stamp = parts[0].Trim();
                    string assemblyName = parts[1].Trim();
                    string dllPath = Path.Combine(folder, "automation-" + stamp, assemblyName + ".dll");
                    // If the file the pointer names is absent, control falls through to the
                    // directory scan instead of failing.
                    if (File.Exists(dllPath))
                        return (dllPath, assemblyName);
                }
                else
                {
                    string dllPath = Path.Combine(folder, "automation-" + pointer, "JalraRel.C3D.Automation.dll");
                    if (File.Exists(dllPath))
                        return (dllPath, "JalraRel.C3D.Automation");
                }
            }

            // IO errors during the scan are swallowed and reported as not found.
            try
            {
                // Collects JalraRel.C3D.Automation*.dll from each automation-* folder, skips paths
                // containing a \ref\ segment, and takes the newest by last write time.
                string newest = Directory.GetDirectories(folder, "automation-*")
                    .SelectMany(dir => Directory.GetFiles(dir, "JalraRel.C3D.Automation*.dll"))
                    .Where(file => file.IndexOf("\\ref\\", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (newest != null)
                    return (newest, Path.GetFileNameWithoutExtension(newest));
            }
            catch { }

            return (null, null);
        }
    }
}
