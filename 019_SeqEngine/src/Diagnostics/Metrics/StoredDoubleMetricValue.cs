/*
 * Holds a double that many threads can share: reads and Set use volatile access, and Add retries a
 * compare-exchange until no other writer has intervened.
 */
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

    public void Add(double count)
    {
        while (true)
        {
            // If another thread changes the value after this read, the exchange fails and observed
            // differs, so the sum is recomputed from the new value.
            var current = _value;
            // Compared by bits, so a NaN current value still matches once the exchange succeeds.
            var observed = Interlocked.CompareExchange(ref _value, current + count, current);
            if (BitConverter.DoubleToInt64Bits(current) == BitConverter.DoubleToInt64Bits(observed))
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
