using System;
using Seq.Diagnostics.Logging;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters
{
    /// <summary>
    /// Reports the Seq version, .NET runtime version and OS caption; the startup log line comes from
    /// <see cref="EnvironmentInformationWriter"/>.
    /// </summary>
    class EnvironmentInformationReporter : IDiagnosticReporter
    {
        void IDiagnosticReporter.Report(DiagnosticReport report)
        {
            using (var s = report.BeginDataSection("System"))
            {
                s.WriteData("Seq Version", Program.Version);
                s.WriteData(".NET Version", Environment.Version);
                s.WriteData("Operating System", EnvironmentInformationWriter.GetOSDescription());
            }
        }

        int IDiagnosticReporter.Order => 1;
    }
}
