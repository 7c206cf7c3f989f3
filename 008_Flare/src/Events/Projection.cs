using System;
using Flare.Indexes.Expressions;
using Flare.Time;

namespace Flare.Events
{
    /// <summary>
    /// A scan that yields the given columns for each event matching the predicate.
    /// </summary>
    public struct Projection
    {
        public DateTimeRangeBounds Bounds { get; set; }
        public TraversalDirection Direction { get; set; }
        public Guid? StartFromKey { get; set; }
        public Guid? StartAfterKey { get; set; }
        public IndexExpression? IndexExpression { get; set; }
        public ProjectionPredicate? Predicate { get; set; }
        public ProjectionColumn[] Columns { get; set; }
        public ulong? MaximumToScan { get; set; }
        public ulong? ShortCircuitAfter { get; set; }
    }
}
