/*
 * Maps between stored User documents and SCIM user resources. ToResource exposes the one stored
 * address as a primary work email and derives active from IsDeactivated. ApplyToDocument goes the
 * other way: it trims values, checks a changed userName against every user in the session, and
 * stores a single work address.
 */
using Seq.Data.Users;
using Seq.Features.Users;
using Seq.Metastore;
using Seq.Web.Scim.Model;
using Serilog;

namespace Seq.Web.Scim;

static class ScimUserMapper
{
    static readonly ILogger Log = Serilog.Log.ForContext(typeof(ScimUserMapper));

    public static ScimUserResource ToResource(User document, Uri applicationBaseUrl)
    {
        // Relative resolution against the application base URL, so the base path must end with a
        // slash to be kept.
        var location = new Uri(applicationBaseUrl, $"scim/v2/Users/{document.Id}");

        return new ScimUserResource
        {
            Id = document.Id,
            ExternalId = document.ScimExternalId,
            UserName = document.Username,
            DisplayName = document.DisplayName,
            Emails = string.IsNullOrWhiteSpace(document.EmailAddress)
                ? null
                : new List<ScimEmail> { new() { Value = document.EmailAddress, Type = "work", Primary = true } },
            Active = !document.IsDeactivated,
            Meta = new ScimMeta
            {
                ResourceType = "User",
                Location = location.ToString()
            }
        };
    }

    /// <summary>
    /// Applies a SCIM user resource to a stored user document. Only the mapped
    /// attributes change; every other attribute of the document (permissions,
    /// password hash, API keys, notification and badge settings, ...) is left
    /// untouched.
    /// </summary>
    public static void ApplyToDocument(ScimUserResource resource, User document, DocumentSession session)
    {
        var userName = resource.UserName?.Trim();
        // A userName that is null, empty or only whitespace is rejected before anything changes.
        if (string.IsNullOrEmpty(userName))
            throw new ScimException(System.Net.HttpStatusCode.BadRequest, "invalidValue", "A userName is required.");

        // Uniqueness is checked only when the trimmed name differs by ordinal comparison.
        // UserAllocator's BadRequestException becomes a 409 with the uniqueness keyword.
        if (document.Username != userName)
        {
            try
            {
                UserAllocator.EnsureAvailable(userName, session.LoadAll<User>(), document.Id);
            }
            catch (BadRequestException)
            {
                throw new ScimException(System.Net.HttpStatusCode.Conflict, "uniqueness", $"A user with the userName `{userName}` already exists.");
            }
        }

        // All assignments follow the checks, so a rejected request leaves the document unchanged.
        document.Username = userName;
        // Empty or whitespace values are stored as null.
        document.DisplayName = Normalize(resource.DisplayName);
        document.EmailAddress = ReadEmailAddress(resource);
        document.ScimExternalId = Normalize(resource.ExternalId);

        // A missing active flag leaves the deactivation state as it is.
        if (resource.Active is { } active)
            document.IsDeactivated = !active;
    }

    static string? ReadEmailAddress(ScimUserResource resource)
    {
        if (resource.Emails == null || resource.Emails.Count == 0)
            return null;

        // Entries with no type, or with type work in any case, qualify. For [home, work, untyped],
        // the candidates are work and untyped; with no primary among them, the work address is
        // chosen.
        var workEmails = resource.Emails
            .Where(e => e.Type == null || e.Type.Equals("work", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (workEmails.Count == 0)
        {
            Log.Warning(
                "Ignoring SCIM emails of types {EmailTypes} for {UserName}; only `work` emails are mapped",
                resource.Emails.Select(e => e.Type).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                resource.UserName);
            return null;
        }

        // The first flagged primary wins; otherwise the first candidate is used.
        var primary = workEmails.FirstOrDefault(e => e.Primary == true) ?? workEmails[0];
        return Normalize(primary.Value);
    }

    static string? Normalize(string? valueOrWhitespace)
    {
        return string.IsNullOrWhiteSpace(valueOrWhitespace) ? null : valueOrWhitespace.Trim();
    }
}
