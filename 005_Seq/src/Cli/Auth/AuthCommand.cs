/*
 * Offline command that switches a stored server to local username/password authentication and
 * resets one account. Run loads the runtime configuration from the storage layout, opens the
 * document store, and builds SystemSettings with overrides decrypted using the configured secret
 * key. It then works out which entries of Resets are locked by server-configuration overrides, and
 * stops with exit code 1 unless --force was given. Otherwise Reset grants the administrator role,
 * reactivates the user, sets a password that must be changed, and applies every Resets action
 * whose setting is not locked. Any exception is reported with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config.Overrides;
using Seq.Data.Settings;
using Seq.Data.Users;
using Seq.Features.Encryption;
using Seq.Features.Settings;
using Seq.Features.Users.Local;
using Seq.Features.Users.Local.Passwords;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.MSSql;
using Seq.Metastore.Postgres;

namespace Seq.Cli.Auth;

[Command("auth", "reset", "Switch to local username/password authentication and set new credentials for an administrative account")]
class AuthCommand : Command
{
    readonly UsernamePasswordFeature _usernamePassword;
    readonly StoragePathFeature _storagePath;

    /// <summary>
    /// Set by --password-stdin; checked against the --password value in Run.
    /// </summary>
    bool _passwordStdin;
    bool _force;

    public AuthCommand()
    {
        _usernamePassword = Enable<UsernamePasswordFeature>();

        Options.Add("password-stdin", "Read the new password from `STDIN`", _ => _passwordStdin = true, FeatureVisibility.Visible, false);
        Options.Add("force", "Proceed with a partial reset even if some authentication settings are overridden in the server configuration", _ => _force = true, FeatureVisibility.Visible, false);

        var instanceName = Enable<InstanceNameFeature>();
        // The storage path depends on the instance name feature enabled just before it.
        _storagePath = Enable(new StoragePathFeature(instanceName));
    }

    protected override int Run(TextWriter cout)
    {
        try
        {
            var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            using var documentStore = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
            // Read-only status of each setting comes from these overrides, which are decrypted
            // with the secret key bytes from the loaded configuration.
            var settings = new SystemSettings(documentStore, SettingOverrides.Read(config.Override, new SecretKeyEncryption(config.Storage.SecretKeyBytes)));
            if (!settings.HasCurrent)
                throw new ArgumentException("No configuration data exists in the specified storage location.");

            // Example: if only OpenIdConnectClientSecret is overridden, the list is
            // ["OpenIdConnectClientSecret"].
            var readOnlyOverridden = Resets.Select(r => r.Name).Where(settings.IsReadOnly).ToList();
            // Without --force, any locked setting aborts here, before the user is touched. With
            // --force, execution continues and Reset skips exactly these names.
            if (readOnlyOverridden.Count != 0 && !_force)
            {
                cout.WriteLine("The following settings are overridden in the server configuration, and cannot be reset: {0}", string.Join(", ", readOnlyOverridden));
                cout.WriteLine("Remove these overrides and run again to switch to local username/password authentication");
                return 1;
            }

            using var session = documentStore.BeginSession();
            // Giving both password sources is an error; the exception is caught below and yields
            // exit code -1.
            if (_passwordStdin && !string.IsNullOrEmpty(_usernamePassword.Password))
                throw new ArgumentException("Only one of `--password` or `--password-stdin` may be specified.");

            // Reads stdin to EOF and strips only trailing CR/LF characters, so "secret\r\n"
            // becomes "secret". Interior newlines and other trailing whitespace are kept.
            var password = _passwordStdin
                ? Console.In.ReadToEnd().TrimEnd('\r', '\n')
                : _usernamePassword.Password;

            Reset(cout, settings, session, _usernamePassword.Username, password, readOnlyOverridden);
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not change authentication settings: " + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Each name is produced by nameof, so it equals the Configuration property name tested by
    /// settings.IsReadOnly. Each action sets the value for local authentication: it enables
    /// authentication, nulls the provider (ShowCommand reads null as username/password), turns off
    /// auto-provisioning and SCIM, and nulls every Entra ID and OpenID Connect field. A setting
    /// missing from this table is left unchanged by the reset.
    /// </summary>
    static readonly (string Name, Action<Configuration> Action)[] Resets =
    {
        (nameof(Configuration.IsAuthenticationEnabled), c => c.IsAuthenticationEnabled = true),
        (nameof(Configuration.AuthenticationProvider), c => c.AuthenticationProvider = null),
        (nameof(Configuration.AutomaticallyProvisionAuthenticatedUsers), c => c.AutomaticallyProvisionAuthenticatedUsers = false),
        (nameof(Configuration.AutomaticAccessADGroup), c => c.AutomaticAccessADGroup = null),
        (nameof(Configuration.EntraIdAuthority), c => c.EntraIdAuthority = null),
        (nameof(Configuration.EntraIdTenantId), c => c.EntraIdTenantId = null),
        (nameof(Configuration.EntraIdClientId), c => c.EntraIdClientId = null),
        (nameof(Configuration.EntraIdClientKey), c => c.EntraIdClientKey = null),
        (nameof(Configuration.EntraIdCredentialType), c => c.EntraIdCredentialType = null),
        (nameof(Configuration.EntraIdManagedIdentityClientId), c => c.EntraIdManagedIdentityClientId = null),
        (nameof(Configuration.EntraIdClientCertificateThumbprint), c => c.EntraIdClientCertificateThumbprint = null),
        (nameof(Configuration.EntraIdClientCertificateSubject), c => c.EntraIdClientCertificateSubject = null),
        (nameof(Configuration.OpenIdConnectAuthority), c => c.OpenIdConnectAuthority = null),
        (nameof(Configuration.OpenIdConnectClientId), c => c.OpenIdConnectClientId = null),
        (nameof(Configuration.OpenIdConnectClientSecret), c => c.OpenIdConnectClientSecret = null),
        (nameof(Configuration.OpenIdConnectScopes), c => c.OpenIdConnectScopes = null),
        (nameof(Configuration.OpenIdConnectMetadataAddress), c => c.OpenIdConnectMetadataAddress = null),
        (nameof(Configuration.ScimEnabled), c => c.ScimEnabled = false),
    };

    static void Reset(TextWriter cout, SystemSettings settings, DocumentSession session, string username, string password, List<string> overridden)
    {
        // Printed before validation, so it appears even when the username or password is then
        // rejected.
        cout.WriteLine("Clearing external authentication providers and setting a local password for {0}...", username);

        if (string.IsNullOrEmpty(username))
            throw new ArgumentException("A username is required.");

        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A password is required.");

        // Case-insensitive match over all users. SingleOrDefault throws if two usernames differ
        // only by case, for example "Admin" and "admin".
        var user = session.LoadAll<User>().SingleOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (user == null)
            throw new ArgumentException($"A user with username {username} was not found.");

        // Add returns false when the role is already present, so the message is printed only on a
        // real change.
        if (user.RoleIds.Add("role-administrator"))
        {
            cout.WriteLine("Added the administrator role");
        }

        if (user.IsDeactivated)
        {
            user.IsDeactivated = false;
            cout.WriteLine("Reactivated the deactivated user account");
        }

        // Password rules come from the current settings through PasswordValidator.
        var authenticator = new UsernamePasswordLocalUserAuthenticator(new PasswordValidator(settings));

        authenticator.SetPassword(user, password, false, false);
        // Set after SetPassword, so the new password has to be replaced at the next login.
        user.MustChangePassword = true;

        // Only Postgres and SQL Server sessions get the version incremented by hand before Store;
        // other sessions leave it as is.
        if (session is PostgresDocumentSession or MSSqlDocumentSession)
            ((IVersionedDocument)user).Version++;

        session.Store(user);

        cout.WriteLine("The new password was set; the password must be changed at next login");

        // With no overridden names, all 18 actions run. With --force, the locked ones are skipped
        // and keep their overridden values.
        settings.Update(c =>
        {
            foreach (var (name, action) in Resets)
            {
                if (overridden.Contains(name))
                    continue;

                action(c);
            }
        });

        // After a forced partial reset this line is not printed, so the output does not claim
        // every provider field was cleared.
        if (overridden.Count == 0)
            cout.WriteLine("Authentication provider set to local username/password, and all external provider information cleared");
    }
}
