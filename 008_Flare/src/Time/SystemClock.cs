/*
 * Supplies wall-clock UTC time from DateTime.UtcNow and monotonic time from a Stopwatch that
 * starts when the shared Instance is created. Sleep blocks the calling thread.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Flare.Time
{
    /// <summary>
    /// A simple AppDomain-wide clock.
    /// Warning: no pausing is supported.
    /// </summary>
    public class SystemClock : IClock
    {
        /// <summary>
        /// The Stopwatch's elapsed time is not affected by changes to the system clock, so
        /// MonotonicNow does not move backward the way UtcNow can.
        /// </summary>
        private readonly Stopwatch _monotonicTimeSource = Stopwatch.StartNew();

        /// <summary>
        /// With a private constructor, Instance is the only clock that can exist.
        /// </summary>
        private SystemClock()
        {
        }

        public DateTime UtcNow => DateTime.UtcNow;

        public MonotonicTime MonotonicNow
            => MonotonicTime.FromTimeSinceEpoch(_monotonicTimeSource.Elapsed);

        public void Sleep(int millisecondsTimeout)
        {
            Thread.Sleep(millisecondsTimeout);
        }

        public static SystemClock Instance { get; } = new();
    }
}
