/*
 * JSON-bound rule tying a layer to a component type, side, priority, optional flag, fixed width
 * and free-form string parameters. Fields missing from the JSON keep Side "Both", Priority 100 and
 * an empty Parameters dictionary.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Config
{
    public class LayerRule
    {
        [JsonProperty("layer")]
        public string Layer { get; set; }

        [JsonProperty("componentType")]
        public string ComponentType { get; set; }

        [JsonProperty("side")]
        public string Side { get; set; } = "Both";

        [JsonProperty("priority")]
        public int Priority { get; set; } = 100;

        [JsonProperty("optional")]
        public bool Optional { get; set; }

        [JsonProperty("fixedWidth")]
        public double? FixedWidth { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// A rule with ComponentType "Curb" and the default side and priority prints as "Curb @
        /// C-ROAD-CURB (Both, pri=100)".
        /// </summary>
        public override string ToString()
        {
            return $"{ComponentType} @ {Layer} ({Side}, pri={Priority})";
        }
    }
}
