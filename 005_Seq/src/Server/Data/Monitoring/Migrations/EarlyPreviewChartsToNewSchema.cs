/*
 * Migration 401 rewrites each document enumerated under the "dashboard-" prefix into the newer
 * chart layout, then stores it back whether or not anything changed. Within each chart, the
 * "Measurements" array is renamed "Queries". Within each of its entries, the id prefix changes,
 * "DisplayStyles" becomes "DisplayStyle" with "TraceType" renamed "Type", and the "Select" strings
 * become a "Measurements" array of Value/Label objects.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Monitoring.Migrations
{
    [Migration(401, "Check for early preview chart format and update")]
    class EarlyPreviewChartsToNewSchema : IMigration
    {
        public void Apply(DocumentSession session)
        {
            foreach (var dash in session.Enumerate<JObject>("dashboard-"))
            {
                if (dash.Value.TryGetValue("Charts", out var chartsEl))
                {
                    foreach (JObject chart in chartsEl)
                    {
                        if (chart.TryGetValue("Measurements", out var measurementsEl))
                        {
                            foreach (JObject measurement in measurementsEl)
                            {
                                // Every "measurement-" occurrence in the id is replaced, so
                                // "measurement-7" becomes "chartquery-7".
                                measurement["Id"] = ((string) measurement["Id"]).Replace("measurement-", "chartquery-");

                                if (measurement.TryGetValue("DisplayStyles", out var displayStyles))
                                {
                                    // The same style object is edited in place and then
                                    // re-attached under the singular key.
                                    var displayStylesObj = (JObject) displayStyles;
                                    displayStylesObj["Type"] = displayStylesObj["TraceType"];
                                    displayStylesObj.Remove("TraceType");
                                    measurement.Remove("DisplayStyles");
                                    measurement["DisplayStyle"] = displayStyles;
                                }

                                if (measurement.TryGetValue("Select", out var select))
                                {
                                    // The best effort conversions here are "as good as we can do" - hopefully there
                                    // aren't too many people affected by this so much as to make this too burdensome
                                    // to support... Expression format previously offered optional casts, which in
                                    // real life typically resulted in cast(timestamp, 'Utc')... we'll just clobber
                                    // those casts on the floor.
                                    var newMeasurements = select.Select((s, i) =>
                                    {
                                        // Only the first two split parts are used. For example,
                                        // "count(*) as Total" gives Value "count(*)" and Label
                                        // "Total", while "mean(Elapsed)" at index 2 gives Label
                                        // "col2". An empty string yields no parts, which gives
                                        // Value "count(*)" and Label "count". Mixed case such as "
                                        // As " is not split.
                                        var exprAndLabel = ((string) s).Split(new[]{" as ", " AS "}, System.StringSplitOptions.RemoveEmptyEntries);
                                        var expression = exprAndLabel.Any() ? exprAndLabel[0] : "count(*)";
                                        var label      = exprAndLabel.Count() > 1  ? exprAndLabel[1] : (expression == "count(*)" ? "count" : $"col{i}");
                                        return (object) new JObject(new JProperty("Value", expression), new JProperty("Label", label));
                                    }).ToArray();

                                    measurement.Remove("Select");
                                    measurement["Measurements"] = new JArray(newMeasurements);
                                }
                            }

                            // The entries array, already changed in place above, moves from
                            // "Measurements" to "Queries".
                            chart.Remove("Measurements");
                            chart["Queries"] = measurementsEl;
                        }
                    }
                }

                // Dashboards without "Charts" are also written back, unchanged.
                session.Store(dash.Key, dash.Value);
            }
        }
    }
}
