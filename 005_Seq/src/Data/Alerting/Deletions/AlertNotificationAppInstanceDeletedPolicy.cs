/*
 * Lets an app instance always be deleted, after first arranging removal of its notification
 * channels from each alert that uses it. For every such alert the plan gets an update that strips
 * those channels. It also gets a Finally callback that reloads the alert in the alert processor.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Features.Alerting;
using Seq.Data.Apps;
using Seq.Metastore;

namespace Seq.Data.Alerting.Deletions
{
    class AlertNotificationAppInstanceDeletedPolicy : DeletionPolicy, IDeletionPolicy<AppInstance>
    {
        readonly Lazy<AlertProcessor> _alertProcessor;

        public AlertNotificationAppInstanceDeletedPolicy(DocumentSession store, Lazy<AlertProcessor> alertProcessor) : base(store)
        {
            _alertProcessor = alertProcessor;
        }

        public bool CanDelete(AppInstance document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
        {
            var appInstanceId = document.Id;
            foreach (var alert in Store.LoadAll<Alert>())
            {
                if (alert.NotificationChannels.Any(channel => channel.NotificationAppInstanceId == appInstanceId))
                {
                    var alertId = alert.Id;
                    // The update filters the document it is given again and reports a change only
                    // when RemoveAll removed at least one channel.
                    plan.ScheduleUpdate<Alert>(alertId, current => current.NotificationChannels.RemoveAll(channel => channel.NotificationAppInstanceId == appInstanceId) > 0);
                    plan.Finally(() => _alertProcessor.Value.ReloadActiveAlert(alertId));
                }
            }

            reason = null;
            return true;
        }
    }
}
