/*
 * Reads the generic OpenID Connect wizard settings, decrypts the client secret when one is stored,
 * and packs the values into an OpenIdConnectSettings. Authority, scopes, end-session redirect and
 * metadata address are passed through from configuration unchanged, and claim lookups come from
 * the base-class members because none are overridden here.
 */
using System;
using Seq.Data.Settings;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Features.Users.OpenIdConnect;

class GenericOpenIdConnectProviderProfile: OpenIdConnectProviderProfile
{
    public const string ProviderName = "OpenID Connect";

    /// <summary>
    /// Uses configuration specific to the generic OpenId Connect provider configuration wizard pages
    /// to derive the generic provider profile.
    /// </summary>
    public override OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        if (encryption is null) throw new ArgumentNullException(nameof(encryption));

        var authority = configuration.OpenIdConnectAuthority;
        var clientId = configuration.OpenIdConnectClientId;
        // The scopes setting is a single string, which Configuration.ToTokenList splits into
        // separate scope tokens.
        var scopes = Configuration.ToTokenList(configuration.OpenIdConnectScopes);
        var endSessionRedirectUri = configuration.OpenIdConnectEndSessionRedirectUri;
        var metadataAddress = configuration.OpenIdConnectMetadataAddress;

        string? clientSecret = null;
        // The secret is decrypted only when it is present; a missing secret is passed on as null.
        if (configuration.OpenIdConnectClientSecret is not null)
            clientSecret = encryption.Decrypt(configuration.OpenIdConnectClientSecret);

        return new(authority, clientId, clientSecret, scopes, endSessionRedirectUri, "oidc/callback", metadataAddress);
    }
}
