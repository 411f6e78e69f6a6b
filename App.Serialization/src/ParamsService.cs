using System;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Service for setting and reading parameter values in the Grasshopper document.
    /// </summary>
    internal sealed class ParamsService
    {
        /// <summary>Processes a parameters request.</summary>
        public string Execute(JObject parameters, string action)
        {
            // The action is matched case-insensitively, so "Set_Slider" routes the same as
            // "set_slider".
            switch (action.ToLowerInvariant())
            {
                case "set_slider":
                    return SetSlider(parameters);
                case "set_panel":
                    return SetPanel(parameters);
                case "set_input_value":
                    return SetInputValue(parameters);
                case "get_input_value":
                    return GetInputValue(parameters);
                default:
                    return JsonArgs.Failure($"ParamsService: unknown action '{action}'.", null);
            }
        }

        /// <summary>Gets the active document.</summary>
        private GH_Document? GetActiveDocument() => Instances.ActiveCanvas?.Document;

        /// <summary>Sets the value of a Number Slider component.
        /// Parameters: id (GUID string), value (number), min (number, optional), max (number, optional),
        /// decimals (int, optional).
        /// After SetSliderValue we always trigger document.NewSolution() so downstream
        /// components recompute. Returns the actual slider value after clamping.</summary>
        private string SetSlider(JObject parameters)
        {
            var doc = GetActiveDocument();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.", null);

            string? id = JsonArgs.GetString(parameters, "id");

            if (string.IsNullOrEmpty(id)) return JsonArgs.Failure("'id' is required.", null);
            if (!Guid.TryParse(id, out Guid guid))
                return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);
            if (obj == null) return JsonArgs.Failure($"Component '{id}' not found.", null);
            // Only a Number Slider gets past here; any other object is refused and its runtime
            // type name is reported.
            if (!(obj is GH_NumberSlider slider))
                return JsonArgs.Failure($"Component '{id}' is not a Number Slider (it is '{obj.GetType().Name}').", null);

            double? value = JsonArgs.GetDouble(parameters, "value");
            double? min = JsonArgs.GetDouble(parameters, "min");
            double? max = JsonArgs.GetDouble(parameters, "max");
            int? decimals = JsonArgs.GetInt(parameters, "decimals");

            if (!value.HasValue)
                return JsonArgs.Failure("'value' is required.", null);

            // Apply min / max / decimals if supplied. These affect the slider's range BEFORE we
            // set the value, so SetSliderValue clamps to the right new range.
            if (min.HasValue)     slider.Slider.Minimum     = (decimal)min.Value;
            // Each cast to decimal throws OverflowException for NaN, infinity or values beyond
            // decimal's range.
            if (max.HasValue)     slider.Slider.Maximum     = (decimal)max.Value;
            if (decimals.HasValue) slider.Slider.DecimalPlaces = decimals.Value;

            // The response reads CurrentValue back instead of echoing the request, so it shows any
            // clamping. For example, with min 0, max 10 and value 15, the reported value is 10.
            slider.SetSliderValue((decimal)value.Value);
            doc.NewSolution(false);  // recompute so downstream components see the new value

            return JsonArgs.Serialize(new
            {
                ok = true,
                id,
                value = (double)slider.CurrentValue,
                message = $"Slider '{slider.NickName}' set to {slider.CurrentValue}.",
            });
        }

        /// <summary>Sets the value of a Panel component.
        /// Parameters: id (GUID string), text (string).</summary>
        private string SetPanel(JObject parameters)
        {
            var doc = GetActiveDocument();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.", null);

            string? id = JsonArgs.GetString(parameters, "id");
            string? text = JsonArgs.GetString(parameters, "text");

            if (string.IsNullOrEmpty(id)) return JsonArgs.Failure("'id' is required.", null);
            // Only null is refused. An empty string is accepted, so a panel can be cleared.
            if (text == null) return JsonArgs.Failure("'text' is required.", null);
            if (!Guid.TryParse(id, out Guid guid))
                return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);
            if (obj == null) return JsonArgs.Failure($"Component '{id}' not found.", null);
            if (!(obj is GH_Panel panel))
                return JsonArgs.Failure($"Component '{id}' is not a Panel (it is '{obj.GetType().Name}').", null);

            panel.SetUserText(text);
            doc.NewSolution(false);
            return JsonArgs.Serialize(new { ok = true, id, text, message = $"Panel '{panel.NickName}' updated." });
        }

        /// <summary>Sets a constant value on an input parameter of any component (or on
        /// very type-rich components like Toggle / Value List).
        ///
        /// Parameters:
        ///   id         — component GUID
        ///   paramName  — input parameter name or nickname (e.g. "Count", "Cs"). Required when
        ///                 the id refers to a component.
        ///   value      — JSON value; type determines how to coerce. Supported shapes:
        ///                  number / integer  → GH_Number
        ///                  string            → GH_String
        ///                  boolean           → GH_Boolean
        ///                  { x, y, z }       → GH_Point
        ///
        /// A wired input is refused because the wire would silently override the injected constant.
        ///
        /// Use case: building generative design tools where the agent needs to set things like
        /// `Cs` on a Cuboid, `Count` on a Divide Curve, `Length` on a Line, etc.</summary>
        private string SetInputValue(JObject parameters)
        {
            var doc = GetActiveDocument();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.", null);

            string? id = JsonArgs.GetString(parameters, "id");
            string? paramName = JsonArgs.GetString(parameters, "paramName");
            var valueToken = parameters["value"];

            if (string.IsNullOrEmpty(id)) return JsonArgs.Failure("'id' is required.", null);
            if (valueToken == null) return JsonArgs.Failure("'value' is required.", null);
            if (!Guid.TryParse(id, out Guid guid))
                return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);
            if (obj == null) return JsonArgs.Failure($"Component '{id}' not found.", null);

            // ---- Toggle special case ----
            if (obj is GH_BooleanToggle toggle)
            {
                // A JSON boolean is used as is. Any other token is parsed as text, where "true"
                // and "False" work in any case, and everything else, including 1, yields false
                // without an error.
                bool newVal = valueToken.Type == JTokenType.Boolean
                    ? valueToken.Value<bool>()
                    : bool.TryParse(valueToken.ToString(), out var b) && b;
                toggle.Value = newVal;
                // Only the toggle is expired here; ExpireSolution(true) lets the document
                // recompute from it.
                toggle.ExpireSolution(true);
                return JsonArgs.Serialize(new
                {
                    ok = true,
                    value = toggle.Value,
                    message = $"Toggle '{toggle.NickName}' set to {toggle.Value}.",
                });
            }

            // ---- Value List special case ----
            if (obj is GH_ValueList vl)
            {
                // value should be a string equal to one of the value list items' Name or Expression
                string wanted = valueToken.ToString();
                // Every item's Selected flag is rewritten. Items that match become selected and
                // all others are deselected. When several items match, they all stay selected.
                bool found = false;
                foreach (var it in vl.ListItems)
                {
                    bool match = string.Equals(it.Name, wanted, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(it.Expression, wanted, StringComparison.OrdinalIgnoreCase);
                    it.Selected = match;
                    if (match) found = true;
                }
                // When nothing matched, every item has already been deselected by the loop above
                // before this failure returns.
                if (!found)
                    return JsonArgs.Failure(
                        $"No item matching '{wanted}' in value list '{vl.NickName}'. Items: " +
                        string.Join(", ", vl.ListItems.Select(e => e.Name)), null);
                vl.ExpireSolution(true);
                return JsonArgs.Serialize(new
                {
                    ok = true,
                    value = wanted,
                    message = $"Value list '{vl.NickName}' set to '{wanted}'.",
                });
            }

            // ---- Panel special case ----
            if (obj is GH_Panel panel)
            {
                // Unlike SetPanel, any token is accepted here, turned into text with ToString.
                panel.SetUserText(valueToken.ToString());
                doc.NewSolution(false);
                return JsonArgs.Serialize(new { ok = true, message = $"Panel '{panel.NickName}' updated." });
            }

            // ---- Generic: find the named input on the component ----
            IGH_Param? targetParam = null;
            if (obj is IGH_Component comp)
            {
                if (string.IsNullOrEmpty(paramName))
                    return JsonArgs.Failure("'paramName' is required when 'id' refers to a component.", null);
                // The first input whose Name or NickName matches, ignoring case, is taken. Both
                // are tested per input, so an earlier input's nickname wins over a later input's
                // name.
                targetParam = comp.Params.Input.FirstOrDefault(e =>
                    string.Equals(e.Name, paramName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.NickName, paramName, StringComparison.OrdinalIgnoreCase));
                if (targetParam == null)
                    return JsonArgs.Failure(
                        $"Input '{paramName}' not found. Available: " +
                        string.Join(", ", comp.Params.Input.Select(e => e.Name)), null);
            }
            else if (obj is IGH_Param asParam)
            {
                // A standalone parameter is written directly, and paramName is ignored.
                targetParam = asParam;
            }
            else
            {
                return JsonArgs.Failure(
                    $"'{obj.Name}' ({obj.GetType().Name}) does not support set_input_value.", null);
            }

            // This check runs before ClearData, so a refused call leaves the existing data
            // untouched.
            if (targetParam.Sources.Count > 0)
            {
                return JsonArgs.Failure(
                    $"Input '{targetParam.Name}' is wired — disconnect it before setting a constant value.", null);
            }

            // Clearing first makes the new value replace the old data rather than add to it. The
            // result is always a single item at path {0}, index 0.
            targetParam.ClearData();

            // Coerce by JToken type
            if (valueToken.Type == JTokenType.Object)
            {
                // {"x": 1, "y": 2, "z": 3} → GH_Point
                var po = (JObject)valueToken;
                // A missing coordinate defaults to 0, so {"x": 5} becomes (5, 0, 0). A non-numeric
                // coordinate makes Value<double> throw.
                double x = po["x"]?.Value<double>() ?? 0.0;
                double y = po["y"]?.Value<double>() ?? 0.0;
                double z = po["z"]?.Value<double>() ?? 0.0;
                var pt = new Rhino.Geometry.Point3d(x, y, z);
                targetParam.AddVolatileData(new GH_Path(0), 0, new GH_Point(pt));
            }
            else if (valueToken.Type == JTokenType.Float || valueToken.Type == JTokenType.Integer)
            {
                // Integers are also stored as GH_Number, so 3 becomes 3.0.
                double num = valueToken.Value<double>();
                targetParam.AddVolatileData(new GH_Path(0), 0, new GH_Number(num));
            }
            else if (valueToken.Type == JTokenType.Boolean)
            {
                targetParam.AddVolatileData(new GH_Path(0), 0, new GH_Boolean(valueToken.Value<bool>()));
            }
            else
            {
                // Strings, JSON null and arrays all land here. An array is stored as its JSON
                // text.
                targetParam.AddVolatileData(new GH_Path(0), 0, new GH_String(valueToken.ToString()));
            }

            // Persistent parameters also keep the value as persistent data, so a later recompute
            // keeps it; the parameter and its owner are expired so the solution picks it up.
            var setPersistent = targetParam.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) });
            var stored = targetParam.VolatileData.AllData(false).FirstOrDefault();
            if (setPersistent != null && stored != null)
            {
                setPersistent.Invoke(targetParam, new object[] { new object[] { stored } });
                targetParam.ExpireSolution(false);
                obj.ExpireSolution(false);
            }

            doc.NewSolution(false);
            return JsonArgs.Serialize(new
            {
                ok = true,
                message = $"Set input '{targetParam.Name}' on '{obj.NickName}'.",
            });
        }

        /// <summary>Reads the current constant value on an input. Returns the first item of
        /// the input's volatile data (or the slider's CurrentValue, or the Panel's UserText).
        /// Lets the agent verify state without re-running the solver.</summary>
        private string GetInputValue(JObject parameters)
        {
            var doc = GetActiveDocument();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.", null);

            string? id = JsonArgs.GetString(parameters, "id");
            string? paramName = JsonArgs.GetString(parameters, "paramName");
            if (string.IsNullOrEmpty(id)) return JsonArgs.Failure("'id' is required.", null);
            if (!Guid.TryParse(id, out Guid guid)) return JsonArgs.Failure($"Invalid GUID: '{id}'.", null);

            var obj = doc.FindObject(guid, true);
            if (obj == null) return JsonArgs.Failure($"Component '{id}' not found.", null);

            // Toggle
            if (obj is GH_BooleanToggle tog)
                return JsonArgs.Serialize(new { ok = true, value = tog.Value });

            // Value List
            if (obj is GH_ValueList vl)
            {
                // Returns the names of all selected items. "value" is the first of them, or null
                // when none is selected.
                var selected = vl.ListItems.Where(e => e.Selected).Select(e => e.Name).ToList();
                return JsonArgs.Serialize(new { ok = true, value = selected.FirstOrDefault(), allSelected = selected });
            }

            // Panel
            if (obj is GH_Panel p)
                return JsonArgs.Serialize(new { ok = true, value = p.UserText });

            // Number Slider
            if (obj is GH_NumberSlider sl)
                return JsonArgs.Serialize(new { ok = true, value = (double)sl.CurrentValue });

            // Component or param with name
            IGH_Param? target = null;
            if (obj is IGH_Component comp)
            {
                if (string.IsNullOrEmpty(paramName))
                    return JsonArgs.Failure("'paramName' is required when 'id' refers to a component.", null);
                target = comp.Params.Input.FirstOrDefault(e =>
                    string.Equals(e.Name, paramName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.NickName, paramName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    return JsonArgs.Failure($"Input '{paramName}' not found on '{comp.Name}'.", null);
            }
            else if (obj is IGH_Param asParam)
                target = asParam;
            else
                return JsonArgs.Failure($"'{obj.Name}' ({obj.GetType().Name}) does not support get_input_value.", null);

            // A wired input reports isWired with no value, since its data comes from upstream.
            if (target.Sources.Count > 0)
                return JsonArgs.Serialize(new
                {
                    ok = true,
                    isWired = true,
                    message = "Input is wired — read its value via the upstream component's output instead.",
                });

            // Sample the first item of the first branch of the volatile data tree
            var tree = target.VolatileData;
            // An empty data tree gives a null value. Only the first item of the first branch is
            // returned and the rest is ignored.
            var firstPath = tree.Paths.FirstOrDefault();
            if (firstPath == null) return JsonArgs.Serialize(new { ok = true, value = (object?)null });
            var items = tree.get_Branch(firstPath);
            var first = items != null && items.Count > 0 ? items[0] : null;
            // The item is returned as its ToString text, not as a typed value.
            return JsonArgs.Serialize(new { ok = true, value = first?.ToString() });
        }
    }
}
