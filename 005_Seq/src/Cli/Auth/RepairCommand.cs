/*
 * Offline CLI command that opens a storage location's metastore directly, checks that settings
 * exist, then clears each user's external provider link and removes each stored auth session. The
 * constructor enables the instance-name feature first because the storage-path feature is built
 * from it. Run loads the runtime configuration, creates the store and session, and hands the
 * session to Repair. Any exception is printed and turns into exit code -1.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config.Overrides;
using Seq.Data.Users;
using Seq.Features.Encryption;
using Seq.Features.Settings;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.MSSql;
using Seq.Metastore.Postgres;
using Seq.Data.Settings;

namespace Seq.Cli.Auth;

[Command("auth", "repair", "Evict active user sessions and reset the links between users and external accounts", Visibility = FeatureVisibility.Hidden)]
class RepairCommand : Command
{
	public RepairCommand()
	{
		var instanceName = Enable<InstanceNameFeature>();

		_storagePath = Enable(new StoragePathFeature(instanceName));
	}

	protected override int Run(TextWriter cout)
	{
		try
		{
			var seqConfig = RuntimeConfigurationLoader.Load(_storagePath.Layout);
			using var metastore = OfflineDocumentStore.CreateDefault(
				_storagePath.Layout,
				seqConfig);

			var settings = new SystemSettings(metastore, SettingOverrides.Read(seqConfig.Override, new SecretKeyEncryption(seqConfig.Storage.SecretKeyBytes)));

			// Stops before touching users when the location holds no current settings, for example
			// a wrong storage path.
			if (!settings.HasCurrent)
				throw new ArgumentException("No configuration data exists in the specified storage location.");

			using var session = metastore.BeginSession();

			Repair(cout, session);

			return 0;
		}
		catch (Exception ex)
		{
			cout.WriteLine("Could not change authentication settings: " + ex.Message);
			return -1;
		}
	}

	static void Repair(TextWriter cout, DocumentSession session)
	{
		cout.WriteLine("Evicting active user sessions and unlinking external accounts");

		foreach (var user in session.LoadAll<User>())
		{
			user.AuthProviderUniqueId = null;
			user.AuthProvider = null;

			// Only Postgres and SQL Server sessions get the user's version incremented before it
			// is stored.
			if (session is PostgresDocumentSession || session is MSSqlDocumentSession)
				((IVersionedDocument)user).Version = ((IVersionedDocument)user).Version + 1;

			session.Store(user);
		}

		// Each auth session is removed by Id.
		foreach (var authSession in session.LoadAll<AuthSession>())
			session.Remove<AuthSession>(authSession.Id);

		cout.WriteLine("Done");
	}

	readonly StoragePathFeature _storagePath;
}
