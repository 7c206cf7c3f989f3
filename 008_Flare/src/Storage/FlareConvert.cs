/*
 * Converts managed event-store query inputs into Flare.Native types: traversal directions become
 * orderings, timestamps become keys made of two 64-bit halves, and event ranges become native
 * lower and upper key bounds. ToReadRange and ToKeyBounds use the same bound logic: a date range
 * start becomes an inclusive bound, its end an exclusive bound, and an optional resume key can
 * then tighten the bound on the side where traversal begins. ToQuery combines such bounds with a
 * projection and the current time into a native Query. FromUniqueTimestamp reverses ToKey, and
 * FromBookmark accepts only keys whose low half is zero.
 */
using System;
using Flare.Events;
using Flare.Indexes.Expressions;
using Flare.Native;
using Flare.Queries.Formatting;
using Flare.Time;
using Range = Flare.Native.Range;

namespace Flare.Storage
{
    using Bound = Flare.Native.Bound;
    using BoundType = Flare.Native.BoundType;
    using Key = Flare.Native.Key;
    using Ordering = Flare.Native.Ordering;
    using Range = Flare.Native.Range;

    /// <summary>
    /// Flare managed-to-native interface data type conversion utilities.
    /// </summary>
    internal static class FlareConvert
    {
        /// <summary>
        /// Every value other than Forward maps to Backward.
        /// </summary>
        public static Ordering ToOrdering(TraversalDirection direction)
        {
            return direction switch
            {
                TraversalDirection.Forward => Ordering.Forward,
                _ => Ordering.Backward
            };
        }

        public static Range ToReadRange(EventStoreRange range)
        {
            // A range may name at most one resume key, because the key's kind decides whether the
            // resumed bound is inclusive or exclusive.
            if (range.StartAfterKey != null && range.StartFromKey != null)
            {
                throw new ArgumentException(
                    "`StartAfterKey` cannot be specified alongside `StartFromKey`");
            }

            // Both sides start unbounded and are narrowed only by the date bounds or the resume
            // key below.
            var lowerKeyBound = default(Bound);
            var upperKeyBound = default(Bound);
            if (range.Bounds.Start != null)
            {
                lowerKeyBound =
                    new(BoundType.Inclusive, ToKey(range.Bounds.Start.Value));
            }

            if (range.Bounds.End != null)
            {
                upperKeyBound =
                    new(BoundType.Exclusive, ToKey(range.Bounds.End.Value));
            }

            // Whichever resume key is present gives the position, and the key's kind is tested
            // again when the bound type is chosen.
            var startAfterOrFrom = range.StartAfterKey ?? range.StartFromKey;
            if (startAfterOrFrom != null)
            {
                StorageEvent.UnpackKey(startAfterOrFrom.Value,
                    out var timestamp, out var arrivalOrder);

                // Going forward, the resume key replaces the lower bound unless it falls before
                // the range start, in which case the inclusive start stays. For example, with a
                // start at tick T and StartAfterKey at (T, 5), the lower bound becomes Exclusive
                // (T, 5), which skips arrivals 0 through 5 at tick T.
                if (range.Direction == TraversalDirection.Forward &&
                    (range.Bounds.Start == null ||
                     timestamp >= range.Bounds.Start.Value))
                {
                    lowerKeyBound = new(
                        range.StartFromKey == null
                            ? BoundType.Exclusive
                            : BoundType.Inclusive,
                        ToKey(timestamp, arrivalOrder)
                    );
                }
                else if (range.Direction == TraversalDirection.Backward &&
                         (range.Bounds.End == null ||
                          timestamp <= range.Bounds.End))
                {
                    upperKeyBound = new(
                        range.StartFromKey == null
                            ? BoundType.Exclusive
                            : BoundType.Inclusive,
                        ToKey(timestamp, arrivalOrder)
                    );
                }
            }

            // The index expression is passed in its string form, or as null when the range has
            // none.
            var indexExpression = range.IndexExpression?.ToString();
            var nativeRange =
                new Range(lowerKeyBound, upperKeyBound, indexExpression);
            return nativeRange;
        }

