using System.Collections.Generic;
using System.Threading;
using Autofac;
using Seq.Engine.Events;

namespace Seq.Server.Features.Diagnostics.NativeStorage;

public class NativeStorageMetricsData : IStartable
{
    readonly object _sync = new object();
    /// <summary>
    /// Starts empty, so the first sample reports counters at their absolute value instead of a
    /// delta.
    /// </summary>
    IReadOnlyDictionary<string, EventStoreMetrics.Metric> _lastSample = new Dictionary<string, EventStoreMetrics.Metric>();
    
    /// <summary>
    /// Sample the current metrics from the event store.
    /// </summary>
    /// <param name="eventStore">The event store to query metrics from.</param>
    /// <param name="cancellationToken">A token for cooperative cancellation.</param>
    /// <returns>A snapshot of metrics. Counter type metrics are returned as deltas from the previous snapshot.</returns>
    public IReadOnlyDictionary<string, ulong> Sample(IEventStoreDiagnostics eventStore, CancellationToken cancellationToken = default)
    {
        var sampledMetrics = eventStore.QueryMetrics(cancellationToken);
        
        var result = new Dictionary<string, ulong>();
        // Serialises computing deltas and replacing the previous snapshot between concurrent
        // callers.
        lock (_sync)
        {
            foreach (var (metricName, sampledMetric) in sampledMetrics.NativeStorageMetrics)
            {
                var reportedValue = sampledMetric.Value;
                
                // Counter metrics need to be prepared as deltas before we can report them
                if (sampledMetric.IsCounter() && _lastSample.TryGetValue(metricName, out var lastSampledValue))
                {
                    // E.g. a counter at 1500 that was 1200 last time reports 300.
                    reportedValue -= lastSampledValue.Value;
                }
                
                result[metricName] = reportedValue;
            }

            // The whole snapshot is replaced, so a metric absent from this sample has no baseline
            // next time and reports its absolute value.
            _lastSample = sampledMetrics.NativeStorageMetrics;
        }
        
        return result;
    }

    // Nothing required in this type, but this allows Autofac to create `NativeStorageMetricsData` type instances as
    // pre-existing singletons.
    public void Start()
    {
    }
}
