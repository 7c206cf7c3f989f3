/*
 * Signs in the Windows user attached to the request at /integrated, using Active Directory. It
 * checks licensing and settings first, then builds an ActiveDirectoryAuthenticator from the
 * current settings on every request. A successful sign-in starts a session and redirects to the
 * UI's events view with the auth cookie set. An authentication BadRequestException redirects to
 * the login view with its message instead. IsAuthorized admits only requests that carry an
 * authenticated WindowsIdentity.
 */
using System;
using System.Security.Principal;
using Nancy;
using Seq.Server.Config;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.ActiveDirectory;

namespace Seq.Server.Web.UI
{
    class WindowsAuthenticationModule : SeqNancyModule
    {
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<UserAllocator> _userAllocator;
        readonly Lazy<SessionList> _sessions;
        readonly Lazy<SeqConfig> _config;

        public const string Path = "/integrated";

        public WindowsAuthenticationModule(
            Lazy<LicenseStatusTracker> licenseStatus,
            Lazy<SystemSettings> settings,
            Lazy<UserAllocator> userAllocator,
            Lazy<SessionList> sessions,
            Lazy<SeqConfig> config)
            : base(Path)
        {
            _licenseStatus = licenseStatus;
            _settings = settings;
            _userAllocator = userAllocator;
            _sessions = sessions;
            _config = config;

            Get["/"] = _ => SignOnWindowsUser();
        }

        Response SignOnWindowsUser()
        {
            // Single-user mode rejects the request before AD settings are read.
            if (_licenseStatus.Value.IsSingleUser)
                return BadRequest("Seq is in single-user mode.");

            if (!_settings.Value.Current.IsActiveDirectoryAuthentication)
                return BadRequest("Active Directory authentication is not available.");

            // Settings are read per request, so changes apply to the next sign-in. A null
            // NewUserShowSignalIds becomes empty, and empty entries from stray commas are dropped:
            // "a,,b" gives ["a","b"].
            var authenticator = new ActiveDirectoryAuthenticator(
                _settings.Value.Current.AutomaticallyGrantUserAccessToADAccounts, 
                _settings.Value.Current.AutomaticAccessADGroup,
                (_settings.Value.Current.NewUserShowSignalIds ?? "").Split(new [] {','}, StringSplitOptions.RemoveEmptyEntries),
                _config.Value.Api.AvoidLdap);

            var incomingUrl = Request.Url;
            // The app URL is rebuilt from the incoming request's scheme, host, effective port and
            // base path plus "/", so redirects return to the address the user used.
            var appUrl = new UriBuilder(incomingUrl.Scheme, incomingUrl.HostName, incomingUrl.GetEffectivePort(), incomingUrl.BasePath + "/");
            
            User user;
            try
            {
                user = authenticator.Authenticate(DocumentSession, WindowsIdentity, _userAllocator.Value);
            }
            catch (BadRequestException bre)
            {
                appUrl.Fragment = $"/login?error={Uri.EscapeDataString("Authentication failed")}&description={Uri.EscapeDataString(bre.Message)}";
                return Response.AsRedirect(appUrl.Uri.ToString());
            }
            
            // The user is set as current for this request before the session is started.
            SetCurrentUser(user);
            var session = _sessions.Value.StartSession(user.Id, authenticator.DefaultSessionExpiry);
            
            appUrl.Fragment = "/events";
            return Response.AsRedirect(appUrl.ToString()).WithCookie(_sessions.Value.AuthCookieName, session.Token, session.ExpiresAtUtc);
        }

        protected override bool IsAuthorized()
        {
            // The as-cast in WindowsIdentity yields null when the item is absent or of another
            // type, and this returns false in that case.
            return WindowsIdentity?.IsAuthenticated == true;
        }

        WindowsIdentity WindowsIdentity => Context.Items["X-Seq-WindowsIdentity"] as WindowsIdentity;
    }
}
