using System;
using System.Collections.Generic;

namespace Flare.Queries;

public static partial class QueryLanguage
{
    /// <summary>
    /// Name of the aggregation operator "sum".
    /// </summary>
    public const string SqlOpAggSum = "sum";

    /// <summary>
    /// Name of the aggregation operator "count".
    /// </summary>
    public const string SqlOpAggCount = "count";

    /// <summary>
    /// Name of the aggregation operator "min".
    /// </summary>
    public const string SqlOpAggMin = "min";

    /// <summary>
    /// Name of the aggregation operator "max".
    /// </summary>
    public const string SqlOpAggMax = "max";

    /// <summary>
    /// Name of the aggregation operator "mean".
    /// </summary>
    public const string SqlOpAggMean = "mean";

    /// <summary>
    /// Name of the aggregation operator "percentile".
    /// </summary>
    public const string SqlOpAggPercentile = "percentile";

    /// <summary>
    /// Name of the aggregation operator "distinct".
    /// </summary>
    public const string SqlOpAggDistinct = "distinct";

    /// <summary>
    /// Name of the aggregation operator "top".
    /// </summary>
    public const string SqlOpAggTop = "top";

    /// <summary>
    /// Name of the aggregation operator "bottom".
    /// </summary>
    public const string SqlOpAggBottom = "bottom";

    /// <summary>
    /// Name of the aggregation operator "first".
    /// </summary>
    public const string SqlOpAggFirst = "first";

    /// <summary>
    /// Name of the aggregation operator "last".
    /// </summary>
    public const string SqlOpAggLast = "last";

    /// <summary>
    /// Name of the aggregation operator "any".
    /// </summary>
    public const string SqlOpAggAny = "any";

    /// <summary>
    /// Name of the aggregation operator "all".
    /// </summary>
    public const string SqlOpAggAll = "all";

    /// <summary>
    /// Name of the aggregation operator "interval".
    /// </summary>
    public const string SqlOpAggInterval = "interval";

    /// <summary>
    /// Name of the aggregation operator "names".
    /// </summary>
    public const string DeprecatedSqlOpAggNames = "names";

    /// <summary>
    /// Name of the (not publically supported) aggregation operator "count_distinct".
    /// </summary>
    public const string SqlRuntimeOpAggCountDistinct = "count_distinct";

    /// <summary>
    /// Name of the (not publically supported) aggregation operator "distinct_ignore_case".
    /// </summary>
    public const string SqlRuntimeOpAggDistinctIgnoreCase = "distinct_ignore_case";

    /// <summary>
    /// Name of the (not publically supported) aggregation operator "count_distinct_ignore_case".
    /// </summary>
    public const string SqlRuntimeOpAggCountDistinctIgnoreCase = "count_distinct_ignore_case";

    /// <summary>
    /// Set of known aggregate operator names.
    /// </summary>
    public static HashSet<string> AggregateOperators { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        QueryLanguage.SqlOpAggSum, QueryLanguage.SqlOpAggCount, QueryLanguage.SqlOpAggMin,
        QueryLanguage.SqlOpAggMax, QueryLanguage.SqlOpAggMean, QueryLanguage.SqlOpAggPercentile,
        QueryLanguage.SqlOpAggDistinct, QueryLanguage.SqlOpAggTop, QueryLanguage.SqlOpAggBottom,
        QueryLanguage.SqlOpAggFirst, QueryLanguage.SqlOpAggLast, QueryLanguage.DeprecatedSqlOpAggNames,
        QueryLanguage.SqlOpAggAny, QueryLanguage.SqlOpAggAll, QueryLanguage.SqlOpAggInterval
    };
    
    /// <summary>
    /// Set of aggregate operator names that require a numerical parameter.
    /// </summary>
    public static HashSet<string> NumericArgOperators { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        QueryLanguage.SqlOpAggPercentile, QueryLanguage.SqlOpAggTop, QueryLanguage.SqlOpAggBottom
    };

    /// <summary>
    /// Set of aggregate operator names that do not require GROUP BY.
    /// </summary>
    public static HashSet<string> Standalone { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        QueryLanguage.SqlOpAggDistinct, QueryLanguage.SqlOpAggTop, QueryLanguage.SqlOpAggBottom,
        QueryLanguage.DeprecatedSqlOpAggNames
    };
}
