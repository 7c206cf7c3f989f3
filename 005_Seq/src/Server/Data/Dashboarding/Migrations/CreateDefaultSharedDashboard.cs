/*
 * Migration 507 builds a dashboard named Overview with four charts, each holding one query: a
 * count of all events, a pie of counts grouped by @Level, a red bar chart of errors and
 * exceptions, and a single value counting distinct @EventType. Each chart and query gets its id
 * from session.NewId. The dashboard is written once, by session.Create, after all four charts are
 * attached.
 */
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Dashboarding.Migrations;

[Migration(507, "Create the shared overview dashboard")]
class CreateDefaultSharedDashboard : IMigration
{
    public void Apply(DocumentSession session)
    {
        var dashboard = new Dashboard("Overview");

        var overviewChart = new Chart(session.NewId<Chart>(), "All Events");
        dashboard.Charts.Add(overviewChart);

        // Widths go 8 then 4, so each pair sums to 12: All Events with Count by Level, then Errors
        // and Exceptions with Distinct Event Types.
        overviewChart.DisplayStyle.WidthColumns = 8;
        
        var overviewQuery = new ChartQuery(session.NewId<ChartQuery>());
        overviewChart.Queries.Add(overviewQuery);
        overviewQuery.Measurements.Add(new Column("count(*)", "count"));
        // These two lines reverse both line defaults of MeasurementDisplayStyle: markers go off
        // and fill to zero goes on.
        overviewQuery.DisplayStyle.LineShowMarkers = false;
        overviewQuery.DisplayStyle.LineFillToZeroY = true;

        var byLevelChart = new Chart(session.NewId<Chart>(), "Count by Level");
        dashboard.Charts.Add(byLevelChart);

        byLevelChart.DisplayStyle.WidthColumns = 4;
        
        var byLevelQuery = new ChartQuery(session.NewId<ChartQuery>());
        byLevelChart.Queries.Add(byLevelQuery);
        byLevelQuery.Measurements.Add(new Column("count(*)", "count"));
        // Grouping by @Level gives one count per level, and each count becomes a pie slice.
        byLevelQuery.GroupBy.Add("@Level");
        byLevelQuery.DisplayStyle.Type = MeasurementDisplayType.Pie;

        var errorChart = new Chart(session.NewId<Chart>(), "Errors and Exceptions");
        dashboard.Charts.Add(errorChart);

        errorChart.DisplayStyle.WidthColumns = 8;
        
        var errorQuery = new ChartQuery(session.NewId<ChartQuery>());
        errorChart.Queries.Add(errorQuery);
        errorQuery.Measurements.Add(new Column("count(*)", "count"));
        // An event counts if it carries an exception or its level matches any listed spelling; the
        // trailing ci makes that level match case-insensitive.
        errorQuery.Where = "@Exception is not null or @Level in ['f', 'fa', 'fat', 'ftl', 'fata', 'fatl', 'fatal', 'c', 'cr', 'cri', 'crt', 'crit', 'critical', 'alert', 'emerg', 'panic', 'e', 'er', 'err', 'eror', 'erro', 'error'] ci";
        errorQuery.DisplayStyle.Type = MeasurementDisplayType.Bar;
        // This query alone sets the bar sum overlay and the Reds palette; the other three keep
        // their defaults.
        errorQuery.DisplayStyle.BarOverlaySum = true;
        errorQuery.DisplayStyle.Palette = MeasurementDisplayPalette.Reds;

        var eventTypesChart = new Chart(session.NewId<Chart>(), "Distinct Event Types");
        dashboard.Charts.Add(eventTypesChart);

        eventTypesChart.DisplayStyle.WidthColumns = 4;
        
        var eventTypesQuery = new ChartQuery(session.NewId<ChartQuery>());
        eventTypesChart.Queries.Add(eventTypesQuery);
        // count(distinct(@EventType)) yields a single number, which is why the Value display type
        // fits it.
        eventTypesQuery.Measurements.Add(new Column("count(distinct(@EventType))", "count"));
        eventTypesQuery.DisplayStyle.Type = MeasurementDisplayType.Value;

        session.Create(dashboard);
    }
}
