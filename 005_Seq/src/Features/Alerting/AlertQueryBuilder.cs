using Seq.Data.Alerting;

namespace Seq.Features.Alerting;

/// <summary>
/// Builds the grouped query text that an alert evaluates.
/// </summary>
static class AlertQueryBuilder
{
    const int MaximumReturnedHitRows = 100;

    // Since this sort of query can both be generated in Seq and by the end-user, we use `UnsafeQueryBuilder` for both situations.
    public static string BuildAlertSqlQuery(Alert alert)
    {
        var builder = new UnsafeQueryBuilder();
        foreach (var select in alert.Select)
            builder.Select(select.Value, select.Label);

        builder.From(alert.DataSource);

        foreach (var join in alert.Joins)
            builder.Join(join.SetFunctionCall, join.Alias);

        if (!string.IsNullOrEmpty(alert.Where))
            builder.Where(alert.Where);

        // The time grouping is added before the alert's own groupings, so it is always the first
        // group by column.
        builder.GroupBy(alert.TimeGrouping);
        foreach (var group in alert.GroupBy)
            builder.GroupBy(group.Value, group.Label, group.IsCaseInsensitive);

        // Having is added even when empty; a null value throws ArgumentNullException.
        builder.Having(alert.Having);

        // At most 100 hit rows come back per evaluation.
        builder.Limit = MaximumReturnedHitRows;

        return builder.Build();
    }
}
