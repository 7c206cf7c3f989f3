/*
 * Decides when the daily backup runs. A check that falls within ten minutes after the configured
 * UTC time of day calls the backup writer. A flag guarded by a lock makes a check that overlaps a
 * running backup return at once instead of starting a second one. The writer is created lazily on
 * first use.
 */
using Serilog;
using Seq.Features.Settings;

namespace Seq.Features.Backups;

class ScheduledBackup(SystemSettings settings, Lazy<BackupWriter> backupWriter)
{
    readonly SystemSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    readonly object _syncRoot = new();

    bool _backingUp;

    public void CheckSchedule(CancellationToken cancel)
    {
        var utcNow = DateTime.UtcNow;

        lock (_syncRoot)
        {
            if (_backingUp)
            {
                Log.Information("A backup was in progress across the checking interval");
                return;
            }

            var timeOfDayNow = utcNow.TimeOfDay;
            var timeOfDayTarget = SafeBackupUtcTimeOfDay();

            // For example, a target of 02:00 and a time of 02:07 give 7 minutes, so the backup
            // runs. A time of 01:59 gives a negative difference, so it is skipped. A second check
            // in the same window finds that date's file and writes nothing.
            var difference = timeOfDayNow - timeOfDayTarget;
            if (difference < TimeSpan.Zero || difference > TimeSpan.FromMinutes(10))
                return;

            // The flag is set inside the lock and cleared in the finally block, so an exception
            // from the writer can't leave it stuck at true.
            _backingUp = true;
        }

        try
        {
            backupWriter.Value.BackupNow(cancel, utcNow);
        }
        finally
        {
            lock (_syncRoot)
            {
                _backingUp = false;
            }
        }
    }

    TimeSpan SafeBackupUtcTimeOfDay()
    {
        var timeOfDayNow = _settings.Current.BackupUtcTimeOfDay;

        // Capping the target at 23:00 keeps the ten-minute window inside the same UTC day, because
        // the difference above is never wrapped around midnight.
        if (timeOfDayNow > TimeSpan.FromHours(23))
            timeOfDayNow = TimeSpan.FromHours(23);

        return timeOfDayNow;
    }
}
