/*
 * Copies the events returned by IngestionLog.Read into an "Ingestion Log" text section of the
 * report, one compact JSON document per event.
 */
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Ingestion;

namespace Seq.Diagnostics.Reporters;

class IngestionLogReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        var logEvents = IngestionLog.Read();

        var jsonFormatter = new Serilog.Formatting.Compact.CompactJsonFormatter();
        using var textSection = report.BeginTextSection("Ingestion Log");
        foreach (var logEvent in logEvents)
        {
            // The formatter ends each event with a newline, so events land on separate lines.
            jsonFormatter.Format(logEvent, textSection);
        }
    }

    public int Order => 101;
}
