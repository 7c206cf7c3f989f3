/*
 * Deletion check for an app instance. It walks the charts, queries and alerts of every dashboard
 * and refuses deletion while any alert sends notifications through that instance, listing each
 * such alert in the reason. When nothing refers to the instance, deletion is allowed with a no-op
 * follow-up action.
 */
using System;
using System.Collections.Generic;
using Draritro;
using Draritro.Deletion;
using Seq.Server.Data.Documents.Apps;

namespace Seq.Server.Data.Documents.Monitoring.Deletions
{
    public class DashboardNotificationAppInstanceDeletedPolicy : DeletionPolicy, IDeletionPolicy<AppInstance>
    {
        public DashboardNotificationAppInstanceDeletedPolicy(IDocumentSession store) : 
            base(store)
        {

        }

        public bool CanDelete(AppInstance document, out string reason, out Action apply)
        {
            var problems = new List<string>();
            foreach (var dashboard in Store.LoadAll<Dashboard>())
            {
                foreach (var chart in dashboard.Charts)
                {
                    foreach (var chartQuery in chart.Queries)
                    {
                        foreach (var alert in chartQuery.Alerts)
                        {
                            if (alert.NotificationAppInstanceId == document.Id)
                            {
                                // The owner's username is loaded for each matching alert;
                                // dashboards without an owner get no suffix.
                                var from = dashboard.OwnerId != null
                                    ? $" (owned by {Store.Load<Users.User>(dashboard.OwnerId).Username})"
                                    : "";

                                // Example: condition "count > 10" on chart Errors of dashboard
                                // Overview, owned by admin, yields "`count > 10` on
                                // Overview/Errors (owned by admin)".
                                problems.Add($"`{alert.Condition}` on {dashboard.Title}/{chart.Title}{from}");
                            }
                        }
                    }
                }
            }

            if (problems.Count != 0)
            {
                apply = null;
                reason = $"The app instance is used for notifications from active alerts: {string.Join(", ", problems)}.";
                return false;
            }

            apply = () => { };
            reason = null;
            return true;
        }
    }
}
