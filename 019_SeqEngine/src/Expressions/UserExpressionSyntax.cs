using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.RegularExpressions;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Queries.Formatting;
using Seq.Engine.Time;

namespace Seq.Engine.Expressions;

/// <summary>
/// User and saved-filter-facing strict expression utilities.
/// </summary>
public static class UserExpressionSyntax
{
    /// <summary>
    /// Converts a user search expression to its strict, saved-filter equivalent. If the strict
    /// equivalent cannot be produced, <paramref name="fuzzy"/> is quoted and returned as an ordinary
    /// text literal and <paramref name="matchedAsText"/> is set to true. In that situation the
    /// returned <paramref name="strict"/> filter will be semantically equivalent to the user input,
    /// but not the user's original search expression.
    /// </summary>
    /// <param name="fuzzy">The user's search expression.</param>
    /// <param name="strict">An expression syntax-highlightable as the strict equivalent of <paramref name="fuzzy"/>.</param>
    /// <param name="matchedAsText">True if the expression couldn't be converted to the strict equivalent, and was matched as text.</param>
    /// <param name="reasonMatchedAsText">When <paramref name="matchedAsText"/> is true, the reason the expression was treated as text.</param>
    public static void ToStrictFilter(string fuzzy, out string strict, out bool matchedAsText, out string reasonMatchedAsText)
    {
        // Empty or blank input is rejected rather than quoted, so every later branch can assume
        // there is some text to search for.
        if (string.IsNullOrWhiteSpace(fuzzy))
            throw new ArgumentException("Filter is required");

        // A parse failure is not an error here; the parser's message becomes the reason and the
        // raw input is searched for as quoted text.
        if (!SeqExpressionParser.TryParseFilter(fuzzy, out var expression, out reasonMatchedAsText))
        {
            matchedAsText = true;
            strict = TextToContainsExpression(fuzzy);
            return;
        }

        if (!IsValidAtRoot(fuzzy, expression, out reasonMatchedAsText))
        {
            matchedAsText = true;
            strict = TextToContainsExpression(fuzzy);
            return;
        }

        // Regex patterns are checked only after a successful parse, because the checker walks the
        // parsed tree; any problems found are joined into a single reason.
        var regexErrors = SeqExpressionRegexChecker.Check(expression);
        if (regexErrors.Length > 0)
        {
            matchedAsText = true;
            reasonMatchedAsText = string.Join(" ", regexErrors);
            strict = TextToContainsExpression(fuzzy);
            return;
        }

        // Aggregates only have meaning inside a query, so an expression such as Count(...) typed
        // in the search box falls back to a text search.
        var aggregateOperator = AggregateOperationFinder.Find(expression).FirstOrDefault();
        if (aggregateOperator != null)
        {
            matchedAsText = true;
            reasonMatchedAsText = $"The aggregate operation `{SeqExpressionFormatter.Format(aggregateOperator, false, StorageSchema.None)}` cannot appear in a search expression.";
            strict = TextToContainsExpression(fuzzy);
            return;
        }

        // Only the first offending node is reported, which keeps the reason short even when
        // several are present.
        var hasSetFunction = SetFunctionFinder.Find(expression).FirstOrDefault();
        if (hasSetFunction != null)
        {
            matchedAsText = true;
            reasonMatchedAsText = $"The set function call `{SeqExpressionFormatter.Format(hasSetFunction, false, StorageSchema.None)}` cannot appear directly in a search expression.";
            strict = TextToContainsExpression(fuzzy);
            return;
        }

        // Success path: the formatted output is normalized, so it can differ textually from what
        // the user typed.
        matchedAsText = false;
        strict = SeqExpressionFormatter.Format(expression, false, StorageSchema.None);
        reasonMatchedAsText = null;
    }

