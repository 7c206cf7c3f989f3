/*
 * Holds two per-minute integer counts, one for dispatched events and one for failed events.
 */
namespace Seq.Api.Model.AppInstances {
    public class AppInstanceOutputMetricsPart {
        public int DispatchedEventsPerMinute { get; set; }

        public int FailedEventsPerMinute { get; set; }
    }
}
