/*
 * Turns a query plan into a QueryResult. The plan is formatted as a native query string and run
 * against the event store, and its rows are collected under both the plan's row limit and a fixed
 * cap of 100,000 rows. Execute dispatches on the plan's type, but explain requests are handled
 * before that dispatch. Timeseries and time-slicing plans share ExecuteTimeSlicingPlan, which
 * regroups the store's flat rows into one row per interval, each holding per-group rows of
 * aggregate values. Parsing, execution, validation and capacity errors come back as a message-only
 * QueryResult instead of propagating.
 */
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Queries.Native;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Time;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Value = Seq.Engine.Expressions.Runtime.Value;

namespace Seq.Engine.Queries.Executor;

// The plan-driven query executor. A plan's shape (timeseries/timeslicing/aggregation/simple-projection/
// scalar) determines how its result is created. The store querying and materialization are
// implemented inside this class.
internal class QueryExecutor
{
    readonly IEventStore _store;
    /// <summary>
    /// Supplies the current time, which is used to resolve time filters and to close open-ended
    /// ranges in time-slicing queries.
    /// </summary>
    readonly IClock _clock;

    /// <summary>
    /// Enforced by Materialize across a whole result; callers that materialize in pieces pass the
    /// running count so the cap spans every piece.
    /// </summary>
    const int AbsoluteResultRowCountLimit = 100_000;

    public QueryExecutor(IEventStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock;
    }

