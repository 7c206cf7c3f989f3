/*
 * Holds a start and an end DateTime set by the constructor; the order of the two is not checked.
 */
using System;

namespace Seq.Api.Model.Shared {
    public class DateTimeRangePart {
        public DateTimeRangePart(DateTime start, DateTime end) {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }
}
