/*
 * Deletion policy for dashboards that never blocks deletion. Its deferred action removes the
 * dashboard's active alerts from the alert processor, which is lazy and so is resolved only when
 * the action runs.
 */
using System;
using Seq.Server.Data.Users;
using Seq.Server.Features.Monitoring;
using Draritro;

namespace Seq.Server.Data.Monitoring.Deletions
{
    class DashboardDeletedAlertProcessingPolicy : DeletionPolicy, IDeletionPolicy<Dashboard>
    {
        readonly Lazy<DashboardAlertProcessor> _dashboardAlertProcessor;

        public DashboardDeletedAlertProcessingPolicy(DocumentSession store, Lazy<DashboardAlertProcessor> dashboardAlertProcessor)
            : base(store)
        {
            _dashboardAlertProcessor = dashboardAlertProcessor;
        }

        public bool CanDelete(Dashboard document, out string reason, out Action apply)
        {
            reason = null;
            apply = () =>
            {
                _dashboardAlertProcessor.Value.RemoveActiveAlerts(document);
            };
            return true;
        }
    }
}
