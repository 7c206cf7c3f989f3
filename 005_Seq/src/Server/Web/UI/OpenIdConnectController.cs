/*
 * Runs OpenID Connect sign-in at oidc/challenge; GET just forwards to the POST action. A request
 * without an authenticated non-Windows identity is answered with a challenge on the "Seq OIDC"
 * scheme. Once such an identity is present, the authenticator maps it to a Seq user and a session
 * is started. The response is the bounce page that stores the CSRF token and sets the session
 * cookie. On failure, both the OIDC and session cookies are cleared and the browser is sent to the
 * client's login route with the error.
 */
using System.Security.Principal;
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;
using Seq.Server.Web.Authentication;
using Seq.Server.Web.Host;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.UI;

[Route("oidc")]
class OpenIdConnectController(
    Lazy<OpenIdConnectAuthenticator> authenticationProvider,
    Lazy<UserAllocator> userAllocator,
    Lazy<HostingConfiguration> hostingConfiguration,
    Lazy<IAuditLog> auditLog)
    : SeqAspNetCoreController
{
    public const string ChallengePath = "oidc/challenge";

    public const string CallbackPath = "oidc/callback";

    [Route("challenge"), HttpGet]
    [Demand(Permission.Public)]
    public IActionResult ChallengeGet([FromServices] SessionList sessionList, [FromQuery] string? toLocalUrl = null)
    {
        return ChallengePost(sessionList, toLocalUrl);
    }

    [Route("challenge"), HttpPost]
    [Demand(Permission.Public)]
    public IActionResult ChallengePost([FromServices] SessionList sessionList, [FromQuery] string? toLocalUrl = null)
    {
        if (!authenticationProvider.Value.TryGetEnabledProvider(out var identifier))
            throw new BadRequestException("OpenID Connect authentication is not enabled");

        // base URL of the application, that can be used to compute other URLs
        
        var builder = new UriBuilder(GetApplicationBaseUrl());

        // initiates authentication with the OpenID Connect provider:
        
        var authenticationResult = HttpContext.User.Identity is not { IsAuthenticated: true } or WindowsIdentity;
            
        if (authenticationResult)
        {
            return Challenge("Seq OIDC");
        }

        if (!authenticationProvider.Value.Authenticate(
                auditLog.Value, CurrentPrincipal, identifier, DocumentSession, userAllocator.Value, HttpContext.User,
                out var user, out var message))
        {
            // error: remove auth cookies and redirect to login page with an error describing the problem:

            builder.Fragment = "/login?error=" + Uri.EscapeDataString("Could not sign in to Seq") +
                               "&description=" + Uri.EscapeDataString(message);
            
            var cookieName = SeqOidcAuthenticationScheme.AuthCookieName(hostingConfiguration.Value.InstanceName);

            return Redirect(builder.Uri.ToString())
                .ClearCookie(cookieName)
                .ClearCookie(sessionList.AuthCookieName);
        }

        // creates the session itself; from this point on, Seq considers the user to be authenticated
        // in the session

        sessionList.StartSession(user.Id, SessionList.DefaultSessionExpiry, true, out var authSession, out var sessionToken);

        // Because toLocalUrl only replaces the fragment, the redirect always stays at the
        // application's own base URL.
        if (!string.IsNullOrWhiteSpace(toLocalUrl))
            builder.Fragment = toLocalUrl;

        return PostLoginRedirect(sessionList, authSession, sessionToken, builder.Uri);
    }
}
