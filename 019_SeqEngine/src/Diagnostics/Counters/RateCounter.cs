/*
 * Counts events over the last minute in one-second buckets on the monotonic clock, and over the
 * last day in five-minute buckets on UTC wall time. One lock guards both windows.
 */
using Seq.Engine.Time;

namespace Seq.Engine.Diagnostics.Counters;

public class RateCounter
{
	readonly IClock _clock;
	readonly SlidingWindowCounter _lastMinute;
	readonly LastDayHistogram _lastDay;

	public static RateCounter Empty()
	{
		return new RateCounter(null);
	}

	/// <summary>
	/// A frozen clock returns the same instant on every call, so this counter's windows never slide
	/// and its readings never age out.
	/// </summary>
	public static RateCounter None { get; } = new RateCounter(new StoppedClock());

	readonly object _sync = new object();

	public RateCounter(IClock? clock = null)
	{
		_clock = clock ?? SystemClock.Instance;
		_lastMinute = new SlidingWindowCounter(_clock.MonotonicNow, TimeSpan.FromSeconds(1), 60);
		_lastDay = new LastDayHistogram(_clock.UtcNow);
	}

	public void Measure(long count)
	{
		// Both clocks are read before taking the lock, so waiting for the lock does not shift the
		// time a measurement is filed under.
		var measureMonotonicUtc = _clock.MonotonicNow;
		var measureUtc = _clock.UtcNow;
		lock (_sync)
		{
			_lastMinute.Measure(measureMonotonicUtc, count);
			_lastDay.Measure(measureUtc, count);
		}
	}

	public void Increment()
	{
		Measure(1);
	}

	public long RatePerMinute
	{
		get
		{
			var now = _clock.MonotonicNow;
			lock (_sync)
			{
				return _lastMinute.SumOverWindow(now);
			}
		}
	}

	public long RatePerDay
	{
		get
		{
			var now = _clock.UtcNow;
			lock (_sync)
			{
				return _lastDay.GetLongRatePerDay(now);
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
}
