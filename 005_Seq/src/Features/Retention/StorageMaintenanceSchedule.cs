/*
 * Decides when storage maintenance is due. TryBeginMaintenance returns true once 9 minutes 40
 * seconds of monotonic time have passed, or the ingested-data metric has grown by 536,870,912
 * since the last start or construction. On true it resets both thresholds from the current
 * readings. The lock makes the check and the reset one step, so concurrent callers cannot both
 * start.
 */
using System;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Time;

namespace Seq.Features.Retention;

class StorageMaintenanceSchedule
{
    static TimeSpan MaximumInterval => TimeSpan.FromMinutes(9) + TimeSpan.FromSeconds(40);
    static long MaximumIngest => 512 * 1024 * 1024;

    readonly IClock _clock;
    readonly StoredInt64MetricValue _ingestedData;
    readonly object _lock = new();
    Instant _deadline;
    long _ingestLimit;

    public StorageMaintenanceSchedule(IClock clock, StoredInt64MetricValue ingestedData)
    {
        _clock = clock;
        _ingestedData = ingestedData;
        _deadline = clock.MonotonicNow.Add(MaximumInterval);
        _ingestLimit = ingestedData.Value + MaximumIngest;
    }

    public bool TryBeginMaintenance()
    {
        var now = _clock.MonotonicNow;
        var ingested = _ingestedData.Value;

        lock (_lock)
        {
            if (now < _deadline && ingested < _ingestLimit)
            {
                return false;
            }

            _deadline = now.Add(MaximumInterval);
            _ingestLimit = ingested + MaximumIngest;
            return true;
        }
    }
}
