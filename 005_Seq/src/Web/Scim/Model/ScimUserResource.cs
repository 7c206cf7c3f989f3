/*
 * Carries a SCIM User resource to and from JSON. Once deserialized, null entries in `emails` are
 * dropped, so later code can walk the list without null checks.
 */
using System.Runtime.Serialization;

namespace Seq.Web.Scim.Model;

/// <summary>
/// Represents a SCIM `User` resource, as defined by RFC 7643.
/// </summary>
class ScimUserResource
{
    public List<string>? Schemas { get; set; }

    public string? Id { get; set; }

    public string? ExternalId { get; set; }

    public string? UserName { get; set; }

    public string? DisplayName { get; set; }

    public List<ScimEmail>? Emails { get; set; }

    public bool? Active { get; set; }

    public ScimMeta? Meta { get; set; }

    [OnDeserialized]
    void OnDeserialized(StreamingContext context)
    {
        Emails?.RemoveAll(email => email == null);
    }
}
