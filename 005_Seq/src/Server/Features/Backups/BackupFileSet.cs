/*
 * Decides where backups are stored, names each backup file by instance and day, and manages the
 * existing files that follow that naming. The directory is re-read from settings on every use.
 * Listing keeps only files with this instance's prefix and the backup extension. Because the date
 * part is yyyyMMdd, ordering by file name also orders by day, and both the latest-file lookup and
 * the cleanup rely on that.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Seq.Server.Features.Settings;
using Serilog;

namespace Seq.Server.Features.Backups;

class BackupFileSet(string defaultBackupPath, SystemSettings settings, string instanceName)
{
    readonly string _defaultBackupPath = defaultBackupPath ?? throw new ArgumentNullException(nameof(defaultBackupPath));
    readonly SystemSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public const string BackupExtension = "seqbac";
    /// <summary>
    /// Uses the configured location when settings are loaded and the location is not blank or
    /// whitespace; otherwise it uses the constructor's default path.
    /// </summary>
    public string BackupPath
    {
        get
        {
            if (!_settings.HasCurrent) return _defaultBackupPath;

            string backupPath = _settings.Current.BackupLocation;
            if (string.IsNullOrWhiteSpace(backupPath)) return _defaultBackupPath;

            return backupPath;
        }
    }

    public string GetBackupFileNameForDate(DateTime now, string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));

        var backupFilePrefix = GetBackupFilePrefix();

        // With instance name "prod" this gives seq-prod_ followed by the eight-digit day and
        // .seqbac, so two backups on the same day get the same name.
        return Path.Combine(path, $"{backupFilePrefix}{now:yyyyMMdd}.{BackupExtension}");
    }

    string GetBackupFilePrefix()
    {
        var prefix = "seq";
        if (!string.IsNullOrWhiteSpace(instanceName)) prefix += "-" + instanceName;
        return prefix + "_";
    }

    public IEnumerable<string> GetCurrentBackupFiles()
    {
        // A missing directory gives an empty sequence rather than letting GetFiles throw.
        if (!Directory.Exists(BackupPath)) return Enumerable.Empty<string>();

        var prefix = GetBackupFilePrefix();

        return Directory.GetFiles(
                BackupPath,
                $"*.{BackupExtension}",
                SearchOption.TopDirectoryOnly)
            .Where(f => Path.GetFileName(f)!.StartsWith(prefix, StringComparison.Ordinal))
            .ToArray();
    }

    public bool GetLatestBackupFile([NotNullWhen(true)]out string? seqbacFile)
    {
        seqbacFile = GetCurrentBackupFiles()
            .MaxBy(Path.GetFileName);
        return seqbacFile != null;
    }

    public void TryCleanUpOldFiles()
    {
        try
        {
            var filesOldestFirst = GetCurrentBackupFiles()
                .OrderByDescending(Path.GetFileName)
                .ToArray();

            // The sort above is newest first, so Skip keeps the newest BackupsToKeep files, and at
            // least one even when the setting is zero. With 3 kept and 5 present, the two oldest
            // are deleted.
            var filesToDelete = filesOldestFirst.Skip(Math.Max((int)_settings.Current.BackupsToKeep, 1)).ToArray();

            foreach (var file in filesToDelete)
            {
                Log.Debug("Cleaning up {Filename}", file);
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not clean up {Filename}", file);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not clean up old backup files");
        }
    }
}
