/*
 * Metric attributes whose key names each implementing type exposes statically.
 */
using System.Collections.Generic;

namespace Seq.Engine.Diagnostics.Metrics;

public interface IDeclaredMetricAttributes : IMetricAttributes
{
    static abstract IReadOnlyList<string> Keys { get; }
}
