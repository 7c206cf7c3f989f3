/*
 * Loads, stores, removes and imports JSON documents for one session, reading from an in-memory
 * cache of id-to-record mappings rather than from the store. Reads use the open transaction's
 * staged cache when there is one, and otherwise the store's current shared snapshot. Every change
 * goes through Write. Write either joins the session's open transaction or opens, commits and
 * disposes a transaction just for that change. A change updates the staged cache only after the
 * writer accepts the record, and the shared cache changes only when the transaction commits. The
 * transaction clears the session's reference through OnEndTransaction when it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Flare;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;
using Serilog;

namespace Seq.Metastore.Native;

public sealed class NativeDocumentSession : DocumentSession, IEndTransactionListener
{
    readonly Store _store;
    readonly ISharedDocumentStoreCache _sharedCache;
    /// <summary>
    /// Set by BeginTransaction and cleared by OnEndTransaction, so a session holds at most one open
    /// transaction at a time.
    /// </summary>
    NativeDocumentTransaction? _writeTransaction;

    internal NativeDocumentSession(Store store, ISharedDocumentStoreCache sharedCache)
    {
        _store = store;
        _sharedCache = sharedCache;
    }

    /// <summary>
    /// Inside a transaction, reads see that transaction's own uncommitted changes.
    /// </summary>
    IReadOnlyRecordCache Cache => _writeTransaction?.Cache ?? _sharedCache.Current;

    internal NativeDocumentTransaction BeginTransaction()
    {
        if (_writeTransaction != null)
            throw new InvalidOperationException("A transaction is already in progress.");

        // Begin blocks until the store's write lock is free, so a second session's transaction
        // waits here until the first one ends.
        _writeTransaction = NativeDocumentTransaction.Begin(_store, _sharedCache, this);

        return _writeTransaction;
    }

    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        // The cached JSON is deserialized on each call, so every load returns a new object.
        if (Cache.TryGetDocument(id, out var json))
        {
            document = DocumentSerializer.Deserialize<TDocument>(json);
            return true;
        }
        else
        {
            document = default;
            return false;
        }
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        var docPrefix = MetastoreDocument.GetIdPrefix<TDocument>();

        // Inside a transaction the results are deserialized at once into a list; otherwise the
        // snapshot is taken now but each document is deserialized only as the caller enumerates.
        if (_writeTransaction != null)
        {
            return _writeTransaction.Cache.Enumerate()
                .Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal))
                .Select(kvp => DocumentSerializer.Deserialize<TDocument>(kvp.Value))
                .ToList();
        }

        return _sharedCache.Current.Enumerate()
            .Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal))
            .Select(kvp => DocumentSerializer.Deserialize<TDocument>(kvp.Value));
    }

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<T>()
    {
        var docPrefix = MetastoreDocument.GetIdPrefix<T>();
        var cache = Cache;

        // Returns the raw id and JSON pairs without deserializing them; the cache is captured
        // once, so the whole enumeration reads the same snapshot.
        return cache.Enumerate().Where(kvp => kvp.Key.StartsWith(docPrefix, StringComparison.Ordinal));
    }

    public override bool Remove<TDocument>(string id)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        VersionedDocument.EnsureRemovableById(typeof(TDocument), id);

        return Write((writer, cache) =>
        {
            // An id that has no record is not an error: the method returns false and nothing is
            // written.
            if (!cache.TryGetRecordId(id, out var flareKey))
                return false;

            writer.Remove(NativeDocumentStore.DocumentCollectionName, flareKey);

            // The cache entry is dropped only after the writer has accepted the removal.
            cache.Unmap(id);

            return true;
        });
    }

    public override bool Remove<TDocument>(TDocument document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        if (document.Id == null)
            throw new ArgumentException("A document id must be allocated.");

        var id = document.Id;

        return Write((writer, cache) =>
        {
            // The document must have both a record key and cached JSON; otherwise nothing is
            // removed and the result is false.
            if (!cache.TryGetRecordId(id, out var flareKey) || !cache.TryGetDocument(id, out var json))
                return false;

            // Check for concurrency clobber
            VersionedDocument.EnsureCurrent(document, json);

            writer.Remove(NativeDocumentStore.DocumentCollectionName, flareKey);

            cache.Unmap(id);

            return true;
        });
    }

    public override void Store(IIdentifiable document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        if (document.Id == null)
            throw new ArgumentException("A document id must be allocated.");

        var id = document.Id;

        Write((writer, cache) =>
        {
            // The return value is ignored: for a new id, oldJson stays null and PrepareStore
            // receives null.
            cache.TryGetDocument(id, out var oldJson);

            var prepared = VersionedDocument.PrepareStore(document, oldJson);

            Put(writer, cache, id, prepared.Json);

            return prepared;
        }).Complete();
    }

    /// <summary>
    /// Imports the already serialized document. This is intended for bulk data migrations and is not
    /// intended for use in normal Seq operations as it bypasses concurrency control and versioning.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="json"></param>
    public override void Import(string id, string json)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        if (json == null)
            throw new ArgumentNullException(nameof(json));

        var document = DocumentSerializer.Deserialize<IdentifiableDocument>(json);

        if (document.Id != id)
        {
            // It would be better to always honor `id`, but that would require serializing and
            // deserializing the document again.

            if (document.Id != null)
                throw new InvalidDataException($"The document with id `{id}` contains a different embedded Id property `{document.Id}`.");

            Log.Warning("Updating document {DocumentId} to include its own embedded id", id);
            // A document with no embedded Id gets the id it was imported under; a conflicting
            // embedded Id throws before this point.
            document.Id = id;
        }

        // Always normalize through the type's (global) serializer so a document's JSON doesn't depend
        // on whether the embedded Id already matched.
        var normalized = DocumentSerializer.Serialize(document);

        ImportTrusted(id, normalized);
    }

    void ImportTrusted(string id, string json)
    {
        Write((writer, cache) =>
        {
            Put(writer, cache, id, json);
            // The result value has no use; it only satisfies Write's generic signature.
            return 0;
        });
    }

    static void Put(Writer writer, RecordCacheBuilder cache, string id, string json)
    {
        // A known id keeps its existing record key, so storing it overwrites that record; an
        // unknown id gets a new key made from a random Guid.
        if (!cache.TryGetRecordId(id, out var flareKey))
            flareKey = new Key(Guid.NewGuid());

        // Writing the document must succeed before we update the cache
        writer.Put(NativeDocumentStore.DocumentCollectionName, flareKey, DocumentEncoding.Encode(json));

        cache.Map(id, flareKey, json);
    }

    public override void Dispose()
    {
        // Disposing an open transaction ends it without committing, which discards its staged
        // changes and releases the write lock.
        _writeTransaction?.Dispose();
    }

    void IEndTransactionListener.OnEndTransaction()
    {
        if (_writeTransaction == null)
            throw new InvalidOperationException("No transaction is in progress.");

        _writeTransaction = null;
    }

    TResult Write<TResult>(Func<Writer, RecordCacheBuilder, TResult> withWriter)
    {
        // Nested writes join the open transaction, and the caller commits them later.
        if (_writeTransaction != null)
            return _writeTransaction.Write(withWriter);

        // If withWriter throws, Commit is never reached; the using disposal then discards the
        // writer and releases the lock, and the shared cache is left unchanged.
        using var transaction = BeginTransaction();
        var result = transaction.Write(withWriter);
        transaction.Commit();
        return result;
    }
}
