/*
 * A null bound means no limit on that side, so Unbounded, the default, includes every timestamp.
 * Over intersects the bounds with a concrete DateTimeRange, and a non-null result always has both
 * ends set.
 */
using System;

namespace Flare.Time
{
    /// <summary>
    /// A closed-open range of UTC times, [Start, End), in which either bound may be open (null).
    /// </summary>
    public readonly struct DateTimeRangeBounds : IEquatable<DateTimeRangeBounds>
    {
        public static DateTimeRangeBounds Unbounded { get; } = default;

        public DateTimeRangeBounds(DateTime? start, DateTime? end)
        {
            Start = start;
            End = end;
        }

        public DateTime? Start { get; }
        public DateTime? End { get; }

        /// <summary>
        /// A range with an open side is never empty. Equal bounds are empty because End is
        /// exclusive.
        /// </summary>
        public bool IsEmpty => Start != null && End != null && Start.Value >= End.Value;

        public DateTimeRangeBounds WithStart(DateTime? start) => new DateTimeRangeBounds(start, End);

        public DateTimeRangeBounds WithEnd(DateTime? end) => new DateTimeRangeBounds(Start, end);

        /// <summary>
        /// Start is inclusive and End exclusive: with bounds 10:00 to 11:00, 10:00 is included and
        /// 11:00 is not.
        /// </summary>
        public bool Includes(DateTime utcTimestamp) =>
            (Start == null || utcTimestamp >= Start.Value) && (End == null || utcTimestamp < End.Value);

        /// <summary>
        /// The part of <paramref name="range"/> that lies within these bounds, or null when they
        /// do not overlap.
        /// </summary>
        public DateTimeRangeBounds? Over(DateTimeRange range)
        {
            // Takes the later of the two starts and the earlier of the two ends. Bounds 10:00 to
            // null over a range from 09:00 to 12:00 give 10:00 to 12:00.
            var start = Start == null || Start.Value < range.Start ? range.Start : Start.Value;
            var end = End == null || End.Value > range.End ? range.End : End.Value;
            // Ranges that only touch give start equal to end and so return null. For example,
            // bounds ending at 10:00 over a range starting at 10:00.
            if (start >= end)
                return null;
            return new DateTimeRangeBounds(start, end);
        }

        /// <summary>
        /// Nullable comparison: a null bound equals only another null bound.
        /// </summary>
        public bool Equals(DateTimeRangeBounds other) => Start == other.Start && End == other.End;
        public override bool Equals(object? obj) => obj is DateTimeRangeBounds other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Start, End);
        public static bool operator ==(DateTimeRangeBounds lhs, DateTimeRangeBounds rhs) => lhs.Equals(rhs);
        public static bool operator !=(DateTimeRangeBounds lhs, DateTimeRangeBounds rhs) => !lhs.Equals(rhs);

        public override string ToString() => $"{Start:o}/{End:o}";
    }
}
