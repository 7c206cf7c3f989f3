/*
 * Pairs an event list with a statistics part; both start null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Events {
    public class ResultSetPart {
        public List<EventEntity> Events { get; set; }

        public StatisticsPart Statistics { get; set; }
    }
}
