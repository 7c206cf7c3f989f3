/*
 * Wraps a LastMinuteCounter and a LastDayHistogram behind one lock and feeds both from the same
 * IClock: monotonic time for the minute window and UTC time for the day histogram. Clock readings
 * are taken before the lock, and each update or read then happens under it, so both counters see
 * every Measure together. None uses a clock fixed at the maximum times, so its windows never
 * slide.
 */
using Flare.Time;
using System;

namespace Flare.Diagnostics.Counters
{
    /// <summary>
    /// Maintains a 1 minute frequency measurement and a 1 day frequency histogram.
    /// </summary>
    public class RateCounter
    {
        private readonly object _sync = new object();

        private readonly IClock _clock;
        private readonly LastMinuteCounter _lastMinute;
        private readonly LastDayHistogram _lastDay;

        public static RateCounter Empty() => new();

        public RateCounter(IClock clock = default)
        {
            // A null clock falls back to SystemClock.Instance, which Empty() relies on.
            _clock = clock ?? SystemClock.Instance;
            _lastMinute = new(_clock.MonotonicNow);
            _lastDay = new(_clock.UtcNow);
        }

        public void Measure(long count)
        {
            var now = _clock.MonotonicNow;
            var date = _clock.UtcNow;

            lock (_sync)
            {
                _lastMinute.Measure(now, count);
                _lastDay.Measure(date, count);
            }
        }

        [Obsolete]
        public int RatePerMinute => (int)LongRatePerMinute;

        public long LongRatePerMinute
        {
            get
            {
                var now = _clock.MonotonicNow;

                lock (_sync)
                {
                    return _lastMinute.GetLongRatePerMinute(now);
                }
            }
        }

        public RateHistogram GetLastDayHistogram()
        {
            var now = _clock.UtcNow;

            lock (_sync)
            {
                return _lastDay.GetLastDayHistogram(now);
            }
        }

        public static RateCounter None { get; } = new(new StoppedClock());

    }

    /// <summary>
    /// Snapshot of the day histogram: Measurements[i] covers the interval starting at MeasuredFrom
    /// plus i intervals. A null array is rejected.
    /// </summary>
    public class RateHistogram
    {
        public DateTime MeasuredFrom { get; }

        public TimeSpan MeasurementInterval { get; }

        public long[] Measurements { get; }

        public RateHistogram(DateTime measuredFrom, TimeSpan measurementInterval, long[] measurements)
        {
            MeasuredFrom = measuredFrom;
            MeasurementInterval = measurementInterval;
            Measurements = measurements ?? throw new ArgumentNullException(nameof(measurements));
        }
    }

    class StoppedClock : IClock
    {
        public MonotonicTime MonotonicNow { get; } = MonotonicTime.FromTimeSinceEpoch(TimeSpan.MaxValue);

        public DateTime UtcNow => DateTime.MaxValue;

        public void Sleep(int milliseconds)
        {
            // Sleep is unsupported on this clock; the counters shown here never call it.
            throw new NotSupportedException();
        }
    }
}
