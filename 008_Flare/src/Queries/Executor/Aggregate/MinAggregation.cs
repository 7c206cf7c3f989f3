/*
 * Tracks the smallest decimal value of a window. Non-decimal and null inputs are skipped, and the
 * result is null when no decimal arrived.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class MinAggregation : Aggregation {
    private decimal? _min;

    public override object? Calculate() => _min.HasValue ? _min.Value : (object?)null;

    public override void Update(object? value, QueryExecutionState state) {
        if (value is not decimal decValue) {
            return;
        }

        // Min(null, null) = null
        // Min(null, x) = x
        // Min(min, x) < min ? x : min
        if (!_min.HasValue || _min.Value > decValue) {
            _min = decValue;
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not MinAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // When either side is empty, ours is kept if present, otherwise the other's is taken,
        // which may also be null.
        if (!_min.HasValue || !other._min.HasValue) {
            _min ??= other._min;
            return;
        }

        // Both sides hold values here: 3 merged with 7 yields 3.
        if (_min.Value > other._min.Value) {
            _min = other._min.Value;
        }
    }

    public override Aggregation Copy() => new MinAggregation { _min = _min };
}
