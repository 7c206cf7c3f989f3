namespace Seq.Web.Scim.Model;

/// <summary>
/// Represents a `User` resource's `emails` field, used for email sub-attributes such as `value` and `type`.
/// </summary>
class ScimEmail
{
    public string? Value { get; set; }
    public string? Type { get; set; }
    public bool? Primary { get; set; }
}
