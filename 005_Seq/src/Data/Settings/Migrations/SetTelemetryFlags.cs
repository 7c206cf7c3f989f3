/*
 * Turns error telemetry on and usage telemetry off, but only when the configuration has a
 * non-empty TelemetryId and neither telemetry flag is stored as a bool.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Settings.Migrations;

[Migration(901, "Populate IsErrorTelemetryEnabled")]
class SetTelemetryFlags : IMigration
{
    /// <summary>
    /// Returns false when TelemetryId is missing, is not a string, or is empty; a flag stored as a
    /// non-bool counts as absent.
    /// </summary>
    bool HasTelemetryIdButNoTelemetryFlags(Configuration settings)
    {
        if (settings.Items.TryGetValue("TelemetryId", out var telemetryId))
        {
            if (telemetryId is string id && !string.IsNullOrEmpty(id))
            {
                var hasErrorTelemetry = settings.Items.TryGetValue("IsErrorTelemetryEnabled", out var errors) && errors is bool;
                var hasUsageTelemetry = settings.Items.TryGetValue("IsUsageTelemetryEnabled", out var usage) && usage is bool;

                // Both flags must be absent, so a single stored IsUsageTelemetryEnabled = false is
                // enough to block the defaults.
                return !hasErrorTelemetry && !hasUsageTelemetry;
            }                
        }
        
        return false;
    }
        
    public void Apply(DocumentSession session)
    {
        var settings = session.Load<Configuration>("configuration-current");
        
        if (HasTelemetryIdButNoTelemetryFlags(settings))
        {
            settings.IsErrorTelemetryEnabled = true;
            settings.IsUsageTelemetryEnabled = false;
        }
        
        // The settings are stored even when nothing changed.
        session.Store(settings);
    }
}
