/*
 * Migration that rewrites stored dashboards from an early chart format, working on raw JSON. Each
 * chart's "Measurements" array becomes "Queries", and in each entry the id prefix, the display
 * style and the select list are converted to the new shape. Every dashboard under the "dashboard-"
 * prefix is stored back, changed or not.
 */
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;
using Serilog;
using System.Linq;

namespace Seq.Server.Data.Documents.Monitoring.Migrations
{
    [Migration(401, "Check for early preview chart format and update")]
    public class EarlyPreviewChartsToNewSchema : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var dashboardPair in session.Enumerate<JObject>("dashboard-"))
            {
                JToken charts;
                if (dashboardPair.Value.TryGetValue("Charts", out charts))
                {
                    foreach (JObject chart in charts)
                    {
                        JToken measurements;
                        if (chart.TryGetValue("Measurements", out measurements))
                        {
                            foreach (JObject queryDocument in measurements)
                            {
                                // Example: "measurement-7" becomes "chartquery-7"; Replace changes
                                // every occurrence in the id.
                                queryDocument["Id"] = ((string) queryDocument["Id"]).Replace("measurement-", "chartquery-");
                                JToken displayStyles;
                                if (queryDocument.TryGetValue("DisplayStyles", out displayStyles))
                                {
                                    // The old "DisplayStyles" object is renamed to "DisplayStyle",
                                    // and its "TraceType" key is renamed to "Type".
                                    var displayStyleObject = (JObject) displayStyles;
                                    displayStyleObject["Type"] = displayStyleObject["TraceType"];
                                    displayStyleObject.Remove("TraceType");
                                    queryDocument.Remove("DisplayStyles");
                                    queryDocument["DisplayStyle"] = displayStyles;
                                }

                                JToken select;
                                if (queryDocument.TryGetValue("Select", out select))
                                {
                                    var measurementsArray = select.Select((s, i) =>
                                    {
                                        // Splits only on " as " or " AS ". Because of
                                        // RemoveEmptyEntries, an empty string yields no parts and
                                        // falls back to count(*).
                                        var parts = ((string) s).Split(new[] {" as ", " AS "}, System.StringSplitOptions.RemoveEmptyEntries);
                                        var selectStatement = parts.Length != 0 ? parts[0] : "count(*)";
                                        // Example: "avg(Elapsed) as avg" gives Value avg(Elapsed)
                                        // with Label avg; "max(x)" at index 2 gives Label col2;
                                        // "count(*)" gives Label count.
                                        var label = parts.Length > 1
                                            ? parts[1]
                                            : (selectStatement == "count(*)" ? "count" : $"col{i}");

                                        return (object) new JObject(
                                            new JProperty("Value", selectStatement),
                                            new JProperty("Label", label));
                                    }).ToArray();

                                    queryDocument.Remove("Select");
                                    queryDocument["Measurements"] = new JArray(measurementsArray);
                                }
                            }

                            // The old chart-level array, which now holds converted queries, moves
                            // under "Queries"; each query's own "Measurements" is its new select
                            // list.
                            chart.Remove("Measurements");
                            chart["Queries"] = measurements;
                        }
                    }
                }

                // Stored under its original key, so the dashboard keeps its id.
                session.Store(dashboardPair.Key, dashboardPair.Value);
            }
        }
    }
}
