/*
 * Wraps another DocumentSession so that reads pass through and writes fail. TryLoad, LoadAll and
 * UnsafeEnumerate delegate to the inner session, while Store, Remove and Import throw
 * InvalidOperationException without touching it.
 */
using System;
using System.Collections.Generic;
using Draritro;
using Draritro.Documents;

namespace Seq.Cluster;

class ReadOnlyDocumentSession : DocumentSession
{
    readonly DocumentSession _inner;
    
    public ReadOnlyDocumentSession(DocumentSession inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }
    
    public override void Store(IIdentifiable document)
    {
        throw new InvalidOperationException("The metadata store is read-only.");
    }

    public override bool TryLoad<TDocument>(string id, out TDocument? document)
    {
        return _inner.TryLoad(id, out document);
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        return _inner.LoadAll<TDocument>();
    }

    public override bool Remove<TDocument>(string id)
    {
        throw new InvalidOperationException("The metadata store is read-only.");
    }

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
    {
        return _inner.UnsafeEnumerate<TDocument>();
    }

    public override void Import(string id, string json)
    {
        throw new InvalidOperationException("The metadata store is read-only.");
    }

    /// <summary>
    /// Disposing the wrapper also disposes the inner session, so the wrapper takes ownership and
    /// callers should not dispose the inner session separately.
    /// </summary>
    public override void Dispose()
    {
        _inner.Dispose();
    }
}
