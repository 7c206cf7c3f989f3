/*
 * Base class that collects unmatched JSON properties into ExtensionData, so they round-trip and
 * migrations can read them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Data;

public abstract class Downgradable
{
    [JsonExtensionData]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [Obsolete("Use in migrations only.")]
    public Dictionary<string, JToken>? ExtensionData { get; set; }
}
