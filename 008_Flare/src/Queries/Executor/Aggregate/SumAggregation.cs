using System;

namespace Flare.Queries.Executor.Aggregate;

/// <summary>
/// Sum of decimal values only; stays null until a decimal arrives, so all-null input gives null,
/// not 0.
/// </summary>
internal class SumAggregation : Aggregation {
    private decimal? _sum;

    public override object? Calculate() => _sum.HasValue ? _sum.Value : (object?)null;

    public override void Update(object? value, QueryExecutionState state) {
        if (value is not decimal decValue) {
            return;
        }

        _sum ??= 0; // sum of all-null values is null, value becomes zero after first time
        _sum += decValue;
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not SumAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // if `other` yielded null, do nothing. If `this` is null, use the value of `other` (could also be null)
        if (!_sum.HasValue) {
            _sum = other._sum;
            return;
        }

        if (other._sum.HasValue) {
            _sum += other._sum;
        }
    }

    public override Aggregation Copy() => new SumAggregation { _sum = _sum };
}
