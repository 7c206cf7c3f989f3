/*
 * Describes a query over stored events as a mutable struct: optional time bounds, a direction, a
 * starting key, a filter and scan limits. GetOuterBounds narrows the time bounds using the
 * timestamp packed into the starting key.
 */
namespace Seq.Storage.Events
{
    using System;

    public struct StorageRange
    {
        public DateTime? RangeStartUtc { get; set; }
        public DateTime? RangeEndUtc { get; set; }
        public Func<uint, bool> IsRelevantEventType { get; set; }
        public TraversalDirection Direction { get; set; }
        public Guid? StartFromKey { get; set; }
        public Guid? StartAfterKey { get; set; }
        public IStructuredEventFilter Filter { get; set; }
        public long? ShortCircuitAfter { get; set; }
        public long? MaximumToScan { get; set; }

        public void GetOuterBounds(out DateTime? from, out DateTime? to)
        {
            to = RangeEndUtc;
            from = RangeStartUtc;

            // When both keys are set, StartAfterKey wins.
            var anchor = StartAfterKey ?? StartFromKey;
            if (anchor != null)
            {
                var anchoredTs = StorageEvent.UnpackUtcTimestamp(anchor.Value);

                // Forward: an anchor later than the start replaces the lower bound. For example, a
                // start at T with an anchor at T+5 gives from = T+5, while an anchor before T
                // leaves from at T.
                if (Direction == TraversalDirection.Forward && (RangeStartUtc == null || anchoredTs > RangeStartUtc.Value))
                {
                    from = anchoredTs;
                } 
                else if (Direction == TraversalDirection.Backward && (RangeEndUtc == null || anchoredTs < RangeEndUtc.Value))
                {
                    // Backward: the upper bound becomes one tick past the anchor timestamp, so it
                    // still covers events at that exact tick.
                    to = anchoredTs.AddTicks(1);
                }
            }
        }
    }
}
