using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Features.Encryption;

namespace Seq.Features.Users.OpenIdConnect;

class EntraIDOpenIdConnectProviderProfile : OpenIdConnectProviderProfile
{
    public const string ProviderName = "Microsoft Entra ID";

    public override OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption)
    {
        // Both arguments are required; the client key decryption below needs the encryption
        // service.
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));

        var authority = configuration.EntraIDAuthority;
        // An empty or whitespace authority falls back to the public cloud host.
        if (string.IsNullOrWhiteSpace(authority))
        {
            authority = "login.microsoftonline.com";
        }

        var clientId = configuration.EntraIDClientId;
        var tenantId = configuration.EntraIDTenantId;
        string? clientKey = null;
        // A missing client key stays null rather than being decrypted.
        if (configuration.EntraIDClientKey != null)
        {
            clientKey = encryption.Decrypt(configuration.EntraIDClientKey);
        }

        return new OpenIdConnectSettings(
            $"https://{authority}/{tenantId}/v2.0/",
            clientId,
            clientKey,
            ["openid", "profile", "email", "offline_access"],
            "https://" + authority + "/common/oauth2/logout",
            "aad",
            null);
    }

    public override string? FindEmailClaim(ClaimsPrincipal claimsPrincipal)
    {
        // Falls back to the sign-in name when no verified primary email claim is present.
        return claimsPrincipal.FindFirstValue("verified_primary_email") ??
               claimsPrincipal.FindFirstValue("preferred_username");
    }

    public override bool IsEmailVerified(ClaimsPrincipal claimsPrincipal)
    {
        // Every address found by FindEmailClaim is treated as verified for this provider.
        return true;
    }

    public override string? FindUniqueIdClaim(ClaimsPrincipal claimsPrincipal)
    {
        // The object identifier is used as the stable user id, independent of email changes.
        return claimsPrincipal.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
    }
}
