/*
 * Tries proposed generic OpenID Connect settings against the live provider. It checks that the
 * required values are present, fetches the provider metadata, logs warnings for features the
 * provider doesn't advertise, and finally calls RedeemInvalidCodeAsync at the token endpoint with
 * the client secret. Each earlier step returns (false, message) on failure, and the redemption
 * result is returned as the outcome.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Seq.Features.Users.OpenIdConnect;

class OpenIdConnectAuthenticationSettingsTester : AuthenticationSettingsTester
{
    /// <summary>URL address to which Seq is redirected after OpenID Connect login.</summary>
    const string CallbackPath = "oidc/callback";

    readonly Uri _applicationBaseUrl;
    /// <summary>
    /// Passed to URI parsing and discovery to allow addresses that aren't https.
    /// </summary>
    readonly bool _allowInsecure;

    public OpenIdConnectAuthenticationSettingsTester(Uri applicationBaseUrl, bool allowInsecure)
    {
        _applicationBaseUrl = applicationBaseUrl;
        _allowInsecure = allowInsecure;
    }

    protected override async Task<(bool quit, string? error)> TestAsync(
        ProposedAuthenticationSettings settings,
        CancellationToken cancellationToken)
    {
        // A missing value stops the test before any network call is made.
        var authority = settings.GetString("OpenIdConnectAuthority");
        if (authority == null)
            return (false, "The authority is required.");

        var clientId = settings.GetString("OpenIdConnectClientId");
        if (clientId == null)
            return (false, "The client id is required.");

        var clientSecret = settings.GetSecret("OpenIdConnectClientSecret");
        if (clientSecret == null)
            return (false, "The client secret is required.");

        var scopes = Seq.Data.Settings.Configuration.ToTokenList(settings.GetString("OpenIdConnectScopes"));

        // An explicit metadata address wins; otherwise it is derived from the authority.
        var metadataAddress = settings.GetString("OpenIdConnectMetadataAddress") ??
            OpenIdConnectProbe.GetMetadataAddress(authority);

        if (!OpenIdConnectProbe.TryParseProviderUri(metadataAddress, _allowInsecure, out var metadataUri))
            return (false, "The provider metadata address " + metadataAddress + " is not an absolute https:// URL; check the authority.");

        // The client is disposed only after the awaited redemption completes, because the method
        // awaits the result rather than returning the task.
        using var client = OpenIdConnectProbe.CreateHttpClient();

        var (metadata, failureReason) = await OpenIdConnectProbe.DiscoverAsync(client, metadataUri, _allowInsecure, cancellationToken);
        if (metadata == null)
            return (false, failureReason!);

        // An empty advertised list means the provider said nothing, so there is no warning;
        // warnings never stop the test.
        if (metadata.ResponseTypesSupported.Count > 0 && !metadata.ResponseTypesSupported.Contains("code"))
            Log.Warning("The provider does not advertise support for the authorization code flow, which Seq uses");

        if (metadata.TokenEndpointAuthMethodsSupported.Count > 0 && !metadata.TokenEndpointAuthMethodsSupported.Contains("client_secret_post"))
            Log.Warning("The provider does not advertise support for the client_secret_post authentication method, which Seq uses");

        // For example, requested scopes openid, profile and custom against advertised openid and
        // profile give a warning for custom.
        var unsupportedScopes = metadata.ScopesSupported.Count == 0 ? new List<string>() : scopes.Except(metadata.ScopesSupported).ToList();
        if (unsupportedScopes.Count > 0)
            Log.Warning("The provider does not advertise support for the scope(s) {UnsupportedScopes}", unsupportedScopes);

        var redirectUri = new Uri(_applicationBaseUrl, CallbackPath).ToString();
        // The secret is sent as a client_secret parameter, matching the client_secret_post method
        // checked above.
        return await OpenIdConnectProbe.RedeemInvalidCodeAsync(
            client,
            metadata.TokenEndpoint,
            clientId,
            redirectUri,
            [new KeyValuePair<string, string>("client_secret", clientSecret)],
            cancellationToken);
    }
}
