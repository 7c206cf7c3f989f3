/*
 * Immutable record of an attribute with optional value-filter and sub-attribute strings.
 */
namespace Seq.Features.Scim.Filters;

internal sealed record ScimPatchPath(string Attribute, string? ValFilter = null, string? SubAttribute = null);
