/*
 * Runs every registered reporter in ascending Order against one shared report, then writes the
 * finished report to the given writer. A reporter that throws is logged and recorded as an Error
 * section, and the remaining reporters still run.
 */
using Serilog;

namespace Seq.Diagnostics.Reports;

public class DiagnosticReportCollector
{
    readonly IEnumerable<IDiagnosticReporter> _reporters;

    public DiagnosticReportCollector(IEnumerable<IDiagnosticReporter> reporters)
    {
        _reporters = reporters ?? throw new ArgumentNullException(nameof(reporters));
    }

    public void CollectDiagnosticReport(TextWriter output)
    {
        var report = new DiagnosticReport();
        // OrderBy is a stable sort, so reporters that share an Order value keep their injected
        // sequence.
        foreach (var reporter in _reporters.OrderBy(r => r.Order))
        {
            try
            {
                reporter.Report(report);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Diagnostic reporter failed during collection");
                using var errorWriter = report.BeginTextSection("Error");
                errorWriter.WriteLine($"Diagnostic reporter {reporter} failed.");
                errorWriter.WriteLine(ex);
            }
        }
            
        report.Complete(output);
    }
}
