/*
 * Numbered migration that converts legacy watches into dashboards. It runs only if the watches
 * hosted app exists. It builds one dashboard for each user who owns watches, with one chart
 * counting events for each watch. It then creates those dashboards and removes the converted
 * watches, the app's instances and the app itself. Watches with no owner are never grouped, so
 * they stay in place.
 */
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions;
using Flare.Queries.Executor;
using Seq.Server.Data.Apps;
using Seq.Server.Data.Legacy.Watches;
using Seq.Server.Data.Users;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Monitoring.Migrations
{
    [Migration(402, "Migrate charts to new dashboards")]
    class WatchesToDashboards : IMigration
    {
        const string WatchReactorAppId = "hostedapp-watches";

        public void Apply(DocumentSession session)
        {
            // If the watches app is absent, the migration returns and leaves every document
            // untouched.
            if (!session.TryLoad<HostedApp>(WatchReactorAppId, out var watchApp))
                return;

            var watchesByUser = session.LoadAll<Watch>()
                .Where(w => w.OwnerId != null)
                .GroupBy(w => w.OwnerId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToArray());

            var users = session.LoadAll<User>().ToArray();
            var watchReactors =
                session.LoadAll<AppInstance>().Where(app => app.AppId == watchApp.Id).ToArray();

            var sharedDashboards = new List<Dashboard>();

            foreach (var user in users)
            {
                if (watchesByUser.TryGetValue(user.Id, out var watches))
                {
                    if (watches.Length != 0)
                    {
                        // Each new dashboard is owned by the user whose watches it holds.
                        var udb = new Dashboard("My Dashboard")
                        {
                            OwnerId = user.Id
                        };

                        sharedDashboards.Add(udb);

                        foreach (var watch in watches)
                        {
                            var title = string.IsNullOrWhiteSpace(watch.Description) ? "(No title)" : watch.Description;
                            var chart = new Chart(session.NewId<Chart>(), title);
                            udb.Charts.Add(chart);

                            // A missing signal list becomes an empty list, so the chart always has
                            // one.
                            chart.SignalIds = watch.SignalIds ?? new List<string>();

                            var query = new ChartQuery(session.NewId<ChartQuery>());
                            chart.Queries.Add(query);

                            // Each watch becomes one query that counts matching events. If the
                            // watch has a signal filter, it is converted into the query's where
                            // clause.
                            query.Measurements.Add(new Measurement("count(*)", "count"));

                            if (watch.SignalFilter != null)
                                query.Where = UserExpressionSyntax.FilterToUniversalExpression(watch.SignalFilter.Filter);
                        }
                    }
                }
            }

            foreach (var dashboard in sharedDashboards)
            {
                session.Create(dashboard);
            }

            // Removal comes after every dashboard has been created and covers only the watches
            // that had an owner.
            foreach (var watch in watchesByUser.SelectMany(kv => kv.Value))
                session.Remove(watch.Id);

            foreach (var watchReactor in watchReactors)
                  session.Remove(watchReactor.Id);

            session.Remove(watchApp.Id);
        }
    }
}
