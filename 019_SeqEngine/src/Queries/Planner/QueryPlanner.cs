/*
 * Turns a parsed query, plus an optional extra filter, index expression and timestamp bounds, into
 * an executable plan or a list of user-facing error messages. TryPlan calls PlanImpl, which sends
 * scalar queries and stream queries with neither groupings nor aggregates to PlanSimpleQuery.
 * PlanImpl plans grouped and aggregated queries itself as an AggregationPlan, or as a
 * TimeSlicingPlan or TimeseriesPlan when grouping by `time()`. After the first structural checks,
 * both planners gather validation failures in a list and return them together, so one call can
 * report several problems. GetAggregateOperators validates aggregate arguments and normalizes
 * operator names. Alias replacers resolve lateral, grouping and column labels into the expressions
 * they stand for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Time;

namespace Seq.Engine.Queries.Planner;

static class QueryPlanner
{
    /// <summary>
    /// Used when a stream query has no `limit` clause; the RowLimit's second argument is true
    /// exactly when this default applies.
    /// </summary>
    const ulong DefaultRowLimit = 1024;
    /// <summary>
    /// Shared empty groupings array for aggregate queries without `group by`, so the
    /// time/expression split below runs over an empty sequence.
    /// </summary>
    static readonly Grouping[] NoGroupings = [];

    /// <summary>
    /// Returns true with a plan and null errors, or false with a null plan and at least one
    /// message. A syntax error raised anywhere during planning becomes a single message instead of
    /// propagating.
    /// </summary>
    public static bool TryPlan(Query query, SeqExpression? filter, IndexExpression? index, DateTimeRangeBounds bounds, [NotNullWhen(true)] out QueryPlan? plan, [NotNullWhen(false)] out string[]? errors)
    {
        try
        {
            // ReSharper disable once ExpressionIsAlwaysNull
            return PlanImpl(query, filter, index, bounds, out plan, out errors);
        }
        catch (SeqSyntaxErrorException ex)
        {
            errors = [ex.Message];
            plan = null;
            return false;
        }
    }

    /// <summary>
    /// Matches only the `*` wildcard (SeqExpressionWildcard.Every); any other wildcard kind is
    /// treated as an ordinary column.
    /// </summary>
    static bool IsStarColumn(Column column) => column.Value is SeqWildcardExpression w && w.Wildcard == SeqExpressionWildcard.Every;

    static IEnumerable<Column> ExpandIfStarColumn(Column column)
    {
        // The column names are fixed, they are part of the contract.
        if (!IsStarColumn(column))
        {
            yield return column;
            yield break;
        }

        yield return new(new SeqCallExpression(false, "ToIsoString", new SeqPropertyExpression("Timestamp", true)), "ToIsoString(@Timestamp)");
        yield return new(new SeqPropertyExpression("Arrived", true), null);
        yield return new(new SeqPropertyExpression("Data", true), null);
    }

    /// <summary>
    /// An ordering is a time ordering when its value is a non-built-in property named `time` in any
    /// letter case, e.g. `order by Time desc`; a built-in property of that name does not count.
    /// </summary>
    static bool IsTimeOrdering(Ordering ordering) => ordering.Value is SeqPropertyExpression { PropertyName: var n, IsBuiltIn: false } && n.ToLowerInvariant() == "time";

    /// <summary>
    /// Cheap structural checks return at once with one error. From the grouping-position checks
    /// onward, errors accumulate in errorResult and are returned together before any plan is built.
    /// </summary>
    static bool PlanImpl(Query query, SeqExpression? filter, IndexExpression? indexExpression, DateTimeRangeBounds bounds, [NotNullWhen(true)] out QueryPlan? plan, [NotNullWhen(false)] out string[]? errors)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));

        // No `from` clause means a scalar query; filter and indexExpression are not passed on, so
        // they play no part in scalar plans.
        if (query.From == null) return PlanSimpleQuery(query, out plan, out errors);
        var schema = query.From.Schema;
        if (query.Into != null)
        {
            errors = ["The `into` clause can only appear in scalar queries, i.e. those without a `from stream` clause."];
            plan = null;
            return false;
        }
        // A bare string literal used as a predicate is rejected before any other planning, with a
        // hint toward `like`.
        if (query.Where != null && StandaloneStringPredicateDetector.Check(query.Where.Predicate).Any())
        {
            errors = ["String literals are not valid `where` clause predicates in queries; instead, use `where @Message like '%value%' ci`."];
            plan = null;
            return false;
        }

        // With no `group by` and no aggregate in any projected column, the query is a plain
        // projection over the stream and keeps the filter and index expression.
        if (query.GroupBy == null && query.Select.Columns.All(p => !AggregateOperationFinder.Find(p.Value).Any())) return PlanSimpleQuery(query, out plan, out errors, filter, indexExpression);

        if (query.Select.Columns.Any(IsStarColumn))
        {
            plan = null;
            errors = ["The `*` column cannot appear in queries that contain aggregate operators or groupings."];
            return false;
        }

        if (query is { Having: not null, GroupBy: null })
        {
            plan = null;
            errors = ["A `having` clause can only be used with `group by`; did you mean to use `where`?"];
            return false;
        }

        var groupbys = query.GroupBy?.Groupings ?? NoGroupings;
        var tgs = groupbys.OfType<TimeGrouping>().ToArray();
        // Everything that is not a TimeGrouping is cast to ExpressionGrouping; both arrays keep
        // the groupings' original relative order.
        var egs = groupbys.Except(tgs).Cast<ExpressionGrouping>().ToArray();
        if (tgs.Length > 1)
        {
            plan = null;
            errors = ["Only one `time()` grouping may be specified."];
            return false;
        }

        // tgi stays null without a time grouping; it is still handed to the aggregate desugaring
        // rewriter below.
        Duration? tgi = null;
        var tg = tgs.SingleOrDefault();
        if (tg != null)
        {
            // Checked unit by unit: `time(1ms)` passes, while any interval with a microsecond or
            // nanosecond component, such as `time(500us)`, is rejected.
            if (tg.Interval.Components.Any(c => c.Unit is TimeUnit.Microsecond or TimeUnit.Nanosecond))
            {
                plan = null;
                errors = ["Time intervals are limited to millisecond precision."];
                return false;
            }
            tgi = tg.Interval.ToDuration();
        }

        // The position of `time()` picks the plan shape. First, including when it is the only
        // grouping, gives a TimeSlicingPlan; last gives a TimeseriesPlan; anywhere else is an
        // error. For example `group by time(1h), Service` slices, `group by Service, time(1h)` is
        // a timeseries, and `group by A, time(1h), B` fails.
        var includeInvalidDates = false;
        if (tg != null && tg != groupbys.First())
        {
            if (tg == groupbys.Last())
            {
                includeInvalidDates = true;
            }
            else
            {
                plan = null;
                errors = ["The `time()` dimension must be in the first or last grouping position."];
                return false;
            }
        }

        var errorResult = new List<string>();

        // Copied into a new list so the unnest laterals appended for `distinct` projections below
        // go into this list and not into query.From.Joins.
        var laterals = new List<CrossJoinLateral>(query.From?.Joins ?? []);
        foreach (var lateral in laterals)
        {
            if (!ValidateSetFunctionCall(lateral.SetFunctionCall, out var err)) errorResult.Add(err);
        }

        // Resolves references to lateral aliases in the `where` predicate, in grouping keys and,
        // through the argument rewriter, inside aggregate arguments.
        var queryAliasReplacer = new SeqExpressionAliasReplacer(laterals);
        SeqExpression? queryWhere = null;
        if (query.Where != null)
        {
            // Validation only adds errors; the predicate is still rewritten so later checks can
            // run and report their own problems.
            ValidateWhereClausePredicate(query.Where.Predicate, errorResult);
            queryWhere = queryAliasReplacer.Transform(query.Where.Predicate);
        }

        // Merges the query's `where` with the externally supplied filter into one filter plan, or
        // null when neither exists.
        var filterPlan = PlanCombinedFilter(queryWhere, filter, schema);

        if (includeInvalidDates && query.Having != null) errorResult.Add("In timeseries queries, `having` can only appear if `time()` is in the first grouping position.");

        var aggregates = new List<AggregatedColumn>();
        var aggregateNames = new List<string>();
        var aggregateOperators = new List<AggregateOperator>();
        var body = new List<GroupingInstruction>();

        // Each expression grouping becomes a grouping instruction. Its key has lateral aliases
        // resolved, is lowercased for `ci`, and is wrapped by CoalesceToNull. The untransformed
        // value is kept as the original key.
        foreach (var eg in egs)
        {
            var expressionValue = queryAliasReplacer.Transform(eg.Value);
            if (eg.IgnoreCase)
            {
                expressionValue = new SeqCallExpression(false, "ToLower", expressionValue);
            }

            body.Add(new(CoalesceToNull(expressionValue), eg.IgnoreCase, eg.Label, eg.Value));
        }

        // Deferred query over body: for each grouping with an alias it yields a column
        // `first(key)` labelled with that alias. Because it is lazy, each enumeration sees body as
        // it stands at that moment, including instructions appended in the select loop below.
        var groupingColumns = body.Where(i => i.TryGetAlias(out _, out _)).Select(i =>
        {
            i.TryGetAlias(out var groupingKeyAlias, out _);
            return new Column(new SeqCallExpression(false, "first", i.Key), groupingKeyAlias);
        });
        var groupingAliasReplacer = new SeqExpressionAliasReplacer(groupingColumns, true);

        // The first rewriter transforms aggregates in each projection and is given the
        // time-grouping interval when there is one. The second resolves lateral aliases inside
        // aggregate arguments.
        var queryHavingTransformer = new SeqExpressionAggregateDesugaringRewriter(tgi);
        var aggregateArgumentConversionTransformer = new SeqExpressionAggregateArgumentRewriter(queryAliasReplacer);

        // Each selected column must reduce to aggregates once grouping labels are replaced. A
        // failing column is skipped, but its label is still recorded in aggregateNames so later
        // `having` or `order by` references to it are not reported a second time.
        foreach (var col in query.Select.Columns)
        {
            var projectionExpression = col.Value;
            var setFunctionCall = SetFunctionFinder.Find(projectionExpression).FirstOrDefault();
            if (setFunctionCall != null)
            {
                var set = SeqExpressionFormatter.Format(setFunctionCall, false, StorageSchema.None);
                errorResult.Add($"The expression `{set}` can only appear in a `from stream lateral` clause.");
                continue;
            }

            // After this, a grouping label is itself an aggregate (`first(key)`), so `select s,
            // count(*) ... group by Service as s` passes the bare-property check below.
            var expanded = groupingAliasReplacer.Transform(projectionExpression);
            // Any property still outside an aggregate is per-event data, so the column is
            // rejected.
            if (BarePropertyFinder.FindBareProperties(expanded).Any())
            {
                errorResult.Add($"The expression `{SeqExpressionFormatter.Format(projectionExpression, false, StorageSchema.None)}` is not an aggregate operation. Only aggregates (`min`, `max`...) can be selected from queries with groupings.");
                if (col.Label != null) aggregateNames.Add(col.Label);
                continue;
            }

            if (!GetAggregateOperators(expanded, out var aggregateOps, out var error))
            {
                errorResult.Add(error);
                if (col.Label != null) aggregateNames.Add(col.Label);
                continue;
            }
            aggregateOperators.AddRange(aggregateOps);
            var finalExpression = queryHavingTransformer.Transform(expanded);
            finalExpression = aggregateArgumentConversionTransformer.Transform(finalExpression);

            // A `distinct` or `distinct_ignore_case` call is not aggregated directly but turned
            // into an extra grouping over an unnest lateral; at most one such call is expected per
            // column expression.
            var unnestProjectionOp = SeqExpressionCallSearch.FindAll(finalExpression).SingleOrDefault(call =>
                ExpressionLanguage.IsSameOperator("distinct", call.OperatorName)
                || ExpressionLanguage.IsSameOperator("distinct_ignore_case", call.OperatorName));
            if (unnestProjectionOp != null)
            {
                var distinctArg = unnestProjectionOp.Operands.Single();
                var arrayPropertyAlias = new SeqParameterExpression(Guid.NewGuid().ToString());
                // Binds the distinct operand to a fresh parameter. An array passes through
                // unchanged; any other value, null included, is first passed through Coalesce and
                // then wrapped in a one-element array. For example Tags = ['a','b'] unnests to two
                // rows, and Tags = 'x' to one row 'x'.
                var unnestArrayProjection = new SeqBlockExpression([
                    new KeyValuePair<SeqParameterExpression, SeqExpression>(
                        arrayPropertyAlias,
                        distinctArg)],
                    new SeqCallExpression(false, "_Seq_IfThenElse",
                        new SeqCallExpression(false, "Equal",
                            new SeqCallExpression(false, "_Seq_StrictTypeOf", arrayPropertyAlias),
                            new SeqConstantExpression("array")),
                        arrayPropertyAlias,
                        new SeqArrayExpression(new SeqCallExpression(false, "Coalesce", arrayPropertyAlias, new SeqConstantExpression(null)))));

                var unnestAgg = new SeqCallExpression(false, "unnest", unnestArrayProjection);
                // `L` followed by 32 hex digits: unique per generated lateral and always starting
                // with a letter.
                var unnestAlias = $"L{Guid.NewGuid():n}";

                laterals.Add(new(unnestAgg, unnestAlias));

                // Unnested values are lowercased when either the operator name is
                // `distinct_ignore_case` or the call carries the `ci` flag.
                var distinctColumn = ExpressionLanguage.IsSameOperator("distinct_ignore_case", unnestProjectionOp.OperatorName) || unnestProjectionOp.IgnoreCase
                    ? new SeqCallExpression(false, "Coalesce", new SeqCallExpression(false, "ToLower", unnestAgg), new SeqConstantExpression(null))
                    : unnestAgg;

                aggregates.Add(new AggregatedColumn(CoalesceToNull(distinctColumn), col.Label, col.Value));
                // Added as a grouping as well as a column, with the same key, so each unnested
                // value forms its own group and the column reports that value.
                body.Add(new(CoalesceToNull(distinctColumn), false, null, col.Value, true));
                continue;
            }

            aggregates.Add(new AggregatedColumn(finalExpression, col.Label, col.Value));
        }

        // Bucket groupings record an error parameter keyed by their index in body: the second
        // operand when it is a decimal constant, otherwise 0.01. For example `Bucket(Elapsed,
        // 0.05)` stores 0.05 and `Bucket(Elapsed)` stores 0.01.
        var metadata = new Dictionary<int, ColumnMetadata>();
        for (var i = 0; i < body.Count; i++)
        {
            var instr = body[i];
            if (instr is GroupingInstruction { OriginalKey: SeqCallExpression { } call } && ExpressionLanguage.IsSameOperator(call.OperatorName, "Bucket"))
            {
                decimal error;
                if (call.Operands is [_, SeqConstantExpression { ConstantValue: decimal bucketError }]) error = bucketError;
                else error = 0.01m;

                if (!metadata.TryAdd(i, new ColumnMetadata { BucketErrorParameter = error }))
                {
                    metadata[i].BucketErrorParameter = error;
                }
            }
        }

        var explicitOrderings = query.OrderBy;

        // Each Bucket grouping gets an ascending ordering on its key unless `order by` already
        // names its alias. That match is an exact, case-sensitive comparison with a non-built-in
        // property name.
        var implicitOrderings = body.SelectMany<GroupingInstruction, Ordering>(g =>
        {
            g.TryGetAlias(out var alias, out var expression);
            if (g.OriginalKey is SeqCallExpression { } call && ExpressionLanguage.IsSameOperator(call.OperatorName, "Bucket")
                                                           && !(explicitOrderings?.Orderings.Any(o => o.Value is SeqPropertyExpression { IsBuiltIn: false } p && p.PropertyName == alias) ?? false))
            {
                return [new Ordering(g.Key, OrderingDirection.Ascending, false)];
            }

            return [];
        }).ToArray();

        // An operator listed in QueryLanguage.Standalone must be the only aggregated column. Two
        // such operators, or one standalone operator while aggregates holds any other column, is
        // an error, reported once per standalone operator found.
        if (aggregateOperators.Select(o => o.AggregationName).Where(QueryLanguage.Standalone.Contains) is { } joint && (joint.Count() > 1 || joint.Any() && aggregates.Count != 1))
        {
            foreach (var op in joint)
            {
                errorResult.Add($"The `{op}` operator cannot appear with any other aggregate.");
            }
        }

        // Labels that `having` and `order by` may name: grouping and column labels, lateral
        // aliases including the generated unnest ones, and labels of rejected columns. Null labels
        // are dropped.
        var groupingAliases = new HashSet<string>(body.Select(g => ColumnLabel.TryGetAlias(g)).Concat(aggregates.Select(ColumnLabel.TryGetAlias).Concat(laterals.Select(l => l.Alias)).Concat(aggregateNames!)).Where(l => l != null!).Select(l => l)!);
        // Resolves labels in `having` and `order by` against laterals, groupings, the `first(key)`
        // grouping columns and the aggregated columns.
        var havingAliasReplacer = new SeqExpressionAliasReplacer(laterals.Cast<IAliasDefinition>().Concat(body).Concat(groupingColumns).Concat(aggregates));
        SeqExpression? having = null;
        if (query.Having != null)
        {
            ValidateDependentClause(groupingAliases, query.Having.Predicate, errorResult, "having");
            having = havingAliasReplacer.Transform(query.Having.Predicate);
        }

        OrderingInstruction[]? postAggregationOrderings = null;
        var timeDescending = false;
        // Implicit Bucket orderings alone are enough to enter this block, even without an `order
        // by` clause.
        if (query.OrderBy != null || implicitOrderings.Length > 0)
        {
            if (query.OrderBy?.Orderings.Count(IsTimeOrdering) > 1)
            {
                errorResult.Add($"The `time` ordering can only be specified once.");
            }

            // If `time` appears twice, the first occurrence is used and the error above is
            // reported.
            var timeOrdering = query.OrderBy?.Orderings.FirstOrDefault(IsTimeOrdering);
            if (timeOrdering != null)
            {
                // `order by time, Count` passes, while `order by Count, time` adds this error.
                if (timeOrdering != query.OrderBy?.Orderings[0])
                    errorResult.Add($"When specified, the `time` orderings must be the first ordering.");

                if (tg == null)
                    errorResult.Add($"The `time` ordering can only be applied to queries that group by `time()`.");

                timeDescending = timeOrdering.Direction == OrderingDirection.Descending;
            }

            // The time ordering only sets timeDescending. The remaining orderings are validated
            // against groupingAliases and applied after aggregation, explicit ones first and
            // implicit Bucket orderings after them.
            var orderings = (query.OrderBy?.Orderings.Where(o => !IsTimeOrdering(o)) ?? []).ToArray();
            if (orderings.Length > 0 || implicitOrderings.Length > 0)
            {
                var postAggregationOrderingsList = new List<OrderingInstruction>();
                foreach (var o in orderings)
                {
                    if (ValidateDependentClause(groupingAliases, o.Value, errorResult, "order by"))
                    {
                        var orderingValue = havingAliasReplacer.Transform(o.Value);
                        if (o.IgnoreCase)
                        {
                            orderingValue = new SeqCallExpression(false, "ToLower", orderingValue);
                        }

                        postAggregationOrderingsList.Add(new(orderingValue, o.IgnoreCase, o.Direction == OrderingDirection.Descending));
                    }
                }

                foreach (var o in implicitOrderings)
                {
                    var orderingValue = havingAliasReplacer.Transform(o.Value);
                    if (o.IgnoreCase)
                    {
                        orderingValue = new SeqCallExpression(false, "ToLower", orderingValue);
                    }

                    postAggregationOrderingsList.Add(new(orderingValue, o.IgnoreCase, o.Direction == OrderingDirection.Descending));
                }

                // Stays null when the only ordering given was `time`, which timeDescending already
                // carries.
                postAggregationOrderings = postAggregationOrderingsList.ToArray();
            }
        }

        // Every error gathered since the grouping checks is returned here; no plan is built if any
        // exist.
        if (errorResult.Count > 0)
        {
            plan = null;
            errors = errorResult.ToArray();
            return false;
        }

        // An explicit `limit` wins; otherwise 1024 is used with the flag set.
        var rowLimit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);

        if (tg != null)
        {
            // tgi is non-null whenever tg is. A zero or negative interval is rejected only here,
            // after all accumulated errors have been checked.
            if (tgi!.Value <= (Duration)TimeSpan.Zero)
            {
                plan = null;
                errors = ["Time intervals must be non-zero."];
                return false;
            }

            // This inner plan leaves explain, row limit and executor instructions null; the
            // enclosing time plan carries them instead.
            var aggregation = new AggregationPlan(schema, aggregates.ToArray(), metadata, body.ToArray(), null, filterPlan, indexExpression, null, having, postAggregationOrderings, null, PlanLaterals(laterals));

            // A time plan needs a starting point: either the supplied bounds have a start, or the
            // filter plan reports a start constraint.
            if (bounds.Start == null && aggregation.Filter is not { HasStartConstraint: true })
            {
                plan = null;
                errors = ["Queries that group by `time()` must specify a lower bound on `@Timestamp`, for example `@Timestamp >= Now() - 1d`."];
                return false;
            }

            plan = includeInvalidDates
                ? new TimeseriesPlan(tgi.Value, aggregation, timeDescending, rowLimit, metadata, PlanExplainAnalyze(query.Explain), PlanExecutorInstructions(query))
                : new TimeSlicingPlan(tgi.Value, aggregation, timeDescending, rowLimit, metadata, PlanExplainAnalyze(query.Explain), PlanExecutorInstructions(query));
        }
        else
        {
            plan = new AggregationPlan(schema, aggregates.ToArray(), metadata, body.ToArray(), PlanExplainAnalyze(query.Explain), filterPlan, indexExpression, rowLimit, having, postAggregationOrderings, PlanExecutorInstructions(query), PlanLaterals(laterals));
        }

        errors = null;
        return true;
    }

    /// <summary>
    /// Adds one error per aggregate call and per set function call found in a `where` predicate,
    /// without stopping early.
    /// </summary>
    static void ValidateWhereClausePredicate(SeqExpression predicate, List<string> errorResult)
    {
        foreach (var aggregateOperation in AggregateOperationFinder.Find(predicate))
        {
            errorResult.Add($"The aggregate operation `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot appear in a `where` clause.");
        }
        foreach (var aggregateOperation in SetFunctionFinder.Find(predicate))
        {
            errorResult.Add($"The set function call `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot appear directly in a `where` clause; set functions can be assigned to aliases in a `from stream lateral` clauses.");
        }
    }

    /// <summary>
    /// Maps the parsed explain clause one to one; an unrecognized value throws rather than being
    /// ignored.
    /// </summary>
    static ExplainInstruction? PlanExplainAnalyze(ExplainClause? explainClause) => explainClause switch
    {
        ExplainClause.Explain => ExplainInstruction.Explain,
        ExplainClause.Analyze => ExplainInstruction.Analyze,
        ExplainClause.Lower => ExplainInstruction.Lower,
        null => null,
        _ => throw new ArgumentOutOfRangeException(nameof(explainClause), explainClause, null)
    };
    /// <summary>
    /// A flag is set when the `for` clause has an option of that name, compared without regard to
    /// case, written with no arguments. An option given arguments leaves its flag false.
    /// </summary>
    static ExecutorInstructions PlanExecutorInstructions(Query query)
    {
        var background = query.For?.Options != null && query.For.Options.Any(o => string.Equals(o.Name, "background", StringComparison.OrdinalIgnoreCase) && o.Arguments.Length == 0);
        var remote = query.For?.Options != null && query.For.Options.Any(o => string.Equals(o.Name, "remote", StringComparison.OrdinalIgnoreCase) && o.Arguments.Length == 0);
        var noCache = query.For?.Options != null && query.For.Options.Any(o => string.Equals(o.Name, "no_cache", StringComparison.OrdinalIgnoreCase) && o.Arguments.Length == 0);

        return new ExecutorInstructions(background, remote, noCache);
    }

    /// <summary>
    /// If both are present they are combined with And, the query predicate first. If one is present
    /// it is used alone. If neither is, the result is null and no filter plan exists.
    /// </summary>
    static FilterPlan? PlanCombinedFilter(SeqExpression? queryWhere, SeqExpression? filter, StorageSchema schema)
    {
        if (queryWhere == null && filter == null) return null;
        var condition = queryWhere != null && filter != null
            ? new SeqCallExpression(false, "And", queryWhere, filter)
            : filter ?? queryWhere!;

        return FilterPlanner.Plan(condition, schema);
    }

    /// <summary>
    /// Checks a `having` or `order by` expression. An aggregate or set function call adds one error
    /// and returns false at once, so the caller skips the expression. Otherwise each property whose
    /// default label is missing from columns adds an error, yet the method still returns true; the
    /// error list, not the return value, then makes planning fail.
    /// </summary>
    static bool ValidateDependentClause(HashSet<string> columns, SeqExpression expression, List<string> errorResult, string clause)
    {
        foreach (var aggregateOperation in AggregateOperationFinder.Find(expression))
        {
            errorResult.Add($"The aggregate operation `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot appear directly in a `{clause}` clause; instead, give the column a label using `as` and refer to the label here.");
            return false;
        }

        foreach (var aggregateOperation in SetFunctionFinder.Find(expression))
        {
            errorResult.Add($"The set function call `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot appear directly in a `{clause}` clause; set functions can only appear in a `from stream lateral` clauses.");
            return false;
        }

        foreach (var property in PropertyExpressionFinder.Find(expression))
        {
            var label = ColumnLabel.TryGetDefaultLabel(property);
            if (label == null || !columns.Contains(label))
            {
                errorResult.Add($"The identifier `{SeqExpressionFormatter.Format(property, false, StorageSchema.None)}` cannot appear in the `{clause}` clause because it is not the label of a column or grouping.");
            }
        }

        return true;
    }

    /// <summary>
    /// A lateral must be a direct call to an operator in QueryLanguage.SetFunctions, and no operand
    /// may contain an aggregate or another set function call. Only the first problem found is
    /// reported.
    /// </summary>
    static bool ValidateSetFunctionCall(SeqExpression setFunctionCall, [NotNullWhen(false)] out string? error)
    {
        if (setFunctionCall is not SeqCallExpression call || !QueryLanguage.SetFunctions.Contains(call.OperatorName))
        {
            error = "The value of a `from stream lateral` clause must be a set function call, for example `unnest(Tags) as Tag`.";
            return false;
        }

        foreach (var operand in call.Operands)
        {
            foreach (var aggregateOperation in AggregateOperationFinder.Find(operand))
            {
                error = $"The aggregate operation `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot be used in a `from stream lateral` clause.";
                return false;
            }

            foreach (var aggregateOperation in SetFunctionFinder.Find(operand))
            {
                error = $"The set function call `{SeqExpressionFormatter.Format(aggregateOperation, false, StorageSchema.None)}` cannot be used in an argument to a `from stream lateral` set function.";
                return false;
            }
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Plans both scalar queries (no `from`) and ungrouped stream projections. Clause-shape errors
    /// return before any column work. Errors from laterals, columns, `where`, `order by` and `into`
    /// are then gathered and returned together.
    /// </summary>
    static bool PlanSimpleQuery(Query query, [NotNullWhen(true)] out QueryPlan? plan, [NotNullWhen(false)] out string[]? errors, SeqExpression? filter = null, IndexExpression? indexExpression = null)
    {
        var list = new List<string>();

        if (query.From != null)
        {
            if (query.OrderBy != null && query.OrderBy.Orderings.Any(IsTimeOrdering))
            {
                list.Add($"The `time` ordering can only be applied to queries that group by `time()`.");
            }
        }
        else
        {
            if (query.Where != null || query.GroupBy != null)
                list.Add("Filters and groupings can only appear in queries from the event stream (hint, use `from stream`).");

            if (query.Select.Columns.Any(IsStarColumn))
                list.Add("The `*` column can only be used in queries from the event stream (hint, use `from stream`).");

            if (query.Limit != null)
                list.Add("Limits cannot be applied to scalar queries.");

            if (query.OrderBy != null)
                list.Add("Orderings cannot be applied to scalar queries.");
        }

        if (query.Having != null)
            list.Add($"A `having` clause can only be used with `group by`.");

        if (list.Count > 0)
        {
            plan = null;
            errors = list.ToArray();
            return false;
        }

        // Starts with the laterals and grows with each projected column, so the replacer built
        // from it after the loop knows both lateral aliases and column labels.
        var aliases = new List<IAliasDefinition>();

        var laterals = query.From?.Joins ?? Array.Empty<CrossJoinLateral>();
        foreach (var lateral in laterals)
        {
            if (!ValidateSetFunctionCall(lateral.SetFunctionCall, out var err)) list.Add(err);
            aliases.Add(lateral);
        }

        var projectionList = new List<ProjectedColumn>();
        var queryAliasReplacer = new SeqExpressionAliasReplacer(aliases);

        var metadata = new Dictionary<int, ColumnMetadata>();
        // Columns are numbered after `*` expansion, so in `select *, Bucket(x, 0.05)` the Bucket
        // column has index 3 and its metadata is stored under 3.
        foreach (var (projection, ix) in query.Select.Columns.SelectMany(ExpandIfStarColumn).Select((projection, ix) => (projection, ix)))
        {
            if (AggregateOperationFinder.Find(projection.Value).Any())
            {
                var invalidPart = SeqExpressionFormatter.Format(projection.Value, false, StorageSchema.None);
                list.Add($"The expression `{invalidPart}` can only appear in a non-scalar query (hint: specify `from stream`).");
                continue;
            }

            var setFunctionCall = SetFunctionFinder.Find(projection.Value).FirstOrDefault();
            if (setFunctionCall != null)
            {
                var set = SeqExpressionFormatter.Format(setFunctionCall, false, StorageSchema.None);
                list.Add($"The expression `{set}` can only appear in a `from stream lateral` clause.");
                continue;
            }

            var colAlias = new ProjectedColumn(queryAliasReplacer.Transform(projection.Value), projection.Label, projection.Value);
            aliases.Add(colAlias);
            if (colAlias.Value is SeqCallExpression { } colCall && ExpressionLanguage.IsSameOperator(colCall.OperatorName, "Bucket"))
            {
                decimal error;
                if (colCall.Operands is [_, SeqConstantExpression { ConstantValue: decimal bucketError }]) error = bucketError;
                else error = 0.01m;

                if (!metadata.TryAdd(ix, new ColumnMetadata { BucketErrorParameter = error }))
                {
                    metadata[ix].BucketErrorParameter = error;
                }
            }
            projectionList.Add(colAlias);
        }

        // Here `where` may use column labels as well as lateral aliases, unlike the grouped path,
        // whose `where` is resolved against laterals only.
        var havingAliasReplacer = new SeqExpressionAliasReplacer(aliases);
        SeqExpression? queryWhere = null;
        if (query.Where != null)
        {
            ValidateWhereClausePredicate(query.Where.Predicate, list);
            queryWhere = havingAliasReplacer.Transform(query.Where.Predicate);
        }

        // Scalar queries have no stream and use StorageSchema.None.
        var schema = query.From?.Schema ?? StorageSchema.None;
        var filterPlan = PlanCombinedFilter(queryWhere, filter, schema);

        OrderingInstruction[]? postAggregationOrderings = null;
        // Orderings may name only labels of projected columns. A time ordering has already been
        // rejected for stream queries, and any `order by` is already an error for scalar ones.
        if (query.OrderBy != null)
        {
            var aliasesList = new List<IAliasDefinition>(projectionList);
            var projectionListAliases = new HashSet<string>();
            var transform = new SeqExpressionAliasReplacer(aliasesList);

            foreach (var projectedColumn in projectionList)
            {
                if (projectedColumn.TryGetAlias(out var alias, out var expr)) projectionListAliases.Add(alias);
            }

            var orderings = new List<OrderingInstruction>();
            foreach (var o in query.OrderBy?.Orderings.Where(o => !IsTimeOrdering(o)) ?? [])
            {
                if (ValidateDependentClause(projectionListAliases, o.Value, list, "order by"))
                {
                    var orderingValue = transform.Transform(o.Value);
                    if (o.IgnoreCase)
                    {
                        orderingValue = new SeqCallExpression(false, "ToLower", orderingValue);
                    }

                    orderings.Add(new(orderingValue, o.IgnoreCase, o.Direction == OrderingDirection.Descending));
                }
            }

            postAggregationOrderings = orderings.ToArray();
        }

        if (query.Into != null && projectionList.Count != 1) list.Add("Queries that specify an `into` clause must select exactly one column.");

        if (list.Count > 0)
        {
            plan = null;
            errors = list.ToArray();
            return false;
        }

        errors = null;
        if (query.From != null)
        {
            var rowLimit = new RowLimit(query.Limit?.Limit ?? DefaultRowLimit, query.Limit == null);

            plan = new SimpleProjectionPlan(schema, projectionList.ToArray(), metadata, rowLimit, PlanExplainAnalyze(query.Explain), filterPlan, indexExpression, postAggregationOrderings, PlanExecutorInstructions(query), PlanLaterals(laterals));
            return true;
        }

        // The scalar plan gets no schema, filter, row limit or laterals; `into` supplies the
        // variable name, or null when absent.
        plan = new ScalarPlan(projectionList.ToArray(), metadata, PlanExplainAnalyze(query.Explain), query.Into?.VariableName, PlanExecutorInstructions(query));
        return true;
    }

    /// <summary>
    /// Returns null, not an empty array, when there are no laterals.
    /// </summary>
    static CrossJoinLateralInstruction[]? PlanLaterals(IReadOnlyList<CrossJoinLateral> laterals)
    {
        if (laterals is not { Count: > 0 })
        {
            return null;
        }

        return laterals.Select(l => new CrossJoinLateralInstruction(l.SetFunctionCall)).ToArray();
    }

    /// <summary>
    /// Validates every aggregate call found in expression and returns their normalized operator
    /// names. An expression with no aggregates succeeds with an empty array; the first problem
    /// stops the scan with one error.
    /// </summary>
    static bool GetAggregateOperators(SeqExpression expression, [NotNullWhen(true)] out AggregateOperator[]? operators, [NotNullWhen(false)] out string? error)
    {
        error = null;
        operators = [];

        var operations = AggregateOperationFinder.Find(expression).ToList();
        if (!operations.Any())
        {
            return true;
        }

        // True when the first aggregate found is the whole expression, e.g. `count(x)`. False for
        // computed columns such as `count(x) / 2`, where multi-row aggregates are rejected below.
        var traverseNested = operations.First() == expression;
        var result = new List<AggregateOperator>();
        foreach (var aggregationOperation in operations)
        {
            var operands = aggregationOperation.Operands;
            var op = aggregationOperation.OperatorName.ToLowerInvariant();

            // Argument rules: top/bottom take a value and a decimal constant count. Percentile
            // takes a value, a band above zero and an optional tolerance strictly between 0 and 1.
            // Names and interval take none, phist takes three with a third above zero, and every
            // other aggregate takes exactly one.
            if (new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"top", "bottom"}.Contains(op))
            {
                if (aggregationOperation.Operands.Length != 2)
                    error = $"The `top` and `bottom` aggregates require two arguments, the property to select and the count.";
                else if ((aggregationOperation.Operands[1] as SeqConstantExpression)?.ConstantValue is not decimal)
                {
                    error = $"The count must be a positive numeric constant.";
                }
            }
            else if (ExpressionLanguage.IsSameOperator(op, "percentile"))
            {
                if (aggregationOperation.Operands.Length is < 2 or > 3)
                    error = $"The `percentile` aggregate accepts three arguments, the value to measure, the percentile band, and an optional error tolerance.";
                else
                {
                    var p = (aggregationOperation.Operands[1] as SeqConstantExpression)?.ConstantValue;
                    if (p is not decimal || (decimal)p <= 0)
                        error = $"The percentile band must be a numeric constant greater than zero.";

                    if (aggregationOperation.Operands.Length == 3)
                    {
                        var e = (aggregationOperation.Operands[2] as SeqConstantExpression)?.ConstantValue;
                        if (e is not decimal ||
                            (decimal)e is <= 0 or >= 1)
                            error = $"The error tolerance band must be a numeric constant greater than zero and less than one.";
                    }
                }
            }
            else if (ExpressionLanguage.IsSameOperator(op, "names") || ExpressionLanguage.IsSameOperator(op, "interval"))
            {
                if (aggregationOperation.Operands.Length != 0)
                    error = $"The `{op}` aggregate does not accept arguments.";
            }
            else if (ExpressionLanguage.IsSameOperator(op, "phist"))
            {
                if (aggregationOperation.Operands.Length != 3)
                    error = $"The `phist` aggregate accepts three arguments, the value to measure, the count of occurrences, and the percentile band.";
                else
                {
                    var p = (aggregationOperation.Operands[2] as SeqConstantExpression)?.ConstantValue;
                    if (p is not decimal || (decimal)p <= 0)
                        error = $"The percentile band must be a numeric constant greater than zero.";
                }
            }
            else if (aggregationOperation.Operands.Length != 1)
                error ??= $"The `{op}` aggregate requires a single argument.";

            if (error != null)
            {
                return false;
            }

            // `names` is planned as `distinct`. `count(distinct(x))` becomes `count_distinct` over
            // x after the inner distinct is validated recursively, so the distinct is not then
            // reported as a nested aggregate.
            if (ExpressionLanguage.IsSameOperator(op, "names")) op = "distinct";
            else if (!ExpressionLanguage.IsSameOperator(op, "interval") && ExpressionLanguage.IsSameOperator(op, "count"))
            {
                if (operands is [SeqCallExpression distinctCall] && ExpressionLanguage.IsSameOperator(distinctCall.OperatorName, "distinct"))
                {
                    if (!GetAggregateOperators(distinctCall, out _, out error))
                    {
                        return false;
                    }

                    op = "count_distinct";
                    operands = [distinctCall.Operands[0]];
                }
            }
            foreach (var operand in operands)
            {
                // Aggregates nested inside arguments are rejected. A `first` call here can come
                // from a grouping label rewritten to `first(key)`, hence the more general wording
                // for it.
                var nestedOperations = AggregateOperationFinder.Find(operand);
                if (nestedOperations.Any())
                {
                    var operation = nestedOperations.First();
                    error = ExpressionLanguage.IsSameOperator(operation.OperatorName, "first")
                        ? $"An aggregate value cannot be passed as an argument to `{op}`."
                        : $"The `{operation.OperatorName}` aggregate cannot be passed as an argument to `{op}`.";

                    return false;
                }
            }

            // The `ci` modifier applies only to distinct and count_distinct, which switch to their
            // ignore-case names; any other aggregate with `ci` is an error.
            if (aggregationOperation.IgnoreCase)
            {
                if (ExpressionLanguage.IsSameOperator(op, "count_distinct"))
                {
                    op = "count_distinct_ignore_case";
                }
                else if (ExpressionLanguage.IsSameOperator(op, "distinct"))
                {
                    op = "distinct_ignore_case";
                }
                else
                {
                    error = $"The `{op}` aggregate does not support the `ci` modifier.";
                    return false;
                }
            }

            result.Add(new AggregateOperator(op));

            // Multi-row results, as reported by QueryLanguage.IsMultirowAggregation, are allowed
            // only when the aggregate is the whole column expression.
            if (!traverseNested && QueryLanguage.IsMultirowAggregation(op))
            {
                error = $"The the result of the `{op}` aggregate cannot be used in further computations.";
                return false;
            }
        }

        operators = result.ToArray();
        return true;
    }

    /// <summary>
    /// Builds `Coalesce(expr, null)`; used for grouping keys and for the key of each distinct
    /// column.
    /// </summary>
    static SeqCallExpression CoalesceToNull(SeqExpression expr) =>
            new(false, "Coalesce", expr, new SeqConstantExpression(null));
}
