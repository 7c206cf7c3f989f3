using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Web.Scim.Model;

/// <summary>
/// Represents a single patch operation as defined by the SCIM protocol.
/// </summary>
class ScimPatchOperation
{
    public required string Op { get; set; }

    public string? Path { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Include)]
    public JToken? Value { get; set; }
}
