/*
 * Restores a Seq metadata store from an encrypted backup file. RestoreFromAsync decrypts the file
 * into a temporary file, opens it as a zip archive, and reads the manifest through ReadManifest to
 * decide whether migration state can be imported or an exact version match is required. It then
 * removes every document of the listed types with Clear, imports each archived document by id, and
 * in a second session reinstalls hosted app packages through an OfflineAppRunner. The temporary
 * file is deleted whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Seq.Data;
using Seq.Data.Alerting;
using Seq.Data.Apps;
using Seq.Data.Dashboarding;
using Seq.Data.Feeds;
using Seq.Data.Inputs;
using Seq.Data.License;
using Seq.Data.Permalinks;
using Seq.Data.Retention;
using Seq.Data.Security;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Data.SqlQueries;
using Seq.Data.Storage;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Metastore;
using Seq.Server.Features.Apps.Runner.OutOfProcess;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Installation;
using Seq.Config;
using Serilog;

#nullable enable

namespace Seq.Server.Features.Backups;

class BackupReader
{
    readonly string _packagesPath, _backupsPath;
    readonly IPortableEncryption _encryption;
    readonly DocumentStore _store;
    readonly SeqAppHostConfig _appHostConfig;

    public BackupReader(
        string packagesPath,
        string backupsPath,
        IPortableEncryption encryption,
        DocumentStore store,
        SeqAppHostConfig appHostConfig)
    {
        _packagesPath = packagesPath ?? throw new ArgumentNullException(nameof(packagesPath));
        _backupsPath = backupsPath ?? throw new ArgumentNullException(nameof(backupsPath));
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _appHostConfig = appHostConfig;
    }

    /// <summary>
    /// Expects a file written by BackupWriter: an encrypted zip holding Backup.manifest and
    /// Documents entries. A missing manifest, a version mismatch or an uninitialized instance
    /// throws before any existing document is removed.
    /// </summary>
    public async Task RestoreFromAsync(string seqbacFile, bool enableApps)
    {
        if (seqbacFile == null) throw new ArgumentNullException(nameof(seqbacFile));

        Log.Information("Restoring from {BackupFile}", seqbacFile);

        if (!Directory.Exists(_backupsPath))
            Directory.CreateDirectory(_backupsPath);

        // Decrypt into a temporary file on disk, then open it as a zip archive.
        var unencryptedPath = Path.Combine(_backupsPath, Guid.NewGuid().ToString("n"));
        try
        {
            Log.Information("Decrypting content");

            await using (var encryptedStream = File.OpenRead(seqbacFile))
            {
                // The inner using closes the decrypted file before it is reopened for reading
                // below, so the archive sees every decrypted byte.
                await using (var unencryptedStream = File.Create(unencryptedPath))
                    _encryption.Decrypt(encryptedStream, unencryptedStream);
            }

            Log.Information("Extracting content");

            await using var decryptedStream = File.OpenRead(unencryptedPath);
            using var archive = new ZipArchive(decryptedStream, ZipArchiveMode.Read);

            Log.Information("Reading manifest");

            var manifest = ReadManifest(archive);

            Log.Information("Checking manifest");

            // When the manifest carries migration state and the store can import it, a backup from
            // another Seq version can be restored; otherwise the versions must match exactly.
            var canRestoreMigrationState = manifest.MigrationState != null && _store.CanImportMigrationState;

            // BackupWriter records its running assembly version as SeqVersion, so this compares
            // the backup's version with the current instance's.
            var currentVersion = GetType().Assembly.GetName().Version;
            if (!canRestoreMigrationState)
            {
                if (manifest.SeqVersion != currentVersion)
                    throw new InvalidOperationException($"The manifest was created by Seq version {manifest.SeqVersion} but the current instance is version {currentVersion}.");

                using (var checkSession = _store.BeginSession())
                {
                    // Restoring without migration state also requires an instance that has already
                    // stored its configuration-current document.
                    if (!checkSession.TryLoad<Configuration>("configuration-current", out _))
                        throw new InvalidOperationException("The Seq instance hasn't been initialized; please start and check the instance before stopping it and running the restore command again.");
                }
            }

            Log.Information("Clearing out existing documents");

            var count = 0;

            // Clearing, migration-state import and document import all happen in this one session,
            // in that order.
            using (var session = _store.BeginSession())
            {
                Clear<Dashboard>(session);
                Clear<Alert>(session);
                Clear<AppInstance>(session);
                Clear<HostedApp>(session);
                Clear<NuGetFeed>(session);
                Clear<ApiKey>(session);
                Clear<License>(session);
                Clear<RetentionPolicy>(session);
                Clear<Signal>(session);
                Clear<SqlQuery>(session);
                Clear<Workspace>(session);
                Clear<Configuration>(session);
                Clear<User>(session);
                Clear<Role>(session);
                Clear<Permalink>(session);
                Clear<ExpressionIndex>(session);
                Clear<AuthSession>(session);

                if (canRestoreMigrationState)
                {
                    Log.Information("Restoring migration state");
                    _store.ImportMigrationState(manifest.MigrationState!);
                }

                Log.Information("Restoring documents");

                // BackupWriter names entries with Path.Combine, which uses a backslash on Windows
                // and a forward slash elsewhere, so both prefixes are matched.
                var documentEntries = archive.Entries.Where(e =>
                    e.FullName.StartsWith(@"Documents\", StringComparison.Ordinal) ||
                    e.FullName.StartsWith(@"Documents/", StringComparison.Ordinal));
                foreach (var entry in documentEntries)
                {
                    var id = entry.Name.Replace(".json", "");
                    var document = await new StreamReader(entry.Open()).ReadToEndAsync();
                    session.Import(id, document);
                    ++count;
                }
            }

            Log.Information("Import stage completed with {Count} entries", count);

            using (var session = _store.BeginSession())
            {
                // When apps are not enabled, each restored app instance is set to stop accepting
                // streamed events.
                if (!enableApps)
                {
                    foreach (var app in session.LoadAll<AppInstance>())
                        app.AcceptStreamedEvents = false;
                }

                using var host = AppGenericHost.CreateHostExecutable();

                // OfflineAppRunner does nothing on load, reload or invoke, so packages are
                // installed without starting any app.
                var manager = new AppPackageInstaller(new OfflineAppRunner(), new AppPackageStore(_packagesPath, _encryption), session, host, _appHostConfig);

                foreach (var app in session.LoadAll<HostedApp>())
                {
                    if (app.Package == null)
                        continue;

                    // A package that fails to install is logged and skipped, so the remaining apps
                    // are still processed and the restore continues.
                    try
                    {
                        Log.Information("Restoring {Package}", app.Package);
                        await manager.UpdatePackageAsync(app.Id, app.Package.Version, true);
                    }
                    catch
                    {
                        Log.Warning("Could not restore the NuGet package {PackageId}; manual reconfiguration may be required",
                            app.Package.PackageId);
                    }
                }
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception thrown by the
            // restore itself.
            try
            {
                File.Delete(unencryptedPath);
            }
            catch
            {
                // Ignore
            }
        }
    }

    /// <summary>
    /// Loads every document of type T and removes each by its Id; with no documents of that type it
    /// does nothing.
    /// </summary>
    static void Clear<T>(DocumentSession session) where T : Document
    {
        foreach (var document in session.LoadAll<T>())
            session.Remove<T>(document.Id);
    }

    internal static BackupManifest ReadManifest(ZipArchive archive)
    {
        // The manifest is looked up by its exact entry name at the archive root, where
        // BackupWriter creates it.
        var manifestEntry = archive.GetEntry("Backup.manifest");
        if (manifestEntry == null)
            throw new InvalidDataException("The archive does not contain a backup manifest.");

        using (var manifestStream = manifestEntry.Open())
        using (var manifestReader = new StreamReader(manifestStream))
        {
            // The literal JSON null yields an InvalidDataException; other malformed JSON surfaces
            // as a Json.NET exception.
            return JsonConvert.DeserializeObject<BackupManifest>(manifestReader.ReadToEnd())
                ?? throw new InvalidDataException("Manifest deserialization yielded `null`.");
        }
    }
}
