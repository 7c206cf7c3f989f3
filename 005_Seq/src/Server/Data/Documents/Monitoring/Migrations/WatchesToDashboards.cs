/*
 * Migration that turns legacy watches into per-user dashboards, then removes the watches, the
 * watch app's instances and the watch app itself. It does nothing unless the hosted app with the
 * fixed watch app id exists. All dashboards are created before anything is removed.
 */
using Flare.Events.Filters;
using Draritro;
using Draritro.Deletion;
using Draritro.Migration;
using System.Collections.Generic;
using System.Linq;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Legacy.Watches;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Monitoring.Migrations
{
    [Migration(402, "Migrate charts to new dashboards")]
    public class WatchesToDashboards : IMigration
    {
        const string WatchReactorAppId = "hostedapp-watches";

        public void Apply(DraritroSession session)
        {
            HostedApp watchApp;
            if (!session.TryLoad(WatchReactorAppId, out watchApp))
                return;

            // Watches without an owner are dropped here, so they are neither converted nor removed
            // below.
            var userWatches = session.LoadAll<Watch>()
                .Where(w => w.OwnerId != null)
                .GroupBy(w => w.OwnerId)
                .ToDictionary(g => g.Key, g => g.ToArray());

            var users = session.LoadAll<User>().ToArray();

            var watcherAppInstances = session.LoadAll<AppInstance>()
                .Where(app => app.AppId == watchApp.Id)
                .ToArray();

            var dashboards = new List<Dashboard>();
            foreach (var user in users)
            {
                Watch[] watches;
                // Users with no watches get no dashboard; every other user gets one titled My
                // Dashboard.
                if (!userWatches.TryGetValue(user.Id, out watches) || watches.Length == 0)
                    continue;

                var userDashboard = new Dashboard("My Dashboard") { OwnerId = user.Id };
                dashboards.Add(userDashboard);

                foreach (var watch in watches)
                {
                    // A blank or missing description gives the chart the title (No title).
                    var chartTitle = string.IsNullOrWhiteSpace(watch.Description) ? "(No title)" : watch.Description;
                    var chart = new Chart(session.NewId<Chart>(), chartTitle);
                    userDashboard.Charts.Add(chart);
                    // A watch loaded from storage may have null SignalIds, hence the empty-list
                    // fallback.
                    chart.SignalIds = watch.SignalIds ?? new List<string>();

                    var chartQuery = new ChartQuery(session.NewId<ChartQuery>());
                    chart.Queries.Add(chartQuery);
                    chartQuery.Measurements.Add(new Measurement("count(*)", "count"));
                    // The watch filter is converted with UserExpressionSyntax.ToSqlExpression;
                    // without a filter the query gets no Where clause.
                    if (watch.SignalFilter != null)
                        chartQuery.Where = UserExpressionSyntax.ToSqlExpression(watch.SignalFilter.Filter);
                }
            }

            foreach (var dashboard in dashboards)
                session.Create(dashboard);

            // Removes every watch that had an owner.
            foreach (var watch in userWatches.SelectMany(kv => kv.Value))
                session.Remove(watch.Id);

            foreach (var watcherAppInstance in watcherAppInstances)
                session.Remove(watcherAppInstance.Id);

            session.Remove(watchApp.Id);
        }
    }
}
