using Seq.Engine;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;
using Seq.Server.Web;
using Seq.Data.Settings;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Util.PInvoke;
using Serilog;
using System;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading.Tasks;
using static Seq.Util.PInvoke.AdvApi32;

namespace Seq.Server.Features.Users.ActiveDirectory;

class ActiveDirectoryLocalUserAuthenticator : ILocalUserAuthenticator
{
    /// <summary>
    /// The provisioning flag and group are captured once in the constructor, while NewUserRoleIds
    /// is read from _settings each time a user is provisioned.
    /// </summary>
    readonly bool _automaticallyGrantAccess;
    readonly string? _automaticAccessADGroup;
    readonly IReadOnlyConfiguration _settings;
    readonly UserChangeListener _userChangeListener;

    /// <summary>
    /// Used for a failed logon, an unauthenticated identity and an unparseable identity name alike,
    /// so the response does not show which check failed.
    /// </summary>
    const string UserVisibleAuthenticationFailureMessage = "Unknown username or invalid password.";
    /// <summary>
    /// Used when logon succeeded but access is refused: there is no matching record and
    /// provisioning is off, the user is in the wrong domain, the group is missing, or the user is
    /// not a member.
    /// </summary>
    const string UserVisibleAuthorizationFailureMessage = "No access to this Seq instance has been granted.";
    /// <summary>
    /// Written to User.AuthProvider; IsLinkedToSid and the unlinked-user lookup in MapLoggedOnUser
    /// both compare against it.
    /// </summary>
    public const string ProviderName = "Active Directory";

    public TimeSpan DefaultSessionExpiry { get; } = TimeSpan.FromDays(14);

