/*
 * Wraps an event store so that adding, deleting and draining events also invalidate the matching
 * time span in a query cache, and runs text queries and filtered retrievals over the store. Writes
 * go to the underlying store first and then invalidate the cache, while Get, Project and
 * UpdateIndexes pass straight through. Query parses the text, binds variables, plans it with an
 * optional strict filter and index expression, and hands the plan to an executor that shares the
 * same query cache. The filter methods build an EventStoreRange through CreateRange from a cached
 * strict filter plan. They then retrieve or delete inside an operator execution context opened
 * with the same clock reading used to build the range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Serilog;
using Flare.Events;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Parser;
using Flare.Indexes;
using Flare.Indexes.Expressions;
using Flare.Queries.Caching;
using Flare.Queries.Executor;
using Flare.Queries.Deprecated;
using Flare.Queries.Parser;
using Flare.Queries.Planner;
using Flare.Storage;
using Flare.Time;
using Flare.Variables;
using FilterPlan = Flare.Expressions.FilterPlan;
using FilterPlanPredicate = Flare.Expressions.FilterPlanPredicate;
using FilterPlanner = Flare.Expressions.FilterPlanner;

namespace Flare.Queries
{
    /// <summary>
    /// Implements IEventStore itself by delegating to the wrapped store, so it can stand wherever a
    /// plain store is expected while keeping the query cache in step with writes.
    /// </summary>
    public class DataStore : IDataStore, IEventStore
    {
        readonly IEventStore _storage;
        /// <summary>
        /// Turns filter text into strict filter plans for CreateRange; the static CreateFilter
        /// methods do not use it.
        /// </summary>
        readonly FilterCache _filterCache = new FilterCache();
        /// <summary>
        /// Shared with the executor built in the constructor, so the results the executor caches
        /// are the ones Add, Delete and Drain invalidate.
        /// </summary>
        readonly QueryCache _queryCache;
        readonly PerformanceCounters _sharedCounters;
        readonly ILogger _log = Log.ForContext<DataStore>();
        readonly IClock _clock;
        readonly QueryExecutor _executor;

        public DataStore(
          IEventStore storage, 
          Platform.IPlatformProcessor processor,
          Platform.IPlatformMemory memory,
          IClock clock, 
          PerformanceCounters sharedCounters,
          uint targetQueryParallelism)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _sharedCounters = sharedCounters ?? throw new ArgumentNullException(nameof(sharedCounters));
            _queryCache = new QueryCache(clock, sharedCounters);
            // The executor reads the same storage and fills the same query cache; its parallelism
            // comes from the processor and targetQueryParallelism.
            _executor = new QueryExecutor(storage, memory, clock, new QueryParallelism(processor, targetQueryParallelism), _queryCache);
        }

        public void Add(StorageEventCreationData[] eventsCreationData)
        {
            // Storage is updated before the cache is invalidated; an empty batch still reaches
            // storage but leaves the cache untouched.
            _storage.Add(eventsCreationData);
            if (eventsCreationData.Length == 0)
                return;

            // Determine minimum and maximum timestamps
            var min = eventsCreationData[0].UtcTimestamp;
            var max = min;
            for (var i = 1; i < eventsCreationData.Length; ++i)
            {
                var e = eventsCreationData[i];
                if (e.UtcTimestamp < min) min = e.UtcTimestamp;
                if (e.UtcTimestamp > max) max = e.UtcTimestamp;
            }

            // Invalidate the range
            _queryCache.InvalidateRange(new DateTimeRangeBounds(min, max));
        }

        public void Delete(EventStoreRange range, CancellationToken cancel)
        {
            _storage.Delete(range, cancel);
            // Invalidates the whole requested bounds, not only the spans where events were
            // actually removed.
            _queryCache.InvalidateRange(range.Bounds);
        }

        public IncrementalDeletionResult Drain(EventStoreRange range, CancellationToken cancel)
        {
            var result = _storage.Drain(range, cancel);
            // A drain call may not progress; the cache is invalidated only when this call reports
            // progress.
            if (result.Progressed)
            {
                _queryCache.InvalidateRange(range.Bounds);
            }
            return result;
        }

        public bool UpdateIndexes(IEnumerable<IndexDefinition> indexes, CancellationToken cancel)
        {
            return _storage.UpdateIndexes(indexes, cancel);
        }

        public IEnumerable<StructuredEvent> Get(
          EventStoreRange range, 
          CancellationToken cancel, 
          RetrievalStatistics statistics = null)
        {
            return _storage.Get(range, cancel, statistics);
        }

        public IEnumerable<QueryRow> Project(
          Projection projection, 
          object[] sharedColumnBuffer, 
          CancellationToken cancel,
          RetrievalStatistics statistics = null)
        {
            return _storage.Project(projection, sharedColumnBuffer, cancel, statistics);
        }

        public QueryResult Query(
          string query,
          CancellationToken cancel,
          DateTime? rangeStartUtc,
          DateTime? rangeEndUtc,
          string filter = null,
          IndexExpression indexExpression = null,
          QueryExecutionPriority priority = QueryExecutionPriority.Normal,
          IReadOnlyDictionary<string, object> queryVariables = null)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));

            // Null bounds skip this check, so open-ended queries pass; equal bounds are rejected
            // here as an error result rather than an exception, although CreateRangeBounds accepts
            // them.
            if (rangeStartUtc != null && rangeEndUtc != null && rangeStartUtc >= rangeEndUtc)
                return new QueryResult(new[] { "The time span queried must be of non-zero duration." }, null);

            // Counted before parsing, so queries that later fail to parse or plan are still
            // measured.
            _sharedCounters.DataStoreQueries.Measure(1);

            var rangeBounds = new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc);

            if (!QueryParser.TryParse(query, out var queryAst, out var errors, out var errorFragment))
                return new QueryResult(errors, errorFragment);

            // Variables are bound into the parsed tree before planning; an empty dictionary is
            // treated like null.
            if (queryVariables != null && queryVariables.Count > 0)
            {
                queryAst = VariableBinder.BindQueryVariables(queryAst, queryVariables);
            }

            FlareExpression filterExpr = null;
            if (filter != null)
            {
                // The filter is parsed as a strict expression and given to the planner along with
                // the optional index expression.
                filterExpr = FlareExpressionParser.ParseExactFilter(filter);
            }

            if (!QueryPlanner.TryPlan(queryAst, filterExpr, indexExpression, out var queryPlan, out errors))
                return new QueryResult(errors, null);

            var queryResult = _executor.Execute(queryPlan, rangeBounds, priority, cancel);
            // Failed executions return before any timing is logged.
            if (queryResult.HasErrors)
                return queryResult;

            _log.Debug("Query ran in {CalculationMS} ms", queryResult.Statistics.Elapsed.TotalMilliseconds);

            // Queries taking over 5 seconds are logged at Information with the query text, filter
            // and range, alongside their statistics.
            if (queryResult.Statistics.Elapsed.TotalMilliseconds > 5000.0)
            {
                var parameters = new {
                    Query = query,
                    Filter = filter,
                    Range = rangeBounds
                };
                _log.Information("Calculation of {@Parameters} required {@Statistics}", parameters, queryResult.Statistics);
            }
            return queryResult;
        }

        /// <summary>
        /// Overload that returns the plan built by the out-parameter overload.
        /// </summary>
        public static FilterPlanPredicate CreateFilter(string strictExpression)
        {
            CreateFilter(strictExpression, out var filter);
            return filter;
        }

        public static void CreateFilter(string strictExpression, out FilterPlanPredicate filter)
        {
            // Parses and plans the expression directly on each call, bypassing the instance filter
            // cache.
            filter = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter(strictExpression));
        }

        /// <summary>
        /// Streams every matching event in stored order to action; iteration stops when action
        /// returns false.
        /// </summary>
        public void Apply(
          in CancellationToken cancel,
          in DateTime? rangeStartUtc,
          in DateTime? rangeEndUtc,
          string filter,
          IndexExpression indexExpression,
          Func<StructuredEvent, bool> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // One clock reading serves both the range constraint derived from the filter and the
            // execution context, so both see the same instant.
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, indexExpression, now);
            var stats = new RetrievalStatistics();

            // Events are enumerated inside the context scope; breaking out of the loop disposes
            // the enumerator before the context closes.
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                var events = Get(range, cancel, stats);
                foreach (var e in events)
                {
                    if (!action.Invoke(e))
                        break;
                }
            }
        }


        public StructuredEvent[] GetFilter(
          int count,
          Guid? startAfter,
          Guid? startFrom,
          DateTime? rangeStartUtc,
          DateTime? rangeEndUtc,
          string filter,
          IndexExpression indexExpression,
          ulong? shortCircuitAfter,
          CancellationToken cancel,
          out EventRetrievalStatistics statistics)
        {
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, indexExpression, now);
            // Backward traversal starting after or from a given key lets a caller page through
            // events from a known key.
            range.Direction = TraversalDirection.Backward;
            range.StartAfterKey = startAfter;
            range.StartFromKey = startFrom;
            range.ShortCircuitAfter = shortCircuitAfter;
            // Caps how many events this call scans, independent of count.
            range.MaximumToScan = 507_917;

            var stats = new RetrievalStatistics();
            var timer = new Stopwatch();
            timer.Start();
            StructuredEvent[] results;
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                // Take stops enumeration once count events have been returned, and ToArray
                // materializes them while the context is still open.
                results = Get(range, cancel, stats).Take(count).ToArray();
            }
            timer.Stop();

            _log.Debug("Retrieval ran in {RetrievalMS} ms", timer.ElapsedMilliseconds);
            // Retrievals taking over 30 seconds are logged with the range and scan statistics.
            if (timer.ElapsedMilliseconds > 30_000)
            {
                _log.Information("Retrieval of {@Range} took {RetrievalTime} (stats: {@Statistics})", range, timer.Elapsed, stats);
            }

            // Example: with count 50, if 50 events came back the end condition is reported as
            // MatchedCount whatever storage recorded; fewer results keep the storage's own end
            // condition.
            var endCondition = (EventRetrievalEndCondition) stats.EndCondition;
            if (results.Length == count)
                endCondition = EventRetrievalEndCondition.MatchedCount;
            // Elapsed is rebuilt from whole milliseconds; LastReadKey reports the last key storage
            // read.
            statistics = new EventRetrievalStatistics(TimeSpan.FromMilliseconds(timer.ElapsedMilliseconds), stats.ScannedEventCount, endCondition, stats.LastReadKey, stats.UncachedSegmentsScanned);
            return results;
        }

        public void DeleteFilter(
          DateTime? rangeStartUtc,
          DateTime? rangeEndUtc,
          string filter,
          IndexExpression indexExpr,
          CancellationToken cancel)
        {
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, indexExpr, now);
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                // Calling Delete rather than storage directly also invalidates the cache for the
                // range bounds.
                Delete(range, cancel);
            }
        }

        public IncrementalDeletionResult DrainFilter(
          DateTime? rangeStartUtc,
          DateTime? rangeEndUtc,
          string filter,
          IndexExpression indexExpr,
          CancellationToken cancel)
        {
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, indexExpr, now);
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                // Calling Drain rather than storage directly invalidates the cache whenever the
                // drain progresses.
                return Drain(range, cancel);
            }
        }

        public void CleanCache()
        {
            _queryCache.Clean();
        }

        /// <summary>
        /// Builds the retrieval range. When the cached strict plan can fold its time conditions
        /// into start and end, the narrowed bounds and the reduced filter are used; otherwise the
        /// given bounds and the full plan are used. When the cache yields no plan, the range
        /// carries bounds and index expression only.
        /// </summary>
        EventStoreRange CreateRange(
          DateTime? rangeStartUtc,
          DateTime? rangeEndUtc,
          string filter,
          IndexExpression indexExpression,
          DateTime now)
        {
            var range = new EventStoreRange {
                IndexExpression = indexExpression
            };

            if (_filterCache.TryGetStrict(filter, out FilterPlan filterPlan))
            {
                if (filterPlan.TryApplyRangeConstraint(
                  now,
                  rangeStartUtc,
                  rangeEndUtc,
                  out var constrainedStart,
                  out var constrainedEnd,
                  out var newFilter))
                {
                    range.Bounds = CreateRangeBounds(constrainedStart, constrainedEnd);
                    range.Filter = newFilter;
                }
                else
                {
                    range.Bounds = CreateRangeBounds(rangeStartUtc, rangeEndUtc);
                    range.Filter = filterPlan;
                }
            }
            else
            {
                range.Bounds = CreateRangeBounds(rangeStartUtc, rangeEndUtc);
            }

            return range;
        }

        static DateTimeRangeBounds CreateRangeBounds(DateTime? start, DateTime? end)
        {
            // Lifted comparison is false when either side is null, so open-ended ranges pass;
            // start 10:00 with end 09:00 throws, while equal values are allowed.
            if (end < start)
                throw new FlareUserException("The range `start` must be before or equal to the range `end`.");

            return new DateTimeRangeBounds(start, end);
        }
    }
}
