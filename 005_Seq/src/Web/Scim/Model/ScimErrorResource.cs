namespace Seq.Web.Scim.Model;

/// <summary>
/// An error response as described by the SCIM protocol.
/// </summary>
class ScimErrorResource
{
    public required List<string> Schemas { get; set; }

    public required string Status { get; set; }

    public string? ScimType { get; set; }

    public string? Detail { get; set; }
}
