/*
 * Exposes the live Grasshopper canvas to JSON commands. ExecuteAction lower-cases the action name
 * and routes the command object to one handler. Each handler reads its arguments through JsonArgs
 * and returns a serialized JSON string, either a success object or a JsonArgs.Failure message.
 * Every handler except list_components first fetches the active canvas document through GetDoc and
 * fails early when none is open; list_components reads the component server instead. Most handlers
 * that change wiring or membership then call NewSolution so the canvas recomputes, and Serialize
 * with GetParamPreview builds the object record shared by get_canvas, get_component and
 * get_cluster.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Tools for controlling the Grasshopper canvas.
    /// Manipulates the live Grasshopper document — adds components, connects wires,
    /// groups and clusters objects, and queries canvas state — in real time.
    /// </summary>
    internal sealed class CanvasService
    {
        // ------------------------------------------------------------------ //
        //  Dispatcher                                                         //
        // ------------------------------------------------------------------ //

        public string ExecuteAction(JObject cmd, string action)
        {
            // Lower-casing with the invariant culture makes the match case-insensitive, so
            // 'Get_Canvas' and 'GET_CANVAS' both reach GetCanvas; action must be non-null for this
            // call to run.
            switch (action.ToLowerInvariant())
            {
                case "get_canvas": return GetCanvas(cmd);
                case "get_component": return GetComponent(cmd);
                case "add_component": return AddComponent(cmd);
                case "delete_component": return DeleteComponent(cmd);
                case "connect": return Connect(cmd);
                case "disconnect": return Disconnect(cmd);
                case "create_group": return CreateGroup(cmd);
                case "list_components": return ListComponents(cmd);
                // The public action name 'solve' maps to ForceSolution; the four cluster actions
                // below each resolve an id to a GH_Cluster and its inner document before doing
                // their work.
                case "solve": return ForceSolution(cmd);
                case "create_cluster": return CreateCluster(cmd);
                case "explode_cluster": return ExplodeCluster(cmd);
                case "get_cluster": return GetCluster(cmd);
                case "add_to_cluster": return AddToCluster(cmd);
                default:
                    return JsonArgs.Failure(
                        $"CanvasService: unknown action '{action}'.", null);
            }
        }

        // ------------------------------------------------------------------ //
        //  Helpers                                                            //
        // ------------------------------------------------------------------ //

        private GH_Document GetDoc() => Instances.ActiveCanvas?.Document;

        /// <summary>
        /// Maps common misnamings to the actual Grasshopper component names.
        /// </summary>
        private static readonly Dictionary<string, string> TypeNameAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Math
                { "Integer Slider",          "Number Slider" },
                { "Int Slider",              "Number Slider" },
                { "Generic Data",            "Data" },
                { "Modulo",                  "Remainder" },
                { "Mod",                     "Remainder" },
                { "Ceiling",                 "Round" },
                { "Function",                "Evaluate" },

                // Sets
                { "ToString",                "Format" },
                { "String Format",           "Format" },
                { "Char",                    "Character" },

                // Vectors
                { "Point XYZ",               "Construct Point" },
                { "Make Point",              "Construct Point" },
                { "Decompose",               "Deconstruct" },
                { "Decompose Point",         "Deconstruct" },
                { "Reverse Vector",          "Reverse" },
                { "Flip Vector",             "Reverse" },
                { "Deconstruct Vector",      "Deconstruct Vector" },

                // Curves
                { "Line 2Pt",                "Line" },
                { "Smooth Curve",            "Smooth" },
                { "Curve Length",            "Length" },
                { "Curve|Curve",             "Curve | Curve" },
                { "CurveCurve",              "Curve | Curve" },
                { "Curve|Self",              "Curve | Self" },
                { "Curve|Line",              "Curve | Line" },
                { "Curve|Plane",             "Curve | Plane" },
                { "Line|Plane",              "Line | Plane" },

                // Surfaces
                { "Chamfer",                 "Fillet" },
                { "Join Breps",              "Brep Join" },
                { "Merge Brep",              "Merge Faces" },
                { "Surface CP",              "Surface Closest Point" },
                { "Thicken",                 "Offset Surface" },
                { "Fragile Brep",            "Brep" },
                { "Brep|Line",               "Brep | Line" },
                { "Brep|Plane",              "Brep | Plane" },
                { "Brep|Curve",              "Brep | Curve" },
                { "Brep|Brep",               "Brep | Brep" },

                // Mesh
                { "Mesh Cylinder",           "Mesh Pipe" },
                { "Mesh Cone",               "Mesh Cone" },
                { "Mesh Torus",              "Mesh Torus" },
                { "Mesh from Points",        "Construct Mesh" },
                { "Vertex Normals",          "Mesh Normals" },
                { "Face Normals",            "Face Normals" },
                { "Mesh Explode",            "Deconstruct Mesh" },
                { "Unify Mesh Normals",      "Unify" },
                { "Compact Mesh",            "Weld" },
                { "Mesh Faces",              "Deconstruct Mesh" },
                { "Mesh Vertices",           "Deconstruct Mesh" },
                { "Mesh from Brep",          "Mesh Brep" },
                { "Brep from Mesh",          "Mesh to Brep" },
                { "Dual",                    "Mesh Shadow" },
                { "Mesh|Mesh",               "Mesh | Mesh" },
                { "Mesh|Plane",              "Mesh | Plane" },
                { "Mesh|Ray",                "Mesh Ray" },

                // Analysis
                { "Contour ex",              "Contour" },

                // Spatial Transform
                { "Array Linear",            "Linear Array" },
                { "Array 2D",                "Grid Linear" },
                { "Array Polar",             "Polar Array" },
                { "Array by Curve",          "Curve Array" },

                // Color
                { "Colour ARGB",             "Colour" },
                { "Colour HSB",              "Colour HSL" },
                { "Mesh Colour by Face",     "Mesh Colour" },
                { "Label",                   "Text Tag" },
                { "Enrich Curve",            "Custom Preview" },
                { "Enrich Point",            "Custom Preview" },
                { "Bounding Box Oriented",   "Oriented Bounding Box" },

                // Curve utilities
                { "Evaluate Mesh",           "Mesh Eval" },
                { "Point In Brep Group",     "Point In Brep" },
                { "Point On Surface",        "Evaluate Surface" },
                { "Closest Curve Point",     "Curve Closest Point" },
                { "Curve Deviation",         "Curve Deviation" },

                // Topology (expose edges/faces on Brep)
                { "Topology Edges",          "Brep Edges" },
                { "Topology Faces",          "Deconstruct Brep" },
            };

        /// <summary>
        /// Serialises a document object to a JSON-friendly object.
        /// </summary>
        private static object Serialize(IGH_DocumentObject obj)
        {
            // Only components get input and output lists; a bare parameter, group or other object
            // fails the as-cast and is serialized with both lists empty.
            var component = obj as IGH_Component;
            var inputList = new List<object>();
            var outputList = new List<object>();

            if (component != null)
            {
                foreach (var param in component.Params.Input)
                {
                    // Only the first source is reported even when several wires feed the input,
                    // and the id is that of the source's top-level owner, so a component output
                    // resolves to its component rather than to the output parameter.
                    string srcComponentGuid = param.Sources.Count > 0
                        ? param.Sources[0].Attributes?.GetTopLevel?.DocObject?.InstanceGuid.ToString()
                        : null;
                    // The source is encoded as '<ownerId>:<paramName>', for example
                    // '<ownerId>:Result'; if the owner lookup yielded null the concatenation still
                    // gives ':Result', because a null string concatenates as empty.
                    string srcName = param.Sources.Count > 0
                        ? srcComponentGuid + ":" + param.Sources[0].Name
                        : null;

                    // volatileCount is the number of items the input currently holds from the last
                    // solution, which lets callers see whether data actually arrived.
                    inputList.Add(new
                    {
                        name = param.Name,
                        nickname = param.NickName,
                        source = srcName,
                        volatileCount = param.VolatileDataCount,
                    });
                }

                foreach (var param in component.Params.Output)
                {
                    // Outputs carry a single preview value rather than their full data tree; see
                    // GetParamPreview for which item is chosen.
                    object preview = GetParamPreview(param);
                    outputList.Add(new
                    {
                        name = param.Name,
                        nickname = param.NickName,
                        value = preview,
                    });
                }
            }

            // Objects without attributes fall back to (0, 0); the int casts below truncate toward
            // zero, so a pivot of (120.8, -40.6) is reported as (120, -40).
            var pivot = obj.Attributes?.Pivot ?? PointF.Empty;

            // Objects that are not IGH_ActiveObject, such as groups, end the null-conditional
            // chain early, so both lists become empty and hasWarnings and hasErrors read false.
            var warnings = (obj as IGH_ActiveObject)?.RuntimeMessages(GH_RuntimeMessageLevel.Warning)?.ToList()
                           ?? new List<string>();
            var errors = (obj as IGH_ActiveObject)?.RuntimeMessages(GH_RuntimeMessageLevel.Error)?.ToList()
                         ?? new List<string>();

            // kind is the runtime type name of the object, which tells the caller whether it is a
            // component, a parameter or something else.
            return new
            {
                id = obj.InstanceGuid.ToString(),
                kind = obj.GetType().Name,
                nickname = obj.NickName,
                name = obj.Name,
                pivotX = (int)pivot.X,
                pivotY = (int)pivot.Y,
                inputs = inputList,
                outputs = outputList,
                hasWarnings = warnings.Count > 0,
                hasErrors = errors.Count > 0,
                warnings,
                errors,
            };
        }

        /// <summary>
        /// Returns the text of the first item in the first branch, or null when there is no data,
        /// the item is not goo, or reading fails.
        /// </summary>
        private static object GetParamPreview(IGH_Param param)
        {
            // Any exception while reading the data is swallowed and treated as no preview, so one
            // unreadable parameter does not abort serialization of the whole canvas.
            try
            {
                // An empty parameter returns before VolatileData is touched.
                if (param.VolatileDataCount == 0) return null;
                var data = param.VolatileData;
                // Only the first path of the data tree is inspected; items in later branches never
                // appear in the preview.
                var firstPath = data.Paths.FirstOrDefault();
                if (firstPath == null) return null;
                var branch = data.get_Branch(firstPath);
                if (branch == null || branch.Count == 0) return null;
                // Items that do not implement IGH_Goo produce null rather than their own ToString
                // text.
                var first = branch[0] as IGH_Goo;
                return first?.ToString();
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------ //
        //  Actions                                                           //
        // ------------------------------------------------------------------ //

        private string GetCanvas(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document. Open a definition or create a new canvas.", null);

            // groupFilter is a case-insensitive substring of a group's nickname; when it is set,
            // only objects belonging to a matching group are returned.
            string groupFilter = JsonArgs.GetString(cmd, "groupFilter");

            var _ = JsonArgs.GetBool(cmd, "includeValues", true);

            var objects = doc.Objects.ToList();

            if (!string.IsNullOrEmpty(groupFilter))
            {
                // Several groups can match at once, for example filter 'wall' matches both 'Walls'
                // and 'Curtain Wall'; their member ids are merged below.
                var matchingGroups = doc.Objects
                    .OfType<GH_Group>()
                    .Where(g => g.NickName.IndexOf(groupFilter, StringComparison.OrdinalIgnoreCase) >= 0);

                // The hash set merges member ids from all matching groups, so an object in two
                // matching groups still appears once, and gives constant-time lookups for the
                // filter.
                var groupIds = matchingGroups
                    .SelectMany(g => g.ObjectIDs)
                    .ToHashSet();

                objects = objects.Where(o => groupIds.Contains(o.InstanceGuid)).ToList();
            }

            // Groups are left out of the component list whether or not a filter was given, and are
            // reported separately below.
            var components = objects
                .Where(o => !(o is GH_Group))
                .Select(o => Serialize(o))
                .ToList();

            // The group list is built from the whole document, not from the filtered objects, so a
            // filtered call still lists every group and its member ids.
            var groups = doc.Objects
                .OfType<GH_Group>()
                .Select(g => new
                {
                    id = g.InstanceGuid.ToString(),
                    nickname = g.NickName,
                    members = g.ObjectIDs.Select(gid => gid.ToString()).ToList()
                })
                .ToList();

            // componentCount counts the filtered, non-group objects, not every object in the
            // document.
            return JsonArgs.Serialize(new
            {
                success = true,
                componentCount = components.Count,
                components = components,
                groups = groups,
                filePath = doc.FilePath
            });
        }

        /// <summary>
        /// Looks up one object by instance id and returns the same record Serialize builds for
        /// get_canvas; the id must be present and parse as a GUID before the document is searched.
        /// </summary>
        private string GetComponent(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string id = JsonArgs.GetString(cmd, "id");
            if (string.IsNullOrEmpty(id))
                return JsonArgs.Failure("'id' is required.", null);

            if (!Guid.TryParse(id, out var guid))
                return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);

            if (obj == null)
                return JsonArgs.Failure($"Component '{id}' not found.", null);

            return JsonArgs.Serialize(new
            {
                success = true,
                component = Serialize(obj),
            });
        }

        /// <summary>
        /// Creates a new canvas object from a loosely matched type name, places it at the requested
        /// pivot, optionally renames it, and triggers a solution.
        /// </summary>
        private string AddComponent(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string typeName = JsonArgs.GetString(cmd, "typeName");
            if (string.IsNullOrEmpty(typeName))
                return JsonArgs.Failure("'typeName' is required.", null);

            // Apply alias remapping (e.g. "Integer Slider" → "Number Slider")
            typeName = TypeNameAliases.TryGetValue(typeName, out var resolved) ? resolved : typeName;

            // x and y are optional and default to 100 independently, so sending only x = 300
            // places the object at (300, 100).
            double? posX = JsonArgs.GetDouble(cmd, "x");
            double? posY = JsonArgs.GetDouble(cmd, "y");
            double x = posX ?? 100;
            double y = posY ?? 100;
            string canvasNickname = JsonArgs.GetString(cmd, "nickname");

            // Case-insensitive lookup via proxy enumeration
            // Priority: exact > contains (prefer non-obsolete)
            IGH_ObjectProxy found = null;
            // bestScore starts below the lowest possible score of 0, so the first matching proxy
            // is always taken.
            int bestScore = -1;
            // Every proxy is scanned with no early exit, but a later candidate only replaces the
            // current one with a strictly higher score, so among equal scores the first one
            // enumerated is kept.
            foreach (var p in Instances.ComponentServer.ObjectProxies)
            {
                // The contains test runs only when the exact test fails, so at most one of the two
                // flags is true for a proxy.
                bool exactMatch = string.Equals(p.Desc.Name, typeName, StringComparison.OrdinalIgnoreCase);
                bool containsMatch = !exactMatch && p.Desc.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!exactMatch && !containsMatch) continue;

                // Score: exact match beats contains; non-obsolete beats obsolete
                bool isObsolete = p.Desc.Name.IndexOf("OBSOLETE", StringComparison.OrdinalIgnoreCase) >= 0 || p.Obsolete;
                // Scores run from 0 to 3: exact non-obsolete 3, exact obsolete 2, contains
                // non-obsolete 1, contains obsolete 0; for 'Line', a proxy named exactly 'Line'
                // scores 3 and beats 'Line | Plane', which scores 1.
                int score = (exactMatch ? 2 : 0) + (!isObsolete ? 1 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    found = p;
                }
            }

            if (found == null)
                return JsonArgs.Failure($"No component type matching '{typeName}' found in the component server.", null);

            var proxy = found;
            // CreateInstance can return null, which is reported as a failure naming the resolved
            // type name.
            var obj = proxy.CreateInstance();
            if (obj == null)
                return JsonArgs.Failure($"Failed to create instance of '{typeName}'.", null);

            // Attributes are created before the pivot is assigned, because the next line writes
            // through obj.Attributes.
            obj.CreateAttributes();
            // The double coordinates are narrowed to float for PointF.
            obj.Attributes.Pivot = new PointF((float)x, (float)y);

            if (!string.IsNullOrEmpty(canvasNickname))
                obj.NickName = canvasNickname;

            doc.AddObject(obj, false, int.MaxValue);
            // NewSolution(false) recomputes without first expiring every object, unlike the
            // default used by ForceSolution.
            doc.NewSolution(false);

            // name is the created object's own name, which may differ from the requested typeName
            // after alias remapping and substring matching.
            return JsonArgs.Serialize(new
            {
                success = true,
                id = obj.InstanceGuid.ToString(),
                kind = obj.GetType().Name,
                name = obj.Name,
                message = $"Added '{obj.Name}' to canvas."
            });
        }

        /// <summary>
        /// Removes one object by instance id and recomputes; the argument checks follow the same
        /// order as GetComponent.
        /// </summary>
        private string DeleteComponent(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string id = JsonArgs.GetString(cmd, "id");
            if (string.IsNullOrEmpty(id))
                return JsonArgs.Failure("'id' is required.", null);

            if (!Guid.TryParse(id, out var guid))
                return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);

            if (obj == null)
                return JsonArgs.Failure($"Component '{id}' not found.", null);

            // The name is read before removal so the message can still cite it afterwards.
            string name = obj.Name;
            doc.RemoveObject(obj, false);
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                message = $"Deleted '{name}' from canvas.",
            });
        }

        /// <summary>
        /// Adds a wire from a source output to a target input; each end is either a component,
        /// resolved through a named parameter, or a standalone parameter used directly.
        /// </summary>
        private string Connect(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string sourceId = JsonArgs.GetString(cmd, "sourceId");
            string sourceParam = JsonArgs.GetString(cmd, "sourceParam");
            string targetId = JsonArgs.GetString(cmd, "targetId");
            string targetParam = JsonArgs.GetString(cmd, "targetParam");

            if (string.IsNullOrEmpty(sourceId) || string.IsNullOrEmpty(targetId))
                return JsonArgs.Failure("'sourceId' and 'targetId' are required.", null);

            // All four arguments are required, even when an end is a standalone parameter and its
            // parameter name is not used for lookup.
            if (string.IsNullOrEmpty(sourceParam) || string.IsNullOrEmpty(targetParam))
                return JsonArgs.Failure(
                    "'sourceParam' and 'targetParam' are required.", null);

            if (!Guid.TryParse(sourceId, out var sourceGuid))
                return JsonArgs.Failure($"Invalid sourceId: '{sourceId}'.", null);

            if (!Guid.TryParse(targetId, out var targetGuid))
                return JsonArgs.Failure($"Invalid targetId: '{targetId}'.", null);

            // Both objects are looked up before either is checked, so when both are missing the
            // source failure is the one returned.
            var sourceObj = doc.FindObject(sourceGuid, true);

            var targetObj = doc.FindObject(targetGuid, true);

            if (sourceObj == null) return JsonArgs.Failure($"Source '{sourceId}' not found.", null);
            if (targetObj == null) return JsonArgs.Failure($"Target '{targetId}' not found.", null);

            // Find output parameter on source
            IGH_Param sourceParamObj = null;
            if (sourceObj is IGH_Component srcComp)
            {
                // Matching accepts either the parameter's full name or its nickname,
                // case-insensitively, and takes the first output that fits.
                sourceParamObj = srcComp.Params.Output
                    .FirstOrDefault(p => string.Equals(p.Name, sourceParam, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(p.NickName, sourceParam, StringComparison.OrdinalIgnoreCase));
                // The failure lists the available output names, not nicknames, so the caller can
                // retry with a valid one.
                if (sourceParamObj == null)
                    return JsonArgs.Failure($"Output '{sourceParam}' not found on '{srcComp.Name}'. Available: {string.Join(", ", srcComp.Params.Output.Select(p => p.Name))}", null);
            }
            else if (sourceObj is IGH_Param srcParam)
            {
                sourceParamObj = srcParam; // param as source
            }
            else
            {
                return JsonArgs.Failure($"Source '{sourceObj.Name}' is not a component or parameter.", null);
            }

            // Find input parameter on target
            IGH_Param targetParamObj = null;
            if (targetObj is IGH_Component tgtComp)
            {
                targetParamObj = tgtComp.Params.Input
                    .FirstOrDefault(p => string.Equals(p.Name, targetParam, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(p.NickName, targetParam, StringComparison.OrdinalIgnoreCase));
                if (targetParamObj == null)
                    return JsonArgs.Failure($"Input '{targetParam}' not found on '{tgtComp.Name}'. Available: {string.Join(", ", tgtComp.Params.Input.Select(p => p.Name))}", null);
            }
            else if (targetObj is IGH_Param tgtParam)
            {
                targetParamObj = tgtParam; // param as target
            }
            else
            {
                return JsonArgs.Failure($"Target '{targetObj.Name}' is not a component or parameter.", null);
            }

            // AddSource adds to the input's existing sources rather than replacing them, so
            // connecting a second source leaves the input with two wires.
            targetParamObj.AddSource(sourceParamObj);
            // CollectData gathers data from the sources into the target before the solution runs.
            targetParamObj.CollectData();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                message = $"Connected '{sourceObj.NickName}:{sourceParamObj.Name}' → '{targetObj.NickName}:{targetParamObj.Name}'.",
            });
        }

        /// <summary>
        /// Removes wires into one input: either only the one from a given source object or, without
        /// a usable sourceId, every source of that input.
        /// </summary>
        private string Disconnect(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string targetId = JsonArgs.GetString(cmd, "targetId");
            string targetParam = JsonArgs.GetString(cmd, "targetParam");
            // sourceId is optional here, unlike in Connect.
            string sourceId = JsonArgs.GetString(cmd, "sourceId");

            if (string.IsNullOrEmpty(targetId))
                return JsonArgs.Failure("'targetId' is required.", null);
            if (string.IsNullOrEmpty(targetParam))
                return JsonArgs.Failure("'targetParam' is required.", null);

            if (!Guid.TryParse(targetId, out var targetGuid))
                return JsonArgs.Failure($"Invalid targetId: '{targetId}'.", null);

            var targetObj = doc.FindObject(targetGuid, true);

            if (targetObj == null)
                return JsonArgs.Failure($"Target '{targetId}' not found.", null);

            // Find the input param on target
            IGH_Param inputParam = null;
            if (targetObj is IGH_Component tgtComp)
            {
                inputParam = tgtComp.Params.Input
                    .FirstOrDefault(p => string.Equals(p.Name, targetParam, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(p.NickName, targetParam, StringComparison.OrdinalIgnoreCase));
                if (inputParam == null)
                    return JsonArgs.Failure($"Input '{targetParam}' not found on '{tgtComp.Name}'. Available: {string.Join(", ", tgtComp.Params.Input.Select(p => p.Name))}", null);
            }
            else if (targetObj is IGH_Param tgtParam)
            {
                inputParam = tgtParam; // param as target
            }
            else
            {
                return JsonArgs.Failure($"Target '{targetObj.Name}' is not a component or parameter.", null);
            }

            // An unparseable sourceId does not fail the call; it falls to the else branch and
            // clears every source, the same as omitting it.
            if (!string.IsNullOrEmpty(sourceId) && Guid.TryParse(sourceId, out var sourceGuid))
            {
                // Disconnect only this specific source
                var sourceObj = doc.FindObject(sourceGuid, true);

                IGH_Param sourceParamToRemove = null;
                if (sourceObj is IGH_Component srcComp)
                {
                    // For a component source, the first of its outputs that currently feeds this
                    // input is chosen, so if two of its outputs feed the input, one call removes
                    // only one wire.
                    sourceParamToRemove = srcComp.Params.Output
                        .FirstOrDefault(o => inputParam.Sources.Any(s => s.InstanceGuid == o.InstanceGuid));
                }
                else if (sourceObj is IGH_Param srcParam && inputParam.Sources.Any(s => s.InstanceGuid == srcParam.InstanceGuid))
                {
                    sourceParamToRemove = srcParam;
                }

                // When the given source is not found or does not feed this input, nothing is
                // removed, yet the call still reports success.
                if (sourceParamToRemove != null)
                    inputParam.RemoveSource(sourceParamToRemove);
            }
            else
            {
                // Remove all sources
                inputParam.RemoveAllSources();
            }

            // Recomputation runs on every path, including the one where nothing was removed.
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                message = $"Disconnected input '{targetParam}' on '{targetObj.NickName}'.",
            });
        }

        /// <summary>
        /// Wraps existing objects in a new, optionally coloured group; the group is added without
        /// starting a solution.
        /// </summary>
        private string CreateGroup(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string name = JsonArgs.GetString(cmd, "name") ?? "Group";
            string[] componentIds = JsonArgs.GetStringArray(cmd, "componentIds");
            string color = JsonArgs.GetString(cmd, "color");

            // An empty id list fails before anything is created.
            if (componentIds.Length == 0)
                return JsonArgs.Failure("'componentIds' must have at least one entry.", null);

            var group = new GH_Group { NickName = name };

            if (!string.IsNullOrEmpty(color))
            {
                try
                {
                    var c = ColorTranslator.FromHtml(color);
                    // The parsed colour keeps its RGB but gets alpha 80 out of 255, so '#FF0000'
                    // becomes a translucent red (80, 255, 0, 0); any parse exception leaves the
                    // default group colour.
                    group.Colour = Color.FromArgb(80, c.R, c.G, c.B);
                }
                catch { /* invalid color — skip */ }
            }

            // Ids that fail to parse are skipped silently, and parsed ids are added without
            // checking that the document holds such an object.
            foreach (string idStr in componentIds)
            {
                if (Guid.TryParse(idStr, out var guid))
                    group.AddObject(guid);
            }

            doc.AddObject(group, false, int.MaxValue);

            // The count in the message is the length of the requested list, so skipped entries are
            // still counted.
            return JsonArgs.Serialize(new
            {
                success = true,
                id = group.InstanceGuid.ToString(),
                message = $"Created group '{name}' with {componentIds.Length} component(s).",
            });
        }

        /// <summary>
        /// Searches the installed component types through the component server rather than the
        /// canvas, so it needs no open document.
        /// </summary>
        private string ListComponents(JObject cmd)
        {
            string query = JsonArgs.GetString(cmd, "query");
            string category = JsonArgs.GetString(cmd, "category");
            bool includeObsolete = JsonArgs.GetBool(cmd, "includeObsolete", false);
            // maxResults defaults to 200.
            int maxResults = JsonArgs.GetInt(cmd, "maxResults") ?? 200;

            var results = new List<object>();
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                // Obsolete types are skipped unless includeObsolete is true; this uses only the
                // proxy's Obsolete flag, not the name test that AddComponent also applies.
                if (proxy.Obsolete && !includeObsolete) continue;
                // category must equal the proxy's category apart from case; it is not a substring
                // test like query.
                if (!string.IsNullOrEmpty(category) && !string.Equals(proxy.Desc.Category, category, StringComparison.OrdinalIgnoreCase))
                    continue;

                // query is a case-insensitive substring of the name, nickname and description
                // joined by spaces, so 'slider' finds any type mentioning it in any of the three.
                if (!string.IsNullOrEmpty(query)
                    && (proxy.Desc.Name + " " + proxy.Desc.NickName + " " + proxy.Desc.Description)
                        .IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                results.Add(new
                {
                    name = proxy.Desc.Name,
                    nickname = proxy.Desc.NickName,
                    description = proxy.Desc.Description,
                    category = proxy.Desc.Category,
                    subCategory = proxy.Desc.SubCategory,
                    guid = proxy.Guid.ToString(),
                    obsolete = proxy.Obsolete,
                });

                // The cap is checked after each add, so a positive maxResults collects at most
                // that many entries, while a value of 0 or below still lets the first match
                // through.
                if (results.Count >= maxResults) break;
            }

            // truncated is a message whenever the count equals the cap and null otherwise, so
            // exactly 200 matches under the default cap also report truncation even when no more
            // exist.
            return JsonArgs.Serialize(new
            {
                success = true,
                count = results.Count,
                components = results,
                truncated = results.Count == maxResults
                    ? $"Results capped at {maxResults}; narrow 'query'/'category' for more specific results."
                    : null,
            });
        }

        /// <summary>
        /// Runs a solution on demand and reports which active objects ended up in an error state.
        /// </summary>
        private string ForceSolution(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            // expireAll defaults to true, so by default every object is expired and recomputed,
            // not only those already expired.
            bool expireAll = JsonArgs.GetBool(cmd, "expireAll", true);
            doc.NewSolution(expireAll);

            // Only objects whose overall message level is Error are listed, each with its error
            // messages; warnings are not reported here.
            var errors = doc.Objects
                .OfType<IGH_ActiveObject>()
                .Where(c => c.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
                .Select(c => new { id = c.InstanceGuid.ToString(), nickname = c.NickName, messages = c.RuntimeMessages(GH_RuntimeMessageLevel.Error).ToList() })
                .ToList();

            return JsonArgs.Serialize(new
            {
                success = true,
                errorCount = errors.Count,
                errors,
                message = errors.Count > 0 ? $"Solved with {errors.Count} component(s) in error." : "Solved with no errors.",
            });
        }

        // ------------------------------------------------------------------ //
        //  Cluster tools                                                      //
        // ------------------------------------------------------------------ //

        private string CreateCluster(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            // Coordinates here are integers defaulting to (200, 200), unlike add_component's
            // doubles defaulting to (100, 100).
            int x = JsonArgs.GetInt(cmd, "x") ?? 200;
            int y = JsonArgs.GetInt(cmd, "y") ?? 200;
            string nickname = JsonArgs.GetString(cmd, "nickname") ?? "Cluster";

            // The cluster starts empty; add_to_cluster moves objects into it afterwards.
            var cluster = new GH_Cluster { NickName = nickname };
            // The pivot is set only after the cluster is added and only if attributes exist;
            // otherwise its position is left unset.
            doc.AddObject(cluster, false, int.MaxValue);

            // Position the cluster
            if (cluster.Attributes != null)
                cluster.Attributes.Pivot = new PointF(x, y);

            return JsonArgs.Serialize(new
            {
                success = true,
                id = cluster.InstanceGuid.ToString(),
                message = $"Created empty cluster '{nickname}'.",
            });
        }

        /// <summary>
        /// Moves every object out of a cluster's inner document onto the main canvas, then deletes
        /// the cluster itself and recomputes.
        /// </summary>
        private string ExplodeCluster(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string id = JsonArgs.GetString(cmd, "id");
            if (string.IsNullOrEmpty(id))
                return JsonArgs.Failure("'id' is required.", null);
            if (!Guid.TryParse(id, out var guid))
                return JsonArgs.Failure($"Invalid id: '{id}'.", null);

            var obj = doc.FindObject(guid, true);

            // A missing id and a non-cluster object produce the same failure, since a null object
            // also fails the type test.
            if (!(obj is GH_Cluster cluster))
                return JsonArgs.Failure($"Object '{id}' is not a cluster.", null);

            // Get inner document
            var innerDoc = cluster.Document(string.Empty);

            // With no inner document there is nothing to move, so the call fails and leaves the
            // cluster in place.
            if (innerDoc == null)
                return JsonArgs.Failure("Cluster has no inner document.", null);

            // moved counts every non-null inner object, parameters included, not only components.
            int moved = 0;
            // Move all objects from inner doc to main canvas
            var innerObjects = innerDoc.Objects.ToList();
            // The loop runs over a copied list because it removes objects from innerDoc as it
            // goes, and changing a collection while enumerating it directly would throw.
            foreach (var innerObj in innerObjects)
            {
                if (innerObj == null) continue;
                // Each object is removed from the inner document before it is added to the main
                // one, so it is never listed in both.
                innerDoc.RemoveObject(innerObj, false);
                doc.AddObject(innerObj, false, int.MaxValue);
                moved++;
            }

            // Remove the cluster shell
            doc.RemoveObject(obj, true);
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                movedComponents = moved,
                message = $"Cluster exploded — {moved} component(s) restored to canvas.",
            });
        }

        /// <summary>
        /// Read-only counterpart of explode_cluster: serializes a cluster's inner objects with the
        /// same record shape as get_canvas, without changing either document.
        /// </summary>
        private string GetCluster(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string id = JsonArgs.GetString(cmd, "id");
            if (string.IsNullOrEmpty(id))
                return JsonArgs.Failure("'id' is required.", null);
            if (!Guid.TryParse(id, out var guid))
                return JsonArgs.Failure($"Invalid id: '{id}'.", null);

            var obj = doc.FindObject(guid, true);

            if (!(obj is GH_Cluster cluster))
                return JsonArgs.Failure($"Object '{id}' is not a cluster.", null);

            var innerDoc = cluster.Document(string.Empty);

            if (innerDoc == null)
                return JsonArgs.Failure("Cluster has no inner document.", null);

            // Null entries are filtered out before Serialize, which reads members of its argument
            // without a null check.
            var components = innerDoc.Objects
                .Where(o => o != null)
                .Select(Serialize)
                .ToList();

            // clusterId echoes the caller's string as given rather than the cluster's formatted
            // GUID.
            return JsonArgs.Serialize(new
            {
                success = true,
                clusterId = id,
                nickname = cluster.NickName,
                componentCount = components.Count,
                components,
            });
        }

        /// <summary>
        /// Moves existing canvas objects into a cluster's inner document, the reverse of
        /// explode_cluster.
        /// </summary>
        private string AddToCluster(JObject cmd)
        {
            var doc = GetDoc();
            if (doc == null)
                return JsonArgs.Failure("No active Grasshopper document.", null);

            string clusterId = JsonArgs.GetString(cmd, "clusterId");
            string[] componentIds = JsonArgs.GetStringArray(cmd, "componentIds");

            // Checks run in this order: clusterId present, at least one component id, then
            // clusterId parses as a GUID.
            if (string.IsNullOrEmpty(clusterId))
                return JsonArgs.Failure("'clusterId' is required.", null);
            if (componentIds.Length == 0)
                return JsonArgs.Failure("'componentIds' must have at least one entry.", null);
            if (!Guid.TryParse(clusterId, out var clusterGuid))
                return JsonArgs.Failure($"Invalid clusterId: '{clusterId}'.", null);

            var obj = doc.FindObject(clusterGuid, true);

            if (!(obj is GH_Cluster cluster))
                return JsonArgs.Failure($"Object '{clusterId}' is not a cluster.", null);

            var innerDoc = cluster.Document(string.Empty);

            if (innerDoc == null)
                return JsonArgs.Failure("Cluster has no inner document.", null);

            int added = 0;
            // Entries that do not parse or do not resolve are skipped without failing the call.
            foreach (var idStr in componentIds)
            {
                if (!Guid.TryParse(idStr, out var compGuid)) continue;
                var comp = doc.FindObject(compGuid, true);

                // A repeated id is moved only once, because after the first pass removes it from
                // doc the second lookup finds nothing; for ids ['A', 'A', 'bad'], added ends at 1.
                if (comp != null && comp != cluster) // don't add the cluster to itself
                {
                    // The object leaves the main document before joining the inner one, so it is
                    // never listed in both.
                    doc.RemoveObject(comp, false);
                    innerDoc.AddObject(comp, false, int.MaxValue);
                    added++;
                }
            }

            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                added,
                message = $"Added {added} component(s) to cluster '{cluster.NickName}'.",
            });
        }
    }
}
