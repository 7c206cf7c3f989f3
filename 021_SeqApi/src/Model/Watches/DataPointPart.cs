/*
 * One long value paired with the start time of its time slice.
 */
using System;

namespace Seq.Api.Model.Watches {
    public class DataPointPart {
        public DateTime SliceStartUtc { get; set; }

        public long Value { get; set; }
    }
}
