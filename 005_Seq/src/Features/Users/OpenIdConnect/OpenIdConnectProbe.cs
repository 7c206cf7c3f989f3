/*
 * Checks an OpenID Connect provider's setup from outside. It fetches the discovery document,
 * checks the issuer, endpoints and signing key set, and tests the client credentials by redeeming
 * a made-up authorization code. CreateHttpClient supplies a client with limits, GetMetadataAddress
 * and TryParseProviderUri build and check addresses, and DiscoverAsync and RedeemInvalidCodeAsync
 * make the requests. Problems found in a response are returned as a message, with the details
 * logged and a generic unverified message often shown in their place.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Seq.Util.Http;
using Serilog;

namespace Seq.Features.Users.OpenIdConnect;

static class OpenIdConnectProbe
{
    static readonly ILogger Log = Serilog.Log.ForContext(typeof(OpenIdConnectProbe));

    /// <summary>
    /// Provider error descriptions longer than this many characters are cut by Truncate.
    /// </summary>
    const int MaximumErrorDescriptionLength = 500;
    const string UnverifiedMessage = "The client credentials could not be verified, check the Seq server log for details.";

    public static HttpClient CreateHttpClient()
    {
        var handler = HttpStack.CreateMessageHandler();

        // With disposeHandler true, disposing the client also disposes the handler. The 10-second
        // timeout and the 1 << 20 = 1,048,576-byte buffer cap limit slow or oversized responses.
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 1 << 20
        };
    }

    public static string GetMetadataAddress(string authority)
    {
        // A slash is appended only when missing, so authorities ending in "tenant" and "tenant/"
        // both become "tenant/.well-known/openid-configuration".
        if (!authority.EndsWith('/')) authority += "/";
        return authority + ".well-known/openid-configuration";
    }

    public static bool TryParseProviderUri(string value, bool allowInsecure, out Uri uri)
    {
        // Only absolute URIs qualify. HTTPS always passes, plain HTTP passes only with
        // allowInsecure, and any other scheme fails.
        return Uri.TryCreate(value, UriKind.Absolute, out uri!) &&
               (uri.Scheme == Uri.UriSchemeHttps || allowInsecure && uri.Scheme == Uri.UriSchemeHttp);
    }

    public static bool IsOnHost(Uri uri, string host)
    {
        // Only the host is compared, ignoring case; the port and path play no part.
        return uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<(OpenIdConnectConfiguration? Metadata, string? Error)> DiscoverAsync(HttpClient http, Uri metadataAddress, bool allowInsecure, CancellationToken cancellationToken)
    {
        // A non-success status gives null JSON and the generic message; exceptions from the
        // request itself, such as a timeout, are not caught here.
        var (json, error) = await GetDocumentAsync(http, metadataAddress, "metadata", cancellationToken);
        if (json == null) return (null, error);

        OpenIdConnectConfiguration metadata;
        try
        {
            metadata = OpenIdConnectConfiguration.Create(json);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException)
        {
            Log.Warning("The document at {MetadataAddress} is not valid OpenID Connect provider metadata", metadataAddress);
            return (null, UnverifiedMessage);
        }

        // Issuer and authorization endpoint only have to be non-blank. The token endpoint and the
        // JWKS location must also parse as allowed absolute URIs, and a null value fails that
        // parse too.
        if (string.IsNullOrWhiteSpace(metadata.Issuer) || string.IsNullOrWhiteSpace(metadata.AuthorizationEndpoint))
        {
            Log.Warning("The provider metadata at {MetadataAddress} does not specify an issuer and authorization endpoint", metadataAddress);
            return (null, UnverifiedMessage);
        }

        if (!TryParseProviderUri(metadata.TokenEndpoint, allowInsecure, out _))
            return (null, $"The provider metadata at {metadataAddress} does not specify an HTTPS token endpoint.");

        if (!TryParseProviderUri(metadata.JwksUri, allowInsecure, out var jwksUri))
            return (null, $"The provider metadata at {metadataAddress} does not specify an HTTPS signing key (JWKS) location.");

        //
        // The signing key set itself is retrieved and checked too.
        //
        
        var (jwksJson, jwksError) = await GetDocumentAsync(http, jwksUri, "signing key", cancellationToken);
        if (jwksJson == null) return (null, jwksError);

        try
        {
            var keys = new JsonWebKeySet(jwksJson);

            // A set that parses but holds zero keys is rejected, because no token signature could
            // be checked against it.
            if (keys.Keys.Count == 0)
                return (null, $"The signing key set at {jwksUri} contains no keys.");
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or InvalidOperationException)
        {
            Log.Warning("The document at {JwksUri} is not a valid JSON Web Key Set", jwksUri);
            return (null, UnverifiedMessage);
        }

        Log.Information("Retrieved provider metadata from {MetadataAddress}", metadataAddress);
        return (metadata, null);
    }

    static async Task<(string? Json, string? Error)> GetDocumentAsync(HttpClient http, Uri uri, string description, CancellationToken cancellationToken)
    {
        // The response is disposed when the method returns, after its body has been read into a
        // string.
        using var response = await http.GetAsync(uri, cancellationToken);
        
        if (!response.IsSuccessStatusCode)
        {
            Log.Warning("The {Description} request to {Uri} returned {StatusCode} {ReasonPhrase}", description, uri, (int) response.StatusCode, response.ReasonPhrase);
            return (null, UnverifiedMessage);
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return (json, null);
    }

    //
    // A random authorization code is redeemed: an `invalid_grant` error means the client credentials were
    // accepted, while `invalid_client` or `unauthorized_client` means they were rejected.
    //
    
    public static async Task<(bool Verified, string Message)> RedeemInvalidCodeAsync(HttpClient http, string tokenEndpoint, string clientId, string redirectUri, IEnumerable<KeyValuePair<string, string>> clientAuthentication, CancellationToken cancellationToken)
    {
        // The code is a fresh GUID in 32-hex-digit "n" form, so it cannot match a code the
        // provider issued. client_id is always sent, and clientAuthentication adds whatever the
        // credential needs.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", Guid.NewGuid().ToString("n")),
            new("redirect_uri", redirectUri),
            new("client_id", clientId),
        };
        parameters.AddRange(clientAuthentication);

        // Exceptions from the request are not caught; the body is read and interpreted whatever
        // the status.
        using var response = await http.PostAsync(tokenEndpoint, new FormUrlEncodedContent(parameters), cancellationToken);
        var statusCode = (int) response.StatusCode;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return InterpretTokenResponse(statusCode, body);
    }

    internal static (bool Verified, string Message) InterpretTokenResponse(int statusCode, string body)
    {
        // A 2xx for a random code shows that the endpoint did not really check the code, so
        // nothing can be concluded about the credentials.
        if (statusCode is >= 200 and < 300)
        {
            Log.Warning("The token endpoint unexpectedly accepted an invalid authorization code, so the client credentials could not be verified");
            return (false, UnverifiedMessage);
        }
        
        var (error, description) = ReadError(body);
        if (description != null)
            description = Truncate(description);

        // Past the 2xx check only the OAuth error decides the result. For example, status 400 with
        // a body whose error is "invalid_client" and error_description is "bad secret" gives
        // (false, "The provider rejected the client (invalid_client): bad secret").
        switch (error)
        {
            case "invalid_grant":
                Log.Information("The provider accepted the client credentials");
                return (true, null!);
            case "invalid_client":
            case "unauthorized_client":
                return (false, "The provider rejected the client (" + error + ")" + (description != null ? ": " + description : ""));
            case null:
                Log.Warning("The token endpoint responded with status code {StatusCode} and no OAuth error, so the client credentials could not be verified", statusCode);
                return (false, UnverifiedMessage);
            default:
                return (false, "The provider responded with " + error + ", so the client credentials could not be verified" + (description != null ? ": " + description : ""));
        }
    }

    static (string? Error, string? Description) ReadError(string body)
    {
        try
        {
            // A null body becomes empty input, which Parse rejects with a JsonException, so it
            // ends as (null, null) like any other non-JSON body; JSON that isn't an object gives
            // the same result.
            using var json = JsonDocument.Parse(body ?? "");
            
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null);
            
            return (ReadString(json.RootElement, "error"), ReadString(json.RootElement, "error_description"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    static string? ReadString(JsonElement obj, string name)
    {
        // A property that is missing or isn't a JSON string counts as absent.
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    static string Truncate(string value)
    {
        // A 600-character description keeps its first 500 characters and gains an ellipsis, giving
        // 501 characters.
        return value.Length <= MaximumErrorDescriptionLength ? value : value[..MaximumErrorDescriptionLength] + "…";
    }
}
