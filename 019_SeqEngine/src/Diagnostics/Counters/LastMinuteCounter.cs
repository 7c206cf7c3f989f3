namespace Seq.Engine.Diagnostics.Counters;

using Serilog;
using Seq.Engine.Time;
using System;
using System.Linq;

// Not thread-safe.
class LastMinuteCounter
{
    /// <summary>
    /// Sixty one-second buckets. The rate is the sum across all of them.
    /// </summary>
    const int WindowSeconds = 60;

    // One bucket per second, but minute-aligned.
    readonly long[] _buckets;

    // Must always reflect the last bucket measured that falls
    // within the window [now-59.999, now].
    int _currentBucket;
    MonotonicTime _currentBucketSecond;

    public LastMinuteCounter(MonotonicTime now)
    {
        _buckets = new long[WindowSeconds];
        _currentBucketSecond = SecondsFloor(now);
        // The bucket index is the second within the minute. For example, 125.4s since the epoch
        // floors to 125s and lands in bucket 5.
        _currentBucket = Bucket(_currentBucketSecond);
    }

    public void Measure(MonotonicTime now, long count)
    {
        int bucket = SlideWindow(now);
        _buckets[bucket] += count;
    }

    public long GetLongRatePerMinute(MonotonicTime now)
    {
        SlideWindow(now);
        // The sum covers the current partial second plus the 59 seconds before it.
        return _buckets.Sum();
    }

    int SlideWindow(MonotonicTime now)
    {
        MonotonicTime currentSecond = SecondsFloor(now);
        // Whole seconds between the current second and the second of the newest bucket.
        int difference = (int) (currentSecond.AsTimeSinceEpoch() - _currentBucketSecond.AsTimeSinceEpoch()).TotalSeconds;
        if (difference < 0)
        {
            // A jump back of a full window or more is logged, and the count goes into the current
            // bucket.
            if (difference <= -_buckets.Length)
            {
                // This basically means two clocks are being compared, which we don't support.
                Log.Warning("Monotonic time went backwards by {Distance} seconds", difference);
                return _currentBucket;
            }

            // The time is earlier but still inside the window, so the older bucket is used without
            // moving the window. For example, current 2 with difference -5 gives (60+2-5)%60 = 57.
            return (_buckets.Length + _currentBucket + difference) % _buckets.Length;
        }

        if (difference > 0)
        {
            // Wipe buckets that are now outside the window; bucket indexes are
            // expected to wrap around.
            int currentBucket = (_currentBucket + difference) % _buckets.Length;
            // Advancing by d clears d buckets, from oldestStart through currentBucket, wrapping
            // past index 59.
            int oldestStart = (_currentBucket + 1) % _buckets.Length;
            if (difference >= _buckets.Length)
            {
                // Window's entirely changed
                for (int i = 0; i < _buckets.Length; ++i)
                    _buckets[i] = 0;
            }
            else if (currentBucket >= oldestStart)
            {
                // There's one contiguous section of old rates
                for (int i = oldestStart; i <= currentBucket; ++i)
                    _buckets[i] = 0;
            }
            else
            {
                // There's two old contiguous sections of rates.
                for (int i = oldestStart; i < _buckets.Length; ++i)
                    _buckets[i] = 0;

                for (int i = 0; i <= currentBucket; ++i)
                    _buckets[i] = 0;
            }

            // The window only moves forward. Measurements that arrive late never rewind
            // _currentBucketSecond.
            _currentBucket = currentBucket;
            _currentBucketSecond = currentSecond;
        }

        return _currentBucket;
    }

    static MonotonicTime SecondsFloor(MonotonicTime time) =>
        MonotonicTime.FromTicksSinceEpoch(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond);

    static int Bucket(MonotonicTime time) =>
        (int) MonotonicTime.FromTicksSinceEpoch(time.Ticks % TimeSpan.TicksPerMinute).TotalSeconds;
}
