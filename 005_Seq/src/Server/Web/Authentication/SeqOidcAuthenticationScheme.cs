/*
 * Builds and registers an OpenID Connect sign-in scheme at runtime from the current system
 * settings. ApplySettings resolves a provider profile from the configured authentication provider
 * and, if there is none, removes both the OIDC scheme and the "Cookies" scheme. Otherwise it makes
 * sure a cookie scheme exists, drops any earlier OIDC scheme and cached options, builds fresh
 * options through SetOptions, caches and post-configures them, and then registers the scheme.
 * AuthCookieName derives the name of the auth cookie for a given instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Logging;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Flags;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;
using Seq.Util.Http;
using Serilog;

namespace Seq.Server.Web.Authentication;

class SeqOidcAuthenticationScheme
{
    readonly IAuthenticationSchemeProvider _schemeProvider;
    readonly IOptionsMonitorCache<OpenIdConnectOptions> _oidcOptionsCache;
    /// <summary>
    /// Options are built by hand rather than through the options pipeline, so this post-configure
    /// step is run explicitly to fill in derived values such as the configuration manager.
    /// </summary>
    readonly OpenIdConnectPostConfigureOptions _pco;
    readonly SystemSettings _settings;
    readonly IPortableEncryption _encryption;
    readonly IFeatureFlags _featureFlags;

    public const string AuthenticationScheme = "Seq OIDC";

    public SeqOidcAuthenticationScheme(IAuthenticationSchemeProvider schemeProvider,
        IOptionsMonitorCache<OpenIdConnectOptions> oidcOptionsCache,
        OpenIdConnectPostConfigureOptions pco, SystemSettings settings, IPortableEncryption encryption,
        IFeatureFlags featureFlags)
    {
        _schemeProvider = schemeProvider ?? throw new ArgumentNullException(nameof(schemeProvider));
        _oidcOptionsCache = oidcOptionsCache ?? throw new ArgumentNullException(nameof(oidcOptionsCache));
        _pco = pco ?? throw new ArgumentNullException(nameof(pco));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _featureFlags = featureFlags ?? throw new ArgumentNullException(nameof(featureFlags));

        // ShowPII is process-wide and static, and it is set only here, so a later change to the
        // flag takes effect only when a new instance is constructed.
        IdentityModelEventSource.ShowPII = featureFlags.IsEnabled(FeatureFlag.OidcShowPiiInLogs);
    }

    /// <summary>
    /// Mutates the supplied options in place. The event handlers below capture both options and
    /// oidcSettings, so they see those exact objects for the lifetime of the scheme.
    /// </summary>
    internal static void SetOptions(OpenIdConnectOptions options, OpenIdConnectSettings oidcSettings, IFeatureFlags flags)
    {
        options.Authority = oidcSettings.Authority;
        options.ClientId = oidcSettings.ClientId;
        options.ClientSecret = oidcSettings.ClientSecret;

        options.ResponseType = "code";
        options.GetClaimsFromUserInfoEndpoint = !flags.IsEnabled(FeatureFlag.OidcAvoidUserInfoEndpoint);

        // None lets the nonce and correlation cookies travel with the cross-site callback from the
        // identity provider.
        options.NonceCookie.SameSite = options.CorrelationCookie.SameSite = SameSiteMode.None;

        options.BackchannelHttpHandler = HttpStack.CreateMessageHandler(
            null,
            null,
            null,
            false,
            false,
            false);
            
        // A blank metadata address is skipped, which leaves the handler to derive the discovery
        // document address from Authority.
        if (!string.IsNullOrWhiteSpace(oidcSettings.MetadataAddress))
            options.MetadataAddress = oidcSettings.MetadataAddress!;
            
        if (flags.IsEnabled(FeatureFlag.OidcSaveTokens))
            options.SaveTokens = true;

        // With PKCE, the handler is wrapped in a client that adds an Origin header to every
        // backchannel request. The handler is then cleared so that the prepared Backchannel client
        // is the one used.
        if (flags.IsEnabled(FeatureFlag.OidcEnablePkce))
        {
            options.UsePkce = true;
            
            var backchannelClient = new HttpClient(options.BackchannelHttpHandler);
            backchannelClient.DefaultRequestHeaders.Add("Origin", "backchannel-seq");
            options.BackchannelHttpHandler = null;
            options.Backchannel = backchannelClient;
        }

        // Clearing discards the library's default scopes, so the configured Scopes become the
        // complete list that is requested.
        options.Scope.Clear();
        foreach (var scope in oidcSettings.Scopes)
            options.Scope.Add(scope);

        // A setting of "signin" becomes the path "/signin".
        options.CallbackPath = new PathString("/" + oidcSettings.CallbackPath);

        // The audit entry is recorded under the system principal and carries the name-identifier
        // claim, or null when there is no principal. The audit log is resolved from the current
        // request's services on each call.
        options.Events.OnTokenValidated = context =>
        {
            var auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();

            auditLog.Advise(new AuditSystemPrincipal(), "User", "OidcTokenValidated",
                "Token validated for claims principal with identifier {NameIdentifierClaim}", context.Principal?.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"));

            return Task.CompletedTask;
        };

        options.Events.OnUserInformationReceived = context =>
        {
            var auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();

            auditLog.Advise(new AuditSystemPrincipal(), "User", "OidcUserInformationReceived",
                "User information received for claims principal with identifier {NameIdentifierClaim}", context.Principal?.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"));

            return Task.CompletedTask;
        };

        // Only the error description is passed to the login page; the error code is written to the
        // log only. HandleResponse stops the default failure processing after the redirect is
        // issued.
        options.Events.OnRemoteFailure = context =>
        {
            var baseUrl = SeqAspNetCoreController.GetApplicationBaseUrl(context.Request);

            var redirectUrl = new UriBuilder(baseUrl);
            var error = context.Failure?.Data["error"] as string ?? "No error provided";
            var errorDescription = context.Failure?.Data["error_description"] as string ?? "No extended description available";

            Log.Error(context.Failure, "OpenID Connect authentication failed with {Error} / {ErrorDescription}", error, errorDescription);
            // The route is placed in the fragment, so a description of "bad client" ends as
            // "#/login?error=OpenID%20Connect%20authentication%20failed&description=bad%20client".
            redirectUrl.Fragment = "/login?error=OpenID%20Connect%20authentication%20failed&description=" + Uri.EscapeDataString(errorDescription);

            context.Response.Redirect(redirectUrl.Uri.ToString());
            context.HandleResponse();

            return Task.CompletedTask;
        };

        options.Events.OnRedirectToIdentityProviderForSignOut = context =>
        {
            if (string.IsNullOrEmpty(context.ProtocolMessage.ClientId))
                context.ProtocolMessage.ClientId = options.ClientId;

            // An empty issuer address means the discovery metadata gave no end-session endpoint. A
            // configured EndSessionRedirectUri takes priority over the fallback built below.
            if (string.IsNullOrEmpty(context.ProtocolMessage.IssuerAddress))
            {
                if (!string.IsNullOrEmpty(oidcSettings.EndSessionRedirectUri))
                {
                    context.ProtocolMessage.IssuerAddress = oidcSettings.EndSessionRedirectUri;
                }
                else
                {
                    // "logout" is appended to the Authority path, so "/realm" becomes
                    // "/realm/logout" and "/" becomes "/logout".
                    var defaultIssuer = new UriBuilder(options.Authority);
                    if (!defaultIssuer.Path.EndsWith('/')) defaultIssuer.Path += "/";
                    defaultIssuer.Path += "logout";

                    Log.Warning("The OpenID Connect server does not support session management and no end-session URI was supplied; defaulting to {EndSessionUri}", defaultIssuer.Uri);
                    context.ProtocolMessage.IssuerAddress = defaultIssuer.Uri.ToString();
                }
            }

            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Can be called again after settings change; each call replaces the OIDC scheme and its
    /// options.
    /// </summary>
    public async Task ApplySettings()
    {
        if (!OpenIdConnectAuthenticator.TryGetProviderProfile(_settings.Current.AuthenticationProvider,
                out var providerConfiguration))
        {
            _schemeProvider.RemoveScheme(AuthenticationScheme);
            _schemeProvider.RemoveScheme("Cookies");
            return;
        }
        
        Log.Information("Enabling OpenID Connect authentication");

        // The cookie scheme is added only when it is absent, so it is kept across repeated calls
        // while OIDC stays enabled.
        if (await _schemeProvider.GetSchemeAsync("Cookies") is null)
        {
            _schemeProvider.AddScheme(new(
                "Cookies",
                "Cookies",
                typeof(CookieAuthenticationHandler)
            ));
        }
        
        if (await _schemeProvider.GetSchemeAsync(AuthenticationScheme) is not null)
        {
            _schemeProvider.RemoveScheme(AuthenticationScheme);
            _oidcOptionsCache.TryRemove(AuthenticationScheme);
        }
        var oidcSettings = providerConfiguration.ReadSettings(_settings.Current,  _encryption);

        var options = new OpenIdConnectOptions();
        SetOptions(options, oidcSettings, _featureFlags);

        // The cache can still hold options even when no scheme was registered. TryAdd fails for an
        // existing key, so the entry is cleared unconditionally first.
        _oidcOptionsCache.TryRemove(AuthenticationScheme);
            
        if (!_oidcOptionsCache.TryAdd(AuthenticationScheme, options))
            throw new InvalidOperationException("Could not set OpenID Connect options.");
            
        // Post-configuration finishes before the scheme is added, so the handler created for the
        // scheme reads completed options from the cache.
        _pco.PostConfigure(AuthenticationScheme, options);
        _schemeProvider.AddScheme(new(
            AuthenticationScheme,
            AuthenticationScheme,
            typeof(OpenIdConnectHandler)
        ));
    }

    /// <summary>
    /// Only spaces are replaced: "Prod A" gives ".Seq-Auth-Prod-A", while a null or whitespace name
    /// gives ".Seq-Auth".
    /// </summary>
    public static string AuthCookieName(string? instanceName)
    {
        var authCookie = ".Seq-Auth";
        
        if (!string.IsNullOrWhiteSpace(instanceName))
            authCookie += "-" + instanceName.Replace(" ", "-");
        
        return authCookie;
    }
}
