/*
 * Migration that moves legacy watches into dashboards and then deletes the watch app. If the
 * hosted app with id hostedapp-watches is absent, it does nothing. Otherwise each user who owns at
 * least one watch gets one dashboard named My Dashboard, with one chart per watch. All dashboards
 * are created before any watch, any watch app instance or the watch app itself is removed.
 */
using Newtonsoft.Json.Linq;

namespace Seq.Server.Data.Dashboarding.Migrations
{
    [Draritro.Migration.Migration(402, "Migrate charts to new dashboards")]
    class WatchesToDashboards : Draritro.Migration.IMigration
    {
        const string WatchReactorAppId = "hostedapp-watches";

        public void Apply(Draritro.DocumentSession session)
        {
            Apps.HostedApp watchApp;
            if (!session.TryLoad<Apps.HostedApp>(WatchReactorAppId, out watchApp))
            {
                return;
            }

            // Watches with no OwnerId are left out here, so they are neither converted nor removed
            // later. Watches whose owner matches no loaded user are still removed, but no chart is
            // made for them.
            var usersWithWatches = session.LoadAll<Legacy.Watches.Watch>().Where(w => w.OwnerId != null).GroupBy(w => w.OwnerId).ToDictionary(g => g.Key, g => g.ToArray());
            var users = session.LoadAll<Users.User>().ToArray();
            var watchAppInstances = session.LoadAll<Apps.AppInstance>().Where(app => app.AppId == watchApp.Id).ToArray();
            var dashboards = new List<Dashboard>();

            foreach (var user in users)
            {
                Legacy.Watches.Watch[] watches;
                if (!usersWithWatches.TryGetValue(user.Id, out watches))
                    continue;
                
                if (watches.Length == 0)
                    continue;
                
                var dashboard = new Dashboard("My Dashboard")
                {
                    OwnerId = user.Id
                };
                
                dashboards.Add(dashboard);

                foreach (var watch in watches)
                {
                    // A description that is null, empty or only whitespace gives the title (No
                    // title).
                    var title = string.IsNullOrWhiteSpace(watch.Description) ? "(No title)" : watch.Description;
                    var chart = new Chart(session.NewId<Chart>(), title);
                    dashboard.Charts.Add(chart);
                    chart.SignalIds = watch.SignalIds ?? new List<string>();

                    var chartQuery = new ChartQuery(session.NewId<ChartQuery>());
                    chart.Queries.Add(chartQuery);
                    // Each chart gets one query that counts events under the label count. It gets
                    // a where clause only when the watch had a signal filter, converted from the
                    // filter syntax to the universal expression form.
                    chartQuery.Measurements.Add(new Shared.Column("count(*)", "count"));
                    if (watch.SignalFilter != null)
                    {
                        chartQuery.Where = Flare.Expressions.UserExpressionSyntax.FilterToUniversalExpression(watch.SignalFilter.Filter);
                    }
                }
            }
            
            foreach (var dashboard in dashboards)
            {
                session.Create(dashboard);
            }
            
            foreach (var watch in usersWithWatches.SelectMany(kv => kv.Value))
            {
                session.Remove(watch.Id);
            }

            foreach (var watchAppInstance in watchAppInstances)
            {
                session.Remove(watchAppInstance.Id);
            }
            
            session.Remove(watchApp.Id);
        }
    }
}
