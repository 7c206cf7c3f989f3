/*
 * Immutable holder for OpenID Connect connection settings, produced by
 * OpenIdConnectProviderProfile.ReadSettings, with every value fixed at construction.
 */
using System.Collections.Generic;

namespace Seq.Server.Features.Users.OpenIdConnect;

/// <summary>
/// The primary-constructor parameters are copied straight into read-only properties.
/// </summary>
class OpenIdConnectSettings(string authority, string clientId, string clientSecret, IEnumerable<string> scopes, string endSessionRedirectUri, string callbackPath, string metadataAddress)
{
    public string Authority { get; } = authority;
    public string ClientId { get; } = clientId;
    public string ClientSecret { get; } = clientSecret;
    public IEnumerable<string> Scopes { get; } = scopes;
    public string EndSessionRedirectUri { get; } = endSessionRedirectUri;
    public string CallbackPath { get; } = callbackPath;
    public string MetadataAddress { get; } = metadataAddress;
}
