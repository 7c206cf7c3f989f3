using System;

namespace Flare.Time
{
    /// <summary>
    /// Represents a monotonically incrementing time value with 100-nanosecond tick granularity.
    /// </summary>
    public readonly struct MonotonicTime
    {
        /// <summary>
        /// Counts in 100-nanosecond ticks, so 10,000,000 ticks is one second. The epoch is
        /// unspecified, so only values from the same source can be compared.
        /// </summary>
        private readonly TimeSpan _timeSpan;

        /// <summary>
        /// The number of <see cref="MonotonicTime"/> ticks to represent elapsed time of one second
        /// </summary>
        public const long TicksPerSecond = TimeSpan.TicksPerSecond;

        private MonotonicTime(TimeSpan timeSpan)
        {
            _timeSpan = timeSpan;
        }

        /// <summary>
        /// Creates a monotonically incrementing time value from the time expressed as the elapsed time since an unspecified time.
        /// </summary>
        public static MonotonicTime FromTimeSinceEpoch(TimeSpan timeSpan)
        {
            return new(timeSpan);
        }

        /// <summary>
        /// Creates a monotonically incrementing time value from the time expressed as the number of ticks elapsed since an unspecified time.
        /// </summary>
        public static MonotonicTime FromTicksSinceEpoch(long ticks)
        {
            return new(TimeSpan.FromTicks(ticks));
        }

        public long Ticks => _timeSpan.Ticks;

        public double TotalSeconds => _timeSpan.TotalSeconds;

        public TimeSpan AsTimeSinceEpoch()
        {
            return _timeSpan;
        }

        /// <summary>
        /// TimeSpan.Add throws OverflowException if the sum leaves the TimeSpan range.
        /// </summary>
        public MonotonicTime Add(TimeSpan timeSpan)
        {
            return new(_timeSpan.Add(timeSpan));
        }
    }
}
