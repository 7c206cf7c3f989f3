/*
 * Connects the stored system settings to TelemetryClient as a cluster active component. Activate
 * enables the client from the settings as they are saved. ConfigureTelemetry creates the telemetry
 * IDs and salt the first time they are needed, saves the user's choices and re-enables the client
 * with them. Deactivate turns the client off, and GetTelemetryStatus reports the saved state back.
 */
using System;
using System.Threading;
using Seq.Data.Settings;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Features.Settings;
using Seq.Util.Cryptography;

namespace Seq.Features.Telemetry;

class TelemetryController : IActiveComponent
{
    readonly SystemSettings _settings;
    readonly ActiveComponentStateGuard _guard = new("Telemetry Client");

    public TelemetryController(
        TelemetryClient telemetryClient,
        SystemSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _telemetryClient = telemetryClient ?? throw new ArgumentNullException(nameof(telemetryClient));
    }

    readonly TelemetryClient _telemetryClient;
    
    public void Activate(CancellationToken cancellationToken = default)
    {
        // The guard calls bracket the work so the component's activation state stays consistent
        // even across the Enable call.
        _guard.OnActivating();

        var settings = _settings.Current;
        // Both IDs must already exist and at least one kind of telemetry must be on. Otherwise the
        // client is left untouched.
        if (settings.TelemetryId != null &&
            settings.UsageTelemetryId != null)
        {
            if (settings.IsErrorTelemetryEnabled ||
                settings.IsUsageTelemetryEnabled)
            {
                _telemetryClient.Enable(
                    settings.TelemetryId,
                    settings.UsageTelemetryId,
                    settings.TelemetryReplyEmail,
                    settings.IsErrorTelemetryEnabled,
                    settings.IsUsageTelemetryEnabled);
            }
        }
        
        _guard.OnActivated();
    }

    public void ConfigureTelemetry(string? replyEmail, bool errorTelemetryEnabled, bool usageTelemetryEnabled)
    {
        string? errorTelemetryServerId = null;
        string? usageTelemetryServerId = null;
        
        // The email is normalised once, and the same trimmed value is both saved and passed to
        // Enable.
        var trimmedEmail = string.IsNullOrWhiteSpace(replyEmail) ? null : replyEmail.Trim();
        
        _settings.Update(current =>
        {
            // IDs are generated only when missing, so an installation keeps the same IDs across
            // repeated calls.
            if (current.TelemetryId == null) 
                current.TelemetryId = Nonce.Generate(TelemetryClient.TelemetryIdLength);

            if (current.UsageTelemetryId == null)
                current.UsageTelemetryId = Nonce.Generate(TelemetryClient.TelemetryIdLength);
            
            // Separate from TelemetryId so it can be discarded by the analysis stream
            // without losing grouping by TelemetryId.
            if (current.UsageTelemetrySalt == null)
                current.UsageTelemetrySalt = Nonce.Generate(TelemetryClient.TelemetryIdLength);

            // Captured inside the update so that Enable below uses the values that were just
            // saved, including any newly generated ones.
            errorTelemetryServerId = current.TelemetryId;
            usageTelemetryServerId = current.UsageTelemetryId;
            
            current.IsErrorTelemetryEnabled = errorTelemetryEnabled;
            // The reply email is saved only while error telemetry is on. Turning error telemetry
            // off erases it.
            current.TelemetryReplyEmail = errorTelemetryEnabled ? trimmedEmail : null;
            
            current.IsUsageTelemetryEnabled = usageTelemetryEnabled;
        });

        // Enable runs even when both flags are false. The pipelines are rebuilt, but the false
        // flags stop anything from being written.
        _telemetryClient.Enable(
            errorTelemetryServerId!, 
            usageTelemetryServerId!,
            trimmedEmail,
            errorTelemetryEnabled,
            usageTelemetryEnabled);
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        _guard.OnDeactivating();

        _telemetryClient.Disable();

        _guard.OnDeactivated();
    }

    public void GetTelemetryStatus(out bool isErrorTelemetryEnabled, out string? replyEmail, out bool isUsageTelemetryEnabled)
    {
        var settings = _settings.Current;
        // Both flags depend only on TelemetryId being present. UsageTelemetryId is not checked
        // here.
        isErrorTelemetryEnabled = settings.TelemetryId != null && settings.IsErrorTelemetryEnabled;
        replyEmail = isErrorTelemetryEnabled ? settings.TelemetryReplyEmail : null;
        isUsageTelemetryEnabled = settings.TelemetryId != null && settings.IsUsageTelemetryEnabled;
    }
}
