using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Diagnostics.Status;
using Seq.Migration;
using Serilog.Events;

namespace Seq.Features.Storage;

/// <summary>
/// Shows the progress of the background migration of an older store's extents.
/// </summary>
class StreamMigrationStatusMessageProvider(StreamMigrationStatus status) : ISystemStatusMessageProvider
{
    public string Name => "Storage migration";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        if (status.TryGetStatus(out var message, out var level))
        {
            // Enum.Parse throws unless the level text names a LogEventLevel member; both values
            // are assumed set whenever TryGetStatus returns true.
            systemStatusMessage = new SystemStatusMessage(Enum.Parse<LogEventLevel>(level!), message!);
            return true;
        }

        systemStatusMessage = null;
        return false;
    }
}
