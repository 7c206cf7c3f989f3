/*
 * Applies a SCIM PATCH request to an in-memory ScimUserResource, one operation at a time in
 * request order. If a later operation throws, the earlier changes stay on the resource.
 * ScimFilterParser parses each path, and NormalizePath reduces it to a lowercase key such as
 * displayname or emails.value, splitting out any emails value filter. SetAttribute and
 * RemoveAttribute switch on that key. They skip paths listed as unsupported or under foreign
 * schema URNs, and reject anything else with a ScimException carrying a keyword such as
 * invalidPath, invalidValue, noTarget or mutability.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Features.Scim.Filters;
using Seq.Web.Scim.Model;
using Serilog;

namespace Seq.Web.Scim;

static class ScimPatchInterpreter
{
    static readonly ILogger Log = Serilog.Log.ForContext(typeof(ScimPatchInterpreter));

    /// <summary>
    /// Lowercase top-level attributes that are accepted but discarded. They are matched against the
    /// first segment of the normalized path, so name.givenName and a filtered phoneNumbers path are
    /// both dropped.
    /// </summary>
    static readonly HashSet<string> IgnoredAttributes = new()
    {
        "schemas",
        "meta",
        "name",
        "nickname",
        "profileurl",
        "title",
        "usertype",
        "preferredlanguage",
        "locale",
        "timezone",
        "password",
        "photos",
        "ims",
        "phonenumbers",
        "addresses",
        "entitlements",
        "roles",
        "x509certificates",
        "groups"
    };

    /// <summary>
    /// Emails sub-attributes that are dropped. They are matched only as whole normalized paths,
    /// because emails itself is mapped. A filtered path such as emails[...].primary normalizes to
    /// emails.primary and lands here.
    /// </summary>
    static readonly HashSet<string> IgnoredSubAttributePaths = new()
    {
        "emails.type",
        "emails.primary",
        "emails.display"
    };

    /// <summary>
    /// Lowercased once so it can be compared against normalized paths, which are always lowercase.
    /// </summary>
    static readonly string CoreUserSchemaId = "urn:ietf:params:scim:schemas:core:2.0:User".ToLowerInvariant();

    public static void Apply(ScimPatchRequest patch, ScimUserResource resource)
    {
        // A missing or empty Operations list is an invalidValue error rather than a no-op.
        if (patch.Operations == null || patch.Operations.Count == 0)
            throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", "The patch request must contain at least one operation.");

        foreach (var operation in patch.Operations)
            ApplyOperation(operation, resource);
    }

    static void ApplyOperation(ScimPatchOperation operation, ScimUserResource resource)
    {
        if (operation == null)
            throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", "The patch request contains a null operation.");

        // The op name is trimmed and lowercased, so " Replace " works; a null op reaches the
        // default branch.
        switch (operation.Op?.Trim().ToLowerInvariant())
        {
            case "add":
            case "replace":
                if (string.IsNullOrWhiteSpace(operation.Path))
                {
                    // A path-less add or replace treats each property of the object as a root
                    // path. For example, {"active":false,"displayName":"A"} makes two SetAttribute
                    // calls, and an extension-URN property is ignored.
                    if (operation.Value is not JObject valueObject)
                        throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", "An operation without a path must carry an object value.");

                    foreach (var property in valueObject.Properties())
                        SetAttribute(resource, property.Name, property.Value);
                }
                else
                {
                    // Add and replace share this branch, so adding emails without a filter assigns
                    // the whole list rather than appending to it.
                    SetAttribute(resource, operation.Path, operation.Value ?? throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", $"The `{operation.Op}` operation requires a value."));
                }

                break;

            case "remove":
                if (string.IsNullOrWhiteSpace(operation.Path))
                    throw new ScimException(HttpStatusCode.BadRequest, "noTarget", "The `remove` operation requires a path.");

                RemoveAttribute(resource, operation.Path);
                break;

            default:
                throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", $"The operation `{operation.Op}` is not supported.");
        }
    }

    static void SetAttribute(ScimUserResource resource, string path, JToken value)
    {
        // Because a JSON null is routed to RemoveAttribute, setting active, id or userName to null
        // fails with mutability.
        if (value.Type == JTokenType.Null)
        {
            // Setting the value to null is equivalent to removing it.
            RemoveAttribute(resource, path);
            return;
        }

        var normalized = NormalizePath(path, out var emailsFilter);
        switch (normalized)
        {
            case "id":
                // id may only be set to its current value, which lets clients resend a full
                // resource. A different string gives mutability, and a non-string gives
                // invalidValue.
                if (!string.Equals(ReadString(path, value), resource.Id, StringComparison.Ordinal))
                    throw new ScimException(HttpStatusCode.BadRequest, "mutability", "The attribute `id` is read-only.");
                break;

            case "active":
                // Accepts a JSON boolean or a string that bool.TryParse accepts, such as "False".
                resource.Active = ReadBoolean(path, value);
                break;

            case "username":
                resource.UserName = ReadString(path, value);
                break;

            case "displayname":
                resource.DisplayName = ReadString(path, value);
                break;

            case "externalid":
                resource.ExternalId = ReadString(path, value);
                break;

            case "emails":
                if (emailsFilter != null)
                {
                    // Filtered set: matching addresses are removed, then the parsed ones are
                    // appended through AddEmail. A value that parses to no entries therefore just
                    // deletes the matches.
                    RemoveEmails(resource, emailsFilter);
                    foreach (var email in ReadEmails(path, value) ?? new List<ScimEmail>())
                        AddEmail(resource, email);
                }
                else
                {
                    // Unfiltered set replaces the whole list; an empty array leaves Emails null.
                    resource.Emails = ReadEmails(path, value);
                }

                break;

            case "emails.value":
                if (emailsFilter != null)
                    SetEmailValues(resource, emailsFilter, ReadString(path, value));
                else
                    SetEmailAddress(resource, ReadString(path, value));
                break;

            default:
                // An ignorable path is logged at Debug and dropped, and the operation still
                // succeeds.
                if (IsIgnorableAttributePath(normalized))
                {
                    Log.Debug("Ignoring the unsupported SCIM attribute path {AttributePath}", path);
                    break;
                }

                throw InvalidPath(path);
        }
    }

    static void RemoveAttribute(ScimUserResource resource, string path)
    {
        var normalized = NormalizePath(path, out var emailsFilter);
        switch (normalized)
        {
            case "displayname":
                resource.DisplayName = null;
                break;

            case "externalid":
                resource.ExternalId = null;
                break;

            // These guarded labels come before the unguarded ones so that a filter removes only
            // matching entries. Removing emails[...].value deletes whole entries, not just their
            // value.
            case "emails" when emailsFilter != null:
            case "emails.value" when emailsFilter != null:
                RemoveEmails(resource, emailsFilter);
                break;

            case "emails":
            case "emails.value":
                resource.Emails = null;
                break;

            case "active":
            case "id":
            case "username":
                // These attributes cannot be removed, either directly or by setting them to null.
                throw new ScimException(HttpStatusCode.BadRequest, "mutability", $"The attribute `{path}` cannot be removed.");

            default:
                if (IsIgnorableAttributePath(normalized))
                {
                    Log.Debug("Ignoring the unsupported SCIM attribute path {AttributePath}", path);
                    break;
                }

                throw InvalidPath(path);
        }
    }

    static bool IsIgnorableAttributePath(string normalized)
    {
        // A schema-URN path is ignored unless it lies under the core User schema. For example, an
        // enterprise extension path returns true, while a core-prefixed path returns false and
        // becomes invalidPath.
        if (normalized.StartsWith("urn:", StringComparison.Ordinal))
            return !normalized.StartsWith(CoreUserSchemaId, StringComparison.Ordinal);

        if (IgnoredSubAttributePaths.Contains(normalized))
            return true;

        // The attribute name is the text before the first '[' or '.', or the whole path if neither
        // occurs.
        var separator = normalized.IndexOfAny(new[] { '[', '.' });
        var attribute = separator < 0 ? normalized : normalized.Substring(0, separator);

        return IgnoredAttributes.Contains(attribute);
    }

    static string NormalizePath(string path, out ScimEmailFilter? emailsFilter)
    {
        emailsFilter = null;

        // Without a value filter, only the parsed Attribute is returned (lowercased), and the
        // sub-attribute is not appended. With a filter, non-emails paths keep the filter in
        // brackets plus the suffix. Emails paths move the filter into emailsFilter and become
        // emails or emails.value.
        var schemaPath = ScimFilterParser.ParsePatchPath(path);
        var suffix = schemaPath.SubAttribute != null ? "." + schemaPath.SubAttribute : "";

        if (schemaPath.ValFilter == null)
            return schemaPath.Attribute.ToLowerInvariant();

        if (!schemaPath.Attribute.Equals("emails", StringComparison.OrdinalIgnoreCase))
            return $"{schemaPath.Attribute}[{schemaPath.ValFilter}]{suffix}".ToLowerInvariant();

        emailsFilter = ScimFilterParser.ParseEmailFilter(schemaPath.ValFilter);
        return "emails" + suffix.ToLowerInvariant();
    }

    static void SetEmailAddress(ScimUserResource resource, string value)
    {
        // Produces the same single primary work address that ScimUserMapper.ToResource builds.
        resource.Emails = [new ScimEmail { Value = value, Type = "work", Primary = true }];
    }

    static void SetEmailValues(ScimUserResource resource, ScimEmailFilter filter, string value)
    {
        // With no match, filter.CreateMatching builds the entry that receives the value, and
        // AddEmail appends it so the single-primary rule still holds.
        var matching = (resource.Emails ?? new List<ScimEmail>())
            .Where(filter.Matches)
            .ToList();

        if (matching.Count == 0)
        {
            var email = filter.CreateMatching();
            email.Value = value;
            AddEmail(resource, email);
            return;
        }

        foreach (var email in matching)
            email.Value = value;
    }

    static void AddEmail(ScimUserResource resource, ScimEmail email)
    {
        // The list is created on the first add if Emails was null.
        if (email.Primary == true)
        {
            // Only one address can be the primary address of a user, so any previously
            // primary address is demoted.
            foreach (var existing in resource.Emails ?? new List<ScimEmail>())
                existing.Primary = false;
        }

        (resource.Emails ??= new List<ScimEmail>()).Add(email);
    }

    static void RemoveEmails(ScimUserResource resource, ScimEmailFilter filter)
    {
        resource.Emails?.RemoveAll(filter.Matches);

        // An emptied list collapses to null, the same convention ReadEmails uses, so Emails is
        // never an empty list.
        if (resource.Emails?.Count == 0)
            resource.Emails = null;
    }

    static bool ReadBoolean(string path, JToken value)
    {
        if (value.Type == JTokenType.Boolean)
            return value.Value<bool>();

        if (value.Type == JTokenType.String && bool.TryParse(value.Value<string>(), out var result))
            return result;

        throw InvalidValue(path);
    }

    static string ReadString(string path, JToken value)
    {
        // Only JSON strings are accepted; a number such as 42 is rejected rather than converted.
        return value.Type switch
        {
            JTokenType.String => value.Value<string>(),
            _ => throw InvalidValue(path)
        };
    }

    static List<ScimEmail>? ReadEmails(string path, JToken value)
    {
        List<ScimEmail>? emails;

        // A single object is wrapped in a one-element list. An array is converted with its null
        // elements dropped by OfType, and an empty result becomes null. Any other token type is
        // invalidValue.
        switch (value.Type)
        {
            case JTokenType.Object:
                emails = new List<ScimEmail> { Convert<ScimEmail>(path, value) };
                break;
            case JTokenType.Array:
                emails = Convert<List<ScimEmail>>(path, value)?.OfType<ScimEmail>().ToList();
                break;
            default:
                throw InvalidValue(path);
        }

        return emails is { Count: 0 } ? null : emails;
    }

    static T Convert<T>(string path, JToken value) where T : class
    {
        try
        {
            // Uses the shared SCIM serializer so that camel-case property names bind. Newtonsoft
            // conversion errors become invalidValue.
            return value.ToObject<T>(ScimJsonSerializer.Instance)!;
        }
        catch (JsonException)
        {
            throw InvalidValue(path);
        }
    }

    /// <summary>
    /// These factories return the exception instead of throwing it, so that callers can write throw
    /// InvalidPath(path) and still use them inside switch expressions.
    /// </summary>
    static ScimException InvalidPath(string path)
    {
        return new ScimException(HttpStatusCode.BadRequest, "invalidPath", $"The attribute path `{path}` is not supported.");
    }

    static ScimException InvalidValue(string path)
    {
        return new ScimException(HttpStatusCode.BadRequest, "invalidValue", $"The value supplied for `{path}` is invalid.");
    }
}
