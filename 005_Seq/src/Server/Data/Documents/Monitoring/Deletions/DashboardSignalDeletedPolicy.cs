/*
 * Deletion check for a signal that dashboards may reference at the dashboard, chart or query
 * level. Deletion is refused while any alert sits under a reference to the signal. Otherwise the
 * returned action strips the reference from every level of each affected dashboard and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;
using Draritro.Deletion;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Monitoring.Deletions
{
    public class DashboardSignalDeletedPolicy : DeletionPolicy, IDeletionPolicy<Signal>
    {
        public DashboardSignalDeletedPolicy(IDocumentSession store) : base(store)
        {

        }

        public bool CanDelete(Signal document, out string reason, out Action apply)
        {
            // Keeps dashboards where any of the three expression levels references the signal; a
            // null expression counts as no reference. The apply action below captures this list
            // and works on these same documents.
            var dashboards = Store.Enumerate<Dashboard>().Select(d => d.Value).Where(d =>
                (d.SignalExpression?.References(document.Id) ?? false) ||
                d.Charts.Any(ch =>
                    (ch.SignalExpression?.References(document.Id) ?? false) ||
                    ch.Queries.Any(m => m.SignalExpression?.References(document.Id) ?? false))).ToList();

            var problems = new List<string>();
            foreach (var dashboard in dashboards)
            {
                foreach (var chart in dashboard.Charts)
                {
                    foreach (var chartQuery in chart.Queries)
                    {
                        foreach (var alert in chartQuery.Alerts)
                        {
                            // The test looks at the alert's dashboard, chart and query, not at the
                            // alert itself, so a dashboard-level reference makes every alert on
                            // that dashboard a blocker. Example: a dashboard filter referencing
                            // the signal, with two alerts on its queries, gives two problems.
                            if (new[] {dashboard.SignalExpression, chart.SignalExpression, chartQuery.SignalExpression}
                                .Any(e => e?.References(document.Id) ?? false))
                            {
                                var from = dashboard.OwnerId != null
                                    ? $" (owned by {Store.Load<Users.User>(dashboard.OwnerId).Username})"
                                    : "";

                                problems.Add($"`{alert.Condition}` on {dashboard.Title}/{chart.Title}{from}");
                            }
                        }
                    }
                }
            }

            if (problems.Count != 0)
            {
                reason = $"The signal is used by active alerts: {string.Join(", ", problems)}.";
                apply = null;
                return false;
            }

            apply = () =>
            {
                foreach (var dashboard in dashboards)
                {
                    // WithoutReference is applied at each level, and null expressions stay null
                    // through the null-conditional.
                    dashboard.SignalExpression = dashboard.SignalExpression?.WithoutReference(document.Id);

                    foreach (var chart in dashboard.Charts)
                    {
                        chart.SignalExpression = chart.SignalExpression?.WithoutReference(document.Id);

                        foreach (var chartQuery in chart.Queries)
                        {
                            chartQuery.SignalExpression = chartQuery.SignalExpression?.WithoutReference(document.Id);
                        }
                    }

                    // Version is raised once per dashboard, however many expressions changed, and
                    // then the dashboard is written back.
                    dashboard.Version++;
                    Store.Update(dashboard);
                }
            };
            reason = null;
            return true;
        }
    }
}
