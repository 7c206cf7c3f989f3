/*
 * Averages decimal values by keeping a running sum and count, skipping other inputs; the result is
 * null when no decimal was seen.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class MeanAggregation : Aggregation {
    private decimal _sum;
    private long _count;

    public override object? Calculate() => _count > 0 ? _sum / _count : (decimal?)null;

    public override void Update(object? value, QueryExecutionState state) {
        if (value is not decimal decValue) {
            return;
        }

        _sum += decValue;
        _count++;
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not MeanAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        // Merging sums and counts weights each value equally: 6 over 3 and 4 over 1 give 10 / 4 =
        // 2.5, not the mean of means 3.
        _sum += other._sum;
        _count += other._count;
    }

    public override Aggregation Copy() => new MeanAggregation { _sum = _sum, _count = _count };
}
