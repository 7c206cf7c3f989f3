/*
 * Produces a warning status message when clustering is enabled but the target replica count from
 * current settings is below two, and produces nothing otherwise. Settings are read through Current
 * on each call, so later changes are picked up.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Config;
using Seq.Diagnostics.Status;
using Seq.Features.Settings;
using Serilog.Events;

namespace Seq.Cluster.Notifications
{
    sealed class ClusterReplicaCountCheck : ISystemStatusMessageProvider
    {
        private const uint MinimumRecommendedReplicaCount = 2;
        private readonly SystemSettings _settings;
        private readonly SeqClusterConfig _clusterConfig;

        public ClusterReplicaCountCheck(SystemSettings settings, SeqClusterConfig clusterConfig)
        {
            _settings = settings;
            _clusterConfig = clusterConfig;
        }

        string ISystemStatusMessageProvider.Name => "Cluster configuration";

        public bool TryGetSystemStatusMessage([MaybeNullWhen(false)] out SystemStatusMessage systemStatusMessage)
        {
            var targetReplicaCount = _settings.Current.TargetReplicaCount;
            // Both conditions must hold, so with clustering off any count, even zero, gives no
            // message. For example, enabled with count 1 warns because 1 < 2, while count 2 does
            // not.
            if (_clusterConfig.IsEnabled && targetReplicaCount < MinimumRecommendedReplicaCount)
            {
                systemStatusMessage = new SystemStatusMessage(
                    LogEventLevel.Warning,
                    $"Seq is running in a clustered configuration, but the target replica count is {targetReplicaCount}. Set the target replica count to {MinimumRecommendedReplicaCount} or more.");
                return true;
            }

            // The out value must be set on every path; MaybeNullWhen(false) lets this null pass
            // nullable checks.
            systemStatusMessage = null;
            return false;
        }
    }
}
