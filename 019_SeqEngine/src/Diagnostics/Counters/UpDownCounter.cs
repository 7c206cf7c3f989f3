/*
 * A shared 64-bit counter whose reads and updates all go through Interlocked, so concurrent
 * changes are not lost.
 */
namespace Seq.Engine.Diagnostics.Counters;

public class UpDownCounter
{
	long _value;

	public long Sample()
	{
		return Interlocked.Read(ref _value);
	}

	public void Increment(long amount = 1)
	{
		Interlocked.Add(ref _value, amount);
	}

	public void Decrement(long amount = 1)
	{
		Interlocked.Add(ref _value, -amount);
	}
}
