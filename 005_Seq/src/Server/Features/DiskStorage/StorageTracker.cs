/*
 * Tracks the free disk space reported for the data file path and flags storage as exhausted when
 * it falls to the configured minimum. The constructor runs Update once, and later calls to Update
 * refresh the figures. Each call times the disk query. Repeated very slow queries switch checking
 * off for good, after which IsExhausted reports false and SpaceRemainingBytes reports null. Report
 * writes the same state into a "Storage" diagnostics section.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Seq.Config;
using Serilog;
using Seq.Data.Settings;
using Seq.Server.Features.Diagnostics.Reporting;
using Seq.Server.Features.Settings;
using Seq.Util.Platform;

namespace Seq.Server.Features.DiskStorage
{
    class StorageTracker : IDiagnosticReporter
    {
        readonly ILogger _log = Log.ForContext<StorageTracker>();
        readonly Func<string> _checkPath;
        readonly Func<IReadOnlyConfiguration> _currentConfig;
        readonly IPlatformDiskQuery _disk;
        /// <summary>
        /// Updated with Interlocked.Exchange and read through Interlocked.Read in
        /// SpaceRemainingBytes.
        /// </summary>
        long _available;
        /// <summary>
        /// Counts consecutive checks slower than DisableAt; any other completed check resets it to
        /// zero.
        /// </summary>
        volatile int _slowAttempts;
        volatile bool _isExhausted;
        /// <summary>
        /// Shared by the disabled warning and the slow-check warning, so whichever is logged first
        /// suppresses the other.
        /// </summary>
        volatile bool _warningIssued;
        volatile bool _isDisabled;
        protected virtual TimeSpan WarnAt => TimeSpan.FromSeconds(1);
        protected virtual TimeSpan DisableAt => TimeSpan.FromMinutes(1);
        protected virtual int MaxDisableAtAttempts => 3;

        public StorageTracker(SeqStorageConfig config, SystemSettings settings, string dataFilePath, IPlatformDiskQuery disk)
            : this(config.DisableFreeDiskSpaceChecking, () => settings.Current, () => dataFilePath, disk)
        {
        }

        protected StorageTracker(bool isDisabled, Func<IReadOnlyConfiguration> currentConfig, Func<string> checkPath, IPlatformDiskQuery disk)
        {
            _currentConfig = currentConfig ?? throw new ArgumentNullException(nameof(currentConfig));
            _checkPath = checkPath ?? throw new ArgumentNullException(nameof(checkPath));
            _disk = disk ?? throw new ArgumentNullException(nameof(disk));
            _isDisabled = isDisabled;
            Update();
        }

        public void Update()
        {
            // While disabled, only the one-time warning is logged and no disk query is made.
            if (_isDisabled)
            {
                if (_warningIssued)
                    return;

                _warningIssued = true;
                _log.Warning("Free disk space checking is disabled; Seq can't protect from running out of disk space");
                return;
            }
            
            // Read on every call, so a changed minimum applies at the next Update.
            var minimumFreeStorageSpace = _currentConfig().MinimumFreeStorageSpace;

            var sw = Stopwatch.StartNew();
            Interlocked.Exchange(ref _available, _disk.GetFreeSpaceBytes(_checkPath()));
            sw.Stop();

            if (sw.Elapsed > WarnAt && !_warningIssued)
            {
                _warningIssued = true;
                _log.Warning("Free space check took {Elapsed} ms; this may indicate inefficient filesystem behavior", sw.ElapsedMilliseconds);
            }

            // While storage is exhausted, slow checks are neither counted nor cut short.
            if (sw.Elapsed > DisableAt && !_isExhausted)
            {
                // With the default of 3, the fourth consecutive slow check disables checking.
                var attempts = Interlocked.Increment(ref _slowAttempts);
                if (attempts > MaxDisableAtAttempts)
                {
                    _isDisabled = true;
                    _log.Warning("Disabling free space checking due to inefficient filesystem behavior");
                    // Sneaky hack so that the message is still logged in the unlikely case that this
                    // is resolved...
                    _warningIssued = false;
                }

                // A slow check skips the exhaustion test, although _available has already been
                // updated.
                return;
            }

            _slowAttempts = 0;

            // Equal counts as exhausted: a 1,000,000-byte minimum with 1,000,000 bytes free sets
            // the flag. The error is logged on entering the state, debug messages while it lasts,
            // and an information message on leaving it.
            if (_available <= minimumFreeStorageSpace)
            {
                if (_isExhausted)
                {
                    _log.Debug("Storage is still exhausted at {AvailableBytes} bytes", _available);
                }
                else
                {
                    _log.Error("Free space has fallen below the limit of {LimitBytes} to {AvailableBytes}, events will no longer be accepted", minimumFreeStorageSpace, _available);
                    _isExhausted = true;
                }
            }
            else
            {
                if (_isExhausted)
                {
                    _log.Information("Free space of {AvailableBytes} is now available, events will be accepted", _available);
                    _isExhausted = false;
                }
            }
        }

        public bool IsEnabled => !_isDisabled;

        /// <summary>
        /// Always false once checking is disabled, whatever _isExhausted holds.
        /// </summary>
        public bool IsExhausted => !_isDisabled && _isExhausted;

        public long? SpaceRemainingBytes => _isDisabled ? null : Interlocked.Read(ref _available);

        void IDiagnosticReporter.Report(DiagnosticReport report)
        {
            using var data = report.BeginDataSection("Storage");

            data.WriteData("Allow Free Space Checking", IsEnabled);
            
            // With checking disabled, only the flag is written.
            if (_isDisabled)
                return;

            // Size of the directory that contains the data file.
            var directory = _disk.GetDirectorySizeOnDisk(Path.GetDirectoryName(_checkPath()));
            data.WriteData("Stream Data (bytes)", directory);

            data.WriteData("Space Remaining (bytes)", SpaceRemainingBytes);
            data.WriteData("Below Limit", IsExhausted);
        }

        int IDiagnosticReporter.Order => 16;
    }
}
