/*
 * Writes one text section that lists the current status message of each injected provider, one
 * line per message with its level in parentheses.
 */
using System.Collections.Generic;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Status;

class SystemStatusMessageReporter : IDiagnosticReporter
{
    readonly IEnumerable<ISystemStatusMessageProvider> _providers;

    public SystemStatusMessageReporter(IEnumerable<ISystemStatusMessageProvider> providers)
    {
        _providers = providers;
    }

    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginTextSection("Server Status Messages");        
        foreach (var provider in _providers)
        {
            // A provider with no message set is skipped, so the section can hold only its heading.
            if (provider.TryGetSystemStatusMessage(out var message))
                section.WriteLine($"{message!.Message} ({message.Level})");
        }
    }
}
