namespace Seq.Web.Scim.Model;

/// <summary>
/// Represents a `User` resource's `meta` attribute.
/// </summary>
class ScimMeta
{
    public string ResourceType { get; set; } = null!;

    public string Location { get; set; } = null!;
}
