/*
 * Locates the newest automation assembly at run time and forwards work to it by reflection.
 * Candidate folders are searched in order: the deploy environment folder, the plugin folder, then
 * its parent. In each folder, the DLL named by a marker file wins; otherwise the most recently
 * written matching build is used. StartPipeServer loads the chosen assembly, finds its server type
 * and calls a start method. DispatchRequest resolves the path through a short-lived cache,
 * restarts when the path has changed, and invokes a cached HandleRequestDirect.
 * ResetLoadedAutomation stops pipes in every loaded automation assembly and clears cached state so
 * the next call reloads. Gate guards only the resolve cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace Automation.Bridge
{
    /// <summary>
    /// Loads the stamped <c>JalraRel.C3D.Automation</c> assembly named in
    /// <c>automation-latest.txt</c>, falling back to the newest build in an <c>automation-*</c> folder.
    /// </summary>
    internal static class AutomationLoader
    {
        static readonly object Gate = new object();
        /// <summary>
        /// Read once, when the type is first used. A missing, non-integer or negative variable
        /// gives 1000 ms. A value of 0 makes every cached call rescan the disk.
        /// </summary>
        static readonly int ResolveCacheTtlMs = ReadResolveCacheTtlMs();
        /// <summary>
        /// -1 marks the cache as empty.
        /// </summary>
        static int _resolvedAtTick = -1;
        /// <summary>
        /// Item1 is the DLL path and Item2 the assembly name; both are null when nothing was found.
        /// </summary>
        static (string, string) _resolved;
        static Assembly _automation;
        static string _loadedPath;
        static string _ribbonAsmPath;
        static MethodInfo _ribbonHandleRequestDirect;

        static int ReadResolveCacheTtlMs()
        {
            int ttl;
            if (!int.TryParse(Environment.GetEnvironmentVariable("JALRAREL_C3D_HOTRELOAD_TTL_MS"), out ttl) || ttl < 0)
                return 1000;
            return ttl;
        }

        static (string, string) ResolveStampedAutomationCached(string unifiedDir)
        {
            lock (Gate)
            {
                int now = Environment.TickCount;
                // Example with a 1000 ms TTL: a result resolved at tick 50000 is returned again at
                // 50700, because 700 < 1000. At 51200 the disk is scanned again. A null path is
                // never served from the cache, so a missing DLL is looked for again on every call.
                if (_resolvedAtTick >= 0 && _resolved.Item1 != null && now - _resolvedAtTick < ResolveCacheTtlMs)
                    return _resolved;
                _resolved = ResolveStampedAutomation(unifiedDir);
                _resolvedAtTick = now;
                return _resolved;
            }
        }

        static void InvalidateResolveCache()
        {
            lock (Gate)
            {
                // Only the tick is reset; the next cached lookup rescans the disk.
                _resolvedAtTick = -1;
            }
        }

        public static string StartPipeServer(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Without a drawing, nothing is loaded or started.
            if (doc == null)
                return "Profiles: skipped (no active drawing).";

            try
            {
                string unifiedDir = Path.GetDirectoryName(typeof(AutoCadPlugin).Assembly.Location);
                if (string.IsNullOrEmpty(unifiedDir))
                    return "Profiles: plugin folder unknown.";

                // Uses the uncached resolver, so every start scans the disk.
                string path = ResolveStampedAutomation(unifiedDir).Item1;
                if (path == null)
                    return "Profiles: JalraRel.C3D.Automation.dll not found — run build-automation.ps1.";

                // The same path is not loaded twice. The status text is identical to that of a
                // fresh start.
                if (_automation != null && string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
                    return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";

                // Fresh automation build — stop and forget the previous load.
                if (_automation != null)
                    ResetLoadedAutomation();

                // Loaded assemblies remain in the AppDomain after a reset. For that reason, the
                // stop routine scans every loaded assembly rather than only the current one.
                Assembly asm = Assembly.LoadFrom(path);
                Type t = FindMcpServerType(asm);
                if (t == null)
                    return "Profiles: McpServerCommand not found in " + Path.GetFileName(path) + ".";

                MethodInfo m = FindProfileStartMethod(t);
                if (m == null)
                    return "Profiles: start method not found — rebuild Automation.dll.";

                // A static start method is given the document first, with default values for any
                // further parameters; an instance StartServer is called with no arguments on a new instance.
                if (m.IsStatic)
                {
                    // Example: for a static method taking (Document doc, bool flag = true, int
                    // count), the arguments are [doc, true, 0]. A reference-type parameter with no
                    // default receives null.
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = new object[ps.Length];
                    if (args.Length > 0)
                        args[0] = doc;
                    for (int i = 1; i < ps.Length; i++)
                        args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                            : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    m.Invoke(null, args);
                }
                else
                    m.Invoke(Activator.CreateInstance(t), null);

                // Recorded only after the start call returns. A failed start leaves the previous
                // path, and the next dispatch retries.
                _automation = asm;
                _loadedPath = path;
                return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";
            }
            catch (Exception ex)
            {
                // Exceptions from Invoke arrive wrapped, so the inner message is the one reported.
                string msg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return "Profiles: failed to start — " + msg;
            }
        }

        /// <summary>Stop profile/MCP pipes in loaded Automation assemblies and forget all cached state.</summary>
        public static void ResetLoadedAutomation()
        {
            try
            {
                StopProfilePipesLoadedViaBridge();
            }
            catch { }
            finally
            {
                // The cached fields are cleared even when stopping fails, which forces a full
                // reload next time.
                _automation = null;
                _loadedPath = null;
                _ribbonAsmPath = null;
                _ribbonHandleRequestDirect = null;
                InvalidateResolveCache();
            }
        }

        static void StopProfilePipesLoadedViaBridge()
        {
            // Every loaded assembly whose simple name begins with the automation prefix is
            // stopped, including builds loaded earlier under other stamped names.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    string asmName = asm.GetName().Name ?? string.Empty;
                    if (!asmName.StartsWith("JalraRel.C3D.Automation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Type t = FindMcpServerType(asm);
                    if (t == null)
                        continue;
                    // AgentOsStopProfilePipe is preferred over StopServerInternal. Either one is
                    // called as a static with no arguments, and a failure only skips that
                    // assembly.
                    MethodInfo m = t.GetMethod(
                            "AgentOsStopProfilePipe",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? t.GetMethod(
                            "StopServerInternal",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null)
                        m.Invoke(null, null);
                }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Passes a request JSON to the <c>HandleRequestDirect</c> entry point of the stamped
        /// automation assembly, starting its pipe first if another build is loaded.
        /// </summary>
        public static string DispatchRequest(Autodesk.AutoCAD.ApplicationServices.Document doc, string requestJson)
        {
            try
            {
                string unifiedDir = Path.GetDirectoryName(typeof(AutoCadPlugin).Assembly.Location) ?? string.Empty;
                // Uses the TTL cache, so frequent requests do not rescan the disk each time.
                string path = ResolveStampedAutomationCached(unifiedDir).Item1;
                if (path == null)
                    return "{\"success\":false,\"message\":\"Run build-automation.ps1 — no stamped JalraRel.C3D.Automation.*.dll found.\"}";

                // A changed path triggers a load and start of the new build. The dispatch below
                // continues even if that start failed.
                if (!string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
                    StartPipeServer(doc);

                MethodInfo method = ResolveHandleRequestDirect(path);
                if (method == null)
                    return "{\"success\":false,\"message\":\"HandleRequestDirect entry point not found in stamped automation DLL. Re-run build-automation.ps1.\"}";

                // FindHandleRequestDirect matches only static methods, so a null target is valid
                // here. The arguments are the document and the raw request JSON.
                object raw = method.Invoke(null, new object[] { doc, requestJson });
                return raw as string ?? "{\"success\":false,\"message\":\"HandleRequestDirect returned null.\"}";
            }
            catch (Exception ex)
            {
                string msg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                // Double quotes are turned into single quotes so the message fits inside the
                // hand-built JSON string.
                return "{\"success\":false,\"message\":\"Automation dispatch error: " + msg.Replace("\"", "'") + "\"}";
            }
        }

        static MethodInfo ResolveHandleRequestDirect(string path)
        {
            // The cache is keyed by path, so a new stamped build makes the method be looked up
            // again.
            if (_ribbonHandleRequestDirect != null
                && string.Equals(_ribbonAsmPath, path, StringComparison.OrdinalIgnoreCase))
                return _ribbonHandleRequestDirect;

            Assembly asm = Assembly.LoadFrom(path);
            Type t = FindMcpServerType(asm);
            if (t == null)
                return null;
            MethodInfo method = FindHandleRequestDirect(t);
            // Only a successful lookup is cached; a miss is retried on the next request.
            if (method != null)
            {
                _ribbonAsmPath = path;
                _ribbonHandleRequestDirect = method;
            }
            return method;
        }

        static MethodInfo FindHandleRequestDirect(Type t)
        {
            try
            {
                foreach (MethodInfo m in t.GetMethods(
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!string.Equals(m.Name, "HandleRequestDirect", StringComparison.Ordinal))
                        continue;
                    ParameterInfo[] pars = m.GetParameters();
                    // Only the count and the second parameter's type are checked. The first static
                    // overload found in reflection order that passes is returned.
                    if (pars.Length == 2 && pars[1].ParameterType == typeof(string))
                        return m;
                }
            }
            catch { }
            return null;
        }

        static MethodInfo FindProfileStartMethod(Type t)
        {
            // Preference order: a static AgentOsStartProfilePipe with one parameter, then a static
            // StartServerCore with two, then a public parameterless instance StartServer. Separate
            // loops make an earlier choice win wherever the methods appear in reflection order.
            foreach (MethodInfo m in t.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] pars = m.GetParameters();
                if (m.Name == "AgentOsStartProfilePipe" && pars.Length == 1)
                    return m;
            }
            foreach (MethodInfo m in t.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] pars = m.GetParameters();
                if (m.Name == "StartServerCore" && pars.Length == 2)
                    return m;
            }
            return t.GetMethod("StartServer",
                BindingFlags.Instance | BindingFlags.Public,
                null, Type.EmptyTypes, null);
        }

        static (string, string) ResolveStampedAutomation(string unifiedDir)
        {
            // The first root that yields a path wins, so the deploy folder overrides copies in the
            // plugin folder.
            foreach (string root in EnumerateAutomationSearchRoots(unifiedDir))
            {
                (string, string) found = TryReadStampedAutomationDll(root);
                if (found.Item1 != null)
                    return found;
            }
            return (null, null);
        }

        static string[] EnumerateAutomationSearchRoots(string unifiedDir)
        {
            List<string> roots = new List<string>();
            // The JALRAREL_C3D_DEPLOY folder is searched first, then the plugin folder, then its
            // parent; duplicates are removed case-insensitively.
            string envDeploy = Environment.GetEnvironmentVariable("JALRAREL_C3D_DEPLOY");
            // Example: a deploy folder equal to the plugin folder in different letter case leaves
            // a single entry after Distinct.
            if (!string.IsNullOrWhiteSpace(envDeploy))
                roots.Add(envDeploy);

            if (!string.IsNullOrWhiteSpace(unifiedDir))
            {
                roots.Add(unifiedDir);
                string parent = Path.GetDirectoryName(unifiedDir);
                if (!string.IsNullOrWhiteSpace(parent))
                    roots.Add(parent);
            }

            return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        static (string, string) TryReadStampedAutomationDll(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return (null, null);

            string marker = Path.Combine(root, "automation-latest.txt");
            if (File.Exists(marker))
            {
                string line = File.ReadAllText(marker).Trim();
                // The marker holds "version|assemblyName", e.g. "v5|JalraRel.C3D.Automation.v5"
                // resolves to automation-v5\JalraRel.C3D.Automation.v5.dll; any other content is
                // taken whole as the version with the default DLL name.
                string[] parts = line.Split('|');
                if (parts.Length == 2)
                {
                    string ver = parts[0].Trim();
                    string asm = parts[1].Trim();
                    string candidate = Path.Combine(root, "automation-" + ver, asm + ".dll");
                    // When the DLL named by the marker is missing, the search falls through to the
                    // folder scan instead of failing.
                    if (File.Exists(candidate))
                        return (candidate, asm);
                }
                else
                {
                    string ver = line;
                    string candidate = Path.Combine(root, "automation-" + ver, "JalraRel.C3D.Automation.dll");
                    if (File.Exists(candidate))
                        return (candidate, "JalraRel.C3D.Automation");
                }
            }

            try
            {
                // Matching DLLs from every automation-* subfolder of the root are gathered. Paths
                // containing a ref folder segment are dropped, and the most recently written file
                // comes first. Its file name without extension becomes the assembly name.
                string[] dirs = Directory.GetDirectories(root, "automation-*");
                string[] allDlls = dirs
                    .SelectMany(d => Directory.GetFiles(d, "JalraRel.C3D.Automation*.dll"))
                    .Where(p => p.IndexOf("\\ref\\", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .ToArray();
                if (allDlls.Length > 0)
                    return (allDlls[0], Path.GetFileNameWithoutExtension(allDlls[0]));
            }
            catch { }
            // A folder read error and an empty scan both end here as not found.
            return (null, null);
        }

        static Type FindMcpServerType(Assembly asm)
        {
            // The exact type name is tried first. Otherwise the first type exposing a static
            // HandleRequestDirect(?, string) is used, and a type-load failure gives null.
            Type exact = asm.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", false);
            if (exact != null)
                return exact;
            try
            {
                foreach (Type t in asm.GetTypes())
                {
                    if (FindHandleRequestDirect(t) != null)
                        return t;
                }
            }
            catch { }
            return null;
        }
    }

}
