using Newtonsoft.Json;

namespace Seq.Web.Scim.Model;

/// <summary>
/// Represents a patch request as defined by the SCIM protocol.
/// </summary>
class ScimPatchRequest
{
    public required List<string> Schemas { get; set; }

    [JsonProperty("Operations")]
    public required List<ScimPatchOperation> Operations { get; set; }
}
