/*
 * Routes local-user authentication and password changes to an implementation chosen from the
 * current system settings' authentication provider. Each public member calls GetAuthenticator
 * again, so a provider change in settings applies on the next call without rebuilding this object.
 * Authenticate wraps the chosen implementation with logging. SetPassword can force the
 * username/password implementation when a local password is being staged.
 */
using Seq.Server.Features.Audit;
using Seq.Metastore;
using Seq.Data.Users;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users.ActiveDirectory;
using Seq.Server.Features.Users.Local;
using Seq.Server.Features.Users.Local.Passwords;
using Seq.Server.Features.Users.OpenIdConnect;
using Serilog;

namespace Seq.Server.Features.Users;

class LocalUserAuthenticator : ILocalUserAuthenticator
{
    readonly SystemSettings _settings;
    readonly UserChangeListener _userChangeListener;

    public LocalUserAuthenticator(SystemSettings settings, UserChangeListener userChangeListener)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _userChangeListener = userChangeListener ?? throw new ArgumentNullException(nameof(userChangeListener));
    }

    /// <summary>
    /// Both members read the provider at call time, so with an unrecognized provider they throw
    /// just as GetAuthenticator does.
    /// </summary>
    public bool ManagesPasswordChanges => GetAuthenticator().ManagesPasswordChanges;

    public bool MustUpgradeHash(User user) => GetAuthenticator().MustUpgradeHash(user);

    public async Task<User?> Authenticate(
        IAuditLog auditLog,
        ISeqPrincipal requestingPrincipal,
        DocumentSession session,
        string username,
        string password,
        UserAllocator allocator)
    {
        ILocalUserAuthenticator authenticator = GetAuthenticator();
        try
        {
            User? result = await authenticator.Authenticate(auditLog, requestingPrincipal, session, username, password, allocator);
            Log.Information("User {Username} logged in successfully", username);
            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Authentication failed for {Username} with error {Error}", username, ex.Message);
            // Rethrows the original exception so callers still see the failure; this method only
            // adds the warning log.
            throw;
        }
    }

    public void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged)
    {
        // Staging a local password always goes to the username/password implementation, even when
        // an external provider such as Active Directory is configured.
        ILocalUserAuthenticator authenticator = stageLocalPassword
            ? CreateLocalUserAuthenticator()
            : GetAuthenticator();

        authenticator.SetPassword(user, newPassword, stageLocalPassword, isPasswordUnchanged);
    }

    /// <summary>
    /// A null provider means built-in username/password accounts, and any string other than the
    /// three listed throws, so a new provider value needs a case here. OpenID Connect and Microsoft
    /// Entra ID share one implementation.
    /// </summary>
    ILocalUserAuthenticator GetAuthenticator() => _settings.Current.AuthenticationProvider switch
    {
        "Active Directory" => new ActiveDirectoryLocalUserAuthenticator(_settings.Current, _userChangeListener),
        "OpenID Connect" => new OpenIdConnectLocalUserAuthenticator(),
        "Microsoft Entra ID" => new OpenIdConnectLocalUserAuthenticator(),
        null => CreateLocalUserAuthenticator(),
        _ => throw new InvalidOperationException(
            $"Unrecognized authentication provider `{_settings.Current.AuthenticationProvider}`.")
    };

    /// <summary>
    /// A new validator and authenticator are built on every call; nothing is cached between calls.
    /// </summary>
    UsernamePasswordLocalUserAuthenticator CreateLocalUserAuthenticator() => new(new PasswordValidator(_settings));
}
