/*
 * A write lock built on a Monitor over a private object. While the lock is held, the owning thread
 * runs at AboveNormal priority. Release puts back the priority saved at acquire time.
 */
namespace Seq.Engine.Storage;

class BoostedWriteLock : WriteLock
{
    public BoostedWriteLock (TimeSpan acquireTimeout)
    {
        _acquireTimeout = acquireTimeout;
    }

    public override bool TryAcquireWriteLock()
    {
        if (!Monitor.TryEnter (_lock, _acquireTimeout))
            return false;
        
        try
        {
            _originalPriority = Thread.CurrentThread.Priority;
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        }
        catch { _originalPriority= null; }

        return true;
    }

    public override void ReleaseWriteLock()
    {
        var originalPriority = _originalPriority;
        // The field is cleared before Monitor.Exit, so the next holder starts with no saved
        // priority. Exit must run on the thread that acquired the lock.
        _originalPriority = null;

        try
        {
            if (originalPriority != null)
                Thread.CurrentThread.Priority = originalPriority.Value;
        }
        catch {}

        Monitor.Exit (_lock);
    }

    readonly object _lock = new();
    readonly TimeSpan _acquireTimeout;
    ThreadPriority? _originalPriority;
}
