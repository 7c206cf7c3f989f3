/*
 * Writes an encrypted backup of the metadata store. TryBackupNow builds a zip in a .tmp file next
 * to the target: WriteManifest adds Backup.manifest with the exported migration state, then Export
 * adds each document of the listed types as a Documents entry, checking cancellation between
 * types. The finished zip is encrypted into the target file and the temporary file deleted; any
 * exception removes both files and is rethrown. BackupNow discards the resulting path, and
 * ScheduledBackup calls it when a backup is due.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Seq.Data;
using Seq.Metastore;
using Seq.Server.Features.Encryption;
using Seq.Util.Runtime;
using Serilog.Events;

#nullable enable

namespace Seq.Server.Features.Backups
{
    class BackupWriter
    {
        readonly IPortableEncryption _encryption;
        readonly DocumentStore _documentStore;

        public BackupWriter(
            BackupFileSet fileSet,
            IPortableEncryption encryption,
            DocumentStore documentStore)
        {
            FileSet = fileSet ?? throw new ArgumentNullException(nameof(fileSet));
            _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
            _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        }

        /// <summary>
        /// Supplies the dated backup file name, the default directory and the cleanup call made
        /// after a successful run.
        /// </summary>
        public BackupFileSet FileSet { get; }

        /// <summary>
        /// Same as TryBackupNow with the result path discarded; an existing backup or cancellation
        /// returns quietly, while an exception still propagates.
        /// </summary>
        public void BackupNow(CancellationToken cancel, DateTime now, bool suppressCleanup = false, string? path = null)
        {
            TryBackupNow(cancel, now, out _, suppressCleanup, path);
        }

        public bool TryBackupNow(CancellationToken cancel, DateTime now, [MaybeNullWhen(false)] out string result, bool suppressCleanup = false, string? path = null)
        {
            // An explicit path replaces FileSet.BackupPath as the directory passed in for naming.
            var backupFile = FileSet.GetBackupFileNameForDate(now, path ?? FileSet.BackupPath);
            result = null;

            // An existing file for the computed name makes the call return false without writing
            // anything, so repeated calls that resolve to the same name leave the first backup
            // untouched.
            if (File.Exists(backupFile))
            {
                Serilog.Log.Write(ExecutionEnvironment.SupportsStandardIO ? LogEventLevel.Information : LogEventLevel.Debug, "The backup for this date already exists");
                return false;
            }

            Serilog.Log.Information("Backing up to {BackupFile}", backupFile);

            if (!Directory.Exists(FileSet.BackupPath))
                Directory.CreateDirectory(FileSet.BackupPath);

            // The unencrypted zip is staged beside the target; a stale copy from an earlier
            // attempt is deleted first.
            var unencryptedPath = backupFile + ".tmp";
            if (File.Exists(unencryptedPath))
                File.Delete(unencryptedPath);

            var documentCount = 0;

            try
            {
                // Migration state is exported before the session opens and stored in the manifest
                // so that BackupReader can import it.
                var migrationState = _documentStore.ExportMigrationState();

                using (var unencryptedStream = File.Create(unencryptedPath))
                using (var archive = new ZipArchive(unencryptedStream, ZipArchiveMode.Create))
                using (var session = _documentStore.BeginSession())
                {
                    // The manifest is written first; BackupReader locates it by name.
                    WriteManifest(archive, migrationState, now);

                    documentCount += Export<Data.Dashboarding.Dashboard>(session, archive);
                    // Cancellation is checked after each document type; returning false here
                    // happens before the encrypted backup file is created.
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Alerting.Alert>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Apps.AppInstance>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Apps.HostedApp>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Feeds.NuGetFeed>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Inputs.ApiKey>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.License.License>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Retention.RetentionPolicy>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Signals.Signal>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.SqlQueries.SqlQuery>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Workspaces.Workspace>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Settings.Configuration>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Security.Role>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Users.User>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Metastore.Documents.IdSequence>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Permalinks.Permalink>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;

                    documentCount += Export<Data.Storage.ExpressionIndex>(session, archive);
                    if (cancel.IsCancellationRequested)
                        return false;
                }

                // Encryption runs only after the archive is disposed, because ZipArchive writes
                // its central directory on disposal and the zip cannot be read without it.
                using (var encryptedStream = File.Create(backupFile))
                using (var unencryptedStream = File.OpenRead(unencryptedPath))
                    _encryption.Encrypt(unencryptedStream, encryptedStream);

                File.Delete(unencryptedPath);
            }
            catch
            {
                // Each deletion has its own try so that failing to remove one file still lets the
                // other be attempted, and the bare throw rethrows the original exception.
                try
                {
                    if (File.Exists(backupFile))
                        File.Delete(backupFile);
                }
                catch
                {
                    // Ignore
                }
                try
                {
                    if (File.Exists(unencryptedPath))
                        File.Delete(unencryptedPath);
                }
                catch
                {
                    // Ignore
                }
                throw;
            }

            // suppressCleanup lets a caller skip the FileSet cleanup of older files after this
            // backup.
            if (!suppressCleanup)
                FileSet.TryCleanUpOldFiles();

            Serilog.Log.Information("Backup complete; {DocumentCount} documents exported", documentCount);

            result = backupFile;

            return true;
        }

        void WriteManifest(ZipArchive archive, Metastore.Migration.MigrationState migrationState, DateTime now)
        {
            // The assembly version recorded here is what BackupReader compares with its own when
            // migration state cannot be imported.
            var manifest = new BackupManifest(now, GetType().Assembly.GetName().Version!)
            {
                SeqRid = "win-x64",
                MigrationState = migrationState
            };

            var manifestEntry = archive.CreateEntry("Backup.manifest");
            using (var manifestStream = manifestEntry.Open())
            using (var manifestWriter = new StreamWriter(manifestStream))
                manifestWriter.Write(JsonConvert.SerializeObject(manifest));
        }

        /// <summary>
        /// Writes the raw JSON of each document of TDocument as UTF-8 into its own entry and
        /// returns how many were written, 0 when there are none.
        /// </summary>
        static int Export<TDocument>(DocumentSession session, ZipArchive archive) where TDocument : class
        {
            var exported = 0;
            foreach (var (id, json) in session.UnsafeEnumerate<TDocument>())
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                // The entry name is the id plus .json under Documents, which BackupReader strips
                // to recover the id; the separator follows the platform's Path.Combine.
                var path = Path.Combine("Documents", id + ".json");
                var entry = archive.CreateEntry(path);
                using (var entryStream = entry.Open())
                    entryStream.Write(bytes, 0, bytes.Length);

                ++exported;
            }

            return exported;
        }
    }
}
