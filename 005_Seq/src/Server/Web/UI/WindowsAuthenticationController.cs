/*
 * Signs in a Windows-authenticated user at "integrated" when the Active Directory provider is
 * configured. A request without an authenticated WindowsIdentity gets a 401 that the host
 * configuration can prepare as a challenge. An authenticated identity is matched to a Seq user
 * inside an audit operation. On success it sets the current user, starts a session and returns the
 * post-login bounce page. If authentication throws BadRequestException, it records the failure and
 * redirects to the login route with the message.
 */
using System.Net;
using System.Security.Principal;
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.ActiveDirectory;
using Seq.Server.Web.Host;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.UI;

[Route(Path)]
class WindowsAuthenticationController(
        Lazy<SystemSettings> settings,
        Lazy<UserAllocator> userAllocator,
        Lazy<SessionList> sessionList,
        Lazy<PlatformHostConfiguration> hostConfiguration,
        Lazy<UserChangeListener> userChangeListener,
        Lazy<IAuditLog> auditLog)
    : SeqAspNetCoreController
{
    public const string Path = "integrated";

    WindowsIdentity? WindowsIdentity => HttpContext.User.Identity as WindowsIdentity;

    [HttpGet, Route("")]
    [Demand(Permission.Public, Verify = "The Windows identity must already be authenticated.")]
    public IActionResult SignOnWindowsUser([FromQuery] string? toLocalUrl = null)
    {
        // Ordinal exact match: any other configured provider name, even one differing only in
        // case, is refused.
        if (settings.Value.Current.AuthenticationProvider != "Active Directory")
            return BadRequest("Active Directory authentication is not available.");

        var windowsIdentity = WindowsIdentity;
        if (windowsIdentity == null || !windowsIdentity.IsAuthenticated)
        {
            var challengeResponse = new Response(HttpStatusCode.Unauthorized);

            // The host configuration may alter the 401 before it is returned.
            hostConfiguration.Value.OnIntegratedAuthenticationRequest(challengeResponse);

            return challengeResponse;
        }

        // creates the session itself; from this point on, Seq considers the user to be fully authenticated
        // **in the session**

        var provider = new ActiveDirectoryLocalUserAuthenticator(settings.Value.Current, userChangeListener.Value);

        // base URL of the application, that can be used to compute other URLs
        
        var builder = new UriBuilder(GetApplicationBaseUrl());

        // The audit begins before authentication so that both outcomes are logged against it:
        // Abandon on BadRequestException, Complete on success. The finally block disposes it in
        // every case, including other exceptions, which propagate.
        var operation = AuditOperation.Begin(auditLog.Value, CurrentPrincipal, "User", "LocalLogin", "Beginning login attempt for Windows identity {WindowsIdentityName}", windowsIdentity.Name);
        try
        {
            User user;
            try
            {
                user = provider.Authenticate(auditLog.Value, CurrentPrincipal, DocumentSession, windowsIdentity, userAllocator.Value);
            }
            catch (BadRequestException ex)
            {
                operation.Abandon(ex, "login attempt failed");

                builder.Fragment = "/login?error=" + Uri.EscapeDataString("Authentication failed") +
                                   "&description=" + Uri.EscapeDataString(ex.Message);
                return Redirect(builder.Uri.ToString());
            }

            operation.SetPrincipal(user);
            operation.Complete("User {Username} successfully logged in as {UserId}", user.Username, user.Id);

            // The current user is set before the session starts, so the rest of this request
            // already runs as that user.
            SetCurrentUser(user);

            // Expiry comes from the Active Directory authenticator, whereas the OIDC path uses
            // SessionList.DefaultSessionExpiry.
            sessionList.Value.StartSession(user.Id, provider.DefaultSessionExpiry, false, out var session, out var sessionToken);

            // As in the OIDC path, toLocalUrl replaces only the fragment, so the redirect never
            // leaves the application's base URL.
            if (!string.IsNullOrWhiteSpace(toLocalUrl))
                builder.Fragment = toLocalUrl;

            return PostLoginRedirect(sessionList.Value, session, sessionToken, builder.Uri);
        }
        finally
        {
            operation?.Dispose();
        }
    }
}
