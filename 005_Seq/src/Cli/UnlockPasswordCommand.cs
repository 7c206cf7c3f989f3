/*
 * Resets a local user's password by working directly on the server's storage location, with no
 * running server involved. The constructor enables the username/password and storage-path features
 * and registers the require-change flag. Run then checks both inputs, loads the runtime
 * configuration and opens an offline document store and session. It confirms that stored
 * configuration exists and that local sign-in is active, finds the user, sets the new password and
 * stores the user. Any failure becomes a one-line message and exit code -1.
 */
using System;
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

namespace Seq.Cli;

[Command("unlock", "Reset a user's password",
    Visibility = FeatureVisibility.Hidden)]
class UnlockPasswordCommand : Command
{
    readonly UsernamePasswordFeature _usernamePassword;
    readonly StoragePathFeature _storagePath;

    /// <summary>
    /// Set only by the require-change option, so it stays false when the flag is absent.
    /// </summary>
    bool _requireChange;

    public UnlockPasswordCommand()
    {
        _usernamePassword = Enable<UsernamePasswordFeature>();

        var instanceName = Enable<InstanceNameFeature>();
        // The storage path feature is built from the instance name feature, so the instance name
        // is enabled first and passed in.
        _storagePath = Enable(new StoragePathFeature(instanceName));

        Options.Add("require-change", "Require a password change next time the user logs in", _ => _requireChange = true);
    }   

    protected override int Run(TextWriter cout)
    {
        try
        {
            // Both credentials are checked before the store is opened, so missing input fails
            // without touching storage.
            if (string.IsNullOrEmpty(_usernamePassword.Username))
                throw new ArgumentException("A username is required.");

            if (string.IsNullOrEmpty(_usernamePassword.Password))
                throw new ArgumentException("A password is required.");
            
            cout.WriteLine("Resetting the password for {0}...", _usernamePassword.Username);
            
            // The layout from the storage path feeds both the runtime configuration and the store,
            // and the configuration also supplies the secret key used further down.
            var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            
            using var store = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
            using var session = store.BeginSession();
            
            // Without the "configuration-current" document there is nothing to check
            // authentication against, so the command stops here.
            if (!session.TryLoad<Configuration>("configuration-current", out var configuration))
                throw new ArgumentException("No configuration data exists in the specified storage location.");

            // A reset is refused unless local username/password sign-in is active; use auth
            // --basic to switch over first.
            if (!configuration.IsAuthenticationEnabled)
                throw new ArgumentException("Authentication is not enabled.");

            if (configuration.AuthenticationProvider != null)
                throw new ArgumentException(configuration.AuthenticationProvider +
                    " authentication is enabled; passwords must be reset through the provider.");
            
            // Case-insensitive match; duplicate names differing only by case make SingleOrDefault
            // throw.
            var user = session.LoadAll<User>()
                .SingleOrDefault(u => u.Username.Equals(_usernamePassword.Username, StringComparison.OrdinalIgnoreCase));
            
            if (user == null)
                throw new ArgumentException("A user with username " + _usernamePassword.Username + " was not found.");

            // The validator reads system settings from this store, with overrides read using a
            // SecretKeyEncryption built from the storage secret key.
            var auth = new UsernamePasswordLocalUserAuthenticator(new PasswordValidator(new SystemSettings(store, SettingOverrides.Read(config.Override, new SecretKeyEncryption(config.Storage.SecretKeyBytes)))));
            auth.SetPassword(user, _usernamePassword.Password, false);

            // Always overwritten: leaving out --require-change clears any earlier requirement to
            // change the password.
            user.MustChangePassword = _requireChange;
            
            session.Store(user);

            cout.WriteLine("The password was successfully reset.");
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not reset the password: " + ex.Message);
            return -1;
        }
    }
}
