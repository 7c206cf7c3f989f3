/*
 * Unlinks every user from any external authentication account and deletes every stored auth
 * session, working offline on the document store. Run loads the runtime configuration, opens the
 * store and a session, and fails unless the configuration-current document exists. Repair then
 * walks all users and all sessions in turn. The command is hidden from normal help listings.
 * Errors are written to the output and give exit code -1.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Draritro;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Cli.Shared;
using Seq.Server.Config.Overrides;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Users;

namespace Seq.Server.Cli.Auth
{
    [Command("auth", "repair", "Evict active user sessions and reset the links " +
        "between users and external accounts", Visibility = FeatureVisibility.Hidden)]
    class RepairCommand : Command
    {
        readonly StoragePathFeature _storagePath;

        public RepairCommand()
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
                if (!session.TryLoad<Configuration>("configuration-current", out var _))
                    throw new ArgumentException("No configuration data exists in the specified storage location.");

                Repair(cout, session);

                return 0;
            }
            catch (Exception ex)
            {
                cout.WriteLine($"Could not change authentication settings: {ex.Message}");
                return -1;
            }
        }

        static void Repair(TextWriter cout, DocumentSession session)
        {
            cout.WriteLine("Evicting active user sessions and unlinking external accounts");

            foreach (var (id, v) in session.Enumerate<User>())
            {
                var user = v;
                // Both provider fields are nulled, so the user is no longer tied to an external
                // identity. The user record itself, including roles and password, is kept.
                user.AuthProviderUniqueId = null;
                user.AuthProvider = null;
                session.Store(user);
            }

            // Only the id is needed to remove each auth session; removing every one evicts all
            // signed-in users.
            foreach (var (id, v) in session.Enumerate<AuthSession>())
            {
                session.Remove(id);
            }

            cout.WriteLine("Done");
        }
    }
}
