/*
 * Holds the aggregate operator names of the query language, grouped into case-insensitive sets,
 * plus helpers for quoting text in query strings and checking property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seq.Storage.Queries
{
	public static class SqlLanguage
	{
		public const string
			SqlOpAggSum = "sum",
			SqlOpAggCount = "count",
			SqlOpAggMin = "min",
			SqlOpAggMax = "max",
			SqlOpAggMean = "mean",
			SqlOpAggPercentile = "percentile",
			SqlOpAggDistinct = "distinct",
			SqlOpAggTop = "top",
			SqlOpAggBottom = "bottom",
			SqlOpAggFirst = "first",
			SqlOpAggLast = "last",
			SqlOpAggNames = "names",
			SqlOpAggAny = "any",
			SqlOpAggAll = "all";

		/// <summary>
		/// Case-insensitive, so "COUNT" and "count" are both recognised.
		/// </summary>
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
		/// Aggregates in this set take a numeric argument.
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

		/// <summary>
		/// Quotes are doubled first, then % and _ are doubled. For example, "it's 50%" becomes
		/// "it''s 50%%".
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
		/// Wraps the escaped content in single quotes: O'Neil becomes 'O''Neil'.
		/// </summary>
		public static string EscapeString(string str)
		{
			return "'" + EscapeStringContent(str) + "'";
		}

		/// <summary>
		/// A name must be non-empty, must not start with a digit, and may contain only letters,
		/// digits and underscores. For example, "_x1" passes, while "1x" and "a-b" fail.
		/// char.IsLetter and char.IsDigit accept Unicode letters and digits, not just ASCII.
		/// </summary>
		public static bool IsValidPropertyName(string propertyName)
		{
			return propertyName.Length != 0 &&
				!char.IsDigit(propertyName[0]) &&
				propertyName.All(ch => char.IsLetter(ch) || char.IsDigit(ch) || ch == '_');
		}
	}
}
