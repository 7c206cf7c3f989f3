/*
 * Handles deleting a signal that dashboards reference through their own signal expressions, their
 * charts' expressions or their queries' expressions. It first collects those dashboards and lists
 * the alerts under any level that references the signal. A signal with no owner is refused while
 * such alerts exist. Otherwise the deferred action strips the reference from each of these
 * dashboards, clears alerts on the affected queries, bumps the version, saves the dashboard, and
 * notifies the alert processor when alerts were cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Server.Data.Signals;
using Seq.Server.Features.Monitoring;
using Draritro;

namespace Seq.Server.Data.Monitoring.Deletions
{
    class DashboardSignalDeletedPolicy : DeletionPolicy, IDeletionPolicy<Signal>
    {
        readonly Lazy<DashboardAlertProcessor> _dashboardAlertProcessor;

        public DashboardSignalDeletedPolicy(DocumentSession store, Lazy<DashboardAlertProcessor> dashboardAlertProcessor) : base(store)
        {
            _dashboardAlertProcessor = dashboardAlertProcessor;
        }

        public bool CanDelete(Signal document, out string reason, out Action apply)
        {
            // ToList fixes this set, so the deferred action later revisits exactly these
            // dashboards.
            var dashboards = Store.Enumerate<Dashboard>().Select(d => d.Value).Where(
                d => (d.SignalExpression != null && d.SignalExpression.References(document.Id)) ||
                    d.Charts.Any(ch => ch.SignalExpression != null && ch.SignalExpression.References(document.Id) ||
                        ch.Queries.Any(m => m.SignalExpression != null && m.SignalExpression.References(document.Id)))).ToList();

            var referencingAlerts = new List<string>();

            foreach (var dashboard in dashboards)
            {
                foreach (var chart in dashboard.Charts)
                {
                    foreach (var chartQuery in chart.Queries)
                    {
                        foreach (var chartAlert in chartQuery.Alerts)
                        {
                            // An alert counts when its dashboard, chart or query expression refers
                            // to the signal, so a single dashboard-level reference lists every
                            // alert on that dashboard.
                            Signals.Expressions.SignalExpression[] expressions = new[]
                            {
                                dashboard.SignalExpression,
                                chart.SignalExpression,
                                chartQuery.SignalExpression
                            };

                            if (expressions.Any(e => e != null && e.References(document.Id)))
                            {
                                var owner = dashboard.OwnerId != null
                                    ? $" (owned by {Store.Load<Users.User>(dashboard.OwnerId).Username})"
                                    : "";
                                referencingAlerts.Add("`" + chartAlert.Condition + "`" + " on " + dashboard.Title + "/" + chart.Title + owner);
                            }
                        }
                    }
                }
            }

            // Only ownerless signals are protected; an owned signal is deleted even while alerts
            // use it, and the action below removes its references instead.
            if (document.OwnerId == null && referencingAlerts.Any())
            {
                reason = $"The signal is used by active alerts: {string.Join(", ", referencingAlerts)}.";
                apply = null;
                return false;
            }

            apply = () =>
            {
                foreach (var dashboard in dashboards)
                {
                    // The dashboard is reloaded by id when the action runs, so edits apply to the
                    // stored copy, and a dashboard removed in the meantime is skipped.
                    if (Store.TryLoad<Dashboard>(dashboard.Id, out var d))
                    {
                        var updated = true;
                        var dirty = false;

                        // Because updated starts as true, this sets it to whether the
                        // dashboard-level expression refers to the signal. Later checks only OR
                        // into it, so once updated is true it stays true for the rest of this
                        // dashboard, and the alerts on every query visited from then on are
                        // cleared.
                        updated = (d.SignalExpression?.References(document.Id) == true) && updated;
                        dirty = false;
                        d.SignalExpression = d.SignalExpression?.WithoutReference(document.Id);

                        foreach (var chart in d.Charts)
                        {
                            updated = updated || (chart.SignalExpression?.References(document.Id) == true);
                            chart.SignalExpression = chart.SignalExpression?.WithoutReference(document.Id);

                            foreach (var query in chart.Queries)
                            {
                                updated = updated || (query.SignalExpression?.References(document.Id) == true);
                                query.SignalExpression = query.SignalExpression?.WithoutReference(document.Id);

                                if (updated && query.Alerts.Any())
                                {
                                    query.Alerts.Clear();
                                    dirty = true;
                                }
                            }
                        }

                        // Only changed dashboards get a version bump and a save; the alert
                        // processor is told only when alerts were actually cleared.
                        if (updated)
                        {
                            d.Version++;
                            Store.Update(d);

                            if (dirty)
                            {
                                _dashboardAlertProcessor.Value.UpdateActiveDashboardAlerts(d, false);
                            }
                        }
                    }
                }
            };

            reason = null;
            return true;
        }
    }
}
