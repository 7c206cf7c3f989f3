/*
 * Prints how authentication is configured, then the username of each stored user, read from the
 * offline document store. Run loads the runtime configuration, opens the store and a session, and
 * requires the configuration-current document. It passes that document to ShowAuthenticationSetup
 * through the read-only configuration interface. Failures are written to the output and give exit
 * code -1.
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

namespace Seq.Server.Cli.Auth
{
    [Command("auth", "show", "Describe the current authentication provider and list active user accounts")]
    class ShowCommand : Command
    {
        readonly StoragePathFeature _storagePath;

        public ShowCommand()
        {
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
                if (!session.TryLoad<Configuration>("configuration-current", out var configuration))
                    throw new ArgumentException("No configuration data exists in the specified storage location.");

                ShowAuthenticationSetup(cout, session, configuration);

                return 0;
            }
            catch (Exception ex)
            {
                cout.WriteLine($"Could not show authentication settings: {ex.Message}");
                return -1;
            }
        }

        static void ShowAuthenticationSetup(TextWriter cout, DocumentSession session, IReadOnlyConfiguration configuration)
        {
            // Disabled authentication is reported first, whatever the provider holds. With
            // authentication on, a null provider means local username/password, which matches what
            // AuthCommand's reset leaves behind.
            if (!configuration.IsAuthenticationEnabled)
                cout.WriteLine("Authentication is not enabled");
            else if (configuration.AuthenticationProvider == null)
                cout.WriteLine("Username/password authentication is enabled");
            else cout.WriteLine("Users are authenticated by " + configuration.AuthenticationProvider);

            // Every stored user is listed, sorted by username with the default string ordering.
            foreach (var user in session.Enumerate<Data.Users.User>().Select(kv => kv.Value).OrderBy(u => u.Username))
            {
                cout.WriteLine(user.Username);
            }
        }
    }
}
