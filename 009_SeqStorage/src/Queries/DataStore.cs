/*
 * Wraps an event store so that queries, filtered reads and deletes go through one place that also
 * keeps a query result cache up to date. Writes and deletes pass through to the inner store and
 * then invalidate the cached time span they touched. Queries are parsed, planned and executed
 * against the inner store with the shared cache and the clock's current time. Filtered reads and
 * deletes first turn a filter string and optional time bounds into a storage range through a
 * filter plan cache. Then they run inside an operator execution context opened with the same
 * timestamp that was used to build the range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Seq.Storage.Counters;
using Seq.Storage.Events;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries.Caching;
using Seq.Storage.Queries.Deprecated;
using Seq.Storage.Queries.Executor;
using Seq.Storage.Queries.Parser;
using Seq.Storage.Queries.Planner;
using Seq.Storage.Structured;
using Seq.Storage.Util.Time;
using Serilog;

namespace Seq.Storage.Queries
{
    /// <summary>
    /// Both interfaces are served by one instance: raw storage calls are forwarded, while the query
    /// methods add parsing, planning, caching and timing.
    /// </summary>
    public class DataStore : IDataStore, IEventStore
    {
        readonly IEventStore _storage;
        readonly QueryCache _queryCache;
        readonly SharedCounters _sharedCounters;
        readonly IClock _clock;
        /// <summary>
        /// Reused by CreateRange so the same filter text is not planned again on every retrieval or
        /// delete.
        /// </summary>
        readonly FilterCache _filterCache = new FilterCache();
        readonly ILogger _log = global::Serilog.Log.ForContext<DataStore>();

        public DataStore(IEventStore storage, IClock clock, SharedCounters sharedCounters)
        {
            if (storage == null) throw new ArgumentNullException(nameof(storage));
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            if (sharedCounters == null) throw new ArgumentNullException(nameof(sharedCounters));
            _clock = clock;
            _storage = storage;
            _queryCache = new QueryCache(clock, sharedCounters);
            _sharedCounters = sharedCounters;
        }

        /// <summary>
        /// Stores the batch first, then invalidates cached results over the batch's timestamp span.
        /// For example, timestamps 10:05, 09:58 and 10:02 give earliest 09:58 and latest 10:05. An
        /// empty batch is still passed to storage but invalidates nothing.
        /// </summary>
        public void Add(StorageEventCreationData[] eventsCreationData, bool lazyFlush = false)
        {
            _storage.Add(eventsCreationData);

            if (eventsCreationData.Length != 0)
            {
                var earliest = eventsCreationData[0].UtcTimestamp;
                var latest = earliest;
                for (var i = 1; i < eventsCreationData.Length; ++i)
                {
                    var @event = eventsCreationData[i];
                    if (@event.UtcTimestamp < earliest)
                        earliest = @event.UtcTimestamp;
                    if (@event.UtcTimestamp > latest)
                        latest = @event.UtcTimestamp;
                }

                _queryCache.InvalidateRange(earliest, latest);
            }
        }

        /// <summary>
        /// The cache is invalidated over the requested range only when the store reports that at
        /// least one event matched.
        /// </summary>
        public RetrievalStatistics Delete(StorageRange range, CancellationToken cancel = default(CancellationToken))
        {
            var outcome = _storage.Delete(range, cancel);
            if (outcome.MatchingEventCount != 0)
            {
                _queryCache.InvalidateRange(range.RangeStartUtc, range.RangeEndUtc);
            }
            
            return outcome;
        }

        public IEnumerable<StructuredEvent> Get(StorageRange range = default(StorageRange), RetrievalStatistics statistics = null, CancellationToken cancel = default(CancellationToken))
        {
            return _storage.Get(range, statistics, cancel);
        }

        /// <summary>
        /// Perform a query
        /// </summary>
        /// <param name="query">The query</param>
        /// <param name="rangeStartUtc">Earliest time to retrieve results for, if any</param>
        /// <param name="rangeEndUtc">Earliest time that cannot contain results</param>
        /// <param name="filter">A filter expression that must apply to all implicated events</param>
        /// <param name="cancel">Allow the query to be interrupted before it completes</param>
        /// <returns></returns>
        public QueryResult Query(string query, @DateTime? rangeStartUtc, @DateTime? rangeEndUtc, string filter = null, CancellationToken? cancel = null)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            // Counted before parsing, so queries that fail to parse or plan are included in the
            // count.
            _sharedCounters.DataStoreQueries.Measure(1);

            Parser.Query parsed;
            string[] errors;
            string outputName;
            // On a parse failure the output name reported by the parser is returned alongside the
            // errors.
            if (!QueryParser.TryParse(query, out parsed, out errors, out outputName))
                return new QueryResult(errors, outputName);

            FilterExpression strictFilter = null;
            // The optional filter is parsed strictly and handed to the planner, which applies it
            // to every event the query reads.
            if (filter != null)
                strictFilter = FilterExpressionParser.ParseExact(filter);
                
            QueryPlan plan;
            if (QueryPlanner.Plan(parsed, strictFilter, out plan, out errors))
            {
                // A missing cancellation token becomes CancellationToken.None. The clock is read
                // once here, so the whole execution sees a single "now".
                var result = QueryExecutor.Execute(plan, _storage, rangeStartUtc, rangeEndUtc, cancel ?? CancellationToken.None, _clock.UtcNow, _queryCache);
                if (result.HasErrors)
                    return result;

                _log.Debug("Query ran in {CalculationMS} ms", result.Statistics.Elapsed.TotalMilliseconds);
                // Runs over 5000 ms are logged at Information level with the query, filter and
                // bounds, so slow queries can be reproduced.
                if (result.Statistics.Elapsed.TotalMilliseconds > 5000)
                    _log.Information("Calculation of {@Parameters} required {@Statistics}", new {query, filter, rangeStartUtc, rangeEndUtc}, result.Statistics);

                return result;
            }
                
            return new QueryResult(errors, null);
        }

        public static IStructuredEventFilter CreateFilter(string strictExpression)
        {
            return FilterPlanner.Plan(FilterExpressionParser.ParseExact(strictExpression));
        }

        /// <summary>
        /// Same planning as the single-result overload, but also returns the plan's event-type test
        /// on its own, for callers that can skip whole event types before running the full filter.
        /// </summary>
        public static void CreateFilter(string strictExpression, out IStructuredEventFilter filter, out Func<uint, bool> isRelevantEventType)
        {
            var plan = FilterPlanner.Plan(FilterExpressionParser.ParseExact(strictExpression));
            filter = plan;
            isRelevantEventType = plan.IsRelevantEventType;
        }

        /// <summary>
        /// Reads up to count matching events, newest first, optionally resuming after or from a
        /// given event key. It also reports how and why the scan stopped.
        /// </summary>
        public StructuredEvent[] GetFilter(int count, Guid? startAfter, Guid? startFrom, @DateTime? rangeStartUtc, @DateTime? rangeEndUtc, string filter, long? shortCircuitAfter, out EventRetrievalStatistics statistics)
        {
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, now);

            range.Direction = TraversalDirection.Backward;
            range.StartAfterKey = startAfter;
            range.StartFromKey = startFrom;
            range.ShortCircuitAfter = shortCircuitAfter;
            // Caps how many events a single retrieval may scan, independent of count.
            range.MaximumToScan = 507917;

            var retrievalStatistics = new RetrievalStatistics();

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            StructuredEvent[] result;
            // ToArray runs inside the using block because Get is lazy. Enumerating after the
            // context is disposed would evaluate filters without the timestamp captured in now.
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                // Take stops enumeration once count events are found, so the store is not scanned
                // past that point.
                result = Get(range, retrievalStatistics).Take(count).ToArray();
            }

            stopwatch.Stop();

            _log.Debug("Retrieval ran in {RetrievalMS} ms", stopwatch.ElapsedMilliseconds);
            if (stopwatch.ElapsedMilliseconds > 30000)
                _log.Information("Retrieval of {@Range} took {RetrievalTime} (stats: {@Statistics})", range, stopwatch.Elapsed, retrievalStatistics);

            var endCondition = (EventRetrievalEndCondition)retrievalStatistics.EndCondition;
            // A full page overrides whatever end condition the store reported. A count of 0 also
            // takes this branch, because an empty result then has length 0.
            if (result.Length == count)
                endCondition = EventRetrievalEndCondition.MatchedCount;
            // Elapsed is rebuilt from whole milliseconds, so sub-millisecond precision is dropped.
            statistics = new EventRetrievalStatistics(
                TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds),
                retrievalStatistics.ScannedEventCount, endCondition, retrievalStatistics.LastReadKey,
                retrievalStatistics.UncachedSegmentsScanned);
            return result;
        }

        /// <summary>
        /// Deletes through this class's own Delete, not the inner store, so matching deletes also
        /// invalidate the query cache. Returns the number of matched events.
        /// </summary>
        public long DeleteFilter(@DateTime? rangeStartUtc, @DateTime? rangeEndUtc, string filter)
        {
            var now = _clock.UtcNow;
            var range = CreateRange(rangeStartUtc, rangeEndUtc, filter, now);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            RetrievalStatistics outcome;
            using (OperatorExecutionContext.BeginExecutionContext(now))
            {
                outcome = Delete(range);
            }

            stopwatch.Stop();

            _log.Debug("Deleted {Count} in {RetrievalMS} ms", outcome.MatchingEventCount, stopwatch.ElapsedMilliseconds);

            return outcome.MatchingEventCount;
        }

        public void CleanCache()
        {
            _queryCache.Clean();
        }

        /// <summary>
        /// Starts from a default range and fills in the time bounds and, when the filter can be
        /// planned, an event-type test and a filter.
        /// </summary>
        StorageRange CreateRange(@DateTime? rangeStartUtc, @DateTime? rangeEndUtc, string filter, DateTime now)
        {
            var range = default(StorageRange);

            FilterPlan plan;
            if (_filterCache.TryGetStrict(filter, out plan))
            {
                range.IsRelevantEventType = plan.IsRelevantEventType;
                
                DateTime? planStart, planEnd;
                FilterPlanPredicate predicate;
                // When the plan can express part of itself as time bounds, the narrowed bounds are
                // used and only the remaining predicate is kept as the filter. Otherwise the
                // caller's bounds are used and the whole plan is the filter.
                if (plan.TryApplyRangeConstraint(now, rangeStartUtc, rangeEndUtc, out planStart, out planEnd, out predicate))
                {
                    range.RangeStartUtc = planStart;
                    range.RangeEndUtc = planEnd;
                    range.Filter = predicate;
                }
                else
                {
                    range.RangeStartUtc = rangeStartUtc;
                    range.RangeEndUtc = rangeEndUtc;
                    range.Filter = plan;
                }
            }
            else
            {
                // Without a plan the range has no filter or event-type test, so only the time
                // bounds restrict what is read.
                range.RangeStartUtc = rangeStartUtc;
                range.RangeEndUtc = rangeEndUtc;
            }
            
            return range;
        }
    }
}
