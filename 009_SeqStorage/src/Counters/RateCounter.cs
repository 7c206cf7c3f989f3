/*
 * Counts how many units were measured in roughly the last 60 seconds. It keeps a ring of
 * one-second buckets plus a running sum. Both Measure and RatePerMinute take the lock and first
 * call SlideWindow. SlideWindow moves the current bucket forward to the present second and zeroes
 * the buckets that have aged out of the window, so the sum only covers the last minute. The clock
 * comes from the constructor and defaults to the DateTime.UtcNow getter.
 */
using System;
using System.Reflection;
using Seq.MemoryEncoding;
using Serilog;

namespace Seq.Storage.Counters
{
    public class RateCounter
    {
        // Single DateTime.UtcNow delegate
        static readonly Func<DateTime> DateTimeUtcNow = (Func<DateTime>)typeof(DateTime)
            .GetProperty("UtcNow", BindingFlags.Public | BindingFlags.Static).GetGetMethod()
            .CreateDelegate(typeof(Func<DateTime>));

        const int WindowSeconds = 60;

        readonly Func<DateTime> _utcNow;
        /// <summary>
        /// One bucket per second of the window. The constructor starts the index at the clock's UTC
        /// second, which is always 0–59 and so fits the 60 buckets.
        /// </summary>
        readonly int[] _buckets;
        readonly object _sync = new object();

        /// <summary>
        /// Kept equal to the total of all buckets. Every add or clear updates it too, so
        /// RatePerMinute never has to re-add the buckets.
        /// </summary>
        int _sum;
        int _currentBucket;
        DateTime _currentBucketSecondUtc;

        public RateCounter(Func<DateTime> utcNow = null)
        {
            _utcNow = utcNow ?? DateTimeUtcNow;
            _buckets = new int[WindowSeconds];
            _currentBucketSecondUtc = SecondsFloor(_utcNow());
            _currentBucket = _currentBucketSecondUtc.Second;
        }

        public void Measure(int count)
        {
            lock (_sync)
            {
                var currentBucket = SlideWindow();
                _buckets[currentBucket] += count;
                _sum += count;
            }
        }

        public int RatePerMinute
        {
            get
            {
                lock (_sync)
                {
                    SlideWindow();
                    return _sum;
                }
            }
        }

        /// <summary>
        /// Returns the bucket index for the current second, clearing expired buckets on the way.
        /// Only a forward move changes state. A backward clock change returns an earlier index and
        /// leaves the current bucket and its second unchanged.
        /// </summary>
        int SlideWindow()
        {
            var utcNow = SecondsFloor(_utcNow());

            var distance = (int) (utcNow - _currentBucketSecondUtc).TotalSeconds;

            if (distance < 0)
            {
                // Clock running backwards

                if (distance <= -_buckets.Length)
                {
                    global::Serilog.Log.Error("A clock change of {Distance} sec. has invalidated a rate counter; metrics will be inflated until the counter stabilizes", distance);
                    return _currentBucket; // no slide flag
                }

                // If the clock moved back less than a window, this reuses an earlier bucket:
                // current 5 and distance -10 gives (60 + 5 - 10) % 60 = 55.
                return (_buckets.Length + _currentBucket + distance) % _buckets.Length;
            }

            if (distance > 0)
            {
                // With current bucket 58 and distance 4, newBucket is 2 and oldestBucket is 59.
                // Since 2 < 59, the wrapping branch clears 59 and then 0 through 2, which is four
                // buckets, one per elapsed second.
                var newBucket = (_currentBucket + distance) % _buckets.Length;
                var oldestBucket = (_currentBucket + 1) % _buckets.Length;

                if (distance >= _buckets.Length)
                {
                    // Clock speed up by a window's worth or more -- clear everything

                    _sum = 0;
                    for (var i = 0; i < _buckets.Length; ++i)
                        _buckets[i] = 0;
                }
                else if (newBucket >= oldestBucket)
                {
                    // From oldest to newest buckets
                    
                    for (var i = oldestBucket; i <= newBucket; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }
                }
                else
                {
                    // From oldest to end-of-circle boundary
                    
                    for (var i = oldestBucket; i < _buckets.Length; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }

                    // From beginning-of-circle to newest bucket
                    
                    for (var i = 0; i <= newBucket; ++i)
                    {
                        _sum -= _buckets[i];
                        _buckets[i] = 0;
                    }
                }

                _currentBucket = newBucket;
                _currentBucketSecondUtc = utcNow;
            }

            // No clock fluctuation, so no slide

            return _currentBucket;
        }

        /// <summary>
        /// Drops the sub-second ticks, so a time of x.7 seconds becomes x seconds. Whole-second
        /// distances then line up with bucket steps.
        /// </summary>
        static DateTime SecondsFloor(DateTime dateTime)
        {
            return dateTime - TimeSpan.FromTicks(dateTime.Ticks%TimeSpan.TicksPerSecond);
        }
    }
}
