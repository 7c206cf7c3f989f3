/*
 * Builds the OpenID Connect settings for sign-in through login.microsoftonline.com, or another
 * configured host, and reads the signed-in user's email and unique id from claims. ReadSettings
 * joins the host and tenant id into the authority and decrypts the stored client key when there is
 * one.
 */
using System;
using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Server.Features.Encryption;

// ReSharper disable once CheckNamespace
namespace Seq.Server.Features.Users.OpenIdConnect;

class AzureADOpenIdConnectProviderProfile : OpenIdConnectProviderProfile
{
    public const string ProviderName = "Azure Active Directory";

    public override OpenIdConnectSettings ReadSettings(
        IReadOnlyConfiguration configuration,
        IPortableEncryption encryption)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));

        var authority = configuration.AzureADAuthority;
        if (string.IsNullOrWhiteSpace(authority))
        {
            // An empty or whitespace host falls back to the public sign-in host, so an unset host
            // with tenant T gives an authority of that host, then T, then v2.0.
            authority = "login.microsoftonline.com";
        }

        var clientId = configuration.AzureADClientId;
        var tenantId = configuration.AzureADTenantId;
        // With no stored key, clientKey stays null, and the null-forgiving operator below passes
        // that null on unchanged.
        string? clientKey = null;
        if (configuration.AzureADClientKey != null)
            clientKey = encryption.Decrypt(configuration.AzureADClientKey);

        // Logout goes to the common path on the same host rather than the tenant path, and
        // offline_access is requested along with the standard OpenID scopes.
        return new OpenIdConnectSettings(
            $"https://{authority}/{tenantId}/v2.0/",
            clientId,
            clientKey!,
            ["openid", "profile", "email", "offline_access"],
            "https://" + authority + "/common/oauth2/logout",
            "aad",
            null);
    }

    public override string? FindEmailClaim(ClaimsPrincipal claimsPrincipal)
    {
        // The email is taken from the preferred_username claim, not from an email claim.
        return claimsPrincipal.FindFirstValue("preferred_username");
    }

    public override bool IsEmailVerified(ClaimsPrincipal claimsPrincipal)
    {
        // Every principal from this provider counts as verified, with no claim checked.
        return true;
    }

    public override string? FindUniqueIdClaim(ClaimsPrincipal claimsPrincipal)
    {
        // The object identifier claim gives the unique id.
        return claimsPrincipal.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
    }
}
