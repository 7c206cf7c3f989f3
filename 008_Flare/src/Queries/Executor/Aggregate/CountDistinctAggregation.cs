/*
 * Counts the distinct values of a window with a hash set, using the given comparer or default
 * equality. Arrays are expanded so each element counts on its own, and null counts as a value.
 */
using System;
using System.Collections.Generic;

namespace Flare.Queries.Executor.Aggregate;

internal class CountDistinctAggregation : Aggregation {
    private readonly HashSet<object> _values;

    private CountDistinctAggregation(HashSet<object?> values) => _values = values;

    public CountDistinctAggregation(IEqualityComparer<object>? comparer = null) : this(
        new HashSet<object?>(comparer ?? EqualityComparer<object>.Default)) { }

    public override object Calculate() => (decimal)_values.Count;

    public override void Update(object? value, QueryExecutionState state) {
        if (value is object[] rowset) {
            foreach (var item in rowset) {
                // A new value adds a working row only when the set already holds one, so the first
                // distinct value costs none and repeats cost none.
                if (!_values.Contains(item) && _values.Count > 0) {
                    state.AddWorkingRow();
                }

                _values.Add(item);
            }
        } else {
            if (!_values.Contains(value) && _values.Count > 0) {
                state.AddWorkingRow();
            }

            _values.Add(value);
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not CountDistinctAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        var existing = _values.Count;
        _values.UnionWith(other._values);
        // Only values new to this set add working rows: merging {1, 2} with {2, 3} adds one.
        state.AddWorkingRows(_values.Count - existing);
    }

    /// <summary>
    /// The copy reuses the comparer, so equality stays the same.
    /// </summary>
    public override Aggregation Copy() =>
        new CountDistinctAggregation(new HashSet<object>(_values, _values.Comparer));
}
