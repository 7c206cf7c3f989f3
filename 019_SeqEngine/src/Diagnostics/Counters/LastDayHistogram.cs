namespace Seq.Engine.Diagnostics.Counters;

// Holds the measurements of the last day in 24*12 five-minute buckets, oldest first.
// Sliding the window moves the buckets towards index zero and clears the newest ones.
internal class LastDayHistogram
{
	// Number of buckets, covering a day
	const int WindowBuckets = 24*12;
	
	// The alignment size (bucket sample size and bucket distance)
	const long TicksPerBucket = TimeSpan.TicksPerSecond * 60 * 5;

	// Stores measurement values over time. Bucket[x] is sampled at (t+5m*x)
	// where t is the starting time of the window.
	readonly long[] _buckets;

	// The sampling time of the first bucket (index 0)
	DateTime _currentWindowStartUtc;

	public LastDayHistogram(DateTime utcNow)
	{
		_buckets = new long[WindowBuckets];
		// The window starts one bucket after the five-minute boundary one day back, so the last
		// bucket always holds the current five minutes.
		_currentWindowStartUtc = Bucket(utcNow.AddDays(-1).AddTicks(TicksPerBucket));
	}

	public void Measure(DateTime utcNow, long count)
	{
		SlideWindow(utcNow);
		// The newest bucket is the last one; after sliding it covers the bucket containing utcNow.
		_buckets[WindowBuckets - 1] += count;
	}

	public RateHistogram GetLastDayHistogram(DateTime utcNow)
	{
		SlideWindow(utcNow);
		return new RateHistogram(_currentWindowStartUtc, TimeSpan.FromTicks(TicksPerBucket), _buckets.ToArray());
	}

	void SlideWindow(DateTime utcNow)
	{
		// Floor to nearest bucket to ensure even alignment
		DateTime newWindowStartUtc = Bucket(utcNow.AddDays(-1).AddTicks(TicksPerBucket));
		// A clock that moved backwards or stays within the same bucket leaves the window
		// untouched, so late measurements land in the newest bucket.
		if( newWindowStartUtc == _currentWindowStartUtc || newWindowStartUtc < _currentWindowStartUtc)
		{
			return;
		}

		// If sliding by more than window duration then simply clear and exit
		if( newWindowStartUtc >= _currentWindowStartUtc.AddDays(1) )
		{
			Array.Clear(_buckets, 0, _buckets.Length);
			_currentWindowStartUtc = newWindowStartUtc;
			return;
		}

		// Slide window by moving buckets 
		// If we're 4 buckets behind, that means bucket[4] needs to become bucket[0], bucket[5] -> bucket[1] etc.
		var buckets = (newWindowStartUtc - _currentWindowStartUtc).Ticks / TicksPerBucket;
		// Copying forward in index order is correct because each source index is at or above its
		// destination. Example: a 4-bucket slide moves bucket 4 to 0 and zeroes the last 4.
		for(int i=0; i < _buckets.Length; ++i)
		{
			var ni = i + buckets;
			if( ni < _buckets.Length)
			{
				_buckets[i] = _buckets[ni];
			}
			else
			{
				_buckets[i] = 0;
			}
		}
		_currentWindowStartUtc = newWindowStartUtc;
	}
	
	static DateTime Bucket(DateTime dateTime)
	{
		// Flooring by ticks modulo five minutes, e.g. 10:07:30 becomes 10:05:00.
		return dateTime - TimeSpan.FromTicks(dateTime.Ticks % TicksPerBucket);
	}
	
	public long GetLongRatePerDay(DateTime now)
	{
		SlideWindow(now);
		// The sum covers the full day window, including the partly filled newest bucket.
		return _buckets.Sum();
	}
}
