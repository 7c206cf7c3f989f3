/*
 * Converts event-store read requests and timestamps into native engine keys and ranges, and
 * converts keys back. ToReadRange first builds bounds from the time range, then may tighten one
 * side with a resume key, depending on traversal direction. ToKey and FromUniqueTimestamp pack and
 * unpack a UTC tick count as the key's high part and an arrival order as its low part.
 */
using System;
using System.Linq;
using Flare.Events;
using Flare.Events.Filters;

namespace Flare.Storage.Native
{
    using Bound = Flare.Native.Bound;
    using BoundType = Flare.Native.BoundType;
    using Key = Flare.Native.Key;
    using Ordering = Flare.Native.Ordering;
    using Range = Flare.Native.Range;

    static class FlareConvert
    {
        public static Ordering ToOrdering(this TraversalDirection direction)
            => direction == TraversalDirection.Forward
                ? Ordering.Forward
                : Ordering.Backward;

        // Utilities
        //----------
        public static Range ToReadRange(this EventStoreRange range)
        {
            // Only one resume key may set where reading continues.
            if (range.StartAfterKey != null && range.StartFromKey != null)
                throw new ArgumentException(
                    "`StartAfterKey` cannot be specified alongside `StartFromKey`");

            // A default Bound leaves that side of the range open.
            var startBound  = new Bound();
            var endBound    = new Bound();
            // The time range is half-open: start inclusive, end exclusive.
            if (range.Bounds.Start.HasValue)
                startBound  = new Bound(BoundType.Inclusive, ToKey(range.Bounds.Start.Value));
            if (range.Bounds.End.HasValue)
                endBound    = new Bound(BoundType.Exclusive, ToKey(range.Bounds.End.Value));

            var boundaryKey = range.StartAfterKey ?? range.StartFromKey;
            if (boundaryKey != null)
            {
                StorageEvent.UnpackKey(boundaryKey.Value, out var ts, out var arrivalOrder);
                // The resume key replaces the bound only if it lies strictly inside it. For
                // example, reading forward from 10:00 with a key at 10:05 starts at the key, while
                // a key at 09:00 keeps the 10:00 bound. StartFromKey includes the key and
                // StartAfterKey excludes it.
                if (range.Direction == TraversalDirection.Forward &&
                    (!range.Bounds.Start.HasValue || ts > range.Bounds.Start.Value))
                    startBound = new Bound(
                        range.StartFromKey.HasValue ? BoundType.Inclusive : BoundType.Exclusive,
                        ToKey(ts, arrivalOrder));
                else if (range.Direction == TraversalDirection.Backward &&
                        (!range.Bounds.End.HasValue || ts < range.Bounds.End.Value))
                    endBound = new Bound(
                        range.StartFromKey.HasValue ? BoundType.Inclusive : BoundType.Exclusive,
                        ToKey(ts, arrivalOrder));
            }
            var indexExpression = range.IndexExpression?.ToString();
            return new Range(startBound, endBound, indexExpression);
        }
        /// <summary>
        /// Ticks and arrival order are cast to unsigned values.
        /// </summary>
        public static Key ToKey(DateTime utcTimestamp, long arrivalOrder = 0)
            => new Key((ulong) utcTimestamp.Ticks, (ulong) arrivalOrder);

        public static void FromUniqueTimestamp(
            Key           vut,
            out DateTime  utcTimestamp,
            out long      arrivalOrder)
        {
            utcTimestamp = new DateTime((long) vut.Big, DateTimeKind.Utc);
            arrivalOrder = (long) vut.Little;
        }

        public static DateTime FromBookmark(this Key bookmark)
        {
            FromUniqueTimestamp(bookmark, out var time, out var order);
            // A bookmark holds only a timestamp, so a nonzero arrival order means the key is not a
            // bookmark.
            if (order != 0)
                throw new ArgumentException(
                    "The bookmark has a nonzero low-order 64-bit value", nameof(bookmark));
            return time;
        }
    }
}
