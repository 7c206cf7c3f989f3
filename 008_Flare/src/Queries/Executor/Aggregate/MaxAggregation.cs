/*
 * Tracks the largest decimal value of a window. Non-decimal and null inputs are skipped, and the
 * result is null when no decimal arrived.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class MaxAggregation : Aggregation {
    private decimal? _max;

    public override object? Calculate() => _max.HasValue ? _max.Value : (object?)null;

    public override void Update(object? value, QueryExecutionState state) {
        if (value is not decimal decValue) {
            return;
        }

        // Max(null, null) = null
        // Max(null, x) = x
        // Max(max, x) > max ? x : max
        if (!_max.HasValue || _max.Value < decValue) {
            _max = decValue;
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not MaxAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // When either side is empty, ours is kept if present, otherwise the other's is taken,
        // which may also be null.
        if (!_max.HasValue || !other._max.HasValue) {
            _max ??= other._max;
            return;
        }

        // Both sides hold values here: 3 merged with 7 yields 7.
        if (_max.Value < other._max.Value) {
            _max = other._max.Value;
        }
    }

    public override Aggregation Copy() => new MaxAggregation { _max = _max };
}
