/*
 * Reads one boolean from sys_memory_controller on every call and returns a warning status message
 * while safe mode is on; otherwise it returns no message.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Events;
using Seq.Server.Features.Diagnostics.ServerStatus;
using Serilog.Events;

namespace Seq.Server.Features.Diagnostics.NativeStorage;

class SafeModeStatusMessageProvider : IServerStatusMessageProvider
{
    readonly IEventStore _eventStore;

    public SafeModeStatusMessageProvider(IEventStore eventStore)
    {
        _eventStore = eventStore;
    }

    public bool TryGetServerStatusMessage([NotNullWhen(true)] out ServerStatusMessage? serverStatusMessage)
    {
        // Both Single calls throw unless the query yields exactly one row holding exactly one
        // value, and Cast throws if that value is not a bool.
        var safeMode = _eventStore.Query("select safe_mode from sys_memory_controller")
            .Single().ColumnValues.Cast<bool>().Single();
            
        if (safeMode)
        {
            serverStatusMessage = new ServerStatusMessage(LogEventLevel.Warning,
                "Seq has switched temporarily into safe mode due to a low system memory event.");
            return true;
        }
            
        serverStatusMessage = null;
        return false;
    }
}
