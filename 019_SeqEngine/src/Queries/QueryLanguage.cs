/*
 * Defines the query language's aggregate and set-function names, plus helpers for checking names
 * and writing values back as query text. The name sets compare case-insensitively, and the
 * aggregation checks go through ExpressionLanguage.IsSameOperator. String literals are
 * single-quoted with inner quotes doubled. FormatLiteral recurses through arrays and string-keyed
 * dictionaries to produce literal text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Tokenization;

namespace Seq.Engine.Queries;

public static class QueryLanguage
{
	public const string SqlOpAggSum = "sum";
	public const string SqlOpAggCount = "count";
	public const string SqlOpAggMin = "min";
	public const string SqlOpAggMax = "max";
	public const string SqlOpAggMean = "mean";
	public const string SqlOpAggPercentile = "percentile";
	public const string SqlOpAggPHist = "phist";
	public const string SqlOpAggDistinct = "distinct";
	public const string SqlOpAggTop = "top";
	public const string SqlOpAggBottom = "bottom";
	public const string SqlOpAggFirst = "first";
	public const string SqlOpAggLast = "last";
	public const string SqlOpAggAny = "any";
	public const string SqlOpAggAll = "all";
	public const string SqlOpAggInterval = "interval";
	public const string SqlOpSetUnnest = "unnest";

	/// <summary>
	/// Still listed in both AggregateOperators and Standalone, so it keeps being accepted under
	/// this name.
	/// </summary>
	public const string DeprecatedSqlOpAggNames = "names";
	/// <summary>
	/// None of these three runtime names is in AggregateOperators. count_distinct counts as numeric
	/// and distinct_ignore_case as multirow, while count_distinct_ignore_case is neither.
	/// </summary>
	public const string SqlRuntimeOpAggCountDistinct = "count_distinct";
	public const string SqlRuntimeOpAggDistinctIgnoreCase = "distinct_ignore_case";
	public const string SqlRuntimeOpAggCountDistinctIgnoreCase = "count_distinct_ignore_case";

	/// <summary>
	/// Excludes unnest and the runtime-only names. Lookups ignore case, so SUM and sum both match.
	/// </summary>
	public static HashSet<string> AggregateOperators { get; } =
		new(StringComparer.OrdinalIgnoreCase)
			{
				SqlOpAggSum,
				SqlOpAggCount,
				SqlOpAggMin
				, SqlOpAggMax
				, SqlOpAggMean
				, SqlOpAggPercentile
				, SqlOpAggPHist
				, SqlOpAggDistinct
				, SqlOpAggTop
				, SqlOpAggBottom
				, SqlOpAggFirst
				, SqlOpAggLast
				, DeprecatedSqlOpAggNames
				, SqlOpAggAny
				, SqlOpAggAll
				, SqlOpAggInterval
			};
	
	public static HashSet<string> SetFunctions { get; } =
		new(StringComparer.OrdinalIgnoreCase)
			{
				SqlOpSetUnnest
			};

	/// <summary>
	/// Uses literal strings equal to the constants above. distinct_ignore_case is the only
	/// runtime-only name listed.
	/// </summary>
	public static HashSet<string> Standalone { get; } =
		new(StringComparer.OrdinalIgnoreCase)
			{
				"distinct", "distinct_ignore_case", // Distinct
				"top", "bottom", // TOP (N)
				"names"
			};
    /// <summary>
    /// Doubles quotes first, then % and then _, so a'b_c becomes a''b__c; null throws
    /// ArgumentNullException.
    /// </summary>
    public static string EscapeLikeExpressionContent(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        return EscapeStringContent(text).Replace("%", "%%").Replace("_", "__");
    }

    private static string EscapeStringContent(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        return text.Replace("'", "''");
    }

    /// <summary>
    /// Sizes the buffer for the escaped text plus two quotes, so it's becomes 'it''s'. A null
    /// string throws through EscapeStringContent.
    /// </summary>
    public static string FormatLiteralString(string str)
    {
        var literal = EscapeStringContent(str);
        var buffer = new StringBuilder(literal.Length + 2);
        buffer.Append('\'');
        buffer.Append(literal);
        buffer.Append('\'');
        return buffer.ToString();
    }
    
    /// <summary>
    /// Rejects any name that equals a tokenizer keyword or SQL keyword, ignoring case. It then
    /// requires a non-empty name that does not start with a digit and holds only letters, digits
    /// and underscores, so _a1 passes while 1a and a-b fail.
    /// </summary>
    public static bool IsValidPropertyName(string propertyName)
    {
        if (SeqTokenizer.Keywords.Any(k =>
                k.Text.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) ||
            SeqTokenizer.SqlKeywords.Any(k =>
                k.Text.Equals(propertyName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The length test runs before the first character is read, so an empty name returns false
        // instead of indexing past the end.
        return propertyName.Length > 0 && !(char.IsDigit(propertyName[0])) &&
               IsValidTrailingIdentifier(propertyName);
    }

    public static bool IsValidTrailingIdentifier(string trailingIdentifier)
    {
        // char.IsLetter and char.IsDigit accept Unicode letters and digits, not only ASCII, and
        // All returns true for an empty string.
        return trailingIdentifier.All(ch => char.IsLetter(ch) || char.IsDigit(ch) || ch == '_');
    }

    /// <summary>
    /// True only for distinct, distinct_ignore_case, top and bottom; count, sum and the remaining
    /// operators return false.
    /// </summary>
    public static bool IsMultirowAggregation(string aggregation)
    {
        // These look like aggregations but they're more like filters
        // or group tags...
        return ExpressionLanguage.IsSameOperator(aggregation, SqlRuntimeOpAggDistinctIgnoreCase) ||
               ExpressionLanguage.IsSameOperator(aggregation, SqlOpAggDistinct) ||
               ExpressionLanguage.IsSameOperator(aggregation, SqlOpAggTop) ||
               ExpressionLanguage.IsSameOperator(aggregation, SqlOpAggBottom);
    }
    
    /// <summary>
    /// True for count, count_distinct, sum, min, max, mean and percentile. It is false for phist,
    /// distinct, top, bottom, first, last, any, all, interval, names and
    /// count_distinct_ignore_case.
    /// </summary>
    public static bool IsNumericAggregation(string operation)
    {
        return ExpressionLanguage.IsSameOperator(operation, SqlOpAggCount) ||
               ExpressionLanguage.IsSameOperator(operation, SqlRuntimeOpAggCountDistinct) ||
               ExpressionLanguage.IsSameOperator(operation, SqlOpAggSum) ||
               ExpressionLanguage.IsSameOperator(operation, SqlOpAggMin) ||
               ExpressionLanguage.IsSameOperator(operation, SqlOpAggMax) ||
               ExpressionLanguage.IsSameOperator(operation, SqlOpAggMean) ||
               ExpressionLanguage.IsSameOperator(operation, SqlOpAggPercentile);
    }
    /// <summary>
    /// Arrays and dictionaries recurse: object[] {1, "a"} gives [1,'a'], and a dictionary with key
    /// k and value true gives {'k':true}. Numbers use the invariant culture, so 1.5 stays 1.5 under
    /// any locale, and any other type throws InvalidOperationException.
    /// </summary>
    public static string FormatLiteral(object value)
    {
        return value switch
        {
            null => "null",
            true => "true",
            false => "false",
            string str => FormatLiteralString(str),
            object[] items => $"[{string.Join(",", items.Select(FormatLiteral))}]",
            IDictionary<string, object> dict=> $"{{{string.Join(",", dict.Select(kv => FormatLiteralString(kv.Key) + ":" + FormatLiteral(kv.Value)))}}}",
            IFormattable number => number.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new InvalidOperationException($"Unexpected constant value {value}.")
        };
    }
}
