/*
 * Adds an Auditing section to a diagnostic report. It states whether auditing is enabled and, if
 * so, whether the last audit write failed, with the recorded error text. It reads IsEnabled from
 * the audit log and the outcome from AuditStatusTracker; Order fixes its position among reporters.
 */
using Seq.Diagnostics.Reports;
using System;

namespace Seq.Features.Audit;

class AuditingStatusDiagnosticReporter : IDiagnosticReporter
{
    IAuditLog _auditLog;
    AuditStatusTracker _auditStatusTracker;

    public AuditingStatusDiagnosticReporter(IAuditLog auditLog, AuditStatusTracker auditStatusTracker)
    {
        _auditLog = auditLog;
        _auditStatusTracker = auditStatusTracker;
    }

    public void Report(DiagnosticReport report)
    {
        using (var writer = report.BeginTextSection("Auditing"))
        {
            if (_auditLog.IsEnabled == false)
            {
                writer.WriteLine("Auditing is not enabled.");
                return;
            }

            writer.WriteLine("Auditing is enabled.");
            var wasSuccessful = _auditStatusTracker.WasLastAuditEventSuccessful(out var error);
            if (!wasSuccessful)
            {
                writer.WriteLine(" The last auditing attempt failed:");
                writer.Write(error ?? "<no error information available>" + Environment.NewLine);
            }
        }
    }

    public int Order => 17;
}
