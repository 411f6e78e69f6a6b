/*
 * Reads one offset entry from a JSON token, defaulting a missing offset to 0, side to "both", and
 * level name and label to empty.
 */
using Newtonsoft.Json.Linq;

namespace JalraRel.ORD.Automation;

internal sealed class OffsetSpec
{
    public double offsetM { get; }
    public string side { get; }
    public string levelName { get; }
    public string label { get; }

    public OffsetSpec(JToken t)
    {
        offsetM   = t["offsetM"]?.Value<double>() ?? 0;
        side      = t["side"]?.Value<string>() ?? "both";
        levelName = t["levelName"]?.Value<string>() ?? "";
        label     = t["label"]?.Value<string>() ?? "";
    }
}
