/*
 * Keeps a flag saying whether the event store's free disk space has dropped to or below the
 * configured minimum. Update reads the current limit and the remaining bytes each time. It logs
 * only on a change of state: an error when space first runs out and information when it comes
 * back. While space stays exhausted it logs debug only. The constructor calls Update once, so
 * IsExhausted is already set before any scheduled check runs.
 */
using Seq.Server.Features.Settings;
using Seq.Storage.Events;
using System;

namespace Seq.Server.Features.Monitoring
{
    public class StorageTracker
    {
        readonly SystemSettings _settings;
        readonly IRawStorage _eventStore;
        readonly Serilog.ILogger _log = Serilog.Log.ForContext<StorageTracker>();
        /// <summary>
        /// Marked volatile so that reads through IsExhausted on other threads see the latest value
        /// written by Update.
        /// </summary>
        volatile bool _isExhausted;

        public StorageTracker(SystemSettings settings, IRawStorage eventStore)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (eventStore == null) throw new ArgumentNullException("eventStore");

            _settings = settings;
            _eventStore = eventStore;
            
            Update();
        }

        public void Update()
        {
            var limit = _settings.Current.MinimumFreeStorageSpace;
            var remaining = _eventStore.GetDiskMetrics().SpaceRemainingBytes;

            // Equality counts as exhausted. For example, with a limit of 1000 bytes and exactly
            // 1000 remaining, the flag is set.
            if (remaining <= limit)
            {
                if (_isExhausted)
                {
                    _log.Debug("Storage is still exhausted at {AvailableBytes} bytes", remaining);
                }
                else
                {
                    _log.Error("Free space has fallen below the limit of {LimitBytes} to {AvailableBytes}, events will no longer be accepted", limit, remaining);
                    _isExhausted = true;
                }
            }
            else
            {
                if (_isExhausted)
                {
                    _log.Information("Free space of {AvailableBytes} is now available, events will be accepted", remaining);
                    _isExhausted = false;
                }
            }
        }

        public bool IsExhausted => _isExhausted;
    }
}
