/*
 * Exposes user accounts as a REST resource on top of EntityResourceModule and adds current-user,
 * login, logout and authentication-provider routes. Login checks credentials through
 * IUserAuthenticator, can force a password change, then sets the current user and a session cookie
 * from SessionList; logout revokes the token in that cookie. The ToEntity overloads shape each
 * user for the requesting principal, hiding view filters from non-administrators and other users'
 * preferences. ToNewDocument and ToExistingDocument apply incoming changes, with username, admin
 * flag, view filter and forced password change settable only by administrators. Updates and
 * removals are passed on to AlertProcessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Users;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Monitoring;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.AzureAD;
using Seq.Server.Util;
using Seq.Server.Web.Api.Shared;

namespace Seq.Server.Web.Api
{
    class UsersModule : EntityResourceModule<UserEntity, User>
    {
        readonly Lazy<SessionList> _sessions;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<IUserAuthenticator> _authenticator;
        readonly Lazy<UserAllocator> _allocator;
        readonly Lazy<AzureADAuthenticationProvider> _externalAuthProvider;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<AlertProcessor> _alertProcessor;
        
        public UsersModule(
            Lazy<SessionList> sessions,
            Lazy<LicenseStatusTracker> licenseStatus, 
            Lazy<IUserAuthenticator> authenticator,
            Lazy<UserAllocator> allocator,
            Lazy<AzureADAuthenticationProvider> externalAuthProvider,
            Lazy<SystemSettings> settings,
            Lazy<AlertProcessor> alertProcessor
        )
        {
            _sessions = sessions;
            _licenseStatus = licenseStatus;
            _authenticator = authenticator;
            _allocator = allocator;
            _externalAuthProvider = externalAuthProvider;
            _settings = settings;
            _alertProcessor = alertProcessor;
            Get["/current"] = _ => GetCurrent();
            Post["/login"] = _ => Login();
            Post["/logout"] = _ => Logout();
            Get["/providers"] = _ => GetAuthProviders();
        }

        /// <summary>
        /// Returns at most one provider: Azure AD when it is enabled, otherwise Integrated Windows
        /// Authentication when Active Directory authentication is on, otherwise an empty list, so
        /// the client always gets a Providers array.
        /// </summary>
        Response GetAuthProviders()
        {
            if (_externalAuthProvider.Value.IsEnabled)
            {
                var part = new AuthProvidersPart
                {
                    Providers = new List<AuthProviderInfoPart>
                    { 
                        new AuthProviderInfoPart
                        {
                            Name = "Azure Active Directory",
                            Url = _externalAuthProvider.Value.GetAuthorizationUrl(GetApplicationBaseUrl().ToString())
                        }
                    }.ToList()
                };
                return Json(part);
            }
            if (_settings.Value.Current.IsActiveDirectoryAuthentication)
            {
                var part = new AuthProvidersPart 
                {
                    Providers = new AuthProviderInfoPart[]
                    {
                        new AuthProviderInfoPart
                        {
                            // TrimEnd keeps a single slash, so a base URL ending in '/' still
                            // yields base plus "integrated" with one separator.
                            Name = "Integrated Windows Authentication",
                            Url = GetApplicationBaseUrl().ToString().TrimEnd('/') + "/integrated",
                            IsAlternative = true,
                        }   
                    }.ToList()
                };
                return Json(part);
            }
            var emptyPart = new AuthProvidersPart { Providers = new List<AuthProviderInfoPart>() };
            return Json(emptyPart);
        }

        Response GetCurrent()
        {
            User principal;
            // With nobody signed in the body is JSON null rather than an error status; this path
            // is open in IsAuthorized.
            if (!TryGetCurrentUser(out principal))
                return Json(null);

            var entity = ToEntity(principal);
            return Json(entity);
        }

        protected override Response Update(string id)
        {
            // Non-administrators may update only their own record; ToExistingDocument further
            // limits which fields they can change.
            if (!CurrentPrincipal.IsAdministrator && CurrentPrincipal.Id != id)
                return Forbidden();

            return base.Update(id);
        }

        Response Login()
        {
            if (_licenseStatus.Value.IsSingleUser)
                return BadRequest("Seq is in single-user mode."); 

            var body = ReadBody<CredentialsPart>();

            // The username must contain a non-blank character, while a password made of spaces is
            // accepted as long as it is not empty.
            if (string.IsNullOrWhiteSpace(body.Username))
                return BadRequest("A username is required.");

            if (string.IsNullOrEmpty(body.Password))
                return BadRequest("A password is required.");
                
            var principal = _authenticator.Value.Authenticate(DocumentSession, body.Username, body.Password, _allocator.Value);

            // A forced change applies only when the authenticator manages passwords. A first
            // attempt without NewPassword gets 401 with MustChangePassword set, so the client can
            // resend with both the old and the new password.
            if (_authenticator.Value.ManagesPasswordChanges && principal.MustChangePassword)
            {
                if (string.IsNullOrEmpty(body.NewPassword))
                {
                    var changeRequest = Json(new
                    {
                        AuthenticationError = "A password change is required.",
                        MustChangePassword = true
                    });
                    changeRequest.StatusCode = HttpStatusCode.Unauthorized;
                    return changeRequest;
                }

                if (body.NewPassword == body.Password)
                    return BadRequest("The old and new passwords must not be the same.");

                _authenticator.Value.SetPassword(principal, body.NewPassword);
                principal.MustChangePassword = false;

                // The new password and the cleared flag are stored through the document session
                // before the login completes.
                DocumentSession.Update(principal);
            }

            SetCurrentUser(principal);
                
            var entity = ToEntity(principal);
            var response = Json(entity);

            // The session lifetime comes from the authenticator, and the cookie's expiry is set to
            // the session's ExpiresAtUtc.
            var session = _sessions.Value.StartSession(principal.Id, _authenticator.Value.DefaultSessionExpiry);
            response.WithCookie(_sessions.Value.AuthCookieName, session.Token, session.ExpiresAtUtc, true);

            return response;
        }

        Response Logout()
        {
            string token;
            // Logging out without the cookie still returns an empty success response.
            if (Request.Cookies.TryGetValue(_sessions.Value.AuthCookieName, out token))
            {
                _sessions.Value.Revoke(token);
            }
            return new Response();
        }

        protected override bool IsAuthorized()
        {
            // Login, logout and current are open to anyone, and every PUT passes here; for PUT the
            // check is done in Update instead, which admits administrators or the user being
            // changed.
            return Request.Url.Path == "/api/users/login" ||
                Request.Url.Path == "/api/users/logout" ||
                Request.Url.Path == "/api/users/current" ||
                Request.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase) ||
                base.IsAuthorized();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var result = base.DescribeResourceGroup();
            result.Links.Add("Current", Qualify("/current", true));
            result.Links.Add("Login", Qualify("/login", true));
            result.Links.Add("Logout", Qualify("/logout", true));
            result.Links.Add("AuthenticationProviders", Qualify("/providers", true));

            // Items is removed before being added again so the key is not duplicated; the new
            // template accepts the watchSignalIds query read by OnCreated.
            result.Links.Remove("Items");
            result.Links.Add("Items", Qualify("/{?watchSignalIds}", true));

            return result;
        }

        protected override UserEntity ToEntity(User document)
        {
            return ToEntity(document, CurrentPrincipal);
        }

        /// <summary>
        /// Administrators see view filters and every user's preferences, a user sees their own
        /// preferences, and anyone else gets an empty dictionary. Preferences are copied into a new
        /// dictionary, with null treated as empty.
        /// </summary>
        UserEntity ToEntity(User document, ISeqPrincipal requestingPrincipal)
        {
            var view = base.ToEntity(document);
            view.Username = document.Username;
            view.IsAdministrator = document.IsAdministrator;
            view.DisplayName = document.DisplayName;
            view.EmailAddress = document.EmailAddress;
            view.MustChangePassword = document.MustChangePassword;

            if (requestingPrincipal.IsAdministrator && document.ViewFilter != null)
                view.ViewFilter = document.ViewFilter.ToEntity();

            if (requestingPrincipal.IsAdministrator || requestingPrincipal.Id == view.Id)
                view.Preferences = new Dictionary<string, object>(document.Preferences ?? new Dictionary<string, object>());
            else
                view.Preferences = new Dictionary<string, object>(); // Don't reveal preferences for other users

            if (!string.IsNullOrWhiteSpace(document.EmailAddress))
            {
                // The avatar link is derived from the email address through Gravatar and is added
                // only when an address is set.
                view.Links.Add("Avatar", new Link(Gravatar.GetUrl(document.EmailAddress), true));
            }

            view.Links.Add("SearchHistory", Qualify("/{id}/searches", new { id = document.Id }));

            return view;
        }

        protected override User ToNewDocument(UserEntity entity)
        {
            if (string.IsNullOrWhiteSpace(entity.Username))
                throw new BadRequestException("A username is required.");

            // Allocate produces the User for the username; ToExistingDocument then copies the
            // remaining fields and the password is set last.
            var user = _allocator.Value.Allocate(entity.Username, DocumentSession);
            ToExistingDocument(entity, user);
            // Unlike ToExistingDocument, this calls SetPassword even when NewPassword is empty.
            _authenticator.Value.SetPassword(user, entity.NewPassword);

            return user;
        }

        protected override void OnCreated(User document)
        {
            base.OnCreated(document);

            var signalIdsFromQuery = Request.Query["watchSignalIds"];
            // A missing watchSignalIds query makes this cast null, and the signal list is then left as it is.
            var signalIds = (string)signalIdsFromQuery;
            // A value such as "a,b" is split into the two ids "a" and "b" and saved as the new
            // user's signal list.
            if (signalIds != null)
                UserSignalList.SetForUser(DocumentSession, document, signalIds.Split(','));
        }

        protected override void ToExistingDocument(UserEntity entity, User document)
        {
            document.DisplayName = entity.DisplayName;
            document.EmailAddress = entity.EmailAddress;
            // Preferences are replaced as a whole, and a null map becomes an empty one.
            document.Preferences = (Dictionary<string, object>)entity.Preferences ?? new Dictionary<string, object>();

            // Only administrators change the fields below; for other callers they keep their
            // stored values.
            if (CurrentPrincipal.IsAdministrator)
            {
                if (string.IsNullOrWhiteSpace(entity.Username))
                    throw new BadRequestException("A username is required.");

                var username = entity.Username.Trim();
                // Availability is checked against all users only when the trimmed name differs, so
                // resubmitting the same name does not clash with the user's own record.
                if (document.Username != username) _allocator.Value.EnsureAvailable(username, DocumentSession.LoadAll<User>());
                document.Username = username;

                // Administrators cannot change their own admin flag. Id is null for a user being
                // created, so creation sets the flag without logging.
                if (CurrentPrincipal.Id != document.Id && document.IsAdministrator != entity.IsAdministrator)
                {
                    document.IsAdministrator = entity.IsAdministrator;
                    if(document.Id != null) 
                        Log.Information("Admin status for {Username} changed by {Principal} to {IsAdministrator}", document.Username, CurrentPrincipal, document.IsAdministrator);
                }

                // Administrators never keep a view filter: it becomes null when the user is or
                // becomes an administrator. For existing users a change in filter text is logged,
                // for example going from no filter to one.
                var viewFilter = !document.IsAdministrator && entity.ViewFilter != null? entity.ViewFilter.ToDocument(): null;
                if (document.Id != null)
                {
                    if(document.ViewFilter?.Filter != viewFilter?.Filter)
                        Log.Information("View filter for {Username} changed by {Principal}", document.Username, CurrentPrincipal);
                }
                
                document.ViewFilter = viewFilter;

                document.MustChangePassword = entity.MustChangePassword;
            }

            // On update an empty NewPassword leaves the stored password as it is.
            if (!string.IsNullOrEmpty(entity.NewPassword))
            {
                _authenticator.Value.SetPassword(document, entity.NewPassword);
            }
        }

        public UserEntity TryGetEntity(string userId, ISeqPrincipal requestingPrincipal)
        {
            // Shapes the user for the given principal rather than the request's, and returns null
            // when no user has that id.
            if (requestingPrincipal == null) throw new ArgumentNullException(nameof(requestingPrincipal));

            User principal;
            if (!DocumentSession.TryLoad(userId, out principal))
                return null;

            return ToEntity(principal, requestingPrincipal);
        }

        protected override Response GetTemplate()
        {
            var entity = MakeTemplate();
            // When the authenticator manages passwords, new users from this template must change
            // their password at first login.
            if(_authenticator.Value.ManagesPasswordChanges)
                entity.MustChangePassword = true;
            entity.Links.Add("Create", Qualify("/{?watchSignalIds}", true));
            return Json(entity);
        }

        protected override void OnUpdated(User document)
        {
            // Active alerts are refreshed after each update and removed together with the user.
            _alertProcessor.Value.UpdateActiveAlerts(document);
        }

        protected override void OnRemoved(User document)
        {
            _alertProcessor.Value.RemoveActiveAlerts(document);
        }
    }
}
