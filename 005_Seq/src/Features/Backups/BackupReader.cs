/*
 * Restores a Seq instance from an encrypted backup file. The backup is decrypted to a loose file
 * under the backups directory and opened as a zip archive. Its manifest is checked before any
 * documents are touched. Existing documents of the listed types are then removed, migration state
 * is imported when the manifest has it and the store accepts it, and every entry under Documents
 * is imported in the same session. A second session turns off streamed events on app instances
 * when apps aren't enabled. It also reinstalls hosted app packages through an installer whose app
 * runner does nothing. The decrypted file is deleted in a finally block around the extraction
 * stage.
 */
using Serilog;
using System.IO.Compression;
using Newtonsoft.Json;
using Seq.Config;
using Seq.Data;
using Seq.Data.Alerting;
using Seq.Data.Apps;
using Seq.Data.Dashboarding;
using Seq.Data.Feeds;
using Seq.Data.Inputs;
using Seq.Data.License;
using Seq.Data.Metrics;
using Seq.Data.Permalinks;
using Seq.Data.Queries;
using Seq.Data.Retention;
using Seq.Data.Security;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Data.Storage;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Features.Apps.Runner.OutOfProcess;
using Seq.Features.Encryption;
using Seq.Features.Installation;
using Seq.Features.Users;
using Seq.Metastore;

// ReSharper disable PossibleNullReferenceException

namespace Seq.Features.Backups;

/// <summary>
/// Every constructor argument except the app host configuration is null-checked into its field. The
/// app host configuration is passed to the package installer as given.
/// </summary>
internal class BackupReader(string packagesPath, string backupsPath, IPortableEncryption encryption, DocumentStore store, SeqAppHostConfig appHostConfig)
{
    readonly string _packagesPath = packagesPath ?? throw new ArgumentNullException(nameof(packagesPath));
    readonly string _backupsPath = backupsPath ?? throw new ArgumentNullException(nameof(backupsPath));
    readonly IPortableEncryption _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    readonly DocumentStore _store = store ?? throw new ArgumentNullException(nameof(store));
    readonly SeqAppHostConfig _appHostConfig = appHostConfig;

