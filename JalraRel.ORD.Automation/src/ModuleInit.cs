using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JalraRel.ORD.Automation;

/// <summary>
/// Module initializer that hooks AppDomain.AssemblyResolve so referenced assemblies
/// that fail to load are searched for in the OpenRoads install folders.
/// </summary>
internal static class ModuleInit
{
    // Subfolders inside each OpenRoads install directory to search for assemblies.
    private static readonly string[] OrdSearchSubdirs =
        { "Cif", "Assemblies", Path.Combine("Assemblies", "ECFramework"), "" };

    /// <summary>
    /// Per-thread set of names being resolved, so a load triggered from inside this handler cannot
    /// recurse into itself for the same name.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string> _resolving;

    [ModuleInitializer]
    internal static void Initialize()
    {
        // Runs once when the module loads, before any type that needs an OpenRoads assembly is
        // touched.
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        // Only the simple name is matched, so any version, culture or key of a loaded or found
        // assembly is accepted.
        var short_ = new AssemblyName(args.Name).Name;
        _resolving ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Re-entry for a name already in progress on this thread returns null so the runtime moves
        // on instead of looping.
        if (!_resolving.Add(short_)) return null;
        try
        {
            // Already loaded in the AppDomain?
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(loaded.GetName().Name, short_, StringComparison.OrdinalIgnoreCase))
                    return loaded;

            // Roots come from ordpath.txt first, then the default installs; within each root the
            // subfolders are tried in array order, the empty entry meaning the root itself.
            foreach (var root in GetOrdRoots())
            foreach (var sub in OrdSearchSubdirs)
            {
                var probe = string.IsNullOrEmpty(sub) ? Path.Combine(root, short_ + ".dll") : Path.Combine(root, sub, short_ + ".dll");
                if (File.Exists(probe))
                    return Assembly.LoadFrom(probe);
            }
        }
        catch
        {
            // never throw from here — let the runtime fall through to its next probe
        }
        finally
        {
            // Removed even after a hit or an exception so a later request for the same name is
            // probed again.
            _resolving.Remove(short_);
        }
        return null;
    }

    /// <summary>OpenRoads install roots — configured path first (ordpath.txt), then defaults.</summary>
    private static IEnumerable<string> GetOrdRoots()
    {
        // Ignores case so the same folder listed twice, or listed in the file and among the
        // defaults, is yielded only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var pathFile = Path.Combine(GetAutomationDir(), "ordpath.txt");
        if (File.Exists(pathFile))
        {
            foreach (var line in File.ReadAllLines(pathFile))
            {
                // Blank lines and folders that do not exist are skipped silently.
                var root = line.Trim();
                if (root.Length > 0 && Directory.Exists(root) && seen.Add(root))
                    yield return root;
            }
        }

        foreach (var hint in new[]
        {
            @"C:\Program Files\Bentley\OpenRoads Designer 2023.00\OpenRoadsDesigner",
            @"C:\Program Files\Bentley\OpenRoads Designer 2024.00\OpenRoadsDesigner",
            @"C:\Program Files\Bentley\OpenRoads Designer CONNECT Edition\OpenRoadsDesigner",
        })
        {
            if (Directory.Exists(hint) && seen.Add(hint))
                yield return hint;
        }
    }

    /// <summary>Folder that contains this assembly.</summary>
    private static string GetAutomationDir()
    {
        var asm = typeof(ModuleInit).Assembly;
        var loc = asm.Location;
        // Location is empty when the assembly was loaded from bytes; CodeBase is then tried as a
        // file URI.
        if (string.IsNullOrEmpty(loc) && !string.IsNullOrEmpty(asm.CodeBase))
        {
            try { loc = new Uri(asm.CodeBase).LocalPath; }
            catch { /* fall through */ }
        }
        if (!string.IsNullOrEmpty(loc))
        {
            var dir = Path.GetDirectoryName(loc);
            if (!string.IsNullOrEmpty(dir))
                return dir;
        }

        // Last resort: default install folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"JalraRel\ord\UnifiedMcp\automation");
    }
}
