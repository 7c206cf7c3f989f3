using Newtonsoft.Json;

namespace Seq.Web.Scim.Model;

/// <summary>
/// A list response as described by the SCIM protocol.
/// </summary>
class ScimListResponse
{
    public List<string> Schemas { get; set; }

    public required int TotalResults { get; set; }

    public required int StartIndex { get; set; }

    public required int ItemsPerPage { get; set; }

    [JsonProperty("Resources")]
    public required List<object> Resources { get; set; }
}
