using Serilog;
using Seq.Engine.Time;

namespace Seq.Engine.Diagnostics.Counters;

/// <summary>
/// Circular buffer of per-bucket counts; _currentBucket is the slot for _currentBucketStart and the
/// slot after it holds the oldest data.
/// </summary>
internal class SlidingWindowCounter
{
	readonly int _bucketCount;
	readonly long _ticksPerBucket;
	readonly long[] _buckets;
	
	int _currentBucket;
	Instant _currentBucketStart;

	public SlidingWindowCounter(Instant now, TimeSpan bucketDuration, int retainedBuckets)
	{
		_ticksPerBucket = bucketDuration.Ticks;
		_bucketCount = retainedBuckets;
		_buckets = new long[_bucketCount];
		
		_currentBucketStart = SecondsFloor(now);
		_currentBucket = Bucket(_currentBucketStart);
	}

	public void Measure(Instant now, long count)
	{
		var bucket = SlideWindow(now);
		_buckets[bucket] += count;
	}

	public long SumOverWindow(Instant now)
	{
		SlideWindow(now);
		return _buckets.Sum();
	}
    
	// Slides the window forward to cover the given timestamp.
	// Returns the index of the bucket that the timestamp belongs
	int SlideWindow(Instant now)
	{
		var nowSeconds = SecondsFloor(now);
		// The difference is taken in whole seconds, so the bucket arithmetic below only matches
		// the window when buckets are one second long, as RateCounter creates them.
		var nowBucketDiff = (int)(nowSeconds.AsTimeSinceEpoch() - _currentBucketStart.AsTimeSinceEpoch()).TotalSeconds;

		// The time source moved backwards.
		// This can happen when someone sets the hardware clock and we happen to be about to sample.
		// It's extremely unlikely - unless the time is *significantly* set,
		// which we shouldn't be doing anyway.
		if (nowBucketDiff < 0)
		{
			// Handle potential overflows / monotonic issues by returning the old bucket.
			// We clamp it to ensure we don't write to an index based on a count in the past that is outside our buffer window significantly.
			// If it's too far back, we just return the current bucket (zeroed by future updates).
			if (nowBucketDiff <= -_buckets.Length)
			{
				Log.Warning("Monotonic time went backwards by {Distance} seconds", nowBucketDiff);
				return _currentBucket;
			}
        
			// Calculate the write index relative to the current window. 
			var oldBucket = (_buckets.Length + _currentBucket + nowBucketDiff) % _buckets.Length;
			return oldBucket;
		}

		if (nowBucketDiff > 0)
		{
			// Slide the window forward till the last bucket covers the current time.
			var currentBucket = (_currentBucket + nowBucketDiff) % _buckets.Length;
			// The bucket after the current one, which contains the oldest, stale data
			var firstBucket = (_currentBucket + 1) % _buckets.Length;

			// We may have skipped an entire window, if this happens everything we have might be stale
			if (nowBucketDiff >= _buckets.Length)
			{
				// A jump of a whole window or more leaves no valid data, so every bucket is
				// cleared.
				for (var i = 0; i < _buckets.Length; i++)
				{
					_buckets[i] = 0;
				}
			}
			// Slide window without wrapping (from point of view of circular buffer, contiguous memory zone)
			else if (currentBucket >= firstBucket)
			{
				// Clears the slots from just after the old cursor up to the new cursor, inclusive.
				for (var i = firstBucket; i <= currentBucket; i++)
				{
					_buckets[i] = 0;
				}
			}
			// Sliding the window with wrapping
			else
			{
				// The cleared range wraps past the end of the array, so it is zeroed in two parts.
				for (var i = firstBucket; i < _buckets.Length; i++)
				{
					_buckets[i] = 0;
				}

				for (var i = 0; i <= currentBucket; i++)
				{
					_buckets[i] = 0;
				}
			}

			// The cursor moves forward to the new "Now"
			_currentBucket = currentBucket;
			_currentBucketStart = nowSeconds;
		}

		return _currentBucket;
	}

	// Rounds the current instance down to the nearest second so it
	// can be placed into a "bucket"
	Instant SecondsFloor(Instant time)
	{
		// Despite its name, this floors to the bucket duration rather than to one second.
		return Instant.FromTimeSinceEpoch(time.AsTimeSinceEpoch() - new TimeSpan(time.AsTimeSinceEpoch().Ticks % _ticksPerBucket));
	}
	
	int Bucket(Instant time)
	{
		var timeSpan = time.AsTimeSinceEpoch();
		// The starting slot is the time modulo the whole window, so slot positions follow the
		// absolute time.
		timeSpan = new TimeSpan(timeSpan.Ticks % (_bucketCount * _ticksPerBucket));
		return (int)timeSpan.TotalSeconds;
	}
  
}
