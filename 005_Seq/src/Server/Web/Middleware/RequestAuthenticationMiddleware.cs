/*
 * Decides which principal each request acts as and records it for later stages. Sources are tried
 * in order: an input API key, then cluster membership, then disabled authentication, then a
 * session cookie checked with a CSRF token. The first source that yields a principal wins, and the
 * public principal is used when none does. The principal and any matched key are stored in the
 * request's Items, and the principal's ids are pushed onto the Serilog log context.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Seq.Cluster.ApiProxy;
using Seq.Data.Inputs;
using Seq.Data.Users;
using Seq.Diagnostics.Ingestion;
using Seq.Metastore;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;

namespace Seq.Server.Web.Middleware
{
    class RequestAuthenticationMiddleware
    {
        const string csrfProtocolPrefix = "seq.csrfToken.";

        readonly RequestDelegate _next;
        /// <summary>
        /// Lazy dependencies are resolved on first use, so a request that matches an API key never
        /// touches the settings, session list or identity map.
        /// </summary>
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<SessionList> _sessionList;
        readonly Lazy<InputApiKeyCache> _inputApiKeys;
        readonly Lazy<OpenIdConnectIdentityMap> _oidcIdentityMap;
        readonly ClusterApiProxy _clusterApiProxy;

        public RequestAuthenticationMiddleware(
            RequestDelegate next,
            Lazy<SystemSettings> settings,
            Lazy<SessionList> sessionList,
            Lazy<InputApiKeyCache> inputApiKeys,
            Lazy<OpenIdConnectIdentityMap> oidcIdentityMap,
            ClusterApiProxy clusterApiProxy = null)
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

            // The per-request document session is also lazy, and only the branches that need it
            // pass it on or open it.
            var session = httpContext.RequestServices.GetRequiredService<Lazy<DocumentSession>>();

            ISeqPrincipal principal = null;
            InputApiKey apiKey = null;
            
            // First, try to authenticate by the presence of an API key.
            var apiKeyToken = TryGetApiKeyToken(httpContext.Request);
            if (apiKeyToken != null)
            {
                apiKey = await _inputApiKeys.Value.TryGetAsync(session, apiKeyToken, httpContext.RequestAborted);
                // An unknown key on an ingestion path is logged with the token masked, but the
                // request is not rejected; authentication goes on to the later sources.
                if (apiKey == null && ApiConstants.IsIngestionPath(httpContext.Request.Path))
                {
                    var maskedToken = ApiKey.MaskToken(apiKeyToken);
                    IngestionLog.Log.Debug("Payload from {ClientHostIP} specified invalid API key {Token}",
                        httpContext.Connection.RemoteIpAddress, maskedToken);
                }
                if (apiKey != null)
                    principal = apiKey.ApiKey;
            }
            
            if (principal == null)
            {
                // Second, if this is a cluster member then assume any authentication has with the leader.
                if (_clusterApiProxy?.IsEnabled(out _) == true)
                {
                    principal = SeqPrincipal.Public;
                }
                // Third, if authentication is disabled then assume the administrator user.
                // Though if this is an ingestion API request, then present the public identity.
                else if (!_settings.Value.Current.IsAuthenticationEnabled)
                {
                    // With authentication off, ingestion paths still run as the public principal,
                    // while every other path runs as the user stored under the id user-admin.
                    principal = ApiConstants.IsIngestionPath(httpContext.Request.Path)
                        ? SeqPrincipal.Public
                        : session.Value.Load<User>("user-admin");
                }
                // Fourth, try to authenticate with a session cookie.
                else if (httpContext.Request.Cookies.TryGetValue(_sessionList.Value.AuthCookieName, out var cookieToken))
                {
                    var csrfToken = TryGetCsrfToken(httpContext.Request);
                    var extendExpiry = ApiConstants.PathExtendsSessionExpiry(httpContext.Request.Path);
                    var extendsExpiry = !httpContext.WebSockets.IsWebSocketRequest;
                
                    if (_sessionList.Value.TryGetSession(cookieToken, csrfToken, extendExpiry, extendsExpiry, out var isOidc, out var userId))
                    {
                        // An OIDC-backed session counts only if the current ASP.NET Core user is
                        // authenticated by something other than Windows, maps to a user, and that
                        // user's Id equals the session's userId; otherwise principal stays null
                        // and the request falls back to public.
                        if (isOidc.Value)
                        {
                            var identity = httpContext.User.Identity;
                            if (identity is { IsAuthenticated: true } and not WindowsIdentity &&
                                _oidcIdentityMap.Value.TryGetUser(httpContext.User, out var user) &&
                                user.Id == userId)
                            {
                                principal = user;
                            }
                        }
                        else
                        {
                            session.Value.TryLoad<User>(userId, out var user);
                            principal = user;
                        }
                    }
                }
            }
            
            var effectivePrincipal = principal ?? SeqPrincipal.Public;
            // Items.Add expects both keys to be absent; the API key entry is null unless a key
            // matched.
            httpContext.Items.Add("Seq-Principal", effectivePrincipal);
            httpContext.Items.Add("Seq-Ingestion-Counters", apiKey);

            // Disposed only after the rest of the pipeline completes, so downstream log events
            // carry the Principal property.
            using var __ = Serilog.Context.LogContext.PushProperty("Principal", new { effectivePrincipal.Id, effectivePrincipal.OnBehalfOfUserId }, destructureObjects: true);
            await _next(httpContext);
        }

        static string TryGetApiKeyToken(HttpRequest httpRequest)
        {
            // The header wins, and the apiKey query parameter is used only when the header is
            // missing or blank. Surrounding whitespace is trimmed, so " abc " becomes abc, and a
            // value that is empty after trimming gives null.
            var apiKey = httpRequest.Headers["X-Seq-ApiKey"].FirstOrDefault();
            if (String.IsNullOrWhiteSpace(apiKey))
                apiKey = httpRequest.Query["apiKey"];

            var trimmedKey = apiKey?.Trim();
            return String.IsNullOrEmpty(trimmedKey) ? null : trimmedKey;
        }
        
        static string TryGetCsrfToken(HttpRequest httpRequest)
        {
            var csrfToken = httpRequest.Headers["X-Seq-CsrfToken"].FirstOrDefault();
            
            if (String.IsNullOrWhiteSpace(csrfToken) &&
                httpRequest.HttpContext.WebSockets.IsWebSocketRequest)
            {
                // For WebSocket requests without the header, the token travels as a requested
                // subprotocol, e.g. seq.csrfToken.xyz gives xyz. The length check skips a bare
                // prefix, and SingleOrDefault throws if more than one such protocol is offered.
                var csrfProtocol = httpRequest.HttpContext.WebSockets.WebSocketRequestedProtocols.SingleOrDefault(p =>
                    p.Length > csrfProtocolPrefix.Length && p.StartsWith(csrfProtocolPrefix));
                
                if (csrfProtocol != null)
                    csrfToken = csrfProtocol[csrfProtocolPrefix.Length..];
            }

            var trimmedCsrfToken = csrfToken?.Trim();
            return String.IsNullOrEmpty(trimmedCsrfToken) ? null : trimmedCsrfToken;
        }
    }
}
