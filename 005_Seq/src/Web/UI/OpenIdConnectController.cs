/*
 * Signs a user in through OpenID Connect in two passes over the same endpoint. An unauthenticated
 * request is handed to the "Seq OIDC" scheme, which sends the browser to the provider. When the
 * browser returns authenticated, the principal is mapped to a Seq user and a session is started. A
 * bounce page then delivers the session cookie and CSRF token. Failures send the browser to the
 * login page with the error.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Users;
using Seq.Features.Users.OpenIdConnect;
using Seq.Web.Authentication;
using Seq.Web.Host;
using Seq.Web.Security;
using System;
using System.Net;
// ReSharper disable RedundantArgumentDefaultValue

namespace Seq.Web.UI;

[Route("oidc")]
class OpenIdConnectController : SeqAspNetCoreController
{
    public const string ChallengePath = "oidc/challenge";
    public const string CallbackPath = "oidc/callback";

    readonly Lazy<OpenIdConnectAuthenticator> _authenticationProvider;
    readonly Lazy<UserAllocator> _userAllocator;
    readonly Lazy<HostingConfiguration> _hostingConfiguration;
    readonly Lazy<IAuditLog> _auditLog;

    public OpenIdConnectController(Lazy<OpenIdConnectAuthenticator> authenticationProvider, Lazy<UserAllocator> userAllocator, Lazy<HostingConfiguration> hostingConfiguration, Lazy<IAuditLog> auditLog)
    {
        _authenticationProvider = authenticationProvider;
        _userAllocator = userAllocator;
        _hostingConfiguration = hostingConfiguration;
        _auditLog = auditLog;
    }

    [Route("challenge")]
    [HttpGet]
    [Demand(Permission.Public)]
    public Microsoft.AspNetCore.Mvc.IActionResult ChallengeGet([FromServices] SessionList sessionList, [FromQuery] string? toLocalUrl = null)
    {
        // GET and POST share one path, so either verb starts the same flow.
        return ChallengePost(sessionList, toLocalUrl);
    }

    [Route("challenge")]
    [HttpPost]
    [Demand(Permission.Public)]
    public Microsoft.AspNetCore.Mvc.IActionResult ChallengePost([FromServices] SessionList sessionList, [FromQuery] string? toLocalUrl = null)
    {
        if (!_authenticationProvider.Value.TryGetEnabledProvider(out var provider))
        {
            throw new BadRequestException("OpenID Connect authentication is not enabled", HttpStatusCode.BadRequest);
        }

        var nextStop = new UriBuilder(GetApplicationBaseUrl());
            
        // A Windows identity does not count as signed in here, so an integrated-auth request is
        // still challenged for OIDC.
        if (HttpContext.User.Identity is not ({ IsAuthenticated: true } and not System.Security.Principal.WindowsIdentity))
        {
            return Challenge("Seq OIDC");
        }

        if (!_authenticationProvider.Value.Authenticate(_auditLog.Value, CurrentPrincipal, provider, DocumentSession, _userAllocator.Value, HttpContext.User, out var user, out var error))
        {
            nextStop.Fragment = "/login?error=" + Uri.EscapeDataString("Could not sign in to Seq") + "&description=" + Uri.EscapeDataString(error!);

            var authCookieName = SeqOidcAuthenticationScheme.AuthCookieName(_hostingConfiguration.Value.InstanceName);

            // Both the scheme's cookie and the session cookie are expired. The next visit then
            // arrives unauthenticated and is challenged again.
            return Redirect(nextStop.Uri.ToString())
                .ClearCookie(authCookieName)
                .ClearCookie(sessionList.AuthCookieName);
        }

        sessionList.StartSession(user.Id, SessionList.DefaultSessionExpiry, true, out var session, out var sessionToken);

        // If the user came in with a local link they were trying to access, redirect them there, otherwise go Home.
        // This is a common OIDC convention to preserve link destinations while authenticating.
        if (!string.IsNullOrWhiteSpace(toLocalUrl))
        {
            // Only the fragment changes, so the redirect stays on this application's scheme, host
            // and path base.
            nextStop.Fragment = toLocalUrl;
        }

        return PostLoginRedirect(sessionList, session, sessionToken, nextStop.Uri);
    }
}
