using System;
using Flare.Expressions;
using Flare.Indexes.Expressions;
using Flare.Time;

namespace Flare.Events
{
    /// <summary>
    /// A read or delete request over the event stream: time bounds, direction, resume keys, filter
    /// and scan limits.
    /// </summary>
    public struct EventStoreRange
    {
        public DateTimeRangeBounds Bounds { get; set; }
        public TraversalDirection Direction { get; set; }

        /// <summary>
        /// StartFromKey includes the given key, while StartAfterKey resumes just past it.
        /// </summary>
        public Guid? StartFromKey { get; set; }
        public Guid? StartAfterKey { get; set; }

        public FilterPlanPredicate? Filter { get; set; }
        public IndexExpression? IndexExpression { get; set; }
        public ulong? MaximumToScan { get; set; }
        public ulong? ShortCircuitAfter { get; set; }
    }
}
