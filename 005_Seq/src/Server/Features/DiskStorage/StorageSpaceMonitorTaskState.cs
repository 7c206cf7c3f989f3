/*
 * Measures free space for the data file's storage, compares it with the configured minimum,
 * publishes the result to the shared tracker, and logs changes into and out of exhaustion. A query
 * that throws or takes longer than WarnAt counts as a failed attempt. Once failures outnumber
 * MaxDisableAtAttempts in a row, checking is switched off for the life of this object and the
 * tracker is marked disabled. The lock guards the counters and flags, while the disk query and the
 * logging run outside it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Seq.Config;
using Seq.Server.Features.Settings;
using Seq.Util.Platform;
using Serilog;

namespace Seq.Server.Features.DiskStorage;

class StorageSpaceMonitorTaskState(SeqStorageConfig storageConfig, IGetCurrentConfiguration getCurrentConfiguration, string dataFilePath, IPlatformDiskQuery disk, FreeStorageSpaceTracker tracker)
{
    readonly ILogger _log = Log.ForContext<StorageSpaceMonitorTaskState>();
    readonly Lock _sync = new Lock();

    protected virtual TimeSpan WarnAt => TimeSpan.FromSeconds(15);
    protected virtual int MaxDisableAtAttempts => 3;

    readonly IGetCurrentConfiguration _currentConfig = getCurrentConfiguration;
    readonly IPlatformDiskQuery _disk = disk;
    readonly FreeStorageSpaceTracker _tracker = tracker;
    int _failedAttempts;
    bool _warningIssued;
    /// <summary>
    /// Taken from configuration at construction; when it is set, Update only logs the disabled
    /// warning once and never queries the disk.
    /// </summary>
    bool _isDisabled = storageConfig.DisableFreeDiskSpaceChecking;

    public void Update()
    {
        lock (_sync)
        {
            if (_isDisabled)
            {
                // Disabling after failures resets this flag, so the disabled warning is logged
                // once more after an automatic switch-off.
                if (_warningIssued)
                    return;

                _warningIssued = true;
                _log.Warning("Free disk space checking is disabled; Seq can't protect from running out of disk space");
                return;
            }
        }

        var minimumFreeSpace = _currentConfig.Current.MinimumFreeStorageSpace;

        bool attemptHadError = false;
        long? available = null;
        try
        {
            var ss = Stopwatch.StartNew();
            available = _disk.GetFreeSpaceBytes(dataFilePath);
            ss.Stop();

            // A slow result is measured but then discarded as a failure. The slowness warning
            // shares the one-time flag, so it is logged at most once before any disabling.
            if (ss.Elapsed > WarnAt)
            {
                attemptHadError = true;

                bool issueWarning = false;
                lock (_sync)
                {
                    if (!_warningIssued)
                    {
                        issueWarning = true;
                        _warningIssued = true;
                    }
                }

                if (issueWarning)
                    _log.Warning("Free space check took {Elapsed} ms; this may indicate inefficient filesystem behavior", ss.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Free space check failed; this may indicate a problem with the underlying filesystem");
            attemptHadError = true;
        }

        if (attemptHadError)
        {
            var issueWarning = false;
            lock (_sync)
            {
                _failedAttempts++;
                // With the default of 3, the fourth consecutive failed attempt disables checking.
                if (_failedAttempts > MaxDisableAtAttempts)
                {
                    issueWarning = true;
                    _isDisabled = true;
                    _warningIssued = false;
                }
            }

            if (issueWarning)
            {
                _log.Warning("Disabling free space checking");
                // The tracker gets checking off, not exhausted, and no free-space figure, so
                // status messages and diagnostics stop reporting space.
                _tracker.Update(false, false, null);
            }

            return;
        }

        // Read before the update so the old exhaustion state can tell a transition from a
        // continuing state.
        var previous = _tracker.Read();
        // Available is non-null here because every error path has already returned. Equality
        // counts as exhausted: a minimum of 1000 with exactly 1000 free is exhausted.
        var exhausted = (ulong)available!.Value <= minimumFreeSpace;

        _tracker.Update(true, exhausted, available);

        lock (_sync)
        {
            // Any successful check resets the count, so only consecutive failures lead to
            // disabling.
            _failedAttempts = 0;
        }

        if (exhausted)
        {
            // The error is logged only when storage first becomes exhausted, debug messages follow
            // while it stays exhausted, and recovery is logged once at information level.
            if (previous.IsFreeSpaceExhausted)
            {
                _log.Debug("Storage is still exhausted at {AvailableBytes} bytes", available);
            }
            else
            {
                _log.Error("Free space has fallen below the limit of {LimitBytes} to {AvailableBytes}, events will no longer be accepted",
                    minimumFreeSpace, available);
            }
        }
        else
        {
            if (previous.IsFreeSpaceExhausted)
            {
                _log.Information("Free space of {AvailableBytes} is now available, events will be accepted",
                    available);
            }
        }
    }
}
