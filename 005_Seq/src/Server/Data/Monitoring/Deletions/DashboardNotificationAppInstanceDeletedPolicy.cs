/*
 * Blocks deleting an app instance while any dashboard alert uses it as its notification target.
 * Every chart query alert on every stored dashboard is scanned. The refusal reason lists each
 * match by its condition, the dashboard and chart titles, and the owner's username when the
 * dashboard has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Server.Data.Apps;
using Draritro;

namespace Seq.Server.Data.Monitoring.Deletions
{
    class DashboardNotificationAppInstanceDeletedPolicy : DeletionPolicy, IDeletionPolicy<AppInstance>
    {
        public DashboardNotificationAppInstanceDeletedPolicy(DocumentSession store) : base(store)
        {
        }

        public bool CanDelete(AppInstance document, out string reason, out Action apply)
        {
            var referencingAlerts = new List<string>();

            foreach (var dashboard in Store.LoadAll<Dashboard>())
            {
                foreach (var chart in dashboard.Charts)
                {
                    foreach (var chartQuery in chart.Queries)
                    {
                        foreach (var chartAlert in chartQuery.Alerts)
                        {
                            if (chartAlert.NotificationAppInstanceId == document.Id)
                            {
                                // An owned dashboard adds the owner's username, loaded from the
                                // store; a dashboard with no owner adds nothing.
                                var owner = dashboard.OwnerId != null
                                    ? $" (owned by {Store.Load<Users.User>(dashboard.OwnerId).Username})"
                                    : "";
                                referencingAlerts.Add("`" + chartAlert.Condition + "`" + " on " + dashboard.Title + "/" + chart.Title + owner);
                            }
                        }
                    }
                }
            }

            if (referencingAlerts.Any())
            {
                apply = null;
                reason = $"The app instance is used for notifications from active alerts: {string.Join(", ", referencingAlerts)}.";
                return false;
            }

            // When no alert refers to the instance, deletion goes ahead with an action that does
            // nothing.
            apply = () =>
            {
            };

            reason = null;
            return true;
        }
    }
}
