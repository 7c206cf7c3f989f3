/*
 * Holds the elapsed time, the scanned count, a status, the last-read event id and timestamp as
 * strings, and a flag for uncached segments.
 */
using System;

namespace Seq.Api.Model.Events {
    public class StatisticsPart {
        public TimeSpan Elapsed { get; set; }

        public ulong ScannedEventCount { get; set; }

        /// <summary>
        /// Defaults to Other when not set.
        /// </summary>
        public ResultSetStatus Status { get; set; }

        public string LastReadEventId { get; set; }

        public string LastReadEventTimestamp { get; set; }

        public bool UncachedSegmentsScanned { get; set; }
    }
}
