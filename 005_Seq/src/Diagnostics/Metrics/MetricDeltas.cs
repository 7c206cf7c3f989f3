/*
 * Turns cumulative counter and exponential histogram readings into per-sample deltas, keyed by
 * metric name and attribute set. Each TryGet call computes a delta against the last committed
 * reading and stages the new reading in a pending map. Commit promotes the staged readings to
 * baselines and Rollback discards them, so a failed sample is measured again from the same
 * baseline next time.
 */
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Diagnostics.Metrics;

internal sealed class MetricDeltas
{
    readonly Dictionary<(string Name, IMetricAttributes Attrs), CounterValue> _counters = new();
    readonly Dictionary<(string, IMetricAttributes), HistogramSnapshot> _histograms = new();

    /// <summary>
    /// Readings staged by the current sample; they become baselines only on Commit.
    /// </summary>
    readonly Dictionary<(string Name, IMetricAttributes Attrs), CounterValue> _pendingCounters = new();
    readonly Dictionary<(string Name, IMetricAttributes Attrs), HistogramSnapshot> _pendingHistograms = new();

    public bool TryGetCounterDelta(Metric metric, out CounterValue delta)
    {
        delta = default;
        
        if(!CounterValue.TryRead(metric, out var value))
            return false;
        
        var key = (metric.Name, metric.Attributes);
        
        var previous = _counters.GetValueOrDefault(key);
        _pendingCounters[key] = value;
        
        // For example, a committed 10 and a current 15 give a delta of 5.
        delta = value with
        {
            Value = value.Value - previous.Value
        };
        
        // The reading is staged even when the delta is zero, so the baseline still advances on
        // Commit.
        return delta.Value != 0;
    }

    public bool TryGetHistogramDelta(Metric metric, out HistogramSnapshot delta)
    {
        var snapshot = ((IHistogramMetricValue)metric.Value).Snapshot();

        var key = (metric.Name, metric.Attributes);
        // With no committed baseline, the whole snapshot counts as the delta.
        delta = _histograms.TryGetValue(key, out var previous) ? snapshot.Subtract(previous) : snapshot;
        _pendingHistograms[key] = snapshot;

        return delta.Count != 0;
    }

    public void Commit()
    {
        foreach (var (key, value) in _pendingCounters)
            _counters[key] = value;

        foreach (var (key, value) in _pendingHistograms)
            _histograms[key] = value;

        Rollback();
    }

    public void Rollback()
    {
        _pendingCounters.Clear();
        _pendingHistograms.Clear();
    }
}
