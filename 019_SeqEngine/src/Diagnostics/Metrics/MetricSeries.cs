using System.Collections.Concurrent;

namespace Seq.Engine.Diagnostics.Metrics;

// Live accumulator per dimensionality, constrained within the series limit. Once the limit is
// reached, new attribute sets are folded into a single overflow series.
public sealed class MetricSeries<TAttributes, TValue>
    where TAttributes: IMetricAttributes, IEquatable<TAttributes>
    where TValue: MetricValue
{
    readonly ConcurrentDictionary<TAttributes, TValue> _series;
    readonly Lazy<TValue> _overflow;

    Func<TValue> _create;
    int _count, _limit;

    /// <summary>
    /// The limit counts distinct attribute sets; the overflow series is created lazily only when
    /// the limit is first hit.
    /// </summary>
    public MetricSeries(Func<TValue> create, int limit = MetricSeries.DefaultLimit)
    {
        _create = create;
        _limit  = limit;

        _series   = [];
        _overflow = new Lazy<TValue>(_create);
    }

    public TValue this[TAttributes attributes]
    {
        get
        {
            // Existing series are always available even once limit is breached
            if(_series.TryGetValue(attributes, out var existing))
                return existing;

            // The count is read without a lock, so concurrent first-time callers can each pass
            // this check and the number of series can exceed the limit slightly.
            if(Volatile.Read(ref _count) >= _limit)
                return _overflow.Value;

            var created = _create();

            if(!_series.TryAdd(attributes, created))
                return _series[attributes]; // lost the race — return winner's series directly

            // Counted only after a successful add, so racing losers never inflate the count.
            Interlocked.Increment(ref _count);

            return created;
        }
    }

    public IEnumerable<KeyValuePair<IMetricAttributes, TValue>> Recorded
    {
        get
        {
            // Projected lazily; enumerating a ConcurrentDictionary tolerates concurrent additions.
            var recorded = _series.Select(s => new KeyValuePair<IMetricAttributes, TValue>(s.Key, s.Value));

            // The overflow series is reported only once something was folded into it.
            if(!_overflow.IsValueCreated)
                return recorded;

            return recorded.Append(
                new KeyValuePair<IMetricAttributes, TValue>(OverflowAttributes.Instance, _overflow.Value));
        }
    }
}


public static class MetricSeries
{
    public const int DefaultLimit = 1000;
}
