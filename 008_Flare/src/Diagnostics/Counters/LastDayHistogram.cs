/*
 * Keeps five-minute counts for the last day in 288 buckets, oldest first, with the last bucket
 * covering the latest time seen. Each Measure or read first slides the window forward to the
 * newest bucket boundary, then adds to the last bucket or copies all of them.
 */
using System;
using System.Linq;

namespace Flare.Diagnostics.Counters
{
    class LastDayHistogram
    {
        public LastDayHistogram(DateTime utcNow)
        {
            _buckets = new long[WindowBuckets];
            // The window start is one bucket after the bucket boundary one day before now, so the
            // last bucket contains now.
            _currentWindowStartUtc = Bucket(utcNow.AddDays(-1).AddTicks(TicksPerBucket));
        }

        public void Measure(DateTime utcNow, long count)
        {
            SlideWindow(utcNow);

            _buckets[WindowBuckets - 1] += count;
        }

        public RateHistogram GetLastDayHistogram(DateTime utcNow)
        {
            SlideWindow(utcNow);

            return new RateHistogram(_currentWindowStartUtc, TimeSpan.FromTicks(TicksPerBucket), _buckets.ToArray());
        }

        private void SlideWindow(DateTime utcNow)
        {
            var bucket = Bucket(utcNow.AddDays(-1).AddTicks(TicksPerBucket));

            // A time at or before the current window leaves the window unchanged, so after a
            // backward clock step the counts still go into the last bucket.
            if (bucket == _currentWindowStartUtc || bucket < _currentWindowStartUtc)
            {
                return;
            }

            if (bucket >= _currentWindowStartUtc.AddDays(1))
            {
                Array.Clear(_buckets, 0, _buckets.Length);
                _currentWindowStartUtc = bucket;
                return;
            }

            // Number of whole buckets elapsed. For example, 15 minutes later gives 3, so bucket i
            // takes bucket i+3's count and the last three buckets are zeroed.
            var ticks = ((bucket - _currentWindowStartUtc).Ticks / TicksPerBucket);

            for (int i = 0; i < _buckets.Length; ++i)
            {
                var shifted = i + ticks;

                if (shifted < _buckets.Length)
                {
                    _buckets[i] = _buckets[shifted];
                }
                else
                {
                    _buckets[i] = 0;
                }
            }
            
            _currentWindowStartUtc = bucket;
        }

        /// <summary>
        /// Floors to a five-minute boundary of DateTime ticks; for example, 12:03 becomes 12:00.
        /// </summary>
        private static DateTime Bucket(DateTime dateTime) => dateTime - TimeSpan.FromTicks(dateTime.Ticks % TicksPerBucket);
        const int WindowBuckets = 24 * 60 / 5;
        const long TicksPerBucket = TimeSpan.TicksPerDay / (24 * 12); // 5 minutes

        private readonly long[] _buckets;
        private DateTime _currentWindowStartUtc;
    }
}
