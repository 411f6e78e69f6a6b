/*
 * Holds four strings describing a source file, its path, its extension and a model root name, with
 * each property mapped by Newtonsoft.Json attributes to a camelCase key; there is no logic.
 */
using Newtonsoft.Json;

namespace NavisworksBridge
{
    internal sealed class SourceFileInfo
    {
        [JsonProperty("sourceFileName")]
        public string SourceFileName { get; set; }

        [JsonProperty("sourceFilePath")]
        public string SourceFilePath { get; set; }

        [JsonProperty("sourceExtension")]
        public string SourceExtension { get; set; }

        [JsonProperty("modelRootName")]
        public string ModelRootName { get; set; }
    }
}
