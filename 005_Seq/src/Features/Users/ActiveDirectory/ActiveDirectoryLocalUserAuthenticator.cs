using System;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Seq.Data.Settings;
using Seq.Data.Users;
using Seq.Engine;
using Seq.Features.Audit;
using Seq.Features.Security;
using Seq.Metastore;
using Seq.Util.PInvoke;
using Seq.Web;
using Serilog;

namespace Seq.Features.Users.ActiveDirectory;

class ActiveDirectoryLocalUserAuthenticator : ILocalUserAuthenticator
{
    /// <summary>
    /// Written into User.AuthProvider. IsLinkedToSid, the name-based fallback lookup and
    /// SetPassword all compare against this exact string.
    /// </summary>
    public const string ProviderName = "Active Directory";
    
    /// <summary>
    /// Both messages are deliberately generic. The specific reason for a rejection goes only to the
    /// log.
    /// </summary>
    const string UserVisibleAuthenticationFailureMessage = "Unknown username or invalid password.";
    const string UserVisibleAuthorizationFailureMessage = "No access to this Seq instance has been granted.";

    /// <summary>
    /// Passed to LogonUser as its logon type and logon provider arguments.
    /// </summary>
    const int LogonTypeNetwork = 3;
    const int LogonProviderDefault = 0;

    public TimeSpan DefaultSessionExpiry { get; } = TimeSpan.FromDays(14);

    /// <summary>
    /// The two provisioning values are copied once at construction. The full _settings object is
    /// kept and passed to NewUserDefaults whenever a user is created.
    /// </summary>
    readonly bool _automaticallyGrantAccess;
    readonly string? _automaticAccessADGroup;
    readonly IReadOnlyConfiguration _settings;
    readonly UserChangeListener _userChangeListener;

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
        // The password is discarded before the username is validated, so even a call that then
        // throws leaves Password null.
        user.Password = null;
        if (!DomainUsername.TryParse(user.Username, out var domain, out var username))
            throw new BadRequestException("The username must be in DOMAIN\\user format.");

        // An account already on this provider keeps its existing SID link and triggers no
        // directory lookup.
        if (user.AuthProvider == ProviderName)
            return;

        user.AuthProvider = ProviderName;
        // Clearing the unique id means that if the lookup below fails, the account still matches
        // the name-based fallback in MapLoggedOnUser, which requires an empty id.
        user.AuthProviderUniqueId = null;

