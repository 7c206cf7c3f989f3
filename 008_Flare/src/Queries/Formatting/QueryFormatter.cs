/*
 * Turns a parsed Query, or a single Ordering, back into query text. FormatQuery writes the select
 * clause first, then each optional clause on its own line. Every embedded expression goes to
 * FlareExpressionFormatter through FormatExpression. The only instance field is the flag for
 * emitting unrecognized internal operator names. It is fixed for each call of Format and is only
 * passed on to that expression formatter. Each clause formatter throws ArgumentNullException when
 * given null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Flare.Expressions.Ast;
using Flare.Expressions.Formatting;
using Flare.Queries.Ast;

namespace Flare.Queries.Formatting;

using Ordering = Flare.Queries.Ast.Ordering;

class QueryFormatter {
    readonly bool _emitUnrecognizedInternalOperatorNames;

    public static string Format(Query query, bool emitUnrecognizedInternalOperatorNames = false) {
        var formatter = new QueryFormatter(emitUnrecognizedInternalOperatorNames);
        return formatter.FormatQuery(query);
    }

    /// <summary>
    /// An ordering formatted on its own always uses false for the operator-name flag.
    /// </summary>
    public static string Format(Ordering ordering) {
        var formatter = new QueryFormatter(false);
        return formatter.FormatOrdering(ordering);
    }

    QueryFormatter(bool emitUnrecognizedInternalOperatorNames) {
        _emitUnrecognizedInternalOperatorNames = emitUnrecognizedInternalOperatorNames;
    }

    string FormatExpression(FlareExpression rawAst) {
        return FlareExpressionFormatter.Format(rawAst, _emitUnrecognizedInternalOperatorNames);
    }

    string FormatQuery(Query query) {
        if (query == null)
            throw new ArgumentNullException(nameof(query));

        var sb = new StringBuilder();

        sb.AppendLine(FormatSelect(query.Select));

        // The into line names only the variable, e.g. "into result".
        if (query.Into != null)
            sb.AppendLine($"into {query.Into.VariableName}");

        // Each later clause is written when set, with or without from stream. The clauses are
        // written as where, group by, having, order by, limit, for. Each line ends in a newline,
        // so the result always has a trailing one.
        if (query.FromStream) {
            sb.AppendLine("from stream");
        }

        if (query.Where != null)
            sb.AppendLine(FormatWhere(query.Where));
        if (query.GroupBy != null)
            sb.AppendLine(FormatGroupBy(query.GroupBy));
        if (query.Having != null)
            sb.AppendLine(FormatHaving(query.Having));
        if (query.OrderBy != null)
            sb.AppendLine(FormatOrderBy(query.OrderBy));
        if (query.Limit != null)
            sb.AppendLine(FormatLimit(query.Limit));
        if (query.For != null)
            sb.AppendLine(FormatFor(query.For));

        return sb.ToString();
    }

    static string FormatFor(ForClause queryFor) {
        if (queryFor == null)
            throw new ArgumentNullException(nameof(queryFor));

        // The separator starts as a space and becomes ", " after the first option, giving e.g.
        // "for serial, window(5m)". With no options the result is just "for".
        var sb = new StringBuilder("for");

        var separator = " ";
        foreach (var option in queryFor.Options) {
            sb.Append(separator);
            separator = ", ";

            switch (option) {
                case ForSerialOption _:
                    sb.Append("serial");
                    break;
                case ForRefreshOption _:
                    sb.Append("refresh");
                    break;
                case ForWindowOption forWindowClause:
                    sb.Append($"window({FormatTimeValue(forWindowClause.Interval)})");
                    break;
            }
        }

        return sb.ToString();
    }

    public static string FormatTimeValue(TimeValue timeValue) {
        // Components are joined with no separator, so a value of one hour and thirty minutes
        // becomes "1h30m". Empty Components yields an empty string.
        return String.Join("", timeValue.Components.Select(FormatTimeComponent));
    }

    static string FormatTimeComponent(TimeComponent component) {
        string unit;
        switch (component.Unit) {
            case TimeUnit.Nanosecond:
                unit = "ns";
                break;
            case TimeUnit.Microsecond:
                unit = "us";
                break;
            case TimeUnit.Millisecond:
                unit = "ms";
                break;
            case TimeUnit.Second:
                unit = "s";
                break;
            case TimeUnit.Minute:
                unit = "m";
                break;
            case TimeUnit.Hour:
                unit = "h";
                break;
            case TimeUnit.Day:
                unit = "d";
                break;
            default:
                // Any unit outside the seven listed throws instead of writing a suffix.
                throw new NotSupportedException($"Unit {component.Unit} not recognized.");
        }

        // Invariant culture keeps the count free of locale-specific digits or group separators, so
        // the same value gives the same text under any culture.
        return component.Count.ToString(CultureInfo.InvariantCulture) + unit;
    }

    static string FormatLimit(LimitClause queryLimit) {
        if (queryLimit == null)
            throw new ArgumentNullException(nameof(queryLimit));

        // Uses the same invariant formatting as time counts, e.g. "limit 100".
        return "limit " + queryLimit.Limit.ToString(CultureInfo.InvariantCulture);
    }

    string FormatOrderBy(OrderByClause orderBy) {
        if (orderBy == null)
            throw new ArgumentNullException(nameof(orderBy));

        // Orderings are joined with ", " in their stored order after a single "order by".
        return "order by " + String.Join(", ", orderBy.Orderings.Select(FormatOrdering));
    }

    string FormatOrdering(Ordering ordering) {
        if (ordering == null)
            throw new ArgumentNullException(nameof(ordering));

        var value = FormatExpression(ordering.Value);
        // A case-insensitive ordering wraps its expression in parentheses before ci, and the
        // direction follows that, e.g. "(name) ci desc".
        if (ordering.IgnoreCase)
            value = "(" + value + ") ci";
        // A null Direction writes no suffix; Ascending writes asc, and any other value writes
        // desc.
        if (ordering.Direction != null)
            value = value + (ordering.Direction == OrderingDirection.Ascending ? " asc" : " desc");

        return value;
    }

    string FormatHaving(HavingClause having) {
        if (having == null)
            throw new ArgumentNullException(nameof(having));

        return "having " + FormatExpression(having.Predicate);
    }

    string FormatGroupBy(GroupByClause groupBy) {
        if (groupBy == null)
            throw new ArgumentNullException(nameof(groupBy));

        return "group by " + String.Join(", ", groupBy.Groupings.Select(FormatGrouping));
    }

    string FormatGrouping(Grouping grouping) {
        if (grouping == null)
            throw new ArgumentNullException(nameof(grouping));

        switch (grouping) {
            // Uses the same ci wrapping as orderings, with any label added last, e.g. "(host) ci
            // as h".
            case ExpressionGrouping expressionGrouping: {
                    var value = FormatExpression(expressionGrouping.Value);
                    if (expressionGrouping.IgnoreCase)
                        value = "(" + value + ") ci";
                    if (expressionGrouping.Label != null)
                        value = value + " as " + expressionGrouping.Label;

                    return value;
                }
            case TimeGrouping timeGrouping:
                // A time grouping writes its interval inside time(), e.g. "time(5m)".
                return $"time({FormatTimeValue(timeGrouping.Interval)})";
            default:
                // Any other grouping type fails, with its DumpFormat in the message.
                throw new ArgumentException("Unsupported grouping " + grouping.DumpFormat);
        }
    }

    string FormatWhere(WhereClause where) {
        if (where == null)
            throw new ArgumentNullException(nameof(where));

        return "where " + FormatExpression(where.Predicate);
    }

    string FormatSelect(SelectClause select) {
        if (select == null)
            throw new ArgumentNullException(nameof(select));

        // Columns are joined with ", " after a single select keyword, e.g. "select count() as n,
        // host".
        return "select " + String.Join(", ", select.Columns.Select(FormatColumn));
    }

    string FormatColumn(Column column) {
        if (column == null)
            throw new ArgumentNullException(nameof(column));

        var value = FormatExpression(column.Value);
        // A label is appended after as; an unlabeled column is written as just its expression.
        if (column.Label != null)
            value = value + " as " + column.Label;

        return value;
    }
}
