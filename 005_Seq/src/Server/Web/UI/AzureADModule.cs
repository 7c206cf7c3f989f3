/*
 * Handles the browser's return from Azure Active Directory sign-in at /aad. On an error reply, or
 * when the code cannot be exchanged, it redirects to the UI's login view with an error and
 * description in the URL fragment. On success it starts a Seq session for the resolved user and
 * redirects to the events view with the session token set as the auth cookie. The dependencies are
 * Lazy, so they are resolved only when a request is handled.
 */
using System;
using System.Linq.Expressions;
using Nancy;
using Nancy.Responses;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.AzureAD;
using Serilog;

// ReSharper disable ConvertNullableToShortForm

namespace Seq.Server.Web.UI
{
    class AzureADModule : SeqNancyModule
    {
        readonly Lazy<AzureADAuthenticationProvider> _authenticator;
        readonly Lazy<UserAllocator> _userAllocator;
        readonly Lazy<SessionList> _sessions;
        
        public const string Path = "/aad";

        public AzureADModule(Lazy<AzureADAuthenticationProvider> authenticator, Lazy<UserAllocator> userAllocator, Lazy<SessionList> sessions) : base(Path)
        {
            _authenticator = authenticator;
            _userAllocator = userAllocator;
            _sessions = sessions;

            Get["/"] = _ => SignOnAzureADUser();
        }

        Response SignOnAzureADUser()
        {
            if (!_authenticator.Value.IsEnabled)
                throw new BadRequestException("Azure Active Directory authentication is not enabled");

            // The UI routes on the URL fragment, so every outcome below redirects to the
            // application base URL and sets only Fragment.
            var sessionStart = new UriBuilder(GetApplicationBaseUrl());
            
            if (Request.Query.error.HasValue)
            {
                Log.Error("Azure Active Directory responded {Error}, {Description}", (string)Request.Query.error, (string)Request.Query.error_description);

                // Both query values are escaped, so characters such as '&' or '#' in Azure's
                // message cannot break the fragment's own parameters.
                sessionStart.Fragment = $"/login?error={Uri.EscapeDataString(Request.Query.error)}&description={Uri.EscapeDataString(Request.Query.error_description)}";
                return Response.AsRedirect(sessionStart.Uri.ToString());
            }

            string code = Request.Query.code;
            // A reply with neither error nor code throws instead of redirecting.
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException("The reply URL was triggered but no `code` parameter was supplied.");
            }

            AzureADSessionInfo sessionInfo;
            string description;
            // The base URL string is passed along with the code. On failure, description carries
            // the reason shown on the login view. On success, sessionInfo supplies the user id and
            // refresh data.
            if (!_authenticator.Value.Authenticate(DocumentSession, _userAllocator.Value, code, GetApplicationBaseUrl().ToString(), out sessionInfo, out description))
            {
                sessionStart.Fragment = $"/login?error={Uri.EscapeDataString("Could not sign in to Seq")}&description={Uri.EscapeDataString(description)}";
                return Response.AsRedirect(sessionStart.Uri.ToString());
            }

            // The session keeps the refresh time and token from Azure AD, and its expiry is the
            // provider's default.
            var session = _sessions.Value.StartSession(sessionInfo.UserId, _authenticator.Value.DefaultSessionExpiry, sessionInfo.RefreshAtUtc, sessionInfo.RefreshToken);
            
            sessionStart.Fragment = "/events";
            // The cookie expires together with the session.
            return Response.AsRedirect(sessionStart.Uri.ToString()).WithCookie(_sessions.Value.AuthCookieName, session.Token, session.ExpiresAtUtc);
        }

        /// <summary>
        /// Every request is let through, because this reply arrives before the user has a Seq
        /// session.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
