/*
 * Holds a requested date range and a full date range, two intervals in seconds as unsigned ints,
 * and the resulting rowset.
 */
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Diagnostics.Storage {
    public class StorageConsumptionPart {
        public DateTimeRangePart Range { get; set; }

        public DateTimeRangePart FullRange { get; set; }

        public uint IntervalSeconds { get; set; }

        public uint TickIntervalSeconds { get; set; }

        public RowsetPart Results { get; set; }
    }
}
