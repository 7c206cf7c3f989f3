using System;
using System.Collections.Generic;

namespace Flare.Queries.Executor.Aggregate;

/// <summary>
/// Counts each distinct decimal in key order and returns the first value whose running count
/// reaches nth percent of the total.
/// </summary>
internal class PercentileAggregation : Aggregation {
    private readonly decimal _nth;
    private readonly SortedDictionary<decimal, long> _items;
    private long _count;

    private PercentileAggregation(decimal nth, long count, SortedDictionary<decimal, long> items) {
        _nth = nth;
        _count = count;
        _items = items;
    }

    public PercentileAggregation(decimal nth)
        : this(nth, 0, new()) { }

    public override object? Calculate() {
        // For percentiles <= 0, we cannot determine any meaningful values, return null
        if (_nth <= 0) {
            return null;
        }

        // here we find the position which represents the requested percentile
        var median = _nth / 100 * _count;
        var seen = 0L;
        // iterate through by sorted keys
        foreach (var kvp in _items) {
            seen += kvp.Value;

            // ensure sliceItem is beyond or meets the median
            // (when seen == totalItemCount, then you have hit the 100th position)
            if (seen >= median || seen == _count) {
                return kvp.Key;
            }
        }

        return null;
    }

    public override void Update(object? value, QueryExecutionState state) {
        if (value is not decimal decValue) {
            return;
        }

        _count++;
        if (_items.TryGetValue(decValue, out var counter)) {
            _items[decValue] = counter + 1;
        } else {
            // Only a new distinct value adds a working row; repeats just raise its tally.
            state.AddWorkingRow();
            _items[decValue] = 1;
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not PercentileAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        _count += other._count;
        // Tallies merge per value so merged windows give the same result as one pass.
        foreach (var kvp in other._items) {
            if (_items.TryGetValue(kvp.Key, out var counter)) {
                _items[kvp.Key] = counter + kvp.Value;
            } else {
                state.AddWorkingRow();
                _items.Add(kvp.Key, kvp.Value);
            }
        }
    }

    public override Aggregation Copy() => new PercentileAggregation(_nth, _count,
                                                                    new(_items));
}