    static bool IsValidAtRoot(string input, SeqExpression seqExpression, out string reasonMatchedAsText)
    {
        // Input wrapped in parentheses skips every root check, so "(Name)" is accepted where
        // "Name" alone would fall back to text.
        if (!input.TrimStart().StartsWith('('))
        {
            // A bare string constant is checked before the general constant case so the user gets
            // the more specific hint about double quotes.
            if (seqExpression is SeqConstantExpression { ConstantValue: string })
            {
                reasonMatchedAsText = "To search for literal text, enclose the text in \"double quotes\".";
                return false;
            }

            // Bracket indexing or a call makes the input more than a plain dotted name, so it is
            // kept as an expression even if it reduces to a property path.
            if (seqExpression is SeqPropertyExpression or SeqVariableExpression or SeqConstantExpression || (!input.Contains('(') && !input.Contains('[') && IsSimplePropertyPath(seqExpression)))
            {
                reasonMatchedAsText = "A property name or constant alone is not a valid search expression.";
                return false;
            }

            // Case-insensitive calls skip this check, and so does any operator listed in
            // ExpressionLanguage.UserSyntaxRootOperators.
            if (seqExpression is SeqCallExpression call && !call.IgnoreCase && !ExpressionLanguage.UserSyntaxRootOperators.Contains(call.OperatorName))
            {
                reasonMatchedAsText = $"The `{call.OperatorName}` operator alone is not a valid search expression.";
                return false;
            }
        }

        reasonMatchedAsText = null;
        return true;
    }

    static string TextToContainsExpression(string fuzzy)
    {
        // Backslashes are escaped before quotes; in the other order, the backslash added for each
        // quote would be doubled again. For example, a"b\ becomes "a\"b\\".
        return $"\"{fuzzy.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
    }

    static bool IsSimplePropertyPath(SeqExpression expression)
    {
        // This matches a property, or a chain of ElementAt calls with string keys on top of one,
        // such as A.B.C; any other shape returns false.
        return expression switch
        {
            SeqPropertyExpression => true,
            SeqCallExpression { IgnoreCase: false, Operands: [var operand, SeqConstantExpression { ConstantValue: string }] } call when ExpressionLanguage.IsSameOperator("ElementAt", call.OperatorName) => IsSimplePropertyPath(operand),
            _ => false
        };
    }

    /// <summary>
    /// Try to parse a strict filter expression, returning a value indicating success.
    /// </summary>
    /// <remarks>The <paramref name="filter"/> syntax should be an expression that <em>normalizes</em> nicely — it will be
    /// the same input supplied to Seq via the CLEF API '<c>filter</c>' parameter.</remarks>
    /// <param name="filter">The filter expression to parse, e.g. '<c>Payment() and Order.Total > 100</c>'.</param>
    /// <param name="expression">If successful, the parsed expression.</param>
    /// <param name="error">If failed, an error message giving a hint as to the problem.</param>
    /// <returns>A value indicating success or failure.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="filter"/> is <code>null</code>.</exception>
    public static bool TryParseStrictFilter(string filter, [NotNullWhen(true)] out SeqExpression? expression, [NotNullWhen(false)] out string? error)
    {
        if (filter == null) throw new ArgumentNullException(nameof(filter));
        return SeqExpressionParser.TryParseFilter(filter, out expression, out error);
    }

    /// <summary>
    /// Try to parse a Seq query expression, returning a value indicating success.
    /// </summary>
    /// <param name="queryExpression">The query expression to parse, as might be used in a column, e.g. '<c>Min(Duration) + 100</c>'.</param>
    /// <param name="expression">If successful, the parsed expression.</param>
    /// <param name="error">If failed, an error message giving a hint as to the problem.</param>
    /// <returns>A value indicating success or failure.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="queryExpression"/> is <code>null</code>.</exception>
    public static bool TryParseQueryExpression(string queryExpression, [NotNullWhen(true)] out SeqExpression? expression, [NotNullWhen(false)] out string? error)
    {
        if (queryExpression == null) throw new ArgumentNullException(nameof(queryExpression));
        return SeqExpressionParser.TryParseQueryExpression(queryExpression, out expression, out error);
    }

