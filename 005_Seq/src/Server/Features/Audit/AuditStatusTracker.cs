/*
 * Keeps the outcome of the most recent audit attempt under a lock and exposes it to diagnostics
 * and system status. A failure stays reported until a later success overwrites it.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Diagnostics.Status;

namespace Seq.Server.Features.Audit;

class AuditStatusTracker : ISystemStatusMessageProvider
{
    readonly Lock _lock = new();

    bool _lastAuditEventSuccessful = true;
    string? _error;

    public void SetLastAuditingResult(bool wasSuccessful, Exception? exception)
    {
        using (_lock.EnterScope())
        {
            _lastAuditEventSuccessful = wasSuccessful;
            _error = exception?.ToString();
        }
    }

    public bool WasLastAuditEventSuccessful(out string? error)
    {
        using (_lock.EnterScope())
        {
            // The error is returned only while the last attempt is a failure.
            error = _lastAuditEventSuccessful ? null : _error;
            return _lastAuditEventSuccessful;
        }
    }

    string ISystemStatusMessageProvider.Name => "Auditing";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        using (_lock.EnterScope())
        {
            // Produces an Error-level status message only while the latest attempt has failed.
            if (!_lastAuditEventSuccessful)
            {
                systemStatusMessage = new SystemStatusMessage(
                    Serilog.Events.LogEventLevel.Error,
                    "The last audit event could not be recorded.");
                return true;
            }

            systemStatusMessage = null;
            return false;
        }
    }
}
