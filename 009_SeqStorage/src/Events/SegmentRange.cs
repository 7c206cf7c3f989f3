/*
 * SegmentRange identifies a UTC day by its start ticks alone. Its end is always one day later, and
 * Next and Previous step one whole day. Equality, ordering, hashing and every comparison operator
 * use only the start ticks.
 */
using System;

namespace Seq.Storage.Events
{
    /// <summary>
    /// One UTC day of events, the unit the cache loads and drops.
    /// </summary>
    public struct SegmentRange : IEquatable<SegmentRange>, IComparable<SegmentRange>
    {
        /// <summary>
        /// Only the start is stored, so two segments are equal exactly when they start at the same
        /// tick.
        /// </summary>
        readonly long _startTicks;

        SegmentRange(DateTime startUtc)
        {
            _startTicks = startUtc.Ticks;
        }

        public DateTime StartUtc => new DateTime(_startTicks, DateTimeKind.Utc);
        public DateTime EndUtc => StartUtc.AddDays(1);

        /// <summary>
        /// Any timestamp from midnight up to the tick before the next midnight maps to that day's
        /// segment.
        /// </summary>
        public static SegmentRange InclusiveOf(DateTime utcTimestamp) => new SegmentRange(utcTimestamp.Date);

        /// <summary>
        /// The segment holding the last instant before an exclusive end.
        /// </summary>
        public static SegmentRange InclusiveOfEnd(DateTime endUtc) => InclusiveOf(endUtc.AddTicks(-1));

        /// <summary>
        /// Another name for InclusiveOfEnd, so an end at exactly midnight gives the previous day.
        /// </summary>
        public static SegmentRange EndingAt(DateTime endUtc) => InclusiveOfEnd(endUtc);

        public SegmentRange Next() => new SegmentRange(EndUtc);
        public SegmentRange Previous() => new SegmentRange(StartUtc.AddDays(-1));

        public int CompareTo(SegmentRange other) => _startTicks.CompareTo(other._startTicks);
        public bool Equals(SegmentRange other) => _startTicks == other._startTicks;
        public override bool Equals(object obj) => obj is SegmentRange other && Equals(other);
        public override int GetHashCode() => _startTicks.GetHashCode();

        public static bool operator ==(SegmentRange lhs, SegmentRange rhs) => lhs.Equals(rhs);
        public static bool operator !=(SegmentRange lhs, SegmentRange rhs) => !lhs.Equals(rhs);
        public static bool operator <(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks < rhs._startTicks;
        public static bool operator >(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks > rhs._startTicks;
        public static bool operator <=(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks <= rhs._startTicks;
        public static bool operator >=(SegmentRange lhs, SegmentRange rhs) => lhs._startTicks >= rhs._startTicks;

        /// <summary>
        /// Prints only the start date, since the end follows from it.
        /// </summary>
        public override string ToString() => StartUtc.ToString("yyyy-MM-dd");
    }
}
