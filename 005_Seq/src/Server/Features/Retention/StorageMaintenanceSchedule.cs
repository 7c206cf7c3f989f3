/*
 * Decides when storage maintenance may run: once 9 minutes 40 seconds of monotonic time have
 * passed, or 512 MiB more data has been ingested, since the last run or since construction. A
 * successful TryBeginMaintenance resets both thresholds from the current time and ingest count,
 * and the check and reset are done together under a lock.
 */
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Time;
using SerilogTracing;

namespace Seq.Server.Features.Retention;

class StorageMaintenanceSchedule
{
    static TimeSpan MaximumInterval => TimeSpan.FromMinutes(9) + TimeSpan.FromSeconds(40);
    
    static long MaximumIngest => 512L * 1024 * 1024;

    readonly Lock _lock = new();
    readonly IClock _clock;
    readonly StoredInt64MetricValue _ingestedData;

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
            if (now >= _deadline || ingested >= _ingestLimit)
            {
                _deadline = now.Add(MaximumInterval);
                _ingestLimit = ingested + MaximumIngest;
                return true;
            }

            return false;
        }
    }
}
