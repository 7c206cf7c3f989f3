/*
 * Turns a parsed query, plus an optional extra filter and index expression, into an executable
 * plan object or a list of error messages. TryPlan wraps PlanImpl, which rejects illegal clause
 * combinations and sends scalar and non-aggregate queries to PlanSimpleQuery. Otherwise it builds
 * grouping instructions, a shared list of projected operand columns, and aggregated columns that
 * refer to those projections by index. GetAggregateOperator splits each selected expression into
 * ordered aggregate operators plus a modification over their results. Grouping by time yields a
 * timeseries or time-slicing plan, a window directive yields a windowed plan, and anything else
 * yields a plain aggregation plan; the temporal plans carry a cache key from
 * TryMakeTemporalResultCacheKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Formatting;
using Flare.Expressions.RangeConstraints;
using Flare.Indexes;
using Flare.Indexes.Expressions;
using Flare.Queries.Analysis;
using Flare.Queries.Ast;
using JetBrains.Annotations;

namespace Flare.Queries.Planner
{
    using Ordering = Flare.Queries.Ast.Ordering;

    /// <summary>
    /// Creates <see cref="QueryPlan"/> objects.
    /// </summary>
    static class QueryPlanner
    {
        /// <summary>
        /// Used when a column is a bare aggregate with no surrounding computation: the column value
        /// is just the result of its first (and only) operator.
        /// </summary>
        static readonly CompiledPureUnaryExpression NoModification = results => results[0];
        /// <summary>
        /// Shared empty grouping set, so queries without `group by` take the same code path as
        /// grouped ones.
        /// </summary>
        static readonly Grouping[] NoGroupings = Array.Empty<Grouping>();
        /// <summary>
        /// Row cap applied when the query has no `limit` clause; the RowLimit built from it is
        /// flagged as defaulted.
        /// </summary>
        const ulong DefaultRowLimit = 1024UL;

        /// <summary>
        /// Attempt to create a plan for the given query.
        /// </summary>
        /// <param name="query">The query for which to plan.</param>
        /// <param name="filter">The filter for which to plan.</param>
        /// <param name="indexExpression">the index expression for which to plan</param>
        /// <param name="plan">The query plan, if planning succeeded.</param>
        /// <param name="errors">Error messages, if planning failed.</param>
        /// <returns>A value indicating whether planning succeeded; if <see langword="true"/>, <paramref
        /// name="plan"/> will be non-<see langword="null"/> and <paramref name="errors"/> will be <see
        /// langword="null"/>; if <see langword="false"/>, <paramref name="plan"/> will be <see langword="null"/> and
        /// <paramref name="errors"/> will be non-<see langword="null"/>.</returns>
        public static bool TryPlan(Query query, [CanBeNull] FlareExpression filter, [CanBeNull] IndexExpression indexExpression, out QueryPlan plan, out string[] errors)
        {
            // Filter compilation failures surface as exceptions from deep inside planning;
            // catching them here keeps the Try contract, turning the exception message into a
            // single-element error array with a null plan.
            try
            {
                return PlanImpl(query, filter, indexExpression, out plan, out errors);
            }
            catch (FlareFilterCompilationException ex)
            {
                errors = new[] { ex.Message };
                plan = null;
                return false;
            }
        }

        /// <summary>
        /// A column counts as `*` only when its value is the "every" wildcard; other wildcard kinds
        /// are treated as ordinary columns.
        /// </summary>
        static bool IsStarColumn([NotNull] Column column)
        {
            return column.Value is FlareWildcardExpression w && w.Wildcard == FlareExpressionWildcard.Every;
        }

        /// <summary>
        /// If the given column is a <c>*</c>, yield its expanded columns; otherwise, just yield the column itself.
        /// </summary>
        [NotNull,ItemNotNull]
        static IEnumerable<Column> ExpandIfStarColumn([NotNull] Column column)
        {
            // Non-star columns pass through unchanged, so SelectMany over this method preserves
            // the original column order.
            if (!IsStarColumn(column))
            {
                yield return column;
                yield break;
            }

            // The star expands to three stream columns: the timestamp formatted as an ISO string
            // (labelled with its source text), then the built-in Arrived and Data properties,
            // which get no explicit label.
            yield return new Column(
                new FlareCallExpression(
                    false,
                    "ToIsoString",
                    new FlarePropertyExpression("Timestamp", true)
                ),
                "ToIsoString(@Timestamp)"
            );

            yield return new Column(new FlarePropertyExpression("Arrived", true), null);
            yield return new Column(new FlarePropertyExpression("Data", true), null);
        }
        
        /// <summary>
        /// Matches an ordering on a user property named `time` in any letter case, for example
        /// `order by Time desc`; a built-in property with that name does not count.
        /// </summary>
        static bool IsTimeOrdering([NotNull] Ordering ordering)
        {
            return ordering.Value is FlarePropertyExpression p &&
                   p.PropertyName.ToLowerInvariant() == "time" &&
                   !p.IsBuiltIn;
        }

        /// <summary>
        /// Order matters: scalar queries are routed before the stream-only checks, and
        /// non-aggregate stream queries leave before any aggregate-specific validation. Later
        /// validation errors are gathered into one list so the user sees them all at once.
        /// </summary>
        static bool PlanImpl([NotNull] Query query, [CanBeNull] FlareExpression filter, [CanBeNull] IndexExpression indexExpression, out QueryPlan plan, out string[] errors)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            
            //> Handle non-stream queries early to reject explicitly-illegal queries
            if (!query.FromStream)
                return PlanSimpleQuery(query, out plan, out errors, indexExpression: null, filter: null);
            // Reached only for stream queries, since scalar ones already returned above; an `into`
            // target is accepted only by the scalar plan.
            if (query.Into != null)
            {
                errors = new[] { "The `into` clause can only appear in scalar queries, i.e. those without a `from stream` clause." };
                plan = null;
                return false;
            }

            //> Detect usages of "string" as where predicate early to produce a uniquely nice error message
            if (query.Where != null && StandaloneStringPredicateDetector.Check(query.Where.Predicate).Any())
            {
                errors = new[] { "String literals are not valid `where` clause predicates in SQL queries; instead, use `where @Message like '%value%'`." };
                plan = null;
                return false;
            }
            
            //> Detect non-aggregate queries (which are simple) and process them
            if (query.GroupBy == null &&
                query.Select.Columns.All(p => !IsAggregateOperator(p.Value)))
                return PlanSimpleQuery(query, out plan, out errors, filter, indexExpression);

            //> Combine all filters into one
            var combinedFilter = CompileCombinedFilter(query.Where?.Predicate, filter);

            //> Reject queries that contain projections with aggregate operators and a star projector
            if (query.Select.Columns.Any(IsStarColumn))
            {
                plan = null;
                errors = new[] { "The `*` column cannot appear in queries that contain aggregate operators or groupings." };
                return false;
            }
            
            //> A "having" clause is only valid when we have groupings
            if (query.Having != null && query.GroupBy == null)
            {
                plan = null;
                errors = new[] { "A `having` clause can only be used with `group by`; did you mean to use `where`?" };
                return false;
            }

            //> Separate time grouping from expression groupings
            var groupings = query.GroupBy?.Groupings ?? NoGroupings;
            // Time groupings are pulled out by type; every remaining grouping is then cast to an
            // expression grouping.
            var timeGroupings = groupings.OfType<TimeGrouping>().ToArray();
            var expressionGroupings = groupings.Except(timeGroupings).Cast<ExpressionGrouping>().ToArray();
            if (timeGroupings.Length > 1)
            {
                plan = null;
                errors = new[] { "Only one `time()` grouping may be specified." };
                return false;
            }
            // Safe after the count check above, which leaves zero or one time grouping.
            var timeGrouping = timeGroupings.SingleOrDefault();
            var isTimeseries = false;
            // A time grouping in first position gives time slicing; in last position it gives a
            // timeseries; anywhere else is rejected. With a single grouping it is both first and
            // last, and the first-position test wins, so that case is not a timeseries.
            if (timeGrouping is not null && timeGrouping != groupings.First())
            {
                if (timeGrouping == groupings.Last())
                    isTimeseries = true;
                else
                {
                    plan = null;
                    errors = new[] { "The `time()` dimension must be in the first or last grouping position." };
                    return false;
                }
            }
            
            // Each expression grouping gets a compiled key; its label comes from `as`, or from the
            // property name when the grouping is a bare property, otherwise it stays null.
            var groupingInstructions = expressionGroupings
                .Select(g => new GroupingInstruction(
                                 g.Value,
                                 ExpressionFragmentCompiler.CompileAndLift(g.Value),
                                 g.IgnoreCase,
                                 g.Label ?? TryGetColumnAlias(g.Value)
                             )).ToArray();

            //> Analyze the projections and aggregates that we have to compute
            var projectedColumns = new List<ProjectedColumn>();
            // Grouping keys take the first slots of the projected column list, so their indices
            // match the order of groupingInstructions.
            foreach (var grouping in groupingInstructions)
                projectedColumns.Add(new ProjectedColumn(grouping.KeyExpression, grouping.Key, null));

            var errorList = new List<string>();

            // Collected rather than returned immediately, so other column and ordering errors are
            // reported together with it.
            if (isTimeseries && query.Having != null)
                errorList.Add("In timeseries queries, `having` can only appear if `time()` is in the first grouping position.");
            
            var columns = new List<AggregatedColumn>();
            var unlabeledColumns = new List<string>();

            // Next free projection index. For example, with two groupings, offset starts at 2, so
            // the first new aggregate operand lands at index 2.
            var offset = projectedColumns.Count;
            foreach (var queryColumn in query.Select.Columns)
            {
                var rawExpression = queryColumn.Value;

                // Rewrite count(*) into count(something-we-know-is-always-present)
                // If there's no count(*), this just returns the input value
                var expression = CountAllAggregateRewriter.Rewrite(rawExpression);

                // Rewrite "GroupLabelExpression" instances using the grouping instructions
                expression = GroupLabelProjectionRewriter.Rewrite(expression, groupingInstructions);
                
                // Checked after the rewrites so `count(*)` and group-label references are judged
                // in their rewritten form.
                if (!IsAggregateOperator(expression))
                {
                    errorList.Add($"The expression `{rawExpression.DumpFormat}` is not an aggregate operation. Only aggregates (`min`, `max`...) can be selected from queries with groupings.");
                    // The label of a rejected column is still recorded, so `having` and `order by`
                    // references to it do not raise a second, misleading unknown-identifier error.
                    if (queryColumn.Label != null)
                        unlabeledColumns.Add(queryColumn.Label);
                    continue;
                }
                // The time grouping interval, if any, feeds the `interval()` aggregate; without a
                // time grouping it receives null.
                if (!GetAggregateOperator(expression, timeGrouping?.Interval.ToTimeSpan(), out var operators, out var modification, out var errorMessage))
                {
                    errorList.Add(errorMessage);
                    if (queryColumn.Label != null)
                        unlabeledColumns.Add(queryColumn.Label);
                    continue;
                }
                
                // Sort operators into their orderings, add a projected column for each of them
                // Project "SUM( x * y )" into "x*y"
                // Then reference that indexing when resolving aggregates
                var operatorResultIndices = new List<int>();
                // Operators are visited by their index so operatorResultIndices[i] lines up with
                // result i in the modification expression.
                foreach (var op in operators.OrderBy(o => o.Index))
                {
                    // Operands are deduplicated by expression equivalence. For example, in `select
                    // sum(x*y), max(x*y)`, the second column reuses the projection created for the
                    // first instead of computing `x*y` twice.
                    var existing = projectedColumns.FirstOrDefault(pc => pc.ValueExpression.IsEquivalent(op.ValueParameter));
                    if (existing is null)
                    {
                        var newProjection = new ProjectedColumn(
                            op.ValueParameter,
                            ExpressionFragmentCompiler.CompileAndLift(op.ValueParameter),
                            null
                        );
                        projectedColumns.Add(newProjection);
                        operatorResultIndices.Add(offset);
                        offset++;
                    }
                    else
                    {
                        // The reused slot may also be a grouping key, so an aggregate over a
                        // grouped expression reads the key's projection.
                        operatorResultIndices.Add(projectedColumns.IndexOf(existing));
                    }
                }

                // Columns with no modification use NoModification; the boolean records whether a
                // real modification was compiled.
                columns.Add(new AggregatedColumn(
                                operators,
                                operatorResultIndices.ToArray(),
                                modification != null ?
                                    ExpressionFragmentCompiler.CompilePureUnaryExpression(modification) :
                                    NoModification,
                                modification != null,
                                queryColumn.Label
                            ));
            }

            // Lazy query over all operators that must stand alone; it is evaluated twice below,
            // once for the test and once for the messages.
            var numericValidationOperators =
                columns.SelectMany(c => c.Operators.Select(o => o.AggregationName))
                    .Where(QueryLanguage.Standalone.Contains);
            // The count is of aggregate columns, so one standalone operator is fine only when it
            // is the sole selected column; each offending operator occurrence adds its own
            // message.
            if (numericValidationOperators.Any() && columns.Count != 1)
            {
                foreach (var numericValidationOperator in numericValidationOperators)
                    errorList.Add($"The `{numericValidationOperator}` operator cannot appear with any other aggregate.");
            }
            
            // Known names for `having` and `order by`, in this order: grouping labels, aggregate
            // column labels (possibly null), then labels of columns already rejected above.
            var labels = groupingInstructions.Select(g => g.Label)
                                       .Concat(columns.Select(c => c.Label))
                                       .Concat(unlabeledColumns)
                                       .ToArray();

            CompiledPureExpression having = null;
            // On failure the error is already in errorList and `having` stays null; the combined
            // error check further down stops planning.
            if (query.Having != null &&
                !TryCompileResultTransformationExpression(labels, query.Having.Predicate, out having, errorList, "having"))
            {
                // Error recorded in check above.
            }

            OrderingInstruction[] orderings = null;
            var sortTimeseriesOutputDescending = false;
            if (query.OrderBy != null)
            {
                // Repeated and misplaced time orderings are reported but not returned early, so
                // all ordering problems appear together.
                if (query.OrderBy.Orderings.Count(IsTimeOrdering) > 1)
                    errorList.Add("The `time` ordering can only be specified once.");
                var timeOrdering = query.OrderBy.Orderings.FirstOrDefault(IsTimeOrdering);
                if (timeOrdering is not null)
                {
                    if (timeOrdering != query.OrderBy.Orderings[0])
                        errorList.Add(
                            "When specified, the `time` orderings must be the first ordering.");
                    if (timeGrouping is null)
                        errorList.Add(
                            "The `time` ordering can only be applied to queries that group by `time()`.");
                    // The direction of the time ordering only controls the sort of the time
                    // dimension; it is not compiled into an ordering instruction.
                    sortTimeseriesOutputDescending = timeOrdering.Direction == OrderingDirection.Descending;
                }
                // Ordering instructions are compiled only when at least one non-time ordering
                // exists. The full list is passed because CompileOrderingInstructions skips time
                // orderings itself.
                if (query.OrderBy.Orderings.Where(o => !IsTimeOrdering(o)).ToArray().Any())
                    orderings = CompileOrderingInstructions(labels, query.OrderBy.Orderings, errorList);
            }

            // Single gate for every error gathered since errorList was created, including those
            // appended by the `having` and ordering compilation.
            if (errorList.Count != 0)
            {
                plan = null;
                errors = errorList.ToArray();
                return false;
            }

            // The limit flag is true when the limit was defaulted rather than written in the
            // query.
            RowLimit rowLimit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);
            if (timeGrouping != null)
            {
                // Checked per component, so an interval such as 1s500us is rejected even though
                // most of it is in coarser units.
                if (
                    timeGrouping.Interval.Components.Any(
                        c => c.Unit is TimeUnit.Nanosecond or TimeUnit.Microsecond
                    )
                )
                {
                    plan = null;
                    errors = new[] { $"Time intervals are limited to millisecond precision." };
                    return false;
                }

                var interval = timeGrouping.Interval.ToTimeSpan();
                // Catches intervals whose components sum to zero or less, which cannot define time
                // buckets.
                if (interval <= TimeSpan.Zero)
                {
                    plan = null;
                    errors = new[] { $"Time intervals must be non-zero." };
                    return false;
                }

                // The inner aggregation gets no row limit (null); the limit goes on the enclosing
                // timeseries or slicing plan instead.
                var plannedQuery = new AggregationPlan(
                    projectedColumns.ToArray(),
                    columns.ToArray(),
                    groupingInstructions,
                    combinedFilter, indexExpression, null,
                    having,
                    orderings,
                    query.ForSerial
                );
                // Built from the inner plan's filter, with partial set to false; a null key
                // (nondeterministic query) is passed through unchanged.
                var resultCacheKey = TryMakeTemporalResultCacheKey(query, plannedQuery, interval, false);
                
                if (isTimeseries)
                    plan = new TimeseriesPlan(interval, plannedQuery, sortTimeseriesOutputDescending, rowLimit, query.ForRefresh, resultCacheKey);
                else
                    plan = new TimeSlicingPlan(interval, plannedQuery, sortTimeseriesOutputDescending, rowLimit, query.ForRefresh, resultCacheKey);
            }
            else
            {
                // A false result with null errors means no window applies or the query cannot be
                // cached; only a non-null error list is a real failure.
                if (!TryPlanWindowedAggregation(
                        query,
                        projectedColumns,
                        columns,
                        groupingInstructions,
                        combinedFilter,
                        indexExpression,
                        rowLimit,
                        having,
                        orderings,
                        out plan,
                        out errors
                    ))
                {
                    if (errors != null)
                        return false;
                    
                    // Fallback when no window directive applies: a plain aggregation that carries
                    // the row limit, `having` and orderings itself.
                    plan = new AggregationPlan(
                        projectedColumns.ToArray(),
                        columns.ToArray(),
                        groupingInstructions,
                        combinedFilter,
                        indexExpression, rowLimit, having, orderings,
                        query.ForSerial
                    );
                }
            }
            // Every successful branch above has assigned plan, so only errors needs setting here.
            errors = null;
            return true;
        }

        [NotNull]
        static bool TryPlanWindowedAggregation(
            Query query,
            [NotNull] List<ProjectedColumn> projectedColumns,
            [NotNull] List<AggregatedColumn> columns,
            [NotNull] GroupingInstruction[] groupingInstructions,
            [CanBeNull] FilterPlan where,
            [CanBeNull] IndexExpression indexExpression,
            RowLimit rowLimit,
            CompiledPureExpression having,
            OrderingInstruction[] orderings,
            out QueryPlan plan, out string[] errors
        )
        {
            // Without `for window()` this is not a windowed query; returning false with null
            // errors tells the caller to build a plain aggregation.
            if (query.ForWindowInterval is null)
            {
                errors = null;
                plan = null;
                return false;
            }
            
            var duration = query.ForWindowInterval.ToTimeSpan();
            
            var errorList = new List<string>();
            // Recorded rather than returned, since the cache-key check below runs before the error
            // list is inspected.
            if (duration <= TimeSpan.Zero)
                errorList.Add("The `for window()` directive requires a nonzero duration.");
            
            // The inner aggregation carries no row limit, `having` or orderings; the windowed plan
            // applies those to the window's results.
            var windowedAggregation = new AggregationPlan(
                projectedColumns.ToArray(),
                columns.ToArray(),
                groupingInstructions,
                where, indexExpression, null,
                null,
                null,
                query.ForSerial
            );

            // Windowed results are keyed as partial; a null key means the query is
            // nondeterministic, and the caller then falls back to a plain aggregation.
            var key = TryMakeTemporalResultCacheKey(query, windowedAggregation, duration, true);
            if (key is null)
            {
                errors = null;
                plan = null;
                return false;
            }
            if (errorList.Any())
            {
                errors = errorList.ToArray();
                plan = null;
                return false;
            }

            plan = new WindowedAggregationPlan(
                duration,
                windowedAggregation,
                rowLimit,
                query.ForRefresh,
                key,
                having,
                orderings
            );
            errors = null;
            return true;
        }

        /// <summary>
        /// Compile a combined filter that combines a possibly-<see langword="null"/> query where clause with an
        /// optional filter.
        /// </summary>
        /// <param name="filter">A filter expression.</param>
        /// <returns>The compiled filter expression.</returns>
        [CanBeNull]
        static FilterPlan CompileCombinedFilter([CanBeNull] FlareExpression queryWhere, [CanBeNull] FlareExpression filter)
        {
            // Null means no filtering at all, which callers pass through to plans as a null
            // filter.
            if (queryWhere == null && filter == null)
                return null;

            FlareExpression combinedExpression;
            // When only one side is present it is planned alone; when both are, they are joined
            // with an `And` call so the query's where clause and the explicit filter must both
            // hold.
            if (queryWhere == null || filter == null)
                combinedExpression = filter ?? queryWhere;
            else
                combinedExpression = new FlareCallExpression(false, "And", new[] { queryWhere, filter });

            return FilterPlanner.Plan(combinedExpression);
        }
        
        /// <summary>
        /// Attempt to compile an expression used to transform the result of an aggregation, such as <c>having</c> and
        /// <c>order by</c> clauses.
        /// </summary>
        static bool TryCompileResultTransformationExpression(
            string[] columns, FlareExpression expression, out CompiledPureExpression compiled,
            [NotNull] List<string> errorResult, string clause
        )
        {
            // Compiles `having` or `order by` expressions that run over result rows, where only
            // labelled columns and groupings exist.
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (errorResult == null)
                throw new ArgumentNullException(nameof(errorResult));

            //> An aggregate operation cannot appear in a "having" clause; those expressions may only project existing
            //> aggregates and groups.
            var illegalAggregate = AggregateOperationFinder.Find(expression);
            // Aggregates are not recomputed here; for example, `having count(x) > 5` is rejected
            // and the user must write `select count(x) as n ... having n > 5`.
            if (illegalAggregate != null)
            {
                errorResult.Add(
                    $"The aggregate operation `{illegalAggregate.DumpFormat}` cannot appear directly in a `{clause}` clause; instead, give the column a label using `as` and refer to the label here."
                );
                compiled = null;
                return false;
            }
            
            var columnSet = new HashSet<string>(columns);
            
            // Unknown identifiers are appended to errorResult but compilation still continues and
            // returns true; callers rely on their own error list check to stop planning.
            foreach (var property in PropertyExpressionFinder.Find(expression))
            {
                var columnName = TryGetColumnAlias(property);
                // Only bare properties have an alias, so any other referenced property form also
                // fails this check.
                if (columnName == null || !columnSet.Contains(columnName))
                    errorResult.Add($"The identifier `{property.DumpFormat}` cannot appear in the `{clause}` clause because it is not the label of a column or grouping.");
            }
            
            // Identifiers are bound to the known labels before compilation, so the compiled
            // expression reads result columns instead of event properties.
            var rebound = AliasExpressionBinder.Bind(expression, columnSet);
            compiled = ExpressionFragmentCompiler.CompilePureExpression(rebound);
            return true;
        }

        /// <summary>
        /// Attempt to produce a simple projection query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="plan">The resulting plan if successful.</param>
        /// <param name="errors">If an error occurred, an array of messages.</param>
        /// <param name="filter">An optional explicit filter.</param>
        /// <param name="indexExpression">An optional index expression.</param>
        /// <returns>A value indicating whether planning was successful.</returns>
        static bool PlanSimpleQuery(Query query, out QueryPlan plan, out string[] errors, FlareExpression filter = null, IndexExpression indexExpression = null)
        {
            // Handles both scalar queries and non-aggregate stream queries; FromStream selects
            // which clause rules apply.
            var errorList = new List<string>();

            // Validate combinations of query clauses that are incompatible with non-streaming queries
            if (query.FromStream)
            {
                // The special "time" ordering requires a time grouping
                if (query.OrderBy != null && query.OrderBy.Orderings.Any(IsTimeOrdering))
                    errorList.Add("The `time` ordering can only be applied to queries that group by `time()`.");
            }
            else
            {
                // Scalar queries have no events to filter, group, limit or sort, so each such
                // clause is reported as its own error.
                if (query.Where != null || query.GroupBy != null)
                    errorList.Add("Filters and groupings can only appear in queries from the event stream (hint, use `from stream`).");
                if (query.Select.Columns.Any(IsStarColumn))
                    errorList.Add("The `*` column can only be used in queries from the event stream (hint, use `from stream`).");
                if (query.Limit != null)
                    errorList.Add("Limits cannot be applied to scalar queries.");
                if (query.OrderBy != null)
                    errorList.Add("Orderings cannot be applied to scalar queries.");
            }
            
            // Applies to both kinds, since neither has groupings.
            if (query.Having != null)
                errorList.Add("A `having` clause can only be used with `group by`.");

            if (errorList.Count != 0)
            {
                plan = null;
                errors = errorList.ToArray();
                return false;
            }
            
            var selectedColumns = new List<ProjectedColumn>();
            
            // Expand star columns to different sets of columns based on scalar/stream queries,
            // validate columns are nonaggregating and appropriate for their query,
            // process basic column info
            var selectedQueryColumns = query.Select.Columns.SelectMany(ExpandIfStarColumn).ToArray();
            foreach (var queryColumn in selectedQueryColumns)
            {
                var expression = queryColumn.Value;
                // Aggregates reach this point only in scalar queries, as PlanImpl sends stream
                // queries containing aggregates elsewhere.
                if (IsAggregateOperator(expression))
                {
                    var queryText = FlareExpressionFormatter.Format(queryColumn.Value, dumpFormat: false);
                    errorList.Add(
                        $"The expression `{queryText}` can only appear in a non-scalar query (hint: specify `from stream`)."
                    );
                    continue;
                }

                // An explicit label wins; otherwise a bare property is labelled by its name, and
                // other expressions stay unlabelled.
                var label = queryColumn.Label ?? TryGetColumnAlias(expression);
                
                selectedColumns.Add(
                    new ProjectedColumn(expression, ExpressionFragmentCompiler.CompileAndLift(expression), label)
                );
            }

            // The where clause may refer to select labels. For example, `select x * 2 as d from
            // stream where d > 4` filters on `x * 2 > 4`, since the filter runs on events, where
            // `d` does not exist.
            var where = CompileCombinedFilter(
                query.Where != null ? InjectProjectedColumns(selectedQueryColumns, query.Where.Predicate) : null, filter
            );

            OrderingInstruction[] orderings = null;
            if (query.OrderBy != null)
            {
                // Ordering can refer only to labels of the selected columns; unlabelled columns
                // contribute null and cannot be referenced.
                orderings = CompileOrderingInstructions(
                    selectedColumns.Select(c => c.Label).ToArray(),
                    query.OrderBy.Orderings, errorList
                );
            }
            
            // Make sure "into" variables are sane
            if (query.Into != null && selectedColumns.Count != 1)
                errorList.Add($"Queries that specify an `into` clause must select exactly one column.");
            
            if (errorList.Count != 0)
            {
                plan = null;
                errors = errorList.ToArray();
                return false;
            }

            errors = null;
            if (query.FromStream)
            {
                // Set up a limit for the query
                var rowLimit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);
                // Stream projections get the row limit, combined filter, index expression and
                // orderings; scalar plans get none of these.
                plan = new SimpleProjectionPlan(selectedColumns.ToArray(), rowLimit, where, indexExpression, orderings);
            }
            else
            {
                plan = new ScalarPlan(selectedColumns.ToArray(), query.Into?.VariableName);
            }

            return true;
        }

        /// <summary>
        /// "Inject" aliases for valued columns as expressions in the <c>where</c> clause, so that the columns
        /// are not projected separately.
        /// </summary>
        /// <param name="queryColumns">The columns from the query.</param>
        /// <param name="wherePredicate">The expression in the <c>where</c> clause.</param>
        /// <returns>The replaced expression that usea named columns instead of referring to the projections.</returns>
        [NotNull]
        static FlareExpression InjectProjectedColumns([NotNull] Column[] queryColumns, [NotNull] FlareExpression wherePredicate)
        {
            if (queryColumns == null)
                throw new ArgumentNullException(nameof(queryColumns));
            if (wherePredicate == null)
                throw new ArgumentNullException(nameof(wherePredicate));
            
            var result = wherePredicate;
            // Each labelled column is substituted in turn, so every label is replaced by its
            // column's expression; unlabelled columns are skipped.
            foreach (var column in queryColumns.Where(c => c.Label != null))
                result = new PropertyReplacementVisitor(column.Label, column.Value).Transform(result);
            
            return result;
        }

        /// <summary>
        /// Compile <see cref="Ordering"/> terms into <see cref="CompiledPureExpression"/> instances.
        /// </summary>
        /// <param name="labels">Known column labels.</param>
        /// <param name="orderings">The orderings to compile.</param>
        /// <param name="errorResult">The error query result.</param>
        /// <returns>A set of compiled instructions.</returns>
        [NotNull]
        static OrderingInstruction[] CompileOrderingInstructions(string[] labels, [NotNull] Ordering[] orderings, [NotNull] List<string> errorResult)
        {
            var result = new List<OrderingInstruction>();
            // Time orderings are skipped here because they are handled as the sort direction of a
            // time dimension, not as a compiled expression.
            foreach (var o in orderings.Where(o => !IsTimeOrdering(o)))
            {
                // Failed terms are dropped from the result with their messages left in
                // errorResult, so the returned array can be shorter than the input.
                if (TryCompileResultTransformationExpression(labels, o.Value, out var compiled, errorResult, "order by"))
                {
                    result.Add(
                        new OrderingInstruction(compiled, o.IgnoreCase, o.Direction == OrderingDirection.Descending)
                    );
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Only bare properties have an implicit name, taken from their formatted text; any other
        /// expression returns null.
        /// </summary>
        static string TryGetColumnAlias(FlareExpression expression)
        {
            return expression is FlarePropertyExpression p ? p.DumpFormat : null;
        }

        /// <summary>
        /// Check if a given column is an aggregate operation.
        /// </summary>
        /// <param name="expression">The expression to check.</param>
        /// <returns>A value indicating whether the column is an aggregate operation.</returns>
        static bool IsAggregateOperator(FlareExpression expression)
        {
            // True when an aggregate appears anywhere in the expression, not just at its root, so
            // `sum(x) + 1` counts as aggregate.
            return AggregateOperationFinder.Find(expression) != null;
        }

        /// <summary>
        /// Attempt to extract aggregate operators to run on this column. Note that the conditions of success are
        /// different if the aggregation being passed to is a timeseries query or not.
        /// </summary>
        /// <param name="expression">The expression to extract aggregate operators from.</param>
        /// <param name="operators">When this function returns, the extracted operators, if any.</param>
        /// <param name="modification">When this function returns, a modification that expresses the entire transformation of
        /// the group columns output to this column.</param>
        /// <param name="timeGrouping">The timeGrouping of the encompassing query, or <see langword="null"/>
        /// if none is specified.</param>
        /// <param name="error">When this function fails, the error.</param>
        /// <returns>A value indicating whether the check succeeded.</returns>
        static bool GetAggregateOperator(FlareExpression expression, TimeSpan? timeGrouping, out AggregateOperator[] operators, out FlareExpression modification, out string error)
        {
            // Works outward one aggregate at a time, replacing each found aggregate with a
            // placeholder for its result. For `sum(x) / count(y)`, with sum found first, pass 0
            // records sum over x and the modification becomes placeholder0 / count(y); pass 1
            // records count over y and it becomes placeholder0 / placeholder1; the loop ends when
            // no aggregate remains.
            error = null;
            
            operators = Array.Empty<AggregateOperator>();
            modification = null;

            var aggregate = AggregateOperationFinder.Find(expression);
            if (aggregate is null)
            {
                throw new InvalidOperationException(
                    "GetAggregateOperator() can only be called if the expression is an aggregate."
                );
            }
            
            // If the outer expression is aggregate, we skip a 1-layer loop

            var skipLoop = aggregate == expression;
            var resultOperators = new List<AggregateOperator>();

            var idx = 0;
            do
            {
                FlareExpression operand;
                object[] additionalParameters = null;
                
                var operatorName = aggregate.OperatorName.ToLowerInvariant();

                //> check number of operands
                if (QueryLanguage.NumericArgOperators.Contains(operatorName))
                {
                    // Operators that take a numeric second argument need exactly two operands, and
                    // the second must be a numeric constant.
                    if (aggregate.Operands.Length != 2)
                    {
                        error = ExpressionLanguage.IsSameOperator(operatorName, "percentile")
                            ? "The `percentile` aggregate requires two arguments, the value to measure and the percentile band."
                            : "The `top` and `bottom` aggregates require two arguments, the property to select and the count.";
                    }
                    else
                    {
                        //> validate the second argument
                        var constant = aggregate.Operands[1] as FlareConstantExpression;
                        // The constant is passed on as an extra operator parameter; percentile
                        // additionally requires a value above zero.
                        if (constant?.ConstantValue is not decimal count ||
                            ExpressionLanguage.IsSameOperator(operatorName, "percentile") && count <= 0)
                        {
                            error = ExpressionLanguage.IsSameOperator(operatorName, "percentile")
                                ? "The percentile band must be a numeric constant greater than zero."
                                : "The count must be a positive numeric constant.";
                        }
                        else
                            additionalParameters = new object[] { constant.ConstantValue };
                    }
                }
                else if (ExpressionLanguage.IsSameOperator(operatorName, "names"))
                {
                    //> `names()` takes no parameters
                    if (aggregate.Operands.Length != 0)
                        error = $"The `{operatorName}` aggregate does not accept arguments.";
                }
                else if (ExpressionLanguage.IsSameOperator(operatorName, "interval"))
                {
                    if (aggregate.Operands.Length != 0)
                        error = $"The `{operatorName}` aggregate does not accept arguments.";
                }
                else if (aggregate.Operands.Length != 1)
                {
                    error = $"The `{operatorName}` aggregate requires a single argument.";
                }

                // All arity and argument errors from the branches above are reported here before
                // any operand is chosen.
                if (error != null)
                {
                    modification = null;
                    return false;
                }
                
                //> manually handle the special "names()" aggregator
                if (ExpressionLanguage.IsSameOperator(operatorName, "names"))
                {
                    // `names()` is carried out as a distinct over the keys of the built-in
                    // Properties property, so it needs no operand of its own.
                    operatorName = "distinct";
                    operand = new FlareCallExpression(
                        false,
                        "Keys",
                        new FlarePropertyExpression("Properties", true)
                    );
                }
                //> manually handle the special "interval" aggregator
                else if (ExpressionLanguage.IsSameOperator(operatorName, "interval"))
                {
                    // The grouping interval is passed in .NET ticks as a decimal, for example
                    // 600,000,000 for one minute; it is null when the query has no time grouping.
                    // The operand is a null constant because the value comes only from the
                    // parameter.
                    var interval = timeGrouping.HasValue ? (object) (decimal) timeGrouping.Value.Ticks : null;
                    additionalParameters = new object[] { interval };
                    operand = new FlareConstantExpression(false, null);
                }
                //> manually handle the "count(distinct)" case (we cannot do this in the distinct handler because the
                //> "keys" extraction depends on which aggregate we're working with - count vs the others)
                else if (ExpressionLanguage.IsSameOperator(operatorName, "count") &&
                         aggregate.Operands[0] is FlareCallExpression subAggregate &&
                         ExpressionLanguage.IsSameOperator(subAggregate.OperatorName, "distinct"))
                {
                    // The recursive call only validates the inner `distinct`, such as its argument
                    // count; its operators and modification are discarded because the pair becomes
                    // a single count_distinct.
                    if (!GetAggregateOperator(subAggregate, timeGrouping, out _, out _, out error))
                    {
                        modification = null;
                        return false;
                    }

                    operatorName = "count_distinct";
                    operand = subAggregate.Operands[0];
                }
                else
                {
                    //> if we've gotten this far, no special processing was required
                    operand = aggregate.Operands[0];
                }

                // Nested aggregates such as `max(sum(x))` are rejected; the message names the
                // inner aggregate except when it is `first`.
                var operandAggregate = AggregateOperationFinder.Find(operand);
                if (operandAggregate is not null)
                {
                    error = ExpressionLanguage.IsSameOperator(operandAggregate.OperatorName, "first")
                        ? $"An aggregate value cannot be passed as an argument to `{operatorName}`."
                        : $"The `{operandAggregate.OperatorName}` aggregate cannot be passed as an argument to `{operatorName}`.";
                    modification = null;
                    return false;
                }
                
                //> keep track of "ci" flags if they were specified
                if (aggregate.IgnoreCase)
                {
                    // Only the distinct-style operators have case-insensitive variants; `ci` on
                    // any other aggregate is an error.
                    if (ExpressionLanguage.IsSameOperator(operatorName, "count_distinct"))
                        operatorName = "count_distinct_ignore_case";
                    else if (ExpressionLanguage.IsSameOperator(operatorName, "distinct"))
                        operatorName = "distinct_ignore_case";
                    else
                    {
                        error = $"The `{operatorName}` aggregate does not support the `ci` modifier.";
                        modification = null;
                        return false;
                    }
                }

                //> add the aggregate operator to the returned results
                resultOperators.Add(new AggregateOperator(idx, operatorName, operand, additionalParameters));

                //> if there were multiple operations and this was not the first (which we skipped),
                //> any not-yet-processed aggregations become modifiers on top of it.
                if (idx != 0 || !skipLoop)
                {
                    //> guard against usages of multirow aggregates
                    if (QueryLanguage.IsMultirowAggregation(operatorName))
                    {
                        error = $"The the result of the `{operatorName}` aggregate cannot be used in further computations.";
                        modification = null;
                        return false;
                    }
                    
                    // The first pass starts from the original expression; later passes refine the
                    // previous modification, so placeholders accumulate until every aggregate is
                    // replaced.
                    modification = FlareExpressionNodeReplacer.Replace(
                        (modification ?? expression), aggregate, ExpressionFragmentCompiler.ResultModificationProperty(idx)
                    );

                    aggregate = AggregateOperationFinder.Find(modification);
                }
                else
                {
                    aggregate = null;
                }
                
                idx++;
            } while (aggregate != null);

            operators = resultOperators.ToArray();
            return true;
        }

        /// <summary>
        /// The key is a line-based text description of everything that affects the aggregated
        /// results; two queries with the same key are treated as producing the same results.
        /// </summary>
        static string TryMakeTemporalResultCacheKey(Query query, AggregationPlan aggregation, TimeSpan interval, bool partial)
        {
            var key = new StringBuilder();

            // The select clause is included as text, so cosmetic differences in how columns are
            // written yield different keys.
            key.AppendLine(query.Select.DumpFormat);

            var filterExpression = aggregation.Filter?.Expression;
            if (filterExpression != null)
            {
                // A time range constraint is removed before keying, so the same query over
                // different time ranges shares a key.
                if (FilterExpressionRangeConstraintExtractor.TryExtractRangeConstraint(
                        filterExpression, out var baseFilter, out _, out _, out _, out _))
                {
                    filterExpression = baseFilter;
                }
                key.AppendLine($"where {filterExpression!.DumpFormat}");
            }

            // The filter with its range removed is checked along with every selected, grouped,
            // `having` and ordering expression; any nondeterministic one makes the result
            // uncacheable.
            var expressions = new[] { filterExpression }.Concat(query.Select.Columns.Select(c => c.Value));
            if (query.GroupBy != null)
            {
                expressions = expressions.Concat(
                    query.GroupBy.Groupings.OfType<ExpressionGrouping>().Select(g => g.Value)
                );
            }

            if (query.Having != null)
                expressions = expressions.Concat(new[] { query.Having.Predicate });
            
            if (query.OrderBy != null)
                expressions = expressions.Concat(query.OrderBy.Orderings.Select(o => o.Value));

            //> queries containing nondeterministic expressions are not cacheable
            if (expressions.Any(f => f != null && FilterExpressionDeterminism.IsNondeterministic(f)))
                return null;

            // The interval and the partial flag keep timeseries, slicing and windowed results of
            // the same query apart.
            key.AppendLine($"interval {interval}");
            if (partial)
                key.AppendLine("partial result");

            if (aggregation.Groupings.Any())
            {
                // The ci suffix is needed because a case-insensitive grouping on the same key
                // produces different groups.
                key.AppendLine($"groupings {string.Join(", ", aggregation.Groupings.Select(g => g.KeyExpression.DumpFormat + (g.IgnoreCase ? " ci" : "")))}");
            }
            
            if (query.Having != null)
                key.AppendLine(query.Having.DumpFormat);
            
            if (query.OrderBy != null)
            {
                // The ordering text is left out when every ordering is the bare `time` term, which
                // only controls the time sort direction.
                if (query.OrderBy.Orderings.Any(o => o.Value.DumpFormat != "time"))
                    key.AppendLine(query.OrderBy.DumpFormat);
            }
            

            return key.ToString();
        }
    }
}
