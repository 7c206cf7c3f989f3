/*
 * Runs a compiled query plan against an event store and returns the outcome as a QueryResult.
 * Execute picks a handler by plan type. Time-slicing and time-series plans cut the range into
 * fixed-width slices and aggregate each slice into per-group rows, taking slices from a cache
 * where one is supplied. Aggregation and projection plans stream rows into either an arrival-order
 * buffer or a sorted top-N buffer bounded by the row limit. One QueryExecutionState is shared by
 * every step for cancellation checks, the evaluation time, working-row counts and statistics, and
 * each handler calls its Complete() once when building the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Seq.MemoryEncoding;
using Seq.Storage.Events;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Queries.Caching;
using Seq.Storage.Queries.Executor.Aggregate;
using Seq.Storage.Queries.Planner;
using Seq.Storage.Structured;

namespace Seq.Storage.Queries.Executor
{
    static class QueryExecutor
    {
        /// <summary>
        /// Validates the arguments, then tests the plan against each supported type in turn, and
        /// the first match handles it. Regex timeouts and SeqQueryExecutionException become a
        /// QueryResult carrying the message instead of being thrown. A plan that matches no type
        /// reaches the NotImplementedException at the end.
        /// </summary>
        public static QueryResult Execute(QueryPlan plan, IEventStore store, DateTime? rangeStartUtc, DateTime? rangeEndUtc, CancellationToken cancel, DateTime now, QueryCache cache = null)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (store == null) throw new ArgumentNullException("store");

            // Comparisons between nullable DateTimes are false when either side is null, so an
            // open-ended range passes. Only two given bounds with start at or after end are
            // rejected, for example equal start and end.
            if (rangeStartUtc >= rangeEndUtc) throw new ArgumentException("The time span queried must be of non-zero duration.");

            try
            {
                // Each handler enumerates its lazy rowset in full before returning. All store
                // reads, and the exceptions they raise, therefore happen while this context is
                // open and inside the try block.
                using (OperatorExecutionContext.BeginExecutionContext(now))
                {
                    var state = new QueryExecutionState(cancel, now);

                    // TimeseriesPlan is tested before TimeSlicingPlan because a TimeseriesPlan is
                    // also passed as a TimeSlicingPlan below. Testing the other way round would
                    // send time-series queries down the flat time-slicing path.
                    var ts = plan as TimeseriesPlan;
                    if (ts != null)
                        return CreateTimeseriesResult(store, rangeStartUtc, rangeEndUtc, state, ts, cache);

                    var tsp = plan as TimeSlicingPlan;
                    if (tsp != null)
                        return CreateTimeSlicingResult(store, rangeStartUtc, rangeEndUtc, state, tsp, cache);

                    var ag = plan as AggregationPlan;
                    if (ag != null)
                        return CreateAggregationResult(store, rangeStartUtc, rangeEndUtc, state, ag);

                    var sp = plan as SimpleProjectionPlan;
                    if (sp != null)
                        return CreateSimpleProjectionResult(store, rangeStartUtc, rangeEndUtc, state, sp);

                    var scp = plan as ScalarPlan;
                    if (scp != null)
                        return CreateScalarResult(state, scp);
                }
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // Bubble these error messages up to the HTTP layer, they can be useful guidance.
                return new QueryResult(new[] {"The pattern provided for a `like` clause or regular expression cannot be executed without consuming excessive server resources."}, (string)null);
            }
            catch (SeqQueryExecutionException ex)
            {
                // Bubble these error messages up to the HTTP layer, they can be useful guidance.
                return new QueryResult(new[] {ex.Message}, (string)null);
            }

            throw new NotImplementedException(string.Format("Query plan {0} cannot be executed.", plan));
        }

        /// <summary>
        /// Pivots slice-major rows into one series per group key. Each slice row holds its start
        /// time in Values[0]; its children are group rows, whose own children are the aggregate
        /// rows.
        /// </summary>
        static QueryResult CreateTimeseriesResult(IEventStore store, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state, TimeseriesPlan tsr, QueryCache cache)
        {
            var columns = GetColumns(tsr.Aggregation);
            TraversalDirection direction = tsr.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;
            var rowset = ExecuteTimeSlicingPlan(tsr, store, direction, rangeStartUtc, rangeEndUtc, state, cache);

            var timeseriesIndex = new Dictionary<GroupKey, TimeseriesBuilder>();
            var timestamps = new List<DateTime>();
            foreach (var slice in rowset)
            {
                var sliceStartUtc = (DateTime)slice.Values[0];
                // Every slice start is recorded, even when the slice has no groups, so each series
                // builder sees the complete timeline.
                timestamps.Add(sliceStartUtc);
                foreach (var group in slice.Children)
                {
                    // GroupKey is built from the group row's values, so the same grouping values
                    // in different slices map to the same series.
                    var groupKey = new GroupKey(group.Values);

                    TimeseriesBuilder timeseries;
                    if (!timeseriesIndex.TryGetValue(groupKey, out timeseries))
                    {
                        timeseries = new TimeseriesBuilder(groupKey.AsValues());
                        timeseriesIndex.Add(groupKey, timeseries);
                    }

                    // The slice's aggregate rows are appended only to series that have a group in
                    // this slice. Slices where a group is absent add nothing to that series.
                    var values = group.Children.Select(p => p.Values).ToArray();
                    timeseries.Add(new TimeSlice(sliceStartUtc, values));
                }
            }

            // A single limiter is passed by ref through every series, so rows used by one series
            // reduce what later series may emit. A series that cannot be built within the
            // remaining limit stops the loop.
            var limit = RowLimiter.Create(tsr.RowLimit);
            // This holds the aggregate values computed over zero events. It is passed to every
            // series builder together with the full timestamp list.
            var fillRowset = CreateFillRowset(tsr, state);
            var resultTimeseries = new Timeseries[timeseriesIndex.Values.Count];
            int used = 0;

            foreach (var timeseries in timeseriesIndex.Values)
            {
                Timeseries output;
                if (!timeseries.TryBuildWithinLimit(timestamps, fillRowset, ref limit, out output))
                    break;

                resultTimeseries[used] = output;
                ++used;
                if (limit.IsExhausted)
                    break;
            }

            // The array was sized for every group, so it is trimmed when the limit cut the loop
            // short.
            if (resultTimeseries.Length != used)
                Array.Resize(ref resultTimeseries, used);

            return new QueryResult(columns, resultTimeseries, state.Complete());
        }

        /// <summary>
        /// Returns slices as flat rows. Each row is a group's values followed by one aggregate
        /// row's values, and every row counts against the plan's row limit.
        /// </summary>
        static QueryResult CreateTimeSlicingResult(IEventStore store, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state, TimeSlicingPlan ts, QueryCache cache)
        {
            var columns = GetColumns(ts.Aggregation);
            TraversalDirection direction = ts.TimeOrderDescending ? TraversalDirection.Backward : TraversalDirection.Forward;
            var rowset = ExecuteTimeSlicingPlan(ts, store, direction, rangeStartUtc, rangeEndUtc, state, cache);

            var resultColumns = new List<TimeSlice>();
            var limit = RowLimiter.Create(ts.RowLimit);

            foreach (var slice in rowset)
            {
                // TakeWhile calls AddOrSignalLimit once per candidate row. The first row that hits
                // the limit is dropped, and no further rows in the slice are produced.
                var values = slice.Children
                    .SelectMany(g => g.Children, (g, p) => g.Values.Concat(p.Values).ToArray())
                    .TakeWhile(o => !limit.AddOrSignalLimit())
                    .ToArray();

                if (values.Length == 0)
                {
                    // An empty slice is still emitted but is charged one row of the limit. Without
                    // that charge, a long run of empty slices would never use up the limit.
                    if (limit.IsExhausted)
                        break;

                    // outputting something should mean successive iterations don't need to run
                    if (limit.AddOrSignalLimit())
                        break;
                }

                // Values[0] of a slice row is its start time, set when the slicing code builds the
                // row.
                resultColumns.Add(new TimeSlice((DateTime)slice.Values[0], values));

                if (limit.IsExhausted)
                    break;
            }

            return new QueryResult(columns, resultColumns.ToArray(), state.Complete());
        }

        /// <summary>
        /// Aggregations always read forward over the whole range as a single slice. Each output row
        /// is the group values followed by the aggregate values, in the same order as GetColumns.
        /// </summary>
        static QueryResult CreateAggregationResult(IEventStore store, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state, AggregationPlan ag)
        {
            var columns = GetColumns(ag);
            var rowset = ExecuteAggregationPlan(ag, store, TraversalDirection.Forward, rangeStartUtc, rangeEndUtc, state)
                .SelectMany(g => g.Children, (g, p) => g.Values.Concat(p.Values).ToArray());

            object[][] values;
            // Without orderings, rows keep arrival order and the scan stops as soon as the limit
            // is reached.
            if (ag.Orderings == null)
            {
                values = MaterializeUnorderedRowset(ag, rowset, state);
            }
            else
            {
                values = MaterializeOrderedRowset(ag, columns, ag.Orderings, rowset, state);
            }

            return new QueryResult(columns, values, state.Complete());
        }

        /// <summary>
        /// Keeps the best RowLimit rows in sorted order using insertion sort. The keys array runs
        /// parallel to rows and holds each row's evaluated ordering values. Example with limit 3
        /// ascending and keys [1,4,7]: an incoming 5 orders before the cap 7, lands at index 2 and
        /// replaces 7, giving [1,4,5], and the cap becomes 5. An incoming 9 is then skipped without
        /// any search.
        /// </summary>
        static object[][] MaterializeOrderedRowset(QueryPlan plan, string[] columns, OrderingInstruction[] orderings, IEnumerable<object[]> rowset, QueryExecutionState state)
        {
            // the number of rows possible to be output by the planner MAXes out at 10,000,000.
            // assuming that the row limit falls >under< the soft memory limit, these can safely
            // be materialised up to a soft count limit of 524,288 rows.
            var rows = new object[Math.Min(plan.RowLimit.Count, 524288)][];
            // Both buffers start at the smaller of the limit and 524,288 entries and double only
            // when count overtakes that size.
            var keys = new object[Math.Min(plan.RowLimit.Count, 524288)][];
            var limit = RowLimiter.Create(plan.RowLimit);
            int count = 0, limitValue = (int) plan.RowLimit.Count;

            // The row view wraps rowSlot. Copying each incoming row into that one slot lets the
            // ordering expressions read columns by name without allocating a new view per row.
            var propertySchema = new PropertySchema(columns);
            var rowSlot = new object[columns.Length];
            var row = new SchematicProperties(propertySchema, rowSlot);

            ////
            //// IN THIS METHOD: DO NOT USE `state.AddWorkingRow` FOR SORTED, UNMATERIALISED ROWS - THIS WILL BLOW OUT MEMORY
            ////

            var directions = orderings.Select(o => o.IsDescending).ToArray();

            // Holds the ordering key of the last kept row once the buffer is full. Rows that order
            // at or after it cannot enter the result.
            object[] capOrderValue = null;
            foreach (var incomingRow in rowset)
            {
                // stay in the same slot no matter what happens
                for (int i = 0; i < rowSlot.Length; ++i)
                    rowSlot[i] = incomingRow[i];

                // A new key array is needed for each row because it is stored in keys when the row
                // is kept.
                var orderValues = new object[orderings.Length];
                for (int i = 0; i < orderValues.Length; ++i)
                    orderValues[i] = orderings[i].ValueExpression(row);

                int shiftFrom = 0;

                if (count == limitValue)
                {
                    // We prefill all the buffers up to `limitValue` at the select LIMIT directly.
                    // Because of this, at this LIMIT, we need to start paying attention to the last
                    // value - if this cap'ing order value is equal to or worse (beyond) this value,
                    // we can safely greedily exit this part of the method any subsequent row here
                    // can never fall within the LIMIT.

                    if (capOrderValue == null)
                    {
                        // We've exactly hit the number of rows allowed by the ordering limit for the first time.
                        limit.OnOverflow();

                        // With a zero limit no row can ever be kept, so the scan stops at the
                        // first row. This also avoids reading keys[-1] below.
                        if (limitValue == 0)
                        {
                            break;
                        }
                        capOrderValue = keys[limitValue - 1];
                    }

                    // if this row is equal to or happens after the cap'd ordering value, stop adding rows here
                    if (OrderSameOrAfter(orderValues, capOrderValue, directions))
                        continue;
                }
                else
                {
                    // shiftFrom excludes the slot just added from the binary search, which only
                    // covers the count-1 rows already placed.
                    shiftFrom = 1;
                    ++count;
                    // These two calls should be in pairs.
                    state.AddWorkingRow();
                    // One working row is counted for each of the two parallel buffers that this
                    // entry occupies.
                    state.AddWorkingRow();

                    if (rows.Length < count)
                    {
                        // Doubling uses checked arithmetic, so a count past int range throws
                        // OverflowException instead of wrapping to a negative size.
                        Array.Resize(ref rows, checked (count * 2));
                        Array.Resize(ref keys, checked (count * 2));
                    }
                }

                // When the buffer is full, the search spans all count rows. The shift loop then
                // overwrites the last entry, which is how the worst row is dropped.
                int targetIndex = FindInsertionPoint(keys, count - shiftFrom, orderValues, directions);

                // we know where we need to move the event to and where to place it instead; try to shift 1 backwards (we know _it_ can make it)
                for (int shiftTo = count - 1; shiftTo > targetIndex; --shiftTo)
                {
                    rows[shiftTo] = rows[shiftTo - 1];
                    keys[shiftTo] = keys[shiftTo - 1];
                }

                // The original incoming array is stored, not rowSlot, because rowSlot is
                // overwritten by the next row.
                rows[targetIndex] = incomingRow;
                keys[targetIndex] = orderValues;

                // Once the buffer fills, the cap is refreshed to its last key after each
                // insertion, so later rows are compared against the current worst kept row.
                if (count == limitValue)
                {
                    // We know for sure that the EARLIEST this row can be preserved for is during the upcoming execution;
                    // save that evaluation by capping the previous value at the end of the list now that it's placed.
                    capOrderValue = keys[count - 1];
                    // Table now filled
                }
            }

            // The buffers can be larger than count because of the initial size or doubling, so the
            // result is trimmed to the rows actually kept.
            if (rows.Length != count)
                Array.Resize(ref rows, count);

            return rows;
        }

        /// <summary>
        /// Binary search over the first count keys. It returns the index of an equal key if it
        /// meets one; otherwise it returns the first position whose key orders after toInsert.
        /// Example: keys [2,5,9] and 6 gives mid 1 (5 before, begin 2), then mid 2 (9 after, end
        /// 1), and returns 2. A count of 0 returns 0.
        /// </summary>
        static int FindInsertionPoint(object[][] list, int count, object[] toInsert, bool[] directions)
        {
            var begin = 0;
            var end = count - 1;
            while (begin <= end)
            {
                var mid = (begin + end) / 2;
                var val = list[mid];
                if (OrderBefore(val, toInsert, directions))
                {
                    begin = mid + 1;
                    continue;
                }

                if (OrderAfter(val, toInsert, directions))
                {
                    end = mid - 1;
                    continue;
                }
                return mid;
            }
            return begin;
        }

        /// <summary>
        /// Lexicographic comparison over the ordering columns. Each column's
        /// Comparer&lt;object&gt;.Default result is negated when that column is descending, and the
        /// first unequal column decides. Fully equal keys return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool OrderAfter(object[] test, object[] target, bool[] descs)
        {
            for (int i = 0; i < test.Length; ++i)
            {
                int cmp = Comparer<object>.Default.Compare(test[i], target[i]);
                if (descs[i])
                    cmp = -cmp;

                if (cmp > 0)
                    return true;
                if (cmp < 0)
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Mirror of OrderAfter: true only when the first unequal column places test earlier. Equal
        /// keys return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool OrderBefore(object[] test, object[] target, bool[] descs)
        {
            for (int i = 0; i < test.Length; ++i)
            {
                int cmp = Comparer<object>.Default.Compare(test[i], target[i]);
                if (descs[i])
                    cmp = -cmp;

                if (cmp < 0)
                    return true;
                if (cmp > 0)
                    return false;
            }

            return false;
        }
        
        /// <summary>
        /// True for keys that are equal to target as well as for keys that order after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool OrderSameOrAfter(object[] test, object[] target, bool[] descs)
        {
            return OrderAfter(test, target, descs) || !OrderBefore(test, target, descs);
        }

        /// <summary>
        /// Buffers rows in arrival order until the limiter refuses one. The initial size is the
        /// smaller of the limit and 1,048,576, and the buffer doubles when full.
        /// </summary>
        static object[][] MaterializeUnorderedRowset(QueryPlan plan, IEnumerable<object[]> rowset, QueryExecutionState state)
        {
            // the number of rows possible to be output by the planner MAXes out at 10,000,000.
            // assuming that the row limit falls >under< the soft memory limit, these can safely
            // be materialised up to a soft count limit of 1,048,576 rows.
            var rows = new object[Math.Min(plan.RowLimit.Count, 1048576)][];
            var limit = RowLimiter.Create(plan.RowLimit);
            var periodicCheck = state.CreatePeriodicCancellationCheck();

            foreach (var incomingRow in rowset)
            {
                // The limiter's count before adding is the slot index for this row, so accepted
                // rows fill indexes 0, 1, 2 and so on without gaps.
                int index = limit.Count;
                if (limit.AddOrSignalLimit())
                    break;
                // The cancellation check runs after the limit test, so the row that ends the scan
                // is not checked.
                periodicCheck.CheckNow();

                state.AddWorkingRow();

                if (rows.Length == index)
                    Array.Resize(ref rows, checked (rows.Length * 2));

                rows[index] = incomingRow;
            }

            // limit.Count equals the number of rows stored, so trimming to it drops the unused
            // tail.
            if (rows.Length != limit.Count)
                Array.Resize(ref rows, limit.Count);

            return rows;
        }

        /// <summary>
        /// Column labels come from each column's label, with the column index as the fallback. Rows
        /// are read forward, and the same ordered or unordered materializers as aggregation apply
        /// the row limit.
        /// </summary>
        static QueryResult CreateSimpleProjectionResult(IEventStore store, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state, SimpleProjectionPlan sp)
        {
            var columns = sp.Columns.Select((s, i) => s.LabelOrDefault(i)).ToArray();

            IEnumerable<object[]> rowset = ExecuteSimpleProjectionPlan(sp, store, TraversalDirection.Forward, rangeStartUtc, rangeEndUtc, state)
                .Select(r => r.Values);

            object[][] values;
            if (sp.Orderings != null)
            {
                values = MaterializeOrderedRowset(sp, columns, sp.Orderings, rowset, state);
            }
            else
            {
                values = MaterializeUnorderedRowset(sp, rowset, state);
            }

            return new QueryResult(columns, values, state.Complete());
        }

        /// <summary>
        /// Evaluates the columns once against StructuredEvent.Empty, so no store is read and the
        /// range arguments play no part.
        /// </summary>
        static QueryResult CreateScalarResult(QueryExecutionState state, ScalarPlan scp)
        {
            var columns = scp.Columns.Select((s, i) => s.LabelOrDefault(i)).ToArray();

            var rowset = ExecuteScalarPlan(scp)
                .Select(r => r.Values);

            return new QueryResult(columns, rowset.ToArray(), state.Complete());
        }

        /// <summary>
        /// Builds an ungrouped aggregation with the time-series columns and filter and runs it with
        /// a null enumerator and empty bounds, so no events are consumed. With no groupings,
        /// ExecuteAggregation creates the empty-key group up front, which is the single row
        /// Single() expects. Its children are the aggregate values over zero events.
        /// </summary>
        static object[][] CreateFillRowset(TimeseriesPlan tsr, QueryExecutionState state)
        {
            var totalPlan = new AggregationPlan(tsr.Aggregation.Columns, new GroupingInstruction[0], tsr.Aggregation.Filter, null, null, null);
            IEnumerator<StructuredEvent> unusedEnum = null;
            return ExecuteAggregation(ref unusedEnum, totalPlan, TraversalDirection.Forward, DateTime.MinValue, DateTime.MinValue, state)
                .Single()
                .Children
                .Select(p => p.Values)
                .ToArray();
        }

        /// <summary>
        /// Group labels come first, then aggregate labels with index fallbacks, matching how result
        /// rows concatenate group values and aggregate values.
        /// </summary>
        static string[] GetColumns(AggregationPlan aggregation)
        {
            return aggregation.Groupings.Select(g => g.LabelOrDefault()).Concat(aggregation.Columns.Select((c, i) => c.LabelOrDefault(i))).ToArray();
        }

        /// <summary>
        /// A lazy iterator, so the missing-lower-bound exception is thrown on first enumeration,
        /// inside Execute's catch. An open end is closed at the query's evaluation time. With a
        /// cache, each partition is served either from its stored row or by running a live scan
        /// over just that partition's bounds.
        /// </summary>
        internal static IEnumerable<Row> ExecuteTimeSlicingPlan(TimeSlicingPlan plan, IEventStore store, TraversalDirection direction, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state, QueryCache queryCache)
        {
            var fullRange = ComputeFullRange(state.Now, rangeStartUtc, rangeEndUtc, direction, plan.Aggregation.Filter);

            fullRange.RangeEndUtc = fullRange.RangeEndUtc ?? state.Now;
            if (fullRange.RangeStartUtc == null)
                throw new SeqQueryExecutionException("Queries that group by `time()` must specify a lower bound on `@Timestamp`, for example `@Timestamp >= Now() - 1d`.");

            // The cache is looked up by plan and start time. A null here, whether no cache was
            // passed or no cached result applies, falls back to a single live scan of the full
            // range.
            var resultCache = queryCache?.TryGetTemporalResultCache(plan, fullRange.RangeStartUtc.Value);
            if (resultCache == null)
            {
                foreach (var row in ExecuteTimeSlicingPlanPart(plan, store, fullRange, state))
                    yield return row;
                yield break;
            }

            foreach (var cachedPartition in resultCache.GetPartitions(fullRange.RangeStartUtc.Value, fullRange.RangeEndUtc.Value, plan.TimeOrderDescending))
            {
                if (cachedPartition.IsCached)
                {
                    yield return cachedPartition.CachedRow;
                    continue;
                }

                // The live scan keeps the full range's direction, filter and event-type test and
                // replaces only the bounds with the partition's.
                var uncachedRange = fullRange;
                uncachedRange.RangeStartUtc = cachedPartition.RangeStartUtc;
                uncachedRange.RangeEndUtc = cachedPartition.RangeEndUtc;
                foreach (var row in ExecuteTimeSlicingPlanPart(plan, store, uncachedRange, state))
                {
                    // Each live slice is stored under its start time as it is yielded, so later
                    // queries can reuse it.
                    resultCache.Add(cachedPartition, (DateTime)row.Values[0], row);
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Makes one store scan and walks it slice by slice, with every slice consuming from the
        /// same enumerator. A null enumerator means the scan is empty. Slices still run across the
        /// whole range, aggregating over nothing where there are no events. Both bounds must be
        /// set; the caller ensures this.
        /// </summary>
        internal static IEnumerable<Row> ExecuteTimeSlicingPlanPart(TimeSlicingPlan plan, IEventStore store, StorageRange range, QueryExecutionState state)
        {
            using (IEnumerator<StructuredEvent> fullRange = store.Get(range, state.Statistics).GetEnumerator())
            {
                var labels = new[] {"time"};
                IEnumerator<StructuredEvent> enumerator = null;
                // MoveNext primes Current before any slice test reads it. The enumerator is shared
                // by ref, and ExecuteAggregation sets it to null when the scan runs out.
                if (fullRange.MoveNext())
                    enumerator = fullRange;

                var direction = range.Direction;
                var rangeStartUtc = range.RangeStartUtc.Value;
                var rangeEndUtc = range.RangeEndUtc.Value;

                if (direction == TraversalDirection.Forward)
                {
                    var sliceStart = rangeStartUtc;
                    // Only the first slice end is clamped to the range end. Example: 00:00 to
                    // 01:00 with a 25-minute interval gives slice starts 00:00, 00:25 and 00:50.
                    var sliceEnd = new DateTime(Math.Min(rangeEndUtc.Ticks, (sliceStart + plan.Interval).Ticks), DateTimeKind.Utc);
                    do
                    {
                        Row[] aggregatedValues;

                        const TraversalDirection dir = TraversalDirection.Forward;
                        // If the next event is not inside this slice, the slice is aggregated over
                        // a null enumerator. The shared enumerator is left untouched and its event
                        // waits for a later slice.
                        if (enumerator != null && enumerator.Current.UtcTimestamp >= sliceStart && enumerator.Current.UtcTimestamp < sliceEnd)
                        {
                            aggregatedValues = ExecuteAggregation(ref enumerator, plan.Aggregation, dir, sliceStart, sliceEnd, state);
                        }
                        else
                        {
                            IEnumerator<StructuredEvent> nothing = null;
                            aggregatedValues = ExecuteAggregation(ref nothing, plan.Aggregation, dir, sliceStart, sliceEnd, state);
                        }

                        // Empty slices are emitted unless a group filter is set and removed every
                        // group.
                        if (plan.Aggregation.GroupFilter == null || aggregatedValues.Length != 0)
                        {
                            state.AddWorkingRow();
                            yield return new Row(labels, new object[] {sliceStart}, aggregatedValues);
                        }

                        sliceStart = sliceStart.Add(plan.Interval);
                        sliceEnd = sliceStart + plan.Interval;
                    } while (sliceStart < rangeEndUtc);
                }
                else
                {
                    const TraversalDirection dir = TraversalDirection.Backward;

                    // Backward slices stay aligned to the range start, so the newest slice holds
                    // the remainder. Example: 00:00 to 01:00 with 25-minute slices gives a
                    // remainder of 10 minutes, so slices are 00:50–01:00, 00:25–00:50 and
                    // 00:00–00:25. An exact multiple gives a full-width first slice.
                    var diff = (rangeEndUtc - rangeStartUtc).Ticks % plan.Interval.Ticks;
                    if (diff == 0)
                        diff = plan.Interval.Ticks;
                    // Max keeps a range shorter than one interval inside its own start.
                    var sliceStart = new DateTime(Math.Max(rangeStartUtc.Ticks, rangeEndUtc.Ticks - diff), DateTimeKind.Utc);
                    var sliceEnd = rangeEndUtc;

                    do
                    {
                        Row[] valueRow;

                        if (enumerator != null && enumerator.Current.UtcTimestamp >= sliceStart && enumerator.Current.UtcTimestamp < sliceEnd)
                        {
                            valueRow = ExecuteAggregation(ref enumerator, plan.Aggregation, dir, sliceStart, sliceEnd, state);
                        }
                        else
                        {
                            IEnumerator<StructuredEvent> nothing = null;
                            valueRow = ExecuteAggregation(ref nothing, plan.Aggregation, dir, sliceStart, sliceEnd, state);
                        }

                        if (plan.Aggregation.GroupFilter == null || valueRow.Length != 0)
                        {
                            state.AddWorkingRow();
                            yield return new Row(labels, new object[] {sliceStart}, valueRow);
                        }

                        // Stepping back past the range start ends the loop, so the oldest slice
                        // begins exactly at the range start.
                        sliceStart = sliceStart.Add(-plan.Interval);
                        sliceEnd = sliceStart + plan.Interval;
                    } while (sliceStart >= rangeStartUtc);
                }
            }
        }

        /// <summary>
        /// Without a filter, the given bounds pass through unchanged. With a filter,
        /// TryApplyRangeConstraint may tighten the bounds from the filter's timestamp conditions
        /// and return the predicate that still needs applying per event. Otherwise the whole filter
        /// is applied. The event-type test is copied in both cases.
        /// </summary>
        static StorageRange ComputeFullRange(DateTime now, DateTime? rangeStartUtc, DateTime? rangeEndUtc, TraversalDirection direction, FilterPlan filterPlan = null)
        {
            var range = new StorageRange
            {
                Direction = direction,
            };

            if (filterPlan == null)
            {
                range.RangeStartUtc = rangeStartUtc;
                range.RangeEndUtc = rangeEndUtc;
            }
            else
            {
                range.IsRelevantEventType = filterPlan.IsRelevantEventType;

                DateTime? rangeStartUtc1, rangeEndUtc1;
                FilterPlanPredicate filter;
                if (filterPlan.TryApplyRangeConstraint(now, rangeStartUtc, rangeEndUtc,
                    out rangeStartUtc1, out rangeEndUtc1,
                    out filter))
                {
                    range.RangeStartUtc = rangeStartUtc1;
                    range.RangeEndUtc = rangeEndUtc1;
                    range.Filter = filter;
                }
                else
                {
                    range.RangeStartUtc = rangeStartUtc;
                    range.RangeEndUtc = rangeEndUtc;
                    range.Filter = filterPlan;
                }
            }

            return range;
        }

        /// <summary>
        /// Reads events from the shared enumerator while they remain inside the slice in the
        /// traversal direction, grouping and updating aggregate state. The first event outside is
        /// left as Current for the next slice. Groups that fail the group filter are dropped from
        /// the returned rows.
        /// </summary>
        static Row[] ExecuteAggregation(ref IEnumerator<StructuredEvent> enumerator, AggregationPlan plan, TraversalDirection direction, DateTime sliceStartUtc, DateTime sliceEndUtc, QueryExecutionState state)
        {
            var groups = new Dictionary<GroupKey, GroupAggregateState>();

            var groupLabels = plan.Groupings.Select(g => g.LabelOrDefault()).ToArray();
            var aggregateLabels = plan.Columns.Select(c => c.Label).ToArray();

            var periodicCheck = state.CreatePeriodicCancellationCheck();

            // An ungrouped plan creates its single group before reading. It therefore yields one
            // row even when there are no events, whereas grouped plans yield no rows then.
            if (plan.Groupings.Length == 0)
            {
                GroupAggregateState groupState;
                if (GetOrAddGroupAggregateState(plan, direction, GroupKey.Empty, groups, out groupState))
                    state.AddWorkingRow();
                // Only the far bound in the traversal direction is tested. The caller checked the
                // near bound before passing a non-null enumerator.
                while (enumerator != null && (direction == TraversalDirection.Backward ? enumerator.Current.UtcTimestamp >= sliceStartUtc : enumerator.Current.UtcTimestamp < sliceEndUtc))
                {
                    var current = enumerator.Current;
                    groupState.Update(current, state);
                    if (!enumerator.MoveNext())
                        enumerator = null;
                    periodicCheck.CheckNow();
                }
            }
            else
            {
                // The key buffer is reused across events until a new group keeps it as its key.
                // After that a fresh buffer is allocated.
                var groupValues = new object[plan.Groupings.Length];
                while (enumerator != null && (direction == TraversalDirection.Backward ? enumerator.Current.UtcTimestamp >= sliceStartUtc : enumerator.Current.UtcTimestamp < sliceEndUtc))
                {
                    var incomingEvent = enumerator.Current;
                    
                    for (int i = 0; i < plan.Groupings.Length; ++i)
                        groupValues[i] = plan.Groupings[i].Key(incomingEvent);

                    var groupKey = new GroupKey(groupValues);

                    GroupAggregateState groupState;
                    if (GetOrAddGroupAggregateState(plan, direction, groupKey, groups, out groupState))
                    {
                        // key set shared between rows means we need to stop using the groupValue variable.
                        // the groupKey class itself is aware of this immutability requirement.
                        groupValues = new object[plan.Groupings.Length];
                        state.AddWorkingRow();
                    }

                    groupState.Update(incomingEvent, state);
                    if (!enumerator.MoveNext())
                        enumerator = null;
                    periodicCheck.CheckNow();
                }
            }

            // Sized for every group and trimmed after filtering.
            var rows = new Row[groups.Count];
            int used = 0;
            foreach (var group in groups)
            {
                var aggValues = group.Value.MakeColumnValues(aggregateLabels);
                var groupKey = group.Key.AsValues();
                if (plan.GroupFilter != null)
                {
                    var condition = plan.GroupFilter(ToAggregateColumnDictionary(groupLabels, groupKey, aggValues));
                    // Only a boxed true keeps a group. False, null or any non-boolean result drops
                    // it.
                    if (!true.Equals(condition))
                        continue;
                }

                rows[used] = new Row(groupLabels, groupKey, aggValues);
                ++used;
            }

            if (used != rows.Length)
                Array.Resize(ref rows, used);

            return rows;
        }

        /// <summary>
        /// Builds the name-to-value map that the group filter sees. Group labels are always
        /// included, but aggregate labels and values only when there is exactly one aggregate row.
        /// Null labels are skipped, and a later entry with the same label overwrites an earlier
        /// one, so an aggregate label wins over a matching group label.
        /// </summary>
        static Dictionary<string, object> ToAggregateColumnDictionary(string[] groupLabels, object[] groupValues, Row[] aggregatedValues)
        {
            // Unpack the row into named columns
            if (aggregatedValues.Length == 1)
            {
                // We're able to inline aggregations such that they only return one value and can be accessed without a name and as a single value
                var element = aggregatedValues[0];
                var d = new Dictionary<string, object>(groupLabels.Length + element.Labels.Length);

                for (int i = 0; i < groupLabels.Length; ++i)
                {
                    var label = groupLabels[i];
                    if (label != null)
                        d[label] = groupValues[i];
                }

                for (int i = 0; i < element.Values.Length; ++i)
                {
                    var label = element.Labels[i];
                    if (label != null)
                        d[label] = element.Values[i];
                }

                return d;
            }

            {
                var d = new Dictionary<string, object>(groupLabels.Length);

                for (int i = 0; i < groupLabels.Length; ++i)
                {
                    var label = groupLabels[i];
                    if (label != null)
                        d[label] = groupValues[i];
                }

                return d;
            }
        }

        /// <summary>
        /// Returns true only when a new group is created. Callers rely on this to count a working
        /// row and to stop reusing the key buffer.
        /// </summary>
        static bool GetOrAddGroupAggregateState(AggregationPlan plan, TraversalDirection direction, GroupKey groupKey, Dictionary<GroupKey, GroupAggregateState> groups, out GroupAggregateState groupState)
        {
            if (groups.TryGetValue(groupKey, out groupState))
                return false;

            // Each column gets its own aggregation instance, chosen for the traversal direction,
            // so groups never share state.
            var aggregates = plan.Columns.Select(c => new AggregatedColumnState(c.Value, CreateAggregation(c.AggregationName, c.AggregationParameters, direction), c.Modification))
                .ToArray();

            groupState = new GroupAggregateState(aggregates);
            groups.Add(groupKey, groupState);
            return true;
        }

        /// <summary>
        /// Maps aggregation names to factories for a forward scan. Percentile, top and bottom unbox
        /// their first parameter as decimal, so a parameter boxed as any other type throws
        /// InvalidCastException.
        /// </summary>
        static readonly Dictionary<string, Func<object[], Aggregation>> ForwardAggregationFactories = new Dictionary<string, Func<object[], Aggregation>>
        {
            {"count", _ => new CountAggregation()},
            {"count_distinct", _ => new CountDistinctAggregation()},
            {"sum", _ => new SumAggregation()},
            {"min", _ => new MinAggregation()},
            {"max", _ => new MaxAggregation()},
            {"mean", _ => new MeanAggregation()},
            {"percentile", p => new PercentileAggregation((decimal) p[0]) },
            {"distinct", _ => new DistinctAggregation()},
            {"first", _ => new FirstAggregation()},
            {"last", _ => new LastAggregation()},
            {"top", p => new TopAggregation((decimal) p[0])},
            {"bottom", p => new BottomAggregation((decimal) p[0])},
            {"names", p => new NamesAggregation()},
            {"any", p => new AnyAggregation()},
            {"all", p => new AllAggregation()}
        };

        /// <summary>
        /// A backward scan meets events in reverse order. For that direction, first is swapped with
        /// last and top with bottom; names not listed here use the forward table.
        /// </summary>
        static readonly Dictionary<string, Func<object[], Aggregation>> ReverseAggregationFactories = new Dictionary<string, Func<object[], Aggregation>>
        {
            {"first", _ => new LastAggregation()},
            {"last", _ => new FirstAggregation()},
            {"top", p => new BottomAggregation((decimal) p[0])},
            {"bottom", p => new TopAggregation((decimal) p[0])},
        };

        /// <summary>
        /// Unknown names throw NotImplementedException. Execute does not catch this, so it reaches
        /// the caller.
        /// </summary>
        static Aggregation CreateAggregation(string aggregationName, object[] aggregationParameters, TraversalDirection direction)
        {
            Func<object[], Aggregation> agctr;
            if (direction == TraversalDirection.Forward)
            {
                if (!ForwardAggregationFactories.TryGetValue(aggregationName, out agctr))
                    throw new NotImplementedException(string.Format("Aggregation {0} is not implemented", aggregationName));
            }
            else
            {
                // The reverse table is tried first, then the forward table.
                if (!ReverseAggregationFactories.TryGetValue(aggregationName, out agctr) &&
                    !ForwardAggregationFactories.TryGetValue(aggregationName, out agctr))
                    throw new NotImplementedException(string.Format("Aggregation {0} is not implemented", aggregationName));
            }

            return agctr(aggregationParameters);
        }

        /// <summary>
        /// Treats the whole range as one slice, with open bounds widened to MinValue and MaxValue.
        /// This method is not an iterator: ExecuteAggregation consumes the events and returns an
        /// array before the using block disposes the store enumerator.
        /// </summary>
        internal static IEnumerable<Row> ExecuteAggregationPlan(AggregationPlan plan, IEventStore store, TraversalDirection direction, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state)
        {
            var fullRange = ComputeFullRange(state.Now, rangeStartUtc, rangeEndUtc, direction, plan.Filter);

            using (var fullRangeEnumerator = store.Get(fullRange, state.Statistics).GetEnumerator())
            {
                IEnumerator<StructuredEvent> enumerator = null;
                if (fullRangeEnumerator.MoveNext())
                    enumerator = fullRangeEnumerator;

                return ExecuteAggregation(ref enumerator, plan, direction, fullRange.RangeStartUtc ?? DateTime.MinValue, fullRange.RangeEndUtc ?? DateTime.MaxValue, state);
            }
        }

        /// <summary>
        /// Lazily yields one row per stored event in store order. The cancellation check runs only
        /// when the consumer asks for the next row, so a consumer that stops at its row limit ends
        /// the scan.
        /// </summary>
        internal static IEnumerable<Row> ExecuteSimpleProjectionPlan(SimpleProjectionPlan plan, IEventStore store, TraversalDirection direction, DateTime? rangeStartUtc, DateTime? rangeEndUtc, QueryExecutionState state)
        {
            // projections don't need to specify ranges (but do = finite results and query termination)
            var fullRange = ComputeFullRange(state.Now, rangeStartUtc, rangeEndUtc, direction, plan.Filter);

            var labels = plan.Columns.Select(c => c.Label).ToArray();

            var periodicCancellationCheck = state.CreatePeriodicCancellationCheck();

            foreach (var evt in store.Get(fullRange, state.Statistics))
            {
                // A new array is needed per event because the materializers keep each row.
                var row = new object[plan.Columns.Length];
                for (int i = 0; i < plan.Columns.Length; ++i)
                    row[i] = plan.Columns[i].Value(evt);

                yield return new Row(labels, row, null);
                periodicCancellationCheck.CheckNow();
            }
        }

        internal static IEnumerable<Row> ExecuteScalarPlan(ScalarPlan plan)
        {
            var columns = plan.Columns.Select(c => c.Label).ToArray();
            var results = new List<Row>();

            // The scalar expressions are evaluated once against an empty event, giving exactly one
            // row.
            var row = plan.Columns.Select(c => (object)c.Value(StructuredEvent.Empty)).ToArray();
            results.Add(new Row(columns, row, null));

            return results.ToArray();
        }
    }
}
