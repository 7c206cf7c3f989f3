/*
 * Turns planned queries into native query text by filling a select or delete builder with
 * formatted expressions and rendering it. ToNql picks a path by plan type: scalar and simple
 * projection plans have their own routines, while aggregation and time-slicing plans share one
 * path, with time slicing adding an interval-floor column first. Each path sends its filter
 * through AddBoundedWhereConditions or matching inline code. That step may narrow the time bounds
 * before GetBoundsConstraints and ToBigNumber render them as id() range predicates. Directives
 * such as fixed_now, index and the executor flags go after the main clauses, and an explain
 * wrapper is applied last when the plan asks for one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Flare;
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Storage;
using Seq.Engine.Time;

namespace Seq.Engine.Queries.Native;

internal static class NativeQueryFormatter
{
    /// <summary>
    /// Scalar plans read no storage, so only columns and directives are set; fixedNow always
    /// arrives non-null from ToNql, so a fixed_now directive is always added.
    /// </summary>
    static string ScalarPlanToNql(ScalarPlan plan, DateTime? fixedNow)
    {
        var queryBuilder = new NativeQuerySelectBuilder();

        foreach (var col in plan.Columns)
        {
            queryBuilder.Columns.Add(FormatExpression(col.Value));
        }

        if (fixedNow.HasValue)
        {
            queryBuilder.Directives.Add(FormatFixedNowDirective(fixedNow.Value));
        }

        AddExecutorInstructions(queryBuilder, plan.ExecutorInstructions);

        return AddExplainClause(queryBuilder, plan.ExplainInstruction).ToString();
    }


    /// <summary>
    /// Builds a select over the plan's schema plus any lateral sources, always with forward key
    /// bounds; when the plan gives no orderings, rows are ordered by id() ascending.
    /// </summary>
    static string SimpleProjectionPlanToNql(SimpleProjectionPlan plan, DateTimeRangeBounds bounds, DateTime? fixedNow)
    {
        var queryBuilder = new NativeQuerySelectBuilder();

        queryBuilder.From.Add(ToNativeStorageObject(plan.Schema));

        // A null Laterals list is treated as empty.
        foreach (var crossJoinLateral in plan.Laterals ?? [])
        {
            queryBuilder.From.Add("lateral " + FormatExpression(crossJoinLateral.Value));
        }

        foreach (var col in plan.Columns)
        {
            queryBuilder.Columns.Add(FormatExpression(col.Value));
        }

        AddBoundedWhereConditions(queryBuilder, plan.Filter, fixedNow, bounds, TraversalDirection.Forward);

        if (plan.Orderings != null)
        {
            foreach (var ordering in plan.Orderings)
            {
                queryBuilder.Orderings.Add(FormatOrdering(ordering));
            }
        }
        else
        {
            queryBuilder.Orderings.Add(FormatIdOrdering(TraversalDirection.Forward));
        }

        if (plan.Index != null)
        {
            queryBuilder.Directives.Add(FormatIndexDirective(plan.Index));
        }

        if (fixedNow.HasValue)
        {
            queryBuilder.Directives.Add(FormatFixedNowDirective(fixedNow.Value));
        }

        // A default row limit leaves the limit clause out entirely.
        if (!plan.RowLimit.IsDefault)
        {
            queryBuilder.Limit = plan.RowLimit.Count;
        }

        AddExecutorInstructions(queryBuilder, plan.ExecutorInstructions);

        return AddExplainClause(queryBuilder, plan.ExplainInstruction).ToString();
    }


    /// <summary>
    /// Each true flag adds one directive, in the fixed order background, remote, no_cache; a null
    /// instructions object adds nothing.
    /// </summary>
    static void AddExecutorInstructions(NativeQuerySelectBuilder builder, ExecutorInstructions executorInstructions)
    {
        if (executorInstructions is null)
        {
            return;
        }

        if (executorInstructions.IsBackground)
        {
            builder.Directives.Add("background()");
        }

        if (executorInstructions.ForceRemote)
        {
            builder.Directives.Add("remote()");
        }

        if (executorInstructions.NoCache)
        {
            builder.Directives.Add("no_cache()");
        }
    }


    /// <summary>
    /// Returns the possibly narrowed bounds so the caller can reuse the same start time that the
    /// where clause was built from.
    /// </summary>
    static DateTimeRangeBounds AddBoundedWhereConditions(NativeQuerySelectBuilder builder, FilterPlan filterPlan, DateTime? fixedNow, DateTimeRangeBounds bounds, TraversalDirection direction)
    {
        if (filterPlan is not null)
        {
            // When part of the filter can be expressed as a time range, that part is folded into
            // the bounds and only the leftover predicate is emitted; otherwise the whole filter
            // expression becomes a where condition.
            if (fixedNow.HasValue &&
                filterPlan.TryApplyRangeConstraint(fixedNow.Value, bounds, out var filteredBounds, out var leftoverPredicate))
            {
                bounds = filteredBounds;

                // A leftover that is the constant true adds nothing, so a filter fully absorbed by
                // the range produces only id() constraints.
                if (leftoverPredicate is { Expression: not SeqConstantExpression { ConstantValue: true } })
                {
                    builder.WhereConditions.Add(FormatExpression(leftoverPredicate.Expression));
                }
            }
            else
            {
                builder.WhereConditions.Add(FormatExpression(filterPlan.Expression));
            }
        }

        // The bounds become key bounds and are rendered as id() comparisons, appended after any
        // filter condition.
        var (lower, upper) = FlareConvert.ToKeyBounds(bounds, direction);

        builder.WhereConditions.AddRange(GetBoundsConstraints(lower, upper, null));

        return bounds;
    }


    /// <summary>
    /// Null and Lower leave the query unwrapped, Explain and Analyze wrap it, and any other value
    /// throws.
    /// </summary>
    static NativeQueryBuilder AddExplainClause(NativeQueryBuilder query, ExplainInstruction? explainAnalyze)
    {
        return explainAnalyze switch
        {
            null => query,
            ExplainInstruction.Lower => query,
            ExplainInstruction.Explain => new NativeQueryExplainBuilder(query),
            ExplainInstruction.Analyze => new NativeQueryExplainBuilder(query) { Analyze = true },
            _ => throw new ArgumentOutOfRangeException(nameof(explainAnalyze), $"Unknown ExplainAnalyze value {explainAnalyze}"),
        };
    }


    /// <summary>
    /// Public entry point for query plans. fixedNow defaults to the current UTC time here, so every
    /// path below sees a value and emits a fixed_now directive.
    /// </summary>
    public static string ToNql(QueryPlan plan, DateTimeRangeBounds bounds, DateTime? fixedNow = null)
    {
        fixedNow ??= DateTime.UtcNow;

        AggregationPlan aggregation;

        // Scalar and simple projection plans return at once. Aggregation and time-slicing plans
        // fall through with aggregation set to the plan that supplies the schema, filter,
        // groupings and columns.
        switch (plan)
        {
            case ScalarPlan plan1:
                return ScalarPlanToNql(plan1, fixedNow);
            
            case SimpleProjectionPlan plan1:
                return SimpleProjectionPlanToNql(plan1, bounds, fixedNow);

            case AggregationPlan plan1:
                aggregation = plan1;
                break;

            case TimeSlicingPlan plan1:
                aggregation = plan1.Aggregation;
                break;

            // Any other plan type is rejected.
            default:
                throw new ArgumentException("Unsupported plan type.");
        }

        var queryBuilder = new NativeQuerySelectBuilder();

        queryBuilder.From.Add(ToNativeStorageObject(aggregation.Schema));

        foreach (var lateral in aggregation.Laterals ?? [])
        {
            queryBuilder.From.Add("lateral " + FormatExpression(lateral.Value));
        }

        // Bounds are reassigned here because the time-slicing code below takes the narrowed start
        // as the origin of its intervals.
        bounds = AddBoundedWhereConditions(queryBuilder, aggregation.Filter, fixedNow, bounds, TraversalDirection.Forward);

        // Must come before grouping instructions, so they're available as 
        // dependencies.
        if (plan is TimeSlicingPlan timeSlicingPlan)
        {
            // The call receives the narrowed start in ticks, the interval in ticks and the
            // built-in Timestamp property; Start must be set here, or the Value access throws.
            var intervalFloorCall = new SeqCallExpression(
                false,
                "_Seq_IntervalFloor",
                new SeqConstantExpression(bounds.Start!.Value.Ticks),
                new SeqConstantExpression(timeSlicingPlan.Interval.Ticks),
                new SeqPropertyExpression("Timestamp", isBuiltIn: true));

            // One formatted string serves as column, grouping key and ordering key, so all three
            // stay identical.
            var formattedIntervalFloorCall = FormatExpression(intervalFloorCall);

            queryBuilder.Columns.Add(formattedIntervalFloorCall);

            queryBuilder.Groupings.Add(formattedIntervalFloorCall);

            // Buckets sort ascending unless the plan asks for descending time order.
            var intervalFloorOrdering = FormatOrdering(new OrderingInstruction(intervalFloorCall, false, timeSlicingPlan.TimeOrderDescending));

            queryBuilder.Orderings.Add(intervalFloorOrdering);

            // The fill directive takes start ticks, end ticks, start ticks again and interval
            // ticks; End may be null and is passed through as a null constant.
            if (IncludesReducerFill(timeSlicingPlan))
            {
                queryBuilder.Directives.Add(
                    $"fill({FormatExpression(new SeqConstantExpression(bounds.Start!.Value.Ticks))}," +
                    $"{FormatExpression(new SeqConstantExpression(bounds.End?.Ticks))}," +
                    $"{FormatExpression(new SeqConstantExpression(bounds.Start!.Value.Ticks))}," +
                    $"{FormatExpression(new SeqConstantExpression(timeSlicingPlan.Interval.Ticks))})");
            }
        }

        // Every grouping key enters group by, but silent groupings are kept out of the selected
        // columns.
        foreach (var grouping in aggregation.Groupings)
        {
            var formattedKey = FormatExpression(grouping.Key);

            queryBuilder.Groupings.Add(formattedKey);

            if (!grouping.IsSilent)
                queryBuilder.Columns.Add(formattedKey);
        }

        foreach (var column in aggregation.Columns)
        {
            queryBuilder.Columns.Add(FormatExpression(column.Value));
        }

        // The group filter becomes a having condition, which applies after grouping.
        if (aggregation.GroupFilter is not null)
        {
            queryBuilder.HavingConditions.Add(FormatExpression(aggregation.GroupFilter));
        }

        // For time-slicing plans these orderings come after the bucket ordering, so the bucket
        // stays the primary sort key.
        if (aggregation.Orderings is not null)
        {
            foreach (var orderingInstruction in aggregation.Orderings)
            {
                queryBuilder.Orderings.Add(FormatOrdering(orderingInstruction));
            }
        }

        if (aggregation.IndexExpression is not null)
        {
            queryBuilder.Directives.Add(FormatIndexDirective(aggregation.IndexExpression));
        }

        if (fixedNow.HasValue)
        {
            queryBuilder.Directives.Add(FormatFixedNowDirective(fixedNow.Value));
        }

        if (!plan.RowLimit.IsDefault)
        {
            queryBuilder.Limit = plan.RowLimit.Count;
        }

        AddExecutorInstructions(queryBuilder, plan.ExecutorInstructions);

        return AddExplainClause(queryBuilder, plan.ExplainInstruction).ToString();
    }


    /// <summary>
    /// Renders a Projection whose bounds, direction and optional start key drive the id() range.
    /// The filter handling matches AddBoundedWhereConditions but uses the projection's own
    /// direction and start keys.
    /// </summary>
    public static string ToNql(Projection plan, DateTime? fixedNow = null)
    {
        fixedNow ??= DateTime.UtcNow;

        // Only one start key may be given; setting both throws before anything is built.
        if (plan.StartAfterKey.HasValue && plan.StartFromKey.HasValue)
        {
            throw new ArgumentException("`StartAfterKey` cannot be specified alongside `StartFromKey`.");
        }

        var queryBuilder = new NativeQuerySelectBuilder();

        foreach (var column in plan.Columns)
        {
            queryBuilder.Columns.Add(FormatExpression(column.Value));
        }

        queryBuilder.From.Add(ToNativeStorageObject(plan.Schema));

        var bounds = plan.Bounds;

        if (plan.Filter is not null)
        {
            if (fixedNow.HasValue &&
                plan.Filter.TryApplyRangeConstraint(fixedNow.Value, bounds, out var filteredBounds, out var leftoverPredicate))
            {
                bounds = filteredBounds;

                if (leftoverPredicate is { Expression: not SeqConstantExpression { ConstantValue: true } })
                {
                    queryBuilder.WhereConditions.Add(FormatExpression(leftoverPredicate.Expression));
                }
            }
            else
            {
                queryBuilder.WhereConditions.Add(FormatExpression(plan.Filter.Expression));
            }
        }

        // Either start key feeds into the key bounds, so it narrows the id() range rather than
        // adding a separate predicate.
        var (lower, upper) = FlareConvert.ToKeyBounds(bounds, plan.Direction, plan.StartFromKey, plan.StartAfterKey);

        var exactKeyId = default(Key?);

        // When the filter pins a single event id, an id() = constraint is added alongside the
        // range constraints.
        if (plan.Filter?.IsExactIdMatch(out exactKeyId) ?? false)
        {
            // Trim miliseconds and filler bytes from the key, and re-create it
            FlareConvert.FromKey(exactKeyId.Value, out var exactMatchDateTime, out var exactIdSuffix);
            exactKeyId = FlareConvert.ToKey(exactMatchDateTime, exactIdSuffix);
        }

        queryBuilder.WhereConditions.AddRange(GetBoundsConstraints(lower, upper, exactKeyId));

        // Rows are ordered by id() in the projection's traversal direction, which is descending
        // for any direction other than Forward.
        queryBuilder.Orderings.Add(FormatIdOrdering(plan.Direction));

        if (plan.IndexExpression is not null)
        {
            queryBuilder.Directives.Add(FormatIndexDirective(plan.IndexExpression));
        }

        if (fixedNow.HasValue)
        {
            queryBuilder.Directives.Add(FormatFixedNowDirective(fixedNow.Value));
        }

        // The bookmarking interval is cast to decimal and formatted as a constant inside
        // bookmark().
        if (plan.BookmarkingInterval is { } bookmarkingInterval)
        {
            queryBuilder.Directives.Add("bookmark(" +
                SeqExpressionNativeQueryFormatter.FormatConstantValue((decimal)bookmarkingInterval) +
                ")");
        }

        // Only the background flag is set here, so this path never emits remote() or no_cache().
        if (plan.Background)
        {
            AddExecutorInstructions(queryBuilder, new(isBackground: true, forceRemote: false, noCache: false));
        }

        return queryBuilder.ToString();
    }


    /// <summary>
    /// Builds a delete over the schema's storage object using forward key bounds. The id()
    /// constraints come first, then the predicate expression, all joined by and. A null predicate
    /// or index is skipped.
    /// </summary>
    public static string ToNqlDelete(DateTimeRangeBounds bounds, FilterPlanPredicate predicate, IndexExpression index, StorageSchema schema)
    {
        var queryBuilder = new NativeQueryDeleteBuilder(ToNativeStorageObject(schema));

        var (lower, upper) = FlareConvert.ToKeyBounds(bounds, TraversalDirection.Forward);

        var exactKeyId = default(Key?);

        // An exact id match adds an id() = constraint too; a null predicate makes the comparison
        // false and adds none.
        if (predicate?.IsExactIdMatch(out var matchedKeyId) == true)
        {
            // Trim miliseconds and filler bytes from the key, and re-create it
            FlareConvert.FromKey(matchedKeyId.Value, out var exactMatchDateTime, out var exactIdSuffix);
            exactKeyId = FlareConvert.ToKey(exactMatchDateTime, exactIdSuffix);
        }

        queryBuilder.WhereConditions.AddRange(GetBoundsConstraints(lower, upper, exactKeyId));

        if (predicate is not null)
        {
            queryBuilder.WhereConditions.Add(FormatExpression(predicate.Expression));
        }

        if (index is not null)
        {
            queryBuilder.Directives.Add(FormatIndexDirective(index));
        }

        return queryBuilder.ToString();
    }


    /// <summary>
    /// Extension method that maps a schema to its storage object name; only Stream and Series are
    /// mapped, and any other value throws.
    /// </summary>
    public static string ToNativeStorageObject(this StorageSchema schema)
    {
        var storage = schema switch
        {
            StorageSchema.Stream => "stream",
            StorageSchema.Series => "series",
            _ => throw new ArgumentException($"The target schema `{schema}` does not correspond to a native storage object.")
        };

        return storage;
    }

    static string FormatFixedNowDirective(DateTime fixedNow)
    {
        // Ticks are written in the invariant culture so the number never carries locale
        // formatting.
        return "fixed_now(" + fixedNow.Ticks.ToString(CultureInfo.InvariantCulture) + ")";
    }

    static string FormatOrdering(OrderingInstruction orderingInstruction)
    {
        var direction = orderingInstruction.IsDescending ? " desc" : "";

        var formattedArgument = FormatExpression(orderingInstruction.Key);

        return formattedArgument + direction;
    }

    static string FormatIdOrdering(TraversalDirection direction)
    {
        // Forward gives id(), and any other direction gives id() desc.
        var directionString = direction == TraversalDirection.Forward ? "" : " desc";

        return "id()" + directionString;
    }

    static string FormatExpression(SeqExpression expression)
    {
        return SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(expression);
    }

    static string FormatIndexDirective(IndexExpression indexExpression)
    {
        // The index expression's text is placed in single quotes inside index().
        return $"index('{indexExpression}')";
    }

    /// <summary>
    /// Lazily yields up to three conditions: a lower id() bound, an upper id() bound and an exact
    /// id() equality, with nothing for an unbounded side. For example, an inclusive lower and an
    /// exclusive upper produce id() &gt;= L and id() &lt; U.
    /// </summary>
    public static IEnumerable<string> GetBoundsConstraints(Bound lower, Bound upper, Key? exactKey)
    {
        if (TryGetLowerBoundConstraint(lower, out var idLowerConstraint))
            yield return idLowerConstraint;

        if (TryGetUpperBoundConstraint(upper, out var idUpperConstraint))
            yield return idUpperConstraint;

        if (exactKey is not null)
            yield return "id() = " + ToBigNumber(exactKey.Value);
    }



    private static bool TryGetLowerBoundConstraint(Bound bound, [NotNullWhen(true)] out string? idConstraint)
    {
        if (bound.BoundType == BoundType.Unbounded)
        {
            idConstraint = null;
            return false;
        }

        // Inclusive maps to >= and any other bounded type to >; Value is expected to be set
        // whenever the bound is not Unbounded.
        var opString = bound.BoundType == BoundType.Inclusive ? ">=" : ">";

        idConstraint = "id() " + opString + " " + ToBigNumber(bound.Value!.Value);

        return true;
    }

    private static bool TryGetUpperBoundConstraint(Bound bound, [NotNullWhen(true)] out string? idConstraint)
    {
        if (bound.BoundType == BoundType.Unbounded)
        {
            idConstraint = null;
            return false;
        }

        // Inclusive maps to <= and any other bounded type to <.
        var opString = bound.BoundType == BoundType.Inclusive ? "<=" : "<";

        idConstraint = "id() " + opString + " " + ToBigNumber(bound.Value!.Value);

        return true;
    }

    public static string ToBigNumber(Key key)
    {
        // Joins the key's two halves into one integer, with Big in the high 64 bits and Little
        // added below. For example, Big 1 and Little 2 give 18446744073709551618.
        var number = new BigInteger(key.Big);
        number <<= 64;
        number += key.Little;

        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True only when the aggregation has columns, has no groupings, and no call anywhere in its
    /// columns is a standalone operator. For example, an aggregation with any grouping always
    /// returns false.
    /// </summary>
    public static bool IncludesReducerFill(TimeSlicingPlan plan)
    {
        var aggregationPlan = plan.Aggregation;

        // We don't support fills on mixes of standalone / non-standalone
        bool SupportsFill(SeqCallExpression call) => !QueryLanguage.Standalone.Contains(call.OperatorName);

        return aggregationPlan.Columns.Any() &&
            !aggregationPlan.Groupings.Any() &&
            aggregationPlan.Columns.SelectMany(col => SeqExpressionCallSearch.FindAll(col.Value)).All(SupportsFill);
    }
}