    public ActiveDirectoryLocalUserAuthenticator(IReadOnlyConfiguration settings, UserChangeListener userChangeListener)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        _automaticallyGrantAccess = settings.AutomaticallyProvisionAuthenticatedUsers;
        _automaticAccessADGroup = settings.AutomaticAccessADGroup;
        _settings = settings;
        _userChangeListener = userChangeListener ?? throw new ArgumentNullException(nameof(userChangeListener));
    }
    
    public bool ManagesPasswordChanges => false;

    public bool MustUpgradeHash(User user)
    {
        return false;
    }

    public void SetPassword(User user, string? newPassword, bool stageLocalPassword, bool isPasswordUnchanged)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));

        user.Password = null;

        if (!DomainUsername.TryParse(user.Username, out var domain, out var username))
            throw new BadRequestException("The username must be in DOMAIN\\user format.", HttpStatusCode.BadRequest);

        // A user already on this provider keeps its existing SID link; continuing past this point
        // would reset AuthProviderUniqueId.
        if (user.AuthProvider == ProviderName)
            return;

        user.AuthProvider = ProviderName;
        // The link is cleared before the lookup, so if the search throws the user stays unlinked
        // rather than tied to a stale SID.
        user.AuthProviderUniqueId = null;

        try
        {
            using var context = GetContext(domain);
            // A null identity type makes FindPrincipal call the FindByIdentity overload without an
            // IdentityType, so the bare username is matched without naming which identity type it
            // is.
            var principal = FindPrincipal(domain, null, username, context);
            LinkToSid(user, principal);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The Active Directory principal search for {Username} failed; the account may not yet exist, and will be linked to a SID on first login", user.Username);
            // This could be because the user does not exist yet; linking to the SID will occur on first login
        }
    }

    static void LinkToSid(User user, Principal principal)
    {
        // Takes the SID from the directory principal as its string form.
        LinkToSid(user, principal.Sid.Value);
    }

    static void LinkToSid(User user, string sid)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));

        // A null sid throws only after this log line and after AuthProvider has been set.
        Log.Information("Linking SID for {Username} ({UserId})", user.Username, user.Id);

        user.AuthProvider = ProviderName;
        user.AuthProviderUniqueId = sid ?? throw new ArgumentNullException(nameof(sid));
    }

    static bool IsLinkedToSid(User user, string sid)
    {
        // Both conditions must hold, so a SID stored under a different provider never matches.
        return user.AuthProvider == ProviderName &&
               user.AuthProviderUniqueId == sid;
    }

    /// <summary>
    /// This is the integrated Windows path. The identity must carry a SID and be authenticated, and
    /// its Name, for example "CORP\alice", is split into domain "CORP" and user "alice" before
    /// mapping by the identity's own SID.
    /// </summary>
    public User Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, WindowsIdentity identity, UserAllocator allocator)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        if (allocator == null) throw new ArgumentNullException(nameof(allocator));
        
        if (identity.User == null)
            throw new ArgumentException("The identity does not carry a valid security identifier.");

        Log.Debug("Authenticating identity {WindowsIdentityName}", identity.Name);

        if (!identity.IsAuthenticated)
        {
            Log.Error("The identity {WindowsIdentityName} is not authenticated", identity.Name);
            throw new BadRequestException(UserVisibleAuthenticationFailureMessage, HttpStatusCode.BadRequest);
        }

        if (DomainUsername.TryParse(identity.Name, out var domain, out var username))
            return MapLoggedOnUser(auditLog, requestingPrincipal, session, allocator, username, domain, identity.User.Value);

        Log.Error("The identity name {WindowsIdentityName} could not be parsed", identity.Name);
        throw new BadRequestException(UserVisibleAuthenticationFailureMessage, HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Completes synchronously and wraps the result in Task.FromResult; all failures surface as
    /// exceptions.
    /// </summary>
    public Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string domainUsername, string password, UserAllocator allocator)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (domainUsername == null) throw new ArgumentNullException(nameof(domainUsername));
        if (password == null) throw new ArgumentNullException(nameof(password));
        if (allocator == null) throw new ArgumentNullException(nameof(allocator));

        if (!DomainUsername.TryParse(domainUsername, out var domain, out var username))
            throw new BadRequestException("Please supply a username in DOMAIN\\user format.", HttpStatusCode.BadRequest);

        Log.Debug("Authenticating user {Username} against {Domain}", username, domain);

        if (!AdvApi32.LogonUser(username, domain, password, 3, 0, out IntPtr token))
        {
            // The parameterless Win32Exception picks up the last Win32 error from LogonUser for
            // the log, while the caller sees only the generic message.
            var ex = new Win32Exception();
            Log.Information(ex, "Unable to log on user {Username} in {Domain}", username, domain);
            throw new BadRequestException(UserVisibleAuthenticationFailureMessage, HttpStatusCode.BadRequest);
        }
        
        // Wrapping the raw token makes sure it is closed when the method exits, including on the
        // throw paths below.
        using var tokenHandle = new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(token);

        // This first call passes a zero-length buffer only to learn the required size in
        // tokenInformationLength, so its return value is ignored.
        GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, IntPtr.Zero, 0, out var tokenInformationLength);
        var tokenInformation = Marshal.AllocHGlobal((int)tokenInformationLength);

        try
        {
            var tokenGotten = GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, tokenInformation, tokenInformationLength, out tokenInformationLength);
            if (!tokenGotten)
                throw new Win32Exception();
            
            // The SID pointer inside TOKEN_USER points into tokenInformation, so it must be
            // converted before the finally block frees that buffer.
            var tokenUser = (TOKEN_USER)Marshal.PtrToStructure(tokenInformation, typeof(TOKEN_USER))!;
            
            if (!ConvertSidToStringSid(tokenUser.User.Sid, out IntPtr ssidPointer))
                throw new Win32Exception();

            // The string from ConvertSidToStringSid is copied into managed memory and then freed
            // with LocalFree.
            var ssid = Marshal.PtrToStringAuto(ssidPointer);
            Kernel32.LocalFree(ssidPointer);

            return Task.FromResult(MapLoggedOnUser(auditLog, requestingPrincipal, session, allocator, username, domain, ssid!));
        }
        finally
        {
            Marshal.FreeHGlobal(tokenInformation);
        }
    }

    User MapLoggedOnUser(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, UserAllocator allocator, string username, string domain, string sid)
    {
        var domainUsername = DomainUsername.Format(domain, username);

        Log.Debug("Logon of {DomainUsername} ({Sid}) successful, checking for User record", domainUsername, sid);

        // The first stage finds a user linked to this SID. All users are loaded and filtered in
        // memory, and SingleOrDefault throws if two users share the SID.
        var user = session.LoadAll<User>().SingleOrDefault(u => IsLinkedToSid(u, sid));

        if (user != null)
        {
            Log.Information("User {Username} in {Domain} logged on and mapped to existing user {UserId}", username, domain, user.Id);

            // The stored name is updated when Active Directory reports a different name for the
            // same SID, for example "CORP\alice" becoming "CORP\alice.smith". A case-only
            // difference such as "corp\ALICE" causes no rename, because AreEqual ignores case.
            if (!DomainUsername.AreEqual(user.Username, domainUsername))
            {
                Log.Information("A username change was detected for {UserId}; renaming from {OldUsername} to {NewUsername}", user.Id, user.Username, domainUsername);

                var oldUsername = user.Username;
                user.Username = domainUsername;

                // The audit operation starts before Store; a failure is recorded and rethrown, and
                // the listener is notified only after a successful store.
                var op = AuditOperation.Begin(auditLog, requestingPrincipal, "User", "AutomaticUpdateUser", "A username change was detected for {UserId}; renaming from {OldUsername} to {NewUsername}", user.Id, oldUsername, domainUsername);
                try
                {
                    session.Store(user);
                }
                catch (Exception ex)
                {
                    op.Fail(ex, "Linking failed");
                    throw;
                }

                op.Complete("Linked user successfully");
                
                _userChangeListener.OnUpdated(user);
            }

            return user;
        }

        // The second stage finds an unlinked user, one with a blank unique id and a provider that
        // is null or Active Directory, whose name matches case-insensitively. Users left unlinked
        // by SetPassword land here, and duplicate matches make SingleOrDefault throw.
        user = session.LoadAll<User>().SingleOrDefault(u =>
            string.IsNullOrWhiteSpace(u.AuthProviderUniqueId) &&
            (u.AuthProvider == null || u.AuthProvider == ProviderName) &&
            DomainUsername.AreEqual(u.Username, domainUsername));

        if (user != null)
        {
            Log.Information("User {Username} in {Domain} was mapped to existing user {UserId}; linking SID", username, domain, user.Id);

            LinkToSid(user, sid);

            var op = AuditOperation.Begin(auditLog, requestingPrincipal, "User", "AutomaticLinkUser", "Linking identity {UniqueIdentifier} from ActiveDirectory to existing user {UserId}", sid, user.Id);
            try
            {
                session.Store(user);
            }
            catch (Exception ex)
            {
                op.Fail(ex, "Linking failed");
                throw;
            }

            op.Complete("Linked user successfully");

            _userChangeListener.OnUpdated(user);

            return user;
        }

        // The third stage runs only when no record exists; without automatic provisioning the
        // login is refused with the authorization message.
        if (!_automaticallyGrantAccess)
        {
            Log.Information("User {Username} in {Domain} successfully authenticated, but no user account exists and automatic provisioning is off", username, domain);
            throw new BadRequestException(UserVisibleAuthorizationFailureMessage, HttpStatusCode.BadRequest);
        }

        using var context = GetContext(domain);

        // The principal is looked up by SID rather than by name, and FindPrincipal throws
        // SeqUserException if none is found.
        using var principal = FindPrincipal(domain, IdentityType.Sid, sid, context);

        // Need to check in users we wanted to authorize, otherwise any domain user can log in
        if (!string.IsNullOrWhiteSpace(_automaticAccessADGroup))
        {
            // A group setting not in DOMAIN\group form throws InvalidOperationException rather
            // than a BadRequestException.
            if (!DomainUsername.TryParse(_automaticAccessADGroup, out var groupDomain, out var groupName))
                throw new InvalidOperationException("The value `" + _automaticAccessADGroup + "` is not in the required format for automatic account provisioning.");

            // Only users from the group's domain can be provisioned, so a group of "CORP\SeqUsers"
            // refuses a user who logged on to "LAB".
            if (!groupDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("User {Username} successfully authenticated, but is not in the domain specified for automatic provisioning", username);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage, HttpStatusCode.BadRequest);
            }

            // The search uses the user's domain context, which the check above guarantees is the
            // group's domain.
            var @group = GroupPrincipal.FindByIdentity(context, groupName);
            if (@group == null)
            {
                Log.Error("The group {GroupName} is configured for automatic provisioning, but could not be found in Active Directory", groupName);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage, HttpStatusCode.BadRequest);
            }

            // IsMemberOf covers the first membership check. If it fails, a WindowsIdentity is
            // built from the user's UPN and its token is tested for the group SID, which also
            // counts membership through nested groups.
            if (!principal.IsMemberOf(@group))
            {
                Log.Information("Checking nested group membership");
                var securityIdentifier = new WindowsIdentity(principal.UserPrincipalName);
                var windowsPrincipal = new WindowsPrincipal(securityIdentifier);
                
                if (!windowsPrincipal.IsInRole(@group.Sid))
                {
                    Log.Information("User {Username} successfully authenticated, but is not in the group specified for automatic provisioning", username);
                    throw new BadRequestException(UserVisibleAuthorizationFailureMessage, HttpStatusCode.BadRequest);
                }
            }
        }
            
        // Automatically provision an account
        var allocated = allocator.Allocate(domainUsername, session);
        // The allocator supplies the user from the name, and the id, SID link and display name are
        // then set here. The display name falls back to "GivenName Surname", for example "Alice
        // Smith", when DisplayName is null.
        allocated.Id = session.NewId<User>();
        LinkToSid(allocated, principal);
        allocated.DisplayName = principal.DisplayName ?? $"{principal.GivenName} {principal.Surname}";

        // NewUserRoleIds is split into role-id tokens, and each one is added to the new user.
        foreach (var defaultRoleId in Configuration.ToTokenList(_settings.NewUserRoleIds))
            allocated.RoleIds.Add(defaultRoleId);

        var op2 = AuditOperation.Begin(auditLog, requestingPrincipal, "User", "Create", @add =>
        {
            // The audit entry records the whole new user entity.
            @add("Entity", allocated, true);
        }, "Automatically provisioning user {Username} with id {UserId} in roles {RoleIds} linked to identity {UniqueIdentifier} from Active Directory", allocated.Username, allocated.Id, allocated.RoleIds, sid);
        try
        {
            session.Store(allocated);
        }
        catch (Exception ex)
        {
            op2.Fail(ex, "User creation failed");
            throw;
        }

        op2.Complete("User {UserId} created successfully", allocated.Id);

        _userChangeListener.OnCreated(allocated, null, null, null);

        Log.Information("Created new user {UserId} ({Username}) from principal {Sid} in {Domain}", allocated.Id, username, principal.Sid.Value, domain);

        return allocated;
    }

    /// <summary>
    /// Only an unreachable domain is turned into a BadRequestException; other exceptions propagate.
    /// Callers dispose the returned context.
    /// </summary>
    static PrincipalContext GetContext(string domain)
    {
        try
        {
            return new PrincipalContext(ContextType.Domain, domain);
        }
        catch (PrincipalServerDownException ex)
        {
            Log.Error(ex, "The domain {Domain} could not be contacted", domain);
            throw new BadRequestException("The Active Directory domain could not be contacted.", HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// When identityType is null the FindByIdentity overload without a type is used. An unreachable
    /// server becomes a BadRequestException, any other search error becomes SeqUserException, and
    /// no match also becomes SeqUserException; with a null type the message shows an empty type.
    /// </summary>
    UserPrincipal FindPrincipal(string domain, IdentityType? identityType, string identity, PrincipalContext context)
    {
        UserPrincipal principal;
        try
        {
            principal = identityType != null
                ? UserPrincipal.FindByIdentity(context, identityType.Value, identity)
                : UserPrincipal.FindByIdentity(context, identity);
        }
        catch (PrincipalServerDownException ex)
        {
            Log.Error(ex, "The domain {Domain} could not be contacted", domain);
            throw new BadRequestException("The Active Directory domain could not be contacted.", HttpStatusCode.BadRequest);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The Active Directory principal search failed");
            throw new SeqUserException("The Active Directory principal search failed.");
        }

        if (principal == null)
            throw new SeqUserException($"No user in {domain} has {identityType} identity `{identity}`.");

        return principal;
    }
}

static class DomainUsername
{
    public static bool TryParse(string domainUsername, out string? domain, out string? username)
    {
        if (domainUsername == null) throw new ArgumentNullException(nameof(domainUsername));

        // Backslash is the separator and empty pieces are dropped. For example, "CORP\alice" gives
        // two parts, while "\alice" gives one part and "A\B\C" gives three, and both of those
        // fail.
        var parts = domainUsername.Split(new []{ '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            domain = null;
            username = null;
            return false;
        }

        // Parts made only of whitespace are rejected; otherwise each part is trimmed, so " CORP \
        // alice " yields "CORP" and "alice".
        if (string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            domain = null;
            username = null;
            return false;
        }

        domain = parts[0].Trim();
        username = parts[1].Trim();

        return true;
    }

    public static string Format(string domain, string username)
    {
        // This is the inverse of TryParse but does no validation or trimming.
        return domain + "\\" + username;
    }

    public static bool AreEqual(string first, string second)
    {
        if (first == null) throw new ArgumentNullException(nameof(first));
        if (second == null) throw new ArgumentNullException(nameof(second));

        // The comparison is ordinal and ignores case, and a null argument throws instead of
        // counting as unequal.
        return first.Equals(second, StringComparison.OrdinalIgnoreCase);
    }
}
