/*
 * Adds up to 10,000 lines from the server's rolling metrics files to a diagnostic report. The file
 * path format comes from the effective internal log path and the hosting instance name, and the
 * tail itself is read through RollingFileTail.
 */
using System;

using Seq.Cli.Diagnostics;
using Seq.Config;
using Seq.Diagnostics.Reports;
using Seq.Web.Host;

namespace Seq.Diagnostics.Reporters;

class ServerMetricsReporter : IDiagnosticReporter
{
    readonly SeqDiagnosticsConfig _diagnosticsConfig;
    readonly HostingConfiguration _hostingConfiguration;

    public ServerMetricsReporter(SeqDiagnosticsConfig diagnosticsConfig, HostingConfiguration hostingConfiguration)
    {
        // Both configurations are required, so Report can use them without null checks.
        _diagnosticsConfig = diagnosticsConfig ?? throw new ArgumentNullException(nameof(diagnosticsConfig));
        _hostingConfiguration = hostingConfiguration ?? throw new ArgumentNullException(nameof(hostingConfiguration));
    }

    public void Report(DiagnosticReport report)
    {
        var pathFormat = DefaultLoggerConfiguration.GetRollingMetricsFilePathFormat(
            _diagnosticsConfig.GetEffectiveInternalLogPath(), _hostingConfiguration.InstanceName);

        RollingFileTail.Write(report, "Server Metrics", pathFormat, 10_000);
    }

    public int Order => 104;
}
