using Draritro;
using Draritro.Documents;
using Draritro.Migration;

namespace Seq.Server.Data.Settings.Migrations
{
    [Migration(901, "Populate IsErrorTelemetryEnabled")]
    class SetTelemetryFlags : IMigration
    {
        /// <summary>
        /// Items is read directly because the bool getters return false for a missing flag, which
        /// looks the same as a stored false.
        /// </summary>
        bool HasTelemetryIdButNoTelemetryFlags(Configuration settings)
        {
            // No telemetry ID? That's weird
            if (!settings.Items.TryGetValue(nameof(settings.TelemetryId), out var telemetryId) ||
                !(telemetryId is string telemetryIdStr) ||
                string.IsNullOrEmpty(telemetryIdStr))
            {
                return false;
            }

            // If either/both flags are present, this instance has already been updated
            var hasError = settings.Items.TryGetValue(nameof(settings.IsErrorTelemetryEnabled), out var error) &&
                           error is bool;
            // A flag counts as present only when it is stored as a bool.
            var hasUsage = settings.Items.TryGetValue(nameof(settings.IsUsageTelemetryEnabled), out var usage) &&
                           usage is bool;

            // True only when a non-empty TelemetryId exists and neither flag has been stored.
            return !hasError && !hasUsage;
        }

        
        public void Apply(DocumentSession session)
        {
            var settings = session.Load<Configuration>(Configuration.CurrentConfigurationId);
            // If telemetry (error reporting) was enabled before the telemetry flags were introduced,
            // assume telemetry is still desired after update.
            if (HasTelemetryIdButNoTelemetryFlags(settings))
            {
                // Error (crash) telemetry stays enabled; usage metrics are not enabled by default,
                // so they are explicitly set to false
                settings.IsErrorTelemetryEnabled = true;
                settings.IsUsageTelemetryEnabled = false;
            }
            // The document is stored even when no flag was changed.
            session.Store(settings);
        }
    }
}
