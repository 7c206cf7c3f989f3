/*
 * Wraps one Flare write, done under the store's write lock, together with a builder copied from
 * the current cache snapshot. Begin takes the lock and Dispose releases it, and Commit also calls
 * Dispose. So only one transaction runs at a time, and its builder cannot miss another
 * transaction's commit. Commit publishes the builder as the new snapshot only after the store
 * commit succeeds.
 */
using Flare;

namespace Draritro.Storage.Native;

internal sealed class NativeDocumentTransaction : IDisposable
{
    private const int CleanupFrequency = 51;

    private readonly Writer _writer;
    private readonly RecordCacheBuilder _newCacheBuilder;
    private readonly ISharedDocumentStoreCache _sharedCache;
    private readonly Store _store;
    /// <summary>
    /// True for counter values 0, 51, 102 and so on. Every CleanupFrequency-th transaction runs an
    /// extra query after it commits.
    /// </summary>
    private readonly bool _runCleanup;
    private readonly IEndTransactionListener _endTransactionListener;

    private bool _completed;
    private bool _disposed;

    public IReadOnlyRecordCache Cache => _newCacheBuilder;

    private NativeDocumentTransaction(
        Writer writer,
        RecordCacheBuilder newCacheBuilder,
        ISharedDocumentStoreCache sharedCache,
        Store store,
        bool runCleanup,
        IEndTransactionListener endTransactionListener)
    {
        _writer = writer;
        _newCacheBuilder = newCacheBuilder;
        _sharedCache = sharedCache;
        _store = store;
        _runCleanup = runCleanup;
        _endTransactionListener = endTransactionListener;
    }

    internal static NativeDocumentTransaction Begin(
        Store store,
        ISharedDocumentStoreCache sharedCache,
        IEndTransactionListener endTransactionListener)
    {
        int currentCount;
        RecordCacheBuilder newCacheBuilder;
        Writer writer;
        currentCount = sharedCache.EnterWriteLock();
        // If copying the cache or starting the write throws, the lock is released here, because no
        // transaction object exists yet to release it.
        try
        {
            newCacheBuilder = sharedCache.Current.ToBuilder();
            writer = store.BeginWrite();
        }
        catch
        {
            sharedCache.ExitWriteLock();
            throw;
        }

        return new(
            writer,
            newCacheBuilder,
            sharedCache,
            store,
            currentCount % CleanupFrequency == 0,
            endTransactionListener);
    }

    internal TResult Write<TResult>(Func<Writer, RecordCacheBuilder, TResult> withWriter)
    {
        return withWriter(_writer, _newCacheBuilder);
    }

    public void Commit()
    {
        if (_completed || _disposed)
        {
            throw new InvalidOperationException("The transaction has already ended.");
        }

        _completed = true;

        // The snapshot is built first but published only after _writer.Commit returns. If the
        // store commit throws, the shared cache keeps its old value and the caller's disposal
        // frees the lock.
        var newCache = _newCacheBuilder.ToImmutable();
        _writer.Commit();
        _sharedCache.Update(newCache);
        Dispose();

        // This runs after Dispose, so the lock is already released while the single-row read is
        // drained.
        if (_runCleanup)
        {
            using var cancel = NativeCancellationToken.Create();
            using var cursor = _store.BeginQuery(
                """
                select this() from metastore limit 1
                """,
                cancel);

            while (cursor.TryMoveNext() is { HasRow: true })
            {
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The listener is told first, so the session stops routing writes here even if disposing
        // the writer throws. The finally releases the lock in every case.
        _endTransactionListener.OnEndTransaction();
        try
        {
            _writer.Dispose();
        }
        finally
        {
            _sharedCache.ExitWriteLock();
        }
    }
}
