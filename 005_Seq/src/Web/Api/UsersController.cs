/*
 * Serves the HTTP API for user accounts: listing, reading, creating, updating and removing users,
 * plus local login and logout, deactivation and reactivation, and unlinking an external sign-in.
 * Generic create/read/update/remove work runs through the inherited entity controller, which this
 * class customises with overrides that convert between stored User documents and UserEntity
 * payloads, run privilege escalation checks and open audit operations. Each action declares a
 * permission demand and marks it verified once its own extra checks pass, either in the action or
 * in an override reached later. State changes are wrapped in audit operations that end as
 * completed, abandoned or failed, and a successful change is reported to the user change listener.
 * An optional `version` query parameter is compared with the stored document's version to reject
 * stale edits.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Seq.Api.Model;
using Seq.Api.Model.Users;
using Seq.Api.Model.Shared;
using Seq.Config;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Licensing;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Features.Users.OpenIdConnect;
using Seq.Metastore.Documents;
using Seq.Util.Avatars;
using Seq.Web.Api.Shared;
using Seq.Web.Security;
using Serilog;

namespace Seq.Web.Api
{
    [Route("api/users")]
    [DebugVerifyPermissionDemands]
    class UsersController : EntityResourceController<UserEntity, User>
    {
        /// <summary>
        /// All dependencies are held as Lazy, so each is resolved only when an action first reads
        /// `.Value`; for example, GetResources touches none of them.
        /// </summary>
        readonly Lazy<SessionList> _sessions;
        readonly Lazy<ILocalUserAuthenticator> _authenticator;
        readonly Lazy<UserAllocator> _allocator;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<UserChangeListener> _changeListener;
        readonly Lazy<SeqApiConfig> _apiConfig;

        public UsersController(Lazy<SessionList> sessions, Lazy<ILocalUserAuthenticator> authenticator, Lazy<UserAllocator> allocator, Lazy<SystemSettings> settings, Lazy<UserChangeListener> changeListener, Lazy<SeqApiConfig> apiConfig)
        {
            _sessions = sessions;
            _authenticator = authenticator;
            _allocator = allocator;
            _settings = settings;
            _changeListener = changeListener;
            _apiConfig = apiConfig;
        }

        [HttpGet]
        [Route("")]
        [Demand(Permission.Project, Verify = "Only `System` principals can access authentication provider information for a user.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetMany()
        {
            // Project permission is enough to list users, so there is no further check and the
            // demand is marked verified at once.
            HttpContext.MarkPermissionDemandsVerified();
            return GetManyEntities();
        }

        [HttpPost]
        [Route("")]
        [Demand(Permission.Organization, Verify = "No principal can create a user with permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public async Task<IActionResult> Create()
        {
            // The demand is marked before creation starts; ToNewDocument then enforces the rule
            // against granting permissions the caller lacks, through the Create escalation check.
            HttpContext.MarkPermissionDemandsVerified();
            return await CreateEntityAsync();
        }
        
        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Read, Verify = "Users can retrieve their own records. Only `Project` principals can retrieve other principals. Only `System` principals can access authentication provider information for a user.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetSingle(string id)
        {
            // A caller without Project permission may read only the record whose id matches the
            // user it acts on behalf of; any other id is answered with 403 Forbidden.
            if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.OnBehalfOfUserId != id)
                throw new BadRequestException("Unauthorized.", HttpStatusCode.Forbidden);
            HttpContext.MarkPermissionDemandsVerified();
            return GetSingleEntity(id);
        }

        [HttpDelete]
        [Route("{id}")]
        [Demand(Permission.Organization, Verify = "No principal can remove a user holding permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult Remove(string id)
        {
            // The demand is not marked verified here; OnRemoving does that after its escalation
            // check on the loaded user.
            return RemoveEntity(id);
        }

        [HttpGet]
        [Route("resources")]
        [Demand(Permission.Public)]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        [HttpGet]
        [Route("providers")]
        [Demand(Permission.Public)]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetAuthProviders()
        {
            var providers = new List<AuthProviderInfoPart>();
            
            // The integrated Windows option is offered only when the Active Directory provider is
            // configured and the server runs on HttpSys, and it is flagged as an alternative
            // sign-in.
            if (_settings.Value.Current.AuthenticationProvider == "Active Directory" && _apiConfig.Value.GetWebServer() == WebServerName.HttpSys)
            {
                // If GetApplicationBaseUrl returns null, `?.ToString()` yields null and the
                // concatenation leaves just the relative path "integrated". Otherwise the base URL
                // plus "integrated" gives the Url, and the Challenge appends the `{?toLocalUrl}`
                // URI template.
                var url = GetApplicationBaseUrl()?.ToString() + "integrated";
                providers.Add(new AuthProviderInfoPart { Name = "Integrated Windows Authentication", Url = url, Challenge = new Link(url + "{?toLocalUrl}"), IsAlternative = true });
            }
            
            // OpenID Connect providers are listed under the configured provider name, with a
            // challenge endpoint built the same way from the base URL. With neither provider the
            // list is empty, and only local login is available.
            if (OpenIdConnectAuthenticator.IsOpenIdConnectProvider(_settings.Value.Current.AuthenticationProvider))
            {
                var url = GetApplicationBaseUrl()?.ToString() + "oidc/challenge";
                providers.Add(new AuthProviderInfoPart { Name = _settings.Value.Current.AuthenticationProvider, Url = url, Challenge = new Link(url + "{?toLocalUrl}") });
            }

            return Json(new AuthProvidersPart { Providers = providers });
        }

        [HttpGet]
        [Route("current")]
        [Demand(Permission.Public, Verify = "Can only return logged-in user information, and only if the user has `Read` permission. Succeeds, but returns `null` in all other cases.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetCurrent()
        {
            // The demand is marked first because this action always succeeds. With no logged-in
            // user, or a user without Read permission, the response body is JSON null instead of
            // an error.
            HttpContext.MarkPermissionDemandsVerified();
            if (TryGetCurrentUser(out var user) &&
                PermissionsCache.HasPermission(CurrentPrincipal, Permission.Read))
            {
                var result = ToEntity(user);
                return Json(result);
            }
            return Json(null!);
        }

        [HttpPut]
        [Route("{id}")]
        [Demand(Permission.Read, Verify = "Users can update limited fields on their own records. Only `Organization` principals can update other principals. No principal can modify a user without holding all permissions held by the target user, and no principal can grant a user permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public async Task<IActionResult> Update(string id)
        {
            // A caller without Organization permission may update only its own record, matched on
            // CurrentPrincipal.Id. MapEntityToDocument then limits such a caller to preferences,
            // and ToExistingDocument to password changes.
            if (!CurrentPrincipalHasPermission(Permission.Organization) && CurrentPrincipal.Id != id)
                throw new BadRequestException("Unauthorized.", HttpStatusCode.Forbidden);
            HttpContext.MarkPermissionDemandsVerified();
            return await UpdateEntityAsync(id);
        }

        [HttpPost]
        [Route("login")]
        [Demand(Permission.Public)]
        // ReSharper disable once UnusedMember.Local
        public async Task<IActionResult> Login()
        {
            // Both fields are checked before any audit record is opened. A username of only
            // whitespace is rejected, but the password is only checked for null or empty.
            var credentials = await ReadBodyAsync<CredentialsPart>();

            if (string.IsNullOrWhiteSpace(credentials.Username))
                return BadRequest("A username is required.");

            if (string.IsNullOrEmpty(credentials.Password))
                return BadRequest("A password is required.");

            // The login audit starts against the anonymous principal and is re-attributed with
            // SetPrincipal once authentication yields a user. The outer catch blocks end it as
            // abandoned or failed when any later step throws.
            var loginAudit = AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                "LocalLogin",
                "Beginning login attempt for {Username}", credentials.Username);
            try
            {
                var user = await _authenticator.Value.Authenticate(
                    AuditLog,
                    CurrentPrincipal,
                    DocumentSession,
                    credentials.Username,
                    credentials.Password,
                    _allocator.Value);

                loginAudit.SetPrincipal(user);

                // The forced change applies only when the authenticator manages local passwords.
                // The client must resend the same request with NewPassword set; until then the
                // response is 401 with `mustChangePassword = true`, and no session is started.
                if (_authenticator.Value.ManagesPasswordChanges && user.MustChangePassword)
                {
                    if (string.IsNullOrEmpty(credentials.NewPassword))
                    {
                        loginAudit.Abandon("Login for {UserId} rejected because a password change is required", user.Id);
                        return Json(new
                        {
                            error = "A password change is required.",
                            mustChangePassword = true
                        }).SetStatusCode(HttpStatusCode.Unauthorized);
                    }

                    // Only reuse of the exact current password is rejected here; any other rules
                    // on the new password are left to SetPassword.
                    if (credentials.NewPassword == credentials.Password)
                    {
                        loginAudit.Abandon("Login for {UserId} rejected because a new password does not meet requirements", user.Id);
                        return BadRequest("The old and new passwords must not be the same.");
                    }

                    // The password change is audited separately from the login, under the user
                    // itself as principal. A failure is recorded on this audit and then rethrown,
                    // so the outer login audit records it too.
                    var passwordChangeAudit = AuditOperation.Begin(
                        AuditLog,
                        user,
                        "User",
                        "PasswordChange",
                        "Beginning password change for {UserId} required by login policy", user.Id);
                    try
                    {
                        _authenticator.Value.SetPassword(user, credentials.NewPassword, false);
                        // The flag is cleared and the user stored only after SetPassword succeeds,
                        // so a throw leaves the change requirement in place.
                        user.MustChangePassword = false;
                        DocumentSession.Store(user);
                    }
                    catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
                    {
                        passwordChangeAudit.Abandon(ex, "Password change abandoned");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        passwordChangeAudit.Fail(ex, "Password change failed");
                        throw;
                    }

                    passwordChangeAudit.Complete("Password changed");

                    _changeListener.Value.OnUpdated(user);
                }

                // After a correct password has been verified, the authenticator may ask to re-hash
                // it under a stronger scheme. The same plaintext is stored again with
                // isPasswordUnchanged set, and the user document is saved.
                if (_authenticator.Value.ManagesPasswordChanges && _authenticator.Value.MustUpgradeHash(user))
                {
                    _authenticator.Value.SetPassword(user, credentials.Password, true, isPasswordUnchanged: true);
                    Log.Information("Password hash strength upgraded for {UserId}", user.Id);
                    DocumentSession.Store(user);
                    _changeListener.Value.OnUpdated(user);
                }

                SetCurrentUser(user);

                // The session is created only after authentication and any password work have
                // succeeded. Its CSRF token goes back in the response body, and the auth cookie
                // expires together with the session.
                _sessions.Value.StartSession(user.Id, SessionList.DefaultSessionExpiry, false, out var session, out var authCookie);

                var entity = ToEntity(user);
                entity.CsrfToken = session.CsrfToken;

                var response = Json(entity)
                    .SetCookie(_sessions.Value.AuthCookieName, authCookie, session.ExpiresAtUtc);

                loginAudit.Complete("User {Username} successfully logged in as {UserId}", user.Username, user.Id);
                Log.Information("Logged in a {UserId} session", user.Id);

                return response;
            }
            catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
            {
                loginAudit.Abandon(ex, "The login was rejected");
                throw;
            }
            catch (Exception ex)
            {
                loginAudit.Fail(ex, "The login could not be completed");
                throw;
            }
        }

        [HttpPost]
        [Route("logout")]
        [Demand(Permission.Public)]
        [WeakenCsrfContentTypeRestriction]
        // ReSharper disable once UnusedMember.Local
        public IActionResult Logout()
        {
            // The principal is captured before revocation so that the logout audit records who
            // logged out.
            var logoutPrincipal = CurrentPrincipal;

            // A local session is revoked only if the auth cookie is present. The audit completes
            // when a session matched the cookie and is abandoned when none did.
            if (Request.Cookies.TryGetValue(_sessions.Value.AuthCookieName, out var cookie))
            {
                using (var logoutAudit = AuditOperation.Begin(AuditLog, logoutPrincipal, "User", "LocalLogout", "Logout requested"))
                {
                    if (_sessions.Value.Revoke(cookie, out var userId))
                        logoutAudit.Complete("Local session for {UserId} revoked", userId);
                    else
                        logoutAudit.Abandon("No local session found");
                }
            }

            // An authenticated HttpContext identity means an external sign-in, so the response
            // signs out of both the cookie scheme and the OIDC scheme, and returns before any
            // redirect.
            if (HttpContext.User.Identity!.IsAuthenticated)
            {
                AuditOperation.Advise(AuditLog,
                    logoutPrincipal,
                    "User",
                    "RemoteSignOut",
                    "Beginning remote sign-out through {AuthenticationType} identity {UserIdentity}",
                    HttpContext.User.Identity.AuthenticationType,
                    HttpContext.User.Identity);
                return SignOut("Cookies", "Seq OIDC");
            }

            // Browser requests, recognised by an Accept header containing text/html in any case,
            // are redirected to the application base URL; other clients get a bare 200.
            if (Request.Headers.Accept.Any(a => a?.Contains("text/html", StringComparison.OrdinalIgnoreCase) ?? false))
                return Redirect(GetApplicationBaseUrl().ToString());

            return new Response(HttpStatusCode.OK);
        }

        [HttpPost]
        [Route("{id}/unlinkauthenticationprovider")]
        [Demand(Permission.System, Verify = "No principal can modify a user holding permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult UnlinkAuthenticationProvider(string id)
        {
            // A missing user gives 404 before any audit record is opened.
            if (!LoadSingle(id, out var user))
                return NotFound();

            var unlinkAudit = AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                "UnlinkAuthenticationProvider",
                "Unlinking user {UserId} from authentication provider {AuthenticationProvider}", id, user.AuthProvider);
            try
            {
                // The escalation check wraps the field changes, so the unlink is refused if the
                // caller lacks permissions the target user holds.
                InvokeWithPrivilegeEscalationCheck(EscalationPoint.Update, user, () =>
                {
                    user.AuthProvider = null;
                    user.AuthProviderUniqueId = null;
                });

                // The demand is marked verified only after the escalation check passes, and the
                // document is stored after that.
                HttpContext.MarkPermissionDemandsVerified();

                DocumentSession.Store(user);
            }
            catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
            {
                unlinkAudit.Abandon(ex, "User was not unlinked");
                throw;
            }
            catch (Exception ex)
            {
                unlinkAudit.Fail(ex, "Could not unlink user");
                throw;
            }
            unlinkAudit.Complete("Unlinked {UserId} from the authentication provider", user.Id);

            // Listeners are notified only after the audit completes, so a throw during the unlink
            // never reaches them.
            _changeListener.Value.OnUpdated(user);

            return Json(ToEntity(user));
        }

        [HttpPost]
        [Route("{id}/deactivate")]
        [Demand(Permission.Organization, Verify = "Users cannot deactivate their own accounts. No principal can modify a user holding permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult Deactivate(string id)
        {
            if (!LoadSingle(id, out var user))
                return NotFound();

            // A caller cannot deactivate the user it acts on behalf of. ToEntity uses the same
            // comparison to hide the Deactivate link.
            if (CurrentPrincipal.OnBehalfOfUserId == user.Id)
                return BadRequest("Users cannot deactivate their own accounts.");

            return SetIsDeactivated(user, true);
        }
        
        [HttpPost]
        [Route("{id}/reactivate")]
        [Demand(Permission.Organization, Verify = "No principal can modify a user holding permissions that it does not itself have.")]
        // ReSharper disable once UnusedMember.Local
        public IActionResult Reactivate(string id)
        {
            if (!LoadSingle(id, out var user))
                return NotFound();

            return SetIsDeactivated(user, false);
        }

        IActionResult SetIsDeactivated(User user, bool isDeactivated)
        {
            // A stale `version` parameter gives 409 Conflict before any change or audit takes
            // place.
            EnsureEditedVersionIsCurrent(user);

            // When the flag already has the requested value, nothing is stored or audited. The
            // escalation check still runs with an empty action, so a caller lacking the target's
            // permissions is refused even for this no-op.
            if (user.IsDeactivated == isDeactivated)
            {
                InvokeWithPrivilegeEscalationCheck(EscalationPoint.Update, user, () => { });
                HttpContext.MarkPermissionDemandsVerified();
                return Json(ToEntity(user));                
            }

            var deactivateAudit = AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                isDeactivated ? "Deactivate" : "Reactivate",
                isDeactivated
                    ? "Deactivating user {Username} with id {UserId}"
                    : "Reactivating user {Username} with id {UserId}", user.Username, user.Id);
            try
            {
                // The flag is set inside the escalation check, so it changes only if the check
                // passes. It is stored only after the demand is marked verified.
                InvokeWithPrivilegeEscalationCheck(EscalationPoint.Update, user, () => { user.IsDeactivated = isDeactivated; });

                HttpContext.MarkPermissionDemandsVerified();

                DocumentSession.Store(user);
            }
            catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
            {
                deactivateAudit.Abandon(ex, isDeactivated ? "User was not deactivated" : "User was not reactivated");
                throw;
            }
            catch (Exception ex)
            {
                deactivateAudit.Fail(ex, isDeactivated ? "Could not deactivate user" : "Could not reactivate user");
                throw;
            }

            deactivateAudit.Complete(isDeactivated ? "User deactivated" : "User reactivated");

            _changeListener.Value.OnUpdated(user);

            return Json(ToEntity(user));
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            // The inherited Item and Items links are replaced. Item gains the `version` and
            // `stageAuthenticationChange` parameters that ToExistingDocument and
            // EnsureEditedVersionIsCurrent read.
            var resource = base.DescribeResourceGroup();
            resource.Links.Add("Current", Qualify("/current"));
            resource.Links.Add("Login", Qualify("/login"));
            resource.Links.Add("Logout", Qualify("/logout"));
            resource.Links.Add("AuthenticationProviders", Qualify("/providers"));
            resource.Links.Remove("Item");
            resource.Links.Add("Item", Qualify("/{id}{?version,stageAuthenticationChange}"));
            resource.Links.Remove("Items");
            // Clients on API versions below 6 get the older `watchSignalIds` template. Version 6
            // and later get the three workspace id lists that OnCreated reads.
            if (AcceptedApiVersion < 6)
            {
                // ReSharper disable once StringLiteralTypo
                resource.Links.Add("Items", Qualify("/{?watchSignalIds}"));
            }
            else
            {
                resource.Links.Add("Items", Qualify("/{?workspaceSignalIds,workspaceQueryIds,workspaceDashboardIds}"));
            }
            return resource;
        }

        protected override UserEntity ToEntity(User document)
        {
            var result = base.ToEntity(document);

            // The Self link carries the document's current version, so a client that edits through
            // it sends the version checked by EnsureEditedVersionIsCurrent.
            result.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });

            result.Username = document.Username;
            result.DisplayName = document.DisplayName;

            // An avatar link is added only when the setting is on and an email address exists; a
            // blank address adds no link.
            if (_settings.Value.Current.UseGravatar && !string.IsNullOrWhiteSpace(document.EmailAddress))
                result.Links.Add("Avatar", new Link(Gravatar.GetUrl(document.EmailAddress)!));

            // Search history is linked only on the caller's own record.
            if (CurrentPrincipal.Id == result.Id)
                result.Links.Add("SearchHistory", Qualify("/{id}/searches", new { id = document.Id }));

            // Provider identity fields are exposed only to System principals, and the unlink link
            // appears only when a provider is actually linked.
            if (CurrentPrincipalHasPermission(Permission.System))
            {
                result.AuthenticationProvider = document.AuthProvider;
                result.AuthenticationProviderUniqueIdentifier = document.AuthProviderUniqueId;

                if (result.AuthenticationProvider != null)
                    result.Links.Add("UnlinkAuthenticationProvider", Qualify("/{id}/unlinkauthenticationprovider", new { id = document.Id }));
            }

            if (CurrentPrincipalHasPermission(Permission.Organization))
            {
                result.MustChangePassword = document.MustChangePassword;
                result.IsDeactivated = document.IsDeactivated;
                result.ScimExternalId = document.ScimExternalId;
                // Deactivated users get a Reactivate link. Active users get a Deactivate link
                // unless the record is the caller's own user, matching the refusal in Deactivate.
                if (document.IsDeactivated)
                    result.Links.Add("Reactivate", Qualify("/{id}/reactivate{?version}", new { id = document.Id, version = document.Version }));
                else if (CurrentPrincipal.OnBehalfOfUserId != document.Id)
                    result.Links.Add("Deactivate", Qualify("/{id}/deactivate{?version}", new { id = document.Id, version = document.Version }));
                if (document.ViewFilter != null)
                    result.ViewFilter = document.ViewFilter.ToApiType();
            }
            
            // Organization callers and the user itself see the email address, roles and
            // preferences, all as copies. Everyone else gets an empty preference dictionary and no
            // roles or email. Null stored preferences become an empty copy.
            if (CurrentPrincipalHasPermission(Permission.Organization) || CurrentPrincipal.Id == result.Id)
            {
                result.EmailAddress = document.EmailAddress;
                result.RoleIds = new HashSet<string>(document.RoleIds);
                result.Preferences = new Dictionary<string, object>(document.Preferences ?? new Dictionary<string, object>());
            }
            else
            {
                result.Preferences = [];
            }

            return result;
        }

        protected override User ToNewDocument(UserEntity entity)
        {
            // The username is checked here as well as in MapEntityToDocument, because the
            // allocator needs it before any mapping runs.
            if (string.IsNullOrWhiteSpace(entity.Username))
                throw new BadRequestException("A username is required.", HttpStatusCode.BadRequest);

            // The allocator builds the new document from the untrimmed username; mapping later
            // trims it and checks availability when the trimmed form differs.
            var result = _allocator.Value.Allocate(entity.Username, DocumentSession);

            // Mapping runs inside the Create escalation check, so a caller cannot create a user
            // holding roles or permissions it does not hold itself.
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Create, result, () => MapEntityToDocument(entity, result));

            // The password is set after mapping, with the same `false` flag used by an ordinary
            // password change in ToExistingDocument.
            _authenticator.Value.SetPassword(result, entity.NewPassword, false);
            
            return result;
        }
        
        protected override void ToExistingDocument(UserEntity entity, User document)
        {
            // Fields are mapped under the Update escalation check before the version comparison,
            // so a stale version still throws 409 and the whole update is rejected.
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Update, document, () => MapEntityToDocument(entity, document));

            EnsureEditedVersionIsCurrent(document);

            // A real audit starts only when the authenticator manages passwords and a new password
            // is supplied; otherwise AuditOperation.None receives the Abandon and Complete calls.
            // The `using` disposes the operation on every exit from this method.
            using var passwordAudit = _authenticator.Value.ManagesPasswordChanges && !string.IsNullOrEmpty(entity.NewPassword)
                ? AuditOperation.Begin(AuditLog, CurrentPrincipal, "User", "PasswordChange", "Setting password for {UserId}", document.Id)
                : AuditOperation.None;

            // Staging is limited to System principals; any other caller gets 403 even when no
            // password is supplied.
            if (DefaultedBoolQuery("stageAuthenticationChange"))
            {
                if (!CurrentPrincipalHasPermission(Permission.System))
                {
                    passwordAudit.Abandon("Non-administrative attempt to set a local password");
                    throw new BadRequestException(
                        "Only principals with the `System` permission can stage local passwords.",
                        HttpStatusCode.Forbidden);
                }

                // Stage local password in initial sign-in flow
                if (!string.IsNullOrEmpty(entity.NewPassword))
                {
                    // Staging with a password stores it with the `true` flag, unlike an ordinary
                    // change, and returns before the ordinary password branch runs.
                    _authenticator.Value.SetPassword(document, entity.NewPassword, true);
                    passwordAudit.Complete("Password changed successfully");
                    return;
                }

                // Staging without a password removes the external provider link from the user, as
                // UnlinkAuthenticationProvider does, but this path writes no audit record of its
                // own.
                document.AuthProvider = null;
                document.AuthProviderUniqueId = null;
                return;
            }

            // Change local password
            if (!string.IsNullOrEmpty(entity.NewPassword))
            {
                _authenticator.Value.SetPassword(document, entity.NewPassword, false);
                passwordAudit.Complete("Password changed successfully");
            }
        }

        void EnsureEditedVersionIsCurrent(User document)
        {
            // The check applies only when `version` is present and parses as an integer; otherwise
            // the edit proceeds. For example, `version=3` against a stored version 4 throws 409
            // Conflict, while `version=abc` is ignored.
            var queryVersion = Request.Query["version"];
            if (!string.IsNullOrWhiteSpace(queryVersion) &&
                int.TryParse(queryVersion, out var editedVersion) &&
                editedVersion != document.Version)
            {
                throw new BadRequestException(
                    "The user account was edited by another user. Please reload it and re-apply your changes.",
                    HttpStatusCode.Conflict);
            }
        }

        void MapEntityToDocument(UserEntity entity, User document)
        {
            // Null arguments throw before any field of the document is touched.
            if (entity is null)
                throw new ArgumentNullException(nameof(entity));

            if (document is null)
                throw new ArgumentNullException(nameof(document));

            // Every caller, even one without Organization permission, replaces the whole
            // preference dictionary. A null from the client becomes an empty dictionary, so no
            // document ever stores null preferences.
            document.Preferences = entity.Preferences ?? [];

            // Only Organization callers can change identity, roles, the view filter and the
            // password-change flag. Other callers change only preferences.
            if (CurrentPrincipalHasPermission(Permission.Organization))
            {
                if (string.IsNullOrWhiteSpace(entity.Username))
                    throw new BadRequestException("A username is required.", HttpStatusCode.BadRequest);

                // The trimmed username is stored. Availability is checked against every stored
                // user, passing this document's id, and only when the trimmed name differs from
                // the current one; for example, " alice " saved over "alice" needs no check.
                var username = entity.Username.Trim();
                if (document.Username != username)
                    UserAllocator.EnsureAvailable(username, DocumentSession.LoadAll<User>(), document.Id);

                document.Username = username;
                document.DisplayName = entity.DisplayName;
                document.EmailAddress = entity.EmailAddress;
                // Role changes are logged only when the sets differ. The entity's set is copied so
                // that the document and the entity never share one set.
                if (!document.RoleIds.SetEquals(entity.RoleIds))
                    Log.Information("Current principal {Principal} changing roles for user {Username}", CurrentPrincipal, document.Username);
                document.RoleIds = new HashSet<string>(entity.RoleIds);
                var updateViewFilter = entity.ViewFilter?.ToDocument();
                // A view filter change is logged only when the document has an id and the filter
                // text actually differs; null on either side counts as a null filter.
                if (document.Id is not null && document.ViewFilter?.Filter != updateViewFilter?.Filter)
                    Log.Information("View filter for {Username} changed by {Principal}", document.Username, CurrentPrincipal);
                document.ViewFilter = updateViewFilter;
                document.MustChangePassword = entity.MustChangePassword;
            }
        }

        [HttpGet]
        [Route("template")]
        [Demand(Permission.Organization)]
        // ReSharper disable once UnusedMember.Local
        public IActionResult GetTemplate()
        {
            // The template starts from the inherited template and the configured new-user
            // defaults. When the authenticator manages passwords, new users are also required to
            // change their password at first login.
            var entity = MakeTemplate();

            NewUserDefaults.Apply(entity, _settings.Value.Current);

            if (_authenticator.Value.ManagesPasswordChanges)
                entity.MustChangePassword = true;
            
            // The Create link template follows the same API-version split as the Items link in
            // DescribeResourceGroup.
            if (AcceptedApiVersion < 6)
            {
                // ReSharper disable once StringLiteralTypo
                entity.Links.Add("Create", Qualify("/{?watchSignalIds}"));
            }
            else
            {
                entity.Links.Add("Create", Qualify("/{?workspaceSignalIds,workspaceQueryIds,workspaceDashboardIds}"));
            }
            return Json(entity);
        }

        protected override void OnCreated(User document)
        {
            List<string>? userSignalIds = null, userQueryIds = null, userDashboardIds = null;
            // Each workspace list is read from a comma-separated query parameter; for example,
            // "a,b" becomes ["a", "b"], and a missing or blank parameter stays null. The listener
            // receives all three lists, nulls included.
            if (!string.IsNullOrWhiteSpace(Request.Query["workspaceSignalIds"]))
                userSignalIds = Request.Query["workspaceSignalIds"].ToString().Split(',').ToList();

            if (!string.IsNullOrWhiteSpace(Request.Query["workspaceQueryIds"]))
                userQueryIds = Request.Query["workspaceQueryIds"].ToString().Split(',').ToList();

            if (!string.IsNullOrWhiteSpace(Request.Query["workspaceDashboardIds"]))
                userDashboardIds = Request.Query["workspaceDashboardIds"].ToString().Split(',').ToList();

            _changeListener.Value.OnCreated(document, userSignalIds, userQueryIds, userDashboardIds);
        }

        protected override void OnUpdated(User document)
        {
            _changeListener.Value.OnUpdated(document);
        }

        protected override void OnRemoving(User document)
        {
            // The Remove escalation check runs with an empty action and refuses removal of a user
            // holding permissions the caller lacks. Only then is Remove's demand marked verified.
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Remove, document, () => { });
            HttpContext.MarkPermissionDemandsVerified();
        }

        /// <summary>
        /// Returning true opts user changes into the audit hooks below.
        /// </summary>
        protected override bool CanAuditEntity => true;

        protected override AuditOperation BeginAuditCreate(User document)
        {
            // The full document is attached as the Entity property of the create audit record.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                "Create",
                add => add("Entity", document, true),
                "Creating user {Username} with id {UserId} in roles {RoleIds}", document.Username, document.Id, document.RoleIds);
        }

        protected override AuditOperation BeginAuditUpdate(User before, User after)
        {
            // Both versions of the document are attached to the update audit record, so what
            // changed can be seen by comparing them.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                "Update",
                add =>
                {
                    add("EntityBefore", before, true);
                    add("EntityAfter", after, true);
                },
                "Updating user with id {UserId}", before.Id);
        }

        protected override AuditOperation BeginAuditRemove(User document)
        {
            // The document being removed is attached in full, so the audit keeps a copy of it
            // after deletion.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "User",
                "Remove",
                add => add("Entity", document, true),
                "Removing user {Username} with id {UserId}", document.Username, document.Id);
        }
    }
}
