/*
 * Serves graph-file commands. Execute maps the lowercased action to listing graph files on disk,
 * opening one into the model, describing the current workspace, running it or saving it, and each
 * returns a JSON string. Opening and running use the model from ModelHost, and describing uses the
 * current workspace from NodeHelpers. Saving checks the path and hands the request to
 * WorkspaceActions. Running relies on RunAndWait, which subscribes to the model's
 * evaluation-completed event before issuing the run command and then polls until the event fires
 * or a deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using App.Resources;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Newtonsoft.Json.Linq;

namespace App.Json;

/// <summary>Handles graph-file commands: listing, opening, describing, running and saving the current workspace.</summary>
internal sealed class WorkspaceQueryHandler
{
    public string Execute(JObject args, string action)
    {
        string result;
        // Matching is against string-table entries after invariant lowercasing. An unknown action
        // returns an error carrying the original action text.
        var key = action.ToLowerInvariant();
        if (key == StringTable.GetEntry110())
            result = ListGraphFiles(args);
        else if (key == StringTable.GetEntry111())
            result = OpenGraph(args);
        else if (key == StringTable.GetEntry112())
            result = DescribeWorkspace();
        else if (key == StringTable.GetEntry113())
            result = RunGraph(args);
        else if (key == StringTable.GetEntry114())
            result = SaveGraph(args);
        else
            result = JsonHelpers.SerializeAction(StringTable.GetEntry115() + action + StringTable.GetEntry59(), action);
        return result;
    }

    private static string ListGraphFiles(JObject args)
    {
        var model = ModelHost.GetModel();
        var directory = JsonHelpers.GetString(args, StringTable.GetEntry116());
        var recursive = JsonHelpers.GetBool(args, StringTable.GetEntry117(), false);
        var filter = JsonHelpers.GetString(args, StringTable.GetEntry118());
        var directories = new List<string>();
        // An explicit directory replaces the default search set entirely. Otherwise the model's
        // definition directories and a folder under the user's Documents are searched.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            directories.Add(directory);
        }
        else
        {
            if (model?.PathManager != null)
            {
                // Any exception from reading the definition directories is swallowed, which leaves
                // the Documents folder as the only candidate.
                try
                {
                    var definitions = model.PathManager.DefinitionDirectories;
                    if (definitions != null)
                        directories.AddRange(definitions.Where(d => !string.IsNullOrWhiteSpace(d)));
                }
                catch
                {
                }
            }
            var documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.GetEntry52());
            if (Directory.Exists(documents))
                directories.Add(documents);
        }

        var files = new List<object>();
        // Duplicates are removed case-insensitively, so a folder listed twice with different
        // casing is scanned once. Folders that do not exist are skipped.
        foreach (var dir in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            // An exception while enumerating a folder silently ends that folder's scan. Files
            // already added from it remain in the result.
            try
            {
                var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var path in Directory.EnumerateFiles(dir, StringTable.GetEntry119(), option))
                {
                    // The filter is a case-insensitive substring test against the full path, so it
                    // can match a folder name as well as a file name. A blank filter accepts every
                    // file.
                    if (string.IsNullOrWhiteSpace(filter) || path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var info = new FileInfo(path);
                        // The modification time is taken in UTC and formatted with a pattern from
                        // the string table.
                        files.Add(new { name = info.Name, path = info.FullName, modified = info.LastWriteTimeUtc.ToString(StringTable.GetEntry120()) });
                    }
                }
            }
            catch
            {
            }
        }
        return JsonHelpers.Serialize(new { ok = true, files, count = files.Count });
    }

    private static string OpenGraph(JObject args)
    {
        var model = GetModel();
        if (model == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
        var path = JsonHelpers.GetString(args, StringTable.GetEntry122());
        if (string.IsNullOrWhiteSpace(path))
            return JsonHelpers.SerializeAction(StringTable.GetEntry123(), StringTable.GetEntry111());
        // Existence is checked first, so a missing file gives its own error before the model is
        // asked to open it.
        if (!File.Exists(path))
            return JsonHelpers.SerializeAction(StringTable.GetEntry124() + path, StringTable.GetEntry111());
        try
        {
            model.OpenFileFromPath(path, false);
            var workspace = model.CurrentWorkspace;
            var name = workspace?.Name;
            // If the opened workspace reports no file name, the requested path is reported
            // instead. All counts are zero when no workspace is current.
            var file = workspace?.FileName ?? path;
            var nodeCount = workspace != null ? workspace.Nodes.Count() : 0;
            var inputCount = workspace != null ? workspace.Nodes.Count(NodeHelpers.IsInputNode) : 0;
            var outputCount = workspace != null ? workspace.Nodes.Count(NodeHelpers.IsOutputNode) : 0;
            return JsonHelpers.Serialize(new
            {
                ok = true,
                name,
                file,
                node_count = nodeCount,
                input_count = inputCount,
                output_count = outputCount,
                message = StringTable.GetEntry125() + Path.GetFileName(path) + StringTable.GetEntry126()
            });
        }
        catch (Exception ex)
        {
            // Any exception from opening or inspecting the graph becomes an error result carrying
            // the exception message.
            return JsonHelpers.SerializeAction(StringTable.GetEntry127() + ex.Message, StringTable.GetEntry111());
        }
    }

    private static string DescribeWorkspace()
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        var nodes = workspace.Nodes.Select(n => NodeHelpers.SerializeNode(n, false)).ToList();
        var inputs = workspace.Nodes.Where(NodeHelpers.IsInputNode).Select(n => NodeHelpers.SerializeNode(n, false)).ToList();
        var outputs = workspace.Nodes.Where(NodeHelpers.IsOutputNode).Select(n => NodeHelpers.SerializeNode(n, false)).ToList();
        return JsonHelpers.Serialize(new
        {
            ok = true,
            name = workspace.Name,
            file = workspace.FileName,
            node_count = workspace.Nodes.Count(),
            nodes,
            inputs,
            outputs
        });
    }

    private static string RunGraph(JObject args)
    {
        var model = GetModel();
        if (model == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
        var workspace = model.CurrentWorkspace;
        if (workspace == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        // The timeout defaults to 60 seconds when absent and is raised to at least 5. A request of
        // 2 waits 5 seconds, and a request of 120 waits 120.
        var seconds = JsonHelpers.GetInt(args, StringTable.GetEntry128()) ?? 60;
        var timeout = TimeSpan.FromSeconds(Math.Max(5, seconds));
        try
        {
            var stopwatch = Stopwatch.StartNew();
            var run = RunAndWait(model, timeout);
            stopwatch.Stop();
            // Outputs and problem nodes are collected even when the wait timed out, so they
            // reflect node state at the moment the wait ended.
            var outputs = workspace.Nodes
                .Where(NodeHelpers.IsOutputNode)
                .Select(n => new { id = n.GUID.ToString(), name = n.Name, value = NodeHelpers.GetCachedValue(n) })
                .ToList();
            var problems = workspace.Nodes
                .Where(n => n.State == ElementState.Error || n.State == ElementState.Warning)
                .Select(n => new { id = n.GUID.ToString(), name = n.Name, state = n.State.ToString(), message = n.NodeInfos?.FirstOrDefault()?.Message })
                .ToList();
            // An unfinished run gets Entry129. Otherwise the status is Entry132 if any problem's
            // state text equals that entry, else Entry131 when any problem exists, else Entry130.
            // ok below is true only when the run completed and the status is not Entry132.
            var status = run.completed
                ? problems.Any(p => p.state == StringTable.GetEntry132())
                    ? StringTable.GetEntry132()
                    : problems.Any() ? StringTable.GetEntry131() : StringTable.GetEntry130()
                : StringTable.GetEntry129();
            // On completion the message reports the elapsed milliseconds. When the deadline
            // passed, it reports the timeout in whole seconds.
            var message = run.completed
                ? StringTable.GetEntry135() + stopwatch.ElapsedMilliseconds + StringTable.GetEntry136()
                : StringTable.GetEntry133() + (int)timeout.TotalSeconds + StringTable.GetEntry134();
            return JsonHelpers.Serialize(new
            {
                ok = run.completed && status != StringTable.GetEntry132(),
                status,
                elapsed_ms = stopwatch.ElapsedMilliseconds,
                problems,
                outputs,
                message
            });
        }
        catch (Exception ex)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry137() + ex.Message, StringTable.GetEntry113());
        }
    }

    private static string SaveGraph(JObject args)
    {
        // Only the presence of the path is checked here. The args are passed unchanged to
        // WorkspaceActions under a fixed action name.
        if (string.IsNullOrWhiteSpace(JsonHelpers.GetString(args, StringTable.GetEntry122())))
            return JsonHelpers.SerializeAction(StringTable.GetEntry123(), StringTable.GetEntry114());
        return new WorkspaceActions().Dispatch(args, StringTable.GetEntry138());
    }

    /// <summary>Starts a run and polls until the evaluation completes or the timeout passes.</summary>
    private static (bool completed, string? error) RunAndWait(DynamoModel model, TimeSpan timeout)
    {
        // The event handler sets completed. It is attached before the run command is issued, so a
        // completion raised during ExecuteCommand is still seen.
        var completed = false;
        EventHandler<EvaluationCompletedEventArgs> onCompleted = (sender, e) => completed = true;
        model.EvaluationCompleted += onCompleted;
        try
        {
            model.ExecuteCommand(new DynamoModel.RunCancelCommand(false, false));
            var deadline = DateTime.UtcNow + timeout;
            // Polls every 50 ms until the flag flips or the deadline passes, so a 60-second
            // timeout allows about 1,200 checks. The calling thread is blocked for that whole
            // time.
            while (!completed && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            return (completed, null);
        }
        finally
        {
            // Detaching in finally stops handlers from piling up on the model across runs,
            // including when the command throws.
            model.EvaluationCompleted -= onCompleted;
        }
    }

    /// <summary>
    /// Returns the model from ModelHost.GetModel, typed as DynamoModel for the open and run paths.
    /// </summary>
    private static DynamoModel GetModel()
    {
        return ModelHost.GetModel();
    }
}
