/*
 * Migration that builds a shared dashboard named Overview with four charts. Each chart holds one
 * query with a single measurement labelled count. Every chart and query takes its id from the
 * session's NewId before it is added. Display styles are set on the instances already placed in
 * the collections. The finished dashboard is stored with one Create call.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Domain;

namespace Seq.Server.Data.Monitoring.Migrations
{
    [Migration(507, "Create the shared overview dashboard")]
    class CreateDefaultSharedDashboard : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var dashboard = new Dashboard("Overview");

            var chart1 = new Chart(session.NewId<Chart>(), "All Events");
            dashboard.Charts.Add(chart1);
            // Chart widths alternate 8 and 4 across the four charts.
            chart1.DisplayStyle.WidthColumns = 8;

            var query1 = new ChartQuery(session.NewId<ChartQuery>());
            chart1.Queries.Add(query1);
            query1.Measurements.Add(new Measurement("count(*)", "count"));
            // Turns markers off, overriding their true default, and fills the area down to zero.
            query1.DisplayStyle.LineShowMarkers = false;
            query1.DisplayStyle.LineFillToZeroY = true;

            var chart2 = new Chart(session.NewId<Chart>(), "Count by Level");
            dashboard.Charts.Add(chart2);
            chart2.DisplayStyle.WidthColumns = 4;

            var query2 = new ChartQuery(session.NewId<ChartQuery>());
            chart2.Queries.Add(query2);
            query2.Measurements.Add(new Measurement("count(*)", "count"));
            // Grouping by @Level yields one count per level, shown as pie slices.
            query2.GroupBy.Add("@Level");
            query2.DisplayStyle.Type = MeasurementDisplayType.Pie;

            var chart3 = new Chart(session.NewId<Chart>(), "Errors and Exceptions");
            dashboard.Charts.Add(chart3);
            chart3.DisplayStyle.WidthColumns = 8;

            var query3 = new ChartQuery(session.NewId<ChartQuery>());
            chart3.Queries.Add(query3);
            query3.Measurements.Add(new Measurement("count(*)", "count"));
            // Matches events that carry an exception, or whose level is one of the listed
            // spellings of fatal, critical, alert, emergency, panic or error, including short
            // forms such as 'ftl' and 'err'.
            query3.Where = "@Exception is not null or @Level in ['f', 'fa', 'fat', 'ftl', 'fata', 'fatl', 'fatal', 'c', 'cr', 'cri', 'crt', 'crit', 'critical', 'alert', 'emerg', 'panic', 'e', 'er', 'err', 'eror', 'erro', 'error'] ci";
            query3.DisplayStyle.Type = MeasurementDisplayType.Bar;
            query3.DisplayStyle.BarOverlaySum = true;
            query3.DisplayStyle.Palette = MeasurementDisplayPalette.Reds;

            var chart4 = new Chart(session.NewId<Chart>(), "Distinct Event Types");
            dashboard.Charts.Add(chart4);
            chart4.DisplayStyle.WidthColumns = 4;

            var query4 = new ChartQuery(session.NewId<ChartQuery>());
            chart4.Queries.Add(query4);
            // Counts distinct @EventType values and shows the result as a single value.
            query4.Measurements.Add(new Measurement("count(distinct(@EventType))", "count"));
            query4.DisplayStyle.Type = MeasurementDisplayType.Value;

            // Runs only after every chart and query has been attached to the dashboard.
            session.Create(dashboard);
        }
    }
}
