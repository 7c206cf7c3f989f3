using Flare.Native.Ffi;

namespace Flare.Native;

/// <summary>
/// A set of related collections with operations for coordinating
/// readers and writers.
/// </summary>
/// <remarks>
/// <para>
/// It is recommended that callers invoke the various lifecycle transition methods to
/// implement a robust coordination protocol based on leadership fencing within the system.
/// </para>
/// </remarks>
public sealed class Store : IDisposable
{
    private readonly StoreHandle _handle;
    private readonly string _path;

    private Store(StoreHandle handle, string path)
    {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        // The path is used only to name the store in disposal errors.
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// Promotes this store from the read-only mode to the read-write mode.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method should be used to promote a follower store to read-write mode
    /// just prior to initiating a (successful!) transition to leader.
    /// </para>
    /// </remarks>
    public void Promote()
    {
        EnsureOpen();
        Bindings.StorePromote(_handle, Result.NonSuccessResultHandling.Throw());
    }

    /// <summary>
    /// Demotes this store from the read-write mode to the read-only mode.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method should be used to demote a leader store to read-only mode
    /// just prior to initiating a (successful!) transition to follower.
    /// </para>
    /// </remarks>
    public void MakeReadOnly()
    {
        EnsureOpen();
        Bindings.StoreMakeReadOnly(_handle, Result.NonSuccessResultHandling.Throw());
    }

    /// <summary>
    /// Voluntarily relinquishes leadership.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method relinquishes leadership by incrementing the fence so
    /// that other stores won't consider us to be the leader unless we
    /// re-accept leadership and increment the fence again.
    /// </para>
    /// <para>
    /// Once leadership has been relinquished it may be re-accepted by any
    /// store instance, including this one.  Re-accepting leadership causes
    /// all previously fenced writers to be invalidated.
    /// </para>
    /// <para>
    /// If this instance was the leader, it will also cancel any ongoing writes
    /// to gate their successful completion.  This action will have no effect
    /// on concurrent reads as they do not require special leadership privileges.
    /// </para>
    /// </remarks>
    public void RelinquishLeadership()
    {
        EnsureOpen();
        // Per the remarks, ongoing writes on a leader are canceled here. A Writer from BeginWrite
        // may then fail its Commit.
        Bindings.StoreRelinquishLeadership(_handle, Result.NonSuccessResultHandling.Throw());
    }

    /// <summary>
    /// Tries to accept leadership immediately without waiting.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method increments the fence and tries to acquire the lock without
    /// blocking.  If successful, we're now the leader and all previously fenced
    /// writers are invalidated.
    /// </para>
    /// <para>
    /// Once leadership has been acquired you should <see cref="Promote"/>
    /// the store to allow writes from this process.
    /// </para>
    /// </remarks>
    public bool TryAcceptLeadership(NativeCancellationToken cancel)
    {
        // The null check comes before EnsureOpen, so a null token is reported as
        // ArgumentNullException even on a disposed store.
        if (cancel == null)
        {
            throw new ArgumentNullException(nameof(cancel));
        }

        EnsureOpen();
        // The native token lets the attempt observe cancellation. result is true only when
        // leadership was acquired, and nothing here retries on false.
        Bindings.StoreTryAcceptLeadership(_handle, cancel.Handle, out var result,
            Result.NonSuccessResultHandling.Throw());
        return result;
    }

    public Writer BeginWrite()
    {
        EnsureOpen();
        // Leadership and read-write mode are not checked here. Any refusal comes from the native
        // call and is handled by the Throw policy.
        Bindings.WriteBegin(_handle, out var handle, Result.NonSuccessResultHandling.Throw());
        return new Writer(handle);
    }

    public void Dispose()
    {
        // After disposal, every other member here throws ObjectDisposedException through
        // EnsureOpen.
        _handle.Close();
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed)
        {
            // The path is included so the message identifies which store was disposed.
            throw new ObjectDisposedException("Store", "The store at `" + _path + "` has been disposed.");
        }
    }
}
