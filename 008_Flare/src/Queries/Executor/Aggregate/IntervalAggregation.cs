/*
 * Yields the fixed tick interval given at construction, possibly null; rows and merged windows
 * never change it, so Update and Extend do nothing.
 */
namespace Flare.Queries.Executor.Aggregate;

internal class IntervalAggregation : Aggregation {
    private readonly decimal? _intervalTicks;

    public IntervalAggregation(decimal? intervalTicks) => _intervalTicks = intervalTicks;

    public override object? Calculate() => _intervalTicks;

    public override void Update(object? value, QueryExecutionState state) { }

    public override void Extend(Aggregation nextWindow, QueryExecutionState state) { }

    public override Aggregation Copy() => new IntervalAggregation(_intervalTicks);
}
