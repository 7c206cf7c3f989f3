using System;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Flare;
using Draritro;
using Seq.Server.Data;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Users;
using Seq.Server.Util;
using Seq.Server.Util.PInvoke;
using Seq.Server.Web;
using Serilog;

namespace Seq.Server.Features.Users.ActiveDirectory
{
    class ActiveDirectoryAuthenticator : IUserAuthenticator
    {
        /// <summary>
        /// When false, a user who authenticates but has no matching record is refused instead of
        /// being created.
        /// </summary>
        readonly bool _automaticallyGrantAccess;
        /// <summary>
        /// Expected in DOMAIN\group form; null or whitespace lets any authenticated user be
        /// provisioned without a group check.
        /// </summary>
        readonly string _automaticAccessADGroup;
        readonly IReadOnlyConfiguration _settings;
        readonly bool _avoidLdap;
        /// <summary>
        /// Notified after each rename, SID link or creation that MapLoggedOnUser writes to the
        /// session.
        /// </summary>
        readonly UserChangeListener _userChangeListener;

        /// <summary>
        /// Stored in User.AuthProvider; both record lookups in MapLoggedOnUser compare against it.
        /// </summary>
        public const string ProviderName = "Active Directory";

        /// <summary>
        /// Every logon failure shares this text, so the client cannot tell an unknown username from
        /// a wrong password.
        /// </summary>
        const string UserVisibleAuthenticationFailureMessage = "Unknown username or invalid password.";
        const string UserVisibleAuthorizationFailureMessage = "No access to this Seq instance has been granted.";

        public TimeSpan DefaultSessionExpiry { get; } = TimeSpan.FromDays(14);

        public ActiveDirectoryAuthenticator(IReadOnlyConfiguration settings, bool avoidLdap, UserChangeListener userChangeListener)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            _automaticallyGrantAccess = settings.AutomaticallyProvisionAuthenticatedUsers;
            _automaticAccessADGroup = settings.AutomaticAccessADGroup;
            _settings = settings;
            _avoidLdap = avoidLdap;
            _userChangeListener = userChangeListener ?? throw new ArgumentNullException(nameof(userChangeListener));
        }

        public bool ManagesPasswordChanges { get; }

        public void SetPassword(User user, string newPassword, bool stageLocalPassword)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            // Any local password is discarded, because the domain checks the password at logon.
            user.Password = null;

            if (!DomainUsername.TryParse(user.Username, out var domain, out var identity))
                throw new BadRequestException("The username must be in DOMAIN\\user format.");

            // The record gets the provider but no SID, so on its first logon MapLoggedOnUser finds
            // it by username and links the SID then.
            if (_avoidLdap)
            {
                // Ignore newPassword.
                user.AuthProvider = ProviderName;
                user.AuthProviderUniqueId = null;
                return;
            }

