/*
 * Names the aggregate operators of the query language and groups them into case-insensitive sets.
 * It also provides helpers that escape text for quoted literals and LIKE patterns, and that check
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Queries
{
    public static class SqlLanguage
    {
        public const string SqlOpAggSum = "sum";
        public const string SqlOpAggCount = "count";
        public const string SqlOpAggMin = "min";
        public const string SqlOpAggMax = "max";
        public const string SqlOpAggMean = "mean";
        public const string SqlOpAggPercentile = "percentile";
        public const string SqlOpAggDistinct = "distinct";
        public const string SqlOpAggTop = "top";
        public const string SqlOpAggBottom = "bottom";
        public const string SqlOpAggFirst = "first";
        public const string SqlOpAggLast = "last";
        public const string SqlOpAggNames = "names";
        public const string SqlOpAggAny = "any";
        public const string SqlOpAggAll = "all";
        /// <summary>
        /// This name is not in AggregateOperators, so a lookup in that set does not accept it.
        /// </summary>
        public const string SqlRuntimeOpAggCountDistinct = "count_distinct";
        /// <summary>
        /// Quotes are doubled first, then percent signs and underscores. For example, a_b%' becomes
        /// a_b%'' after the quote step, then a_b%%'', then a__b%%''. Null input throws.
        /// </summary>
        public static string EscapeLikeExpressionContent(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            return EscapeStringContent(text).Replace("%", "%%").Replace("_", "__");
        }
        public static string EscapeStringContent(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the escaped content in single quotes, so it's becomes 'it''s'.
        /// </summary>
        public static string EscapeString(string str) => "'" + EscapeStringContent(str) + "'";

        /// <summary>
        /// The name must be non-empty, must not start with a digit, and may contain only letters,
        /// digits and underscores. So _a1 passes and 1a fails. A null name is not checked and fails
        /// when Length is read.
        /// </summary>
        public static bool IsValidPropertyName(string propertyName)
        {
            return propertyName.Length > 0 &&
                   char.IsDigit(propertyName[0]) == false &&
                   propertyName.All(ch => char.IsLetter(ch) || char.IsDigit(ch) || ch == '_');
        }
        public static HashSet<string> AggregateOperators { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SqlOpAggSum,
            SqlOpAggCount,
            SqlOpAggMin,
            SqlOpAggMax,
            SqlOpAggMean,
            SqlOpAggPercentile,
            SqlOpAggDistinct,
            SqlOpAggTop,
            SqlOpAggBottom,
            SqlOpAggFirst,
            SqlOpAggLast,
            SqlOpAggNames,
            SqlOpAggAny,
            SqlOpAggAll
        };

        /// <summary>
        /// This is a subset of AggregateOperators. It compares case-insensitively, so TOP matches.
        /// </summary>
        public static HashSet<string> NumericArgOperators { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SqlOpAggPercentile,
            SqlOpAggTop,
            SqlOpAggBottom
        };

        public static HashSet<string> Standalone { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { 
            SqlOpAggDistinct,
            SqlOpAggTop,
            SqlOpAggBottom,
            SqlOpAggNames
        };

    }
}
