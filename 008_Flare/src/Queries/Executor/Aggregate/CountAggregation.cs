/*
 * Counts values that are neither null nor false and returns the total as a decimal; merged windows
 * add their counts.
 */
using System;
using Flare.Queries.Analysis;

namespace Flare.Queries.Executor.Aggregate;

internal class CountAggregation : Aggregation {
    private long _count;

    public override object Calculate() => (decimal)_count;

    public override void Update(object? value, QueryExecutionState state) {
        // only count non-null values
        if (ReferenceEquals(value, CountAllAggregateRewriter.ConstantTrueValue) ||
            (value is not null && value is not false)) {
            _count++;
        }
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not CountAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        _count += other._count;
    }

    public override Aggregation Copy() => new CountAggregation { _count = _count };
}
