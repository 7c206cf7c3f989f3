/*
 * Keeps the most recent value of a window, including null, and on merge lets the later window's
 * value win.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class LastAggregation : Aggregation {
    private bool _set;

    private object? _value;

    public override object? Calculate() => _value;

    public override void Update(object? value, QueryExecutionState state) {
        _value = value;
        _set = true;
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not LastAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // A later window that saw no rows keeps the current value; a null it did see still
        // overwrites it.
        if (!other._set) {
            return;
        }

        _value = other._value;
        _set = other._set;
    }

    public override Aggregation Copy() => new LastAggregation { _set = _set, _value = _value };
}
