/*
 * Checks proposed Entra ID sign-in settings end to end without signing anyone in. It parses the
 * raw settings with the same reader the server uses and resolves the tenant's OpenID Connect
 * discovery document. It then confirms that the advertised token endpoint lies on the expected
 * credential host. Next it builds client authentication fields, either a client secret or a signed
 * JWT assertion for the other credential types. Those fields go to the probe's invalid-code
 * redemption, whose result becomes the test result. Every failure is reported as (quit: false,
 * error) so the caller can show the message.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Seq.Engine.Certificates;
using Seq.Features.Users.OpenIdConnect.ClientAssertions;
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect;

sealed class EntraIdAuthenticationSettingsTester : AuthenticationSettingsTester
{
    /// <summary>
    /// Base URL of this server; the redirect URI is "aad" resolved relative to it, so a base path
    /// without a trailing slash loses its last segment.
    /// </summary>
    readonly Uri _applicationBaseUrl;
    /// <summary>
    /// Passed to the client assertion provider factory for every non-secret credential.
    /// </summary>
    readonly IFilesystemCertificateStore _certificateStore;
    readonly EntraIdTrustedAuthorities _trustedAuthorities;

    public EntraIdAuthenticationSettingsTester(
        Uri applicationBaseUrl,
        IFilesystemCertificateStore certificateStore,
        EntraIdTrustedAuthorities trustedAuthorities)
    {
        _applicationBaseUrl = applicationBaseUrl;
        _certificateStore = certificateStore;
        _trustedAuthorities = trustedAuthorities;
    }

    protected override async Task<(bool quit, string? error)> TestAsync(
        ProposedAuthenticationSettings settings,
        CancellationToken cancellationToken)
    {
        // A hostile or best-effort-normalised authority is rejected by the same parser the
        // server uses, before any network activity.
        var raw = new RawEntraIdClientSettings(
            settings.GetString("EntraIdAuthority"),
            settings.GetString("EntraIdTenantId"),
            settings.GetString("EntraIdClientId"),
            settings.GetString("EntraIdCredentialType"),
            () => settings.GetSecret("EntraIdClientKey"),
            settings.GetString("EntraIdClientCertificateThumbprint"),
            settings.GetString("EntraIdClientCertificateSubject"),
            settings.GetString("EntraIdManagedIdentityClientId"));

        // A parse failure returns before any HTTP client is created; problem carries the message
        // shown to the user.
        if (!EntraIdClientSettings.TryRead(raw, _trustedAuthorities, out var clientSettings, out var problem))
        {
            return (false, problem);
        }

        using var http = OpenIdConnectProbe.CreateHttpClient();

        // The authority is built from the validated host and tenant rather than from the raw
        // setting, and the discovery address is derived from that authority.
        var authorityUri = new Uri(EntraIdOpenIdConnectProviderProfile.GetAuthorityUri(
            clientSettings.AuthorityHost, clientSettings.TenantId));
        var discoveryUri = new Uri(OpenIdConnectProbe.GetMetadataAddress(authorityUri.ToString()));
        var (metadata, discoveryProblem) = await OpenIdConnectProbe.DiscoverAsync(
            http, discoveryUri, allowInsecure: true, cancellationToken);
        // Null metadata means discovery failed; its problem text is returned as the test error.
        if (metadata is null)
            return (false, discoveryProblem);

        // A compromised or hostile metadata document could point anywhere, which is why the
        // credential is refused unless the endpoint sits on a host Entra actually uses.
        var tokenEndpoint = new Uri(metadata.TokenEndpoint!);
        if (!OpenIdConnectProbe.IsOnHost(tokenEndpoint, clientSettings.CredentialHost))
        {
            return (false,
                $"The token endpoint {tokenEndpoint} is not hosted by {clientSettings.CredentialHost}, " +
                "so Seq will not send credentials to it.");
        }

        // For a secret this is a single client_secret field; otherwise an assertion is created for
        // this token endpoint, which is why it runs only after the host check above.
        var clientAuthentication = await GetClientAuthenticationAsync(
            clientSettings.Credential, clientSettings.ClientId, metadata.TokenEndpoint!, cancellationToken);

        if (clientSettings.Credential is not ClientSecretCredential)
            Log.Information("Created a signed client assertion");

        var redirectUri = new Uri(_applicationBaseUrl, "aad").ToString();
        // The probe posts to the token endpoint with the client id, redirect URI and
        // authentication fields; the tuple it returns is the test's outcome.
        return await OpenIdConnectProbe.RedeemInvalidCodeAsync(
            http, metadata.TokenEndpoint!, clientSettings.ClientId, redirectUri, clientAuthentication, cancellationToken);
    }

    /// <summary>
    /// Returns the form fields that authenticate the client: client_secret for a secret credential,
    /// or client_assertion_type plus client_assertion (JWT bearer) for every other credential type.
    /// The assertion comes from a provider chosen by ClientAssertionProviders.Create from the
    /// credential.
    /// </summary>
    async Task<IEnumerable<KeyValuePair<string, string>>> GetClientAuthenticationAsync(
        OpenIdConnectCredential credential,
        string clientId,
        string tokenEndpoint,
        CancellationToken cancellationToken)
    {
        if (credential is ClientSecretCredential clientSecret)
            return new[] { new KeyValuePair<string, string>("client_secret", clientSecret.ClientSecret) };

        var provider = ClientAssertionProviders.Create(credential, clientId, _certificateStore);
        var clientAssertion = await provider.GetClientAssertionAsync(tokenEndpoint, cancellationToken);
        return new[]
        {
            new KeyValuePair<string, string>("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
            new KeyValuePair<string, string>("client_assertion", clientAssertion)
        };
    }
}
