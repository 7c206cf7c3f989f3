/*
 * Restores the metastore from a backup file while the server is stopped, with the document store
 * opened offline. The configuration comes from RuntimeConfigurationLoader. Its secret key and app
 * host settings go to the BackupReader, together with the packages and backups folders. The
 * asynchronous restore is waited on synchronously, and any failure prints its message and returns
 * -1.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config.Overrides;
using Seq.Features.Backups;
using Seq.Features.Encryption;

namespace Seq.Cli;

/// <summary>
/// Restores the metastore from a backup file while the server is stopped; the backup reader's own
/// checks name this command.
/// </summary>
[Command("restore", "Restore the metastore from a `.seqbac` backup file while the server is stopped")]
class RestoreCommand : Command
{
    readonly StoragePathFeature _storagePath;

    string? _backupFile;
    bool _enableApps;

    public RestoreCommand()
    {
        var instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(instanceName));

        Options.Add("b=|backup=", "The backup file to restore", v => _backupFile = v);
        Options.Add("enable-apps", "Leave the restored app instances enabled", _ => _enableApps = true);
    }

    protected override int Run(TextWriter cout)
    {
        try
        {
            if (string.IsNullOrEmpty(_backupFile))
                throw new ArgumentException("A backup file is required.");

            var layout = _storagePath.Layout;
            var config = RuntimeConfigurationLoader.Load(layout);

            using var store = OfflineDocumentStore.CreateDefault(layout, config);
            // The `using` declaration keeps the store open until Run returns, which is after the
            // restore has completed.
            new BackupReader(layout.PackagesPath, layout.BackupsPath, new SecretKeyEncryption(config.Storage.SecretKeyBytes), store, config.AppHost)
                .RestoreFromAsync(_backupFile, _enableApps).GetAwaiter().GetResult();

            cout.WriteLine("The backup was restored.");
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not restore the backup: " + ex.Message);
            return -1;
        }
    }
}
