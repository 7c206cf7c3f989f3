using Seq.Diagnostics.Reports;

namespace Seq.Engine.Diagnostics.Reporting;

/// <summary>
/// Produces diagnostic reports for a runtime.
/// </summary>
public interface IDiagnosticReporter
{
    void Report(DiagnosticReport report);

    /// <summary>
    /// Lower values run earlier; this sets where the sections appear in the report.
    /// </summary>
    int Order { get; }
}
