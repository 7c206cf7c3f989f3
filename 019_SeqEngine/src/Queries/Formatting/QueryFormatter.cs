/*
 * Turns a parsed query back into query text, writing one clause per line in a fixed order: select,
 * into, from, where, group by, having, order by, limit, for. The static Format methods create a
 * private instance that holds only a flag. Each embedded expression goes to SeqExpressionFormatter
 * with that flag and StorageSchema.None. Null arguments to clause formatters raise
 * ArgumentNullException, and unknown groupings or time units raise exceptions rather than being
 * skipped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Queries.Ast;

namespace Seq.Engine.Queries.Formatting;

class QueryFormatter
{
    /// <summary>
    /// Passed to every expression format call. It is the standalone argument for whole queries and
    /// false for a lone ordering.
    /// </summary>
    private readonly bool _emitUnrecognizedInternalOperatorNames;

    public static string Format(Query query, bool standalone = false)
    {
        var pqf = new QueryFormatter(standalone);
        return pqf.FormatQuery(query);
    }

    public static string Format(Ordering ordering)
    {
        var pqf = new QueryFormatter(false);
        return pqf.FormatOrdering(ordering);
    }

    /// <summary>
    /// Private, so instances exist only inside the static Format entry points.
    /// </summary>
    QueryFormatter(bool emitUnrecognizedInternalOperatorNames)
    {
        _emitUnrecognizedInternalOperatorNames = emitUnrecognizedInternalOperatorNames;
    }

    string FormatExpression(Expressions.Ast.SeqExpression rawAst)
    {
        return SeqExpressionFormatter.Format(rawAst, _emitUnrecognizedInternalOperatorNames, StorageSchema.None);
    }

    string FormatQuery(Query query)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));

        var queryBuilder = new StringBuilder();
        // Select is required, because FormatSelect throws on null. Every clause uses AppendLine,
        // so the result ends with a newline.
        queryBuilder.AppendLine(FormatSelect(query.Select));
        
        if (query.Into != null)
        {
            queryBuilder.AppendLine($"into {query.Into.VariableName}");
        }

        // Every clause after into is written when set, so a query without from keeps its where
        // or limit.
        if (query.From != null)
        {
            queryBuilder.AppendLine(FormatFrom(query.From));
        }

        if (query.Where != null)
            queryBuilder.AppendLine(FormatWhere(query.Where));

        if (query.GroupBy != null)
            queryBuilder.AppendLine(FormatGroupBy(query.GroupBy));

        if (query.Having != null)
            queryBuilder.AppendLine(FormatHaving(query.Having));

        if (query.OrderBy != null)
            queryBuilder.AppendLine(FormatOrderBy(query.OrderBy));

        if (query.Limit != null)
            queryBuilder.AppendLine(FormatLimit(query.Limit));

        if (query.For != null)
            queryBuilder.AppendLine(FormatFor(query.For));

        return queryBuilder.ToString();
    }

    string FormatFrom(FromClause queryFrom)
    {
        // With no joins the clause is just "from stream". Each join adds " lateral <call> as
        // <alias>", so one join aliased t gives "from stream lateral <call> as t".
        var fromBuilder = new StringBuilder("from stream");

        foreach (var join in queryFrom.Joins)
        {
            fromBuilder.Append(" lateral ");
            fromBuilder.Append(FormatExpression(join.SetFunctionCall));
            fromBuilder.Append(" as ");
            fromBuilder.Append(join.Alias);
        }

        return fromBuilder.ToString();
    }

    string FormatFor(ForClause queryFor)
    {
        if (queryFor == null) throw new ArgumentNullException(nameof(queryFor));

        var forBuilder = new StringBuilder("for");

        // The first option is preceded by a space and later ones by ", ". Options o1 with argument
        // x and o2 with none give "for o1(x), o2()", and no options give just "for".
        var sep = " ";
        foreach (var option in queryFor.Options)
        {
            forBuilder.Append(sep); sep = ", ";
            forBuilder.Append($"{option.Name}(");
            forBuilder.Append(string.Join(", ", option.Arguments.Select(FormatExpression)));
            forBuilder.Append(')');
        }

        return forBuilder.ToString();
    }

    /// <summary>
    /// Components are joined with no separator, so 1 hour and 30 minutes become "1h30m".
    /// </summary>
    public static string FormatTimeValue(TimeValue timeValue) =>
        string.Join("", timeValue.Components.Select(FormatTimeComponent));

    static string FormatTimeComponent(TimeComponent component)
    {
        string unitString = component.Unit switch
        {
            TimeUnit.Nanosecond => "ns",
            TimeUnit.Microsecond => "us",
            TimeUnit.Millisecond => "ms",
            TimeUnit.Second => "s",
            TimeUnit.Minute => "m",
            TimeUnit.Hour => "h",
            TimeUnit.Day => "d",
            _ => throw new NotSupportedException($"Unit {component.Unit} not recognized.")
        };

        // The invariant culture keeps the number's digits independent of the current culture.
        return component.Count.ToString(CultureInfo.InvariantCulture) + unitString;
    }

    static string FormatLimit(LimitClause queryLimit)
    {
        if (queryLimit == null) throw new ArgumentNullException(nameof(queryLimit));

        return "limit " + queryLimit.Limit.ToString(CultureInfo.InvariantCulture);
    }

    string FormatOrderBy(OrderByClause orderBy)
    {
        if (orderBy == null) throw new ArgumentNullException(nameof(orderBy));

        return "order by " + string.Join(", ", orderBy.Orderings.Select(FormatOrdering));
    }

    string FormatOrdering(Ordering ordering)
    {
        if (ordering == null) throw new ArgumentNullException(nameof(ordering));

        var formattedValue = FormatExpression(ordering.Value);
        // Parentheses make the ci suffix apply to the whole expression. A value x with IgnoreCase
        // and Descending becomes "(x) ci desc". A null direction writes no suffix.
        if (ordering.IgnoreCase)
            formattedValue = "(" + formattedValue + ") ci";

        if(ordering.Direction != null)
            formattedValue += ordering.Direction == OrderingDirection.Ascending ? " asc" : " desc";

        return formattedValue;
    }

    string FormatHaving(HavingClause having)
    {
        if (having == null)
            throw new ArgumentNullException(nameof(having));

        return "having " + FormatExpression(having.Predicate);
    }

    string FormatGroupBy(GroupByClause groupBy)
    {
        if (groupBy == null)
            throw new ArgumentNullException(nameof(groupBy));

        return "group by " + string.Join(", ", groupBy.Groupings.Select(FormatGrouping));
    }

    string FormatGrouping(Grouping grouping)
    {
        if (grouping == null)
            throw new ArgumentNullException(nameof(grouping));

        // Only expression and time groupings are supported, and any other subtype throws. A label
        // comes after the ci suffix, as in "(x) ci as L".
        if (grouping is ExpressionGrouping exprGrouping)
        {
            var formattedValue = FormatExpression(exprGrouping.Value);

            if (exprGrouping.IgnoreCase)
                formattedValue = "(" + formattedValue + ") ci";

            if(exprGrouping.Label != null)
                formattedValue += " as " + exprGrouping.Label;

            return formattedValue;
        }

        if (grouping is TimeGrouping timeGrouping)
            return $"time({FormatTimeValue(timeGrouping.Interval)})";

        throw new ArgumentException("Unsupported grouping " + grouping.DumpFormat);
    }

    string FormatWhere(WhereClause where)
    {
        if (where == null) throw new ArgumentNullException(nameof(where));

        return "where " + FormatExpression(where.Predicate);
    }

    string FormatSelect(SelectClause select)
    {
        if (select == null) throw new ArgumentNullException(nameof(select));

        return "select " + string.Join(", ", select.Columns.Select(FormatColumn));
    }

    string FormatColumn(Column column)
    {
        if (column == null) throw new ArgumentNullException(nameof(column));

        var formattedValue = FormatExpression(column.Value);

        // A label is written as " as <label>" after the expression, and without one the expression
        // stands alone.
        if (column.Label != null)
            formattedValue += " as " + column.Label;

        return formattedValue;
    }
}
