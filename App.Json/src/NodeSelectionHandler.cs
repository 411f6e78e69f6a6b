/*
 * Creates a group element around chosen workspace nodes for one supported action, and reports the
 * outcome as JSON. The group type is not referenced directly: it is found by scanning the loaded
 * assemblies for a type with a matching name and namespace. That type is then constructed,
 * configured, filled with the nodes and added to the workspace, all through reflection. Most
 * reflective steps swallow their own failures. A missing type, a failed construction, or an
 * exception that escapes a helper reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Resources;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Newtonsoft.Json.Linq;

namespace App.Json;

/// <summary>
/// Wraps a list of workspace nodes in a new element created by reflection.
/// </summary>
internal sealed class NodeSelectionHandler
{
    /// <summary>
    /// Non-public members are included so private setters and methods can be reached, but static
    /// members are never found.
    /// </summary>
    private const BindingFlags MemberFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Executes the requested action.
    /// </summary>
    public string Execute(JObject request, string action)
    {
        string result;
        // Only one action is supported, and it is compared after lower-casing. Any other action
        // gets an error that includes the action as received.
        if (action.ToLowerInvariant() == StringTable.GetEntry57())
        {
            result = CreateGroup(request);
        }
        else
        {
            result = JsonHelpers.SerializeAction(
                StringTable.GetEntry58() + action + StringTable.GetEntry59(), action);
        }

        return result;
    }

    private static string CreateGroup(JObject request)
    {
        // The checks run in order: workspace, then an ids array, then a non-empty array, then at
        // least one resolved node. Each check has its own error.
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace == null)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        }

        var idsToken = request[StringTable.GetEntry61()];
        if (idsToken == null || idsToken.Type != JTokenType.Array)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry62(), StringTable.GetEntry57());
        }

        var ids = idsToken.Values<string>().ToList();
        if (ids.Count == 0)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry63(), StringTable.GetEntry57());
        }

        // Blank ids are skipped and unresolved ids are dropped without notice. For example, ["a","
        // ","b"] where only "a" exists yields one node. Duplicate ids are not merged, so the same
        // node can appear twice.
        var nodes = ids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => NodeHelpers.FindNode(workspace, id!, null))
            .Where(node => node != null)
            .Select(node => node!)
            .ToList();
        if (nodes.Count == 0)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry64(), StringTable.GetEntry57());
        }

        // The title falls back to a table default. The colour is optional and may stay null.
        var title = JsonHelpers.GetString(request, StringTable.GetEntry65()) ?? StringTable.GetEntry66();
        var colorHex = JsonHelpers.GetString(request, StringTable.GetEntry67());
        var (groupId, error) = CreateGroupElement(workspace, nodes, title, colorHex);
        // A null id means the element was not created. The error text falls back to a default when
        // no message was produced.
        if (groupId == null)
        {
            return JsonHelpers.Serialize(new
            {
                success = false,
                error = StringTable.GetEntry68() + (error ?? StringTable.GetEntry69()),
                title,
                nodeCount = nodes.Count
            });
        }

        // The workspace is flagged as modified only after a successful creation.
        NodeHelpers.MarkWorkspaceModified(workspace);
        return JsonHelpers.Serialize(new
        {
            success = true,
            groupId,
            title,
            nodeCount = nodes.Count,
            nodeIds = nodes.Select(node => node.GUID.ToString()).ToList(),
            message = $"{StringTable.GetEntry70()}{title}{StringTable.GetEntry71()}{nodes.Count}{StringTable.GetEntry72()}"
        });
    }

    private static (string? Id, string? Error) CreateGroupElement(WorkspaceModel workspace,
        List<NodeModel> nodes, string title, string? colorHex)
    {
        try
        {
            var groupType = FindGroupType();
            if (groupType == null)
            {
                return (null, StringTable.GetEntry73());
            }

            var group = CreateInstance(groupType, nodes);
            if (group == null)
            {
                return (null, StringTable.GetEntry74());
            }

            // The title is written under two property names. Whichever one the type lacks is
            // silently skipped.
            SetProperty(group, groupType, StringTable.GetEntry75(), title);
            SetProperty(group, groupType, StringTable.GetEntry76(), title);
            if (!string.IsNullOrWhiteSpace(colorHex))
            {
                SetProperty(group, groupType, StringTable.GetEntry77(), colorHex);
            }

            // The steps run in a fixed order: nodes are assigned, then two parameterless methods
            // are called, then the group is added to the workspace.
            AssignNodes(group, groupType, nodes);
            InvokeMethod(group, groupType, StringTable.GetEntry78());
            InvokeMethod(group, groupType, StringTable.GetEntry79());
            AddToWorkspace(workspace, group, groupType);

            // If neither id property yields a value, a new random GUID is returned, and that id is
            // not read from the group itself.
            var idValue = GetProperty(group, groupType, StringTable.GetEntry80())
                ?? GetProperty(group, groupType, StringTable.GetEntry81());
            var id = idValue?.ToString() ?? Guid.NewGuid().ToString();
            return (id, null);
        }
        catch (Exception exception)
        {
            // This catches exceptions that the helpers do not swallow. One example is an
            // AmbiguousMatchException from an overloaded method name in AddToWorkspace.
            return (null, exception.Message);
        }
    }

    private static Type? FindGroupType()
    {
        // The first matching type wins, in assembly load order.
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetAssemblyTypes)
            .FirstOrDefault(IsGroupType);
    }

    private static IEnumerable<Type> GetAssemblyTypes(Assembly assembly)
    {
        try
        {
            // An assembly whose types cannot be loaded contributes no types, instead of aborting
            // the whole scan.
            return assembly.GetTypes();
        }
        catch
        {
            return Array.Empty<Type>();
        }
    }

    private static bool IsGroupType(Type type)
    {
        // The type name must match exactly, including case. The namespace must contain one entry
        // or start with another, ignoring case. A null namespace never matches.
        if (type.Name != StringTable.GetEntry329())
        {
            return false;
        }

        return type.Namespace?.IndexOf(StringTable.GetEntry330(), StringComparison.OrdinalIgnoreCase) >= 0
            || (type.Namespace?.StartsWith(StringTable.GetEntry331(), StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static object? CreateInstance(Type type, List<NodeModel> nodes)
    {
        // Public constructors whose first parameter can take the node list are tried, fewest
        // parameters first. A constructor that throws is skipped in favour of the next one.
        var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
            .Where(AcceptsNodeList)
            .OrderBy(constructor => constructor.GetParameters().Length)
            .ToList();
        foreach (var constructor in constructors)
        {
            try
            {
                var arguments = BuildArguments(constructor, nodes);
                // The same list instance is passed in, so the group may keep a reference to the
                // caller's list.
                return constructor.Invoke(arguments);
            }
            catch
            {
            }
        }

        // If no candidate constructor succeeds, the parameterless constructor is used. If there is
        // none, the result is null.
        var defaultConstructor = type.GetConstructor(Type.EmptyTypes);
        return defaultConstructor?.Invoke(null);
    }

    private static bool AcceptsNodeList(ConstructorInfo constructor)
    {
        var parameters = constructor.GetParameters();
        // IsAssignableFrom lets through parameters typed as a base or interface of the list, such
        // as IEnumerable<NodeModel> or object.
        return parameters.Length >= 1
            && parameters[0].ParameterType.IsAssignableFrom(typeof(List<NodeModel>));
    }

    private static object?[] BuildArguments(ConstructorInfo constructor, List<NodeModel> nodes)
    {
        return constructor.GetParameters()
            .Select((parameter, index) => CreateArgument(parameter, index, nodes))
            .ToArray();
    }

    /// <summary>
    /// The first parameter always receives the nodes. Each later parameter takes its declared
    /// default first, then a zero-like value for its type. Any other reference type gets null.
    /// </summary>
    private static object? CreateArgument(ParameterInfo parameter, int index, List<NodeModel> nodes)
    {
        if (index == 0)
        {
            return nodes;
        }

        if (parameter.HasDefaultValue)
        {
            return parameter.DefaultValue;
        }

        if (parameter.ParameterType == typeof(string))
        {
            return string.Empty;
        }

        if (parameter.ParameterType == typeof(double))
        {
            return 0d;
        }

        if (parameter.ParameterType == typeof(bool))
        {
            return false;
        }

        if (parameter.ParameterType.IsValueType)
        {
            return Activator.CreateInstance(parameter.ParameterType);
        }

        if (parameter.ParameterType.IsGenericType)
        {
            // A generic parameter gets an empty array of its first type argument. For example,
            // IEnumerable<T> receives T[0]. If the parameter type cannot hold an array, Invoke
            // throws and the next constructor is tried.
            return Array.CreateInstance(
                parameter.ParameterType.GenericTypeArguments.FirstOrDefault() ?? typeof(object), 0);
        }

        return null;
    }

    private static void AssignNodes(object group, Type groupType, List<NodeModel> nodes)
    {
        // Three property names are tried in order, and the loop stops after the first successful
        // write. A missing, read-only or failing property moves on to the next name.
        foreach (var name in new[] { StringTable.GetEntry82(), StringTable.GetEntry83(), StringTable.GetEntry84() })
        {
            var property = groupType.GetProperty(name, MemberFlags);
            if (property != null && property.CanWrite)
            {
                try
                {
                    property.SetValue(group, nodes);
                }
                catch
                {
                    continue;
                }

                break;
            }
        }
    }

    private static void AddToWorkspace(WorkspaceModel workspace, object group, Type groupType)
    {
        // The first attempt looks for a method whose single parameter type is exactly the group
        // type.
        var addMethod = workspace.GetType().GetMethod(StringTable.GetEntry85(), MemberFlags,
            null, new[] { groupType }, null);
        if (addMethod != null)
        {
            addMethod.Invoke(workspace, new[] { group });
            return;
        }

        // The fallback fetches a collection property and calls a public method on it, looked up by
        // name alone. If either the property or the method is missing, the group is not added and
        // no error is reported.
        var collection = workspace.GetType().GetProperty(StringTable.GetEntry86(), MemberFlags)
            ?.GetValue(workspace);
        if (collection == null)
        {
            return;
        }

        collection.GetType().GetMethod(StringTable.GetEntry87())?.Invoke(collection, new[] { group });
    }

    private static void SetProperty(object target, Type type, string name, object value)
    {
        // A missing or read-only property is ignored. A setter exception, such as a type mismatch,
        // is swallowed.
        var property = type.GetProperty(name, MemberFlags);
        if (property != null && property.CanWrite)
        {
            try
            {
                property.SetValue(target, value);
            }
            catch
            {
            }
        }
    }

    private static object? GetProperty(object target, Type type, string name)
    {
        // Returns null when the property is missing or its getter throws.
        var property = type.GetProperty(name, MemberFlags);
        try
        {
            return property?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    private static void InvokeMethod(object target, Type type, string name)
    {
        // Only a parameterless overload is looked up. A missing method or an exception thrown
        // inside it is ignored.
        var method = type.GetMethod(name, MemberFlags, null, Type.EmptyTypes, null);
        try
        {
            method?.Invoke(target, null);
        }
        catch
        {
        }
    }
}
