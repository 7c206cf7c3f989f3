using System.Globalization;

namespace Seq.Engine.Diagnostics.Metrics;

public sealed class StoredDoubleMetricValue: MetricValue, IDoubleMetricValue
{
    double _value;

    public StoredDoubleMetricValue(double value)
    {
        _value = value;
    }

    public double Value => Volatile.Read(ref _value);

    /// <summary>
    /// Lock-free add: retries until no other thread changed the value between the read and the
    /// exchange.
    /// </summary>
    public void Add(double count)
    {
        while (true)
        {
            var current = _value;
            // Compared by value, so a NaN current value never matches and this loop would not end.
            if (current == Interlocked.CompareExchange(ref _value, current + count, current))
                return;
        }
    }

    public void Set(double value)
    {
        Volatile.Write(ref _value, value);
    }

    public override string ToString()
    {
        return Value.ToString(null, CultureInfo.InvariantCulture);
    }
}
