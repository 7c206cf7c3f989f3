using System;
using Flare;
using Seq.Engine.Events;
using Seq.Engine.Time;

namespace Seq.Engine.Storage;

/// <summary>
/// A static class containing conversion mechanisms from values to/from their Flare parts.
/// </summary>
public static class FlareConvert {

    public static Key ToKey(DateTime timestamp, ulong arrivalOrder = 0UL) => new(
        (ulong)timestamp.Ticks, arrivalOrder
    );

    public static void FromKey(Key key, out DateTime timestamp, out ulong arrivalOrder) {
        // Timestamps come back as Utc from their tick count, so keys must be built from UTC times.
        timestamp = new DateTime((long)key.Big, DateTimeKind.Utc);
        arrivalOrder = key.Little;
    }

    // Note: Assumes that keys are stored as a timestamp first and arrival order second.
    public static DateTime TimestampFromTicks(long ticks) => new(ticks, DateTimeKind.Utc);
    public static DateTime TimestampFromKey(Key key) => TimestampFromTicks((long)key.Big);

    public static (Bound, Bound) ToKeyBounds(this DateTimeRangeBounds dateTimeRangeBounds, TraversalDirection direction = TraversalDirection.Forward,
        Key? startFromKey = null, Key? startAfterKey = null) {
        
        if (startAfterKey.HasValue && startFromKey.HasValue) {
            throw new ArgumentException("`StartAfterKey` cannot be specified alongside `StartFromKey`");
        }

        Bound keyLowerBound = default;
        Bound keyUpperBound = default;

        // if we have a time-based storage cut-off point in this query, we're
        // applying the time boundaries first. Unlike the range start, the range end
        // is kept exclusive here.
        if (dateTimeRangeBounds.Start is {} dateTimeLowerBound)
            keyLowerBound = TimestampBoundToKeyBound(BoundType.Inclusive, isLowerBound: true, dateTimeLowerBound);
        
        if (dateTimeRangeBounds.End is {} dateTimeUpperBound)
            keyUpperBound = TimestampBoundToKeyBound(BoundType.Exclusive, isLowerBound: false, dateTimeUpperBound);

        // Only one of the two can be set, as checked above; startAfterKey makes the bound
        // exclusive.
        var keyToStartFrom = startAfterKey ?? startFromKey;

        if (keyToStartFrom != null) {
            FromKey(keyToStartFrom.Value, out var trueKeyStartingPoint, out var arrivalOrder);

            // Both time-based boundaries and start key boundaries are applied over the
            // same high-precision timestamp. The key is a more precise boundary determinator.
            // This is why the key bounds can cut out what the time bounds included.
            if (direction == TraversalDirection.Forward
                && (!dateTimeRangeBounds.Start.HasValue || trueKeyStartingPoint >= dateTimeRangeBounds.Start.Value)) {
                
                keyLowerBound = TimestampBoundToKeyBound(
                    startFromKey.HasValue
                        ? BoundType.Inclusive
                        : BoundType.Exclusive,
                    true,
                    trueKeyStartingPoint,
                    arrivalOrder
                );
            }
            else if (direction == TraversalDirection.Backward
                && (!dateTimeRangeBounds.End.HasValue || trueKeyStartingPoint <= dateTimeRangeBounds.End.Value)) {

                keyUpperBound = TimestampBoundToKeyBound(
                    startFromKey.HasValue
                        ? BoundType.Inclusive
                        : BoundType.Exclusive,
                    false,
                    trueKeyStartingPoint,
                    arrivalOrder
                );
            }
        }

        return new(keyLowerBound, keyUpperBound);
    }


    static Bound TimestampBoundToKeyBound(BoundType boundType, bool isLowerBound, DateTime timestamp,
        ulong? arrivalOrder = null) {

        if (arrivalOrder.HasValue) {
            return new(boundType, ToKey(timestamp, arrivalOrder.Value));
        }

        // a bare timestamp covers every arrival order within its tick, so an exclusive
        // lower bound or an inclusive upper bound moves to the start of the next tick.
        if (isLowerBound && boundType == BoundType.Exclusive) {
            // Example: "after 10:00:00.0000000" becomes inclusive from the next tick with arrival
            // order 0, so every event at the 10:00 tick is skipped.
            return new(BoundType.Inclusive, ToKey(timestamp.AddTicks(1)));
        }

        if (!isLowerBound && boundType == BoundType.Inclusive) {
            return new(BoundType.Exclusive, ToKey(timestamp.AddTicks(1)));
        }

        return new(boundType, ToKey(timestamp));
    }
}
