/*
 * Supplies the system status area with a warning while authentication is turned off in the current
 * settings, and with no message otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Diagnostics.Status;
using Seq.Features.Settings;
using Serilog.Events;

namespace Seq.Features.Users;

class AuthenticationStatusMessageProvider : ISystemStatusMessageProvider
{
    readonly SystemSettings _settings;
    
    public AuthenticationStatusMessageProvider(SystemSettings settings)
    {
        _settings = settings;
    }
    
    string ISystemStatusMessageProvider.Name => "Authentication";

    public bool TryGetSystemStatusMessage([MaybeNullWhen(false)] out SystemStatusMessage systemStatusMessage)
    {
        // Current is read on every call rather than cached in the constructor, so each check sees
        // whatever settings object it returns at that moment.
        if (!_settings.Current.IsAuthenticationEnabled)
        {
            systemStatusMessage = new SystemStatusMessage(
                LogEventLevel.Warning,
                "Authentication is disabled. To protect your system, enable authentication in Settings > Users.");
            return true;
        }

        systemStatusMessage = null;
        return false;
    }
}
