/*
 * Holds the resolved OpenID Connect configuration that a provider profile produces. Unavailable
 * instead builds an empty configuration that keeps the callback path and a reason why no usable
 * configuration exists. Only the credential is checked for null; the other values are stored as
 * given.
 */
using Seq.Features.Users.OpenIdConnect.Credentials;

namespace Seq.Features.Users.OpenIdConnect;

class OpenIdConnectSettings
{
    public OpenIdConnectSettings(
        string authority,
        string clientId,
        OpenIdConnectCredential credential,
        IEnumerable<string> scopes,
        string? endSessionRedirectUri,
        string callbackPath,
        string? metadataAddress,
        string? credentialHost = null)
    {
        Authority = authority;
        ClientId = clientId;
        Credential = credential ?? throw new ArgumentNullException(nameof(credential));
        Scopes = scopes;
        EndSessionRedirectUri = endSessionRedirectUri;
        CallbackPath = callbackPath;
        MetadataAddress = metadataAddress;
        CredentialHost = credentialHost;
    }

    public static OpenIdConnectSettings Unavailable(string callbackPath, string reason)
    {
        // Empty strings, an empty scope list and NoCredential.Instance fill the required values,
        // and a non-null UnavailableReason marks the result as unusable.
        return new OpenIdConnectSettings("", "", NoCredential.Instance, Array.Empty<string>(), null, callbackPath, null, "")
        {
            UnavailableReason = reason ?? throw new ArgumentNullException(nameof(reason))
        };
    }

    public string Authority { get; }
    public string ClientId { get; }
    public OpenIdConnectCredential Credential { get; }
    public IEnumerable<string> Scopes { get; }
    public string? EndSessionRedirectUri { get; }
    public string CallbackPath { get; }
    public string? MetadataAddress { get; }
    public string? CredentialHost { get; }

    /// <summary>
    /// The private init means only Unavailable sets this, so instances built through the
    /// constructor always have it null.
    /// </summary>
    public string? UnavailableReason { get; private init; }
}
