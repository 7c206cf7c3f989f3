/*
 * Decides on each check whether the daily backup is due and runs it through the lazily created
 * BackupWriter. A lock-guarded flag makes a check that overlaps a running backup return at once,
 * while the backup itself runs outside the lock.
 */
using System;
using System.Threading;
using Seq.Server.Features.Settings;
using Serilog;

#nullable enable

namespace Seq.Server.Features.Backups
{
    class ScheduledBackup
    {
        readonly SystemSettings _settings;
        readonly Lazy<BackupWriter> _backupWriter;
        readonly object _syncRoot = new();
        bool _backingUp;

        public ScheduledBackup(SystemSettings settings, Lazy<BackupWriter> backupWriter)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _backupWriter = backupWriter;
        }

        public void CheckSchedule(CancellationToken cancel)
        {
            var now = DateTime.UtcNow;

            lock (_syncRoot)
            {
                if (_backingUp)
                {
                    Log.Information("A backup was in progress across the checking interval");
                    return;
                }

                // Due only within ten minutes after the configured time: with 02:00 set, a check
                // at 02:07 gives 7 minutes and runs, while one at 02:12 or 01:58 returns.
                var timeSinceBackupUtcTimeOfDay = now.TimeOfDay - SafeBackupUtcTimeOfDay();
                if (timeSinceBackupUtcTimeOfDay < TimeSpan.Zero ||
                    timeSinceBackupUtcTimeOfDay > TimeSpan.FromMinutes(10))
                    return;

                _backingUp = true;
            }

            try
            {
                _backupWriter.Value.BackupNow(cancel, now);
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
            var time = _settings.Current.BackupUtcTimeOfDay;
            // Capping at 23:00 keeps the whole ten-minute window before midnight, where TimeOfDay
            // wraps back to zero.
            return time > TimeSpan.FromHours(23) ? TimeSpan.FromHours(23) : time;
        }
    }
}
