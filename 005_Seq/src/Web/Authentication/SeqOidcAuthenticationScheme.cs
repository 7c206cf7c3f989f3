/*
 * Builds and registers the ASP.NET Core OpenID Connect authentication scheme from Seq's stored
 * settings, and rebuilds it whenever ApplySettings runs. ApplySettings looks up the provider
 * profile, reads its settings, and fills a fresh OpenIdConnectOptions through SetOptions. It then
 * swaps those options into the options cache, post-configures them and registers the handler, with
 * a cookie scheme beside it. SetOptions either configures a working code-flow client, or, when the
 * settings carry an unavailable reason, a stub whose events redirect every sign-in to the login
 * error page. Client authentication uses a shared secret or a signed client assertion, and the
 * endpoints can optionally be pinned to a credential host.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Seq.Engine.Certificates;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Flags;
using Seq.Features.Settings;
using Seq.Features.Users.OpenIdConnect;
using Seq.Features.Users.OpenIdConnect.ClientAssertions;
using Seq.Features.Users.OpenIdConnect.Credentials;
using Seq.Util.Http;

namespace Seq.Web.Authentication;

/// <summary>
/// Holds the services needed to rebuild the scheme, so one instance can apply settings again after
/// they change.
/// </summary>
class SeqOidcAuthenticationScheme
{
    readonly IAuthenticationSchemeProvider _schemeProvider;
    /// <summary>
    /// Named options cache that OpenIdConnectHandler reads its options from; ApplySettings replaces
    /// the entry for AuthenticationScheme directly.
    /// </summary>
    readonly IOptionsMonitorCache<OpenIdConnectOptions> _oidcOptionsCache;
    /// <summary>
    /// Fills in handler defaults for options built by hand, since these options never pass through
    /// the normal options pipeline.
    /// </summary>
    readonly OpenIdConnectPostConfigureOptions _pco;
    readonly SystemSettings _settings;
    readonly IPortableEncryption _encryption;
    readonly IFeatureFlags _featureFlags;
    readonly IFilesystemCertificateStore _certificateStore;
    readonly EntraIdTrustedAuthorities _trustedEntraIdAuthorities;

    /// <summary>
    /// Used both as the scheme name and as the options cache key, so the two always match.
    /// </summary>
    public const string AuthenticationScheme = "Seq OIDC";

    public SeqOidcAuthenticationScheme(
        IAuthenticationSchemeProvider schemeProvider,
        IOptionsMonitorCache<OpenIdConnectOptions> oidcOptionsCache,
        OpenIdConnectPostConfigureOptions pco,
        SystemSettings settings,
        IPortableEncryption encryption,
        IFeatureFlags featureFlags,
        IFilesystemCertificateStore certificateStore,
        EntraIdTrustedAuthorities trustedEntraIdAuthorities)
    {
        _schemeProvider = schemeProvider ?? throw new ArgumentNullException(nameof(schemeProvider));
        _oidcOptionsCache = oidcOptionsCache ?? throw new ArgumentNullException(nameof(oidcOptionsCache));
        _pco = pco ?? throw new ArgumentNullException(nameof(pco));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _featureFlags = featureFlags ?? throw new ArgumentNullException(nameof(featureFlags));
        _certificateStore = certificateStore ?? throw new ArgumentNullException(nameof(certificateStore));
        _trustedEntraIdAuthorities = trustedEntraIdAuthorities ?? throw new ArgumentNullException(nameof(trustedEntraIdAuthorities));

        // These messages are logged with PII hardcoded so this isn't really gated behind the log channels
        // we might expect it to be. It also means we need to manage this flag outside of the logging scope
        // - if we tried to do it in the middleware, we'd end up with lots of race conditions with in-flight messages
        // that had already started processing at that point.
        // https://github.com/AzureAD/azure-activedirectory-identitymodel-extensions-for-dotnet/blob/e881fdee704fc9fcdbbcc6ea78c00755812e106b/src/Microsoft.IdentityModel.Protocols/LogMessages.cs#L87
        IdentityModelEventSource.ShowPII = featureFlags.IsEnabled(FeatureFlag.OidcShowPiiInLogs);
    }

    /// <summary>
    /// Convenience overload that builds client assertion providers from the certificate store,
    /// using the configured client id.
    /// </summary>
    internal static void SetOptions(OpenIdConnectOptions options, OpenIdConnectSettings oidcSettings, IFeatureFlags flags, IFilesystemCertificateStore certificateStore)
    {
        SetOptions(options, oidcSettings, flags, credential => ClientAssertionProviders.Create(credential, oidcSettings.ClientId, certificateStore));
    }

    /// <summary>
    /// The provider factory is taken as a delegate so callers can supply their own; it is only
    /// called when the credential is not a client secret.
    /// </summary>
    internal static void SetOptions(OpenIdConnectOptions options, OpenIdConnectSettings oidcSettings, IFeatureFlags flags, Func<OpenIdConnectCredential?, IClientAssertionProvider> createClientAssertionProvider)
    {
        // An unavailable reason replaces the whole configuration, so none of the settings below
        // are applied in that case.
        if (oidcSettings.UnavailableReason != null)
        {
            SetUnavailableOptions(options, oidcSettings, oidcSettings.UnavailableReason);
            return;
        }

        options.Authority = oidcSettings.Authority;
        options.ClientId = oidcSettings.ClientId;
        SetClientCredential(options, oidcSettings, createClientAssertionProvider);

        // Authorization code flow: the browser only carries a code, which the server swaps for
        // tokens at the token endpoint.
        options.ResponseType = "code";
        // User info is fetched unless the avoid flag is set.
        options.GetClaimsFromUserInfoEndpoint = !flags.IsEnabled(FeatureFlag.OidcAvoidUserInfoEndpoint);

        // https://auth0.com/blog/id-token-access-token-what-is-the-difference/
        options.ClaimActions.MapUniqueJsonKey("email_verified", "email_verified");

        // Samesite=None broke Entra authentication in ~August 2024
        options.NonceCookie.SameSite = SameSiteMode.Unspecified;
        options.CorrelationCookie.SameSite = SameSiteMode.Unspecified;

        // Discovery, token and user info calls go through the application's shared HTTP stack.
        options.BackchannelHttpHandler = HttpStack.CreateMessageHandler();

        // Test-only switch: allows HTTP metadata and lets the nonce and correlation cookies travel
        // over plain HTTP with Lax SameSite. The same RequireHttpsMetadata value later lets
        // endpoint checks accept insecure URLs.
        if (flags.IsEnabled(FeatureFlag.TestOidcAllowInsecureProvider))
        {
            options.RequireHttpsMetadata = false;
            options.NonceCookie.SameSite = SameSiteMode.Lax;
            options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            options.CorrelationCookie.SameSite = SameSiteMode.Lax;
            options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        }

        // Without an explicit metadata address, discovery relies on Authority alone.
        if (!string.IsNullOrWhiteSpace(oidcSettings.MetadataAddress))
        {
            options.MetadataAddress = oidcSettings.MetadataAddress;
        }

        if (flags.IsEnabled(FeatureFlag.OidcSaveTokens))
        {
            options.SaveTokens = true;
        }

        // Clearing first stops the handler's default scopes from being mixed with the configured
        // ones.
        options.Scope.Clear();
        foreach (var scope in oidcSettings.Scopes)
        {
            options.Scope.Add(scope);
        }

        // The stored path has no leading slash, so "signin-oidc" becomes "/signin-oidc".
        options.CallbackPath = new PathString("/" + oidcSettings.CallbackPath);

        options.Events.OnTokenValidated = context =>
        {
            // Resolved per request because the options are built outside any request scope.
            var auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();

            // Logs only the subject's name identifier, which is null if the principal lacks that
            // claim.
            AuditOperation.Advise(auditLog, new AuditSystemPrincipal(), "User", "OidcTokenValidated", "Token validated for claims principal with identifier {NameIdentifierClaim}",
                new object[] { context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier) });
            return Task.CompletedTask;
        };

        options.Events.OnUserInformationReceived = context =>
        {
            var auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();

            AuditOperation.Advise(auditLog, new AuditSystemPrincipal(), "User", "OidcUserInformationReceived", "User information received for claims principal with identifier {NameIdentifierClaim}",
                new object[] { context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier) });
            return Task.CompletedTask;
        };

        // Pulls the OAuth error and description from the failure's Data dictionary, falling back
        // to fixed text when the failure or either key is missing.
        options.Events.OnRemoteFailure = context =>
        {
            var error = context.Failure?.Data["error"] as string ?? "No error provided";
            var description = context.Failure?.Data["error_description"] as string ?? "No extended description available";
            Serilog.Log.Error(context.Failure, "OpenID Connect authentication failed with {Error} / {ErrorDescription}",
                error,
                description);

            // The user sees the description, not the exception; HandleResponse stops the handler's
            // default failure processing so this redirect stands.
            RedirectToLoginError(context.Request, context.Response, description);
            context.HandleResponse();
            return Task.CompletedTask;
        };

        /* This doesn't perform a standard Single Sign-Out procedure, simply removing the session at the
         * Seq server and bouncing to the protocol server's exit page. The alternative is to utilize the
         * "end_session_endpoint" (front-channel) or "revocation_endpoint" (back-channel) exposed in the
         * protocol server's metadata document, along with the optional id_token_hint to signal which
         * user agent to log out. However, support for these endpoints is exceedingly limited.
         */
        options.Events.OnRedirectToIdentityProviderForSignOut = context =>
        {
            // https://openid.net/specs/openid-connect-rpinitiated-1_0.html#rfc.section.2
            if (string.IsNullOrEmpty(context.ProtocolMessage.ClientId))
            {
                // Client id is filled in only when the handler has not already set one.
                context.ProtocolMessage.ClientId = options.ClientId;
            }

            // An issuer address already supplied from the provider's metadata is kept; only a
            // missing one is replaced.
            if (string.IsNullOrEmpty(context.ProtocolMessage.IssuerAddress))
            {
                // An administrator's explicit end-session URI wins over the guessed default.
                if (!string.IsNullOrEmpty(oidcSettings.EndSessionRedirectUri))
                {
                    context.ProtocolMessage.IssuerAddress = oidcSettings.EndSessionRedirectUri;
                }
                else
                {
                    // Builds the default from the authority: a path of "/tenant" becomes
                    // "/tenant/logout", and a bare host becomes "/logout".
                    var endSessionUri = new UriBuilder(options.Authority!);
                    if (!endSessionUri.Path.EndsWith('/'))
                        endSessionUri.Path += '/';
                    /* Okta uses "v2/logout", the de-facto industry standard is "logout". This may be overridden
                     * by Seq's advertised metadata, and admins may additionally specify an override on the OIDC
                     * settings page.
                     *
                     * The OIDC spec suggests that this endpoint may be exposed under the "end_session_endpoint"
                     * key in the protocol server's metadata document, but this doesn't seem to be widely (at all)
                     * implemented. https://en.wikipedia.org/wiki/List_of_OAuth_2.0-supporting_login_providers
                     */
                    endSessionUri.Path += "logout";

                    // Logged at warning level on each sign-out that falls back to the guessed URI.
                    Serilog.Log.Warning("The OpenID Connect server does not support session management and no end-session URI was supplied; defaulting to {EndSessionUri}", endSessionUri.Uri);
                    context.ProtocolMessage.IssuerAddress = endSessionUri.Uri.ToString();
                }
            }

            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Turns the scheme into a stub that never contacts a provider but still owns the callback
    /// path, so responses that arrive anyway are caught and redirected.
    /// </summary>
    static void SetUnavailableOptions(OpenIdConnectOptions options, OpenIdConnectSettings oidcSettings, string reason)
    {
        // Clearing Authority and MetadataAddress means post-configuration has no discovery
        // location to fetch from.
        options.Authority = null;
        options.MetadataAddress = null;
        // A non-null configuration stops the handler attempting discovery.
        options.Configuration = new OpenIdConnectConfiguration();

        options.ClientId = oidcSettings.ClientId;
        // No secret is kept while sign-in is unavailable.
        options.ClientSecret = null;
        options.ResponseType = "code";
        options.Scope.Clear();
        options.CallbackPath = new PathString("/" + oidcSettings.CallbackPath);

        // Sign-in attempts go straight back to the login page with the reason instead of leaving
        // for a provider.
        options.Events.OnRedirectToIdentityProvider = context =>
        {
            Serilog.Log.Error("OpenID Connect sign-in is unavailable: {UnavailableReason}", reason);
            RedirectToLoginError(context.Request, context.Response, reason);
            context.HandleResponse();
            return Task.CompletedTask;
        };

        // Catches any provider response posted to the callback path before the handler tries to
        // validate it.
        options.Events.OnMessageReceived = context =>
        {
            Serilog.Log.Error("OpenID Connect sign-in is unavailable, so the provider's response was ignored: {UnavailableReason}", reason);
            RedirectToLoginError(context.Request, context.Response, reason);
            context.HandleResponse();
            return Task.CompletedTask;
        };

        options.Events.OnRemoteFailure = context =>
        {
            Serilog.Log.Error(context.Failure, "OpenID Connect sign-in is unavailable: {UnavailableReason}", reason);
            RedirectToLoginError(context.Request, context.Response, reason);
            context.HandleResponse();
            return Task.CompletedTask;
        };

        // Normally moot, since OnMessageReceived and OnRemoteFailure both guard all requests.
        options.Events.OnAuthorizationCodeReceived = _ => throw new InvalidOperationException("OpenID Connect sign-in is unavailable: " + reason);
        options.Events.OnPushAuthorization = _ => throw new InvalidOperationException("OpenID Connect sign-in is unavailable: " + reason);

        options.Events.OnRedirectToIdentityProviderForSignOut = context =>
        {
            // Sign-out just returns to Seq's base URL, since there is no provider to end a session
            // at.
            context.Response.Redirect(SeqAspNetCoreController.GetApplicationBaseUrl(context.Request).ToString());
            context.HandleResponse();
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Sends the browser to the front-end login route with an error and description, for example a
    /// description of "bad client" becomes "description=bad%20client".
    /// </summary>
    static void RedirectToLoginError(HttpRequest request, HttpResponse response, string description)
    {
        // Keeps the base URL's scheme, host and path; only the fragment is set, so the route is
        // read by the front end rather than the server.
        var baseUrl = SeqAspNetCoreController.GetApplicationBaseUrl(request);

        var uriBuilder = new UriBuilder(baseUrl)
        {
            /* This needs to be an absolute URL to be processed by the JS front-end.
             * We are trading on the fact that WebUI.mapUri bases any partial URIs on window.location.
             */
            Fragment = "/login?error=" + Uri.EscapeDataString("OpenID Connect authentication failed") +
                        "&description=" + Uri.EscapeDataString(description)
        };

        response.Redirect(uriBuilder.Uri.ToString());
    }

    /// <summary>
    /// Chooses client authentication for the token and pushed authorization requests, wiring the
    /// events that run before each one.
    /// </summary>
    static void SetClientCredential(OpenIdConnectOptions options, OpenIdConnectSettings oidcSettings, Func<OpenIdConnectCredential?, IClientAssertionProvider> createClientAssertionProvider)
    {
        var credentialHost = oidcSettings.CredentialHost;

        // A secret is sent by the handler's own client authentication; these events only check the
        // endpoints.
        if (oidcSettings.Credential is ClientSecretCredential secretCredential)
        {
            options.ClientSecret = secretCredential.ClientSecret;

            // With no credential host, nothing restricts where the secret goes, so no events are
            // added.
            if (credentialHost is null)
                return;

            options.Events.OnAuthorizationCodeReceived = async context =>
            {
                var request = context.TokenEndpointRequest;
                if (request is null)
                    return;

                // The request's own endpoint is preferred; metadata is consulted only when it is
                // null, and a missing token endpoint there throws.
                var tokenEndpoint = request.TokenEndpoint ?? await GetTokenEndpointAsync(context.Options, context.HttpContext.RequestAborted);

                // Insecure URLs are allowed only when HTTPS metadata is not required, which only
                // the test flag turns off.
                EnsureOnCredentialHost(tokenEndpoint, credentialHost, "token", !context.Options.RequireHttpsMetadata);
                // Writing back the resolved endpoint makes the checked address the one the request
                // is sent to.
                request.TokenEndpoint = tokenEndpoint;
            };

            // This secret-path check covers the pushed authorization endpoint only; the token
            // endpoint is checked when the code is exchanged.
            options.Events.OnPushAuthorization = async context =>
            {
                var cancellationToken = context.HttpContext.RequestAborted;
                var par = await GetPushedAuthorizationEndpointAsync(context.Options, cancellationToken);
                EnsureOnCredentialHost(par!, credentialHost, "pushed authorization request", !context.Options.RequireHttpsMetadata);
            };

            return;
        }

        // Cleared so the handler never sends a secret alongside the assertion.
        options.ClientSecret = null;

        // Created once per SetOptions call and shared by every sign-in through the closures below.
        var assertionProvider = createClientAssertionProvider(oidcSettings.Credential);

        options.Events.OnAuthorizationCodeReceived = async context =>
        {
            var request = context.TokenEndpointRequest;
            if (request is null)
                return;

            var cancellationToken = context.HttpContext.RequestAborted;

            // Unlike the secret path, the host check here is optional: without a credential host
            // any endpoint is used.
            var tokenEndpoint = request.TokenEndpoint ?? await GetTokenEndpointAsync(context.Options, cancellationToken);
            if (credentialHost is not null)
                EnsureOnCredentialHost(tokenEndpoint, credentialHost, "token", !context.Options.RequireHttpsMetadata);
            request.TokenEndpoint = tokenEndpoint;

            // The assertion is requested for the endpoint the request will actually go to.
            var assertion = await assertionProvider.GetClientAssertionAsync(tokenEndpoint, cancellationToken);
            // The secret is cleared on the request as well, so the assertion is the only client
            // credential sent.
            request.ClientSecret = null;
            request.ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
            request.ClientAssertion = assertion;
        };

        options.Events.OnPushAuthorization = async context =>
        {
            var cancellationToken = context.HttpContext.RequestAborted;

            // The token endpoint is looked up even here, because the assertion below is created
            // for the token endpoint, not the pushed authorization endpoint.
            var tokenEndpoint = await GetTokenEndpointAsync(context.Options, cancellationToken);
            if (credentialHost is not null)
            {
                EnsureOnCredentialHost(tokenEndpoint, credentialHost, "token", !context.Options.RequireHttpsMetadata);

                var parEndpoint = await GetPushedAuthorizationEndpointAsync(context.Options, cancellationToken);
                EnsureOnCredentialHost(parEndpoint!, credentialHost, "pushed authorization request", !context.Options.RequireHttpsMetadata);
            }

            var assertion = await assertionProvider.GetClientAssertionAsync(tokenEndpoint, cancellationToken);
            context.ProtocolMessage.ClientSecret = null;
            context.ProtocolMessage.ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
            context.ProtocolMessage.ClientAssertion = assertion;

            // Suppress the handler's built-in client authentication before the request is sent
            context.HandleClientAuthentication();
        };
    }

    /// <summary>
    /// Throws unless the endpoint parses as a provider URI, within the allowInsecure rule, on
    /// credentialHost; an empty host always throws, so every endpoint is refused.
    /// </summary>
    static void EnsureOnCredentialHost(string endpoint, string credentialHost, string description, bool allowInsecure)
    {
        if (credentialHost.Length == 0
            || !OpenIdConnectProbe.TryParseProviderUri(endpoint, allowInsecure, out var endpointUri)
            || !OpenIdConnectProbe.IsOnHost(endpointUri, credentialHost))
        {
            throw new InvalidOperationException($"The {description} endpoint {endpoint} is not an HTTPS URL hosted by {credentialHost}, so Seq will not send credentials to it.");
        }
    }

    /// <summary>
    /// Prefers a fixed configuration, as set in unavailable mode, then the post-configured manager,
    /// and returns null if neither exists.
    /// </summary>
    static async Task<OpenIdConnectConfiguration?> GetConfigurationAsync(OpenIdConnectOptions options, CancellationToken cancellationToken)
    {
        return options.Configuration ?? (options.ConfigurationManager is { } manager
            ? await manager.GetConfigurationAsync(cancellationToken)
            : null);
    }

    /// <summary>
    /// Throws ClientAssertionUnavailableException when the configuration is missing or its token
    /// endpoint is null, empty or whitespace.
    /// </summary>
    static async Task<string> GetTokenEndpointAsync(OpenIdConnectOptions options, CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(options, cancellationToken);
        var tokenEndpoint = configuration?.TokenEndpoint;
        if (string.IsNullOrWhiteSpace(tokenEndpoint))
            throw new ClientAssertionUnavailableException("The OpenID Connect provider's metadata does not specify a token endpoint.", null);
        return tokenEndpoint;
    }

    /// <summary>
    /// May return null when the provider advertises no pushed authorization endpoint.
    /// </summary>
    static async Task<string?> GetPushedAuthorizationEndpointAsync(OpenIdConnectOptions options, CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(options, cancellationToken);
        return configuration?.PushedAuthorizationRequestEndpoint;
    }

    /// <summary>
    /// Rebuilds the scheme from current settings. The order matters: old options are removed before
    /// new ones are added, post-configuration runs before the handler is registered, and the scheme
    /// is added only after its options are ready.
    /// </summary>
    public async Task ApplySettings()
    {
        // Any provider without a profile, including none configured, disables OpenID Connect
        // entirely.
        if (!OpenIdConnectAuthenticator.TryGetProviderProfile(_settings.Current.AuthenticationProvider, out var providerConfiguration))
        {
            _schemeProvider.RemoveScheme(AuthenticationScheme);

            // If the user just disables OIDC, fall back to forms (do not log out).
            _schemeProvider.RemoveScheme(CookieAuthenticationDefaults.AuthenticationScheme);
            return;
        }

        Serilog.Log.Information("Enabling OpenID Connect authentication");

        // The cookie scheme is added only if absent, since adding a scheme name that already
        // exists fails.
        var authenticationScheme = await _schemeProvider.GetSchemeAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        if (authenticationScheme is null)
        {
            _schemeProvider.AddScheme(new AuthenticationScheme(CookieAuthenticationDefaults.AuthenticationScheme, CookieAuthenticationDefaults.AuthenticationScheme, typeof(CookieAuthenticationHandler)));
        }

        // Removing the old scheme and its cached options lets the next request build a handler
        // against the replacement options.
        var oidcAuthenticationScheme = await _schemeProvider.GetSchemeAsync(AuthenticationScheme);
        if (oidcAuthenticationScheme is not null)
        {
            _schemeProvider.RemoveScheme(AuthenticationScheme);
            _oidcOptionsCache.TryRemove(AuthenticationScheme);
        }

        // Secrets are read through the encryption service, and Entra authorities are checked
        // against the trusted list.
        var oidcSettings = providerConfiguration.ReadSettings(_settings.Current, _encryption, _trustedEntraIdAuthorities);

        var options = new OpenIdConnectOptions();
        SetOptions(options, oidcSettings, _featureFlags, _certificateStore);

        // TryAdd returns false when a name is already present, so removing again guards against an
        // entry added in between.
        _oidcOptionsCache.TryRemove(AuthenticationScheme);
        if (!_oidcOptionsCache.TryAdd(AuthenticationScheme, options))
        {
            throw new InvalidOperationException("Could not set OpenID Connect options.");
        }

        // Supplies derived defaults, such as the configuration manager read by
        // GetConfigurationAsync; it must follow SetOptions because it depends on Authority,
        // MetadataAddress and Configuration.
        _pco.PostConfigure(AuthenticationScheme, options);

        _schemeProvider.AddScheme(new AuthenticationScheme(AuthenticationScheme, AuthenticationScheme, typeof(OpenIdConnectHandler)));
    }

    /// <summary>
    /// Suffixes the cookie name with the instance name so instances on one host keep separate
    /// cookies: "My Instance" gives ".Seq-Auth-My-Instance", and a blank name gives ".Seq-Auth".
    /// </summary>
    public static string AuthCookieName(string instanceName)
    {
        var result = ".Seq-Auth";

        if (!string.IsNullOrWhiteSpace(instanceName))
        {
            result += "-" + instanceName.Replace(" ", "-");
        }

        return result;
    }
}
