/*
 * Base for aggregates yielding several rows: scalar Calculate always throws, so callers must use
 * CalculateRowset.
 */
using System;

namespace Flare.Queries.Executor.Aggregate;

internal abstract class MultirowAggregation : Aggregation {
    public sealed override object Calculate() => throw new NotSupportedException(
        "Attempt to calculate scalar results from multi-row aggregate");

    public abstract object?[] CalculateRowset();
}
