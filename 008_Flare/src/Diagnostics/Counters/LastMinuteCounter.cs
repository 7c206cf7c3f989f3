/*
 * Counts events over a sliding one-minute window, kept as a ring of 60 one-second buckets plus a
 * running _sum of all of them, so the per-minute rate is read without adding up the ring. Every
 * Measure or rate read first advances the ring to the current second, zeroing the buckets that
 * have aged out and subtracting them from _sum.
 */
using Flare.Time;
using Serilog;
using System;

namespace Flare.Diagnostics.Counters
{
    class LastMinuteCounter
    {
        public LastMinuteCounter(MonotonicTime now)
        {
            _buckets = new long[WindowSeconds];
            _currentBucketSecond = SecondsFloor(now);
            // The bucket index is the time's second within its minute, 0 to 59; later positions
            // are found by adding the elapsed seconds modulo 60.
            _currentBucket = Bucket(_currentBucketSecond);
        }

        public void Measure(MonotonicTime now, long count)
        {
            var bucket = SlideWindow(now);

            _buckets[bucket] += count;
            _sum += count;
        }

        public long GetLongRatePerMinute(MonotonicTime now)
        {
            SlideWindow(now);

            return _sum;
        }

        private int SlideWindow(MonotonicTime now)
        {
            var nowCounterBucket = SecondsFloor(now);
            var distance = (int)(nowCounterBucket.AsTimeSinceEpoch() - _currentBucketSecond.AsTimeSinceEpoch()).TotalSeconds;

            // A slightly earlier time lands in an older bucket without moving the window; for
            // example, current bucket 5 and distance -3 give bucket 2. A minute or more back uses
            // the current bucket and logs a warning.
            if (distance < 0)
            {
                if (distance <= -_buckets.Length)
                {
                    Log.Warning("Monotonic time went backwards by {Distance} seconds", distance);
                    return _currentBucket;
                }

                return (_buckets.Length + _currentBucket + distance) % _buckets.Length;
            }

            if (distance > 0)
            {
                var newBucket = (_currentBucket + distance) % _buckets.Length;
                var oldestBucket = (_currentBucket + 1) % _buckets.Length;

                // A full minute or more without activity empties every bucket.
                if (distance >= _buckets.Length)
                {
                    _sum = 0;

                    for (int i = 0; i < _buckets.Length; ++i)
                    {
                        _buckets[i] = 0;
                    }
                }
                else if (newBucket >= oldestBucket)
                {
                    for (int i = oldestBucket; i <= newBucket; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }
                }
                else
                {
                    for (int i = oldestBucket; i < _buckets.Length; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }

                    for (int i = 0; i <= newBucket; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }
                }

                _currentBucket = newBucket;
                _currentBucketSecond = nowCounterBucket;
            }

            return _currentBucket;
        }

        /// <summary>
        /// Truncates to a whole second, so distances between bucket times are whole seconds.
        /// </summary>
        private static MonotonicTime SecondsFloor(MonotonicTime time) => MonotonicTime.FromTicksSinceEpoch(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond);

        const int WindowSeconds = 60;
        private static int Bucket(MonotonicTime time) => (int)MonotonicTime.FromTicksSinceEpoch(time.Ticks % (WindowSeconds * TimeSpan.TicksPerSecond)).TotalSeconds;

        private readonly long[] _buckets;
        private long _sum;
        private int _currentBucket;
        private MonotonicTime _currentBucketSecond;
    }
}
