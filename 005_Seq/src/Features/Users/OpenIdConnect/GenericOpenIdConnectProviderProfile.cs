/*
 * Reads the generic OpenID Connect settings from configuration. It returns either full settings
 * that authenticate with a client secret, or unavailable settings carrying the reason for the
 * first missing value; both use the oidc/callback path.
 */
using System;
using Seq.Data.Settings;
using Seq.Features.Encryption;
using Seq.Features.Users.OpenIdConnect.Credentials;
using Serilog;

namespace Seq.Features.Users.OpenIdConnect;

class GenericOpenIdConnectProviderProfile : OpenIdConnectProviderProfile
{
    public const string ProviderName = "OpenID Connect";

    public override OpenIdConnectSettings ReadSettings(IReadOnlyConfiguration configuration, IPortableEncryption encryption, EntraIdTrustedAuthorities trustedEntraIdAuthorities)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));

        var authority = Normalize(configuration.OpenIdConnectAuthority);
        var clientId = Normalize(configuration.OpenIdConnectClientId);
        var scopes = Configuration.ToTokenList(configuration.OpenIdConnectScopes);
        var endSessionEndpoint = Normalize(configuration.OpenIdConnectEndSessionRedirectUri);
        var metadataAddress = Normalize(configuration.OpenIdConnectMetadataAddress);
        // The secret is read before any validation and is not trimmed.
        var clientSecret = ReadSecret(encryption, configuration.OpenIdConnectClientSecret, nameof(configuration.OpenIdConnectClientSecret));

        string? unavailableReason = null;

        // Checked in order, so only the first gap is reported; with the authority set and both
        // client id and secret blank, the reason is "The client id is required.".
        if (authority == null)
            unavailableReason = "The authority is required.";
        else if (clientId == null)
            unavailableReason = "The client id is required.";
        else if (string.IsNullOrWhiteSpace(clientSecret))
            unavailableReason = "The client secret is required.";

        if (unavailableReason != null)
        {
            // The authority may be null in this log entry when it was the missing value.
            Log.Error("OpenID Connect sign-in with authority {Authority} is unavailable until the authentication settings are corrected: {UnavailableReason}",
                authority,
                unavailableReason);

            return OpenIdConnectSettings.Unavailable("oidc/callback", unavailableReason);
        }

        // The checks above guarantee that authority, client id and secret are non-null here, while
        // the end session address and metadata address may still be null.
        return new OpenIdConnectSettings(
            authority!,
            clientId!,
            new ClientSecretCredential(clientSecret!),
            scopes,
            endSessionEndpoint,
            "oidc/callback",
            metadataAddress);
    }

    static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
