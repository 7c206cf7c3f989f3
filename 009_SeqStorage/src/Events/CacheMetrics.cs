/*
 * Holds the segment cache's reported coverage: days recorded and cached, events cached, first and
 * last segment dates, and whether it is still warming up.
 */
using System;

namespace Seq.Storage.Events
{
    public class CacheMetrics
    {
        public double DaysRecorded { get; set; }
        public double DaysCached { get; set; }
        public int EventsCached { get; set; }
        public DateTime? FirstSegmentDateUtc { get; set; }
        public DateTime? LastSegmentDateUtc { get; set; }
        public bool IsWarmingUp { get; set; }
    }
}
