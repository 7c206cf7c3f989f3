using System.Collections.Generic;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics.ServerStatus;

class ServerStatusMessageReporter : IDiagnosticReporter
{
    readonly IEnumerable<IServerStatusMessageProvider> _providers;

    public ServerStatusMessageReporter(IEnumerable<IServerStatusMessageProvider> providers)
    {
        _providers = providers;
    }

    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginTextSection("Server Status Messages");        
        foreach (var provider in _providers)
        {
            // Providers with no current message are skipped, so the section may hold only its
            // header; a true result means the message is non-null.
            if (provider.TryGetServerStatusMessage(out var message))
                section.WriteLine($"{message!.Message} ({message.Level})");
        }
    }
}
