/*
 * Writes a backup of the document store to a file named for a date. A manifest holding the Seq
 * version, the given time and the store's migration state is written first. Documents of a fixed
 * list of types follow as JSON entries in a plaintext zip at a ".tmp" path. That zip is then
 * encrypted into the final file, and the temporary file is deleted. On any exception, both files
 * are deleted before the exception is rethrown. If a backup for that date already exists, nothing
 * is written.
 */
using Serilog;
using Serilog.Events;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Newtonsoft.Json;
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
using Seq.Features.Encryption;
using Seq.Util.Runtime;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Features.Backups;

/// <summary>
/// Every constructor argument is null-checked. FileSet is public so callers can reach its paths and
/// naming.
/// </summary>
class BackupWriter(BackupFileSet fileSet, IPortableEncryption encryption, DocumentStore documentStore)
{
    public BackupFileSet FileSet { get; } = fileSet ?? throw new ArgumentNullException(nameof(fileSet));
    readonly IPortableEncryption _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    readonly DocumentStore _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));

    /// <summary>
    /// Both the success flag and the path are discarded. To this caller, a skipped backup (the file
    /// already exists) or a cancelled one looks the same as a completed one.
    /// </summary>
    public void BackupNow(CancellationToken cancel,
        DateTime now,
        bool suppressCleanup = false,
        string? path = null)
    {
        TryBackupNow(cancel, now, out _, suppressCleanup, path);
    }

    /// <summary>
    /// Returns true and the backup path once the backup is encrypted. Returns false with a null
    /// result when that date's file exists or when cancellation is seen between document types.
    /// </summary>
    public bool TryBackupNow(
        CancellationToken cancel,
        DateTime now,
        [MaybeNullWhen(false)] out string? result,
        bool suppressCleanup = false,
        string? path = null)
    {
        // FileSet names the file from the date. An explicit path overrides the configured backup
        // directory for the name and for the existence check.
        var backupPath = FileSet.GetBackupFileNameForDate(now, path ?? FileSet.BackupPath);
        result = null;

        if (File.Exists(backupPath))
        {
            Log.Write(ExecutionEnvironment.SupportsStandardIO ? LogEventLevel.Information : LogEventLevel.Debug, "The backup for this date already exists");
            return false;
        }

        Log.Information("Backing up to {BackupFile}", backupPath);
        // The backup directory may have been removed.
        if (!Directory.Exists(FileSet.BackupPath))
            Directory.CreateDirectory(FileSet.BackupPath);

        // A leftover ".tmp" from an earlier run is removed before the zip is written there.
        var temporaryPath = backupPath + ".tmp";
        if (File.Exists(temporaryPath))
            File.Delete(temporaryPath);

        var count = 0;
        try
        {
            // Migration state is captured before the session opens and stored in the manifest.
            // That lets BackupReader restore into a store that can import it without the
            // exact-version check.
            var migrationState = _documentStore.ExportMigrationState();

            // Write data as plaintext, zipped.
            // The zip format supports encryption but it's weak, so it's done in a separate step.
            using (var backupFile = File.Create(temporaryPath))
            using (var archive = new ZipArchive(backupFile, ZipArchiveMode.Create))
            using (var session = _documentStore.BeginSession())
            {
                // The manifest is written as the archive's first entry, before any documents.
                WriteManifest(archive, migrationState, now);

                // Each type's document count is added to the total, and cancellation is checked
                // after each type. A cancelled run returns false before any encryption happens.
                count += Export<Dashboard>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Alert>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<AppInstance>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<HostedApp>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<NuGetFeed>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<ApiKey>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<License>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<RetentionPolicy>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Signal>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Query>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Workspace>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Configuration>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Role>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<User>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<IdSequence>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<Permalink>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<ExpressionIndex>(session, archive);
                if (cancel.IsCancellationRequested) return false;
                count += Export<View>(session, archive);
                if (cancel.IsCancellationRequested) return false;
            }

            // Now encrypt
            using (var encrypted = File.Create(backupPath))
            using (var zip = File.OpenRead(temporaryPath))
                _encryption.Encrypt(zip, encrypted);

            // Only reached after encryption succeeds; if anything throws, the plaintext copy is
            // removed below.
            File.Delete(temporaryPath);
        }
        catch
        {
            // Errors while cleaning up are swallowed, so the rethrow below delivers the original
            // exception to the caller.
            try
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch
            {
                // No.
            }
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch
            {
                // No.
            }
            throw;
        }

        // Old backup files are cleaned up only after a successful backup, and only when the caller
        // hasn't suppressed it.
        if (!suppressCleanup)
            FileSet.TryCleanUpOldFiles();

        Log.Information("Backup complete; {DocumentCount} documents exported", count);

        result = backupPath;
        return true;
    }

    /// <summary>
    /// SeqRid is always written as "win-x64". The version is this assembly's, which BackupReader
    /// compares exactly when it is not restoring migration state.
    /// </summary>
    void WriteManifest(ZipArchive archive, Seq.Metastore.Migration.MigrationState? migrationState, DateTime now)
    {
        var seqVersion = GetType().Assembly.GetName().Version;
        var manifest = new BackupManifest(now, seqVersion)
        {
            SeqRid = "win-x64",
            MigrationState = migrationState
        };
        
        const string manifestEntryName = "Backup.manifest";

        var manifestEntry = archive.CreateEntry(manifestEntryName);
        using var stream = manifestEntry.Open();
        using var writer = new StreamWriter(stream);
        writer.Write(JsonConvert.SerializeObject(manifest));
    }

    /// <summary>
    /// Each document's JSON, as enumerated by the session, is written UTF-8 encoded to an entry
    /// named Documents plus id plus ".json", joined with the platform path separator. Returns the
    /// number of entries written. TDocument only selects which documents are enumerated.
    /// </summary>
    static int Export<TDocument>(DocumentSession session, ZipArchive archive) where TDocument : class
    {
        var count = 0;

        foreach (var (documentId, documentJson) in session.UnsafeEnumerate<TDocument>())
        {
            var content = System.Text.Encoding.UTF8.GetBytes(documentJson);
            var fileName = Path.Combine("Documents", documentId + ".json");

            var documentEntry = archive.CreateEntry(fileName);
            using (var docStream = documentEntry.Open())
            {
                docStream.Write(content, 0, content.Length);
            }

            count++;
        }

        return count;
    }
}
