/*
 * Executes query plans against an event store and shapes their rows into a QueryResult. Execute
 * picks a parallel or a serial partitioned executor, then dispatches on the plan type. Timeseries,
 * time-slicing and windowed plans split their bounds into partitions; each partition runs
 * ExecuteTimeSlicingPlan, and the partition results are merged on the calling thread in the order
 * the executor yields them. A plain aggregation may be rewritten as a windowed aggregation over
 * one-hour slices so that it can be partitioned too. ExecuteAggregation is the shared core: it
 * drains a projected-row enumerator up to a slice boundary and hands the advanced enumerator back
 * to the caller for the next slice.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Flare.Events;
using Flare.Expressions;
using Flare.Expressions.Compilation;
using Flare.Expressions.Runtime;
using Flare.Indexes.Expressions;
using Flare.Platform;
using Flare.Queries.Caching;
using Flare.Queries.Executor.Aggregate;
using Flare.Queries.Planner;
using Flare.Storage;
using Flare.Time;
using Serilog;

namespace Flare.Queries.Executor
{
    /// <summary>
    /// Holds only injected collaborators. Every helper is static and receives the store, state and
    /// cache explicitly, so partition callbacks share no instance state.
    /// </summary>
    internal class QueryExecutor
    {
        /// <summary>
        /// A single static instance used by every QueryExecutor for queries that are not high
        /// priority or whose plan forces serial execution.
        /// </summary>
        private static readonly PartitionedExecutor _serialExecutor = new SerialExecutor();

        /// <summary>
        /// Maps an aggregation name to a factory that takes the operator's extra parameters.
        /// percentile, top and bottom cast p[0] to decimal, and interval casts it to a nullable
        /// decimal, so they need at least one parameter. Lookup uses the dictionary's default,
        /// case-sensitive string comparison, and CreateAggregation turns an unknown name into
        /// NotImplementedException.
        /// </summary>
        private static readonly Dictionary<string, Func<object[], Aggregation>> ForwardAggregationFactories = new()
        {
            ["count"] = _ => new CountAggregation(),
            ["count_distinct"] = _ => new CountDistinctAggregation(RuntimeValueComparer.Default),
            ["count_distinct_ignore_case"] = _ => new CountDistinctAggregation(RuntimeValueComparer.IgnoreCase),
            ["sum"] = _ => new SumAggregation(),
            ["min"] = _ => new MinAggregation(),
            ["max"] = _ => new MaxAggregation(),
            ["mean"] = _ => new MeanAggregation(),
            ["percentile"] = p => new PercentileAggregation((decimal)p[0]),
            ["distinct"] = _ => new DistinctAggregation(RuntimeValueComparer.Default),
            ["distinct_ignore_case"] = _ => new DistinctAggregation(RuntimeValueComparer.IgnoreCase),
            ["first"] = _ => new FirstAggregation(),
            ["last"] = _ => new LastAggregation(),
            ["top"] = p => new TopAggregation((decimal)p[0]),
            ["bottom"] = p => new BottomAggregation((decimal)p[0]),
            ["any"] = _ => new AnyAggregation(),
            ["all"] = _ => new AllAggregation(),

            ["interval"] = p => new IntervalAggregation((decimal?)p[0]),
        };

        // The reverse pass does not need to handle any of these aggregation functions because
        // they're commutative over their rowset.
        //
        //   Aggregation forward pass                Aggregation reverse pass
        //   ---                                     ---
        //   count(R) -> inputs coalesced, count     count(reverse(R)) -> count
        //   count_distinct(R) -> distinct inputs    count_distinct(reverse(R)) -> distinct inputs
        //   sum(R) -> values                        sum(reverse(R)) -> values
        //   min(R) -> values                        min(reverse(R)) -> values
        //   max(R) -> values                        max(reverse(R)) -> values
        //   mean(R) -> (sum(R),n)                   mean(reverse(R)) -> (sum,n)
        //   distinct(R) -> distinct inputs          distinct(reverse(R)) -> distinct inputs
        //   any(R) -> true/false                    any(reverse(R)) -> true/false
        //   all(R) -> true/false                    all(reverse(R)) -> true/false
        //

        private static readonly Dictionary<string, Func<object[], Aggregation>> ReverseAggregationFactories = new()
        {
            ["first"] = _ => new LastAggregation(),
            ["last"] = _ => new FirstAggregation(),
            ["top"] = p => new BottomAggregation((decimal)p[0]),
            ["bottom"] = p => new TopAggregation((decimal)p[0]),
        };

        /// <summary>
        /// Required; the constructor rejects null.
        /// </summary>
        private readonly IEventStore _store;
        /// <summary>
        /// Not null-checked. Its TotalBytes is read once per Execute call and passed into the
        /// execution state.
        /// </summary>
        private readonly IPlatformMemory _memory;
        private readonly Time.IClock _clock;
        /// <summary>
        /// Optional. It is forwarded to the timeseries, windowed and time-slicing paths, but an
        /// aggregation rewritten into a windowed plan runs with no cache.
        /// </summary>
        private readonly QueryCache? _cache;
        /// <summary>
        /// Built once from the parallelism setting and used only for high-priority queries.
        /// </summary>
        private readonly PartitionedExecutor _parallelExecutor;

        public QueryExecutor(IEventStore store, IPlatformMemory memory, Time.IClock clock,
            QueryParallelism queryParallelism, QueryCache? cache = null)
        {
            // Only store and clock are null-checked; memory and cache are stored as given.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _memory = memory;
            _cache = cache;

            _parallelExecutor = queryParallelism.Executor();
        }

        /// <summary>
        /// Every outcome is returned as a QueryResult. Regex timeouts and
        /// FlareQueryExecutionException become error results, while any other exception propagates
        /// to the caller.
        /// </summary>
        public QueryResult Execute(QueryPlan plan, DateTimeRangeBounds bounds, QueryExecutionPriority priority,
            CancellationToken cancel)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            // Read once, so every partition and every relative time expression in this query sees
            // the same instant.
            var now = _clock.UtcNow;

            // Captured once per query together with the cancellation token and now into the state
            // that every partition receives.
            var totalBytes = _memory.TotalBytes();
            var state = new QueryExecutionState(cancel, now, totalBytes);

            // Parallel execution needs both High priority and a plan that does not force serial
            // execution; otherwise the shared serial executor runs the partitions.
            var scp = priority == QueryExecutionPriority.High && !ForcesSerialExecution(plan)
                ? _parallelExecutor
                : _serialExecutor;

            // The operator execution context is scoped to this call and receives the same now as
            // the execution state.
            using var _ = OperatorExecutionContext.BeginExecutionContext(now);
            try
            {
                // Case order matters: TimeseriesPlan and WindowedAggregationPlan are also passed
                // where a TimeSlicingPlan is expected, so they must be matched before the
                // TimeSlicingPlan case, which would otherwise capture them.
                return plan switch
                {
                    TimeseriesPlan t => CreateTimeseriesResult(scp, _store, bounds, state, t, _cache),
                    WindowedAggregationPlan wa =>
                        CreateWindowedAggregationResult(scp, _store, bounds, state, wa, _cache),
                    TimeSlicingPlan ts => CreateTimeSlicingResult(scp, _store, bounds, state, ts, _cache),
                    AggregationPlan ag => CreateAggregationResult(scp, _store, bounds, state, ag),
                    SimpleProjectionPlan sp => CreateSimpleProjectionResult(_store, bounds, state, sp),
                    ScalarPlan scalar => CreateScalarResult(state, scalar),
                    _ => throw new NotImplementedException($"Query plan {plan} cannot be executed."),
                };
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout raised while evaluating `like` or a regular expression becomes a
                // user-facing error result instead of an exception.
                return new QueryResult(new[]
                        { "The pattern provided for a `like` clause or regular expression cannot be executed without consuming excessive server resources." },
                    (string?)null);
            }
            catch (FlareQueryExecutionException ex)
            {
                // Query-level failures, such as a time grouping with no lower bound on @Timestamp,
                // become error results that carry the exception message.
                return new QueryResult(new[] { ex.Message }, (string?)null);
            }
        }

        /// <summary>
        ///     Returns <c>true</c> if the plan should be executed serially regardless of
        ///     the overall query priority.
        /// </summary>
        /// <remarks>
        ///     Currently, this impacts:
        ///     - <see cref="AggregationPlan.ForceSerialExecution" />
        ///     - <see cref="TimeSlicingPlan.ForceSerialExecution" />
        /// </remarks>
        private static bool ForcesSerialExecution(QueryPlan plan)
        {
            // Only AggregationPlan and TimeSlicingPlan consult a flag; every other plan type
            // returns false.
            return plan switch
            {
                AggregationPlan agg when agg.ForceSerialExecution => true,
                TimeSlicingPlan slice when slice.ForceSerialExecution => true,
                _ => false
            };
        }

        /// <summary>
        /// If any grouping ignores case, every key comparison goes through a GroupKeyComparer built
        /// from all the groupings. Otherwise the null comparer makes the dictionary use GroupKey's
        /// default equality.
        /// </summary>
        private static Dictionary<GroupKey, T> CreateGroupDictionary<T>(GroupingInstruction[] groupings)
        {
            var caseInsensitiveKeyComparison = groupings.Any(g => g.IgnoreCase);
            var groupKeyEqualityComparer =
                caseInsensitiveKeyComparison ? new GroupKeyComparer(groupings) : (IEqualityComparer<GroupKey>?)null;
            return new Dictionary<GroupKey, T>(groupKeyEqualityComparer);
        }

        /// <summary>
        /// Builds one timeseries per group key across all partitions. Every partition's slice
        /// timestamps are collected so that each series can be laid out against the full timestamp
        /// list.
        /// </summary>
        private static QueryResult CreateTimeseriesResult(PartitionedExecutor px, IEventStore store,
            DateTimeRangeBounds bounds, QueryExecutionState state, TimeseriesPlan tsr, QueryCache? cache)
        {
            // Column order is grouping labels first, then aggregate labels, matching the
            // key-then-values layout of each row.
            var columns = GetColumns(tsr.Aggregation);
            var direction = tsr.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;

            // A filter on @Timestamp can narrow the bounds before partitioning, so no partition
            // covers time the filter excludes.
            var partitionBounds = tsr.Aggregation.Filter?.ConstrainBounds(state.Now, bounds) ?? bounds;

            // The callback runs once per partition, possibly concurrently. It builds its own
            // dictionary and list from its own partition state, so partitions share no mutable
            // results.
            using var query = px.Partition(state, partitionBounds, direction, tsr.Interval,
                (partitionBounds, partitionState) =>
                {
                    // Each yielded row is one time slice. Values[0] is the slice start, and
                    // Children are the group rows, each holding the group key values with the
                    // aggregate value rows as its own children.
                    var rows = ExecuteTimeSlicingPlan(
                        tsr, store, direction, partitionBounds, partitionState, cache);
                    var partitionGroups = CreateGroupDictionary<TimeseriesBuilder>(tsr.Aggregation.Groupings);
                    var partitionTimestamps = new List<DateTime>();
                    foreach (var row in rows)
                    {
                        var sampleTimestamp = (DateTime)row.Values[0];
                        // Every slice start is recorded even when the slice has no groups, so each
                        // series can be aligned against all slices.
                        partitionTimestamps.Add(sampleTimestamp);
                        foreach (var aggrow in row.Children)
                        {
                            var groupKey = new GroupKey(aggrow.Values);
                            // The first time a key appears in this partition, a builder is created
                            // that keeps the key's values.
                            if (!partitionGroups.TryGetValue(groupKey, out var timeseries))
                            {
                                timeseries = new TimeseriesBuilder(groupKey.AsValues());
                                partitionGroups.Add(groupKey, timeseries);
                            }

                            // A group row can have several value rows, and all of them become the
                            // sample for this slice.
                            var sampleValues = aggrow.Children.Select(p => p.Values).ToArray();
                            timeseries.Add(new TimeSlice(sampleTimestamp, sampleValues));
                        }
                    }

                    return (partitionGroups, partitionTimestamps);
                });

            // The limiter is passed by ref to each builder, so rows used by one series count
            // against the limit for the rest.
            var limiter = RowLimiter.Create(tsr.RowLimit);

            // These are the aggregate values of a slice that saw no events, computed once. They
            // are handed to every builder together with the timestamps.
            var fillRowset = CreateFillRowset(tsr, state);

            Dictionary<GroupKey, TimeseriesBuilder>? aggregatedGroups = null;
            List<DateTime>? aggregatedTimestamps = null;
            // The first partition's dictionary and timestamp list are adopted as the accumulators,
            // and each later partition is appended to them in the order query.Partitions yields
            // them.
            foreach (var it in query.Partitions)
            {
                var (partitionGroups, partitionTimestamps) = it.WaitForResult();
                if (aggregatedGroups == null)
                {
                    aggregatedGroups = partitionGroups;
                    aggregatedTimestamps = partitionTimestamps;
                }
                else
                {
                    foreach (var (groupKey, timeseries) in partitionGroups)
                    {
                        // For a key already seen, the partition's samples are appended to the
                        // existing series; a new key adopts the partition's builder as is.
                        if (aggregatedGroups.TryGetValue(groupKey, out var aggregatedTimeseries))
                            aggregatedTimeseries.AddRange(timeseries);
                        else
                            aggregatedGroups.Add(groupKey, timeseries);
                    }

                    aggregatedTimestamps!.AddRange(partitionTimestamps);
                }

                // Releases the partition's stored result once it has been merged.
                it.Clear();
            }

            // Sized for every group, then trimmed when the limiter stops the loop early.
            var timeseriesResult = new Timeseries[aggregatedGroups!.Values.Count];
            var index = 0;
            foreach (var timeseriesBuilder in aggregatedGroups.Values)
            {
                // A builder that cannot fit within the remaining limit ends the loop, so the
                // series after it are left out of the result.
                if (!timeseriesBuilder.TryBuildWithinLimit(aggregatedTimestamps!, fillRowset, ref limiter,
                        out var t)) break;
                timeseriesResult[index] = t;
                index++;

                if (limiter.IsExhausted) break;
            }

            // Drops the unused tail left when the loop stopped before the last group.
            if (timeseriesResult.Length != index) Array.Resize(ref timeseriesResult, index);

            return new QueryResult(columns, timeseriesResult, state.Complete());
        }

        /// <summary>
        /// Aggregates each partition's slices into per-group raw states, merges these states across
        /// partitions, and only then materializes values, applies the group filter and orders the
        /// rows. The result is therefore the same as a single aggregation over the whole range.
        /// </summary>
        private static QueryResult CreateWindowedAggregationResult(PartitionedExecutor px, IEventStore store,
            DateTimeRangeBounds bounds, QueryExecutionState state, WindowedAggregationPlan wa, QueryCache? cache)
        {
            // Applies the same filter-based narrowing of the bounds as the other partitioned
            // paths.
            var partitionBounds = wa.Aggregation.Filter?.ConstrainBounds(state.Now, bounds) ?? bounds;

            // Always traverses forward; the order of the final rows comes from Orderings, not from
            // the scan direction.
            using var query = px.Partition(state, partitionBounds, TraversalDirection.Forward, wa.Interval,
                (partitionBounds, partitionState) =>
                {
                    // Compute the aggregated states for each time slice within the partition.
                    var timeRows = ExecuteTimeSlicingPlan(
                        wa, store, TraversalDirection.Forward, partitionBounds, partitionState, cache,
                        partialResult: true);

                    // Reduce the aggregated states into a single aggregated state for each group.
                    var partitionGroups = CreateGroupDictionary<GroupAggregateState>(wa.Aggregation.Groupings);
                    // Every slice in the partition contributes the state of each group it
                    // contains.
                    foreach (var timeRow in timeRows)
                    foreach (var groupRow in timeRow.Children)
                    {
                        var groupKey = new GroupKey(groupRow.Values);
                        // With partialResult set, ExecuteAggregation puts the raw
                        // GroupAggregateState in the first value of the first child row.
                        var groupState = (GroupAggregateState)groupRow.Children[0].Values[0];
                        // The first state seen for a key is copied rather than stored, because the
                        // slice row that owns it may also be held by the temporal result cache,
                        // and later Extend calls would otherwise mutate that cached row.
                        if (partitionGroups.TryGetValue(groupKey, out var aggregatedState))
                            aggregatedState.Extend(groupState, state);
                        else
                            partitionGroups.Add(groupKey, groupState.Copy());
                    }

                    return partitionGroups;
                });

            Dictionary<GroupKey, GroupAggregateState>? aggregatedGroups = null;

            // Aggregates the results from each partition.
            foreach (var it in query.Partitions)
            {
                // The first partition's dictionary becomes the accumulator, and the states of
                // later partitions are merged into it key by key.
                var partitionGroups = it.WaitForResult();
                if (aggregatedGroups == null)
                {
                    aggregatedGroups = partitionGroups;
                }
                else
                {
                    foreach (var (groupKey, groupState) in partitionGroups)
                        if (!aggregatedGroups.TryGetValue(groupKey, out var aggregatedGroupState))
                            // NB: The partition read enumerator has already produced a copy.
                            aggregatedGroups.Add(groupKey, groupState);
                        else
                            aggregatedGroupState.Extend(groupState, state);
                }

                it.Clear();
            }

            // Shape the aggregated result rows and apply the group filter.
            var columns = GetColumns(wa.Aggregation);
            // Aggregate labels fall back to a label derived from the column index; these are the
            // names the group filter sees.
            var stateColumns = wa.Aggregation.Columns
                .Select((c, i) => c.LabelOrDefault(i))
                .ToArray();
            var groupLabels = wa.Aggregation.Groupings
                .Select(g => g.LabelOrDefault())
                .ToArray();
            // Each group is materialized once with MakeColumnValues, filtered, and then flattened
            // into one output row per value row: the group key values followed by that row's
            // values.
            var unorderedRowset = aggregatedGroups!
                .Select(aggregateState => (aggregateState, aggregatedValues: aggregateState.Value.MakeColumnValues()))
                .Where(a =>
                {
                    if (wa.GroupFilter != null)
                    {
                        // Comparing through Equals means a null or non-boolean filter result drops
                        // the group, just as false does.
                        const bool expectedResult = true;
                        return expectedResult.Equals(wa.GroupFilter(ToAggregateColumnDictionary(
                            groupLabels, a.aggregateState.Key.AsValues(),
                            stateColumns, a.aggregatedValues)));
                    }

                    return true;
                })
                .SelectMany(a => a.aggregatedValues,
                    (a, columnValue) => a.aggregateState.Key.AsValues().Concat(columnValue.Values).ToArray());

            // Only ordered queries need the column labels, so the ordering can refer to columns by
            // name.
            var rowset = wa.Orderings == null
                ? Materialize.UnorderedRowset(wa, unorderedRowset, state)
                : Materialize.OrderedRowset(wa, columns, wa.Orderings, unorderedRowset, state);
            return new QueryResult(columns, rowset, state.Complete());
        }

        /// <summary>
        /// Returns the slices themselves, each holding the flattened rows of its groups, with the
        /// row limit applied first inside each partition and then again across partitions during
        /// the merge.
        /// </summary>
        private static QueryResult CreateTimeSlicingResult(PartitionedExecutor px, IEventStore store,
            DateTimeRangeBounds bounds, QueryExecutionState state, TimeSlicingPlan ts, QueryCache? cache)
        {
            var columns = GetColumns(ts.Aggregation);
            var direction = ts.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;

            var partitionBounds = ts.Aggregation.Filter?.ConstrainBounds(state.Now, bounds) ?? bounds;

            using var query = px.Partition(state, partitionBounds, direction, ts.Interval,
                (partitionBounds, partitionState) =>
                {
                    var rows = ExecuteTimeSlicingPlan(
                        ts, store, direction, partitionBounds, partitionState, cache);
                    var slices = new List<TimeSlice>();
                    // Each partition keeps its own limiter, so a partition stops scanning once it
                    // alone has produced the limit. The merge then enforces the limit for the
                    // query as a whole.
                    var limit = RowLimiter.Create(ts.RowLimit);
                    foreach (var row in rows)
                    {
                        // Flattens the group key plus each value row into output rows, taking rows
                        // only while the limiter still accepts them.
                        var rowset = row.Children
                            .SelectMany(g => g.Children,
                                (g, p) => g.Values.Concat(p.Values).ToArray())
                            .TakeWhile(_ => !limit.AddOrSignalLimit())
                            .ToArray();

                        if (rowset.Length == 0)
                        {
                            if (limit.IsExhausted) break;
                            // The slice produced no results but `AddOrSignalLimit` returned
                            // false because we didn't add a new row. Check the limit to see
                            // if the upper query limit was reached.
                            if (limit.AddOrSignalLimit()) break;
                        }

                        // The first value of a slice row is always its start time; slices with no
                        // rows are still added here.
                        slices.Add(new TimeSlice((DateTime)row.Values[0], rowset));

                        if (limit.IsExhausted) break;
                    }

                    return (slices, limit);
                });

            // The first partition's slices and limiter are adopted as they are, so its counted
            // rows are carried into the overall limit.
            List<TimeSlice>? timeblocks = null;
            var fullLimit = default(RowLimiter);
            foreach (var it in query.Partitions)
            {
                var (timeSlices, limit) = it.WaitForResult();
                if (timeblocks == null)
                {
                    timeblocks = timeSlices;
                    fullLimit = limit;
                }
                else
                {
                    foreach (var timeSlice in timeSlices)
                    {
                        if (timeSlice.Rowset.Length == 0)
                        {
                            if (fullLimit.IsExhausted) break;
                            // The slice produced no results but `AddOrSignalLimit` returned
                            // false because we didn't add a new row. Check the limit to see
                            // if the upper query limit was reached.
                            if (fullLimit.AddOrSignalLimit()) break;
                            // An empty slice from a later partition is counted against the limit
                            // but is not added to the result.
                            continue;
                        }

                        // When the slice fits, its rows are counted in a single call instead of
                        // one at a time.
                        if (fullLimit.Remaining >= timeSlice.Rowset.Length)
                        {
                            // The entire time slice fits within the limit, so add it.
                            fullLimit.AddOrSignalLimit(timeSlice.Rowset.Length);
                            timeblocks.Add(timeSlice);
                        }
                        else
                        {
                            // Keeps rows from the slice only while the overall limiter accepts
                            // them, which leaves the limiter exhausted.
                            var trimmedSlice = new TimeSlice(
                                timeSlice.SliceStartUtc,
                                timeSlice.Rowset.TakeWhile(_ => !fullLimit.AddOrSignalLimit()).ToArray());
                            timeblocks.Add(trimmedSlice);
                            // We add the trimmed slice and signal the end of query execution.
                        }
                    }
                }

                // Once the overall limit is spent, no later partition is waited on or merged.
                if (fullLimit.IsExhausted) break;

                it.Clear();
            }

            // Slices appear in merge order, partition by partition.
            return new QueryResult(columns, timeblocks!.ToArray(), state.Complete());
        }

        /// <summary>
        /// Tries to run the aggregation as a partitioned windowed aggregation first. The serial
        /// fallback makes one forward scan over the whole range.
        /// </summary>
        private static QueryResult CreateAggregationResult(PartitionedExecutor px, IEventStore store,
            DateTimeRangeBounds bounds, QueryExecutionState state, AggregationPlan ag)
        {
            // The rewritten plan runs without the query cache and uses bounds that are guaranteed
            // to have a start.
            if (TryParallelizeAggregation(store, bounds, state, ag,
                    out var wa, out var waBounds))
                return CreateWindowedAggregationResult(px, store, waBounds, state, wa, null);

            var columns = GetColumns(ag);

            var groups = ExecuteAggregationPlan(ag, store, TraversalDirection.Forward, bounds, state);

            // Each group row expands into one output row per value row, with the key values in
            // front.
            var unorderedRowset = groups
                .SelectMany(g => g.Children,
                    (g, p) => g.Values.Concat(p.Values).ToArray());

            var rowset = ag.Orderings == null
                ? Materialize.UnorderedRowset(ag, unorderedRowset, state)
                : Materialize.OrderedRowset(ag, columns, ag.Orderings, unorderedRowset, state);
            return new QueryResult(columns, rowset, state.Complete());
        }

        /// <summary>
        ///     Attempts to convert a single-threaded aggregation operation into a multi-threaded
        ///     operation that preserves the same semantics but runs about N-times faster on a host
        ///     system with N cores.
        ///     <para>
        ///         The returned plan is a windowed aggregation that uses the original aggregation
        ///         operation as its inner aggregation.  Because the underlying store guarantees
        ///         that its scan operations are not subject to result set skew, the accuracy of the
        ///         final result will be identical to performing the original serial aggregation.
        ///     </para>
        /// </summary>
        private static bool TryParallelizeAggregation(IEventStore store, DateTimeRangeBounds bounds,
            QueryExecutionState state, AggregationPlan ag,
            [MaybeNullWhen(false)] out WindowedAggregationPlan wa,
            out DateTimeRangeBounds waBounds)
        {
            // Serial execution was requested, so the plan is not rewritten.
            if (ag.ForceSerialExecution)
            {
                wa = null;
                waBounds = default;
                return false;
            }

            var partitionBounds =
                ag.Filter?.ConstrainBounds(state.Now, bounds) ?? bounds;

            // Time slicing rejects a range with no start, so a start must be found before the plan
            // is rewritten.
            if (partitionBounds.Start != null)
            {
                waBounds = partitionBounds;
            }
            else
            {
                // Reads the first stored event in forward order and uses its timestamp as the
                // lower bound. This lookup runs with CancellationToken.None rather than the
                // query's token.
                var firstEventPosition = store
                    .Get(new EventStoreRange { Direction = TraversalDirection.Forward }, CancellationToken.None)
                    .FirstOrDefault();
                // An empty store yields no key, so the query falls back to serial execution.
                if (firstEventPosition?.Key != null)
                {
                    // The event timestamp is unpacked from the storage key; the rest of the key is
                    // discarded.
                    StorageEvent.UnpackKey(firstEventPosition.Key.Value, out var ts, out _);
                    waBounds = new DateTimeRangeBounds(ts, partitionBounds.End);
                }
                else
                {
                    wa = null;
                    waBounds = default;
                    return false;
                }
            }

            // One-hour windows. The inner plan keeps only the projected columns, aggregate
            // columns, groupings, filter and index expression, while the outer plan carries the
            // row limit, group filter and orderings, so these are applied once to the merged
            // groups rather than to each window.
            wa = new WindowedAggregationPlan(TimeSpan.FromHours(1),
                new AggregationPlan(ag.ProjectedColumns, ag.Columns, ag.Groupings, ag.Filter, ag.IndexExpression,
                    null, null, null, false),
                ag.RowLimit, false, null, ag.GroupFilter, ag.Orderings);
            return true;
        }


        /// <summary>
        /// Streams projected rows straight from a forward scan, without grouping or aggregation;
        /// column labels fall back to index-based defaults.
        /// </summary>
        private static QueryResult CreateSimpleProjectionResult(IEventStore store, DateTimeRangeBounds bounds,
            QueryExecutionState state, SimpleProjectionPlan sp)
        {
            var columns = sp.Columns
                .Select((s, i) => s.LabelOrDefault(i))
                .ToArray();

            var unorderedRowset = ExecuteSimpleProjectionPlan(sp, store, TraversalDirection.Forward, bounds, state)
                .Select(r => r.Values);

            var rowset = sp.Orderings != null
                ? Materialize.OrderedRowset(sp, columns, sp.Orderings, unorderedRowset, state)
                : Materialize.UnorderedRowset(sp, unorderedRowset, state);

            return new QueryResult(columns, rowset, state.Complete());
        }

        /// <summary>
        /// Evaluates constant expressions without touching the store.
        /// </summary>
        private static QueryResult CreateScalarResult(QueryExecutionState state,
            ScalarPlan scp)
        {
            var rows = ExecuteScalarPlan(scp);

            IEnumerable<object[]> rowset;
            // Assigning to a variable needs exactly one row with exactly one value; Single throws
            // otherwise.
            if (scp.IntoVariableName != null)
            {
                var variables = new Dictionary<string, object>
                {
                    [scp.IntoVariableName] = rows.Single().Values.Single()
                };
                return new QueryResult(variables, state.Complete());
            }

            var columns = scp.Columns
                .Select((s, i) => s.LabelOrDefault(i))
                .ToArray();
            // The rows are materialized before the state is completed.
            rowset = rows.Select(r => r.Values);
            return new QueryResult(columns, rowset.ToArray(), state.Complete());
        }

        /// <summary>
        ///     Executes the continuous plan against the store and returns a stream of rows.
        /// </summary>
        private static IEnumerable<Row> ExecuteTimeSlicingPlan(TimeSlicingPlan plan, IEventStore store,
            TraversalDirection direction, DateTimeRangeBounds bounds, QueryExecutionState state,
            QueryCache? queryCache, bool partialResult = false)
        {
            // Because this is an iterator, nothing here, including the lower-bound check, runs
            // until the caller starts enumerating, so the exception surfaces inside the partition
            // callback.
            var projection = ComputeProjection(state.Now, bounds, direction,
                plan.Aggregation.ProjectedColumns,
                plan.Aggregation.Filter,
                plan.Aggregation.IndexExpression);
            // The narrowed bounds are kept with their original end, which may be open. The
            // projection itself closes an open end at now so that the slice loops have a finite
            // end.
            var lastBounds = projection.Bounds;
            projection.Bounds = projection.Bounds.WithEnd(projection.Bounds.End ?? state.Now);

            // Slices are aligned to the start of the range, so a missing start cannot be sliced.
            if (lastBounds.Start == null)
                throw new FlareQueryExecutionException(
                    "Queries that group by `time()` must specify a lower bound on `@Timestamp`, for example `@Timestamp >= Now() - 1d`.");

            // The cache is looked up by plan and range start, so queries with different lower
            // bounds do not share cached slices.
            var temporalResultCache = queryCache == null
                ? null
                : queryCache.TryGetTemporalResultCache(plan, lastBounds.Start.Value);

            if (temporalResultCache == null)
            {
                var rows = ExecuteTimeSlicingPlanPart(plan, store, projection,
                    state, partialResult);
                foreach (var row in rows) yield return row;
            }
            else
            {
                // The cache splits the range into periods. Cached periods yield their stored row,
                // and the rest are scanned and each of their slice rows is recorded against its
                // slice start.
                foreach (var period in temporalResultCache.GetPartitions(lastBounds.Start.Value,
                             projection.Bounds.End!.Value, plan.TimeOrderDescending))
                    if (period.IsCached)
                    {
                        yield return period.CachedRow;
                    }
                    else
                    {
                        var nextProjection = projection;
                        nextProjection.Bounds = new DateTimeRangeBounds(period.RangeStartUtc, period.RangeEndUtc);
                        var rows = ExecuteTimeSlicingPlanPart(plan, store, nextProjection,
                            state, partialResult);
                        foreach (var row in rows)
                        {
                            temporalResultCache.Add(period, (DateTime)row.Values[0], row);
                            yield return row;
                        }
                    }
            }
        }

        /// <summary>
        ///     Executes the continuous plan against the store and returns a stream of rows.
        /// </summary>
        private static IEnumerable<Row> ExecuteTimeSlicingPlanPart(TimeSlicingPlan plan, IEventStore store,
            Projection range, QueryExecutionState state, bool partialResult)
        {
            // The projection buffer is sized to the column count and handed to the store's scan.
            using var enumerator = store
                .Project(range, new object[range.Columns.Length],
                    state.Cancel, state.Statistics)
                .GetEnumerator();
            IEnumerator<QueryRow>? nonNullEnumerator = enumerator;
            // An empty scan leaves the enumerator null; every slice is still produced, with the
            // aggregates computed over no input.
            if (!nonNullEnumerator.MoveNext()) nonNullEnumerator = null;

            var direction = range.Direction;
            // Both bounds are present here: ExecuteTimeSlicingPlan requires a start and fills in
            // an open end, and cached periods supply both.
            var start = range.Bounds.Start!.Value;
            var end = range.Bounds.End!.Value;

            // First slice is the left-aligned time interval covering the start.
            if (direction == TraversalDirection.Forward)
            {
                // Slices start at the range start. Only the first end is clamped to the range end;
                // later ends are sliceStart plus the interval. Example with 10:00–12:30 and 1h:
                // slices start at 10:00, 11:00 and 12:00, and the do-while always emits at least
                // one slice.
                var sliceStart = start;
                var sliceEnd = new DateTime(Math.Min(end.Ticks, (sliceStart + plan.Interval).Ticks), DateTimeKind.Utc);

                do
                {
                    IEnumerator<QueryRow>? noRows = null;
                    // When the current row falls outside this slice, the aggregation runs over a
                    // null enumerator, so the slice still gets its empty-input values (for example
                    // count 0) and the shared enumerator is not advanced.
                    var rowset = nonNullEnumerator != null
                                 && nonNullEnumerator.Current.UtcTimestamp >= sliceStart
                                 && nonNullEnumerator.Current.UtcTimestamp < sliceEnd
                        ? ExecuteAggregation(ref nonNullEnumerator!, plan.Aggregation, direction,
                            sliceStart, sliceEnd, state, partialResult)
                        : ExecuteAggregation(ref noRows!,
                            plan.Aggregation, direction, sliceStart, sliceEnd, state,
                            partialResult);
                    // A slice is dropped only when a group filter exists and removed every group;
                    // without a group filter, every slice is emitted.
                    if (!(plan.Aggregation.GroupFilter != null && rowset.Length == 0))
                    {
                        // The row is counted against the query resource limits even if no rows
                        // are returned from the client.
                        state.AddWorkingRow();
                        yield return new Row(new object[] { sliceStart }, rowset);
                    }

                    sliceStart = sliceStart.Add(plan.Interval);
                    sliceEnd = sliceStart + plan.Interval;
                } while (sliceStart < end);
            }
            else
            {
                // The first slice processed is the partial one at the end, so the remaining slices
                // line up with the forward pass. Example with 10:00–12:30 and 1h: 2.5h mod 1h =
                // 0.5h, giving 12:00–12:30, then 11:00–12:00, then 10:00–11:00. A remainder of
                // zero takes a whole interval instead.
                var sliceLowerEpochTicksMod = (end - start).Ticks % plan.Interval.Ticks;
                if (sliceLowerEpochTicksMod == 0)
                    sliceLowerEpochTicksMod = plan.Interval.Ticks;
                // Max clamps the first slice to the start when the range is shorter than one
                // interval.
                var sliceStart = new DateTime(Math.Max(start.Ticks, end.Ticks - sliceLowerEpochTicksMod),
                    DateTimeKind.Utc);
                var sliceEnd = end;

                // The loop stops once a slice would start before the range start.
                while (sliceStart >= start)
                {
                    IEnumerator<QueryRow>? noRows = null;
                    var rowset = nonNullEnumerator != null
                                 && nonNullEnumerator.Current.UtcTimestamp >= sliceStart
                                 && nonNullEnumerator.Current.UtcTimestamp < sliceEnd
                        ? ExecuteAggregation(ref nonNullEnumerator!, plan.Aggregation, direction,
                            sliceStart, sliceEnd, state, partialResult)
                        : ExecuteAggregation(ref noRows!,
                            plan.Aggregation, direction, sliceStart, sliceEnd, state,
                            partialResult);

                    if (!(plan.Aggregation.GroupFilter != null && rowset.Length == 0))
                    {
                        // The row is counted against the query resource limits even if no rows
                        // are returned from the client.
                        state.AddWorkingRow();
                        yield return new Row(new object[] { sliceStart }, rowset);
                    }

                    sliceStart = sliceStart.Add(-plan.Interval);
                    sliceEnd = sliceStart + plan.Interval;
                }
            }
        }

        /// <summary>
        /// Builds the store projection from the columns, index expression, direction, bounds and
        /// filter.
        /// </summary>
        private static Projection ComputeProjection(DateTime now,
            DateTimeRangeBounds bounds, TraversalDirection direction, ProjectedColumn[] columns,
            FilterPlan? filterPlan = null, IndexExpression? indexExpression = null)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));

            var projection = new Projection
            {
                Direction = direction,
                IndexExpression = indexExpression,
                Columns = columns
                    .Select(c => new ProjectionColumn(c.ValueExpression, c.Value))
                    .ToArray()
            };

            if (filterPlan != null)
            {
                // The filter may turn @Timestamp comparisons into tighter bounds and return a
                // residual filter for the predicate. Otherwise the given bounds are kept and the
                // whole filter becomes the predicate.
                if (filterPlan.TryApplyRangeConstraint(now, bounds.Start, bounds.End,
                        out var start, out var end, out var preciseFilter))
                {
                    projection.Bounds = new DateTimeRangeBounds(start, end);
                    projection.Predicate = new ProjectionPredicate(preciseFilter.Expression,
                        preciseFilter.CompiledExpression,
                        preciseFilter.EquivalentExactId);
                }
                else
                {
                    projection.Bounds = new DateTimeRangeBounds(bounds.Start, bounds.End);
                    projection.Predicate = new ProjectionPredicate(filterPlan.Expression,
                        filterPlan.CompiledExpression, filterPlan.EquivalentExactId);
                }
            }
            else
            {
                // Without a filter, the bounds pass through unchanged and no predicate is set.
                projection.Bounds = bounds;
            }

            return projection;
        }

        /// <summary>
        /// The enumerator must already sit on a row or be null. Rows are consumed while they fall
        /// inside the slice: at or after the start when traversing backward, before the end when
        /// traversing forward. The enumerator is left on the first row outside the slice, or set to
        /// null once it is exhausted, which the caller sees because it is passed by ref.
        /// </summary>
        private static Row[] ExecuteAggregation(ref IEnumerator<QueryRow> enumerator,
            AggregationPlan plan, TraversalDirection direction, DateTime sliceStartUtc,
            DateTime sliceEndUtc, QueryExecutionState state, bool partialResult = false)
        {
            var groups = CreateGroupDictionary<GroupAggregateState>(plan.Groupings);
            var orderedGroupKeys = plan.Groupings
                .Select(g => g.LabelOrDefault())
                .ToArray();
            var columnNames = plan.Columns
                .Select(c => c.Label)
                .ToArray();

            // Without groupings, the single empty-key group is created even when no row arrives,
            // so every slice, and the fill rowset, yields one row.
            if (plan.Groupings.Length == 0)
            {
                if (GetOrAddGroupAggregateState(plan, direction, GroupKey.Empty, groups, out var groupState))
                    state.AddWorkingRow();

                while (enumerator != null
                       && (direction == TraversalDirection.Backward
                           ? enumerator.Current.UtcTimestamp >= sliceStartUtc
                           : enumerator.Current.UtcTimestamp < sliceEndUtc))
                {
                    var nextRow = enumerator.Current;
                    groupState.Update(nextRow, state);
                    if (!enumerator.MoveNext()) enumerator = null!;
                }
            }
            else
            {
                // The key array is replaced only after it becomes the key of a new group, so a
                // stored key is not overwritten by the next row's values.
                var lastKeyValues = new object[plan.Groupings.Length];
                while (enumerator != null
                       && (direction == TraversalDirection.Backward
                           ? enumerator.Current.UtcTimestamp >= sliceStartUtc
                           : enumerator.Current.UtcTimestamp < sliceEndUtc))
                {
                    var nextRow = enumerator.Current;
                    // The first projected columns carry the grouping values, in grouping order.
                    for (var i = 0; i < plan.Groupings.Length; i++) lastKeyValues[i] = nextRow.ColumnValues[i];

                    var groupKey = new GroupKey(lastKeyValues);
                    if (GetOrAddGroupAggregateState(plan, direction, groupKey, groups, out var groupState))
                    {
                        // Because the memory consumption of the query is variable and depends on the
                        // number of groups, we need to signal each time a new group is generated.
                        lastKeyValues = new object[plan.Groupings.Length];
                        state.AddWorkingRow();
                    }

                    groupState.Update(nextRow, state);
                    if (!enumerator.MoveNext()) enumerator = null!;
                }
            }

            // The partial form wraps each group's raw state as the single value of the single
            // child row, which is exactly where CreateWindowedAggregationResult reads it.
            if (partialResult)
            {
                // Return all of the raw state without applying the group filter or modifiers.
                // This enables the aggregation to be sliced into smaller, parallelizable units.
                var stateRows = new Row[groups.Count];
                var index = 0;
                foreach (var (groupKey, state2) in groups)
                {
                    stateRows[index] = new Row(groupKey.AsValues(), new[]
                    {
                        new Row(new object[] { state2 })
                    });
                    index++;
                }

                return stateRows;
            }

            var rows = new Row[groups.Count];
            var rowIndex = 0;
            foreach (var (groupKey, state2) in groups)
            {
                // Materialize desired column values.
                var columnValues = state2.MakeColumnValues();
                // The group filter sees group labels with their key values and aggregate labels
                // with their values, and a group whose filter result is not true is skipped.
                if (plan.GroupFilter != null)
                {
                    const bool expectedResult = true;
                    var aggregateColumns = ToAggregateColumnDictionary(orderedGroupKeys, groupKey.AsValues(),
                        columnNames,
                        columnValues);
                    if (!expectedResult.Equals(plan.GroupFilter(aggregateColumns)))
                        continue;
                }

                rows[rowIndex] = new Row(groupKey.AsValues(), columnValues);
                rowIndex++;
            }

            // Groups rejected by the filter leave unused slots, which are trimmed here.
            if (rowIndex != rows.Length) Array.Resize(ref rows, rowIndex);

            return rows;
        }

        /// <summary>
        /// With exactly one value row, the dictionary maps group labels and aggregate labels to
        /// their values; otherwise only group labels are included. Null labels are skipped.
        /// Example: groups ["host"]=["a"] and aggregate labels ["count"] with the single row [5]
        /// give {host: "a", count: 5}.
        /// </summary>
        private static Dictionary<string, object?> ToAggregateColumnDictionary(string[] groupLabels,
            object?[] groupValues, string[] aggregatedLabels, Row[]? aggregatedValues)
        {
            if (aggregatedValues!.Length == 1)
            {
                // This dictionary includes group keys and aggregated columns.
                var resultColumns = new Dictionary<string, object?>(groupLabels.Length + aggregatedLabels.Length);
                for (var i = 0; i < groupLabels.Length; i++)
                    if (groupLabels[i] != null)
                        resultColumns[groupLabels[i]!] = groupValues[i];
                var aggregatedValueRow = aggregatedValues[0];
                for (var i = 0; i < aggregatedValueRow.Values.Length; i++)
                    if (aggregatedLabels[i] != null)
                        resultColumns[aggregatedLabels[i]!] = aggregatedValueRow.Values[i];
                return resultColumns;
            }
            else
            {
                // If there are multiple rows then the query was intended to materialize the group keys
                // so we only include the label for them here. Each row has the different aggregations.
                var resultColumns = new Dictionary<string, object?>(groupLabels.Length);
                for (var i = 0; i < groupLabels.Length; i++)
                    if (groupLabels[i] != null)
                        resultColumns[groupLabels[i]!] = groupValues[i];
                return resultColumns;
            }
        }

        /// <summary>
        /// Returns true only when a new state is created, which the caller uses to count a working
        /// row. Each column gets one operator state per operator in its composition, each with its
        /// own value column index and a fresh aggregation for the traversal direction.
        /// </summary>
        private static bool GetOrAddGroupAggregateState(AggregationPlan plan, TraversalDirection direction,
            GroupKey groupKey, Dictionary<GroupKey, GroupAggregateState> groups,
            [MaybeNullWhen(false)] out GroupAggregateState groupState)
        {
            if (groups.TryGetValue(groupKey, out groupState))
                return false;

            // Materialize an aggregation context for each column.
            var columns = new AggregatedColumnState[plan.Columns.Length];
            for (var i = 0; i < plan.Columns.Length; i++)
            {
                var column = plan.Columns[i];

                // Create a new aggregation for each operator in the composition.
                var operatorStates = new AggregateOperatorState[column.Operators.Length];
                for (var j = 0; j < operatorStates.Length; j++)
                {
                    var op = column.Operators[j];
                    var valueColumnIndex = column.ValueColumnIndices[j];

                    operatorStates[j] = new AggregateOperatorState(
                        valueColumnIndex,
                        CreateAggregation(op.AggregationName, op.AdditionalParameters, direction));
                }

                columns[i] = new AggregatedColumnState(
                    operatorStates,
                    column.Modification);
            }

            groupState = new GroupAggregateState(columns);
            groups.Add(groupKey, groupState);
            return true;
        }

        /// <summary>
        /// Forward traversal uses only the forward table. Backward traversal first tries the
        /// reverse table, then falls back to the forward one. For example, "first" while scanning
        /// backward builds a LastAggregation, because the earliest event is the last one seen.
        /// </summary>
        private static Aggregation CreateAggregation(string aggregationName, object[] aggregationParameters,
            TraversalDirection direction)
        {
            Func<object[], Aggregation>? fn2;
            if (direction == TraversalDirection.Forward)
            {
                if (!ForwardAggregationFactories.TryGetValue(aggregationName, out fn2))
                    throw new NotImplementedException($"Aggregation {aggregationName} is not implemented");
            }
            else
            {
                if (!ReverseAggregationFactories.TryGetValue(aggregationName, out fn2) &&
                    !ForwardAggregationFactories.TryGetValue(aggregationName, out fn2))
                    throw new NotImplementedException($"Aggregation {aggregationName} is not implemented");
            }

            return fn2(aggregationParameters);
        }

        /// <summary>
        /// Runs the timeseries aggregation with no groupings over no rows. The empty-key group
        /// guarantees exactly one result row, whose children are the values an empty slice
        /// produces.
        /// </summary>
        private static object[][] CreateFillRowset(TimeseriesPlan tsr, QueryExecutionState state)
        {
            var aggregationPlan = new AggregationPlan(
                tsr.Aggregation.ProjectedColumns,
                tsr.Aggregation.Columns,
                Array.Empty<GroupingInstruction>(),
                tsr.Aggregation.Filter, null, null, null, null, false);
            IEnumerator<QueryRow>? filler = null;
            var fillRow = ExecuteAggregation(ref filler!, aggregationPlan,
                    TraversalDirection.Forward, DateTime.MinValue, DateTime.MinValue, state)
                .Single();
            return fillRow.Children.Select(p => p.Values).ToArray();
        }

        /// <summary>
        /// Grouping labels come first, followed by aggregate labels that fall back to an
        /// index-based label.
        /// </summary>
        private static string[] GetColumns(AggregationPlan aggregation)
        {
            var columnNames = aggregation.Groupings
                .Select((g, _) => g.LabelOrDefault())
                .Concat(aggregation.Columns!.Select((c, i) => c.LabelOrDefault(i)));
            return columnNames.ToArray();
        }

        /// <summary>
        ///     Executes the continuous plan against the store and returns a stream of rows.
        /// </summary>
        private static IEnumerable<Row> ExecuteAggregationPlan(AggregationPlan plan,
            IEventStore store, TraversalDirection direction,
            DateTimeRangeBounds bounds, QueryExecutionState state)
        {
            // Returns an array rather than a lazy sequence, so the using-scoped enumerator is
            // fully consumed before it is disposed.
            var projection = ComputeProjection(state.Now, bounds, direction, plan.ProjectedColumns, plan.Filter,
                plan.IndexExpression);
            using var enumerator = store.Project(projection, new object[projection.Columns.Length],
                    state.Cancel, state.Statistics)
                .GetEnumerator();
            IEnumerator<QueryRow>? nonNullEnumerator = null;
            if (enumerator.MoveNext()) nonNullEnumerator = enumerator;

            // An open bound becomes MinValue or MaxValue, so the slice check inside
            // ExecuteAggregation lets every scanned row through.
            return ExecuteAggregation(ref nonNullEnumerator!,
                plan, direction,
                projection.Bounds.Start ?? DateTime.MinValue,
                projection.Bounds.End ?? DateTime.MaxValue,
                state);
        }

        /// <summary>
        /// Lazy: the scan starts only when the rowset is enumerated, and no projection buffer is
        /// supplied.
        /// </summary>
        private static IEnumerable<Row> ExecuteSimpleProjectionPlan(SimpleProjectionPlan plan,
            IEventStore store, TraversalDirection direction,
            DateTimeRangeBounds bounds, QueryExecutionState state)
        {
            var projection = ComputeProjection(state.Now, bounds, direction, plan.Columns, plan.Filter,
                plan.IndexExpression);
            foreach (var queryRow in store.Project(projection, null, state.Cancel, state.Statistics))
                yield return new Row(queryRow.ColumnValues);
        }

        /// <summary>
        /// Each column is evaluated once against an empty event, producing a single row.
        /// </summary>
        private static IEnumerable<Row> ExecuteScalarPlan(ScalarPlan plan)
        {
            var rowset = new List<Row>();
            var columnValues = plan.Columns
                .Select(c => c.Value(StructuredEvent.Empty))
                .ToArray();
            rowset.Add(new Row(columnValues));
            return rowset.ToArray();
        }
    }
}
