using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Seq.Diagnostics.Reports;

namespace Seq.Engine.Diagnostics.Reporting;

/// <summary>
/// Builds one report from every reporter, in a fixed order, and writes it once.
/// </summary>
public class DiagnosticReportCollector
{
    private readonly IEnumerable<IDiagnosticReporter> _reporters;

    public DiagnosticReportCollector(IEnumerable<IDiagnosticReporter> reporters)
    {
        _reporters = reporters ?? throw new ArgumentNullException(nameof(reporters));
    }

    /// <summary>
    /// Produces a diagnostic report through <see cref="IDiagnosticReporter"/> and writes it into <paramref name="output"/>.
    /// </summary>
    public void CollectDiagnosticReport(TextWriter output)
    {
        var diagnosticReport = new DiagnosticReport();

        // Execute reporters
        foreach (var reporter in _reporters.OrderBy(r => r.Order))
        {
            // A failing reporter must not stop the ones after it or lose the sections already
            // written, so each call is isolated.
            try
            {
                reporter.Report(diagnosticReport);
            }
            catch (Exception reporterError)
            {
                // If reporter fails, catch error and write it instead (rather than failing the whole collection).
                Log.Error(reporterError, "Diagnostic reporter failed during collection");
                using (var section = diagnosticReport.BeginTextSection("Error"))
                {
                    // The reporter's ToString() names the failed reporter here, and the exception
                    // text follows on the next line.
                    section.WriteLine($"Diagnostic reporter {reporter} failed.");
                    section.WriteLine(reporterError);
                }
            }
        }

        // Write report to the output stream
        diagnosticReport.Complete(output);
    }
}
