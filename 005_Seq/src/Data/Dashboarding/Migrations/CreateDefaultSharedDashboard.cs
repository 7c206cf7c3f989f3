/*
 * Migration 507 builds one shared dashboard titled "Overview" and creates it in the session. It
 * has four charts, each with a single count query, and every chart and query takes its id from
 * session.NewId. Widths alternate 8 and 4, so each consecutive pair totals 12 columns.
 */
using Seq.Data.Shared;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Dashboarding.Migrations;

[Migration(507, "Create the shared overview dashboard")]
class CreateDefaultSharedDashboard : IMigration
{
    public void Apply(DocumentSession session)
    {
        // The dashboard is created without an owner id.
        var shared = new Dashboard("Overview");

        // 1) “All Events” area chart over time
        var allEvents = new Chart(session.NewId<Chart>(), "All Events");
        shared.Charts.Add(allEvents);
        allEvents.DisplayStyle.WidthColumns = 8;

        var q1 = new ChartQuery(session.NewId<ChartQuery>());
        allEvents.Queries.Add(q1);
        q1.Measurements.Add(new Column("count(*)", "count"));
        q1.DisplayStyle.LineShowMarkers = false;
        // Turns the total event count over time into a filled line without point markers.
        q1.DisplayStyle.LineFillToZeroY = true;

        // 2) “Count by Level” — pie chart by Level
        var byLevel = new Chart(session.NewId<Chart>(), "Count by Level");
        shared.Charts.Add(byLevel);
        byLevel.DisplayStyle.WidthColumns = 4;

        var q2 = new ChartQuery(session.NewId<ChartQuery>());
        byLevel.Queries.Add(q2);
        q2.Measurements.Add(new Column("count(*)", "count"));
        // Grouping by @Level yields one pie slice per distinct level value.
        q2.GroupBy.Add("@Level");
        q2.DisplayStyle.Type = MeasurementDisplayType.Pie;

        // 3) “Errors and Exceptions” — overlay errors and exceptions
        var errs = new Chart(session.NewId<Chart>(), "Errors and Exceptions");
        shared.Charts.Add(errs);
        errs.DisplayStyle.WidthColumns = 8;

        var q3 = new ChartQuery(session.NewId<ChartQuery>());
        errs.Queries.Add(q3);
        q3.Measurements.Add(new Column("count(*)", "count"));
        // Counts events that carry an exception or whose level matches any listed error, fatal or
        // critical spelling, including short forms such as "e" or "ftl". The trailing ci makes the
        // match case-insensitive, so "ERROR" counts as well.
        q3.Where = "@Exception is not null or @Level in ['f', 'fa', 'fat', 'ftl', 'fata', 'fatl', 'fatal', 'c', 'cr', 'cri', 'crt', 'crit', 'critical', 'alert', 'emerg', 'panic', 'e', 'er', 'err', 'eror', 'erro', 'error'] ci";
        q3.DisplayStyle.Type = MeasurementDisplayType.Bar;
        q3.DisplayStyle.BarOverlaySum = true;
        // Shows the counts as bars in the red palette.
        q3.DisplayStyle.Palette = MeasurementDisplayPalette.Reds;

        // 4) “Distinct Event Types” — single-value tile
        var distinct = new Chart(session.NewId<Chart>(), "Distinct Event Types");
        shared.Charts.Add(distinct);
        distinct.DisplayStyle.WidthColumns = 4;

        var q4 = new ChartQuery(session.NewId<ChartQuery>());
        distinct.Queries.Add(q4);
        // Counts distinct @EventType values and shows the number as a single value.
        q4.Measurements.Add(new Column("count(distinct(@EventType))", "count"));
        q4.DisplayStyle.Type = MeasurementDisplayType.Value;

        // Nothing is written until this call, after all four charts are attached.
        session.Create(shared);
    }
}
