using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Executor;
using Seq.Features.Filtering;

namespace Seq.Features.Alerting;

/// <summary>
/// Rebuilds, from an alert's hit rows, the filter or query that finds the events behind those hits.
/// The groupings are in the same column order as the values in each result row.
/// </summary>
class ContributingEventQueryTemplate
{
    readonly string _where;
    readonly TimeSpan _timeGrouping;
    readonly IReadOnlyList<GroupingColumn> _groupings;

    public ContributingEventQueryTemplate(
        string where,
        TimeSpan timeGrouping,
        IEnumerable<GroupingColumn> groupings)
    {
        _where = where;
        _timeGrouping = timeGrouping;
        _groupings = groupings.ToList();
    }

    public string GetContributingEventsFilter(IEnumerable<TimeSlice> resultSlices)
    {
        // Builds a filter expression (single query string) that selects exactly the events that
        // contributed to the hit rows we returned from the preview query.
        //
        // For each timeslice in resultSlices, we rebuild a constraint from that
        // slice's Rowset:
        //   (@Timestamp >= DateTime('<start.o>') and @Timestamp < DateTime('<end.o>') and <groupings...>)
        // joined with `or`, then AND'd with the alert's own where clause.

        var builder = new CombinedFilterBuilder();
        builder.Intersect(_where);
        var sliceClauses = SliceClauses(resultSlices);
        // When no slice has rows, only the alert's where clause is applied, with no time bound.
        if (sliceClauses.Any())
            builder.Intersect(string.Join(" or ", sliceClauses));
        var filterExpression = builder.Build();
        return SeqExpressionFormatter.Format(filterExpression);
    }

    public string GetContributingEventsQuery(IEnumerable<TimeSlice> resultSlices, uint? limit)
    {
        // Builds a (query) select against `stream` that returns the events that contributed to the hit rows we returned from the
        // preview query.
        //
        // See `GetContributingEventsFilter()` for the full explanation of how per-timeslice grouping
        // rowsets are reconstructed into a filter expression.

        var builder = new UnsafeQueryBuilder();

        // The fixed columns come first, then one column per grouping in grouping order.
        builder.Select("@Id", "id");
        builder.Select("ToIsoString(@Timestamp)", "timestamp");
        builder.Select("@Message", "message");

        for (var i = 0; i < _groupings.Count; i++)
        {
            var column = _groupings[i];
            builder.Select(column.Value, GroupingLabel(column, i));
        }

        builder.From(DataSource.Stream);
        if (!string.IsNullOrEmpty(_where))
            builder.Where(_where);

        var sliceClauses = SliceClauses(resultSlices);
        // Both Where calls are intersected by Build, so the slice clauses narrow the alert's where
        // clause.
        if (sliceClauses.Any())
            builder.Where(string.Join(" or ", sliceClauses));

        if (limit != null)
            builder.Limit = (int)(uint)limit;

        return builder.Build();
    }

    /// <summary>
    /// Emits one clause per slice with rows: a half-open range [slice start, start + grouping) AND
    /// any row's group values, with rows joined by "or". Slices with empty rowsets are skipped.
    /// </summary>
    List<string> SliceClauses(IEnumerable<TimeSlice> resultSlices)
    {
        var sliceClauses = new List<string>();
        foreach (var slice in resultSlices)
        {
            var rowset = slice.Rowset;
            if (rowset.Length == 0)
                continue;

            // The "o" round-trip format keeps full tick precision and the UTC kind, so the bounds
            // match slice edges exactly.
            var sliceStart = QueryLanguage.FormatLiteralString(slice.SliceStartUtc.ToString("o"));
            var sliceEnd = QueryLanguage.FormatLiteralString((slice.SliceStartUtc + _timeGrouping).ToString("o"));

            var matchingGroupsClause = new CombinedFilterBuilder();
            matchingGroupsClause.Intersect(
                $"@Timestamp >= DateTime({sliceStart})");
            matchingGroupsClause.Intersect(
                $"@Timestamp < DateTime({sliceEnd})");

            var matchingGroups = new List<string>();
            foreach (var row in rowset)
            {
                var matchingGroupsInTimeSlice = new CombinedFilterBuilder();
                for (var i = 0; i < _groupings.Count; i++)
                {
                    // Each row needs at least one value per grouping; a shorter row throws
                    // ArgumentException.
                    if (row.Length <= i)
                        throw new ArgumentException("Result rowset does not include all grouping columns.");

                    var value = row[i];

                    // A case-insensitive grouping is matched with "ci", so values that differ only
                    // in case still match.
                    var ci = _groupings[i].IsCaseInsensitive ? " ci" : "";
                    matchingGroupsInTimeSlice.Intersect($"{_groupings[i].Value} = {QueryLanguage.FormatLiteral(value)}{ci}");
                }

                var conditions = matchingGroupsInTimeSlice.Build();
                // With no grouping columns nothing is intersected. A null result is dropped, so
                // the slice is bounded by time only.
                if (conditions != null)
                    matchingGroups.Add(SeqExpressionFormatter.Format(conditions));
            }

            if (matchingGroups.Any())
                matchingGroupsClause.Intersect(string.Join(" or ", matchingGroups));

            sliceClauses.Add(
                SeqExpressionFormatter.Format(
                    matchingGroupsClause.Build()));
        }

        return sliceClauses;
    }

    /// <summary>
    /// Unlabeled groupings are numbered from 1, for example group1 or group2.
    /// </summary>
    string GroupingLabel(GroupingColumn column, int i) => column.Label ?? $"group{i + 1}";
}