    /// <summary>
    /// Parse a text filter expression, e.g. for a saved filter predicate. If the expression cannot be
    /// parsed, a <see cref="SeqExpressionSyntaxException"/> is thrown.
    /// </summary>
    /// <remarks>The <paramref name="filter"/> syntax should be an expression that <em>normalizes</em> nicely — it will be
    /// the same input supplied to Seq via the CLEF API '<c>filter</c>' parameter.</remarks>
    /// <param name="filter">The filter expression to parse, e.g. '<c>Payment() and Order.Total > 100</c>'.</param>
    /// <returns>The expression the filter expression parses to.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="filter"/> is <code>null</code>.</exception>
    /// <exception cref="SeqExpressionSyntaxException">When the filter expression cannot be parsed.</exception>
    /// <exception cref="SeqExpressionSyntaxException">When the filter expression uses unusupported regular expression patterns.</exception>
    public static SeqExpression ParseStrictFilter(string filter)
    {
        if (filter == null) throw new ArgumentNullException(nameof(filter));
        return SeqExpressionParser.ParseFilter(filter);
    }

    /// <summary>
    /// Parse query expression, e.g. as would appear in a column or 'select' item.
    /// If the expression cannot be parsed, a <see cref="SeqExpressionSyntaxException"/> is thrown.
    /// </summary>
    /// <param name="queryExpression">The query expression to parse, e.g. '<c>Min(Duration) + 100</c>'.</param>
    /// <returns>The expression the filter expression parses to.</returns>
    /// <exception cref="SeqExpressionSyntaxException">When the expression cannot be parsed.</exception>
    public static SeqExpression ParseQueryExpression(string queryExpression)
    {
        return SeqExpressionParser.ParseQueryExpression(queryExpression);
    }

    /// <summary>
    /// Render an expression back to its string representation.
    /// </summary>
    /// <param name="expression">The expression to represent.</param>
    /// <param name="schema">The storage schema expected to bind against.</param>
    /// <returns>A string representing <paramref name="expression"/>.</returns>
    public static string ToQueryExpression(SeqExpression expression, StorageSchema schema)
    {
        return SeqExpressionFormatter.Format(expression, false, schema);
    }

    /// <summary>
    /// Determines whether the given string is a valid Seq query expression.
    /// </summary>
    /// <param name="expression">The expression to check.</param>
    /// <param name="error">If the result is <c>false</c>, a message hinting at the error; otherwise, <c>null</c>.</param>
    /// <returns><c>true</c> if the expression is valid, otherwise <c>false</c>.</returns>
    public static bool IsValidQueryExpression(string expression, [NotNullWhen(false)] out string? error)
    {
        return SeqExpressionParser.IsValidQueryExpression(expression, out error);
    }

    /// <summary>
    /// Checks if a provided Seq query is valid.
    /// </summary>
    /// <param name="query">The query to check.</param>
    /// <param name="bounds">The time window.</param>
    /// <param name="errors">If the result is false, a set of error messages hinting at what's wrong.</param>
    /// <param name="suggestion">If the result is false, perhaps a suggestion for fixing a small syntactic error.</param>
    /// <returns>True if the query is valid.</returns>
    public static bool IsValidQuery(string query, DateTimeRangeBounds bounds, [NotNullWhen(false)] out string[]? errors, out string? suggestion)
    {
        // Errors from parsing and from planning both go to the same out parameter; planning runs
        // only when parsing succeeded, so its errors replace the parser's.
        return
            QueryParser.TryParse(query, out var q, out errors, out suggestion) &&
            QueryPlanner.TryPlan(q, null, null, bounds, out _, out errors);
    }

