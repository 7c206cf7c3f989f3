using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Server.Data
{
    /// <summary>
    /// Enables extension data to be included during serialization for migration purposes.
    /// </summary>
    public abstract class Downgradable
    {
        /// <summary>
        /// JSON properties that have no matching member are kept here when read and written back
        /// when saved, so they survive a round trip.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore), JsonExtensionData]
        [Obsolete("Use in migrations only.")]
        public Dictionary<string, JToken> ExtensionData { get; set; }
    }
}
