/*
 * Migration 730 turns alerts stored on dashboard chart queries into standalone Alert documents. It
 * walks every dashboard, chart and query and reads any Alerts array from the query's extension
 * data. For each entry it builds an Alert from the entry's own fields, the query's measurements,
 * filter and grouping, and the signal expressions of dashboard, chart and query. Each alert's app
 * instance becomes one new notification channel. Grouping strings are parsed for a trailing ci
 * marker and an optional label.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Seq.Data.Dashboarding;
using Seq.Data.Dashboarding.Legacy;
using Seq.Data.Shared;
using Seq.Data.Signals.Expressions;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Metastore.Serialization;
using Serilog;

namespace Seq.Data.Alerting.Migrations
{
    [Migration(serial: 730, name: "Convert dashboard alerts to top-level alerts")]
    class DashboardAlertsToTopLevel : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var dashboards = session.LoadAll<Dashboard>();
            foreach (var dashboard in dashboards)
            {
                foreach (var chart in dashboard.Charts)
                {
                    foreach (var query in chart.Queries)
                    {
                        // Only a JSON array under the key Alerts is migrated; null extension data,
                        // a missing key or another token type skips the query.
                        if (query.ExtensionData?.TryGetValue("Alerts", out var value) == true && value is JArray array)
                        {
                            // The array is read with the document serializer into the legacy
                            // DashboardAlert shape.
                            var alerts = DocumentSerializer.Deserialize<List<DashboardAlert>>(array.CreateReader());
                            foreach (var alert in alerts)
                            {
                                Log.Information(
                                    "Migrating alert {AlertTitle} from chart ({OwnerId})/{DashboardTitle}/{ChartTitle} to a top-level alert",
                                    alert.Title,
                                    dashboard.OwnerId,
                                    dashboard.Title,
                                    chart.Title);

                                var channel = new NotificationChannel(
                                    NotificationChannel.NewId(),
                                    alert.NotificationAppInstanceId);
                                // Per-alert app setting overrides are copied onto the new channel
                                // one key at a time.
                                foreach (var (key, val) in alert.NotificationAppSettingOverrides)
                                    channel.NotificationAppSettingOverrides.Add(key, val);

                                // The dashboard, chart and query signal expressions are combined
                                // as an intersection into the alert's single signal expression.
                                var signalExpression = SignalExpression.FromIntersectedExpressions(
                                    dashboard.SignalExpression,
                                    chart.SignalExpression,
                                    query.SignalExpression);

                                // A blank title falls back to the dashboard title, a slash, then
                                // the chart title.
                                var title = string.IsNullOrWhiteSpace(alert.Title) ? dashboard.Title + '/' + chart.Title : alert.Title;
                                // Trims text and maps an empty result to null, so blank conditions
                                // and filters become null.
                                string? Normalize(string? s)
                                {
                                    var normalized = s?.Trim();
                                    if (normalized == "")
                                        return null;
                                    return normalized;
                                }

                                // A blank condition gets the placeholder text <no condition>;
                                // ownership and protection come from the dashboard, and the data
                                // source is fixed to Stream.
                                var migrated = new Alert(
                                    title,
                                    alert.MeasurementWindow,
                                    query.Measurements,
                                    Normalize(alert.Condition) ?? "<no condition>",
                                    DataSource.Stream,
                                    [])
                                {
                                    IsProtected = dashboard.IsProtected,
                                    OwnerId = dashboard.OwnerId,
                                    Description = $"Migrated from {dashboard.Title}/{chart.Title}.",
                                    SignalExpression = signalExpression,
                                    Where = Normalize(query.Where),
                                    NotificationLevel = alert.Level,
                                    NotificationChannels = { channel },
                                    SuppressionTime = alert.SuppressionTime
                                };

                                foreach (var groupBy in query.GroupBy)
                                {
                                    var groupingExpression = groupBy.Trim();
                                    var caseInsensitive = false;
                                    // A trailing " ci", in any letter case, marks case-insensitive
                                    // grouping, and [..^3] removes those three characters.
                                    // Example: "@Level ci" becomes "@Level" with caseInsensitive
                                    // true.
                                    if (groupingExpression.EndsWith(" ci", StringComparison.OrdinalIgnoreCase))
                                    {
                                        groupingExpression = groupingExpression[..^3];
                                        caseInsensitive = true;
                                    }

                                    // Splits on the case-sensitive separator " as ", trimming
                                    // parts and dropping empty ones. Example: "Source as Origin"
                                    // gives value "Source" and label "Origin"; any parts beyond
                                    // the second are ignored.
                                    var parts = groupingExpression.Split(" as ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                                    if (parts.Length < 2)
                                    {
                                        // No label was found, so the whole expression, minus any
                                        // ci marker, becomes the column.
                                        migrated.GroupBy.Add(new GroupingColumn(groupingExpression, caseInsensitive: caseInsensitive));
                                    }
                                    else
                                    {
                                        Log.Information("Assuming grouping expression {GroupBy} contains a label; splitting into value/label pair", groupBy);
                                        migrated.GroupBy.Add(new GroupingColumn(parts[0], parts[1], caseInsensitive));
                                    }
                                }

                                // Each migrated alert is created as a new document in the same
                                // session.
                                session.Create(migrated);
                            }
                        }
                    }
                }
            }
        }
    }
}