    /// <summary>
    /// Try to parse a CSQRS query for use with a slice-oriented API.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="select">A list of select columns, with optional labels.</param>
    /// <param name="from">The target schema.</param>
    /// <param name="joins">Joins.</param>
    /// <param name="where">Filters on the query.</param>
    /// <param name="groupBy">The <c>group by</c> expressions.</param>
    /// <param name="having">Filters on grouped results.</param>
    /// <param name="orderBy">The <c>order by</c> columns.</param>
    /// <param name="limit">Result limiting.</param>
    /// <returns><c>true</c> if the query was parsed condition-only i.e. can be used with slice-oriented methods for counting/segmenting; else exact.</returns>
    public static bool ToSliceQuery(string query, [NotNullWhen(true)] out Tuple<string, string>[]? select, [NotNullWhen(true)] out StorageSchema? from, [NotNullWhen(true)] out Tuple<string, string>[]? joins, out string? where, [NotNullWhen(true)] out string[]? groupBy, out string? having, [NotNullWhen(true)] out string[]? orderBy, out ulong? limit)
    {
        // Every out value is given a default first so that the early false return still leaves all
        // of them assigned.
        select = null;
        from = null;
        joins = null;
        groupBy = null;
        having = null;
        where = null;
        limit = null;
        orderBy = null;

        if (!QueryParser.TryParse(query, out var parsed, out _, out _))
            return false;

        // Without a from clause, the schema is StorageSchema.None and joins come back as an empty
        // array.
        var targetSchema = parsed.From?.Schema ?? StorageSchema.None;
        from = targetSchema;
        joins = parsed.From?.Joins.Select(join => Tuple.Create(SeqExpressionFormatter.Format(join.SetFunctionCall, false, targetSchema), join.Alias)).ToArray() ?? [];
        // Columns without a label are named by position, so the third unlabeled column becomes
        // "col2".
        select = parsed.Select.Columns.Select((c, i) => Tuple.Create(SeqExpressionFormatter.Format(c.Value, false, targetSchema), c.Label ?? $"col{i}")).ToArray();

        if (parsed.Where != null)
            where = SeqExpressionFormatter.Format(parsed.Where.Predicate, false, targetSchema);

        // Only ExpressionGrouping entries are kept; any other kind of grouping is left out of the
        // result.
        groupBy = parsed.GroupBy?.Groupings.OfType<ExpressionGrouping>().Select(g => SeqExpressionFormatter.Format(g.Value, false, targetSchema) + (g.Label != null ? " as " + g.Label : "")).ToArray() ?? [];

        if (parsed.Having != null)
            having = SeqExpressionFormatter.Format(parsed.Having.Predicate, false, targetSchema);

        limit = parsed.Limit?.Limit;
        orderBy = parsed.OrderBy?.Orderings.Select(QueryFormatter.Format).ToArray() ?? [];

        return true;
    }

    /// <summary>
    /// Attempts to get the name an accessor expression will be given in informational contexts.
    /// </summary>
    /// <param name="accessor">An accessor string, typically defined by a CLEF '<c>templateProperty</c>'.</param>
    /// <param name="informationalName">The accessor's name, or <c>null</c> if no informational name is suitable.</param>
    /// <returns><c>true</c> if the accessor has an informational name (<paramref name="informationalName"/> is non-<c>null</c>); else <c>false</c>.</returns>
    public static bool TryGetAccessorInformationalName(string accessor, [NotNullWhen(true)] out string? informationalName)
    {
        // This throws SeqExpressionSyntaxException if the accessor does not parse; it does not
        // return false in that case.
        var parsed = ParseStrictFilter(accessor);

        List<string>? path = [];

        var invalid = false;
        // The loop peels off ElementAt layers from the outside in, inserting at the front, so the
        // path ends up in source order. For example, A.B gives ["A", "B"].
        while (parsed is SeqCallExpression { IgnoreCase: false, OperatorName: "ElementAt", Operands: [{ } operand, SeqConstantExpression { ConstantValue: string pathElement }] })
        {
            invalid = invalid || !QueryLanguage.IsValidPropertyName(pathElement);
            path.Insert(0, pathElement);
            parsed = operand;
        }

        bool builtIn;
        string? propertyName;
        if (parsed is SeqPropertyExpression prop)
        {
            builtIn = prop.IsBuiltIn;
            propertyName = prop.PropertyName;
        }
        else
        {
            informationalName = null;
            return false;
        }

        // A user property whose name is not a valid identifier, with no path after it, is reported
        // by its raw name.
        if (!builtIn && !QueryLanguage.IsValidPropertyName(propertyName) && path!.Count == 0)
        {
            informationalName = propertyName;
            return true;
        }

        // A built-in property with one invalid segment reports that segment as written.
        if (builtIn && invalid && path!.Count == 1)
        {
            informationalName = path[0];
            return true;
        }
        
        // A built-in property with a path of only valid segments joins them with dots; every other
        // combination has no informational name.
        if (builtIn && !invalid && path is not null && path.Count != 0)
        {
            informationalName = string.Join(".", path);
            return true;
        }

        informationalName = null;
        return false;
    }
}
