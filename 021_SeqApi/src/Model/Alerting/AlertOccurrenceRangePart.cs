/*
 * Wraps only the time range an alert occurrence was detected over.
 */
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Alerting {
    public class AlertOccurrenceRangePart {
        public DateTimeRangePart DetectedOverRange { get; set; }
    }
}
