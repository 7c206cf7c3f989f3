/*
 * Wraps one store writer and a staged copy of the shared cache, and holds the shared write lock
 * from Begin until Dispose. Commit commits the writer first, then publishes the staged cache, and
 * then disposes. Disposing without committing discards the staged cache, and each path notifies
 * the session and releases the lock exactly once.
 */
using System;
using Flare;

namespace Seq.Metastore.Native;

sealed class NativeDocumentTransaction : IDisposable
{
    /// <summary>
    /// Ids 0, 51, 102 and so on run the cleanup query after they commit.
    /// </summary>
    const int CleanupFrequency = 51;

    readonly Writer _writer;
    readonly ISharedDocumentStoreCache _sharedCache;
    readonly Store _store;
    readonly bool _runCleanup;
    readonly IEndTransactionListener _endTransactionListener;

    bool _completed;
    bool _disposed;
    readonly RecordCacheBuilder _newCacheBuilder;

    public IReadOnlyRecordCache Cache => _newCacheBuilder;

    NativeDocumentTransaction(Writer writer, RecordCacheBuilder newCacheBuilder, ISharedDocumentStoreCache sharedCache, Store store, bool runCleanup, IEndTransactionListener endTransactionListener)
    {
        _writer = writer;
        _sharedCache = sharedCache;
        _store = store;
        _runCleanup = runCleanup;
        _endTransactionListener = endTransactionListener;
        _newCacheBuilder = newCacheBuilder;
    }

    internal static NativeDocumentTransaction Begin(Store store, ISharedDocumentStoreCache sharedCache, IEndTransactionListener endTransactionListener)
    {
        var id = sharedCache.EnterWriteLock();
        RecordCacheBuilder newCacheBuilder;
        Writer writer;
        try
        {
            // The staged cache starts from the snapshot taken under the lock, so no other writer
            // can change it meanwhile.
            newCacheBuilder = sharedCache.Current.ToBuilder();
            writer = store.BeginWrite();
        }
        catch
        {
            // If the builder or writer cannot be created, the lock is released before the
            // exception propagates.
            sharedCache.ExitWriteLock();
            throw;
        }

        var runCleanup = id % CleanupFrequency == 0;

        return new NativeDocumentTransaction(writer, newCacheBuilder, sharedCache, store, runCleanup, endTransactionListener);
    }

    internal TResult Write<TResult>(Func<Writer, RecordCacheBuilder, TResult> withWriter)
    {
        return withWriter(_writer, _newCacheBuilder);
    }

    public void Commit()
    {
        if (_completed || _disposed)
            throw new InvalidOperationException("The transaction has already ended.");

        _completed = true;
        // If the writer's commit throws, the shared cache is not updated; the transaction still
        // counts as completed, so it cannot be committed again.
        var newCache = _newCacheBuilder.ToImmutable();

        _writer.Commit();

        _sharedCache.Update(newCache);

        // The lock is released here, before cleanup, so other writers are not kept waiting on the
        // query.
        Dispose();

        if (_runCleanup)
        {
            using var cancellation = NativeCancellationToken.Create();
            using var cursor = _store.BeginQuery($"select this() from {NativeDocumentStore.DocumentCollectionName} limit 1", cancellation);
            CursorResult result;
            do
            {
                result = cursor.TryMoveNext();
            } while (result.HasRow);
        }
    }

    public void Dispose()
    {
        // A second call does nothing, so Commit's own Dispose and the caller's using dispose do
        // not release the lock twice.
        if (_disposed)
            return;

        _disposed = true;
        _endTransactionListener.OnEndTransaction();
        try
        {
            _writer.Dispose();
        }
        finally
        {
            // The lock is released even if disposing the writer throws.
            _sharedCache.ExitWriteLock();
        }
    }
}
