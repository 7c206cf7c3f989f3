/*
 * Holds a start time, an interval in milliseconds and an array of long measurements.
 */
using System;

namespace Seq.Api.Model.Shared {
    public class MeasurementTimeseriesPart {
        public DateTime MeasuredFrom { get; set; }

        public ulong MeasurementIntervalMilliseconds { get; set; }

        public long[] Measurements { get; set; }
    }
}
