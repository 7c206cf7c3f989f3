using System;
using System.Globalization;

namespace Seq.Engine.Diagnostics.Metrics;

/// <summary>
/// An <see cref="IInt64MetricValue"/> computed on the fly from a provided delegate.
/// </summary>
public sealed class ComputedInt64MetricValue(Func<long> compute) : MetricValue, IInt64MetricValue
{
    /// <inheritdoc />
    public long Value => compute();

    /// <inheritdoc />
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