        // Try and find the user to connect them to a SID; if this fails, we may not be able to reach
        // the corresponding domain right now - an administrator could be creating the account before
        // someone who will access it logs in. In that case the SID will be connected on first login.
        try
        {
            using var context = GetContext(domain);
            // Passing no identity type makes FindByIdentity accept the bare username in any
            // identity form it recognizes.
            var principal = FindPrincipal(domain, null, username, context);
            LinkToSid(user, principal);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The Active Directory principal search for {Username} failed; the account may not yet exist, and will be linked to a SID on first login", user);
        }
    }

    static void LinkToSid(User user, Principal principal)
    {
        LinkToSid(user, principal.Sid.Value);
    }

    /// <summary>
    /// Sets the pair of values that IsLinkedToSid later matches. The Principal overload passes that
    /// principal's SID string.
    /// </summary>
    static void LinkToSid(User user, string sid)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        Log.Information("Linking SID for {Username} ({UserId})", user.Username, user.Id);
        user.AuthProvider = ProviderName;
        user.AuthProviderUniqueId = sid ?? throw new ArgumentNullException(nameof(sid));
    }

    static bool IsLinkedToSid(User user, string sid)
    {
        // Ordinal, case-sensitive comparison of the SID string form.
        return user.AuthProvider == ProviderName && user.AuthProviderUniqueId == sid;
    }

    public User Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, WindowsIdentity? identity, UserAllocator allocator)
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
            throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
        }

        
        if (DomainUsername.TryParse(identity.Name, out var domain, out var username))
            return MapLoggedOnUser(auditLog, requestingPrincipal, session, allocator, username, domain, identity.User.Value);

        Log.Error("The identity name {WindowsIdentityName} could not be parsed", identity.Name);
        throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, so LogonUser blocks the calling thread.
    /// </summary>
    public Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string domainUsername, string password, UserAllocator allocator)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (domainUsername == null) throw new ArgumentNullException(nameof(domainUsername));
        if (password == null) throw new ArgumentNullException(nameof(password));
        if (allocator == null) throw new ArgumentNullException(nameof(allocator));
        
        if (!DomainUsername.TryParse(domainUsername, out var domain, out var username))
            throw new BadRequestException("Please supply a username in DOMAIN\\user format.");
        
        Log.Debug("Authenticating user {Username} against {Domain}", username, domain);
        
        // Every log-on failure gets the same message. The Win32 error detail is logged inside
        // TryLogOn.
        if (!TryLogOn(domain, username, password, out var sid))
        {
            throw new BadRequestException(UserVisibleAuthenticationFailureMessage);
        }
        
        return Task.FromResult(MapLoggedOnUser(auditLog, requestingPrincipal, session, allocator, username, domain, sid));
    }

    /// <summary>
    /// Network log-on followed by reading the token's user SID. The first GetTokenInformation call
    /// passes a null buffer only to learn the required size, so its return value is ignored. The
    /// second call fills the HGlobal buffer, which is read as TOKEN_USER, and the SID inside is
    /// converted to its string form. Failures after a successful log-on throw Win32Exception rather
    /// than returning false. The nested finally blocks free the buffer and close the token handle
    /// on every path.
    /// </summary>
    internal static bool TryLogOn(string domain, string username, string password, out string? sid)
    {
        if (!AdvApi32.LogonUser(username, domain, password, LogonTypeNetwork, LogonProviderDefault, out var token))
        {
            // The Win32Exception is built right after the failed call so it picks up that call's
            // error code. It is only logged, not thrown.
            Log.Information(new Win32Exception(), "Unable to log on user {Username} in {Domain}", username, domain);
            sid = null;
            return false;
        }

        try
        {
            AdvApi32.GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, IntPtr.Zero, 0, out var size);
            var buffer = Marshal.AllocHGlobal((nint) size);

            try
            {
                if (!AdvApi32.GetTokenInformation(token, AdvApi32.TokenInformationClass.TokenUser, buffer, size, out size))
                    throw new Win32Exception();

                var tu = (AdvApi32.TOKEN_USER) Marshal.PtrToStructure(buffer, typeof(AdvApi32.TOKEN_USER))!;

                if (!AdvApi32.ConvertSidToStringSid(tu.User.Sid, out var sidptr))
                    throw new Win32Exception();

                sid = Marshal.PtrToStringAuto(sidptr);
                // ConvertSidToStringSid allocates the string with LocalAlloc, so LocalFree
                // releases it once it has been copied into a managed string.
                Kernel32.LocalFree(sidptr);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            Kernel32.CloseHandle(token);
        }
    }

    User MapLoggedOnUser(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, UserAllocator allocator, string username, string domain, string sid)
    {
        var domainUsername = DomainUsername.Format(domain, username);
        Log.Debug("Logon of {DomainUsername} ({Sid}) successful, checking for User record", domainUsername, sid);
        
        // First, try to find a user with the given SID.
        var user = session.LoadAll<User>().SingleOrDefault(u => IsLinkedToSid(u, sid));
        
        // The SingleOrDefault above throws if two users are linked to the same SID, so the code
        // assumes each SID has at most one link.
        if (user is not null)
        {   
            // A deactivated account gets the authorization message, not the authentication one,
            // because the credentials themselves were valid.
            if (user.IsDeactivated)
            {
                Log.Information("User {Username} in {Domain} successfully authenticated, but the mapped user account {UserId} is deactivated", username, domain, user.Id);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
            }
        
            Log.Information("User {Username} in {Domain} logged on and mapped to existing user {UserId}", username, domain, user.Id);
            if (!DomainUsername.AreEqual(user.Username, domainUsername))
            {
                Log.Information("A username change was detected for {UserId}; renaming from {OldUsername} to {NewUsername}", user.Id, user.Username, domainUsername);
                // The audit operation begins before the store. Exceptions that ShouldAbandon
                // accepts mark it abandoned, all others mark it failed, and both rethrow. The
                // listener hears of the change only after Complete.
                var operation = AuditOperation.Begin(auditLog, requestingPrincipal, "User", "AutomaticUpdateUser", "A username change was detected for {UserId}; renaming from {OldUsername} to {NewUsername}", user.Id, user.Username, domainUsername);
                user.Username = domainUsername;
                try
                {
                    session.Store(user);
                }
                catch (Exception ex) when(AuditOperation.ShouldAbandon(ex))
                {
                    operation.Abandon(ex, "User was not renamed");
                    throw;
                }
                catch (Exception ex)
                {
                    operation.Fail(ex, "Linking failed");
                    throw;
                }

                operation.Complete("Linked user successfully");
                _userChangeListener.OnUpdated(user);
            }
            return user;
        }

        // The fallback matches a user with no SID yet, a provider that is either unset or this
        // one, and a name equal ignoring case. Accounts prepared by SetPassword whose lookup
        // failed land here. More than one match makes SingleOrDefault throw.
        user = session.LoadAll<User>().SingleOrDefault(u => string.IsNullOrWhiteSpace(u.AuthProviderUniqueId) && (u.AuthProvider == null || u.AuthProvider == ProviderName) && DomainUsername.AreEqual(u.Username, domainUsername));

        if (user is not null)
        {
            if (user.IsDeactivated)
            {
                Log.Information("User {Username} in {Domain} successfully authenticated, but the matching user account {UserId} is deactivated", username, domain, user.Id);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
            }
        
            Log.Information("User {Username} in {Domain} was mapped to existing user {UserId}; linking SID", username, domain, user.Id);
            // The link is made on the in-memory user before the audit operation begins. If the
            // store fails, the exception propagates to the caller.
            LinkToSid(user, sid);
            var operation = AuditOperation.Begin(auditLog, requestingPrincipal, "User", "AutomaticLinkUser", "Linking identity {UniqueIdentifier} from ActiveDirectory to existing user {UserId}", sid, user.Id);
            try
            {
                session.Store(user);
            }
            catch (Exception ex) when(AuditOperation.ShouldAbandon(ex))
            {
                operation.Abandon(ex, "User was not linked");
                throw;
            }
            catch (Exception ex)
            {
                operation.Fail(ex, "Linking failed");
                throw;
            }

            operation.Complete("Linked user successfully");
            _userChangeListener.OnUpdated(user);
            return user;
        }
        
        // Check to see whether we should be automatically provisioning users at all
        if (!_automaticallyGrantAccess)
        {
            Log.Information("User {Username} in {Domain} successfully authenticated, but no user account exists and automatic provisioning is off", username, domain);
            throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
        }

        // And lookup their SID to see if they are in the permitted groups
        using var context = GetContext(domain);
        // This looks up the directory principal by SID. FindPrincipal throws when nothing is
        // found, so provisioning stops there. The context and principal are disposed when the
        // method returns.
        using var principal = FindPrincipal(domain, IdentityType.Sid, sid!, context);
        
        // With no group configured, any user authenticated in any domain is provisioned once
        // automatic provisioning is on.
        if (!string.IsNullOrWhiteSpace(_automaticAccessADGroup))
        {
            // Check the user is in the correct domain; that's all the info we have to
            // work with until we can properly resolve the security group's SID.
            if (!DomainUsername.TryParse(_automaticAccessADGroup, out var requiredDomain, out var requiredGroup))
                throw new InvalidOperationException($"The value `{_automaticAccessADGroup}` is not in the required format for automatic account provisioning.");

            // A value of "SALES\Staff" only admits users who logged on to domain SALES, compared
            // ignoring case. The group is then looked up by its name "Staff" in that same domain
            // context.
            if (!requiredDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("User {Username} successfully authenticated, but is not in the domain specified for automatic provisioning", username);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
            }

            var grantGroup = GroupPrincipal.FindByIdentity(context, requiredGroup);
            if (grantGroup is null)
            {
                Log.Error("The group {GroupName} is configured for automatic provisioning, but could not be found in Active Directory", requiredGroup);
                throw new BadRequestException(UserVisibleAuthorizationFailureMessage);
            }

            if (!principal.IsMemberOf(grantGroup))
            {
                // Membership of the group can be indirect, and may not be reflected in the results
                // of the above query. Query the user's access token directly to check this.
                Log.Information("Checking nested group membership");
                
                // Building a WindowsIdentity from the UPN yields the user's token groups, which
                // include nested memberships, and IsInRole is checked against the group's SID.
                var windowsPrincipal = new WindowsPrincipal(new WindowsIdentity(principal.UserPrincipalName));
                if (!windowsPrincipal.IsInRole(grantGroup.Sid))
                {
                    Log.Information("User {Username} successfully authenticated, but is not in the group specified for automatic provisioning", username);
                    throw new BadRequestException(UserVisibleAuthorizationFailureMessage, System.Net.HttpStatusCode.BadRequest);
                }
            }
        }
        
        // The user everything checks out; create a user record and connect it to the SID
        user = allocator.Allocate(domainUsername, session);
        user.Id = session.NewId<User>();
        LinkToSid(user, principal);
        // If DisplayName is null, given name and surname are joined with a space. A null part
        // becomes empty, so a GivenName of "Ana" with a null Surname gives "Ana ".
        user.DisplayName = principal.DisplayName ?? principal.GivenName + " " + principal.Surname;
        // Defaults are applied before the audit operation begins, so the entity and RoleIds it
        // records are those of the finished user.
        NewUserDefaults.Apply(user, _settings);

        var createOperation = 
            AuditOperation.Begin(auditLog, requestingPrincipal, "User", "Create", 
                add => add("Entity", user, true), 
                "Automatically provisioning user {Username} with id {UserId} in roles {RoleIds} linked to identity {UniqueIdentifier} from Active Directory", user.Username, user.Id, user.RoleIds, sid);
        
        try
        {
            session.Store(user);
        }
        catch (Exception ex)
        {
            createOperation.Fail(ex, "User creation failed");
            throw;
        }
        
        createOperation.Complete("User {UserId} created successfully", user.Id);

        _userChangeListener.OnCreated(user);
        
        Log.Information("Created new user {UserId} ({Username}) from principal {Sid} in {Domain}", user.Id, username, principal.Sid.Value, domain);
        return user;
    }

    /// <summary>
    /// Only an unreachable domain is turned into a user-visible BadRequestException. Any other
    /// exception from creating the context propagates unchanged.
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
            throw new BadRequestException("The Active Directory domain could not be contacted.");
        }        
    }

    /// <summary>
    /// A null identityType searches by name in any identity form. Errors are split into three
    /// kinds: an unreachable domain becomes BadRequestException, any other search failure becomes a
    /// generic SeqUserException with the detail logged, and no match becomes a SeqUserException
    /// naming the identity.
    /// </summary>
    UserPrincipal FindPrincipal(string domain, IdentityType? identityType, string identity, PrincipalContext context)
    {
        UserPrincipal? principal;
        
        try
        {
            principal = identityType == null
                ? UserPrincipal.FindByIdentity(context, identity)
                : UserPrincipal.FindByIdentity(context, identityType.Value, identity);
        }
        catch (PrincipalServerDownException ex)
        {
            Log.Error(ex, "The domain {Domain} could not be contacted", domain);
            throw new BadRequestException("The Active Directory domain could not be contacted.");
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
