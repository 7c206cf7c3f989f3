/*
 * Stores a span of UTC days as start and end ticks. Create, InclusiveOf and InclusiveOfEnd snap
 * their bounds to midnight, and Previous and Next step one day. Ordering compares start first,
 * then end. Empty is the default value and prints as (empty).
 */
using System;
using Flare.Time;

namespace Flare.Storage.Extents
{
    /// <summary>
    /// A range of whole UTC days, [StartUtc, EndUtc), held by one extent.
    /// </summary>
    public readonly struct ExtentRange : IEquatable<ExtentRange>, IComparable<ExtentRange>
    {
        public static readonly ExtentRange Empty = default;

        /// <summary>
        /// Only raw ticks are kept; StartUtc and EndUtc restore the Utc kind whatever kind the
        /// inputs had.
        /// </summary>
        readonly long _startTicks, _endTicks;

        ExtentRange(DateTime startUtc, DateTime endUtc)
        {
            _startTicks = startUtc.Ticks;
            _endTicks = endUtc.Ticks;
        }

        public DateTime StartUtc => new DateTime(_startTicks, DateTimeKind.Utc);
        public DateTime EndUtc => new DateTime(_endTicks, DateTimeKind.Utc);

        public static ExtentRange Create(DateTime startUtc, DateTime endUtc)
        {
            if (endUtc <= startUtc) throw new ArgumentException("An extent range must end after it starts.");
            // The check runs before truncation. Day 3 06:00 to day 5 12:00 gives days 3 to 5: the
            // end's time of day is dropped, not rounded up.
            return new ExtentRange(startUtc.Date, endUtc.Date);
        }

        /// <summary>
        /// A one-day extent from the timestamp's midnight to the next midnight.
        /// </summary>
        public static ExtentRange InclusiveOf(DateTime utcTimestamp) =>
            new ExtentRange(utcTimestamp.Date, utcTimestamp.Date.AddDays(1));

        /// <summary>
        /// Uses the segment's start, so the extent covers the same UTC day as the segment.
        /// </summary>
        public static ExtentRange InclusiveOf(SegmentRange segment) => InclusiveOf(segment.StartUtc);

        /// <summary>
        /// The extent holding the instant just before the exclusive end <paramref name="endUtc"/>.
        /// </summary>
        public static ExtentRange InclusiveOfEnd(DateTime endUtc) => InclusiveOf(endUtc.AddTicks(-1));

        /// <summary>
        /// The new range ends at the current start and is one day long, even when the current range
        /// spans several days.
        /// </summary>
        public ExtentRange Previous() => new ExtentRange(StartUtc.AddDays(-1), StartUtc);

        /// <summary>
        /// The new range starts at the current end and is one day long, whatever the current
        /// length.
        /// </summary>
        public ExtentRange Next() => new ExtentRange(EndUtc, EndUtc.AddDays(1));

        public int CompareTo(ExtentRange other)
        {
            // Start decides the order and end breaks ties, which agrees with Equals comparing both
            // ticks.
            var c = _startTicks.CompareTo(other._startTicks);
            return c != 0 ? c : _endTicks.CompareTo(other._endTicks);
        }

        public bool Equals(ExtentRange other) => _startTicks == other._startTicks && _endTicks == other._endTicks;
        public override bool Equals(object? obj) => obj is ExtentRange other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_startTicks, _endTicks);
        public static bool operator ==(ExtentRange lhs, ExtentRange rhs) => lhs.Equals(rhs);
        public static bool operator !=(ExtentRange lhs, ExtentRange rhs) => !lhs.Equals(rhs);
        public static bool operator <(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) < 0;
        public static bool operator >(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) > 0;
        public static bool operator <=(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) <= 0;
        public static bool operator >=(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) >= 0;

        /// <summary>
        /// Anything other than Empty prints as start_end dates, with the end exclusive.
        /// </summary>
        public override string ToString() => this == Empty ? "(empty)" : $"{StartUtc:yyyy-MM-dd}_{EndUtc:yyyy-MM-dd}";
    }
}
