/*
 * Signs a Windows-authenticated user into Seq when Active Directory is the configured provider.
 * Without an authenticated Windows identity it answers 401 and lets the host configuration adjust
 * that response. Otherwise it maps the identity to a Seq user inside an audit operation and marks
 * them current on the request. It then starts a session and returns the bounce page that sets the
 * session cookie. Authentication failures redirect to the login page with a description.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Features;
using Seq.Features.Audit;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Features.Users.ActiveDirectory;
using Seq.Features.Users.OpenIdConnect;
using Seq.Util.Cryptography;
using Seq.Web.Host;
using Seq.Web.Security;

namespace Seq.Web.UI;

[Route(Path)]
// ReSharper disable once InconsistentNaming
class WindowsAuthenticationController : SeqAspNetCoreController
{
    /// <summary>
    /// Dependencies are Lazy, so a request rejected early resolves only what it used, such as one
    /// made while another provider is configured.
    /// </summary>
    readonly Lazy<SystemSettings> _settings;
    readonly Lazy<UserAllocator> _userAllocator;
    readonly Lazy<SessionList> _sessionList;
    readonly Lazy<PlatformHostConfiguration> _hostConfiguration;
    readonly Lazy<UserChangeListener> _userChangeListener;
    readonly Lazy<IAuditLog> _auditLog;
        
    public const string Path = "integrated";
        
    public WindowsAuthenticationController(Lazy<SystemSettings> settings, Lazy<UserAllocator> userAllocator, Lazy<SessionList> sessionList, Lazy<PlatformHostConfiguration> hostConfiguration, Lazy<UserChangeListener> userChangeListener, Lazy<IAuditLog> auditLog)
    {
        _settings = settings;
        _userAllocator = userAllocator;
        _sessionList = sessionList;
        _hostConfiguration = hostConfiguration;
        _userChangeListener = userChangeListener;
        _auditLog = auditLog;
    }

    /// <summary>
    /// Null when the request's identity is not a Windows identity, which the check below treats
    /// like an anonymous request.
    /// </summary>
    WindowsIdentity? WindowsIdentity => HttpContext.User.Identity as WindowsIdentity;

    [HttpGet]
    [Route("")]
    [Demand(Permission.Public, Verify = "The Windows identity must already be authenticated.")]
    public Microsoft.AspNetCore.Mvc.IActionResult SignOnWindowsUser([FromQuery] string? toLocalUrl = null)
    {
        // The provider name is compared exactly. Any other configured provider gets a 400 JSON
        // error.
        if (_settings.Value.Current.AuthenticationProvider != "Active Directory")
        {
            return BadRequest("Active Directory authentication is not available.");
        }
            
        var identity = WindowsIdentity;
        if (identity is not { IsAuthenticated: true })
        {
            var unauthenticated = new Web.Response(HttpStatusCode.Unauthorized);
            // The 401 response is built first and passed to the host so it can change it before it
            // is returned.
            _hostConfiguration.Value.OnIntegratedAuthenticationRequest(unauthenticated);
            return unauthenticated; 
        }

        var authenticator = new ActiveDirectoryLocalUserAuthenticator(_settings.Value.Current, _userChangeListener.Value);

        var nextStop = new UriBuilder(GetApplicationBaseUrl());

        Microsoft.AspNetCore.Mvc.IActionResult RedirectToLoginError(string description)
        {
            // nextStop still holds the bare base URL here, because toLocalUrl is applied only
            // after success.
            nextStop.Fragment = "/login?error=" + Uri.EscapeDataString("Authentication failed") + "&description=" + Uri.EscapeDataString(description);
            return Redirect(nextStop.Uri.ToString());
        }

        using var operation = AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "User", "LocalLogin", "Beginning login attempt for Windows identity {WindowsIdentityName}", WindowsIdentity.Name);
        User user;
        try
        {
            user = authenticator.Authenticate(_auditLog.Value, CurrentPrincipal, DocumentSession, identity, _userAllocator.Value);
        }
        catch (BadRequestException br)
        {
            // A BadRequestException's message is shown on the login page. Exceptions that
            // ShouldAbandon rejects propagate, and the using still disposes the operation.
            operation.Abandon(br, "login attempt failed");
            return RedirectToLoginError(br.Message);
        }
        catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
        {
            operation.Abandon(ex, "login attempt failed");
            return RedirectToLoginError("The user account was changed while the login was in progress; please try again.");
        }

        // The audit operation is tied to the signed-in user before it completes.
        operation.SetPrincipal(user);
        operation.Complete("User {Username} successfully logged in as {UserId}", user.Username!, user.Id!);

        SetCurrentUser(user);

        // The session lifetime comes from the authenticator, not the default used by the OIDC
        // flow.
        _sessionList.Value.StartSession(user.Id, authenticator.DefaultSessionExpiry, false, out var session, out var sessionToken);

        // If the user came in with a local link they were trying to access, redirect them there, otherwise go Home.
        if (!string.IsNullOrWhiteSpace(toLocalUrl))
        {
            nextStop.Fragment = toLocalUrl;
        }

        return PostLoginRedirect(_sessionList.Value, session, sessionToken, nextStop.Uri);
    }
}
