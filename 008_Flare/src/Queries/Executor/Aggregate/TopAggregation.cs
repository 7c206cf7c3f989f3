/*
 * Keeps the first n values of a window in arrival order and ignores the rest; merging appends the
 * later window's values only while room remains.
 */
using System;
using System.Collections.Generic;

namespace Flare.Queries.Executor.Aggregate;

internal class TopAggregation : MultirowAggregation {
    private readonly decimal _n;
    private readonly List<object?> _result;

    private TopAggregation(decimal n, List<object?> result) {
        _n = n;
        _result = result;
    }

    public TopAggregation(decimal n) : this(n, new List<object?>()) { }

    public override void Update(object? value, QueryExecutionState state) {
        // A working row is added for each kept value after the first: with n = 3, the second and
        // third values add one each, later values none.
        if (_result.Count > 0 && _result.Count < _n) {
            state.AddWorkingRow();
        }

        if (_result.Count < _n) {
            _result.Add(value);
        }
    }

    public override object?[] CalculateRowset() => _result.ToArray();

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not TopAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        var existing = _result.Count;
        // For top, we just take from the start, don't modify
        for (var i = 0; i < other._result.Count && _result.Count < _n; i++) {
            _result.Add(other._result[i]);
        }

        // Only appended values count, so merging into a full list adds zero.
        state.AddWorkingRows(_result.Count - existing);
    }

    public override Aggregation Copy() => new TopAggregation(_n, new List<object?>(_result));
}
