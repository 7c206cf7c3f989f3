/*
 * Keeps the last n values of a window in arrival order, dropping the oldest from a queue once it
 * holds more than n. Windows merge by appending the later window's values to this one.
 */
using System;
using System.Collections.Generic;

namespace Flare.Queries.Executor.Aggregate;

internal class BottomAggregation : MultirowAggregation {
    private readonly decimal _n;
    private readonly Queue<object?> _result;

    private BottomAggregation(decimal n, Queue<object?> result) {
        _n = n;
        _result = result;
    }

    public BottomAggregation(decimal n) : this(n, new Queue<object?>()) { }

    public override void Update(object? value, QueryExecutionState state) {
        // A working row is added only while the kept set grows past its first value: with n = 3
        // and values a, b, c, d, b and c each add one, a and d add none, and the queue ends as b,
        // c, d.
        if (_result.Count > 0 && _result.Count < _n) {
            state.AddWorkingRow();
        }

        _result.Enqueue(value);
        if (_result.Count > _n) {
            _result.Dequeue();
        }
    }

    public override object?[] CalculateRowset() => _result.ToArray();

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not BottomAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // For bottom, we just push the new ones in. All the rest will fall off
        var existing = _result.Count;
        foreach (var value in other._result) {
            _result.Enqueue(value);
            if (_result.Count > _n) {
                _result.Dequeue();
            }
        }

        // Only the net growth of the queue counts, which is zero once it was already full.
        state.AddWorkingRows(_result.Count - existing);
    }

    public override Aggregation Copy() =>
        new BottomAggregation(_n, new Queue<object?>(_result));
}