        /// <summary>
        /// The default arrival order of 0 gives the key for a bare instant. A negative arrival
        /// order wraps when cast to ulong, for example -1 becomes ulong.MaxValue.
        /// </summary>
        public static Key ToKey(DateTime utcTimestamp, long arrivalOrder = 0)
        {
            return new(
                (ulong) utcTimestamp.Ticks,
                (ulong) arrivalOrder
            );
        }

        /// <summary>
        /// This reads the tick count back from Big and the arrival order from Little. The result is
        /// always marked Utc, whatever kind the original DateTime had.
        /// </summary>
        public static void FromUniqueTimestamp(Key vut,
            out DateTime utcTimestamp, out long arrivalOrder)
        {
            utcTimestamp = new((long) vut.Big, DateTimeKind.Utc);
            arrivalOrder = (long) vut.Little;
        }

        public static DateTime FromBookmark(Key bookmark)
        {
            FromUniqueTimestamp(bookmark, out var timestamp, out var nonce);
            // A bookmark must carry only a timestamp, as produced by ToKey with the default
            // arrival order of 0.
            if (nonce != 0)
            {
                throw new ArgumentException(
                    "The bookmark has a nonzero low-order 64-bit value",
                    nameof(bookmark));
            }

            return timestamp;
        }

        /// <summary>
        /// This uses the same bound rules as ToReadRange but takes the parts separately and returns
        /// the bound pair without an index expression, so it can be passed to ToQuery.
        /// </summary>
        public static (Bound, Bound) ToKeyBounds(
            DateTimeRangeBounds dateTimeRangeBounds,
            TraversalDirection direction, Guid? startFromKey,
            Guid? startAfterKey)
        {
            if (startAfterKey != null && startFromKey != null)
            {
                throw new ArgumentException(
                    "`StartAfterKey` cannot be specified alongside `StartFromKey`");
            }

            // The default value for a Bound signals no bound in Flare.Native
            var lowerKeyBound = default(Bound);
            var upperKeyBound = default(Bound);

            if (dateTimeRangeBounds.Start != null)
            {
                lowerKeyBound =
                    new(BoundType.Inclusive, ToKey(dateTimeRangeBounds.Start.Value));
            }

            if (dateTimeRangeBounds.End != null)
            {
                upperKeyBound =
                    new(BoundType.Exclusive, ToKey(dateTimeRangeBounds.End.Value));
            }

            var startAfterOrFrom = startAfterKey ?? startFromKey;
            if (startAfterOrFrom != null)
            {
                StorageEvent.UnpackKey(startAfterOrFrom.Value,
                    out var timestamp, out var nonce);

                if (direction == TraversalDirection.Forward &&
                    (dateTimeRangeBounds.Start == null ||
                     timestamp >= dateTimeRangeBounds.Start.Value))
                {
                    lowerKeyBound = new(
                        startFromKey == null
                            ? BoundType.Exclusive
                            : BoundType.Inclusive,
                        ToKey(timestamp, nonce)
                    );
                }
                else if (direction == TraversalDirection.Backward &&
                         (dateTimeRangeBounds.End == null ||
                          timestamp <= dateTimeRangeBounds.End))
                {
                    upperKeyBound = new(
                        startFromKey == null
                            ? BoundType.Exclusive
                            : BoundType.Inclusive,
                        ToKey(timestamp, nonce)
                    );
                }
            }

            return (lowerKeyBound, upperKeyBound);
        }

        public static Query ToQuery(DateTime now, Bound lowerKeyBound,
            Bound upperKeyBound, TraversalDirection direction,
            ProjectionColumn[] columns,
            ProjectionPredicate predicate, IndexExpression? indexExpression)
        {
            // A null index expression passes through as a null string.
            var ie = indexExpression?.ToString();
            var projection =
                NativeQueryFormatter.ToProjection(columns, predicate);
            // The query's current time is encoded as a key with arrival order 0, and the direction
            // is mapped so that anything other than Forward runs backward.
            return new(ToKey(now), projection,
                lowerKeyBound, upperKeyBound, ToOrdering(direction), ie);
        }
    }
}
