/*
 * Implements the document session API over a Flare store and a shared in-memory cache of document
 * JSON keyed by id. Reads go to the cache only: to the open transaction's builder when there is
 * one, otherwise to the store's current snapshot. Every write goes through Write, which either
 * reuses the open transaction or opens, commits and disposes a one-shot one. Each write changes
 * the store through the Writer and updates the builder in the same step, so the cache matches what
 * gets committed. BeginTransaction and the end callback allow at most one open transaction per
 * session.
 */
using System.Diagnostics.CodeAnalysis;
using Flare;
using Draritro.Documents;
using Draritro.Serialization;

namespace Draritro.Storage.Native;

public sealed class NativeDocumentSession : DocumentSession, IEndTransactionListener
{
    private readonly Store _store;
    private readonly ISharedDocumentStoreCache _sharedCache;
    private NativeDocumentTransaction? _writeTransaction;

    internal NativeDocumentSession(Store store, ISharedDocumentStoreCache sharedCache)
    {
        _store = store;
        _sharedCache = sharedCache;
    }

    /// <summary>
    /// Inside a transaction, reads see this session's uncommitted writes. Outside one, they see the
    /// last committed snapshot.
    /// </summary>
    private IReadOnlyRecordCache Cache => _writeTransaction?.Cache ?? _sharedCache.Current;

    internal NativeDocumentTransaction BeginTransaction()
    {
        if (_writeTransaction is not null)
        {
            throw new InvalidOperationException("A transaction is already in progress.");
        }

        _writeTransaction = NativeDocumentTransaction.Begin(_store, _sharedCache, this);
        return _writeTransaction;
    }

    /// <summary>
    /// The transaction calls this when it is disposed, including from Commit, which lets the
    /// session begin another transaction.
    /// </summary>
    void IEndTransactionListener.OnEndTransaction()
    {
        if (_writeTransaction is null)
        {
            throw new InvalidOperationException("No transaction is in progress.");
        }

        _writeTransaction = null;
    }

    /// <summary>
    /// Ends any open transaction without committing it.
    /// </summary>
    public override void Dispose()
    {
        _writeTransaction?.Dispose();
    }

    /// <summary>
    /// Outside a transaction, an exception from withWriter skips Commit. The using disposal then
    /// releases the write lock, and the shared snapshot stays as it was.
    /// </summary>
    private TResult Write<TResult>(Func<Writer, RecordCacheBuilder, TResult> withWriter)
    {
        if (_writeTransaction is not null)
        {
            return _writeTransaction.Write(withWriter);
        }

        using var writeTransaction = BeginTransaction();
        var result = writeTransaction.Write(withWriter);
        writeTransaction.Commit();
        return result;
    }

    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        if (id is null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        if (Cache.TryGetDocument(id, out var json))
        {
            document = DraritroSerializer.Deserialize<TDocument>(json);
            return true;
        }

        document = default;
        return false;
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        var docPrefix = DraritroDocument.GetIdPrefix<TDocument>();

        // Within a transaction the results are deserialized at once. Outside one, the lazy query
        // runs over the snapshot taken when this method is called.
        if (_writeTransaction is not null)
        {
            return _writeTransaction.Cache.Enumerate()
                .Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal))
                .Select(kvp => DraritroSerializer.Deserialize<TDocument>(kvp.Value))
                .ToList();
        }

        return _sharedCache.Current.Enumerate()
            .Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal))
            .Select(kvp => DraritroSerializer.Deserialize<TDocument>(kvp.Value));
    }

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<T>()
    {
        var docPrefix = DraritroDocument.GetIdPrefix<T>();
        return Cache.Enumerate()
            .Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal));
    }

    public override bool Remove<TDocument>(string id)
    {
        if (id is null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        return Write((writer, cache) =>
        {
            // An id missing from the cache returns false and never touches the store.
            if (cache.TryGetRecordId(id, out var recordId))
            {
                writer.Remove(NativeDocumentStore.DocumentCollectionName, recordId);
                cache.Unmap(id);
                return true;
            }

            return false;
        });
    }

    public override void Store(IIdentifiable document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (document.Id is null)
        {
            throw new ArgumentException("A document id must be allocated.");
        }

        // The id comes from the document itself, so the embedded-id check done in Import is not
        // needed here.
        ImportTrusted(document.Id, DraritroSerializer.Serialize(document));
    }

    public override void Import(string id, string json)
    {
        if (id is null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        if (json is null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        // Only the Id is read. Other properties pass through ExtensionData and survive
        // re-serialization.
        var document = DraritroSerializer.Deserialize<IdentifiableDocument>(json);

        // For example, id `a` with an embedded Id of `b` throws. An embedded Id that is missing
        // gets `a` written into the stored JSON.
        if (document.Id != id)
        {
            if (document.Id is not null)
            {
                throw new InvalidDataException(
                    $"The document with id `{id}` contains a different embedded Id property `{document.Id}`.");
            }

            Serilog.Log.Warning("Updating document {DocumentId} to include its own embedded id", id);
            document.Id = id;
        }

        var serialized = DraritroSerializer.Serialize(document);
        ImportTrusted(id, serialized);
    }

    private void ImportTrusted(string id, string json)
    {
        Write((writer, cache) =>
        {
            // An id that is already mapped keeps its record key, so storing the same id again
            // overwrites one record rather than adding a second.
            if (!cache.TryGetRecordId(id, out var recordId))
            {
                recordId = new Key(Guid.NewGuid());
            }

            writer.Put(NativeDocumentStore.DocumentCollectionName, recordId, DocumentEncoding.Encode(json));
            cache.Map(id, recordId, json);
            return 0;
        });
    }
}
