/*
 * Lets an alert always be deleted, registering through the plan's Finally hook a reload of that
 * alert in the alert processor.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Features.Alerting;
using Seq.Metastore;

namespace Seq.Data.Alerting.Deletions
{
    class AlertDeletedAlertProcessingPolicy : DeletionPolicy, IDeletionPolicy<Alert>
    {
        readonly Lazy<AlertProcessor> _alertProcessor;

        public AlertDeletedAlertProcessingPolicy(DocumentSession store, Lazy<AlertProcessor> alertProcessor) : base(store)
        {
            _alertProcessor = alertProcessor;
        }

        public bool CanDelete(Alert alert, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
        {
            // The id is copied out so the callback captures only the identifier; the Lazy
            // processor is resolved only when the callback runs.
            var alertId = alert.Id;
            plan.Finally(() => _alertProcessor.Value.ReloadActiveAlert(alertId));
            reason = null;
            return true;
        }
    }
}