    /// <summary>
    /// Throws ArgumentNullException for a null file. When enableApps is false, every restored app
    /// instance ends with AcceptStreamedEvents set to false.
    /// </summary>
    public async Task RestoreFromAsync(string seqbacFile, bool enableApps)
    {
        if (seqbacFile is null) throw new ArgumentNullException(nameof(seqbacFile));

        Log.Information("Restoring from {BackupFile}", seqbacFile);

        // We work with loose files to avoid blocking the document store in case of catastrophic errors.
        if (!Directory.Exists(_backupsPath))
            Directory.CreateDirectory(_backupsPath);

        // The file name is a new GUID in "n" format (32 hex digits, no hyphens), so each restore
        // writes its own decrypted file.
        var decryptedFile = Path.Combine(_backupsPath, Guid.NewGuid().ToString("n"));

        Log.Information($"Decrypting content");

        // Both streams are closed before the decrypted file is reopened for reading below, so
        // everything Decrypt wrote is on disk first.
        await using (var encrypted = File.OpenRead(seqbacFile))
        {
            await using (var decrypted = File.Create(decryptedFile))
            {
                _encryption.Decrypt(encrypted, decrypted);
            }
        }

        Log.Information($"Extracting content");

        try
        {
            await using var decryptedStore = File.OpenRead(decryptedFile);
            using var archive = new ZipArchive(decryptedStore, ZipArchiveMode.Read);

            Log.Information($"Reading manifest");
            var manifest = ReadManifest(archive);

            Log.Information($"Checking manifest");

            // Migration state from the manifest is used only if the store can import it. In that
            // case the version and initialization checks are skipped, so a backup from another Seq
            // version that carries migration state can still be restored.
            var restoringMigrationState = manifest.MigrationState != null && _store.CanImportMigrationState;

            var currentVersion = GetType().Assembly.GetName().Version;

            if (!restoringMigrationState)
            {
                // Without importable migration state, the backup's Seq version must exactly equal
                // this assembly's version, or the restore stops before anything is removed.
                if (manifest.SeqVersion != currentVersion)
                    throw new InvalidOperationException("The manifest was created by Seq version " + manifest.SeqVersion + " but the current instance is version " + currentVersion + ".");

                using (var session = _store.BeginSession())
                {
                    // An instance that was never started has no configuration-current document,
                    // and restoring into it is refused.
                    if (!session.TryLoad<Configuration>("configuration-current", out _))
                    {
                        throw new InvalidOperationException("The Seq instance hasn't been initialized; " +
                                                            "please start and check the instance before stopping it " +
                                                            "and running the restore command again.");
                    }
                }
            }

            Log.Information("Clearing out existing documents");
            var entries = 0;

            using (var session = _store.BeginSession())
            {
                // The cleared types match the writer's exported types, except that IdSequence is
                // not cleared and AuthSession is cleared but never exported. All removals happen
                // in the same session as the import below.
                Clear<Dashboard>(session);
                Clear<Alert>(session);
                Clear<AppInstance>(session);
                Clear<HostedApp>(session);
                Clear<NuGetFeed>(session);
                Clear<ApiKey>(session);
                Clear<License>(session);
                Clear<RetentionPolicy>(session);
                Clear<Signal>(session);
                Clear<Query>(session);
                Clear<Workspace>(session);
                Clear<Configuration>(session);
                Clear<User>(session);
                Clear<Role>(session);
                Clear<Permalink>(session);
                Clear<ExpressionIndex>(session);
                Clear<View>(session);
                Clear<AuthSession>(session);

                if (restoringMigrationState)
                {
                    Log.Information("Restoring migration state");
                    _store.ImportMigrationState(manifest.MigrationState!);
                }

                Log.Information($"Restoring documents");

                // Both separators are accepted because the writer names entries with Path.Combine,
                // which uses the separator of the platform the backup was made on.
                bool IsDocument(ZipArchiveEntry e) =>
                    e.FullName.StartsWith("Documents\\", StringComparison.Ordinal) ||
                    e.FullName.StartsWith("Documents/", StringComparison.Ordinal);

                foreach (var documentEntry in archive.Entries.Where(IsDocument))
                {
                    // The entry's last path segment without ".json" is passed as the type name.
                    // The writer built that segment from the document id, so "Documents/abc.json"
                    // gives "abc". Every occurrence of ".json" is removed, not just a trailing
                    // one.
                    var typeName = documentEntry.Name.Replace(".json", "");
                    session.Import(typeName, await new StreamReader(documentEntry.Open()).ReadToEndAsync());
                    ++entries;
                }
            }

            Log.Information("Import stage completed with {Count} entries", entries);

            // A fresh session sees the documents imported above.
            using (var session = _store.BeginSession())
            {
                if (!enableApps)
                {
                    // Just in case
                    foreach (var app in session.LoadAll<AppInstance>())
                        app.AcceptStreamedEvents = false;
                }

                // The host executable stays alive until this session block ends, after all package
                // updates.
                using var hostExecutable = AppGenericHost.CreateHostExecutable();
                // OfflineAppRunner turns every runner call made by the installer into a no-op, so
                // packages are installed without any app being loaded or started.
                var appInstaller = new AppPackageInstaller(new OfflineAppRunner(), new AppPackageStore(_packagesPath, _encryption), session, hostExecutable, _appHostConfig);
                foreach (var app in session.LoadAll<HostedApp>())
                {
                    // Hosted apps with no package are skipped. A failed update is only logged as a
                    // warning, and the restore carries on with the next app.
                    if (app.Package == null) continue;
                    try
                    {
                        Log.Information("Restoring {Package}", app.Package);
                        await appInstaller.UpdatePackageAsync(app.Id, app.Package.Version, true);
                    }
                    catch
                    {
                        Log.Warning("Could not restore the NuGet package {PackageId}; manual reconfiguration may be required", app.Package.PackageId);
                    }
                }
            }
        }
        finally
        {
            // A failure to delete the decrypted file is swallowed, so it can't replace the
            // exception or result of the restore itself.
            try
            {
                File.Delete(decryptedFile);
            }
            catch
            {
                // Nah
            }
        }
    }

    /// <summary>
    /// Loads every document of type T through the session and removes each one in turn.
    /// </summary>
    static void Clear<T>(DocumentSession session) where T: Document
    {
        foreach (var item in session.LoadAll<T>())
            session.Remove(item);
    }

    /// <summary>
    /// Throws InvalidDataException when the archive has no Backup.manifest entry, or when its JSON
    /// deserializes to null, such as the literal null.
    /// </summary>
    internal static BackupManifest ReadManifest(ZipArchive archive)
    {
        var manifestEntry = archive.GetEntry("Backup.manifest");
        if (manifestEntry == null)
            throw new InvalidDataException("The archive does not contain a backup manifest.");

        using var stream = manifestEntry.Open();
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        return JsonConvert.DeserializeObject<BackupManifest>(json) ??
               throw new InvalidDataException("Manifest deserialization yielded `null`.");
    }
}
