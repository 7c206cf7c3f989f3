using Flare.Expressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Tokenization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Flare.Queries;

/// <summary>
/// Describes names and basic operations for the query language.
/// </summary>
public static partial class QueryLanguage
{
    /// <summary>
    /// Escapes a text for use as a string literal in query.
    /// </summary>
    public static string EscapeLikeExpressionContent(string text)
    {
        // Null is rejected here so that callers get an argument error rather than a failure inside
        // the string replacements.
        if (text == null) throw new ArgumentNullException(nameof(text));

        // 'Kitchen Floor 1 %', -> 'Kitchen Floor 1 %%'
        // 'Kitchen_Floor 1 %', -> 'Kitchen__Floor 1 %%'
        // 'Kitchen''_Floor 1 %' -> 'Kitchen''''__Floor 1 %%'
        return QueryLanguage
            .EscapeStringContent(text)
            .Replace("%", "%%")
            .Replace("_", "__");
    }

    /// <summary>
    /// Escapes a text for use as a string literal in query.
    /// </summary>
    public static string EscapeStringContent(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));

        // Doubling the quote keeps it inside the literal, e.g. it's becomes it''s.
        return text.Replace("'", "''");
    }

    /// <summary>
    /// Escapes and quotes a string.
    /// </summary>
    public static string FormatLiteralString(string str)
    {
        // A null string throws from EscapeStringContent. The result is O'Neil -> 'O''Neil'.
        var content = EscapeStringContent(str);
        // The extra 2 characters of capacity are for the opening and closing quote.
        var builder = new StringBuilder(content.Length + 2);

        builder.Append('\'');
        builder.Append(content);
        builder.Append('\'');

        return builder.ToString();
    }

    /// <summary>
    /// Determines whether a property name has correct syntax.
    /// </summary>
    public static bool IsValidPropertyName(string propertyName)
    {
        // Reserved words of both keyword lists are rejected in any letter case.
        if (FlareTokenizer.Keywords.Any(k => k.Text.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) ||
            FlareTokenizer.SqlKeywords.Any(k => k.Text.Equals(propertyName, StringComparison.OrdinalIgnoreCase)))
        {
            // Keyword.
            return false;
        }

        // This check is needed because IsValidTrailingIdentifier returns true for an empty string.
        if (propertyName.Length == 0)
        {
            return false;
        }

        if (char.IsDigit(propertyName[0]))
        {
            return false;
        }

        if (!IsValidTrailingIdentifier(propertyName))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Determines whether an identifier has correct syntax, not accounting for initial digit.
    /// </summary>
    public static bool IsValidTrailingIdentifier(string trailingIdentifier)
    {
        // Letters and digits are checked by Unicode category, so non-ASCII letters are accepted.
        // An empty string passes.
        return trailingIdentifier.All(ch => char.IsLetter(ch) || char.IsDigit(ch) || ch == '_');
    }

    /// <summary>
    /// Determines whether an aggregation should enable multirow mode.
    /// </summary>
    public static bool IsMultirowAggregation(string aggregation) =>
        ExpressionLanguage.IsSameOperator(aggregation, QueryLanguage.SqlRuntimeOpAggDistinctIgnoreCase) ||
        ExpressionLanguage.IsSameOperator(aggregation, QueryLanguage.SqlOpAggDistinct) ||
        ExpressionLanguage.IsSameOperator(aggregation, QueryLanguage.SqlOpAggTop) ||
        ExpressionLanguage.IsSameOperator(aggregation, QueryLanguage.SqlOpAggBottom);

    /// <summary>
    /// Determines whether an aggregation requires numeric values.
    /// </summary>
    public static bool IsNumericAggregation(string operation)
    {
        return
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggCount) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlRuntimeOpAggCountDistinct) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggSum) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggMin) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggMax) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggMean) ||
            ExpressionLanguage.IsSameOperator(operation, QueryLanguage.SqlOpAggPercentile);
    }

    /// <summary>
    /// Formats a constant as literals.
    /// </summary>
    public static string FormatLiteral(object value)
    {
        // Arrays and dictionaries recurse, so nested values use the same rules. A type that
        // matches no case throws.
        switch (value)
        {
            case null:
                return "null";
            case true:
                return "true";
            case false:
                return "false";
            case string stringValue:
                return FormatLiteralString(stringValue);
            case object[] arrayValue:
                return $"[{string.Join(",", arrayValue.Select(FormatLiteral))}]";
            case IDictionary<string, object> objectValue:
                // Keys are always quoted, e.g. {a: 1} becomes {'a':1}.
                return $"{{{string.Join(",", objectValue.Select(kv => $"{FormatLiteralString(kv.Key)}:{FormatLiteral(kv.Value)}"))}}}";
            case IFormattable formattableValue:
                // Invariant culture keeps the output the same on every machine, e.g. 1.5 never
                // becomes 1,5.
                return formattableValue.ToString(null, CultureInfo.InvariantCulture);
            default:
                throw new InvalidOperationException($"Unexpected constant value {value}.");
        }
    }
}
