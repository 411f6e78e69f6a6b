using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalraRel.C3D.Automation.Config;

/// <summary>
/// A C# representation of a desired roadway corridor component.
/// </summary>
public class ComponentSpec
{
    /// <summary>
    /// The general type, e.g. "Pave", "Curb", "Sidewalk", "LinkSlopesBetweenPoints".
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; } = null!;

    /// <summary>
    /// Optional explicit subassembly name to use.
    /// </summary>
    [JsonProperty("subassemblyName")]
    public string? SubassemblyName { get; set; }

    /// <summary>
    /// Width of the component (e.g. Lane width), either fixed or measured during scanning.
    /// </summary>
    [JsonProperty("width")]
    public double? Width { get; set; }

    /// <summary>
    /// Additional layout parameters for the subassembly, e.g. Slope, Thickness, Depth.
    /// </summary>
    [JsonProperty("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();

    /// <summary>
    /// Formats the width override e.g. "(1.20)" or empty string if not specified.
    /// </summary>
    public string FormattedWidth() => Width.HasValue ? $"({Width.Value:F2})" : string.Empty;

    /// <summary>
    /// For example, Type "Pave" with Width 3.5 gives "Pave(3.50)", and with no width gives "Pave".
    /// </summary>
    public override string ToString()
        => $"{Type}{FormattedWidth()}";
}
