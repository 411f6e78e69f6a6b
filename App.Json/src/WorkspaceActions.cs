/*
 * Handles graph-level requests on the current Dynamo workspace: reporting its name, file, unsaved
 * state and node count, saving it, and opening a fresh home workspace. Dispatch lowercases the
 * method name and picks the handler. Each handler reads the model through GetModel and returns a
 * JSON error action when the model or workspace is missing. Save and new-graph failures are caught
 * and returned as error replies carrying the exception message rather than thrown.
 */
using System;
using System.Linq;
using App.Resources;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Json
{
    sealed class WorkspaceActions
    {
        public string Dispatch(JObject jsonObj,string methodName)
        {
            var method = methodName.ToLowerInvariant();
            if (method == StringTable.GetEntry320())
                return GetGraphInfo();
            if (method == StringTable.GetEntry138())
                return SaveGraph(jsonObj);
            if (method == StringTable.GetEntry313())
                return NewGraph();
            return JsonHelpers.SerializeAction(StringTable.GetEntry321() + methodName + StringTable.GetEntry59(), methodName);
        }
        static DynamoModel GetModel()
        {
            return ModelHost.GetModel();
        }
        // 获取当前图
        static string GetGraphInfo()
        {
            var Dynamo = GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry322(), null);
            var Workspace = Dynamo.CurrentWorkspace;
            if (Workspace == null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
            // The node count enumerates the workspace's node collection on each call; the last two
            // fields are the host's model name and the name ModelInfo reads back as loaded.
            return JsonHelpers.Serialize(new Tuple8<bool, string, string, bool,
                              int, string, string, string>(
                true,
                Workspace.Name,
                Workspace.FileName,
                Workspace.HasUnsavedChanges,
                Workspace.Nodes.Count(),
                StringTable.GetEntry54(),
                ModelHost.ModelName,
                ModelInfo.ReadLoadedModelName()
            ));
        }
        // 保存当前图
        static string SaveGraph(JObject jsonObj)
        {
            var Dynamo = GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            var Workspace = Dynamo.CurrentWorkspace;
            if (Workspace == null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
            var path = JsonHelpers.GetString(jsonObj, StringTable.GetEntry122() );
            try
            {
                // An explicit path in the request takes priority over the workspace's own file
                // name.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var direct = System.IO.Path.GetDirectoryName(path);
                    // The parent folder is created first so the graph can be saved into a folder
                    // that does not exist yet; a bare file name gives an empty directory and skips
                    // this step.
                    if (!string.IsNullOrEmpty(direct)) System.IO.Directory.CreateDirectory(direct);
                    Workspace.Save(path, false, Dynamo.EngineController);
                    return JsonHelpers.Serialize(new Triplet<bool, string, string>(true, path, StringTable.GetEntry323() + path + StringTable.GetEntry126() ));
                }
                // With no path given, a workspace that has never been saved has no file name to
                // fall back on, so an error is returned.
                if (string.IsNullOrWhiteSpace(Workspace.FileName))
                    return JsonHelpers.SerializeAction(StringTable.GetEntry324(), StringTable.GetEntry138() );
                Workspace.Save(Workspace.FileName, false, Dynamo.EngineController);
                return JsonHelpers.Serialize(new Triplet<bool, string, string>(true, Workspace.FileName, StringTable.GetEntry323() + Workspace.FileName + StringTable.GetEntry126() ));
            }
            catch (Exception ex)
            {
                return JsonHelpers.SerializeAction(StringTable.GetEntry325() + ex.Message, StringTable.GetEntry138() );
            }
        }
        // 新建图
        static string NewGraph()
        {
            var Dynamo = GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            try
            {
                // The reply's name is read from CurrentWorkspace after the add and may be null if
                // no current workspace is set.
                Dynamo.AddHomeWorkspace();
                var Workspace = Dynamo.CurrentWorkspace;
                return JsonHelpers.Serialize(new Trio<bool, string, string>(true, Workspace?.Name, StringTable.GetEntry326() ));
            }
            catch (Exception ex)
            {
                return JsonHelpers.SerializeAction(StringTable.GetEntry327() + ex.Message, StringTable.GetEntry313() );
            }
        }
    }
}
