/*
 * Holds a nullable minimum accepted level; null leaves the level unset.
 */
using Seq.Api.Model.LogEvents;

namespace Seq.Api.Model.Events {
    public class EventInputResultPart {
        public LogEventLevel? MinimumLevelAccepted { get; set; }
    }
}