            // The lookup is by name with no identity type; if the user is not in the domain,
            // FindPrincipal throws before any SID is linked.
            using var context = GetContext(domain);
            var principal = FindPrincipal(domain, null, identity, context);
            LinkToSid(user, principal);
        }

        static void LinkToSid(User user, Principal principal)
        {
            LinkToSid(user, principal.Sid.Value);
        }

        static void LinkToSid(User user, string sid)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            Log.Information("Linking SID for {Username} ({UserId})", user.Username, user.Id);
            user.AuthProvider = ProviderName;
            // A null sid throws only after AuthProvider has already been overwritten.
            user.AuthProviderUniqueId = sid ?? throw new ArgumentNullException(nameof(sid));
        }

        static bool IsLinkedToSid(User user, string sid)
        {
            // Both provider and SID must match, so a SID stored under another provider never
            // matches.
            return user.AuthProvider == ProviderName && user.AuthProviderUniqueId == sid;
        }

        /// <summary>
        /// Integrated-logon path: the SID comes straight from the identity's User, so no token
        /// handling is needed.
        /// </summary>
        public User Authenticate(DocumentSession session, WindowsIdentity identity, UserAllocator allocator)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (allocator == null) throw new ArgumentNullException(nameof(allocator));
            if (identity.User == null) throw new ArgumentException("The identity does not carry a valid security identifier.");

            Log.Debug("Authenticating identity {WindowsIdentityName}", identity.Name);

            if (!identity.IsAuthenticated)
            {
                Log.Error("The identity {WindowsIdentityName} is not authenticated", identity.Name);
                throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
            }

            // Names without a DOMAIN\ prefix are rejected with the same generic message as an
            // unauthenticated identity.
            if (!DomainUsername.TryParse(identity.Name, out var domain, out var identityUsername))
            {
                Log.Error("The identity name {WindowsIdentityName} could not be parsed", identity.Name);
                throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
            }

            return MapLoggedOnUser(session, allocator, identityUsername, domain, identity.User.Value);
        }

        public User Authenticate(DocumentSession session, string domainUsername, string password, UserAllocator allocator)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (domainUsername == null) throw new ArgumentNullException(nameof(domainUsername));
            if (password == null) throw new ArgumentNullException(nameof(password));
            if (allocator == null) throw new ArgumentNullException(nameof(allocator));

            if (!DomainUsername.TryParse(domainUsername, out var domain, out var username))
                throw new BadRequestException("Please supply a username in DOMAIN\\user format.");

            Log.Debug("Authenticating user {Username} against {Domain}", username, domain);

            // A network logon only validates the credentials; the resulting token is used solely
            // to read the account's SID.
            if (!AdvApi32.LogonUser(username, domain, password, AdvApi32.LogonType.LOGON32_LOGON_NETWORK, AdvApi32.LogonProvider.LOGON32_PROVIDER_DEFAULT, out var token))
            {
                var logonError = new Win32Exception();
                Log.Information(logonError, "Unable to log on user {Username} in {Domain}", username, domain);
                throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
            }

            // The first call passes a null buffer of size 0 just to learn the required size in
            // returnLength, so its failure result is ignored.
            AdvApi32.GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, IntPtr.Zero, 0, out var returnLength);
            var dwTokenUserLength = Marshal.AllocHGlobal((IntPtr)returnLength);

            try
            {
                if (!AdvApi32.GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, dwTokenUserLength, returnLength, out returnLength))
                    throw new Win32Exception();

                // TOKEN_USER holds a pointer to the SID inside the same buffer, so the buffer must
                // stay allocated until the SID string is produced.
                var tokenUser = (AdvApi32.TOKEN_USER) Marshal.PtrToStructure(dwTokenUserLength, typeof(AdvApi32.TOKEN_USER));
                if (!AdvApi32.ConvertSidToStringSid(tokenUser.User.Sid, out var stringSidPtr))
                    throw new Win32Exception();

                // The string is copied into managed memory before LocalFree releases the buffer
                // that ConvertSidToStringSid allocated.
                var sid = Marshal.PtrToStringAuto(stringSidPtr);
                Kernel32.LocalFree(stringSidPtr);
                return MapLoggedOnUser(session, allocator, username, domain, sid);
            }
            finally
            {
                // Runs whether mapping succeeds or throws, including when MapLoggedOnUser refuses
                // access.
                Marshal.FreeHGlobal(dwTokenUserLength);
            }
        }

        /// <summary>
        /// Resolves in order: SID match, then unlinked username match, then provisioning; each
        /// stage returns early. SingleOrDefault throws if two records qualify at either stage.
        /// </summary>
        User MapLoggedOnUser(DocumentSession session, UserAllocator allocator, string username, string domain, string sid)
        {
            var domainUsername = DomainUsername.Format(domain, username);

            Log.Debug("Logon of {DomainUsername} ({Sid}) successful, checking for User record", domainUsername, sid);

            // Find a record based on the SID first
            var matchesBySID = session.Enumerate<User>()
                .Select(u => u.Value)
                .SingleOrDefault(u => IsLinkedToSid(u, sid));

            if (matchesBySID != null)
            {
                Log.Information("User {Username} in {Domain} logged on and mapped to existing user {UserId}", username, domain, matchesBySID.Id);
                // The comparison goes through DomainUsername.AreEqual, so differing only in letter
                // case, for example, does not count as a rename.
                if (!DomainUsername.AreEqual(matchesBySID.Username, domainUsername))
                {
                    // If the username in the DB doesn't exactly match the username of the person logging in
                    // (accounting for case insensitivity) then rename them silently since it indicates that 
                    // they likely changed their username and that's all that changed.
                    Log.Information("A username change was detected for {UserId}; renaming from {OldUsername} to {NewUsername}",
                        matchesBySID.Id, matchesBySID.Username, domainUsername);
                    matchesBySID.Username = domainUsername;
                    session.Update(matchesBySID);
                    _userChangeListener.OnUpdated(matchesBySID);
                }
                return matchesBySID;
            }

            // Find a record based on the username next
            var matchesByUsername = session.Enumerate<User>()
                .Select(u => u.Value)
                .SingleOrDefault(u =>
                    string.IsNullOrWhiteSpace(u.AuthProviderUniqueId) &&
                    (u.AuthProvider == null || u.AuthProvider == ProviderName) && // Only allow these users to "upgrade" to AD
                    DomainUsername.AreEqual(u.Username, domainUsername));

            // Only records with no SID and a null or Active Directory provider qualify, so a
            // record belonging to another provider is never taken over.
            if (matchesByUsername != null)
            {
                Log.Information("User {Username} in {Domain} was mapped to existing user {UserId}; linking SID", username, domain, matchesByUsername.Id);

                // Here the logon SID is trusted as is. Otherwise the principal is fetched by SID,
                // and a failed lookup throws before the record is changed.
                if (_avoidLdap)
                {
                    LinkToSid(matchesByUsername, sid);
                }
                else
                {
                    using var context = GetContext(domain);
                    var principal = FindPrincipal(domain, IdentityType.Sid, sid, context);
                    LinkToSid(matchesByUsername, principal);
                }

                // The link is persisted and broadcast only after LinkToSid succeeds.
                session.Update(matchesByUsername);
                _userChangeListener.OnUpdated(matchesByUsername);
                return matchesByUsername;
            }

            // Neither were found; lets check to see wether we should create the user automatically or not
            if (!_automaticallyGrantAccess)
            {
                Log.Information("User {Username} successfully authenticated, but no user account exists and automatic provisioning is off", username);
                // Uses the authorization message, because the credentials were valid.
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
            }

            // The principal is needed here even with _avoidLdap, for the group check and the
            // display name.
            using (var context = GetContext(domain))
            {
                var principal = FindPrincipal(domain, IdentityType.Sid, sid, context);
                if (!string.IsNullOrWhiteSpace(_automaticAccessADGroup))
                {
                    if (!DomainUsername.TryParse(_automaticAccessADGroup, out var gDomain, out var groupName))
                    {
                        // A malformed group setting is a configuration error, so it surfaces as
                        // InvalidOperationException rather than a user-facing rejection.
                        throw new InvalidOperationException("The value `" + _automaticAccessADGroup + "` is not in the required format for automatic account provisioning.");
                    }
                    // The group is only searched in the user's own domain; for example, setting
                    // CORP\Staff rejects a user from OTHER, while a user from corp passes, because
                    // case is ignored.
                    if (!gDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Information("User {Username} successfully authenticated, but is not in the domain specified for automatic provisioning", username);
                        throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
                    }

                    var group = GroupPrincipal.FindByIdentity(context, groupName);

                    if (group == null)
                    {
                        Log.Error("The group {GroupName} is configured for automatic provisioning, but could not be found in Active Directory", groupName);
                        throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
                    }
                    // A user outside the group is rejected even though provisioning is on.
                    if (!principal.IsMemberOf(group))
                    {
                        Log.Information("User {Username} successfully authenticated, but is not in the group specified for automatic provisioning", username);
                        throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
                    }
                }

                // Create a new user record
                var user = allocator.Allocate(domainUsername, session);
                LinkToSid(user, principal);
                // Falls back to given name and surname; if both are null the result is a single
                // space.
                user.DisplayName = principal.DisplayName ?? principal.GivenName + " " + principal.Surname;

                // Every configured default role id is added to the new record.
                foreach (var rid in _settings.NewUserRoleIds.ToIdList())
                    user.RoleIds.Add(rid);

                // The record returned by Create replaces the local one, so the listener and the
                // log see the stored version.
                user = session.Create(user);
                _userChangeListener.OnCreated(user);
                Log.Information("Created new user {UserId} ({Username}) from principal {Sid} in {Domain}",
                    user.Id,
                    username,
                    principal.Sid.Value,
                    domain);

                return user;
            }
        }

        /// <summary>
        /// The caller owns and disposes the returned context. Only an unreachable domain is
        /// translated; other constructor errors propagate unchanged.
        /// </summary>
        PrincipalContext GetContext(string domain)
        {
            try
            {
                return new PrincipalContext(ContextType.Domain, domain);
            }
            catch (PrincipalServerDownException pex)
            {
                Log.Error(pex, "The domain {Domain} could not be contacted", domain);
                throw new BadRequestException("The Active Directory domain could not be contacted.");
            }
        }

        UserPrincipal FindPrincipal(string domain, IdentityType? identityType, string identity, PrincipalContext context)
        {
            UserPrincipal principal;
            try
            {
                // A null identityType searches by any identity form the library accepts. Callers
                // pass IdentityType.Sid when they have a SID.
                principal = identityType.HasValue ? UserPrincipal.FindByIdentity(context, identityType.Value, identity) : UserPrincipal.FindByIdentity(context, identity);
            }
            catch (PrincipalServerDownException pex)
            {
                Log.Error(pex, "The domain {Domain} could not be contacted", domain);
                throw new BadRequestException("The Active Directory domain could not be contacted.");
            }
            catch (Exception e)
            {
                Log.Error(e, "The Active Directory principal search failed");
                throw new FlareException("The Active Directory principal search failed.");
            }

            if (principal == null)
            {
                // With a null identityType the type prints as empty, giving for example "No user
                // in CORP has  identity `jdoe`."
                throw new FlareException($"No user in {domain} has {identityType} identity `{identity}`.");
            }

            return principal;
        }
    }
}
