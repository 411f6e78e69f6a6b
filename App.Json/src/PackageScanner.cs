/*
 * Builds a list of installed packages from two sources: first the package folders configured on
 * the model's path manager, then a fixed child folder inside each subdirectory of a folder under
 * the user's roaming application data. Every immediate subfolder of a scanned root becomes one
 * record, filled from its manifest file when present. The list is returned with its count. It
 * still runs when no model is loaded, since only the first source needs the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Dynamo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Json
{
    sealed class PackageScanner
    {
        public string Dispatch(JObject jsonObj,string methodName)
        {
            if (methodName.ToLowerInvariant() == StringTable.GetEntry281())
                return ScanPackages();

            return JsonHelpers.SerializeAction(StringTable.GetEntry282() + methodName + StringTable.GetEntry59(), methodName);
        }
        // 封包信息
        static string ScanPackages()
        {
            var Dynamo = ModelHost.GetModel();
            var list = new List<object>();

            if (Dynamo?.PathManager != null)
            {
                // Any exception here silently ends the configured-folder pass, keeping the records
                // gathered so far; the application-data pass still runs.
                try
                {
                    var dirs = Dynamo.PathManager.PackagesDirectories;
                    if (dirs != null)
                    {
                        foreach (var dir in dirs.Where(s => !string.IsNullOrWhiteSpace(s)))
                        {
                            ScanDirectory(dir, list);
                        }
                    }
                }
                catch
                {
                }
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var packageDirs = Directory.Exists(Path.Combine(appData, StringTable.GetEntry52()))
                ? Directory.GetDirectories(Path.Combine(appData, StringTable.GetEntry52()))
                : Array.Empty<string>();
            foreach (var packagesRoot in packageDirs)
            {
                var dir = Path.Combine(packagesRoot, StringTable.GetEntry283());
                if (Directory.Exists(dir))
                {
                    ScanDirectory(dir, list);
                }
            }

            return JsonHelpers.Serialize(new PackageListResult<bool, List<object>, int>(true, list, list.Count));
        }

        static void ScanDirectory(string root, List<object> list)
        {
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root))
            {
                try
                {
                    var pkgJson = Path.Combine(dir, StringTable.GetEntry284());
                    var name = Path.GetFileName(dir);
                    // These defaults apply when there is no manifest or a key is missing: a folder
                    // named Foo without a manifest yields name Foo, the default version and a null
                    // group.
                    var version = StringTable.GetEntry54();
                    string group = null;
                    if (File.Exists(pkgJson))
                    {
                        // A manifest that cannot be read or parsed throws before the add, so that
                        // folder is left out rather than listed with defaults.
                        var o = JObject.Parse(File.ReadAllText(pkgJson));
                        name = o[StringTable.GetEntry173()]?.ToString() ?? name;
                        version = o[StringTable.GetEntry285()]?.ToString() ?? version;
                        group = o[StringTable.GetEntry286()]?.ToString();
                    }
                    list.Add(new PackageRecord<string, string, string, string, string>(name, version, dir, group, StringTable.GetEntry287()));
                }
                catch
                {
                }
            }
        }
    }
}
