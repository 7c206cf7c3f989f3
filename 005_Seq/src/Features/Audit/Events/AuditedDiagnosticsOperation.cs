/*
 * Holds the Diagnostics audit category and its two Record-kind operations, requests for the
 * ingestion log and for the full diagnostic report, each a constant equal to its member name.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events;

[AuditEventCategory("Diagnostics")]
static class AuditedDiagnosticsOperation
{
    [Description("Events relating to Seq's inbuilt diagnostics.")]
    public const string Category = "Diagnostics";

    [AuditSequence(AuditEventSequence.Record)]
    [Description("A request to download or view the ingestion log.")]
    public const string ProduceIngestionLog = "ProduceIngestionLog";

    [AuditSequence(AuditEventSequence.Record)]
    [Description("A request to download the full system diagnostic report.")]
    public const string ProduceDiagnosticReport = "ProduceDiagnosticReport";
}
