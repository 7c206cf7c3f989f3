/*
 * Contract for components that write diagnostic report sections; Order defaults to 100.
 */
#nullable enable

namespace Seq.Diagnostics.Reports;

public interface IDiagnosticReporter
{
    void Report(DiagnosticReport report);
    
    int Order => 100;
}