    public QueryResult Execute(QueryPlan plan, DateTimeRangeBounds bounds, CancellationToken cancel)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));

        // Carries the cancellation token passed to every store query; its Complete() value is
        // attached to each successful result.
        var state = new QueryExecutionState(cancel);

        try
        {
            // Explain takes precedence over the plan's shape, so an explained timeseries plan is
            // never executed as a timeseries.
            if (plan.ExplainInstruction != null) return CreateExplainResult(_store, bounds, state, plan);

            return plan switch
            {
                TimeseriesPlan p => CreateTimeseriesResult(_store, bounds, state, p),
                TimeSlicingPlan p => CreateTimeSlicingResult(_store, bounds, state, p),
                AggregationPlan p => CreateAggregationResult(_store, bounds, state, p),
                SimpleProjectionPlan p => CreateSimpleProjectionResult(_store, bounds, state, p),
                ScalarPlan p => CreateScalarResult(_store, state, p),
                _ => throw new NotImplementedException($"Query plan {plan} cannot be executed.")
            };
        }
        catch (Expressions.Native.SeqSyntaxErrorException ex)
        {
            // Only these four exception types become message results; any other exception, such as
            // one thrown by Single in a scalar INTO query, propagates to the caller.
            return new QueryResult(new[] { ex.Message });
        }
        catch (SeqQueryExecutionException ex)
        {
            return new QueryResult(new[] { ex.Message });
        }
        catch (Flare.Ffi.Result.ValidationErrorException ex)
        {
            return new QueryResult(new[] { ex.Message });
        }
        catch (Flare.Ffi.Result.CapacityErrorException ex)
        {
            // Raised when the result is too large for the engine to handle.
            return new QueryResult(new[] { ex.Message });
        }
    }

    static Dictionary<GroupKey, T> CreateGroupDictionary<T>(GroupingInstruction[] groupings)
    {
        // A custom comparer is only needed when some grouping ignores case; passing null selects
        // the default equality of GroupKey.
        bool anySetToIgnoreCase = groupings.Any(g => g.IgnoreCase);
        return new Dictionary<GroupKey, T>(anySetToIgnoreCase ? new GroupKeyComparer(groupings) : null);
    }

    /// <summary>
    /// Pivots the slice-major rows into one series per group. Every slice time is recorded in
    /// times, and each group's builder receives only the slices where that group appeared, then
    /// gets the full time list and the fill rowset when built.
    /// </summary>
    QueryResult CreateTimeseriesResult(IEventStore store, DateTimeRangeBounds bounds, QueryExecutionState state, TimeseriesPlan plan)
    {
        var aggregation = plan.Aggregation;
        var columns = GetColumns(aggregation);
        var ordering = plan.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;
        var result = ExecuteTimeSlicingPlan(plan, store, ordering, bounds, state);
        var dict = CreateGroupDictionary<TimeseriesBuilder>(aggregation.Groupings);
        var times = new List<DateTime>();
        int rowCount = 0;
        foreach (var tr in result)
        {
            var time = (DateTime)tr.Values[0];
            times.Add(time);
            foreach (var gr in tr.Children)
            {
                var groupKey = new GroupKey(gr.Values);
                if (!dict.TryGetValue(groupKey, out var tsb))
                {
                    tsb = new TimeseriesBuilder(groupKey.AsValues());
                    dict.Add(groupKey, tsb);
                }
                var values = Materialize(gr.Children.Select(r => r.Values), rowCount);
                // An empty group slice still counts as one row toward the absolute cap; for
                // example, a group with no rows followed by one with 3 rows advances rowCount by 1
                // and then by 3.
                rowCount += values.Length == 0 ? 1 : values.Length;
                tsb.Add(new TimeSlice(time, values));
            }
        }
        // The plan's row limit is applied per series, after grouping is complete.
        var limit = RowLimiter.Create(plan.RowLimit);
        var fillRowset = CreateFillRowset(store, aggregation, state);
        var seriesArray = new Timeseries[dict.Values.Count];
        int seriesIndex = 0;
        foreach (var tsb in dict.Values)
        {
            if (!tsb.TryBuildWithinLimit(times, fillRowset, ref limit, out var series)) break;
            seriesArray[seriesIndex] = series;
            seriesIndex++;
            if (limit.IsExhausted) break;
        }
        // The loop can stop at a series that does not fit or once the limit is exhausted, so
        // unused trailing slots are trimmed.
        if (seriesArray.Length != seriesIndex) Array.Resize(ref seriesArray, seriesIndex);
        return new QueryResult(columns, plan.ColumnMetadata, seriesArray,
            state.Complete(), plan.Interval);
    }

    /// <summary>
    /// Flattens each slice into rows of group key values followed by aggregate values. The row
    /// limit is charged once per row, and a slice with no rows is charged one unit on its own.
    /// </summary>
    QueryResult CreateTimeSlicingResult(IEventStore store, DateTimeRangeBounds bounds, QueryExecutionState state, TimeSlicingPlan plan)
    {
        string[] columns = GetColumns(plan.Aggregation);
        var ordering = plan.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;
        var result = ExecuteTimeSlicingPlan(plan, store, ordering, bounds, state);
        var sliceList = new List<TimeSlice>();
        var limit = RowLimiter.Create(plan.RowLimit);
        int rowCount = 0;
        foreach (var tr in result)
        {
            // TakeWhile stops mid-slice as soon as the limit signals, so the last slice kept may
            // be truncated; the IsExhausted check after adding it ends the loop.
            var slice = Materialize(tr.Children.SelectMany(g => g.Children, (g, p) => g.Values.Concat(p.Values).ToArray()).TakeWhile(_ => !limit.AddOrSignalLimit()), rowCount);
            rowCount += slice.Length;
            if (slice.Length == 0)
            {
                // An empty slice is dropped if the limit is already used up, or if charging it for
                // its single row signals the limit.
                if (limit.IsExhausted) break;
                if (limit.AddOrSignalLimit()) break;
                // An empty slice counts as one row.
                rowCount++;
            }
            sliceList.Add(new TimeSlice((DateTime)tr.Values[0], slice));
            if (limit.IsExhausted) break;
        }
        return new QueryResult(columns, plan.ColumnMetadata, sliceList.ToArray(), state.Complete(), plan.Interval);
    }

    /// <summary>
    /// Lower returns the native query text itself without touching the store; any other explain
    /// instruction runs the query and keeps at most one result row under the single column plan.
    /// </summary>
    static QueryResult CreateExplainResult(IEventStore store, DateTimeRangeBounds bounds, QueryExecutionState state, QueryPlan plan)
    {
        var nql = NativeQueryFormatter.ToNql(plan, bounds);
        if (plan.ExplainInstruction == ExplainInstruction.Lower)
        {
            return new QueryResult(new[] { "query" }, plan.ColumnMetadata, new[] { new object[] { nql } }, state.Complete());
        }
        var limit = RowLimiter.Create(new RowLimit(1, true));
        string[] columns = ["plan"];
        object[][] values = Materialize(store.Query(nql, cancel: state.Cancel).TakeWhile(_ => !limit.AddOrSignalLimit()).Select(r => r.ColumnValues));
        return new QueryResult(columns, plan.ColumnMetadata, values, state.Complete());
    }

    /// <summary>
    /// Aggregation, projection and scalar results follow one pattern: format to native query,
    /// stream rows until the plan's row limit signals, and materialize under the absolute cap.
    /// </summary>
    static QueryResult CreateAggregationResult(IEventStore store, DateTimeRangeBounds bounds, QueryExecutionState state, AggregationPlan plan)
    {
        string[] columns = GetColumns(plan);
        var limit = RowLimiter.CreateForDefault(plan.RowLimit);
        var nql = NativeQueryFormatter.ToNql(plan, bounds);
        object[][] values = Materialize(store.Query(nql, cancel: state.Cancel)
            .TakeWhile(_ => !limit.AddOrSignalLimit()).Select(r => r.ColumnValues));
        return new QueryResult(columns, plan.ColumnMetadata, values, state.Complete());
    }

    static QueryResult CreateSimpleProjectionResult(IEventStore store, DateTimeRangeBounds bounds, QueryExecutionState state, SimpleProjectionPlan plan)
    {
        var limit = RowLimiter.CreateForDefault(plan.RowLimit);
        var nql = NativeQueryFormatter.ToNql(plan, bounds);
        object[][] values = Materialize(store.Query(nql, cancel: state.Cancel)
            .TakeWhile(_ => !limit.AddOrSignalLimit()).Select(r => r.ColumnValues));
        return new QueryResult(plan.Columns.Select(s => s.Description()).ToArray(), plan.ColumnMetadata, values, state.Complete());
    }

    static QueryResult CreateScalarResult(IEventStore store, QueryExecutionState state, ScalarPlan plan)
    {
        var limit = RowLimiter.CreateForDefault(plan.RowLimit);
        // Always formatted against an unbounded range; the caller's bounds are not used for scalar
        // plans.
        var nql = NativeQueryFormatter.ToNql(plan, DateTimeRangeBounds.Unbounded);
        var values = store.Query(nql, cancel: state.Cancel).TakeWhile(_ => !limit.AddOrSignalLimit());
        using ((IDisposable)values)
        {
            if (plan.IntoVariableName is { } intoVariableName)
            {
                // With an INTO variable the result must be exactly one row of exactly one column,
                // because Single throws on any other count.
                return new QueryResult(new Dictionary<string, object?> { [intoVariableName] = values.Single().ColumnValues.Single() }, state.Complete());
            }
            else
            {
                object[][] materialized = Materialize(values.Select(r => r.ColumnValues));
                return new QueryResult(plan.Columns.Select(s => s.Description()).ToArray(), plan.ColumnMetadata, materialized, state.Complete());
            }
        }
    }

    // Materializes a query result into its final form, enforcing the absolute result row count limit.
    static object?[][] Materialize(IEnumerable<object?[]> rows, int initialCount = 0)
    {
        // The counter is captured by the lambda and grows across ToArray's single pass. For
        // example, with initialCount 99,998 and three rows, the third row makes count 100,001 and
        // throws SeqQueryExecutionException, which Execute turns into an error result.
        int count = initialCount;
        return rows.Select(r =>
        {
            count++;
            if (count > AbsoluteResultRowCountLimit)
            {
                throw new SeqQueryExecutionException($"The result would exceed the internal working limit of {AbsoluteResultRowCountLimit} rows.");
            }
            return r;
        }).ToArray();
    }

    // Creates the fill rows for the aggregation in a timeseries or time slicing query, by running
    // the aggregation ungrouped over a single moment.
    static object?[][] CreateFillRowset(IEventStore store, AggregationPlan agg, QueryExecutionState state)
    {
        // Any single moment is valid for the synthetic query.
        var someMoment = new DateTime(2010, 11, 12, 13, 14, 15, DateTimeKind.Utc);
        // Start and end are the same instant, so the range is a single point.
        var bounds = new DateTimeRangeBounds(someMoment, someMoment);
        // Copies the aggregation with no groupings and no orderings, so the query yields one
        // ungrouped set of aggregate rows, which is used wherever a slice or series needs fill.
        var columns = new AggregationPlan(agg.Schema, agg.Columns, agg.ColumnMetadata, Array.Empty<GroupingInstruction>(),
            explainAnalyze: null, filter: agg.Filter, indexExpression: agg.IndexExpression, rowLimit: agg.RowLimit,
            groupFilter: agg.GroupFilter, orderings: Array.Empty<OrderingInstruction>(), executorInstructions: agg.ExecutorInstructions,
            laterals: agg.Laterals);
        var nql = NativeQueryFormatter.ToNql(columns, bounds, someMoment);
        return Materialize(store.Query(nql, cancel: state.Cancel).Select(row => row.ColumnValues));
    }

    /// <summary>
    /// Silent groupings are left out of the column names, and group columns come before aggregate
    /// columns.
    /// </summary>
    static string[] GetColumns(AggregationPlan aggregation)
    {
        return aggregation.Groupings.Where(g => !g.IsSilent).Select(g => g.Description()).Concat(aggregation.Columns.Select(c => c.Description())).ToArray();
    }

    /// <summary>
    /// Lazily converts the store's flat rows into one row per interval. Each store row holds its
    /// slice start in ticks, then the grouping values, then the aggregate values. Rows must arrive
    /// ordered by slice in the traversal direction, because the inner while loop steps one interval
    /// at a time until it reaches the row's slice, completing each slice it passes over.
    /// </summary>
    IEnumerable<Row> ExecuteTimeSlicingPlan(TimeSlicingPlan plan, IEventStore store, TraversalDirection direction, DateTimeRangeBounds bounds, QueryExecutionState state)
    {
        var now = _clock.UtcNow;
        // A filter that constrains time may narrow the bounds before the query is formatted.
        if (plan.Aggregation.Filter != null && plan.Aggregation.Filter.TryApplyRangeConstraint(now, bounds, out var newBounds, out _))
        {
            bounds = newBounds;
        }
        if (bounds.Start == null) throw new InvalidOperationException("The planner failed to detect a time slicing query without lower time bound.");
        // An open end is closed at now, or at the start itself when the start lies in the future,
        // which leaves no trailing slices to complete.
        if (bounds.End == null) bounds = bounds.WithEnd(bounds.Start < now ? now : bounds.Start.Value);

        var nql = NativeQueryFormatter.ToNql(plan, bounds, now);
        long initialSliceTicks = bounds.Start.Value.Ticks;
        long terminationSliceTicks = bounds.End.Value.Ticks;
        // Descending traversal starts on the last interval boundary before the end, measured
        // from the start. For example, with start at 0 ticks, end at 300 and an interval of 100,
        // it starts at 200 (299 - 299 % 100), and never goes below the start.
        decimal currentSliceStart = direction == TraversalDirection.Forward ? initialSliceTicks : Math.Max(initialSliceTicks, terminationSliceTicks - 1 - (decimal)(terminationSliceTicks - 1 - initialSliceTicks) % plan.Interval.Ticks);
        // Only ungrouped plans get a fill: one group with an empty key whose children are the fill
        // rows. Grouped plans use an empty array, so a gap slice has no groups.
        var fillRowset = plan.Aggregation.Groupings.Length != 0 ? Array.Empty<Row>() : new[] { new Row(new object?[plan.Aggregation.Groupings.Length], CreateFillRowset(store, plan.Aggregation, state).Select(row => new Row(row)).ToArray()) };
        // Gap slices are produced here only when the native query does not already fill reducers
        // and there is no group filter; otherwise intervals without rows are skipped.
        bool generateFill = !NativeQueryFormatter.IncludesReducerFill(plan) && plan.Aggregation.GroupFilter == null;
        List<Row>? currentSliceChildren = null;

        // Closes the current slice and moves currentSliceStart one interval in the traversal
        // direction. It reports a row only when the slice had data or fill is enabled, falling
        // back to fillRowset when the slice had no data.
        bool TryComplete([NotNullWhen(true)] out Row? completed)
        {
            bool returning = false;
            if (currentSliceChildren != null || generateFill)
            {
                completed = new Row(new object[] { new DateTime((long)currentSliceStart, DateTimeKind.Utc) }, currentSliceChildren?.ToArray() ?? fillRowset);
                returning = true;
            }
            else completed = null;
            currentSliceStart = direction == TraversalDirection.Forward ? currentSliceStart + plan.Interval.Ticks : currentSliceStart - plan.Interval.Ticks;
            currentSliceChildren = null;
            return returning;
        }

        foreach (var row in store.Query(nql, cancel: state.Cancel))
        {
            if (row.ColumnValues[0] == null) throw new InvalidOperationException("`row.ColumnValues[0]` is `null`.");
            // The slice start arrives as a boxed decimal tick count, so unboxing it as any other
            // type throws.
            while (currentSliceStart != (decimal)row.ColumnValues[0])
            {
                if (TryComplete(out var completed)) yield return completed.Value;
            }
            // The aggregate part of the row follows the slice start and all grouping values.
            var groupKey = row.ColumnValues.Skip(1).Take(plan.Aggregation.Groupings.Length).ToArray();
            var grouped = new Row(row.ColumnValues.Skip(1 + plan.Aggregation.Groupings.Length).ToArray());
            currentSliceChildren ??= new();
            // Groups in a slice are matched by linear search with runtime value equality, and new
            // groups keep first-seen order. When nothing matches, FirstOrDefault yields a default
            // Row whose HasValues is false.
            if (currentSliceChildren.Select((r, i) => (r, i)).FirstOrDefault(ri => Value.RuntimeArrayEquals(ri.r.Values, groupKey)) is var forGroup && forGroup.r.HasValues)
            {
                if (forGroup.r.Children == null) throw new InvalidOperationException("`forGroup.r.Children` is `null`.");
                // A matching group is replaced with a copy that has the new aggregate row
                // appended.
                currentSliceChildren[forGroup.i] = new Row(groupKey, forGroup.r.Children.Concat(new[] { grouped }).ToArray());
            }
            else
            {
                currentSliceChildren.Add(new Row(groupKey, new[] { grouped }));
            }
        }
        // After the last store row, the remaining slices up to the end bound are completed so fill
        // can cover them.
        if (direction == TraversalDirection.Forward)
        {
            while (currentSliceStart < terminationSliceTicks)
            {
                if (TryComplete(out var completed)) yield return completed.Value;
            }
        }
        else
        {
            // Descending traversal also stops once it passes below the start. For example, with
            // start 0, end 300 and interval 100, it completes 200, 100 and 0, then stops at -100.
            while (currentSliceStart >= initialSliceTicks && currentSliceStart < terminationSliceTicks)
            {
                if (TryComplete(out var completed)) yield return completed.Value;
            }
        }
    }
}
