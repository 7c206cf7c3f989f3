/*
 * Offline, read-only report on authentication. It loads the configuration and document store the
 * same way as auth reset, and fails with -1 if no settings exist. It then prints the provider
 * state and every user document's username in order. Finally it lists any settings that are
 * overridden by the server configuration. Exceptions are reported with exit code -1.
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
using Seq.Metastore;

namespace Seq.Cli.Auth;

[Command("auth", "show", "Describe the current authentication provider and list active user accounts")]
class ShowCommand : Command
{
    readonly StoragePathFeature _storagePath;

    public ShowCommand()
    {
        var instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(instanceName));
    }

    protected override int Run(TextWriter cout)
    {
        try
        {
            var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            using var documentStore = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
            var settings = new SystemSettings(documentStore, SettingOverrides.Read(config.Override, new SecretKeyEncryption(config.Storage.SecretKeyBytes)));
            if (!settings.HasCurrent)
                throw new ArgumentException("No configuration data exists in the specified storage location.");

            using var session = documentStore.BeginSession();
            ShowAuthenticationSetup(cout, session, settings.Current);

            if (settings.ReadOnlySettingNames.Count != 0)
            {
                // Ordinal ordering gives the same order under any culture.
                cout.WriteLine("Settings overridden in the server configuration: {0}", string.Join(", ", settings.ReadOnlySettingNames.Order(StringComparer.Ordinal)));
            }

            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not show authentication settings: " + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Three cases: authentication disabled; enabled with a null provider, meaning local
    /// username/password; or enabled with a named provider.
    /// </summary>
    static void ShowAuthenticationSetup(TextWriter cout, DocumentSession session, IReadOnlyConfiguration configuration)
    {
        if (!configuration.IsAuthenticationEnabled)
            cout.WriteLine("Authentication is not enabled");
        else if (configuration.AuthenticationProvider == null)
            cout.WriteLine("Username/password authentication is enabled");
        else
            cout.WriteLine("Users are authenticated by " + configuration.AuthenticationProvider);

        // Lists every User document, sorted with the default string comparer.
        foreach (var user in session.LoadAll<User>().OrderBy(u => u.Username))
        {
            cout.WriteLine(user.Username);
        }
    }
}
