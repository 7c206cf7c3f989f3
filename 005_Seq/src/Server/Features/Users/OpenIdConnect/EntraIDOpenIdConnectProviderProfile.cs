/*
 * Turns the Entra ID wizard settings into the generic OpenIdConnectSettings and tells
 * OpenIdConnectAuthenticator which claims hold a user's email, its verified state and a stable
 * unique id. ReadSettings builds the issuer and logout addresses from the authority host and
 * tenant id. The three claim methods are called during sign-in, when a login is matched to an
 * existing user or a new user is provisioned.
 */
using System;
using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Features.Users.OpenIdConnect;

class EntraIDOpenIdConnectProviderProfile: OpenIdConnectProviderProfile
{
    /// <summary>
    /// This name is the key in OpenIdConnectAuthenticator.Profiles, is compared with the configured
    /// AuthenticationProvider, and is stored as AuthProvider on linked users, so renaming it stops
    /// existing linked users from matching.
    /// </summary>
    public const string ProviderName = "Microsoft Entra ID";

    /// <summary>
    /// Uses configuration specific to the Microsoft Entra ID configuration wizard pages
    /// to derive the generic provider profile.
    /// </summary>
    public override OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        if (encryption   is null) throw new ArgumentNullException(nameof(encryption));

        // A blank or whitespace authority falls back to the default host, so tenant id T gives an
        // issuer made of that host, then T, then v2.0/.
        var authority = string.IsNullOrWhiteSpace(configuration.EntraIDAuthority) ? "login.microsoftonline.com" : configuration.EntraIDAuthority;
        var clientId = configuration.EntraIDClientId;
        var tenantId = configuration.EntraIDTenantId;
        // Unlike the generic profile, the scopes here are fixed and cannot be changed in
        // configuration.
        var scopes = new[] { "openid", "profile", "email", "offline_access" };

        string? clientSecret = null;
        // The secret is stored encrypted and is decrypted only when one is set; otherwise null is
        // passed as the client secret.
        if (configuration.EntraIDClientKey is not null)
            clientSecret = encryption.Decrypt(configuration.EntraIDClientKey);

        // The logout address uses the fixed common path segment rather than the tenant id.
        return new($"https://{authority}/{tenantId}/v2.0/",
                   clientId,
                   clientSecret,
                   scopes,
                   $"https://{authority}/common/oauth2/logout",
                   "aad",
                   null);
    }

    /// <summary>
    /// The value returned here becomes the username of a provisioned user and is the key for
    /// matching pre-provisioned users.
    /// </summary>
    public override string? FindEmailClaim(ClaimsPrincipal claimsPrincipal)
    {
        // Prefer the verified primary email claim, falling back to preferred_username
        // https://documentation.openiddict.com/integrations/microsoft-identity-platform.html#enriching-the-user-claims
        // https://learn.microsoft.com/en-us/azure/active-directory/develop/id-token-claims-reference
        return claimsPrincipal.FindFirstValue("verified_primary_email") ??
               claimsPrincipal.FindFirstValue("preferred_username");
    }

    /// <summary>
    /// A false result blocks linking to a pre-provisioned user unless the OidcAssumeEmailIsVerified
    /// flag is on.
    /// </summary>
    public override bool IsEmailVerified(ClaimsPrincipal claimsPrincipal)
    {
        // Only the verified primary email claim is known to be verified; preferred_username is not
        return !string.IsNullOrWhiteSpace(claimsPrincipal.FindFirstValue("verified_primary_email"));
    }

    public override string? FindUniqueIdClaim(ClaimsPrincipal claimsPrincipal)
    {
        // The object-identifier claim is stored as AuthProviderUniqueId; a null result makes
        // Authenticate fail before any user lookup.
        return claimsPrincipal.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
    }
}
