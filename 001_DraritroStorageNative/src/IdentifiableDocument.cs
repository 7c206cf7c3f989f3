/*
 * Reads any document's Id and keeps every other JSON property in ExtensionData, so re-serializing
 * the document preserves them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Draritro.Documents;

namespace Draritro.Storage.Native;

internal class IdentifiableDocument : IIdentifiable
{
    public string? Id { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [JsonExtensionData]
    public Dictionary<string, JToken>? ExtensionData { get; set; }
}
