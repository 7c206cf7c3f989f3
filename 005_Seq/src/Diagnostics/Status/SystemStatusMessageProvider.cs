using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Seq.Diagnostics.Status;

/// <summary>
/// A status message provider that holds the last message set on it until it is reset.
/// </summary>
abstract class SystemStatusMessageProvider : ISystemStatusMessageProvider
{
    SystemStatusMessage? _message;

    public abstract string Name { get; }

    public void SetSystemStatusMessage(SystemStatusMessage message)
    {
        Volatile.Write(ref _message, message ?? throw new ArgumentNullException(nameof(message)));
    }

    public void Reset()
    {
        Volatile.Write(ref _message, null);
    }

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        systemStatusMessage = Volatile.Read(ref _message);
        return systemStatusMessage != null;
    }
}
