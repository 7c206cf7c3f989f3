/*
 * Never blocks deleting a signal; instead it finds dashboards whose own, chart or chart-query
 * signal expressions reference the signal and returns an action that strips those references. The
 * action reloads each dashboard by id instead of reusing the copies found during the check, so it
 * edits the stored state at the time it runs. A dashboard is stored, with its Version incremented,
 * only when at least one of its expressions actually referenced the signal.
 */
using Draritro;
using Draritro.Documents;
using Seq.Server.Data.Signals;

namespace Seq.Server.Data.Dashboarding.Deletions;

class DashboardSignalDeletedPolicy : DeletionPolicy, IDeletionPolicy<Signal>
{
    public DashboardSignalDeletedPolicy(DocumentSession store) : base(store)
    {
    }

    public bool CanDelete(Signal document, out string? reason, out Action? apply)
    {
        // Matching happens when CanDelete runs; the action only revisits dashboards collected in
        // this list.
        var dashboards = Store.Enumerate<Dashboard>()
            .Select(d => d.Value)
            .Where(
                d =>
                    d.SignalExpression?.References(document.Id) == true ||
                    d.Charts.Any(
                        ch => ch.SignalExpression?.References(document.Id) == true || 
                              ch.Queries.Any(m => m.SignalExpression?.References(document.Id) == true))).ToList();
        
        apply = () =>
        {
            foreach (var dashboard in dashboards)
            {
                // A dashboard that no longer loads is skipped without error.
                if (Store.TryLoad<Dashboard>(dashboard.Id, out var freshDashboard))
                {
                    // The reference is tested before WithoutReference runs, because after that it
                    // is gone.
                    var changed = freshDashboard.SignalExpression?.References(document.Id) == true;
                    freshDashboard.SignalExpression = freshDashboard.SignalExpression
                        ?.WithoutReference(document.Id);

                    foreach (var chart in freshDashboard.Charts)
                    {
                        // Once changed is true, || skips the later References calls, but
                        // WithoutReference still runs on every chart and query.
                        changed = changed || chart.SignalExpression?.References(document.Id) == true;
                        chart.SignalExpression = chart.SignalExpression?.WithoutReference(document.Id);

                        foreach (var measurement in chart.Queries)
                        {
                            changed = changed || measurement.SignalExpression?.References(document.Id) == true;
                            measurement.SignalExpression = measurement.SignalExpression
                                ?.WithoutReference(document.Id);
                        }
                    }

                    if (changed)
                    {
                        // For example, Version 3 becomes 4, and an unchanged dashboard keeps its
                        // version and is not written.
                        ++freshDashboard.Version;
                        Store.Store(freshDashboard);
                    }
                }
            }
        };

        reason = null;
        return true;
    }
}
