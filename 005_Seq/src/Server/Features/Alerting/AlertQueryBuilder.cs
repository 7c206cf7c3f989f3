/*
 * Turns an alert definition into the query run on each check: its selected columns over the stream
 * and its optional where clause. Results are grouped by time interval and then by the alert's
 * groupings, filtered by its having condition and capped at 100 rows.
 */
using Seq.Data.Alerting;

namespace Seq.Server.Features.Alerting;

static class AlertQueryBuilder
{
    const int MaximumReturnedHitRows = 100;

    public static string BuildAlertSqlQuery(Alert alert)
    {
        var builder = new UnsafeQueryBuilder();

        foreach (var select in alert.Select)
            builder.Select(select.Value, select.Label);

        builder.FromStream = true;

        if (!string.IsNullOrEmpty(alert.Where))
            builder.Where(alert.Where);

        builder.GroupBy(alert.TimeGrouping);
        foreach (var group in alert.GroupBy)
            builder.GroupBy(group.Value, group.Label, group.IsCaseInsensitive);

        builder.Having(alert.Having);

        builder.Limit = MaximumReturnedHitRows;

        return builder.Build();
    }
}
