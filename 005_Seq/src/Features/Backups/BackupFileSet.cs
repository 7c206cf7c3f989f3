/*
 * Names, locates, lists and prunes this instance's backup archives. BackupPath uses the current
 * settings' BackupLocation when one is set and not blank, and otherwise the default path. File
 * names are a "seq" prefix (plus "-" and the instance name when that is not blank), "_", an
 * eight-digit date and ".seqbac". Because the date is written year first, ordinal name order is
 * date order, so the latest file is the name maximum and cleanup keeps the names that sort
 * highest.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Features.Settings;
using Serilog;

namespace Seq.Features.Backups;

class BackupFileSet(string defaultBackupPath, SystemSettings settings, string instanceName)
{
    readonly string _defaultBackupPath = defaultBackupPath ?? throw new ArgumentNullException(nameof(defaultBackupPath));
    readonly SystemSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public const string BackupExtension = "seqbac";

    public string BackupPath =>
        _settings.HasCurrent
        && !string.IsNullOrWhiteSpace(_settings.Current.BackupLocation)
            ? _settings.Current.BackupLocation!
            : _defaultBackupPath;

    public string GetBackupFileNameForDate(DateTime now, string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        var prefix = GetBackupFilePrefix();
        // For instance name "a" this gives a file like seq-a_YYYYMMDD.seqbac. Two backups on the
        // same day get the same name.
        return Path.Combine(path, $"{prefix}{now:yyyyMMdd}.{BackupExtension}");
    }

    string GetBackupFilePrefix()
    {
        var prefix = "seq";
        if (!string.IsNullOrWhiteSpace(instanceName))
            prefix += "-" + instanceName;
        return prefix + "_";
    }

    public IEnumerable<string> GetCurrentBackupFiles()
    {
        if (!Directory.Exists(BackupPath)) return [];

        var prefix = GetBackupFilePrefix();
        // The prefix filter keeps other instances' files in a shared folder out of the result. A
        // "seq_" prefix does not match "seq-a_" names, because the character after "seq" differs.
        return Directory
            .GetFiles(BackupPath, "*." + BackupExtension, SearchOption.TopDirectoryOnly)
            .Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.Ordinal))
            .ToArray();
    }

    public bool GetLatestBackupFile([MaybeNullWhen(false)] out string seqbacFile)
    {
        // MaxBy returns null when there are no files, so the method returns false.
        seqbacFile = GetCurrentBackupFiles().MaxBy(Path.GetFileName);
        return seqbacFile != null;
    }

    public void TryCleanUpOldFiles()
    {
        try
        {
            var existing = GetCurrentBackupFiles().OrderByDescending(Path.GetFileName).ToArray();
            // Always keeps at least one file, even when BackupsToKeep is zero. With five files and
            // BackupsToKeep 3, the two oldest are deleted.
            var obsolete = existing.Skip(Math.Max((int)_settings.Current.BackupsToKeep, 1)).ToArray();

            foreach (var file in obsolete)
            {
                Log.Debug("Cleaning up {Filename}", file);
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    // One failed delete is logged, and the remaining files are still tried.
                    Log.Error(ex, "Could not clean up {Filename}", file);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures in listing files or reading settings, so cleanup never throws.
            Log.Warning(ex, "Could not clean up old backup files");
        }
    }
}
