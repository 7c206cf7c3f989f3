/*
 * Keeps the first value seen in a window, null if none, and when windows merge this window's value
 * wins.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class FirstAggregation : Aggregation {
    private bool _set;
    private object _value;

    public override object Calculate() => _value;

    public override void Update(object? value, QueryExecutionState state) {
        if (!_set) {
            _value = value;
            _set = true;
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        // Once set, the later window cannot replace the value, so it is not inspected at all; only
        // an unset window takes the other's value and flag.
        if (_set) {
            return;
        }

        if (nextWindow is not FirstAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        _value = other._value;
        _set = other._set;
    }

    public override Aggregation Copy() => new FirstAggregation { _set = _set, _value = _value };
}
