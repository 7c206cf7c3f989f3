/*
 * Lets a signal always be deleted, after first arranging for each alert whose signal expression
 * references it to drop that reference. Each affected alert also gets a Finally callback that
 * reloads it in the alert processor.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Signals;
using Seq.Features.Alerting;
using Seq.Metastore;

namespace Seq.Data.Alerting.Deletions
{
    class AlertSignalDeletedPolicy : DeletionPolicy, IDeletionPolicy<Signal>
    {
        readonly Lazy<AlertProcessor> _alertProcessor;

        public AlertSignalDeletedPolicy(DocumentSession store, Lazy<AlertProcessor> alertProcessor) : base(store)
        {
            _alertProcessor = alertProcessor;
        }

        public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
        {
            var signalId = document.Id;

            foreach (var alert in Store.LoadAll<Alert>().Where(Bubbling))
            {
                var alertId = alert.Id;
                plan.ScheduleUpdate<Alert>(alertId, alert =>
                {
                    // Checks the document handed to the update again and reports no change if it
                    // no longer references the signal.
                    if (!Bubbling(alert))
                        return false;

                    // The null-forgiving operator holds because Bubbling just confirmed
                    // SignalExpression is non-null.
                    alert.SignalExpression = alert.SignalExpression!.WithoutReference(signalId);
                    return true;
                });
                plan.Finally(() => _alertProcessor.Value.ReloadActiveAlert(alertId));
            }

            reason = null;

            return true;

            // Local function shared by the initial scan and the update; a null SignalExpression
            // never matches.
            bool Bubbling(Alert alert)
                => alert.SignalExpression != null && alert.SignalExpression.References(signalId);
        }
    }
}
