/*
 * Computes a logical OR over a window: it turns true once any value equals boxed true, while null,
 * false and non-bool values leave it unchanged, so an empty window yields false.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal class AnyAggregation : Aggregation {
    private bool _any;

    public override object Calculate() => _any;

    public override void Update(object? value, QueryExecutionState state) {
        _any = _any || true.Equals(value);
    }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) {
        if (nextWindow is not AnyAggregation other) {
            throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
        }

        _any = _any || other._any;
    }

    public override Aggregation Copy() => new AnyAggregation { _any = _any };
}
