namespace Seq.Engine.Storage;

/// <summary>
/// Contract for write locks: a try-acquire that reports failure as false, paired with a release.
/// </summary>
abstract class WriteLock
{
    public abstract bool TryAcquireWriteLock();
    public abstract void ReleaseWriteLock();
}
