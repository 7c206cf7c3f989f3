/*
 * Writes an Auditing section to diagnostic reports, stating whether auditing is enabled and, if
 * the latest audit attempt failed, the recorded error text.
 */
using Seq.Diagnostics.Reports;

namespace Seq.Server.Features.Audit;

class AuditingStatusDiagnosticReporter : IDiagnosticReporter
{
    IAuditLog _auditLog;
    AuditStatusTracker _lastAuditTracker;

    public AuditingStatusDiagnosticReporter(IAuditLog auditLog, AuditStatusTracker auditStatusTracker)
    {
        _auditLog = auditLog;
        _lastAuditTracker = auditStatusTracker;
    }

    public void Report(DiagnosticReport report)
    {
        using var writer = report.BeginTextSection("Auditing");

        if (!_auditLog.IsEnabled)
        {
            writer.WriteLine("Auditing is not enabled.");
            return;
        }

        writer.WriteLine("Auditing is enabled.");

        if (!_lastAuditTracker.WasLastAuditEventSuccessful(out var lastError))
        {
            writer.WriteLine(" The last auditing attempt failed:");
            // A failure with no stored exception still produces a line, using the placeholder
            // text.
            writer.Write((lastError ?? "<no error information available>") + Environment.NewLine);
        }
    }

    public int Order => 17;
}
