using System.Text;
using Flare.Native.Ffi;
using Flare.Native.Util;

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
    /// Opens the store at <paramref name="path"/>, creating it when it does not exist.
    /// </summary>
    public static unsafe Store OpenStandalone(string path, bool enableCaching)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        var pathUtf8 = Encoding.UTF8.GetBytes(path);
        fixed (byte* pathPtr = Fixable.Array(pathUtf8))
        {
            Bindings.StoreOpen((nint)pathPtr, (nuint)pathUtf8.Length, enableCaching, out var handle, Result.NonSuccessResultHandling.Throw());
            return new Store(handle, path);
        }
    }

    /// <summary>
    /// Opens the store at <paramref name="path"/> as a node of a cluster. A null PFX path or
    /// password is sent as an empty string.
    /// </summary>
    public static unsafe Store OpenClustered(string path, bool enableCaching, string nodeName, NodeRole initialRole,
        string listenEndpoint, string? listenPfxPath, string? listenPfxPassword, string nextPeerEndpoint, string authenticationKey)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        var pathUtf8 = Encoding.UTF8.GetBytes(path);
        var nodeNameUtf8 = Encoding.UTF8.GetBytes(nodeName ?? throw new ArgumentNullException(nameof(nodeName)));
        var listenEndpointUtf8 = Encoding.UTF8.GetBytes(listenEndpoint ?? throw new ArgumentNullException(nameof(listenEndpoint)));
        var listenPfxPathUtf8 = Encoding.UTF8.GetBytes(listenPfxPath ?? "");
        var listenPfxPasswordUtf8 = Encoding.UTF8.GetBytes(listenPfxPassword ?? "");
        var nextPeerEndpointUtf8 = Encoding.UTF8.GetBytes(nextPeerEndpoint ?? throw new ArgumentNullException(nameof(nextPeerEndpoint)));
        var authenticationKeyUtf8 = Encoding.UTF8.GetBytes(authenticationKey ?? throw new ArgumentNullException(nameof(authenticationKey)));

        fixed (byte* pathPtr = Fixable.Array(pathUtf8), nodeNamePtr = Fixable.Array(nodeNameUtf8),
               listenEndpointPtr = Fixable.Array(listenEndpointUtf8), listenPfxPathPtr = Fixable.Array(listenPfxPathUtf8),
               listenPfxPasswordPtr = Fixable.Array(listenPfxPasswordUtf8), nextPeerEndpointPtr = Fixable.Array(nextPeerEndpointUtf8),
               authenticationKeyPtr = Fixable.Array(authenticationKeyUtf8))
        {
            Bindings.StoreOpenClustered((nint)pathPtr, (nuint)pathUtf8.Length, enableCaching,
                (nint)nodeNamePtr, (nuint)nodeNameUtf8.Length, initialRole,
                (nint)listenEndpointPtr, (nuint)listenEndpointUtf8.Length,
                (nint)listenPfxPathPtr, (nuint)listenPfxPathUtf8.Length,
                (nint)listenPfxPasswordPtr, (nuint)listenPfxPasswordUtf8.Length,
                (nint)nextPeerEndpointPtr, (nuint)nextPeerEndpointUtf8.Length,
                (nint)authenticationKeyPtr, (nuint)authenticationKeyUtf8.Length,
                out var handle, Result.NonSuccessResultHandling.Throw());
            return new Store(handle, path);
        }
    }

    /// <summary>
    /// Reads the keys and values within <paramref name="range"/> in the given order.
    /// </summary>
    public Reader BeginRead(Range range, Ordering ordering)
    {
        EnsureOpen();
        ReaderHandle? handle = null;
        WithNativeRange(range, nativeRange => Bindings.ReadBegin(_handle, nativeRange, ordering, out handle, Result.NonSuccessResultHandling.Throw()));
        return new Reader(handle!);
    }

    public unsafe Cursor BeginQuery(Query query, NativeCancellationToken cancel)
    {
        if (cancel == null) throw new ArgumentNullException(nameof(cancel));
        EnsureOpen();

        var textUtf8 = Encoding.UTF8.GetBytes(query.Text);
        var indexExpressionUtf8 = query.IndexExpression == null ? null : Encoding.UTF8.GetBytes(query.IndexExpression);
        // The text and index expression are pinned only for the duration of this call.
        fixed (byte* textPtr = Fixable.Array(textUtf8), indexExpressionPtr = indexExpressionUtf8)
        {
            var nativeQuery = new FlareQuery(query.Now, (nint)textPtr, (nuint)textUtf8.Length, query.Lower, query.Upper,
                query.Ordering, (nint)indexExpressionPtr, (nuint)(indexExpressionUtf8?.Length ?? 0));
            Bindings.QueryBegin(_handle, (nint)(&nativeQuery), cancel.Handle, out var cursor, Result.NonSuccessResultHandling.Throw());
            return new Cursor(cursor);
        }
    }

    /// <summary>
    /// Begins indexing the content that the given indexes have not yet seen. Returns false when
    /// there is none.
    /// </summary>
    public unsafe bool TryBeginIndex(Guid[] indexIds, out Indexer indexer)
    {
        if (indexIds == null) throw new ArgumentNullException(nameof(indexIds));
        EnsureOpen();

        fixed (Guid* indexIdsPtr = Fixable.Array(indexIds))
        {
            var result = Bindings.IndexBegin(_handle, (nint)indexIdsPtr, (nuint)indexIds.Length, out var handle, Result.NonSuccessResultHandling.ForEnumerator());
            if (result.IsDone())
            {
                handle.Dispose();
                indexer = null!;
                return false;
            }

            result.EnsureSuccess();
            indexer = new Indexer(handle);
            return true;
        }
    }

    public Deleter BeginDelete(Range range)
    {
        EnsureOpen();
        DeleterHandle? handle = null;
        WithNativeRange(range, nativeRange => Bindings.DeleteBegin(_handle, nativeRange, out handle, Result.NonSuccessResultHandling.Throw()));
        return new Deleter(handle!);
    }

    /// <summary>
    /// Like <see cref="BeginDelete"/>, but <paramref name="bookmark"/> reports where a deletion
    /// that stops early has got to, or null when it covers the whole range.
    /// </summary>
    public Deleter BeginDeleteIncremental(Range range, out Key? bookmark)
    {
        EnsureOpen();
        DeleterHandle? handle = null;
        var nativeBookmark = default(Key);
        var bookmarkHasValue = false;
        WithNativeRange(range, nativeRange => Bindings.DeleteBeginIncremental(_handle, nativeRange, out handle, out nativeBookmark, out bookmarkHasValue,
            Result.NonSuccessResultHandling.Throw()));
        bookmark = bookmarkHasValue ? nativeBookmark : null;
        return new Deleter(handle!);
    }

    /// <summary>
    /// Removes everything within <paramref name="range"/>.
    /// </summary>
    public void Truncate(Range range)
    {
        EnsureOpen();
        WithNativeRange(range, nativeRange => Bindings.Truncate(_handle, nativeRange, Result.NonSuccessResultHandling.Throw()));
    }

    public unsafe void CreateDocumentCollectionIfNotExists(string name)
    {
        EnsureOpen();
        var nameUtf8 = Encoding.UTF8.GetBytes(name ?? throw new ArgumentNullException(nameof(name)));
        fixed (byte* namePtr = Fixable.Array(nameUtf8))
        {
            Bindings.CreateDocumentCollectionIfNotExists(_handle, (nint)namePtr, (nuint)nameUtf8.Length, Result.NonSuccessResultHandling.Throw());
        }
    }

    public unsafe DocumentCollectionWriter BeginDocumentCollectionWrite(string name)
    {
        EnsureOpen();
        var nameUtf8 = Encoding.UTF8.GetBytes(name ?? throw new ArgumentNullException(nameof(name)));
        fixed (byte* namePtr = Fixable.Array(nameUtf8))
        {
            Bindings.DocumentCollectionWriteBegin(_handle, (nint)namePtr, (nuint)nameUtf8.Length, out var handle, Result.NonSuccessResultHandling.Throw());
            return new DocumentCollectionWriter(handle);
        }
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

    /// <summary>
    /// The index expression is pinned only for the duration of the call.
    /// </summary>
    private static unsafe void WithNativeRange(Range range, Func<nint, Result.FlareResult> call)
    {
        var indexExpressionUtf8 = range.IndexExpression == null ? null : Encoding.UTF8.GetBytes(range.IndexExpression);
        fixed (byte* indexExpressionPtr = indexExpressionUtf8)
        {
            var nativeRange = new FlareRange(range.Lower, range.Upper, (nint)indexExpressionPtr, (nuint)(indexExpressionUtf8?.Length ?? 0));
            call((nint)(&nativeRange));
        }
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
