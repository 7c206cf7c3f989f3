/*
 * The outcome of a query, in one of five shapes, each set by its own constructor: time series,
 * time slices, a plain rowset, variables, or errors with an optional suggestion. Properties that
 * belong to other shapes stay null, and Flatten tells the shapes apart this way. Every shape
 * except the error one carries execution statistics and a non-null Variables map.
 */
using System;
using System.Collections.Generic;
using Seq.Engine.Queries.Planner;

namespace Seq.Engine.Queries.Executor;

public class QueryResult
{
    /// <summary>
    /// Only the error constructor sets Errors, so this is true for error results alone.
    /// </summary>
    public bool HasErrors => Errors != null;

    public string[] Columns { get; }
    public Dictionary<int, ColumnMetadata> ColumnMetadata { get; }
    public object[][] Rowset { get; }
    public Timeseries[] Series { get; }
    public Time.Duration? Interval { get; }
    public TimeSlice[] Slices { get; }
    public ExecutionStatistics Statistics { get; }
    public string[] Errors { get; }
    public string? Suggestion { get; }

    /// <summary>
    /// One empty instance shared by every result built without variables; error results leave
    /// Variables null instead.
    /// </summary>
    static readonly IReadOnlyDictionary<string, object?> NoVariables =
        new Dictionary<string, object?>();

    public IReadOnlyDictionary<string, object?>? Variables { get; }

    public QueryResult(
        string[] columns,
        Dictionary<int, ColumnMetadata> columnMetadata,
        Timeseries[] series,
        ExecutionStatistics statistics,
        Time.Duration? interval)
    {
        Columns =       columns ??         throw new ArgumentNullException(nameof(columns));
        ColumnMetadata = columnMetadata ??  throw new ArgumentNullException(nameof(columnMetadata));
        Series =        series ??          throw new ArgumentNullException(nameof(series));
        Statistics =    statistics ??      throw new ArgumentNullException(nameof(statistics));
        Interval = interval;
        Variables = NoVariables;
    }

    public QueryResult(
        string[] columns,
        Dictionary<int, ColumnMetadata> columnMetadata,
        TimeSlice[] slices,
        ExecutionStatistics statistics,
        Time.Duration? interval)
    {
        Columns =       columns ??        throw new ArgumentNullException(nameof(columns));
        ColumnMetadata = columnMetadata ?? throw new ArgumentNullException(nameof(columnMetadata));
        Slices =        slices ??         throw new ArgumentNullException(nameof(slices));
        Statistics =    statistics ??     throw new ArgumentNullException(nameof(statistics));
        Interval = interval;
        Variables = NoVariables;
    }

    public QueryResult(
        string[] columns,
        Dictionary<int, ColumnMetadata> columnMetadata,
        object[][] rowset,
        ExecutionStatistics statistics)
    {
        Columns =       columns ??       throw new ArgumentNullException(nameof(columns));
        ColumnMetadata = columnMetadata ?? throw new ArgumentNullException(nameof(columnMetadata));
        Rowset =        rowset ??        throw new ArgumentNullException(nameof(rowset));
        Statistics =    statistics ??    throw new ArgumentNullException(nameof(statistics));
        Variables = NoVariables;
    }

    public QueryResult(
        IReadOnlyDictionary<string, object?> variables,
        ExecutionStatistics statistics)
    {
        // Columns and rowset are set to empty arrays, so Flatten on a variables result emits only
        // an empty header row.
        Columns = [];
        ColumnMetadata = [];
        Rowset = [];
        Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        Variables = variables ?? throw new ArgumentNullException(nameof(variables));
    }

    public QueryResult(string[] errors, string? suggestion = null)
    {
        ColumnMetadata = [];
        Errors = errors ?? throw new ArgumentNullException(nameof(errors));
        Suggestion = suggestion;
        Variables = null;
    }

    /// <summary>
    /// The result as a table: the column names first, then one row per result row. Time-sliced
    /// rows begin with their slice's start, and series rows then carry their group key.
    /// </summary>
    public void Flatten(Action<object?[]> row)
    {
        // A non-null Rowset marks the plain-rowset or variables shape. Its rows are emitted as
        // stored after the column names, with no time column.
        if (Rowset != null)
        {
            row(Columns);
            foreach (var r in Rowset)
                row(r);
            return;
        }

        // Otherwise the header gains a leading `time` column and each row is prefixed with its
        // slice start. Series rows also carry the key between the start and the values, e.g. key
        // [A] and row [3] give [start, A, 3].
        row(["time", .. Columns]);

        // A null Slices or Series counts as empty, so only the one that the constructor set
        // produces rows.
        foreach (var slice in Slices ?? [])
        foreach (var r in slice.Rowset)
            row([slice.SliceStartUtc, .. r]);

        foreach (var series in Series ?? [])
        foreach (var slice in series.Slices)
        foreach (var r in slice.Rowset)
            row([slice.SliceStartUtc, .. series.Key, .. r]);
    }
}
