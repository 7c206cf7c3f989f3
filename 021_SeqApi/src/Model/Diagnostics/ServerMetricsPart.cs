/*
 * Holds a snapshot of server metrics: remaining disk bytes, indexing and write times as TimeSpans,
 * per-minute input and query counts, the thread count and the uptime.
 */
using System;

namespace Seq.Api.Model.Diagnostics {
    public class ServerMetricsPart {
        /// <summary>
        /// Nullable, so an unknown remaining size stays null instead of reading as 0 bytes.
        /// </summary>
        public long? EventStoreDiskRemainingBytes { get; set; }

        public TimeSpan EventStoreIndexingTimeLastDay { get; set; }

        public TimeSpan EventStoreWriteTimeLastMinute { get; set; }

        public int InputArrivedEventsPerMinute { get; set; }

        public int InputIngestedEventsPerMinute { get; set; }

        public int InputIngestedBytesPerMinute { get; set; }

        public int InvalidPayloadsPerMinute { get; set; }

        public int HttpUnauthorizedPayloadsPerMinute { get; set; }

        public int QueriesPerMinute { get; set; }

        public int ProcessThreads { get; set; }

        public TimeSpan ProcessUptime { get; set; }
    }
}
