/*
 * Measures free space on the disk holding the data file and publishes the result to a
 * FreeStorageSpaceTracker that other components read. Each Update either logs the disabled warning
 * once, or times a free-space query, compares the result with the configured minimum and logs
 * moves into and out of exhaustion. A query that throws or takes over 15 seconds counts as a
 * failure. After more than three failures in a row, checking is switched off for the life of this
 * object, since nothing here clears _isDisabled. The lock guards only the counters and flags, so
 * the slow disk query runs outside it.
 */
using Seq.Config;
using Seq.Features.Settings;
using Seq.Util.Platform;
using Serilog;
using SerilogLog = Serilog.Log;
using System.Diagnostics;

namespace Seq.Features.DiskStorage;

class StorageSpaceMonitorTaskState
{
    readonly ILogger _log = SerilogLog.ForContext<StorageSpaceMonitorTaskState>();
    readonly IGetCurrentConfiguration _currentConfig;
    readonly string _dataFilePath;
    readonly IPlatformDiskQuery _disk;
    readonly FreeStorageSpaceTracker _tracker;

    readonly Lock _sync = new Lock();
    int _failedAttempts;
    bool _warningIssued;
    bool _isDisabled;

    /// <summary>
    /// These are virtual, so a subclass can change the slowness threshold and the number of
    /// failures tolerated.
    /// </summary>
    protected virtual TimeSpan WarnAt => TimeSpan.FromSeconds(15);
    protected virtual int MaxDisableAtAttempts => 3;

    public StorageSpaceMonitorTaskState(SeqStorageConfig storageConfig, IGetCurrentConfiguration getCurrentConfiguration, string dataFilePath, IPlatformDiskQuery disk, FreeStorageSpaceTracker tracker)
    {
        _currentConfig = getCurrentConfiguration;
        _dataFilePath = dataFilePath;
        _disk = disk;
        _tracker = tracker;
        _isDisabled = storageConfig.DisableFreeDiskSpaceChecking;
    }

    public void Update()
    {
        using (_sync.EnterScope())
        {
            if (_isDisabled)
            {
                // Don't generate periodic warnings as it's a misconfiguration.
                if (!_warningIssued)
                {
                    _warningIssued = true;
                    _log.Warning("Free disk space checking is disabled; Seq can't protect from running out of disk space");
                }

                return;
            }
        }

        // The minimum is read on every run, so a changed value takes effect at the next update.
        var minimumFreeSpaceBytes = _currentConfig.Current.MinimumFreeStorageSpace;

        var checkFailed = false;
        long? freeSpaceBytes = null;
        
        try
        {
            var sw = Stopwatch.StartNew();
            freeSpaceBytes = _disk.GetFreeSpaceBytes(_dataFilePath);
            sw.Stop();

            // A slow answer is treated as a failure and its value is discarded. The warning shares
            // _warningIssued, so it is logged only once until checking is disabled.
            if (sw.Elapsed > WarnAt)
            {
                checkFailed = true;
                var warned = false;
                
                using (_sync.EnterScope())
                {
                    if (!_warningIssued)
                    {
                        warned = true;
                        _warningIssued = true;
                    }
                }
                
                if (warned)
                    _log.Warning("Free space check took {Elapsed} ms; this may indicate inefficient filesystem behavior", sw.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Free space check failed; this may indicate a problem with the underlying filesystem");
            checkFailed = true;
        }

        if (checkFailed)
        {
            var disable = false;
            
            using (_sync.EnterScope())
            {
                _failedAttempts++;

                // If we fail repeatedly, give up on doing anything but logging the periodic 
                // message. This is to not slow down the whole server if the underlying drive
                // has pathological behavior for checking free space or terrible IO performance.
                if (_failedAttempts > MaxDisableAtAttempts)
                {
                    disable = true;
                    _isDisabled = true;
                    _warningIssued = false; // causes the next update to log the disabled warning.
                }
            }

            if (disable)
            {
                _log.Warning("Disabling free space checking");
                // This marks checking off in the tracker, which hides space data from the status
                // provider and the diagnostic reporter. Failures that stop short of disabling
                // leave the tracker's last reading untouched.
                _tracker.Update(false, false, null);
            }

            return;
        }

        // The previous state is read before updating so the logging below can tell a new
        // exhaustion or recovery from an unchanged one.
        var fss = _tracker.Read();

        // The limit is inclusive: with a 1 GiB minimum, exactly 1 GiB free counts as exhausted.
        var spaceExhausted = (ulong) freeSpaceBytes!.Value <= minimumFreeSpaceBytes;
        _tracker.Update(true, spaceExhausted, freeSpaceBytes);
        
        using (_sync.EnterScope())
        {
            _failedAttempts = 0;
        }

        if (spaceExhausted)
        {
            if (fss.IsFreeSpaceExhausted)
            {
                _log.Debug("Storage is still exhausted at {AvailableBytes} bytes", freeSpaceBytes);
            }
            else
            {
                _log.Error("Free space has fallen below the limit of {LimitBytes} to {AvailableBytes}, events will no longer be accepted",
                    minimumFreeSpaceBytes, freeSpaceBytes);
            }

            return;
        }

        // Space full on last run and now it's not, send an event!
        if (fss.IsFreeSpaceExhausted)
        {
            _log.Information("Free space of {AvailableBytes} is now available, events will be accepted", freeSpaceBytes);
        }
    }
}
