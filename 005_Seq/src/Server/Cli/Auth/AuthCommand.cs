/*
 * Resets authentication to local username/password for one existing user, working offline on the
 * stored documents. Run loads the runtime configuration for the storage layout and opens an
 * offline document store and a session. It then requires the current configuration document to
 * exist before doing anything else. Reset gives the named user the administrator role and sets a
 * new password that must be changed at next login. It also clears every external-provider setting
 * in the configuration. Any exception is written to the output writer and gives exit code -1.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Draritro;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Cli.Shared;
using Seq.Server.Config.Overrides;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Shared;
using Seq.Server.Data.Users;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users.Local;
using Seq.Server.Features.Users.Local.Passwords;

namespace Seq.Server.Cli.Auth
{
    [Command("auth", "reset", "Switch to local username/password authentication and set new " +
        "credentials for an administrative account")]
    class AuthCommand : Command
    {
        readonly UsernamePasswordFeature _usernamePassword;
        readonly StoragePathFeature _storagePath;
        /// <summary>
        /// Set by the --password-stdin option callback while arguments are parsed, then read in Run
        /// to choose the password source.
        /// </summary>
        bool _passwordStdin;

        public AuthCommand()
        {
            _usernamePassword = Enable<UsernamePasswordFeature>();
            Options.Add(
                "password-stdin",
                "Read the new password from `STDIN`",
                _ =>
                {
                    _passwordStdin = true;
                },
                FeatureVisibility.Visible);

            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
        }

        protected override int Run(TextWriter cout)
        {
            try
            {
                var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
                
                using var store = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
                using var session = store.BeginSession();
                // The document with id configuration-current must exist; without it the location
                // is treated as holding no data and the command stops before touching any user.
                if (!session.TryLoad<Configuration>("configuration-current", out var configuration))
                    throw new ArgumentException("No configuration data exists in the specified storage location.");

                // A non-empty --password together with --password-stdin is rejected, so the source
                // of the password is never ambiguous.
                if (_passwordStdin && !string.IsNullOrEmpty(_usernamePassword.Password))
                    throw new ArgumentException("Only one of `--password` or `--password-stdin` may be specified.");

                // Standard input is read to its end and trailing CR and LF characters are trimmed.
                // For example, piped input "secret\r\n" becomes "secret".
                var password = _passwordStdin ?
                    Console.In.ReadToEnd().TrimEnd('\r', '\n') :
                    _usernamePassword.Password;

                Reset(cout, store, session, configuration, _usernamePassword.Username, password);

                return 0;
            }
            catch (Exception ex)
            {
                cout.WriteLine($"Could not change authentication settings: {ex.Message}");
                return -1;
            }
        }

        static void Reset(TextWriter cout, DocumentStore store, DocumentSession session, Configuration configuration, string username, string password)
        {
            // This line is printed before validation, so it appears even when the username or
            // password then turns out to be empty.
            cout.WriteLine("Clearing external authentication providers and setting a local password for {0}...", username);

            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("A username is required.");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("A password is required.");

            // Usernames match ordinally, ignoring case. SingleOrDefault throws if two users match,
            // for example "Admin" and "admin", and Run reports that as a failure.
            var administrator = session.Enumerate<User>().Select(kv => kv.Value).SingleOrDefault(u =>
                u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

            if (administrator == null)
                throw new ArgumentException($"A user with username {username} was not found.");

            // Add returns whether the role was newly added, so the message appears only when the
            // user did not already hold it.
            if (administrator.RoleIds.Add("role-administrator"))
                cout.WriteLine("Added the administrator role");

            var localAuth = new UsernamePasswordLocalUserAuthenticator(new PasswordValidator(new SystemSettings(store)));
            // The password is set through the local authenticator, whose validator is built over
            // system settings read through the same store.
            localAuth.SetPassword(administrator, password);
            administrator.MustChangePassword = true;
            session.Store(administrator);
            cout.WriteLine("The new password was set; the password must be changed at next login");

            // Authentication is forced on and the provider is nulled; ShowCommand reports a null
            // provider as username/password. Automatic provisioning and every Azure AD and OpenID
            // Connect field are cleared, so no external setting is left active.
            configuration.IsAuthenticationEnabled = true;
            configuration.AuthenticationProvider = null;
            configuration.AutomaticallyProvisionAuthenticatedUsers = false;
            configuration.AutomaticAccessADGroup = null;
            configuration.AzureADAuthority = configuration.AzureADClientId = configuration.AzureADTenantId = null;
            configuration.AzureADClientKey = null;
            configuration.OpenIdConnectAuthority = configuration.OpenIdConnectClientId = null;
            configuration.OpenIdConnectClientSecret = null;
            configuration.OpenIdConnectScopes = null;
            session.Store(configuration);
            cout.WriteLine("Authentication provider set to local username/password, and all external provider information cleared");
        }
    }
}
