using System.Collections.Generic;

namespace Seq.Engine.Events;

/// <summary>
/// The native storage engine's own metrics, by name.
/// </summary>
public class EventStoreMetrics
{
    public required IReadOnlyDictionary<string, Metric> NativeStorageMetrics { get; init; }

    public class Metric
    {
        public string? Type { get; }
        public ulong Value { get; }

        public Metric(string? type, ulong value)
        {
            Type = type;
            Value = value;
        }
    }
}
