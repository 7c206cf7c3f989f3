/*
 * Chooses a per-provider authenticator for local user operations from the configured
 * authentication provider and forwards calls to it. GetAuthenticator builds a fresh instance from
 * the current settings on every call. As a result, ManagesPasswordChanges, MustUpgradeHash,
 * Authenticate and SetPassword each follow the provider as it is configured at that moment.
 * Authenticate adds success and failure logging around the delegated call.
 */
using System;
using System.Threading.Tasks;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Features.Users.ActiveDirectory;
using Seq.Features.Users.Local;
using Seq.Features.Users.Local.Passwords;
using Seq.Features.Users.OpenIdConnect;
using Serilog;

namespace Seq.Features.Users;

class LocalUserAuthenticator : ILocalUserAuthenticator
{
    readonly SystemSettings _settings;
    readonly UserChangeListener _userChangeListener;

    public LocalUserAuthenticator(SystemSettings settings, UserChangeListener userChangeListener)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _userChangeListener = userChangeListener ?? throw new ArgumentNullException(nameof(userChangeListener));
    }

    public bool ManagesPasswordChanges => GetAuthenticator().ManagesPasswordChanges;

    public bool MustUpgradeHash(User user)
    {
        return GetAuthenticator().MustUpgradeHash(user);
    }

    public async Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, Metastore.DocumentSession session, string username, string password, UserAllocator allocator)
    {
        var authenticator = GetAuthenticator();
            
        // A failure is logged with the username and exception message, then rethrown with a bare
        // throw, so the caller receives the original exception and stack trace.
        try
        {
            var user = await authenticator.Authenticate(auditLog, requestingPrincipal, session, username, password, allocator);
            Serilog.Log.Information("User {Username} logged in successfully", username);
            return user;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Authentication failed for {Username} with error {Error}", username, ex.Message);
            throw;
        }
    }

    public void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged)
    {
        // When a local password is being staged, the username/password authenticator is used
        // whatever provider is configured.
        var authenticator = stageLocalPassword
            ? CreateLocalUserAuthenticator()
            : GetAuthenticator();
                
        authenticator.SetPassword(user, newPassword, stageLocalPassword, isPasswordUnchanged);
    }

    ILocalUserAuthenticator GetAuthenticator()
    {
        // Provider names must match exactly. Null means no external provider and selects
        // username/password, while any other unlisted string throws. Entra ID and OpenID Connect
        // share one implementation.
        return _settings.Current.AuthenticationProvider switch
        {
            "Active Directory" => new ActiveDirectoryLocalUserAuthenticator(_settings.Current, _userChangeListener),
            "OpenID Connect" => new OpenIdConnectLocalUserAuthenticator(),
            "Microsoft Entra ID" => new OpenIdConnectLocalUserAuthenticator(),
            null => CreateLocalUserAuthenticator(),
            _ => throw new InvalidOperationException($"Unrecognized authentication provider `{_settings.Current.AuthenticationProvider}`.")
        };
    }

    UsernamePasswordLocalUserAuthenticator CreateLocalUserAuthenticator()
    {
        return new UsernamePasswordLocalUserAuthenticator(new PasswordValidator(_settings));
    }
}
