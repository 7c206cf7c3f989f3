using System;
using System.Collections.Generic;
using Flare.Diagnostics.Memory;
using Flare.Time;

namespace Flare.Events
{
    /// <summary>
    /// A snapshot of the event store's cache and storage state, filled in by the parts that own
    /// each figure.
    /// </summary>
    public class EventStoreMetrics
    {
        public IReadOnlyDictionary<string, ulong> NativeStorageMetrics { get; set; } = new Dictionary<string, ulong>();
        public DateTime? FirstExtentRangeStartUtc { get; set; }
        public DateTime? LastExtentRangeEndUtc { get; set; }
        public DateTimeRange? CacheRange { get; set; }
        public double DaysCached { get; set; }
        public long EventsCached { get; set; }
        public bool IsWarmingUp { get; set; }
        public MemoryThresholds? MemoryThresholds { get; set; }
    }
}
