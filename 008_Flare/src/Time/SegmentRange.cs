/*
 * Stores a day as its midnight start ticks and derives the end as one day later, so every segment
 * is exactly one day long. Factories snap a timestamp to its midnight, and Next and Previous move
 * one day. Equality, ordering and hashing use only the start ticks.
 */
using System;

namespace Flare.Time
{
    /// <summary>
    /// One UTC day, [StartUtc, EndUtc), the unit in which events are cached.
    /// </summary>
    public readonly struct SegmentRange : IEquatable<SegmentRange>, IComparable<SegmentRange>
    {
        public static readonly SegmentRange Empty = default;

        /// <summary>
        /// The single field is the start; EndUtc is always computed from it.
        /// </summary>
        readonly long _startTicks;

        SegmentRange(DateTime startUtc)
        {
            _startTicks = startUtc.Ticks;
        }

        public DateTime StartUtc => new DateTime(_startTicks, DateTimeKind.Utc);
        public DateTime EndUtc => StartUtc.AddDays(1);

        /// <summary>
        /// Date drops the time of day: 23:59 stays in that day, and 00:00 begins the next one.
        /// </summary>
        public static SegmentRange InclusiveOf(DateTime utcTimestamp) => new SegmentRange(utcTimestamp.Date);

        /// <summary>
        /// The segment holding the instant just before the exclusive end <paramref name="endUtc"/>.
        /// </summary>
        public static SegmentRange InclusiveOfEnd(DateTime endUtc) => InclusiveOf(endUtc.AddTicks(-1));

        /// <summary>
        /// Same as InclusiveOfEnd. Because one tick is subtracted first, an end of exactly midnight
        /// gives the previous day, while an end of 00:01 gives that same day.
        /// </summary>
        public static SegmentRange EndingAt(DateTime endUtc) => InclusiveOfEnd(endUtc);

        public SegmentRange Next() => new SegmentRange(EndUtc);
        public SegmentRange Previous() => new SegmentRange(StartUtc.AddDays(-1));

        /// <summary>
        /// Gives the day as a DateTimeRange, the form DateTimeRangeBounds.Over takes for clipping.
        /// </summary>
        public DateTimeRange ToDateTimeRange() => new DateTimeRange(StartUtc, EndUtc);

        public int CompareTo(SegmentRange other) => _startTicks.CompareTo(other._startTicks);
        public bool Equals(SegmentRange other) => _startTicks == other._startTicks;
        public override bool Equals(object? obj) => obj is SegmentRange other && Equals(other);
        public override int GetHashCode() => _startTicks.GetHashCode();
        public static bool operator ==(SegmentRange lhs, SegmentRange rhs) => lhs.Equals(rhs);
        public static bool operator !=(SegmentRange lhs, SegmentRange rhs) => !lhs.Equals(rhs);
        public static bool operator <(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks < rhs._startTicks;
        public static bool operator >(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks > rhs._startTicks;
        public static bool operator <=(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks <= rhs._startTicks;
        public static bool operator >=(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks >= rhs._startTicks;

        /// <summary>
        /// Prints only the start date, since that one date names the whole day the segment covers.
        /// </summary>
        public override string ToString() => StartUtc.ToString("yyyy-MM-dd");
    }
}
