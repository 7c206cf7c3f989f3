/*
 * A clock pinned at the largest DateTime and Instant values; waiting on it is not supported and
 * throws.
 */
using System.Threading.Tasks;
using Seq.Engine.Time;

namespace Seq.Engine.Diagnostics.Counters;

class StoppedClock : IClock
{
	public DateTime UtcNow => DateTime.MaxValue;
	public Instant MonotonicNow { get; } = Instant.FromTimeSinceEpoch(TimeSpan.MaxValue);
	public void Sleep(TimeSpan duration)
	{
		throw new NotSupportedException();
	}

	public Task DelayAsync(TimeSpan delay)
	{
		throw new NotSupportedException();
	}
}
