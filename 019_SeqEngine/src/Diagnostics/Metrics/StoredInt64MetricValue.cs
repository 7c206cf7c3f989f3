/*
 * Holds a 64-bit integer that many threads can share; every read and write goes through
 * Interlocked, so concurrent updates are neither lost nor torn.
 */
using System.Globalization;

namespace Seq.Engine.Diagnostics.Metrics;

public sealed class StoredInt64MetricValue: MetricValue, IInt64MetricValue
{
    long _value;

    public StoredInt64MetricValue(long value)
    {
        _value = value;
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even in 32-bit processes.
    /// </summary>
    public long Value => Interlocked.Read(ref _value);

    public void Increment()
    {
        Interlocked.Increment(ref _value);
    }

    public void Decrement()
    {
        Interlocked.Decrement(ref _value);
    }

    public void Add(long count)
    {
        Interlocked.Add(ref _value, count);
    }

    public void Set(long value)
    {
        Interlocked.Exchange(ref _value, value);
    }

    public override string ToString()
    {
        return Value.ToString(null, CultureInfo.InvariantCulture);
    }
}
