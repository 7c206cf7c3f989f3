/*
 * Migration that builds a dashboard titled Overview with four charts, each holding one count
 * query, and creates it with a single call at the end. Charts and queries take their ids from the
 * session, and their display settings are adjusted after they are attached.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Monitoring.Migrations
{
    [Migration(404, "Create the shared overview dashboard")]
    public class CreateDefaultSharedDashboard : IMigration
    {
        public void Apply(DraritroSession session)
        {
            var dashboard = new Dashboard("Overview");

            var allEvents = new Chart(session.NewId<Chart>(), "All Events");
            dashboard.Charts.Add(allEvents);
            // Widths alternate between 8 and 4, so each consecutive pair of charts adds up to 12
            // columns.
            allEvents.DisplayStyle.WidthColumns = 8;

            var allEventsQuery = new ChartQuery(session.NewId<ChartQuery>());
            allEvents.Queries.Add(allEventsQuery);
            allEventsQuery.Measurements.Add(new Measurement("count(*)", "count"));
            allEventsQuery.DisplayStyle.LineShowMarkers = false;
            allEventsQuery.DisplayStyle.LineFillToZeroY = true;

            var byLevel = new Chart(session.NewId<Chart>(), "Count by Level");
            dashboard.Charts.Add(byLevel);
            byLevel.DisplayStyle.WidthColumns = 4;

            var byLevelQuery = new ChartQuery(session.NewId<ChartQuery>());
            byLevel.Queries.Add(byLevelQuery);
            byLevelQuery.Measurements.Add(new Measurement("count(*)", "count"));
            // Grouping by @Level splits the count into one pie slice per level.
            byLevelQuery.GroupBy.Add("@Level");
            byLevelQuery.DisplayStyle.Type = MeasurementDisplayType.Pie;

            var errorsAndExceptions = new Chart(session.NewId<Chart>(), "Errors and Exceptions");
            dashboard.Charts.Add(errorsAndExceptions);
            errorsAndExceptions.DisplayStyle.WidthColumns = 8;

            var errorsAndExceptionsQuery = new ChartQuery(session.NewId<ChartQuery>());
            errorsAndExceptions.Queries.Add(errorsAndExceptionsQuery);
            errorsAndExceptionsQuery.Measurements.Add(new Measurement("count(*)", "count"));
            // Counts an event if it carries an exception or its level is Error, Fatal or Critical.
            errorsAndExceptionsQuery.Where = "Has(@Exception) or @Level = 'Error' or @Level = 'Fatal' or @Level = 'Critical'";
            errorsAndExceptionsQuery.DisplayStyle.Type = MeasurementDisplayType.Bar;
            errorsAndExceptionsQuery.DisplayStyle.BarOverlaySum = true;
            errorsAndExceptionsQuery.DisplayStyle.Palette = MeasurementDisplayPalette.Reds;

            var distinctEventTypes = new Chart(session.NewId<Chart>(), "Distinct Event Types");
            dashboard.Charts.Add(distinctEventTypes);
            distinctEventTypes.DisplayStyle.WidthColumns = 4;

            var distinctEventTypesQuery = new ChartQuery(session.NewId<ChartQuery>());
            distinctEventTypes.Queries.Add(distinctEventTypesQuery);
            // Counts distinct @EventType values and shows the result as a single value.
            distinctEventTypesQuery.Measurements.Add(new Measurement("count(distinct(@EventType))", "count"));
            distinctEventTypesQuery.DisplayStyle.Type = MeasurementDisplayType.Value;

            // No check is made for an existing dashboard, so each application of this migration
            // creates another one.
            session.Create(dashboard);
        }
    }
}
