/*
 * Serves as the data-access layer over an IEventStore for queries, searches, deletes, storage
 * maintenance, index upkeep, metric discovery and diagnostics. Each of these turns Seq expressions
 * into native query (NQL) text or stored-procedure calls and reads the returned rows back into
 * engine types. Query parses, binds, plans and hands the plan to a QueryExecutor. Search and
 * EnumerateSearch build an EventStoreRange through CreateRange, convert it to a Projection, and
 * stream rows through Get, which decodes events, tracks bookmarks and enforces scan-time limits.
 * Most public operations run inside a trace activity that is marked failed before an exception is
 * rethrown. Storage byte and metric sample counts are memoised in a shared ValueCache.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.DefinitionSearch;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Flat;
using Seq.Engine.Indexes;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Queries.Native;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Storage;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Engine.Variables;
using Flare;
using Serilog;
using Serilog.Events;
using Seq.Engine.Expressions.Tokenization;

namespace Seq.Engine.Queries;

#nullable enable
/// <summary>
/// Implements IDataStore for reads and maintenance, and implements IEventStoreDiagnostics
/// explicitly for the storage and metric inspection queries near the end of the class.
/// </summary>
public class DataStore : IDataStore, IEventStoreDiagnostics
{
    /// <summary>
    /// The single store that receives every NQL statement built here; the same instance is handed
    /// to the executor in the constructor.
    /// </summary>
    readonly IEventStore _eventStore;
    readonly QueryExecutor _executor;
    /// <summary>
    /// Used only for the slow-query report and the index synchronisation messages.
    /// </summary>
    readonly ILogger _log = Log.ForContext<DataStore>();
    /// <summary>
    /// Memoises QueryStorageBytes and QueryMetricsSampleCount, each keyed by its method name; it is
    /// constructed with the clock and the value 60.
    /// </summary>
    readonly ValueCache _cache;

    // Disable type code validation as variables can take any type
    static readonly SeqExpression ProjectTimestamp = new SeqPropertyExpression("Timestamp", isBuiltIn: true);
    static readonly SeqExpression ProjectArrived = new SeqPropertyExpression("Arrived", isBuiltIn: true);
    static readonly SeqExpression ProjectData = new SeqPropertyExpression("Data", isBuiltIn: true);
    /// <summary>
    /// Every search projection reads these three columns in this order, and EventFromProjectedRow
    /// depends on the positions: 0 is the timestamp, 1 is the arrival value and 2 is the data.
    /// </summary>
    private static readonly ProjectionColumn[] DataProjectionColumns = [new ProjectionColumn(ProjectTimestamp), new ProjectionColumn(ProjectArrived), new ProjectionColumn(ProjectData)];

    /// <summary>
    /// Only eventStore is null-checked; clock is passed straight to the executor and the cache.
    /// </summary>
    public DataStore(IEventStore eventStore, IClock clock)
    {
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        // The executor shares the same store, so Query and the search methods run against
        // identical data.
        _executor = new QueryExecutor(eventStore, clock);
        _cache = new ValueCache(clock, 60);
    }

    /// <summary>
    /// Runs a query string end to end. Failures in bounds, parsing, permission, planning or
    /// execution come back inside the QueryResult, and each one also marks the activity failed.
    /// Only unexpected exceptions propagate, after the catch block records them.
    /// </summary>
    public QueryResult Query(
        string query,
        DateTimeRangeBounds bounds = default,
        SeqExpression? filter = null,
        IndexExpression? indexExpression = null,
        IReadOnlyDictionary<string, object>? queryVariables = null,
        bool allowExplain = false,
        CancellationToken cancel = default)
    {
        // The count is taken before any validation, so calls rejected below are counted too.
        EngineMetrics.Queries.Increment();
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.SchemaAttributes>(typeof(DataStore), EngineMetrics.QueryDuration, "Seq query {QueryText}", query);

        try
        {
            // The inputs are attached before any check runs, so traces of rejected calls still
            // carry them.
            activity.Activity?.AddProperty("Bounds", bounds, true);
            activity.Activity?.AddProperty("Filter", filter);
            activity.Activity?.AddProperty("IndexExpression", indexExpression);
            activity.Activity?.AddProperty("Variables", queryVariables);

            // Rejects zero-length or reversed spans, for example Start = End = 10:00. Start and
            // End are nullable, and a lifted >= comparison with a null operand is false, so a
            // range open on either side passes this check.
            if (bounds.Start >= bounds.End)
            {
                var durationError = new [] {"The time span queried must be of non-zero duration."};
                activity.Fail(LogEventLevel.Error, ErrorTypes.QueryExecutionFailure, durationError);
                return new QueryResult(durationError, null);
            }

            // A parse failure also returns the error position, so the caller can point at the
            // offending text; every other failure below passes null for the position.
            if (!QueryParser.TryParse(query, out var parsedQuery, out var error, out var errorIndex, LanguageVersion.Latest))
            {
                activity.Fail(LogEventLevel.Error, ErrorTypes.QueryExecutionFailure, error);
                return new QueryResult(error, errorIndex);
            }

            // The duration metric is tagged with the schema named in the query's from clause, or
            // None when there is none; the schema is only known after parsing.
            activity.Metric.Attributes = activity.Metric.Attributes.WithSchema(parsedQuery.From?.Schema ?? StorageSchema.None);

            // This runs before binding and planning, so an explain without permission costs no
            // planning work.
            if (parsedQuery.IsExplain && !allowExplain)
            {
                error = new [] {"Running `explain` queries requires the `Organization` permission."};
                activity.Fail(LogEventLevel.Error, ErrorTypes.QueryExecutionFailure, error);
                return new QueryResult(error, null);
            }
            
            // Binding is skipped when the dictionary is null or empty.
            if (queryVariables is { Count: > 0 })
            {
                parsedQuery = VariableBinder.BindQueryVariables(parsedQuery, queryVariables);
            }

            // The planner combines the parsed query with the caller's extra filter, index
            // expression and time bounds.
            if (!QueryPlanner.TryPlan(parsedQuery, filter, indexExpression, bounds, out var plan, out error))
            {
                activity.Fail(LogEventLevel.Error, ErrorTypes.QueryExecutionFailure, error);
                return new QueryResult(error, null);
            }

            // Execution errors are reported through result.HasErrors rather than thrown, and are
            // handled just below.
            var result = _executor.Execute(plan, bounds, cancel);

            if (result.HasErrors)
            {
                activity.Fail(LogEventLevel.Error, ErrorTypes.QueryExecutionFailure, result.Errors);
                return result;
            }

            // Only successful runs that take longer than 30 seconds are logged, together with
            // their parameters and statistics.
            const double slowQueryThreshold = 30; // seconds
            if (result.Statistics.Elapsed > TimeSpan.FromSeconds(slowQueryThreshold))
            {
                _log.Information("Calculation of {@Parameters} required {@Statistics}",
                    new { Query = query, Filter = filter, Bounds = bounds, IndexExpression = indexExpression },
                    result.Statistics);
            }

            return result;
        }
        catch (Exception ex)
        {
            // The failure is recorded on the activity, then `throw;` rethrows with the original
            // stack trace.
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Parses the text as a filter, plans it against the stream schema, and reports whether the
    /// planner reduced it to a match on exactly one event id; the matched id itself is discarded.
    /// Nothing is caught, so parser or planner exceptions reach the caller.
    /// </summary>
    public static bool IsExactIdMatch(string strictExpression)
    {
        var expr = SeqExpressionParser.ParseFilter(strictExpression);

        var plan = FilterPlanner.Plan(expr, StorageSchema.Stream);

        return plan.IsExactIdMatch(out _);
    }

    /// <summary>
    /// Push-style search: each event, or progress marker when progress is true, is passed to action
    /// together with a flag that is true for markers. The search stops as soon as action returns
    /// false. The returned statistics are filled in by Get as rows are read.
    /// </summary>
    public RetrievalStatistics EnumerateSearch(
        Func<StructuredEvent, bool, bool> action,
        DateTimeRangeBounds bounds = default,
        SeqExpression? filter = null,
        IndexExpression? indexExpression = null,
        Key? startFrom = null,
        Key? startAfter = null,
        TraversalDirection direction = TraversalDirection.Backward,
        bool background = false,
        bool progress = false,
        StorageSchema schema = StorageSchema.Stream,
        CancellationToken cancel = default)
    {
        EngineMetrics.Queries.Increment();
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.SchemaAttributes>(typeof(DataStore), EngineMetrics.SearchDuration, new EngineMetrics.SchemaAttributes(schema), "Seq enumerated search {SearchText} over {@Bounds}", filter, bounds);

        try
        {
            activity.Activity?.AddProperty("IndexExpression", indexExpression);
            activity.Activity?.AddProperty("StartFrom", startFrom);
            activity.Activity?.AddProperty("StartAfter", startAfter);
            activity.Activity?.AddProperty("Direction", direction);
            activity.Activity?.AddProperty("Background", background);
            activity.Activity?.AddProperty("Progress", progress);
            activity.Activity?.AddProperty("TargetSchema", schema);

            // Neither shortCircuitAfter nor MaximumToScan is set here, so Get arms no time limits
            // and runs until the range ends, cancel fires or action stops it.
            var range = CreateRange(bounds, filter, indexExpression, startFrom, startAfter, direction: direction, background: background, schema: schema);
            var statistics = new RetrievalStatistics();
            // Breaking out disposes Get's iterator, so the code after Get's loop never runs and
            // statistics.EndCondition keeps whatever value RetrievalStatistics starts with;
            // LastReadKey still reflects the last row read.
            foreach (var (evt, isProgress) in Get(range, statistics, progress, cancel))
            {
                if (!action(evt, isProgress))
                {
                    break;
                }
            }

            return statistics;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Pull-style search that collects up to count events into an array and returns them with the
    /// retrieval statistics.
    /// </summary>
    public SearchResult Search(
        int count,
        DateTimeRangeBounds bounds = default,
        SeqExpression? filter = null,
        IndexExpression? indexExpression = null,
        Key? startFrom = null,
        Key? startAfter = null,
        ulong? shortCircuitAfter = null,
        TraversalDirection direction = TraversalDirection.Backward,
        bool background = false,
        StorageSchema schema = StorageSchema.Stream,
        CancellationToken cancel = default)
    {
        EngineMetrics.Queries.Increment();
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.SchemaAttributes>(typeof(DataStore), EngineMetrics.SearchDuration, new EngineMetrics.SchemaAttributes(schema), "Seq search {SearchText} over {@Bounds}", filter, bounds);

        try
        {
            activity.Activity?.AddProperty("IndexExpression", indexExpression);
            activity.Activity?.AddProperty("StartFrom", startFrom);
            activity.Activity?.AddProperty("StartAfter", startAfter);
            activity.Activity?.AddProperty("ShortCircuitAfter", shortCircuitAfter);
            activity.Activity?.AddProperty("Direction", direction);
            activity.Activity?.AddProperty("Background", background);
            activity.Activity?.AddProperty("TargetSchema", schema);

            var range = CreateRange(bounds, filter, indexExpression, startFrom, startAfter, shortCircuitAfter, direction, background, schema);
            // This value exceeds 5,000, so ScanCountToTimeout gives Get a 5-second completion
            // limit; any non-null MaximumToScan also turns on bookmark rows every 10,000 in
            // RangeToProjection. It is set on the local copy of the struct before Get receives it.
            range.MaximumToScan = 507917;

            var statistics = new RetrievalStatistics();

            // Take stops enumerating once count events have been produced, which disposes the
            // store iterator. progress is false, so Get yields no bookmark markers and Item1 is
            // always a real event.
            var evts = Get(range, statistics, cancel: cancel).Take(count).Select(e => e.Item1).ToArray();

            return new SearchResult(evts, statistics);
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Plans the filter for the given schema through CreateRange, renders the range as an NQL
    /// delete and executes it. Unlike the search methods, it does not increment the query counter.
    /// </summary>
    public void Delete(DateTimeRangeBounds bounds, SeqExpression? filter, IndexExpression? indexExpr, StorageSchema schema, CancellationToken cancel)
    {
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.SchemaAttributes>(typeof(DataStore), EngineMetrics.DeleteDuration, new EngineMetrics.SchemaAttributes(schema), "Manually delete {SearchText} over {@Bounds}", filter, bounds);

        try
        {
            var range = CreateRange(bounds, filter, indexExpr, schema: schema);

            activity.Activity?.AddProperty("IndexExpression", range.IndexExpression);
            activity.Activity?.AddProperty("TargetSchema", schema);

            var nql = NativeQueryFormatter.ToNqlDelete(range.Bounds, range.Filter, range.IndexExpression, range.Schema);

            _eventStore.Execute(nql, cancel);
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Calculate storage usage and allocation.
    /// </summary>
    /// <returns>bytes</returns>
    public long QueryStorageBytes(CancellationToken cancel)
    {
        // The select runs only when the cache has no entry under this method's name. The cancel
        // token used is the one captured by the call that actually evaluates the lambda.
        return _cache.Get(nameof(QueryStorageBytes), () =>
        {
            var query = new NativeQuerySelectBuilder();
            query.Columns.Add("total_bytes");
            query.From.Add("sys_stream_size");

            // Actually run the query.
            var columns = new object[query.Columns.Count];
            var rows = _eventStore.Query(query.ToString(), columns, cancel);
            // Single throws unless sys_stream_size returns exactly one row.
            var usage = rows.Single();

            // Convert.ToInt64 accepts whichever numeric type the column holds, unlike the unboxing
            // casts used elsewhere in this class.
            return Convert.ToInt64(usage.ColumnValues[0]);
        });
    }

    /// <summary>
    /// Iterator method, so the store query runs on first enumeration, not at the call. It sums
    /// count and size_bytes per column name and encoding.
    /// </summary>
    public IEnumerable<ColumnStatistics> QueryColumnStatistics(CancellationToken cancel)
    {
        var query = new NativeQuerySelectBuilder();
        query.Columns.Add("name");
        query.Columns.Add("encoding");
        query.Columns.Add("sum(count)");
        query.Columns.Add("sum(size_bytes)");
        query.From.Add("sys_columns");

        // Restricts the rows to those whose encoding value is a string, which matters because the
        // cast at ColumnValues[1] below assumes a string.
        query.WhereConditions.Add("typeof(encoding) = 'string'");
        query.Groupings.Add("name");
        query.Groupings.Add("encoding");

        // Actually run the query.
        var columns = new object[query.Columns.Count];
        var rows = _eventStore.Query(query.ToString(), columns, cancel);

        // Convert to Seq accessors.
        foreach (var row in rows)
        {
            // The first column is the native column name, which is mapped to a Seq accessor below.
            var nqlAccessor = (string)row.ColumnValues[0];
            
            // Handle special keys specially. This is a bit hacky, we should have NQL expressions
            // for these, or the events tables should soon be gone.
            var seqAccessor = nqlAccessor switch
            {
                "timestamp(id())" => "@Timestamp",
                "sequence(id())" => "@Arrived",
                _ => NqlAccessorToSeqAccessor(nqlAccessor)
            };
            var encodingName = (string)row.ColumnValues[1];
            // The double cast unboxes first, so the column must hold a boxed decimal. A null sum
            // becomes zero.
            var populatedCount = (long)(decimal)(row.ColumnValues[2] ?? decimal.Zero);
            var sizeBytes = (long)(decimal)(row.ColumnValues[3] ?? decimal.Zero);

            yield return new ColumnStatistics(seqAccessor, encodingName, populatedCount, sizeBytes);
        }
    }

    /// <summary>
    /// Calculate metrics
    /// </summary>
    /// <param name="cancel"></param>
    /// <returns>The number of metrics samples stored</returns>
    public long QueryMetricsSampleCount(CancellationToken cancel)
    {
        // Same caching pattern as QueryStorageBytes, under a separate key.
        return _cache.Get(nameof(QueryMetricsSampleCount), () =>
        {
            var query = new NativeQuerySelectBuilder();
            query.Columns.Add("sum(count)");
            query.From.Add("sys_columns");

            // Keep only metrics columns
            query.WhereConditions.Add("startswith(name, '@d')");
            // Both conditions must hold, so only column names beginning with '@d' and ending with
            // '.kind' are summed.
            query.WhereConditions.Add("endswith(name, '.kind')");

            // Actually run the query.
            var columns = new object[query.Columns.Count];
            var rows = _eventStore.Query(query.ToString(), columns, cancel);
            // The sum has no grouping, so one row is expected; First takes that row without
            // checking for others.
            var metricsSampleCount = rows.First();

            return (long)(decimal)(metricsSampleCount.ColumnValues[0] ?? decimal.Zero);
        });
    }

    /// <summary>
    /// Converts from a Seq metric name to a Seq element accessor.
    /// </summary>
    /// <param name="metricName">A Seq metric name.</param>
    /// <returns>A Seq element accessor corresponding to the metric name.</returns>
    static string MetricNameToSeqAccessor(string metricName)
    {
        // Builds an accessor from a dotted name: the first segment becomes a property, and each
        // later segment wraps the accessor so far in an ElementAt call with that segment as a
        // constant. For example, "a.b.c" becomes ElementAt(ElementAt(a, 'b'), 'c'), which is then
        // formatted as Seq text.
        var parts = metricName.Split('.');

        if (parts.Length == 0)
        {
            return SeqExpressionFormatter.Format(new SeqPropertyExpression(metricName, isBuiltIn: false));
        }

        SeqExpression accessor = new SeqPropertyExpression(parts[0], isBuiltIn: false);

        for (var i = 1; i < parts.Length; ++i)
        {
            var part = parts[i];
            // Each pass nests the previous accessor, so the segments apply left to right.
            accessor = new SeqCallExpression(false, "ElementAt", accessor, new SeqConstantExpression(part));
        }

        return SeqExpressionFormatter.Format(accessor);
    }

    /// <summary>
    /// Converts from a native element accessor (such as "@m" for Message) to the corresponding Seq element accessor (such as "@Message").
    /// </summary>
    /// <param name="nqlAccessor">An NQL accessor expression.</param>
    /// <returns>
    /// A Seq accessor expression corresponding to the native element accessor.
    /// If the native accessor had no current Seq equivalent, the access
    /// is composed onto the @Properties element.
    /// </returns>
    static string NqlAccessorToSeqAccessor(string nqlAccessor)
    {
        // Native Event Schema Migration: Temporary, this becomes unnecessary as direct encoded attributes migration proceeds.
        if (nqlAccessor.StartsWith("this()")) {
            // Substring(6) drops exactly the six characters of "this()", so "this().foo" becomes
            // "@Properties.foo".
            return "@Properties"+nqlAccessor.Substring(6);
        }
        // End Native Event Schema Migration
        
        if (!nqlAccessor.StartsWith('@'))
            return nqlAccessor;

        string left = nqlAccessor;
        string right = "";
        // The name splits at the first '[' or '.'. For example, "@d['x'].kind" gives left "@d" and
        // right "['x'].kind", while "@m" has no split and stays whole.
        var split = nqlAccessor.IndexOfAny(['[', '.']);
        if (split != -1) {
            left = nqlAccessor.Substring(0, split);
            right = nqlAccessor.Substring(split);
        }
        // Known short codes map to long names, and any other code only loses its '@'. The '@' is
        // added back below, so "@l" becomes "@Level", "@d['x'].kind" becomes
        // "@Definitions['x'].kind", and "@foo" stays "@foo".
        var seqAccessor = left switch
        {
            "@m" => "Message",
            "@mt" => "MessageTemplate",
            "@l" => "Level",
            "@x" => "Exception",
            "@i" => "EventType",
            "@tr" => "TraceId",
            "@sp" => "SpanId",
            "@ra" => "Resource",
            "@sa" => "Scope",
            "@st" => "Start",
            "@ps" => "ParentId",
            "@sk" => "SpanKind",
            "@sl" => "SpanLinks",
            "@d" => "Definitions",
            _ => left.Substring(1)
        };
        return "@"+seqAccessor+right;
    }

    /// <summary>
    /// Copies the arguments into a range. The filter is planned against the target schema only when
    /// one is given, so a null filter leaves range.Filter null. MaximumToScan is never set here.
    /// </summary>
    static EventStoreRange CreateRange(
        DateTimeRangeBounds bounds = default,
        SeqExpression? filter = null,
        IndexExpression? indexExpression = null,
        Key? startFrom = null,
        Key? startAfter = null,
        ulong? shortCircuitAfter = null,
        TraversalDirection direction = TraversalDirection.Backward,
        bool background = false,
        StorageSchema schema = StorageSchema.Stream
        )
    {
        // Uses object-initializer syntax on a mutable struct, so the result is a fresh value that
        // each caller can modify without affecting others.
        var range = new EventStoreRange
        {
            IndexExpression = indexExpression,
            Bounds = bounds,
            Direction = direction,
            StartAfterKey = startAfter,
            StartFromKey = startFrom,
            ShortCircuitAfter = shortCircuitAfter,
            Background = background,
            Schema = schema,
        };

        if (filter != null) range.Filter = FilterPlanner.Plan(filter, schema);
        return range;
    }

    /// <summary>
    /// Value type: it is copied into Get and RangeToProjection, so changes made after a copy is
    /// taken do not reach that copy.
    /// </summary>
    struct EventStoreRange
    {
        public DateTimeRangeBounds Bounds { get; set; }

        public TraversalDirection Direction { get; set; }

        public Key? StartFromKey { get; set; }

        public Key? StartAfterKey { get; set; }

        public FilterPlan? Filter { get; set; }

        public IndexExpression? IndexExpression { get; set; }

        /// <summary>
        /// Get uses this as a scan count to choose the shorter time limit that applies once the
        /// first matching event appears.
        /// </summary>
        public ulong? ShortCircuitAfter { get; set; }

        /// <summary>
        /// Only Search sets this. It sets the overall completion time limit in Get and enables
        /// bookmarking.
        /// </summary>
        public ulong? MaximumToScan { get; set; }

        public bool Background { get; set; }

        public StorageSchema Schema { get; set; }
    }

    /// <summary>
    /// Convenience test of a single event: it encodes the event, prepares a predicate for this one
    /// test and disposes it afterwards. For many events, prepare the predicate once and use the
    /// overload below.
    /// </summary>
    public bool Test(SeqExpression filter, StructuredEvent evt, StorageSchema schema)
    {
        FlatEvent flat = EventEncoder.Encode(evt);
        using Flare.PreparedPredicate pred = PreparePredicate(filter, schema);
        return Test(pred, flat);
    }

    /// <summary>
    /// Tests the event's flat key and value against an already prepared predicate, which the caller
    /// owns and disposes.
    /// </summary>
    public bool Test(Flare.PreparedPredicate filter, FlatEvent evt)
    {
        return filter.Test(evt.Key, evt.Value);
    }
    
    /// <summary>
    /// Plans the filter for the schema, formats the planned expression as native text and has the
    /// store compile it. The returned predicate is disposable and belongs to the caller.
    /// </summary>
    public Flare.PreparedPredicate PreparePredicate(SeqExpression filter, StorageSchema schema)
    {
        FilterPlan plan = FilterPlanner.Plan(filter, schema);
        string nativeQueryFilter = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(plan.Expression);
        return _eventStore.PreparePredicate(nativeQueryFilter);
    }

    /// <summary>
    /// Calls sp_reclaim_storage with five positional arguments: schema name, start key, end key,
    /// quoted filter and quoted index expression. A missing piece is passed as the literal null.
    /// </summary>
    public ReclaimStorageResult ReclaimStorage(
        DateTimeRangeBounds bounds,
        SeqExpression? filter,
        IndexExpression? indexExpression,
        StorageSchema schema,
        CancellationToken cancel)
    {
        // Opens a trace context scope that encloses the activity; CoalesceNext and
        // WriteNextIndexSet use the same pattern.
        using var _ = EventStoreTraceContext.Begin();
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.SchemaAttributes>(typeof(DataStore), EngineMetrics.ReclaimDuration, new EngineMetrics.SchemaAttributes(schema), "Reclaiming storage");

        try
        {
            activity.Activity?.AddProperty("DeleteFilter", filter);
            activity.Activity?.AddProperty("IndexExpression", indexExpression);
            activity.Activity?.AddProperty("TargetSchema", schema);

            var call = new NativeQueryExecBuilder("sp_reclaim_storage");
            // Only Stream and Series are accepted; any other value throws before the store is
            // called.
            var schemaRaw = schema switch
            {
                StorageSchema.Stream => "stream",
                StorageSchema.Series => "series",
                _ => throw new ArgumentOutOfRangeException(nameof(schema), schema, null)
            };
            call.Arguments.Add($"'{schemaRaw}'");

            // An open bound yields a key without a value, which is passed as null.
            var (startKey, endKey) = bounds.ToKeyBounds();
            call.Arguments.Add(startKey.Value.HasValue ? NativeQueryFormatter.ToBigNumber(startKey.Value.Value) : "null");
            call.Arguments.Add(endKey.Value.HasValue ? NativeQueryFormatter.ToBigNumber(endKey.Value.Value) : "null");

            // The index expression is sent only alongside a filter; without a filter both
            // arguments are null, so an index expression given on its own is not passed.
            if (filter != null)
            {
                // The filter is planned, formatted as native text and then quoted as a string
                // constant, so the procedure receives it as text.
                string queryFilter = SeqExpressionNativeQueryFormatter.FormatConstantString(SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(FilterPlanner.Plan(filter, schema!).Expression));
                call.Arguments.Add(queryFilter);
                
                if (indexExpression != null)
                {
                    string indexExpr = SeqExpressionNativeQueryFormatter.FormatConstantString(indexExpression.ToString()!);
                    call.Arguments.Add(indexExpr);
                }
                else
                {
                    call.Arguments.Add("null");                    
                }
            }
            else
            {
                call.Arguments.Add("null");
                call.Arguments.Add("null");
            }

            var exec = call.ToString();
            
            // The procedure is expected to return exactly one row; Single throws otherwise.
            var row = _eventStore.Query(exec, null, cancel).Single();

            var reclaimed = false;
            DateTime? reclaimedTimestamp = null;

            if (row.ColumnValues[0] != null)
            {
                // The Big part of the returned key is used as UTC ticks.
                var ts = Serializer.AsKey(row.ColumnValues[0]).Big;
                reclaimedTimestamp = new DateTime((long)ts, DateTimeKind.Utc);
                // A reclaim counts only when the returned timestamp differs from the requested
                // start; for example, a returned value equal to bounds.Start reports false. When
                // Start is null, any returned timestamp counts as reclaimed.
                reclaimed = bounds.Start != reclaimedTimestamp;
            }

            if (!reclaimed)
            {
                // Discarding the metric keeps passes that did no work out of the reclaim duration
                // measurements.
                activity.Metric.Discard();
            }

            return new ReclaimStorageResult(reclaimedTimestamp, reclaimed);
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Runs one sp_coalesce_next call and returns its boolean result. The cast throws if the first
    /// column is not a boxed bool.
    /// </summary>
    public bool CoalesceNext(CancellationToken cancel)
    {
        using var _ = EventStoreTraceContext.Begin();
        using var activity = EventStoreTraceContext.StartActivity<FallibleAttributes>(typeof(DataStore), EngineMetrics.CoalesceDuration, "Coalescing next");

        try
        {
            var call = new NativeQueryExecBuilder("sp_coalesce_next");
            
            var exec = call.ToString();
            
            var row = _eventStore.Query(exec, null, cancel).Single();

            bool coalesced = (bool)row.ColumnValues[0];

            if (!coalesced)
            {
                activity.Metric.Discard();
            }

            return coalesced;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Reconciles the store's stream indexes with the desired set by fixed id. Definitions without
    /// a FixedId are ignored, and for duplicate ids the later one wins. Missing ids are declared
    /// and extra ids are deleted. An id already present is left as it is, whatever its definition.
    /// Ids that fail validation or declaration are returned in failures.
    /// </summary>
    public void SynchronizeIndexes(IEnumerable<IndexDefinition> desiredIndexes, out Key[] failures, CancellationToken cancel)
    {
        var fails = new List<Key>();
        
        var desired = new Dictionary<Key, IndexDefinition>();
        foreach(IndexDefinition index in desiredIndexes)
        {
            if (index.FixedId != null)
                desired[index.FixedId.Value] = index;
        }
        var desiredIds = new HashSet<Key>(desired.Keys);

        NativeQuerySelectBuilder idQuery = new();
        idQuery.Columns.Add("id()");
        idQuery.From.Add("sys_indexes");
        // Only indexes declared on the stream object take part; others are neither compared nor
        // removed.
        idQuery.WhereConditions.Add("object = 'stream'");
        var current = _eventStore.Query(idQuery.ToString(), null, cancel);
        // The Flare engine obtains this as a bigint, not a flarekey
        HashSet<Key> currentIds = new(current.Select((r) => Serializer.AsKey(r.ColumnValues[0])));

        // The ids to add are the desired ids minus the current ones.
        HashSet<Key> add = new(desiredIds);
        add.ExceptWith(currentIds);
        if (add.Any())
        {
            var creates = new List<(Key,string)>();
            foreach(Key id in add)
            {
                NativeQueryExecBuilder include = new("sp_declare_index");
                include.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(id));
                include.Arguments.Add("'stream'");
                
                var index = desired[id];

                // An invalid definition is logged at debug level and recorded as a failure, and no
                // statement is built for it.
                if (!ValidateIndexDefinition(index, out var definition, out var kind, out string encoding, out var error))
                {
                    _log.Debug(error, "The index {IndexDescription} is not valid", index.Description);
                    fails.Add(id);
                    continue;
                }

                // The arguments complete the order id, 'stream', kind, encoding, definition
                // expression.
                include.Arguments.Add(kind);
                include.Arguments.Add(encoding);
                include.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantString(definition));
                
                // All statements are built before any runs, so the log count below covers only
                // definitions that passed validation.
                creates.Add((id, include.ToString()));
            }

            if (creates.Count > 0) _log.Information("Creating {IndexCount} missing index definitions", creates.Count); 
            
            foreach ((Key key, string exec) in creates)
            {
                try {
                    _eventStore.Execute(exec, cancel);
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    _log.Error(ex, "Rejected index declaration {ExecStatement}", exec);
                    fails.Add(key);
                    continue;
                }
            }
        }

        // The ids to remove are the current ids minus the desired ids. desiredIds still contains
        // ids whose declaration failed, so those are never deleted here.
        HashSet<Key> remove = new(currentIds);
        remove.ExceptWith(desiredIds);
        if (remove.Any())
        {
            _log.Information("Removing {IndexCount} unwanted index definitions", remove.Count); 
            NativeQueryDeleteBuilder delete = new("sys_indexes");
            // All unwanted ids go into one delete statement; two ids a and b produce some([a,b],
            // |unwanted| unwanted = id()).
            delete.WhereConditions.Add("some(["+(String.Join(",", remove.Select((id) => SeqExpressionNativeQueryFormatter.FormatConstantValue(id))))+"], |unwanted| unwanted = id())");
            string exec = delete.ToString();
            _eventStore.Execute(exec, cancel);
        }

        failures = fails.ToArray();
    }

    /// <summary>
    /// Runs one sp_update_next_index step. When it reports a change, the elapsed milliseconds are
    /// also recorded in IndexingTimeMilliseconds; otherwise the duration metric is discarded.
    /// </summary>
    public bool WriteNextIndexSet(CancellationToken cancel)
    {
        using var _ = EventStoreTraceContext.Begin();
        using var activity = EventStoreTraceContext.StartActivity<FallibleAttributes>(typeof(DataStore), EngineMetrics.IndexingDuration, "Indexing next");
        
        try
        {
            NativeQueryExecBuilder exec = new("sp_update_next_index");
            var exec_str = exec.ToString();
            var result = _eventStore.Query(exec_str, null, cancel).Single();

            bool changed = (bool)result.ColumnValues[0];
            if (changed)
            {
                EngineMetrics.IndexingTimeMilliseconds.Measure((long)activity.Metric.Elapsed.TotalMilliseconds);
            }
            else
            {
                activity.Metric.Discard();
            }

            return changed;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Calls sp_seq_definition_search against the series data with a combined condition, the
    /// grouping expressions and a result limit. Each row holds the name, as-of value, kind, one
    /// value per grouping, then metadata.
    /// </summary>
    public List<MetricDefinition> SearchMetricDefinitions(
        DateTimeRangeBounds bounds,
        SeqExpression? filter,
        SeqExpression[] groups,
        int count,
        CancellationToken cancel)
    {
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.MetricsSearchAttributes>(typeof(DataStore), EngineMetrics.MetricDefinitionsSearchDuration, "Search {SearchText} metric definitions over {@Bounds}", filter, bounds);
        activity.Activity?.AddProperty("Groupings", groups);

        try
        {
            // The filter goes through DefinitionSearchConditionFormatter, not FilterPlanner as in
            // the dimension searches.
            var queryExpression = filter != null ? DefinitionSearchConditionFormatter.FormatDefinitionSearchCondition(filter) : null;

            var call = new NativeQueryExecBuilder("sp_seq_definition_search");
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantString("series"));
            var extraConditions = CombineConditions(bounds, queryExpression);
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(extraConditions));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantArray(groups.Select(SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression)));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(count));
            var exec = call.ToString();

            // Four fixed columns plus one per grouping; with two groupings that makes six columns,
            // with the group values at 3 and 4 and the metadata at 5.
            var dataColumns = new object[4 + groups.Length];
            var defs = new List<MetricDefinition>();
            foreach (var row in _eventStore.Query(exec, dataColumns, cancel))
            {
                var metricName = (string)row.ColumnValues[0];
                var displayName = MetricNameToSeqAccessor(metricName);
                
                var asOf = (string)row.ColumnValues[1];
                var kind = (string)row.ColumnValues[2];
                var metadata = (string)row.ColumnValues[3 + groups.Length];
                // The range slice copies the group columns into a new array for each definition.
                var groupValues = row.ColumnValues[3..(3+groups.Length)].ToArray();
                
                defs.Add(new MetricDefinition(displayName, metricName, asOf, kind, metadata, groupValues));
            }

            return defs;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }
    
    /// <summary>
    /// Lists dimension names in series data, optionally limited to series that define the given
    /// metric. Each native name is converted to a Seq accessor.
    /// </summary>
    public List<MetricDimension> SearchMetricDimensions(
        DateTimeRangeBounds bounds,
        SeqExpression? filter,
        string? metric,
        int count,
        CancellationToken cancel)
    {
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.MetricsSearchAttributes>(typeof(DataStore), EngineMetrics.MetricDimensionsSearchDuration, "Search {SearchText} metric dimensions for {Metric} over {@Bounds}", filter, metric, bounds);

        try
        {
            string? queryExpression = null;
            if (filter != null)
            {
                // Leverage query planner to transform the filter into validated and optimized native query expression.
                queryExpression = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(FilterPlanner.Plan(filter, StorageSchema.Series).Expression);
            }

            string? metricMatch = 
                metric != null ? "isdefined(@d[" + SeqExpressionNativeQueryFormatter.FormatConstantString(metric) + "].kind)" : null;
            // Bounds, metric match and filter are joined by CombineConditions; any of them can be
            // absent.
            string? extraConditions = CombineConditions(bounds, metricMatch, queryExpression);

            var call = new NativeQueryExecBuilder("sp_seq_dimension_search");
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantString("series"));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(extraConditions));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(count));
            var exec = call.ToString();

            var dataColumns = new object[1];
            var dims = new List<MetricDimension>();
            foreach (var row in _eventStore.Query(exec, dataColumns, cancel))
            {
                var dimensionName = (string)row.ColumnValues[0];
                var displayName = NqlAccessorToSeqAccessor(dimensionName);
                
                dims.Add(new MetricDimension(displayName));
            }

            return dims;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Returns raw distinct values for one accessor, as produced by the procedure, without
    /// converting them.
    /// </summary>
    public List<object> SearchMetricDimensionValues(
        DateTimeRangeBounds bounds,
        SeqExpression? filter,
        SeqExpression accessor,
        int count,
        CancellationToken cancel)
    {
        using var activity = EventStoreTraceContext.StartActivity<EngineMetrics.MetricsSearchAttributes>(typeof(DataStore), EngineMetrics.MetricDimensionValuesSearchDuration, "Search {SearchText} metric dimension values for {Metric} over {@Bounds}", filter, accessor, bounds);

        try
        {
            string? queryExpression = null;
            if (filter != null)
            {
                // Leverage query planner to transform the filter into validated and optimized native query expression.
                queryExpression = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(FilterPlanner.Plan(filter, StorageSchema.Series).Expression);
            }

            string? extraConditions = CombineConditions(bounds, queryExpression);

            // The accessor is formatted directly, with no planning step, unlike the filter above.
            string query = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(accessor);

            var call = new NativeQueryExecBuilder("sp_seq_dimension_value_search");
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantString("series"));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(extraConditions));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(query));
            call.Arguments.Add(SeqExpressionNativeQueryFormatter.FormatConstantValue(count));
            var exec = call.ToString();

            var dataColumns = new object[1];
            var dims = new List<object>();
            foreach (var row in _eventStore.Query(exec, dataColumns, cancel))
            {
                dims.Add(row.ColumnValues[0]);
            }

            return dims;
        }
        catch (Exception ex)
        {
            activity.Fail(LogEventLevel.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Joins the bound conditions and the non-null predicates into one and-chain. The start bound
    /// is inclusive and the end bound exclusive. For example, Start = k1, End = null and predicate
    /// P give "(id() &gt;= k1) and (P)". When every term is absent, the result is null.
    /// </summary>
    private static string? CombineConditions(DateTimeRangeBounds bounds, params IEnumerable<string?> nqlPredicates)
    {
        var boundsCondition = 
            bounds.Start is { } b ? "id() >= " + SeqExpressionNativeQueryFormatter.FormatConstantValue(FlareConvert.ToKey(b)) : null;
        var endCondition = 
            bounds.End is { } e ? "id() < " + SeqExpressionNativeQueryFormatter.FormatConstantValue(FlareConvert.ToKey(e)) : null;
        var terms = new string?[] {boundsCondition, endCondition}
            .Concat(nqlPredicates)
            .Where(t => t != null)
            .ToList();
        if (terms.Count > 0)
        {
            return "("+string.Join(") and (", terms!)+")";
        } 
        return null;
    }

    /// <summary>
    /// Iterator method, so nothing runs until enumeration. It streams decoded events in projection
    /// order, records the last key read, optionally yields bookmark markers, enforces the scan-time
    /// limits and sets the end condition on statistics.
    /// </summary>
    private IEnumerable<(StructuredEvent, bool)> Get(
        EventStoreRange range = default,
        RetrievalStatistics? statistics = null,
        bool progress = false,
        CancellationToken cancel = default)
    {
        // Callers that pass no statistics still work; updates then go to a throwaway instance.
        statistics ??= new RetrievalStatistics();

        Projection proj = RangeToProjection(range, progress);

        string nql = NativeQueryFormatter.ToNql(proj);

        // Estimate a timeout from the maximum to scan property. This is intentionally
        // a light wait for low scan lengths, but longer (and smaller proportional length)
        // for longer scan lengths.
        //
        // Seq (Flare) prioritizes exhausting the search over returning the full scan length,
        // so if the query is bounded in length, we convert that into a target to complete
        // that search by within a reasonable time limit.
        TimeSpan? completionTargetLimit = ScanCountToTimeout(range.MaximumToScan);
        // This limit is armed only when the first real event arrives, as shown below.
        TimeSpan? completionIntermediateTargetLimit = ScanCountToTimeout(range.ShortCircuitAfter);
        bool completedByIntermediateLimit = false;
        bool reachedIntermediateLimit = false;

        // The timer source exists only when MaximumToScan is set, as it always is for Search.
        using var completionCancellation = completionTargetLimit != null ? new CancellationTokenSource() : null;
        if (completionTargetLimit != null) completionCancellation?.CancelAfter(completionTargetLimit.Value);
        // The store query listens to this linked source, so either the caller's token or the timer
        // check below can stop it.
        using var completionRequestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        bool seenStartFromKey = false;
        
        // The object array is sized to the projection's column count so each row can fill it.
        using (var iterator = _eventStore.Query(nql, new object[proj.Columns!.Length], completionRequestCancellation.Token).GetEnumerator())
        {
            while (iterator.MoveNext())
            {
                if (!EventFromProjectedRow(iterator.Current, out var evt, out var bookmark))
                {
                    // Receiving a null data key here indicates a bookmark row.
                    statistics.LastReadKey = bookmark;

                    // Emit a progress marker calculated from the bookmark.
                    if (progress)
                    {
                        FlareConvert.FromKey(bookmark.Value, out var ts, out var arrived);
                        // A progress marker is a placeholder event that carries only the
                        // bookmark's timestamp and arrival value.
                        yield return (new StructuredEvent(ts, arrived), true);
                    }
                }
                else
                {
                    statistics.LastReadKey = evt.Key;

                    // CancelAfter reschedules the pending timer. For example, if Search passes
                    // shortCircuitAfter = 50, the 5-second limit is replaced by 200 ms from the
                    // first match.
                    if (completionIntermediateTargetLimit != null && !reachedIntermediateLimit)
                    {
                        completionCancellation?.CancelAfter(completionIntermediateTargetLimit.Value);
                        reachedIntermediateLimit = true;
                    }

                    // The start key must be the first key seen - or else the
                    // key does not exist in the selected range.
                    if (!seenStartFromKey && proj.StartFromKey != null)
                    {
                        // The first event must be the start key itself, or the request fails.
                        if (evt.Key != proj.StartFromKey.Value)
                            throw new SeqUserException($"The key {proj.StartFromKey} does not exist in the specified range.");
                        seenStartFromKey = true;
                    }

                    yield return (evt, false);
                }

                // The timer is checked only after a row arrives. The bookmark rows every 10,000
                // scanned keep this check running during long stretches without matches.
                if (completionCancellation?.IsCancellationRequested ?? false)
                {
                    completedByIntermediateLimit = true;
                    // Cancelling the linked source stops the store query before the loop is left.
                    completionRequestCancellation.Cancel();
                    break;
                }
            }
        }

        // Reached when the range held no events at all, so the start key was never seen.
        if (!seenStartFromKey && proj.StartFromKey != null)
            throw new SeqUserException($"The key {proj.StartFromKey} does not exist in the specified range.");

        // Caller cancellation is surfaced as an exception even if the loop ended without one.
        cancel.ThrowIfCancellationRequested();

        // The timer firing after a match gives TruncatedDueToTimeout, and firing before any match
        // gives ScannedTooLongWithoutResults; otherwise the range was exhausted.
        if (completedByIntermediateLimit)
            statistics.EndCondition = reachedIntermediateLimit ? EndCondition.TruncatedDueToTimeout : EndCondition.ScannedTooLongWithoutResults;
        else
            statistics.EndCondition = EndCondition.EndRange;
    }

    static Projection RangeToProjection(EventStoreRange range, bool progress)
    {
        var projection = new Projection
        {
            Bounds = range.Bounds,
            Direction = range.Direction,
            StartFromKey = range.StartFromKey,
            StartAfterKey = range.StartAfterKey,
            IndexExpression = range.IndexExpression,
            BookmarkingInterval = progress || range.ShortCircuitAfter.HasValue || range.MaximumToScan.HasValue ? 10_000 : null,
            Columns = DataProjectionColumns,
            Background = range.Background,
            Filter = range.Filter,
            Schema = range.Schema,
        };

        return projection;
    }
    
    /// <summary>
    /// The timestamp and arrival columns arrive as boxed decimals and must unbox as decimal. The
    /// key is built from both. A null data column marks a bookmark row, and otherwise the data is
    /// decoded into an event with that key.
    /// </summary>
    private static bool EventFromProjectedRow(QueryRow row, [NotNullWhen(true)] out StructuredEvent? evt, [NotNullWhen(false)] out Key? bookmark)
    {
        decimal ts = (decimal)row.ColumnValues[0];
        decimal arr = (decimal)row.ColumnValues[1];
        Key key = FlareConvert.ToKey(FlareConvert.TimestampFromTicks((long)ts), (ulong)arr);

        var flatEvent = (IReadOnlyDictionary<string, object>)row.ColumnValues[2];
        if (flatEvent == null)
        {
            bookmark = key;
            evt = null;
            return false;
        }

        bookmark = null;
        evt = EventEncoder.Decode(key, flatEvent);
        return true;
    }

    /// <summary>
    /// Returns one entry per tick within the bounds, in ascending id order, with the eight columns
    /// mapped positionally into TickStorageConsumption.
    /// </summary>
    IEnumerable<TickStorageConsumption> IEventStoreDiagnostics.QueryStorageConsumption(DateTimeRangeBounds bounds, CancellationToken cancel)
    {
        var query = new NativeQuerySelectBuilder();
        query.Columns.AddRange([
                "timestamp(id())",
                "buffered_bytes",
                "unindexed_bytes",
                "indexed_bytes",
                "outdated_bytes",
                "index_bytes",
                "column_buffer_bytes",
                "columnar_bytes",
            ]);
        query.From.Add("sys_ticks");
        // Forward key bounds match the ascending ordering below.
        var (startKey, endKey) = bounds.ToKeyBounds(TraversalDirection.Forward);
        query.WhereConditions.AddRange(NativeQueryFormatter.GetBoundsConstraints(startKey, endKey, null));
        query.Orderings.Add("id()");
        var columns = new object[query.Columns.Count];
        var ticks = _eventStore.Query(query.ToString(), columns, cancel);
        foreach (var row in ticks)
        {
            yield return new TickStorageConsumption(
                FlareConvert.TimestampFromTicks(Convert.ToInt64(row.ColumnValues[0])),
                Convert.ToUInt64(row.ColumnValues[1]),
                Convert.ToUInt64(row.ColumnValues[2]),
                Convert.ToUInt64(row.ColumnValues[3]),
                Convert.ToUInt64(row.ColumnValues[4]),
                Convert.ToUInt64(row.ColumnValues[5]),
                Convert.ToUInt64(row.ColumnValues[6]),
                Convert.ToUInt64(row.ColumnValues[7])
            );
        }
    }
    
    /// <summary>
    /// Sums chunk sizes per index id, giving one statistic for each index that has chunks.
    /// </summary>
    IEnumerable<IndexStatistics> IEventStoreDiagnostics.QueryAllIndexStatistics(CancellationToken cancel)
    {
        var query = new NativeQuerySelectBuilder();
        query.Columns.AddRange(["index_id", "sum(size_bytes)"]);
        query.From.Add("sys_index_chunks");
        query.Groupings.Add("index_id");
        var columns = new object[query.Columns.Count];
        var chunks = _eventStore.Query(query.ToString(), columns, cancel);
        foreach (var row in chunks)
        {
            yield return new IndexStatistics
            {
                IndexId = Serializer.AsKey(row.ColumnValues[0]),
                SizeBytes = Convert.ToUInt64(row.ColumnValues[1])
            };
        }
    }
    
    /// <summary>
    /// Validates a definition in two stages: the formatter must produce native parameters, and the
    /// store must then compile the expression as a predicate, which is disposed straight away. Any
    /// exception is captured, the outputs are set to null and false is returned.
    /// </summary>
    private bool ValidateIndexDefinition(IndexDefinition indexDefinition, [NotNullWhen(true)] out string? nativeExpression, [NotNullWhen(true)] out string? indexKindLiteral, [NotNullWhen(true)] out string? indexEncodingLiteral, out Exception? exception)
    {
        try
        {
            if (!IndexDefinitionFormatter.FormatNativeIndexParameters(indexDefinition, out nativeExpression, out indexKindLiteral, out indexEncodingLiteral, out exception))
            {
                return false;
            }

            using var probe = _eventStore.PreparePredicate(nativeExpression);
            exception = null;
            return true;
        }
        catch (Exception ex)
        {
            exception = ex;
            nativeExpression = indexKindLiteral = indexEncodingLiteral = null;
            return false;
        }
    }
    
    /// <summary>
    /// Maps a scan count to a time limit: null gives none, 100 gives 200 ms, 101 to 5,000 give 2 s,
    /// and anything larger gives 5 s.
    /// </summary>
    static TimeSpan? ScanCountToTimeout(ulong? scanCount) 
    {
        return scanCount switch
        {
            null => null,
            <= 100 => TimeSpan.FromMilliseconds(200),
            <= 5_000 => TimeSpan.FromSeconds(2),
            _ => TimeSpan.FromSeconds(5),
        };
    }
    
    Seq.Engine.Time.DateTimeRangeBounds IEventStoreDiagnostics.QueryStorageRange(CancellationToken cancel)
    {
        // Both ends are requested as ISO strings, parsed, and then converted to UTC.
        var results = _eventStore.Query("select seq_toisostring(timestamp(start), 0), seq_toisostring(timestamp(this().end), 0) from sys_stream_bounds", new object[2], cancel);
        foreach (var result in results)
        {
            DateTime start = DateTime.Parse((string)result.ColumnValues[0]);
            DateTime? startUtc = start.ToUniversalTime();
            
            DateTime end = DateTime.Parse((string)result.ColumnValues[1]);
            DateTime? endUtc = end.ToUniversalTime(); 
            // Only the first row is used; if there are no rows, the method returns default bounds.
            return new Seq.Engine.Time.DateTimeRangeBounds(startUtc, endUtc);
        }

        return default;
    }

    /// <summary>
    /// Query metrics.
    /// </summary>
    /// <param name="cancel"></param>
    EventStoreMetrics IEventStoreDiagnostics.QueryMetrics(CancellationToken cancel)
    {
        var results = _eventStore.Query("select name, kind, value from sys_metrics order by name", new object[3], cancel);
        
        var metrics = new Dictionary<string, EventStoreMetrics.Metric>();
        foreach (var result in results)
        {
            // Dictionary.Add throws if sys_metrics reports the same name twice.
            metrics.Add((string)result.ColumnValues[0], new EventStoreMetrics.Metric(result.ColumnValues[1].ToString(), Convert.ToUInt64(result.ColumnValues[2])));
        }

        return new EventStoreMetrics
        {
            NativeStorageMetrics = metrics
        };
    }

    /// <summary>
    /// Get the current tick interval for the store.
    /// </summary>
    TimeSpan IEventStoreDiagnostics.QueryTickInterval(CancellationToken cancel)
    {
        var pItr = _eventStore.Query("select timestamp(value) from sys_params where parameter = 'tick_interval'", null, cancel);
        foreach (var r in pItr)
        {
            // The timestamp value is read as ticks; only the first row is used.
            return new TimeSpan(Convert.ToInt64(r.ColumnValues[0]));
        }

        throw new UnreachableException("The store should always report the `tick_interval` parameter value.");
    }
    
    /// <remarks>Safe to call multiple times (e.g. for multiple store interfaces).</remarks>
    public static void InitExpressionNestingLimit(uint nestingLimit)
    {
        // Sets the parser's nesting limit, which is held statically, so it affects every parser in
        // the process.
        SeqExpressionParserConfig.Init(nestingLimit);
    }

    /// <summary>
    /// Force the attributes physical column form to be used, rather than the `this` form.
    /// </summary>
    /// <remarks>Note that this is likely to have significant performance impact, and should only be
    /// used to support the transition to direct columns rather than as a standard feature.</remarks>
    public static void EnableLegacyEventSchemaCompatibility()
    {
        // Switches the formatter globally through a static call, so every DataStore instance is
        // affected.
        SeqExpressionNativeQueryFormatter.EnableLegacyEventSchemaCompatibility();
    }
}
