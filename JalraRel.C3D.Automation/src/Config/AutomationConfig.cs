/*
 * Holds the automation settings as a JSON-mapped object. Each property is bound to a camelCase key
 * and given a default, so a key missing from the JSON keeps its initializer value after FromJson.
 * ToJson writes the same keys back out.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalraRel.C3D.Automation.Config;

/// <summary>
/// Internal serialization model for automation parameters.
/// </summary>
public class AutomationConfig
{
    /// <summary>
    /// The null! initializer only silences nullable warnings. If the JSON has no alignmentName key,
    /// this stays null.
    /// </summary>
    [JsonProperty("alignmentName")]
    public string AlignmentName { get; set; } = null!;

    [JsonProperty("profileName")]
    public string ProfileName { get; set; } = null!;

    [JsonProperty("stationInterval")]
    public double StationInterval { get; set; } = 10.0;

    [JsonProperty("scanRadius")]
    public double ScanRadius { get; set; } = 50.0;

    [JsonProperty("layerRules")]
    public List<LayerRule> LayerRules { get; set; } = new();

    [JsonProperty("assemblyPrefix")]
    public string AssemblyPrefix { get; set; } = "TT_ASSM_";

    [JsonProperty("reuseAssemblies")]
    public bool ReuseAssemblies { get; set; } = true;

    [JsonProperty("corridorName")]
    public string? CorridorName { get; set; }

    [JsonProperty("updateExistingCorridor")]
    public bool UpdateExistingCorridor { get; set; } = true;

    [JsonProperty("dryRun")]
    public bool DryRun { get; set; } = false;

    [JsonProperty("assemblyLayer")]
    public string AssemblyLayer { get; set; } = "C-ROAD-ASSM";

    [JsonProperty("corridorLayer")]
    public string CorridorLayer { get; set; } = "C-ROAD-CORR";

    /// <summary>
    /// A null, empty or whitespace-only CorridorName falls back to a prefixed alignment name. For
    /// example, alignment "Main" with no corridor name gives "TT_CORR_Main".
    /// </summary>
    public string ResolvedCorridorName => string.IsNullOrWhiteSpace(CorridorName)
        ? $"TT_CORR_{AlignmentName}"
        : CorridorName!;

    /// <summary>
    /// Deserializes configuration from a JSON string.
    /// </summary>
    public static AutomationConfig FromJson(string json)
        => JsonConvert.DeserializeObject<AutomationConfig>(json)!;

    /// <summary>
    /// Serializes this configuration to a JSON string.
    /// </summary>
    public string ToJson(bool indented = false)
        => JsonConvert.SerializeObject(this, indented
            ? Formatting.Indented
            : Formatting.None);
}
