/*
 * Puts an UnboundedDocumentCache in front of a DocumentStore. Reads use only the cache. Each write
 * runs through Write, which holds the cache lock, checks the disable token and reuses one lazily
 * opened inner session. Store, and Remove of a loaded document, go through the base class, which
 * calls back into Import or the id-based Remove here.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;

namespace Seq.Metastore.Caching;

/// <summary>
/// Reads from the cache; each write goes to the inner store first, then to the cache, under the
/// cache's write lock. Once writes are disabled every write throws.
/// </summary>
public sealed class CachingDocumentSession : DocumentSession
{
    readonly DocumentStore _inner;
    readonly UnboundedDocumentCache _cache;
    readonly CancellationToken _disableWrites;
    /// <summary>
    /// Opened by the first write only, so a session that only reads never begins one on the inner
    /// store.
    /// </summary>
    DocumentSession? _innerSession;

    public CachingDocumentSession(DocumentStore inner, UnboundedDocumentCache cache, CancellationToken disableWrites)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _disableWrites = disableWrites;
    }

    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        // An id missing from the cache is reported absent; the inner store is never asked.
        if (_cache.TryGet(id, out var json))
        {
            document = DocumentSerializer.Deserialize<TDocument>(json!);
            return true;
        }

        document = null;
        return false;
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        // ToList deserializes at once, from the cache snapshot current at the call.
        return UnsafeEnumerate<TDocument>()
            .Select(kvp => DocumentSerializer.Deserialize<TDocument>(kvp.Value))
            .ToList();
    }

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
    {
        return _cache.Enumerate(MetastoreDocument.GetIdPrefix<TDocument>());
    }

    public override bool Remove<TDocument>(string id)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        return Write(session =>
        {
            var removed = session.Remove<TDocument>(id);
            // The cache changes only after the inner removal returns, so if that throws, the
            // cached copy stays.
            _cache.Remove(id);
            return removed;
        });
    }

    public override bool Remove<TDocument>(TDocument document)
    {
        // The version check reads the cache, so it runs under the same lock as the removal.
        return Write(_ => base.Remove(document));
    }

    public override void Store(IIdentifiable document)
    {
        Write(_ =>
        {
            base.Store(document);
            return 0;
        });
    }

    public override void Import(string id, string json)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        if (json == null)
            throw new ArgumentNullException(nameof(json));

        Write(session =>
        {
            session.Import(id, json);
            // The cache gets the JSON only once the inner session has accepted it.
            _cache.Set(id, json);
            return 0;
        });
    }

    public override void Dispose()
    {
        // The cache and the inner store came from the caller and are left open.
        _innerSession?.Dispose();
    }

    TResult Write<TResult>(Func<DocumentSession, TResult> write)
    {
        // Monitor locks are reentrant, so the nested Write reached when base.Store calls Import
        // does not deadlock on this thread.
        _cache.BeginWrite();
        try
        {
            // Checked under the lock, so after cancellation no new write can start; it throws
            // OperationCanceledException.
            _disableWrites.ThrowIfCancellationRequested();
            _innerSession ??= _inner.BeginSession();
            return write(_innerSession);
        }
        finally
        {
            _cache.EndWrite();
        }
    }
}
