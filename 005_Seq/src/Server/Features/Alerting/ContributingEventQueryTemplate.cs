/*
 * Builds a follow-up query that fetches the events behind an alert's matching groups, for channels
 * that include contributing events. It keeps the alert's where clause and grouping expressions.
 * Each time slice that returned rows becomes a condition limiting timestamps to that slice's
 * interval and grouping values to those of one of its rows. Slice conditions are joined with or,
 * and an optional row limit caps the result.
 */
using Seq.Data.Shared;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Queries;
using Seq.Server.Features.Filtering;
using Seq.Engine.Expressions.Formatting;

namespace Seq.Server.Features.Alerting;

class ContributingEventQueryTemplate
{
    readonly string? _where;
    readonly TimeSpan _timeGrouping;
    readonly IReadOnlyList<GroupingColumn> _groupings;

    public ContributingEventQueryTemplate(string? where, TimeSpan timeGrouping, IEnumerable<GroupingColumn> groupings)
    {
        _where = where;
        _timeGrouping = timeGrouping;
        _groupings = groupings.ToList();
    }

    /// <summary>
    /// Rows are read positionally: column i of each result row is taken as the value of grouping i.
    /// </summary>
    public string GetContributingEventsQuery(IEnumerable<TimeSlice> resultSlices, uint? limit)
    {
        var builder = new UnsafeQueryBuilder();

        builder.Select("@Id", "id");
        builder.Select("ToIsoString(@Timestamp)", "timestamp");
        builder.Select("@Message", "message");

        var columnNames = new List<string>();
        for (var i = 0; i < _groupings.Count; ++i)
        {
            var g = _groupings[i];
            // Unlabelled groupings are named group1, group2, and so on, so each selected
            // grouping has a column name.
            var columnName = g.Label ?? $"group{i+1}";
            columnNames.Add(columnName);
            builder.Select(g.Value, columnName);
        }

        builder.FromStream = true;

        if (!string.IsNullOrEmpty(_where))
            builder.Where(_where);

        var subQueries = new List<string>();

        foreach (var slice in resultSlices)
        {
            var resultSlice = slice.Rowset;
            if (resultSlice.Length == 0)
                continue;

            // Slice bounds use the round-trip "o" format inside DateTime(...), giving a half-open
            // interval: a slice at 10:00 with five-minute grouping matches 10:00 up to but not
            // including 10:05.
            var sliceStartExpression = QueryLanguage.FormatLiteralString(slice.SliceStartUtc.ToString("o"));

            var sliceEnd = slice.SliceStartUtc + _timeGrouping;
            var sliceEndExpression = QueryLanguage.FormatLiteralString(sliceEnd.ToString("o"));

            var sliceFilterBuilder = new CombinedFilterBuilder();
            sliceFilterBuilder.Intersect("@Timestamp >= DateTime(" + sliceStartExpression + ")");
            sliceFilterBuilder.Intersect("@Timestamp < DateTime(" + sliceEndExpression + ")");

            var resultColumnSubQueries = new List<string>();

            foreach (var resultRow in resultSlice)
            {
                var resultColumnFilter = new CombinedFilterBuilder();

                for (var i = 0; i < _groupings.Count; ++i)
                {
                    // A row with fewer columns than there are groupings can't be matched, so it
                    // fails the whole query build.
                    if (resultRow.Length <= i)
                        throw new ArgumentException("Result rowset does not include all grouping columns.");

                    var columnValue = resultRow[i];
                    var columnExpression = "(" + _groupings[i].Value + ")";

                    // Case-insensitive groupings get the ci modifier, so the equality matches
                    // values differing only in case.
                    var ci = _groupings[i].IsCaseInsensitive ? " ci" : "";

                    resultColumnFilter
                        .Intersect(columnExpression + " = " + QueryLanguage.FormatLiteral(columnValue) + ci);
                }

                var resultColumnExpression = resultColumnFilter.Build();
                // When Build returns null, this row adds no condition, and the slice may end up
                // limited by time alone.
                if (resultColumnExpression != null)
                    resultColumnSubQueries.Add(SeqExpressionFormatter.Format(resultColumnExpression, strictness: false));
            }

            if (resultColumnSubQueries.Any())
                sliceFilterBuilder.Intersect(string.Join(" or ", resultColumnSubQueries));

            subQueries.Add(SeqExpressionFormatter.Format(sliceFilterBuilder.Build(), strictness: false));
        }

        if (subQueries.Any())
            builder.Where(string.Join(" or ", subQueries));

        // A null limit leaves the query without a row limit.
        if (limit != null)
            builder.Limit = (int)limit;

        return builder.Build();
    }
}
