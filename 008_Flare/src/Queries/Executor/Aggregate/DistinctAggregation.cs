/*
 * Collects the distinct values of a window as a rowset, expanding arrays element by element. Row
 * order follows hash set enumeration, not arrival order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Queries.Executor.Aggregate;

internal class DistinctAggregation : MultirowAggregation {
    private readonly HashSet<object> _values;

    private DistinctAggregation(HashSet<object?> values) => _values = values;

    /// <summary>
    /// A null comparer leaves the set on default equality.
    /// </summary>
    public DistinctAggregation(IEqualityComparer<object>? comparer = null) : this(new HashSet<object?>(comparer)) { }

    public override object?[] CalculateRowset() => _values.ToArray();

    public override void Update(object? value, QueryExecutionState state) {
        if (value is object[] rowset) {
            foreach (var item in rowset) {
                // The first distinct value costs no working row; each further new value costs one,
                // and repeats cost none.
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
        if (nextWindow is not DistinctAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        var existing = _values.Count;
        _values.UnionWith(other._values);
        // Only values the later window adds count: merging {a, b} with {b, c} adds one working
        // row.
        state.AddWorkingRows(_values.Count - existing);
    }

    public override Aggregation Copy() =>
        new DistinctAggregation(new HashSet<object>(_values, _values.Comparer));
}
