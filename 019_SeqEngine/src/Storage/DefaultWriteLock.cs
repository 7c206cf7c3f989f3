/*
 * A plain Monitor-based write lock. Acquire waits up to the given timeout and returns false if it
 * expires. Release must come from the acquiring thread.
 */
namespace Seq.Engine.Storage;

class DefaultWriteLock : WriteLock
{
    public DefaultWriteLock (TimeSpan acquireTimeout)
    {
        _acquireTimeout = acquireTimeout;
    }

    public override bool TryAcquireWriteLock()
    {
        return Monitor.TryEnter (_lock, _acquireTimeout);
    }

    public override void ReleaseWriteLock()
    {
        Monitor.Exit (_lock);
    }

    readonly object _lock = new();
    readonly TimeSpan _acquireTimeout;
}
