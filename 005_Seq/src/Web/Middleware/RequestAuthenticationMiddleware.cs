/*
 * Works out who is making each request and records the result for the rest of the pipeline. An API
 * key from a header, the query string or, on SCIM paths, a bearer token is tried first. Failing
 * that, the principal comes from proxy mode, from the admin user when authentication is disabled,
 * or from an auth-cookie session checked against a CSRF token. The result, or the public principal
 * when nothing matched, goes into HttpContext.Items and onto the Serilog log context while later
 * middleware runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Seq.Api.Model.Shared;
using Seq.Cluster.ApiProxy;
using Seq.Data.Users;
using Seq.Features.Inputs;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Features.Users.OpenIdConnect;
using Seq.Metastore;
using System.Net;
using System.Security.Principal;
using Seq.Data.Inputs;
using Seq.Diagnostics.Ingestion;

namespace Seq.Web.Middleware;

class RequestAuthenticationMiddleware
{
    readonly RequestDelegate _next;
    /// <summary>
    /// Each dependency is wrapped in Lazy and is created only when a branch first uses it. For
    /// example, the session list is touched only when authentication is enabled and no API key
    /// matched.
    /// </summary>
    readonly Lazy<SystemSettings> _settings;
    readonly Lazy<SessionList> _sessionList;
    readonly Lazy<InputApiKeyCache> _inputApiKeys;
    readonly Lazy<OpenIdConnectIdentityMap> _oidcIdentityMap;
    /// <summary>
    /// This is null when no cluster proxy is supplied, and it is then treated as disabled.
    /// </summary>
    readonly ClusterApiProxy? _clusterApiProxy;
    
    public RequestAuthenticationMiddleware(
        RequestDelegate next,
        Lazy<SystemSettings> settings,
        Lazy<SessionList> sessionList,
        Lazy<InputApiKeyCache> inputApiKeys,
        Lazy<OpenIdConnectIdentityMap> oidcIdentityMap,
        ClusterApiProxy? clusterApiProxy = null)
    {
        _next = next;
        _settings = settings;
        _sessionList = sessionList;
        _inputApiKeys = inputApiKeys;
        _oidcIdentityMap = oidcIdentityMap;
        _clusterApiProxy = clusterApiProxy;
    }

    public async Task Invoke(HttpContext httpContext)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        
        // The session is resolved lazily from the HttpContext.RequestServices container, which will be disposed
        // at the end of the pipeline, so no cleanup is needed here.
        var session = httpContext.RequestServices.GetRequiredService<Lazy<DocumentSession>>();
        
        ISeqPrincipal? principal = null;
        InputApiKey? inputApiKey = null;
        
        var apiKeyToken = TryGetApiKeyToken(httpContext.Request);
        if (apiKeyToken != null)
        {
            // The lookup goes through the request's lazy document session and is cancelled if the
            // client aborts.
            inputApiKey = await _inputApiKeys.Value.TryGetAsync(session, apiKeyToken, httpContext.RequestAborted);

            // An unknown key is logged only on ingestion paths, and only in masked form. Elsewhere
            // it falls through silently to the other methods below.
            if (inputApiKey == null && ApiConstants.IsIngestionPath(httpContext.Request.Path))
            {
                var maskedToken = ApiKey.MaskToken(apiKeyToken);
                IngestionLog.Log.Debug("Payload from {ClientHostIP} specified invalid API key {Token}", httpContext.Connection.RemoteIpAddress, maskedToken);
            }

            // A matched key's ApiKey becomes the principal; the key itself is kept for the
            // ingestion counters item.
            if (inputApiKey != null)
                principal = inputApiKey.ApiKey;
        }

        if (principal == null)
        {
            // IsEnabled is called only when a proxy was supplied; the null-coalescing default
            // makes a missing proxy count as disabled.
            if (_clusterApiProxy?.IsEnabled(out _) ?? false)
            {
                // API proxying always bypasses authentication, as it's expected that the proxy hosts takes care of that.
                principal = SeqPrincipal.Public;
            }
            else if (!_settings.Value.Current.IsAuthenticationEnabled)
            {
                // This relies on not accepting API keys and proxying otherwise - as all users would otherwise be admin.
#pragma warning disable CA1508
                principal = ApiConstants.IsIngestionPath(httpContext.Request.Path) ? SeqPrincipal.Public : 
                    session.Value.Load<User>("user-admin");
#pragma warning restore CA1508
            }
            else
            {
                // With authentication on, the session cookie is the only remaining source; without
                // it the principal stays null and later becomes public.
                var haveAuthCookie = httpContext.Request.Cookies.TryGetValue(_sessionList.Value.AuthCookieName, out var cookiePayload);
                bool? userFromSession = null;
                string? userId = null;
                if (haveAuthCookie)
                {
                    // The session check receives the CSRF token state and whether this path
                    // extends the session's expiry. Its result replaces haveAuthCookie, so a
                    // rejected session is handled exactly like a missing cookie. Getting the CSRF
                    // token may read the form body.
                    haveAuthCookie = _sessionList.Value.TryGetSession(cookiePayload, 
                        await TryGetCsrfToken(httpContext.Request), 
                        ApiConstants.PathExtendsSessionExpiry(httpContext.Request.Path), 
                        out userFromSession,
                        out userId);
                }
                if (haveAuthCookie)
                {
                    // userFromSession is assigned by TryGetSession, and this branch is reached
                    // only after that call returned true.
                    if (userFromSession.Value)
                    {
                        // This kind of session also needs an authenticated, non-Windows identity
                        // that the OIDC identity map resolves to the same user id as the session.
                        // Any mismatch leaves the principal null.
                        if (httpContext.User.Identity is { IsAuthenticated: true } identity &&
                            !(identity is WindowsIdentity) &&
                            _oidcIdentityMap.Value.TryGetUser(httpContext.User, out var user) &&
                            user.Id == userId)
                        {
                            principal = user;
                        }
                    }
                    else
                    {
                        // Otherwise, the user id stored with the session is loaded as a User
                        // document through the request's session.
                        session.Value.TryLoad<User>(userId!, out var user);
                        principal = user;
                    }

                    // As a special extra precaution, as user principals may potentially come from other sources than OIDC,
                    // also double-check here and disable the user if their principal is no longer active.
                    if (principal is User { IsDeactivated: true })
                    {
                        principal = null;
                    }
                }
            }
        }

        // Anything unresolved, including a rejected session or a deactivated user, falls back to
        // the public principal instead of failing the request.
        ISeqPrincipal effectivePrincipal = principal ?? SeqPrincipal.Public;
        // Items.Add throws on a duplicate key, so this middleware can run only once per request.
        // The ingestion counters item is null unless an API key matched.
        httpContext.Items.Add("Seq-Principal", effectivePrincipal);
        httpContext.Items.Add("Seq-Ingestion-Counters", inputApiKey);
        // The principal's id and on-behalf-of id are attached to every log event written while
        // later middleware runs, and are removed when it returns.
        using (Serilog.Context.LogContext.PushProperty("Principal", new { effectivePrincipal.Id, effectivePrincipal.OnBehalfOfUserId }, true))
            await _next.Invoke(httpContext);
    }

    /// <summary>
    /// Checks for an API key in this order: the X-Seq-ApiKey header, then the apiKey query
    /// parameter, then a bearer Authorization header on SCIM paths only. A later source is
    /// consulted only when the earlier ones are empty or whitespace.
    /// </summary>
    static string? TryGetApiKeyToken(HttpRequest httpRequest)
    {
        var headerValue = httpRequest.Headers["X-Seq-ApiKey"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(headerValue))
            headerValue = (string?) httpRequest.Query["apiKey"];

        if (string.IsNullOrWhiteSpace(headerValue) && ApiConstants.IsScimPath(httpRequest.Path))
        {
            var authorization = httpRequest.Headers.Authorization.FirstOrDefault();
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // For "Bearer abc", the slice after the seven-character prefix yields "abc";
                // because the prefix match ignores case, "bearer abc" works too.
                headerValue = authorization["Bearer ".Length..];
            }
        }

        // A value made only of spaces trims to empty and is returned as null, meaning no key.
        var sanitized = headerValue?.Trim();
        return string.IsNullOrEmpty(sanitized) ? null : sanitized;
    }

    /// <summary>
    /// Finds the CSRF token from the X-Seq-CsrfToken header. Failing that, it looks in a WebSocket
    /// subprotocol prefixed seq.csrfToken., then in a csrftoken form field. With no token, it
    /// decides whether one was needed at all.
    /// </summary>
    static async Task<(CsrfTokenState state, string? token)> TryGetCsrfToken(HttpRequest httpRequest)
    {
        var value = httpRequest.Headers["X-Seq-CsrfToken"].FirstOrDefault();
        
        if (string.IsNullOrWhiteSpace(value) && httpRequest.HttpContext.WebSockets.IsWebSocketRequest)
        {
            // The length check excludes a bare prefix with no token; SingleOrDefault throws if
            // more than one requested protocol carries the prefix.
            var protocol = httpRequest.HttpContext.WebSockets.WebSocketRequestedProtocols.SingleOrDefault(p => p.Length > "seq.csrfToken.".Length && p.StartsWith("seq.csrfToken."));
            if (protocol != null)
                value = protocol["seq.csrfToken.".Length..];
        }

        // The CSRF token can also be added to HTML form requests as a field.
        if (string.IsNullOrWhiteSpace(value) && httpRequest.HasFormContentType)
        {
            // This reads the request body as a form; ASP.NET Core caches the parsed form, so later
            // code can still read Request.Form.
            var form = await httpRequest.ReadFormAsync();
            value = form["csrftoken"].FirstOrDefault();
        }
        
        var sanitized = value?.Trim();
        if (!string.IsNullOrEmpty(sanitized))
            return (CsrfTokenState.Presented, sanitized);

        // A WebSocket request without a token is always Missing, even though the upgrade request
        // is a GET.
        if (httpRequest.HttpContext.WebSockets.IsWebSocketRequest)
            return (CsrfTokenState.Missing, null);

        // GET, HEAD and OPTIONS, compared case-insensitively, need no token; any other method
        // without one, such as POST, is Missing.
        if (string.Equals(httpRequest.Method, "get", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(httpRequest.Method, "head", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(httpRequest.Method, "options", StringComparison.OrdinalIgnoreCase))
        {
            return (CsrfTokenState.Unnecessary, null);
        }

        return (CsrfTokenState.Missing, null);
    }
}
