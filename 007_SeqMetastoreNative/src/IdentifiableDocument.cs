/*
 * Minimal document shape that binds only Id and keeps every other JSON property in ExtensionData,
 * so untyped documents round-trip.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Metastore.Documents;

namespace Seq.Metastore.Native;

class IdentifiableDocument : IIdentifiable
{
    public string? Id { get; set; }

    [JsonExtensionData]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public Dictionary<string, JToken>? ExtensionData { get; set; }
}
