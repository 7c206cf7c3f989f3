/*
 * Computes a logical AND over a window: the result stays true until any value other than boxed
 * true arrives, including null or a non-bool value. Windows combine by AND, and an empty window
 * yields true.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class AllAggregation : Aggregation {
    private bool _all = true;

    public override object Calculate() => _all;

    public override void Update(object? value, QueryExecutionState state) {
        _all = _all && true.Equals(value);
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not AllAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        _all = _all && other._all;
    }

    public override Aggregation Copy() => new AllAggregation { _all = _all };
}
