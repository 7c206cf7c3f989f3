/*
 * Never blocks deleting a signal. It finds dashboards whose own, chart or chart query signal
 * expression references the signal. For each one it schedules an update that strips the reference
 * at every level.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Data.Signals;
using Seq.Metastore;

namespace Seq.Data.Dashboarding.Deletions;

class DashboardSignalDeletedPolicy(DocumentSession store) : DeletionPolicy(store), IDeletionPolicy<Signal>
{
    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var referringDashboards = Store.LoadAll<Dashboard>().Where(d =>
            d.SignalExpression?.References(document.Id) == true ||
            d.Charts.Any(ch =>
                ch.SignalExpression?.References(document.Id) == true ||
                ch.Queries.Any(m => m.SignalExpression?.References(document.Id) == true))).ToList();

        foreach (var dashboard in referringDashboards)
        {
            // The update works on the dashboard passed in when the plan runs, not on the copy
            // loaded above. It returns whether any reference was found, so an unchanged dashboard
            // reports false.
            plan.ScheduleUpdate<Dashboard>(dashboard.Id, d =>
            {
                var modified = d.SignalExpression?.References(document.Id) == true;
                d.SignalExpression = d.SignalExpression?.WithoutReference(document.Id);

                foreach (var chart in d.Charts)
                {
                    // Once modified is true, References is no longer evaluated, but
                    // WithoutReference still runs on every chart and query.
                    modified = modified || chart.SignalExpression?.References(document.Id) == true;
                    chart.SignalExpression = chart.SignalExpression?.WithoutReference(document.Id);

                    foreach (var measurement in chart.Queries)
                    {
                        modified = modified || measurement.SignalExpression?.References(document.Id) == true;
                        measurement.SignalExpression = measurement.SignalExpression?.WithoutReference(document.Id);
                    }
                }
                return modified;
            });
        }

        // A null reason with true means deletion always proceeds; dashboards are repaired rather
        // than blocking it.
        reason = null;
        return true;
    }
}
