/*
 * ExtentRange is a value made of start and end ticks, ordered by start and then by end. It is
 * built either from explicit bounds or from the UTC day that holds a timestamp or a segment.
 */
using System;

namespace Seq.Storage.Events.Extents
{
    /// <summary>
    /// The days one extent file holds, from a UTC midnight to an exclusive end; new extents hold
    /// a single day.
    /// </summary>
    public struct ExtentRange : IEquatable<ExtentRange>, IComparable<ExtentRange>
    {
        /// <summary>
        /// The default value has zero for both ticks, and Create can never produce it, because
        /// Create requires the end to come after the start.
        /// </summary>
        public static readonly ExtentRange Empty = default(ExtentRange);

        /// <summary>
        /// The range is stored as raw ticks, so equality and hashing compare numbers; the
        /// properties rebuild Utc-kind DateTimes whatever kind was passed in.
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
            // Equal bounds are rejected too, so every range that Create builds spans at least one
            // tick.
            if (endUtc <= startUtc) throw new ArgumentException("An extent must end after it starts.");
            return new ExtentRange(startUtc, endUtc);
        }

        /// <summary>
        /// Date truncates to midnight, so a timestamp at 17:30 gives that day's midnight through
        /// the next midnight.
        /// </summary>
        public static ExtentRange InclusiveOf(DateTime utcTimestamp) => new ExtentRange(utcTimestamp.Date, utcTimestamp.Date.AddDays(1));

        public static ExtentRange InclusiveOf(SegmentRange segment) => InclusiveOf(segment.StartUtc);

        /// <summary>
        /// Stepping back one tick makes an exclusive end that falls exactly at midnight select the
        /// day before it, not the day that starts there.
        /// </summary>
        public static ExtentRange InclusiveOfEnd(DateTime endUtc) => InclusiveOf(endUtc.AddTicks(-1));

        /// <summary>
        /// The range of the same length just before this one.
        /// </summary>
        public ExtentRange Previous() => new ExtentRange(StartUtc - (EndUtc - StartUtc), StartUtc);

        public int CompareTo(ExtentRange other)
        {
            // The start decides the order and the end breaks ties, so of two ranges with the same
            // start the shorter one sorts first.
            var byStart = _startTicks.CompareTo(other._startTicks);
            return byStart != 0 ? byStart : _endTicks.CompareTo(other._endTicks);
        }

        public bool Equals(ExtentRange other) => _startTicks == other._startTicks && _endTicks == other._endTicks;
        public override bool Equals(object obj) => obj is ExtentRange other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_startTicks, _endTicks);

        public static bool operator ==(ExtentRange lhs, ExtentRange rhs) => lhs.Equals(rhs);
        public static bool operator !=(ExtentRange lhs, ExtentRange rhs) => !lhs.Equals(rhs);
        public static bool operator <=(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) <= 0;
        public static bool operator >=(ExtentRange lhs, ExtentRange rhs) => lhs.CompareTo(rhs) >= 0;

        /// <summary>
        /// Shows the start date and end date joined by an underscore, so a one-day range shows two
        /// consecutive dates.
        /// </summary>
        public override string ToString() => StartUtc.ToString("yyyy-MM-dd") + "_" + EndUtc.ToString("yyyy-MM-dd");
    }
}
