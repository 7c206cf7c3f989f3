/*
 * Rebuilds a query clause by clause, with each clause passed through its own virtual overload.
 * Every clause that holds expressions sends them through the single Transform(FlareExpression)
 * hook. A subclass can override that hook to rewrite every expression, or override one clause
 * overload to change just that clause. A null clause stays null. Into and For are returned as the
 * same objects.
 */
using System.Linq;
using Flare.Expressions.Ast;
using Flare.Queries.Ast;

namespace Flare.Queries.Analysis;

internal abstract class QueryTransformer
{
    /// <summary>
    /// A null Select comes back as null from its overload, and the null-forgiving operator passes
    /// it on unchecked.
    /// </summary>
    public virtual Query Transform(Query query)
    {
        // FromStream is a plain flag and is copied without transformation.
        return new Query(
            Transform(query.Select)!,
            Transform(query.Into),
            query.FromStream,
            Transform(query.Where),
            Transform(query.GroupBy),
            Transform(query.Having),
            Transform(query.OrderBy),
            Transform(query.Limit),
            Transform(query.For));
    }

    protected virtual SelectClause? Transform(SelectClause? select)
    {
        if (select == null)
            return null;

        // Builds a new array in column order, rewriting each column's value and keeping its label.
        return new SelectClause(select.Columns.Select(c => new Column(Transform(c.Value), c.Label)).ToArray());
    }

    protected virtual IntoClause? Transform(IntoClause? into)
    {
        return into;
    }

    protected virtual WhereClause? Transform(WhereClause? where)
    {
        if (where == null)
            return null;

        return new WhereClause(Transform(where.Predicate));
    }

    protected virtual GroupByClause? Transform(GroupByClause? groupBy)
    {
        if (groupBy == null)
            return null;

        return new GroupByClause(groupBy.Groupings.Select(g =>
        {
            // Only expression groupings carry a value to rewrite; any other grouping kind is
            // reused as it is.
            if (g is ExpressionGrouping eg)
                return new ExpressionGrouping(Transform(eg.Value), eg.IgnoreCase, eg.Label);
            return g;
        }).ToArray());
    }

    protected virtual HavingClause? Transform(HavingClause? having)
    {
        if (having == null)
            return null;

        return new HavingClause(Transform(having.Predicate));
    }

    protected virtual OrderByClause? Transform(OrderByClause? orderBy)
    {
        if (orderBy == null)
            return null;

        // Only ordering values are rewritten; direction and case sensitivity are kept.
        return new OrderByClause(orderBy.Orderings.Select(o => new Ast.Ordering(Transform(o.Value), o.Direction, o.IgnoreCase)).ToArray());
    }

    protected virtual LimitClause? Transform(LimitClause? limit)
    {
        if (limit == null)
            return null;

        // The limit is not an expression, so a new clause is built with the same value.
        return new LimitClause(limit.Limit);
    }

    protected virtual ForClause? Transform(ForClause? @for)
    {
        return @for;
    }

    /// <summary>
    /// With the default identity hook, the result is a new query tree that shares the original
    /// expression objects.
    /// </summary>
    protected virtual FlareExpression Transform(FlareExpression expression) => expression;
}
