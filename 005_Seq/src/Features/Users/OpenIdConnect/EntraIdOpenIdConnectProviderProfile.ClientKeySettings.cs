/*
 * Builds Entra ID OpenID Connect settings from the stored configuration, defaulting the authority
 * host and decrypting the client key when one is stored.
 */
using Seq.Data.Settings;
using Seq.Features.Encryption;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect;

partial class EntraIdOpenIdConnectProviderProfile
{
    public OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));

        var authority = configuration.EntraIdAuthority;
        // A null, empty or whitespace authority falls back to the public Microsoft login host.
        if (string.IsNullOrWhiteSpace(authority))
        {
            authority = "login.microsoftonline.com";
        }

        var clientId = configuration.EntraIdClientId;
        var tenantId = configuration.EntraIdTenantId;
        string? clientKey = null;
        // With no stored key, clientKey stays null and the settings use NoCredential.Instance
        // instead of a client secret.
        if (configuration.EntraIdClientKey != null)
        {
            clientKey = encryption.Decrypt(configuration.EntraIdClientKey);
        }

        return new OpenIdConnectSettings(
            $"https://{authority}/{tenantId}/v2.0/",
            clientId,
            clientKey != null ? new ClientSecretCredential(clientKey) : NoCredential.Instance,
            ["openid", "profile", "email", "offline_access"],
            "https://" + authority + "/common/oauth2/logout",
            "aad",
            null);
    }
}
