/*
 * Holds the outcome of the most recent audit write under one lock, so readers always see a
 * matching success flag and error text. It starts as successful. A failure is reported to direct
 * callers and as an Error-level system status message, and the next success clears it.
 */
using JetBrains.Annotations;
using Seq.Diagnostics.Status;
using Serilog.Events;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Seq.Features.Audit;

class AuditStatusTracker : ISystemStatusMessageProvider
{
    readonly Lock _lock = new();
    bool _lastAuditEventSuccessful = true;
    string? _error;

    public void SetLastAuditingResult(bool wasSuccessful, Exception? exception)
    {
        using var scope = _lock.EnterScope();
        _lastAuditEventSuccessful = wasSuccessful;
        _error = exception?.ToString();
    }

    public bool WasLastAuditEventSuccessful(out string? error)
    {
        using var scope = _lock.EnterScope();
        error = _lastAuditEventSuccessful ? null : _error;
        return _lastAuditEventSuccessful;
    }

    string ISystemStatusMessageProvider.Name => "Auditing";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        using var scope = _lock.EnterScope();
        if (!_lastAuditEventSuccessful)
        {
            systemStatusMessage = new SystemStatusMessage(LogEventLevel.Error, "The last audit event could not be recorded.");
            return true;
        }

        systemStatusMessage = null;
        return false;
    }
}
